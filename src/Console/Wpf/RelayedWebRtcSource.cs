using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Console.Wpf;

/// <summary>
/// Anzeigezugang zu einem fremden Host über den Vermittlungsdienst: die Geräte tauschen die
/// Aushandlung (offer/answer/candidate) über einen SignalR-Kanal aus, und die Medien
/// laufen danach im WebRTC-Kanal.
/// </summary>
public sealed class RelayedWebRtcSource : IAsyncDisposable, IAccessChannel
{
    /// <summary>Frist für die Aushandlung bis zu benutzbaren Wegen.</summary>
    public static readonly TimeSpan AlleWegeFrist = TimeSpan.FromSeconds(6);

    /// <summary>Wird mit dem Angebot an den Host geschickt: nur Wege über TURN zulassen.</summary>
    public bool NurRelay { get; init; }

    /// <summary>Obergrenze für die Suche nach einem Netzweg; ohne Angabe gilt <see cref="IceTimeout"/>.</summary>
    public TimeSpan? WegFrist { get; init; }

    /// <summary>
    /// Waiting time for the answer; also shown in the failure message.
    /// </summary>
    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan IceTimeout = TimeSpan.FromSeconds(45);
    /// <summary>
    /// Used for both access and redeem replies.
    /// </summary>
    private static readonly TimeSpan AccessTimeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// The leading space means a match must start a space-separated field of the candidate line, so
    /// a field like "110.8.0.x" does not match.
    /// </summary>
    private const string TunnelMerkmal = " 10.8.0.";

    private static readonly JsonSerializerOptions JsonLax = new() { PropertyNameCaseInsensitive = true };

    private readonly string _serverUrl;
    private readonly string _token;
    private readonly string _hostId;
    /// <summary>Der eigene ICE-Vorrat – mitgeschickt, damit der Empfänger TURN für den Rückweg ausstatten kann.</summary>
    private IReadOnlyList<IceServerSetting> _eigeneIceServer = Array.Empty<IceServerSetting>();
    /// <summary>Diagnose: Kandidaten aus dem Tunnelnetz werden verworfen.</summary>
    public bool TunnelwegeMeiden { get; init; }
    /// <summary>Wird mit der Zugangsanfrage an den Host geschickt, um eine frühere Sitzung wieder aufzunehmen.</summary>
    public string? Wiederaufnahme { get; init; }
    /// <summary>Tonanschluss, der mit dem Bildempfänger verbunden wird.</summary>
    public Tonanschluss Ton { get; } = new Tonanschluss();
    private HubConnection? _signaling;
    private WebRtcVideoReceiver? _receiver;
    private bool _disposed;
    /// <summary>
    /// Written by the hub handler and read by the polling loop on other threads.
    /// </summary>
    private volatile bool _gegenseiteGescheitert;

    private TaskCompletionSource<string>? _accessAntwort;
    private TaskCompletionSource<string>? _redeemAntwort;

    /// <summary>Über den Vermittlungsdienst verschickte Eingabesignale.</summary>
    public long UeberVermittlungGesendet;

    /// <summary>Summe der empfangenen Nutzlast-Bytes für den Empfangsbericht.</summary>
    private long _receivedBytes;
    private CancellationTokenSource? _reportLoop;

    /// <summary>Zeitpunkt der zuletzt eingetroffenen Nutzlast – Grundlage der Abriss-Erkennung.</summary>
    private long _letzteNutzlastTick = Environment.TickCount64;
    private volatile bool _abrissGemeldet;
    /// <summary>Schwellen der Abriss-Erkennung.</summary>
    internal const int AbrissOhneBildMs = 5_000;
    internal static readonly TimeSpan AbrissOhneIceAntwort = TimeSpan.FromMilliseconds(6500);
    /// <summary>
    /// Also the threshold for control-stream silence and for payload silence in the heartbeat
    /// branch.
    /// </summary>
    internal static readonly TimeSpan AbrissOhnePuls = TimeSpan.FromMilliseconds(1500);

    public RelayedWebRtcSource(string serverUrl, string token, string hostId)
    {
        // Without trimming, a trailing slash would produce "//hub/signaling" and "//api/ice".
        _serverUrl = serverUrl.TrimEnd('/');
        _token = token;
        _hostId = hostId;
    }

    private void StartReceptionReports()
    {
        // Ab hier gilt die Pulsüberwachung.
        Interlocked.Exchange(ref _letzteNutzlastTick, Environment.TickCount64);
        _reportLoop = new CancellationTokenSource();
        var ct = _reportLoop.Token;
        _ = Task.Run(async () =>
        {
            // Ends for good once a break was reported, whichever side reported it.
            while (!ct.IsCancellationRequested && !_abrissGemeldet)
            {
                try { await Task.Delay(WebRtcVideoReceiver.PulsTakt, ct); }
                catch (OperationCanceledException) { return; }
                // Silence is measured from the last payload, or from the start of reporting if
                // none has arrived yet.
                var stille = Environment.TickCount64 - Interlocked.Read(ref _letzteNutzlastTick);
                // Local copy, because DisposeAsync sets _receiver to null while this loop may
                // still run.
                var empf = _receiver;
                if (empf is not null && !_abrissGemeldet)
                {
                    var iceStille = empf.IceStille();
                    var pulsStille = empf.PulsStille();
                    var steuerStille = empf.SteuerStille();
                    if (AbrissErkannt(stille, iceStille, pulsStille, empf.KanalBelegt, steuerStille))
                    {
                        Verbindungsprotokoll.Schreibe(
                            $"Abriss erkannt: ohne Bild {stille} ms, Lebenszeichen {Ms(pulsStille)}, " +
                            $"ICE {Ms(iceStille)}, Steuerkanal {Ms(steuerStille)}, belegt {empf.KanalBelegt}.");
                        _abrissGemeldet = true;
                        Closed?.Invoke();
                        return;
                    }
                }
            }
        }, ct);
        // Einmal jede Sekunde: empfangene Bytes und Empfangsmesswerte gehen an die Gegenseite zurück.
        _ = Task.Run(async () =>
        {
            while (!ct.IsCancellationRequested)
            {
                // One report per second; seconds with a closed control channel are skipped, not
                // caught up.
                try { await Task.Delay(TimeSpan.FromSeconds(1), ct); }
                catch (OperationCanceledException) { return; }
                // Nach gemeldetem Abriss gehen keine Berichte mehr hinaus.
                if (_abrissGemeldet)
                    return;
                // Erst wenn der Steuerkanal offen ist, melden.
                if (_receiver?.IsControlChannelOpen != true)
                    continue;
                _receiver.SendControl(Empfangsbericht(
                    Interlocked.Read(ref _receivedBytes),
                    _receiver.Messwerte(), ErstesBildMs, Betrachterwerte?.Felder(Environment.TickCount64)));
            }
        }, ct);
    }

    /// <summary>Die Zeit bis zum ersten empfangenen Bild, sofern gemessen.</summary>
    public long? ErstesBildMs { get; set; }

    /// <summary>Die Empfängerwerte des Betrachters, die dem Empfangsbericht angehängt werden.</summary>
    public Betrachterwerte? Betrachterwerte { get; set; }

    /// <summary>
    /// Der Empfangsbericht für die Gegenseite: Bytes, Empfangsmesswerte, optional die Zeit bis zum
    /// ersten Bild und weitere Felder des Betrachters.
    /// </summary>
    internal static string Empfangsbericht(
        long empfangeneBytes, WebRtcVideoReceiver.Empfangsmesswerte messwerte,
        long? erstesBildMs = null, string? betrachterFelder = null)
        => "{\"kind\":\"report\",\"bytes\":" + empfangeneBytes +
           ",\"pakete\":" + messwerte.Pakete +
           ",\"fehlend\":" + messwerte.FehlendePakete +
           ",\"nachzuegler\":" + messwerte.Nachzuegler +
           ",\"unvollstaendig\":" + messwerte.VerworfeneBilder +
           (erstesBildMs is { } ersteBild ? $",\"erstesBildMs\":{ersteBild}" : "") +
           betrachterFelder + "}";

    /// <summary>
    /// Null shows a dash; 1234.6 ms shows as "1235 ms".
    /// </summary>
    private static string Ms(TimeSpan? t) => t is { } v ? $"{v.TotalMilliseconds:0} ms" : "—";

    /// <summary>
    /// Entscheidet, ob die Verbindung abgerissen ist. Ein noch laufender Steuerstrom verhindert den
    /// Abriss; bei bekannter Lebenszeichen-Stille und unbelegtem Kanal entscheiden Nutzlast und
    /// Lebenszeichen, sonst Nutzlast und ICE-Stille.
    /// </summary>
    internal static bool AbrissErkannt(long msOhneBild, TimeSpan? iceStille,
        TimeSpan? pulsStille = null, bool kanalBelegt = false, TimeSpan? steuerStille = null)
    {
        // Ein laufender Steuerstrom hält die Verbindung.
        if (steuerStille is { } steuer && steuer < AbrissOhnePuls)
            return false;
        // Order matters. A control stream heard within the last 1500 ms always wins. Known
        // heartbeat silence with a free channel decides on the 1500 ms thresholds. A busy channel
        // or unknown heartbeat falls back to 5000 ms without payload plus at least 6500 ms of ICE
        // silence.
        if (pulsStille is { } puls)
        {
            if (!kanalBelegt)
                return msOhneBild >= AbrissOhnePuls.TotalMilliseconds && puls >= AbrissOhnePuls;
        }
        // Unknown ICE silence (null) never counts as a break here. Example: 2000 ms without
        // payload, heartbeat silent 1600 ms, channel free gives true. The same values with the
        // channel busy give false until payload is missing 5000 ms and ICE is silent 6500 ms.
        return msOhneBild >= AbrissOhneBildMs && iceStille is { } ice && ice >= AbrissOhneIceAntwort;
    }

    /// <summary>
    /// Baut die Verbindung über den Vermittlungsdienst auf. <paramref name="zugangFragen"/> holt,
    /// sofern angegeben, den PIN für das Angebot; liefert es <c>null</c>, unterbleibt der Aufbau.
    /// </summary>
    public async Task<bool> TryConnectAsync(
        string? pin, Func<IAccessChannel, Task<string?>>? zugangFragen = null)
    {
        try
        {
            _signaling = HubTuning.Tuned(new HubConnectionBuilder()
                .WithUrl(_serverUrl + "/hub/signaling?access_token=" + Uri.EscapeDataString(_token))
                .Build());
            // Continuations run asynchronously so the SignalR handler thread does not carry on
            // into the rest of TryConnectAsync.
            var answerQuelle = new TaskCompletionSource<SessionDescription>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            IReadOnlyList<IceServerSetting> iceServers = Array.Empty<IceServerSetting>();

            // Registered before StartAsync so no signal from the host can arrive unhandled. All
            // TrySet calls ignore repeats, so only the first answer, result or denial counts.
            _signaling.On<string, string>("SignalFromHost", (kind, payload) =>
            {
                Mitschreiben($"← {kind} ({payload.Length} Zeichen)");
                switch (kind)
                {
                    case "answer":
                        var antwort = JsonSerializer.Deserialize<SessionDescription>(payload);
                        if (antwort is not null) answerQuelle.TrySetResult(antwort);
                        break;
                    case "candidate":
                        var c = JsonSerializer.Deserialize<IceCandidate>(payload);
                        // Candidates arriving before _receiver exists are dropped, not buffered.
                        if (c is not null && (!TunnelwegeMeiden || !c.Candidate.Contains(TunnelMerkmal, StringComparison.Ordinal)) &&
                            !Netzwegfilter.IstAussichtslos(c.Candidate))
                            _receiver?.AddIceCandidate(c);
                        break;
                    case "denied":
                        // A JSON null payload falls back to the localized default text.
                        var meldung = JsonSerializer.Deserialize<string>(payload) ?? Sprachmanager.Text("T.Zugang.Verweigert");
                        Denied?.Invoke(meldung);
                        // Cancelling rather than failing the source lets the check after the wait
                        // tell a denial from a timeout.
                        answerQuelle.TrySetCanceled();
                        break;
                    case "beendet":
                        try
                        {
                            using var doc = JsonDocument.Parse(payload);
                            var grund = doc.RootElement.TryGetProperty("grund", out var g) ? g.GetString() : null;
                            // The lock-out date is only taken when it is a JSON string that parses
                            // as a date; it is converted to UTC.
                            DateTime? bis = doc.RootElement.TryGetProperty("bis", out var b)
                                            && b.ValueKind == JsonValueKind.String
                                            && b.TryGetDateTime(out var d) ? d.ToUniversalTime() : null;
                            VomBesitzerBeendet?.Invoke(grund ?? "Widerrufen", bis);
                        }
                        catch (JsonException) { VomBesitzerBeendet?.Invoke("Widerrufen", null); }
                        break;
                    case "steuerung":
                        // Steuernachrichten, die der Host über den Vermittlungsdienst schickt.
                        ControlMessageReceived?.Invoke(payload);
                        break;
                    case "netzweg-gescheitert":
                        // Die Gegenseite hat die Wegsuche aufgegeben.
                        _gegenseiteGescheitert = true;
                        break;
                    case "access-result":
                        // Without a pending RequestAsync the field is null and the result is
                        // dropped.
                        _accessAntwort?.TrySetResult(payload);
                        break;
                    case "redeem-result":
                        _redeemAntwort?.TrySetResult(payload);
                        break;
                }
            });

            // Die ICE-Server werden parallel zum Verbindungsaufbau abgerufen.
            var iceAbruf = FetchIceServersAsync();
            await _signaling.StartAsync();

            if (!await _signaling.InvokeAsync<bool>("IsHostReachable", _hostId))
            {
                Fehlgeschlagen(Sprachmanager.Text("T.Relay.NichtAngemeldet"));
                await DisposeAsync();
                return false;
            }

            iceServers = await iceAbruf;
            // Eigener Vorrat für den Rückweg des Empfängers.
            _eigeneIceServer = iceServers;

            // Der Empfänger wird auf einem Hintergrundfaden erzeugt.
            _receiver = await Task.Run(() =>
                new WebRtcVideoReceiver(Verbindungsprotokoll.Logger, SendCandidateSafeAsync, iceServers));
            Ton.Verbinde(_receiver);
            _receiver.ControlMessageReceived += nachricht => ControlMessageReceived?.Invoke(nachricht);
            // Jede eingehende Nutzlast zählt für den Empfangsbericht und die Abriss-Erkennung.
            _receiver.NutzlastEingetroffen += n => { Interlocked.Add(ref _receivedBytes, n); Interlocked.Exchange(ref _letzteNutzlastTick, Environment.TickCount64); };
            _receiver.FrameReceived += frame => FrameReceived?.Invoke(frame);
            // Shares _abrissGemeldet with the detection loop so Closed is normally raised once,
            // and both loops stop after it.
            _receiver.Closed += () =>
            {
                if (_abrissGemeldet) return;
                _abrissGemeldet = true;
                Closed?.Invoke();
            };
            // Fehlt ein Schlüsselbild, wird es beim Host nachgefordert.
            _receiver.KeyframeNeeded += () => _ = SendSafeAsync("keyframe", "\"\"");

            // Das Angebot entsteht auf einem Hintergrundfaden, während der Zugang erfragt wird.
            var angebotEntsteht = Task.Run(_receiver.CreateOfferAsync);

            string? zugangsPin;
            // The callback gets this instance so it can run RequestAsync/RedeemAsync over the
            // already started hub before the offer is sent. Its answers arrive through the handler
            // registered above.
            if (zugangFragen is null)
                zugangsPin = pin;
            else if ((zugangsPin = await zugangFragen(this)) is null)
            {
                // Ohne Zugang keine Sitzung – der Aufbau unterbleibt.
                await DisposeAsync();
                return false;
            }

            var angebot = await angebotEntsteht;

            // Das Angebot führt den PIN und den eigenen ICE-Vorrat.
            var angebotsnachricht = JsonSerializer.Serialize(
                new { Sdp = angebot.Sdp, Pin = zugangsPin, IceServer = _eigeneIceServer, NurRelay });
            if (!await _signaling.InvokeAsync<bool>("SignalToHost", _hostId, "offer", angebotsnachricht))
            {
                Fehlgeschlagen(Sprachmanager.Text("T.Relay.NichtZugestellt"));
                await DisposeAsync();
                return false;
            }

            // The delay is not cancelled, so a late answer after 15 s is ignored.
            if (await Task.WhenAny(answerQuelle.Task, Task.Delay(AnswerTimeout)) != answerQuelle.Task)
            {
                Fehlgeschlagen(Sprachmanager.Text("T.Relay.KeineAntwort",
                    AnswerTimeout.TotalSeconds.ToString("0", System.Globalization.CultureInfo.CurrentCulture)));
                await DisposeAsync();
                return false;
            }

            // Eine Verweigerung bricht die Antwort ab; der Grund wurde bereits gemeldet.
            if (!answerQuelle.Task.IsCompletedSuccessfully)
            {
                await DisposeAsync();
                return false;
            }

            var answer = answerQuelle.Task.Result;
            if (TunnelwegeMeiden)
            {
                // Nur Diagnose: Kandidaten aus dem Tunnelnetz aus der Antwort entfernen.
                var zeilen = answer.Sdp.Split('\n');
                // Only a=candidate lines containing the pattern are dropped. Splitting on '\n'
                // leaves any '\r' on each line, so the join restores the original line endings.
                var ohneTunnel = zeilen.Where(z => !z.StartsWith("a=candidate", StringComparison.Ordinal) || !z.Contains(TunnelMerkmal, StringComparison.Ordinal)).ToArray();
                if (ohneTunnel.Length != zeilen.Length)
                    answer = answer with { Sdp = string.Join('\n', ohneTunnel) };
            }
            _receiver.AcceptAnswer(answer);

            // WegFrist only applies when it is shorter than IceTimeout. 10 s gives 10 s, while 60
            // s or no value gives 45 s. Zero or a negative value puts the deadline in the past, so
            // the loop never runs and the attempt fails as "no path".
            var frist = DateTimeOffset.UtcNow + (WegFrist is { } w && w < IceTimeout ? w : IceTimeout);
            // Polls every 200 ms and leaves early once the peer reported a failed path search or
            // the receiver failed.
            while (DateTimeOffset.UtcNow < frist)
            {
                if (_receiver.IsConnected)
                {
                    // Ein Schlüsselbild anfordern, statt auf das nächste reguläre zu warten.
                    await SendSafeAsync("keyframe", "\"\"");
                    // Reports and heartbeat monitoring start only after the connection is up, so
                    // setup time never counts as silence.
                    StartReceptionReports();
                    return true;
                }
                if (_gegenseiteGescheitert || _receiver.IsFailed) break;
                await Task.Delay(200);
            }

            Fehlgeschlagen(Sprachmanager.Text("T.Relay.KeinNetzweg"));
            await DisposeAsync();
            return false;
        }
        catch (Exception e)
        {
            Fehlgeschlagen(Sprachmanager.Text("T.Relay.Fehlgeschlagen", e.Message));
            await DisposeAsync();
            return false;
        }
    }

    /// <summary>Die Sitzung konnte nicht aufgebaut werden – der Grund wird gemeldet.</summary>
    private void Fehlgeschlagen(string grund) => Failed?.Invoke(grund);

    public event Action<string>? Failed;

    private Task<IReadOnlyList<IceServerSetting>> FetchIceServersAsync()
        => HoleIceServerAsync(_serverUrl, _token);

    /// <summary>Der gemeinsame ICE-Server-Vorrat der Anwendung.</summary>
    internal static Task<IReadOnlyList<IceServerSetting>> HoleIceServerAsync(
        string serverUrl, string token) => IceVorrat.HoleAsync(serverUrl, token);

    /// <summary>
    /// Shared by all instances through the static field.
    /// </summary>
    internal static readonly IceServerVorrat IceVorrat = new(AbrufenAsync);

    /// <summary>
    /// The 6 s limit applies per request, so both attempts together can take about 12 s.
    /// </summary>
    private static readonly HttpClient IceHttp = new() { Timeout = TimeSpan.FromSeconds(6) };

    /// <summary>
    /// Ruft die ICE-Server vom Dienst ab: zuerst als vollständige Einträge, sonst als reine
    /// URL-Liste; schlägt beides fehl, ist die Liste leer.
    /// </summary>
    private static async Task<IReadOnlyList<IceServerSetting>> AbrufenAsync(string serverUrl, string token)
    {
        // A null or empty list falls through to the plain URL list. Failures are swallowed, so the
        // result is at worst an empty list.
        try
        {
            var eintraege = await IceListeAbrufenAsync<IceServerSetting[]>(serverUrl, token);
            if (eintraege is not null && eintraege.Length > 0) return eintraege;
        }
        catch (Exception)
        {
            // ältere Fassung unten.
        }
        try
        {
            return IceServerSetting.FromUrls(await IceListeAbrufenAsync<string[]>(serverUrl, token));
        }
        catch (Exception)
        {
            return Array.Empty<IceServerSetting>();
        }
    }

    private static async Task<T?> IceListeAbrufenAsync<T>(string serverUrl, string token)
    {
        using var anfrage = new HttpRequestMessage(HttpMethod.Get, serverUrl + "/api/ice");
        // The Authorization header is only set for a non-blank token.
        if (!string.IsNullOrWhiteSpace(token))
            anfrage.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var antwort = await IceHttp.SendAsync(anfrage);
        antwort.EnsureSuccessStatusCode();
        return await antwort.Content.ReadFromJsonAsync<T>();
    }

    /// <summary>
    /// Fragt beim Host den Zugang an. Ist eine Hostkennung angegeben, reisen der Ausweis des Kontos
    /// und die Signatur des Betrachterschlüssels mit.
    /// </summary>
    public async Task<AccessOutcome> RequestAsync(
        bool fullSupport, string? hostKennung = null, bool nurZusehen = false,
        CancellationToken cancellationToken = default, bool dazuschalten = false)
    {
        // Each request gets a fresh source. An earlier caller still waiting keeps its own and
        // times out.
        _accessAntwort = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);

        Kontoausweisspeicher.Eintrag? ausweis = string.IsNullOrWhiteSpace(hostKennung)
            ? null : await Kontoausweisdienst.HoleAsync(hostKennung, cancellationToken);
        // The same timestamp is signed and sent as NachweisZeitpunktUtc, so both always match.
        var betrachterZeit = DateTime.UtcNow;
        var betrachterSigniert = !string.IsNullOrWhiteSpace(hostKennung);

        Mitschreiben("→ access");
        await SendSafeAsync("access", JsonSerializer.Serialize(new
        {
            ViewerId = ViewerIdentity.Id, ViewerLabel = ViewerIdentity.Label, ViewerRueckruf = ViewerIdentity.Rueckruf,
            WantsFullSupport = fullSupport,
            OeffentlicherSchluessel = betrachterSigniert ? Betrachterschluessel.OeffentlicherSchluessel : null,
            Signatur = betrachterSigniert ? Betrachterschluessel.Signiere(hostKennung!, betrachterZeit) : null,
            NachweisZeitpunktUtc = betrachterSigniert ? betrachterZeit : (DateTime?)null,
            NurZusehen = nurZusehen,
            Wiederaufnahme,
            Dazuschalten = dazuschalten,
            Kontoausweis = ausweis?.Text, KontoausweisSignatur = ausweis?.Signatur
        }));

        // Null means no result within 20 s or a cancelled token. The delay task wins WhenAny in
        // both cases, so cancellation yields this message instead of an exception.
        var ergebnis = await WarteAufAntwortAsync(_accessAntwort, cancellationToken);
        if (ergebnis is null)
            return new AccessOutcome(false, null, null,
                Sprachmanager.Text("T.Zugang.AeltereFassung"));

        // Case-insensitive binding lets camelCase names from the host fill the record. A JSON null
        // reply yields a denied outcome with the default message.
        var antwort = JsonSerializer.Deserialize<ZugangAntwort>(ergebnis, JsonLax);
        return new AccessOutcome(antwort?.Granted ?? false, antwort?.RequestId, antwort?.Token,
            antwort?.Message ?? Sprachmanager.Text("T.Zugang.KeineAntwort"), true,
            antwort?.NurZusehen ?? false, antwort?.RechteText,
            antwort?.Grund, antwort?.GesperrtBisUtc,
            antwort?.BelegtVon);
    }

    /// <summary>Die Antwort des Hosts auf eine Zugangs- oder PIN-Anfrage.</summary>
    private sealed record ZugangAntwort(
        bool Granted, string? RequestId, string? Token, string? Message,
        bool NurZusehen = false, string? Grund = null, string? RechteText = null,
        DateTime? GesperrtBisUtc = null, string? BelegtVon = null);

    /// <summary>Löst eine offene Zugangsanfrage mit dem PIN ein.</summary>
    public async Task<AccessOutcome> RedeemAsync(string requestId, string pin,
        CancellationToken cancellationToken = default)
    {
        _redeemAntwort = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        Mitschreiben($"→ redeem (Anfrage {requestId})");
        await SendSafeAsync("redeem", JsonSerializer.Serialize(new { RequestId = requestId, Pin = pin }));

        var ergebnis = await WarteAufAntwortAsync(_redeemAntwort, cancellationToken);
        if (ergebnis is null)
            return new AccessOutcome(false, requestId, null,
                Sprachmanager.Text("T.Zugang.PinKeineAntwort"), true);

        var antwort = JsonSerializer.Deserialize<ZugangAntwort>(ergebnis, JsonLax);
        // The caller's requestId is returned, not one from the reply.
        return new AccessOutcome(antwort?.Granted ?? false, requestId, antwort?.Token,
            antwort?.Message ?? Sprachmanager.Text("T.Zugang.KeineAntwort"), true,
            antwort?.NurZusehen ?? false, antwort?.RechteText,
            antwort?.Grund, antwort?.GesperrtBisUtc);
    }

    /// <summary>
    /// Mitschrift des Signalwegs in eine temporäre Datei, nur wenn <code>ELVAVIK_SIGNALLOG</code> auf 1 steht.
    /// </summary>
    private static void Mitschreiben(string zeile)
    {
        if (Environment.GetEnvironmentVariable("ELVAVIK_SIGNALLOG") != "1") return;
        try
        {
            var pfad = Path.Combine(Path.GetTempPath(), "elvavik-signale.log");
            File.AppendAllText(pfad, $"{DateTime.Now:HH:mm:ss.fff}  {zeile}{Environment.NewLine}");
        }
        catch { /* Mitschrift ist nebensächlich */ }
    }

    private static async Task<string?> WarteAufAntwortAsync(
        TaskCompletionSource<string> quelle, CancellationToken cancellationToken)
        => await Task.WhenAny(quelle.Task, Task.Delay(AccessTimeout, cancellationToken)) == quelle.Task
            ? quelle.Task.Result : null;

    private async Task SendCandidateSafeAsync(IceCandidate candidate)
        => await SendSafeAsync("candidate", JsonSerializer.Serialize(candidate));

    private async Task SendSafeAsync(string kind, string payload)
    {
        // Lokale Referenz: DisposeAsync räumt die Felder leer, während noch gesendet wird.
        var signaling = _signaling;
        // Signals are dropped, not queued, when disposed or while the hub is not connected.
        if (_disposed || signaling is null || signaling.State != HubConnectionState.Connected)
            return;
        try { await signaling.InvokeAsync<bool>("SignalToHost", _hostId, kind, payload); }
        catch (Exception) { /* Ein verlorenes Signal ist kein Laufzeitfehler. */ }
    }

    public event Action<ElvaVik.Codec.Abstractions.EncodedFrame>? FrameReceived;

    public event Action? Closed;
    public event Action<string>? Denied;
    /// <summary>Der Host hat die Sitzung beendet; mit Grund und gegebenenfalls einer Sperrfrist.</summary>
    public event Action<string, DateTime?>? VomBesitzerBeendet;

    /// <summary>
    /// Sendet eine Steuernachricht: über den Datenkanal, wenn er offen ist, sonst über den Vermittlungsdienst.
    /// </summary>
    public void SendControl(string message)
    {
        // The counter only counts the relay path. A choice that is neither path sends nothing.
        switch (Eingabewahl.Waehle(DatenkanalOffen, _signaling?.State == HubConnectionState.Connected))
        {
            case Eingabeweg.Datenkanal:
                _receiver!.SendControl(message);
                break;
            case Eingabeweg.Vermittlung:
                Interlocked.Increment(ref UeberVermittlungGesendet);
                _ = SendSafeAsync("steuerung", message);
                break;
        }
    }

    public bool CanSendInput => Eingabewahl.Steuerbar(DatenkanalOffen, _signaling?.State == HubConnectionState.Connected);

    public bool DatenkanalOffen => _receiver?.IsControlChannelOpen == true;

    /// <summary>Steuernachrichten des Hosts, über den Datenkanal oder den Vermittlungsdienst.</summary>
    public event Action<string>? ControlMessageReceived;

    /// <summary>Der tatsächlich gewählte Netzweg; <code>null</code>, solange kein Empfänger besteht.</summary>
    public WebRtcVideoReceiver.SelectedPath? Netzweg => _receiver?.DescribeSelectedPath();

    public long UnvollstaendigeBilder => _receiver?.UnvollstaendigeBilder ?? 0;

    public WebRtcVideoReceiver.Empfangsmesswerte? Empfangsmesswerte => _receiver?.Messwerte();

    public async ValueTask DisposeAsync()
    {
        // The flag is set before the first await, so a second call returns at once.
        if (_disposed) return;
        _disposed = true;
        // Loops stop first so they do not report on a receiver being torn down.
        _reportLoop?.Cancel();
        _reportLoop?.Dispose();
        _reportLoop = null;
        // „bye“ meldet dem Host das Ende der Sitzung.
        try
        {
            // "bye" goes out over the hub, so it is sent before receiver and hub are disposed.
            // Each step is capped at 2 s, about 6 s in total.
            if (_signaling?.State == HubConnectionState.Connected)
                await _signaling.InvokeAsync<bool>("SignalToHost", _hostId, "bye", "\"\"")
                    .WaitAsync(AufraeumFrist);
        }
        catch (Exception) { /* Aufräumen geht weiter. */ }
        if (_receiver is not null)
        {
            try { await _receiver.DisposeAsync().AsTask().WaitAsync(AufraeumFrist); }
            catch (Exception) { /* Aufräumen geht weiter. */ }
        }
        if (_signaling is not null)
        {
            try { await _signaling.DisposeAsync().AsTask().WaitAsync(AufraeumFrist); }
            catch (Exception) { /* Aufräumen geht weiter. */ }
        }
        // Fields are cleared last; SendSafeAsync works on its own local copy.
        _receiver = null;
        _signaling = null;
    }

    /// <summary>Obergrenze für jeden Schritt des Aufräumens.</summary>
    internal static readonly TimeSpan AufraeumFrist = TimeSpan.FromSeconds(2);
}
