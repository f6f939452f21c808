using System.Text.Json;
using ElvaVik.Codec.Abstractions;
using ElvaVik.Console.Wpf;

namespace ElvaVik.Probe.Kern;
/// <summary>Eine Fernsitzung als wiederverwendbare Sitzung: öffnet die Verbindung, liefert die Bilder,
///  nimmt Eingaben entgegen und wird geschlossen.</summary>
public sealed partial class Fernsitzung : IAsyncDisposable
{
    private readonly CancellationTokenSource _ende = new CancellationTokenSource();
    /// <summary>
    /// This one lock guards the action and tool state and the chat queue.
    /// </summary>
    private readonly object _werkzeugSchloss = new object();
    /// <summary><c>null</c>, bis der Zuschauer weiß, ob der Gegenschutz die Aufname sperrt.</summary>
    public bool? SchutzGesperrt { get; private set; }

    /// <summary>Wahr, wenn der Besitzer den Zugang beendet hat.</summary>
    public bool VomBesitzerGetrennt { get; private set; }

    /// <summary>Steht die Verbindung noch und nimmt sie Eingaben an?</summary>
    public bool IstOffen => !_ende.IsCancellationRequested && _quelle.CanSendInput;

    private IReadOnlyList<Sitzungsaktion> _aktionen = Array.Empty<Sitzungsaktion>();
    private TaskCompletionSource<IReadOnlyList<Sitzungsaktion>>? _aktionsliste;
    private (string Tag, TaskCompletionSource<Aktionantwort> Antwort)? _aktionsauftrag;

    /// <summary>Eine Sitzungsaktion des Hosts, so wie er sie sich eingerichtet hat.</summary>
    public sealed record Sitzungsaktion(
        string Id, string Titel, string Beschreibung,
        bool Bestaetigen, bool Trennt, bool KommtZurueck, string Danach);

    /// <summary>Was der Host zu einem Aufruf meldet.</summary>
    public sealed record Aktionantwort(bool Gelungen, string Meldung);

    /// <summary>Fragt den Host nach seinen Sitzungsaktionen. Läuft schon eine Anfrage, liefert sie die
    ///  bisherige Liste; leer, solange die Sitzung nicht steht.</summary>
    public async Task<IReadOnlyList<Sitzungsaktion>> HoleSitzungsaktionenAsync()
    {
        TaskCompletionSource<IReadOnlyList<Sitzungsaktion>> anfrage;
        lock (_werkzeugSchloss)
        {
            if (!IstOffen) return Array.Empty<Sitzungsaktion>();
            if (_aktionsliste != null) return _aktionen;
            // If a list request is already waiting, the caller gets the last known list at once
            // instead of waiting too, so a concurrent caller may get an empty list.
            anfrage = _aktionsliste = new TaskCompletionSource<IReadOnlyList<Sitzungsaktion>>(
                TaskCreationOptions.RunContinuationsAsynchronously);
        }
        try
        {
            _quelle.SendControl("{\"kind\":\"sa-list\"}");
            return await anfrage.Task.WaitAsync(TimeSpan.FromSeconds(8), _ende.Token);
        }
        finally
        {
            // This clears the slot only if it still holds this request, so a newer request is
            // never dropped. A timeout (TimeoutException) or the end of the session (cancellation)
            // reaches the caller, because nothing here catches it.
            lock (_werkzeugSchloss)
                if (ReferenceEquals(_aktionsliste, anfrage)) _aktionsliste = null;
        }
    }

    /// <summary>Führt eine Sitzungsaktion des Hosts aus und liefert seine Antwort. Unbekannte Aktionen und
    ///  eine zweite Anfrage, solange die erste noch läuft, werden abgelehnt.</summary>
    public async Task<Aktionantwort> FuehreSitzungsaktionAsync(string id)
    {
        // Continuations run asynchronously, so completing this from the message handler does not
        // run the awaiting code on the receiving thread.
        var anfrage = new TaskCompletionSource<Aktionantwort>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The tag pairs the host's answer with this request and lets the cleanup below tell it
        // apart from any later request.
        var tag = Guid.NewGuid().ToString("N");
        lock (_werkzeugSchloss)
        {
            // The id must be in the last list fetched from the host, so every call is refused
            // until HoleSitzungsaktionenAsync has filled it. Only one action may be pending at a
            // time.
            if (!IstOffen || !_aktionen.Any(a => a.Id == id) || _aktionsauftrag != null)
                return new Aktionantwort(false, Sprachmanager.Text("T.Meld.Aktion.AktionenBrauchen"));
            _aktionsauftrag = (tag, anfrage);
        }
        try
        {
            _quelle.SendControl(JsonSerializer.Serialize(new { kind = "sa-run", id, tag }));
            return await anfrage.Task.WaitAsync(TimeSpan.FromSeconds(10), _ende.Token);
        }
        finally
        {
            lock (_werkzeugSchloss)
                if (_aktionsauftrag?.Tag == tag) _aktionsauftrag = null;
        }
    }

    /// <summary>Eine Zeile des Chatverlaufs; <c>VonMir</c> kennzeichnet eigene Nachrichten.
    ///  Die Sitzung führt den Verlauf selbst und behält die letzten 200 Zeilen.</summary>
    public sealed record Chatzeile(bool VonMir, string Text);

    private readonly Queue<Chatzeile> _chat = new Queue<Chatzeile>();
    /// <summary>
    /// This returns a copy, so callers can enumerate it while new lines arrive.
    /// </summary>
    public IReadOnlyList<Chatzeile> Chatverlauf { get { lock (_werkzeugSchloss) return _chat.ToArray(); } }

    /// <summary>Eine Textnachricht an die Gegenseite über den Steuerkanal; leere und zu lange Nachrichten
    ///  werden nicht gesendet.</summary>
    public bool SendeChat(string text) {
        // Trimming comes first, so text that is only whitespace counts as empty. The
        // 4000-character limit applies to the trimmed text.
        text = text.Trim();
        if (!IstOffen || text.Length > 4000 || text.Length == 0) return false;
        _quelle.SendControl(JsonSerializer.Serialize(new { kind = "chat", text }));
        // The line is recorded only after it has been handed to the control channel.
        MerkeChat(new Chatzeile(true, text));
        return true;
    }
    /// <summary>
    /// Once 200 lines are held, the oldest is dropped for each new one. The event is raised after
    /// the lock is released.
    /// </summary>
    private void MerkeChat(Chatzeile zeile) { lock (_werkzeugSchloss) { if (_chat.Count == 200) _chat.Dequeue(); _chat.Enqueue(zeile); } Chat?.Invoke(zeile); }
    public event Action<Chatzeile>? Chat;

    /// <summary>Öffnet eine Sitzung zum Host; liefert <c>null</c>, wenn die Verbindung nicht zustande kommt.</summary>
    public static async Task<Fernsitzung?> OeffneAsync(
        string vermittlung, string token, string hostId, string? kennung, string? konto,
        Action<string> meldung)
    {
        // These are static settings, so opening another session replaces them.
        Helferangaben.Vorgabe = konto;
        Kontoausweisdienst.Anmeldequelle = () => (vermittlung, token, konto);
        var quelle = new RelayedWebRtcSource(vermittlung, token, hostId);
        var sitzung = new Fernsitzung(quelle);
        string? grund = null;
        int beendet = 0;

        void Schliessen()
        {
            // Interlocked.Exchange makes sure Beendet fires at most once, even if Closed and the
            // owner's revocation both arrive. _ende is cancelled first, so IstOffen is already
            // false inside Beendet handlers.
            if (Interlocked.Exchange(ref beendet, 1) == 0)
            {
                sitzung._ende.Cancel();
                sitzung.Beendet?.Invoke(grund ?? Sprachmanager.Text("T.Status.Getrennt"));
            }
        }

        async Task Abraeumen()
        {
            // Exceptions are swallowed because nothing awaits this task.
            try { await quelle.DisposeAsync(); } catch (Exception) { /* Abräumen ist nicht die Sitzung */ }
        }

        // Frames that arrive after the session has ended are dropped.
        quelle.FrameReceived += bild => { if (Volatile.Read(ref beendet) == 0) sitzung.Bild?.Invoke(bild); };
        quelle.Denied        += g => meldung(g);
        // Failed only records the reason. It is reported later, either by Schliessen or by the
        // failure message after connecting.
        quelle.Failed        += g => grund = g;
        quelle.Closed        += Schliessen;
        quelle.VomBesitzerBeendet += (a, b) =>
        {
            sitzung.VomBesitzerGetrennt = true;
            // The reason is set before Schliessen, so Beendet reports the revocation rather than
            // the generic disconnect text.
            grund = Sprachmanager.Text("T.Meld.Zugang.Widerrufen", kennung);
            Schliessen();
            // Abräumen, ohne darauf zu warten.
            _ = Abraeumen();
        };
        // Steuermeldungen des Hosts.
        quelle.ControlMessageReceived += sitzung.EmpfangeSteuermeldung;

        // Verbinden; der Zugang wird beim Besitzer erfragt.
        var ok = await quelle.TryConnectAsync(
            null,
            async kanal =>
            {
                meldung("Frage um Zugang …");
                var a = await kanal.RequestAsync(false, kennung, false, default, false);
                meldung(a.Granted ? "Zugang erteilt" : a.Message);
                return a.Granted ? a.Token : null;
            });
        // A session that closed while connecting counts as failed. The source is disposed here
        // because the caller never receives the session.
        if (!ok || Volatile.Read(ref beendet) != 0) { meldung(grund ?? "Verbindung nicht zustande gekommen"); await quelle.DisposeAsync(); return null; }
        return sitzung;
    }

    private Fernsitzung(RelayedWebRtcSource quelle) { _quelle = quelle; Dateien = new Dateiweg(quelle.SendControl); }

    private readonly RelayedWebRtcSource _quelle;
    /// <summary>Der Datenübertragungskanal der Sitzung.</summary>
    public Dateiweg Dateien { get; }

    public ValueTask DisposeAsync()
    {
        // Cancelling first ends any pending waits. Beendet is not raised on this path.
        _ende.Cancel();
        return _quelle.DisposeAsync();
    }

    public event Action<EncodedFrame>? Bild;
    /// <summary>Die Sitzung ist beendet; liefert den Grund.</summary>
    public event Action<string>? Beendet;
    public event Action<bool>? SchutzGemeldet;

    /// <summary>Netzweg der Verbindung — leer, solange keiner bekannt ist.</summary>
    public string Netzweg => _quelle.Netzweg?.Kurz ?? "";

    /// <summary>
    /// Values are clamped to 0..1 and written with '.' and at most five decimals. For example,
    /// 0.123456 gives "0.12346", 1.7 gives "1" and -0.2 gives "0".
    /// </summary>
    private static string Zahl(double w) =>
        Math.Clamp(w, 0d, 1d).ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Eingabe — die Sitzung übersetzt, der Anrufer hält sich aus der Sache heraus.</summary>
    public void Zeiger(double x, double y) => _quelle.SendControl($"{{\"kind\":\"move\",\"x\":{Zahl(x)},\"y\":{Zahl(y)}}}");
    /// <summary>
    /// Numbers are interpolated directly. The bool is written by hand because bool.ToString gives
    /// "True", which is not valid JSON.
    /// </summary>
    public void Taste(int taste, bool gedrueckt) => _quelle.SendControl($"{{\"kind\":\"button\",\"button\":{taste},\"down\":{(gedrueckt ? "true" : "false")}}}");
    /// <summary>
    /// Free text goes through the serializer so quotes and control characters are escaped.
    /// </summary>
    public void Tippe(string text) => _quelle.SendControl(JsonSerializer.Serialize(new { kind = "char", text }));
    /// <summary>Eine VK-Taste — Enter, Tab, Pfeile.</summary>
    public void Tastencode(int vk, bool gedrueckt) => _quelle.SendControl($"{{\"kind\":\"key\",\"key\":{vk},\"down\":{(gedrueckt ? "true" : "false")}}}");
    public void Rad(int schritte) => _quelle.SendControl($"{{\"kind\":\"wheel\",\"delta\":{schritte}}}");

    /// <summary>Der Zeiger der Gegenseite als Bruchteil des Bildes, <c>null</c> bei unlesbarer Meldung.</summary>
    public event Action<(double X, double Y)?>? ZielzeigerGemeldet;
    public event Action<string, string>? Steuermeldung;

    /// <summary>Fordert den Zeiger der Gegenseite einmal an.</summary>
    public void ZielzeigerAnfordern() => _quelle.SendControl("{\"kind\":\"zeiger-an\"}");

    /// <summary>Die Zeigerform der Gegenseite.</summary>
    public event Action<string>? ZielzeigerformGemeldet;
    /// <summary>Das System der Gegenseite, sobald sie es gemeldet hat.</summary>
    public string? Zielsystem { get; private set; }
    public event Action<string>? SystemGemeldet;
    public void ZielzeigerformAnfordern() => _quelle.SendControl("{\"kind\":\"zeigerform-an\"}");
    /// <summary>Fragt bis zu sechsmal nach, bis die Gegenseite ihr System gemeldet hat.</summary>
    public async Task SystemErfragenAsync()
    {
        // Up to six tries 1.5 s apart, about 9 s in all. The loop stops as soon as a "system"
        // message sets Zielsystem; if none comes, Zielsystem stays null.
        for (var versuch = 0; versuch < 6 && Zielsystem == null; versuch++)
        {
            ZielzeigerformAnfordern();
            await Task.Delay(1500);
        }
    }

    private void EmpfangeSteuermeldung(string nachricht)
    {
        string? art = null, wert = null;
        try
        {
            using var dokument = JsonDocument.Parse(nachricht);
            // Messages whose root is not an object, or that have no string "kind", are ignored.
            var wurzel = dokument.RootElement; if (wurzel.ValueKind != JsonValueKind.Object) return;
            if (wurzel.TryGetProperty("kind", out var kindElement) && kindElement.ValueKind == JsonValueKind.String) art = kindElement.GetString();
            if (wurzel.TryGetProperty("text", out var textElement) && textElement.ValueKind == JsonValueKind.String) wert = textElement.GetString();
        }
        catch (JsonException) { return; }   // eine beschädigte Nachricht fällt aus
        if (art == null) return;
        // Order matters: protection status, then session actions and tools, then the rest. Later
        // branches only see kinds that no earlier one claimed.
        if (Schutzstatus.Lies(art, wert) is { } gesperrt) { SchutzGesperrt = gesperrt; SchutzGemeldet?.Invoke(gesperrt); }
        else if (EmpfangeSitzungswerkzeug(art, nachricht, wert) || EmpfangeWerkzeug(art, nachricht)) { }    // gehört den Sitzungsaktionen oder Werkzeugen
        else if (art == "system") { Zielsystem = wert; SystemGemeldet?.Invoke(wert!); }
        else if (art == "zeigerform") ZielzeigerformGemeldet?.Invoke(wert!);
        else if (art == "zeiger") ZielzeigerGemeldet?.Invoke(LiesZeiger(wert));
        else if (Dateien.Bearbeite(art, nachricht)) { }    // gehört dem Datenübertragungskanal
        else if (art == "disp-list") Bildschirme?.Invoke(LiesBildschirme(nachricht));
        else if (art == "aktion-ergebnis")
        {
            try {
                // The message is parsed a second time to read "name" and "ok". Only a literal true
                // counts as success.
                using var adok = JsonDocument.Parse(nachricht);
                var wa = adok.RootElement;
                AktionErgebnis?.Invoke(wa.TryGetProperty("name", out var an) ? an.GetString() ?? "" : "",
                                       wa.TryGetProperty("ok", out var ao) && ao.ValueKind == JsonValueKind.True);
            } catch (JsonException) { }
        }
        else Steuermeldung?.Invoke(art!, wert ?? "");
    }

    /// <summary>Strg+Alt+Entf auf der Gegenseite auslösen.</summary>
    public void StrgAltEntf() { _quelle.SendControl("{\"kind\":\"cad\"}"); }

    /// <summary>Eine Aktion des Hosts; der Name geht unverändert weiter, denn welche es gibt, sagt nur der Host.</summary>
    public void Aktion(string name) =>
        _quelle.SendControl(JsonSerializer.Serialize(new { kind = "aktion", name }));

    /// <summary>Meldung der Gegenseite zu einer Aktion.</summary>
    public event Action<string, bool>? AktionErgebnis;
    /// <summary>Einen Klemmtext an die Gegenseite schicken.</summary>
    public void AblageSetzen(string text) =>
        _quelle.SendControl(JsonSerializer.Serialize(new { kind = "clip-set", text }));
    /// <summary>Den Klemmtext von der Gegenseite holen.</summary>
    public void AblageHolen() => _quelle.SendControl("{\"kind\":\"clip-get\"}");

    // ── Bildschirme ──
    public event Action<(IReadOnlyList<Bildschirm> Bildschirme, int Aktiv)>? Bildschirme;

    /// <summary>Ein Bildschirm der Gegenseite.</summary>
    public sealed record Bildschirm(int Index, string Name, int Breite, int Hoehe, bool Haupt);

    /// <summary>Fordert die Liste der Bildschirme der Gegenseite an; sie kommt über das Ereignis
    ///  <see cref="Bildschirme"/>.</summary>
    public void BildschirmeAnfordern() => _quelle.SendControl("{\"kind\":\"disp-list\"}");

    /// <summary>Wählt den Schirm, von dem die Gegenseite die Bilder liefert.</summary>
    public void BildschirmWaehlen(int index) => _quelle.SendControl($"{{\"kind\":\"disp-set\",\"key\":{index}}}");

    /// <summary>Zerlegt die Meldung; eine beschädigte fällt aus, wie bei jeder anderen Art.</summary>
    public static (IReadOnlyList<Bildschirm> Bildschirme, int Aktiv) LiesBildschirme(string nachricht)
    {
        // Missing fields become 0 or "", and the active index defaults to 0. Malformed JSON yields
        // an empty list.
        var schirme = new List<Bildschirm>(); int aktiv = 0;
        try
        {
            using var dokument = JsonDocument.Parse(nachricht);
            var wurzel = dokument.RootElement;
            if (wurzel.TryGetProperty("aktiv", out var aktivEl) && aktivEl.TryGetInt32(out var wert)) aktiv = wert;
            if (wurzel.TryGetProperty("displays", out var liste) && liste.ValueKind == JsonValueKind.Array)
                foreach (var element in liste.EnumerateArray())
                {
                    int Zahl(string k) => element.TryGetProperty(k, out var z) && z.TryGetInt32(out var v) ? v : 0;
                    var name = element.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString() ?? "" : "";
                    var haupt = element.TryGetProperty("haupt", out var h) && h.ValueKind == JsonValueKind.True;
                    schirme.Add(new Bildschirm(Zahl("i"), name, Zahl("w"), Zahl("h"), haupt));
                }
        }
        catch (JsonException) { }
        return (schirme, aktiv);
    }

    /// <summary>Zerlegt „x;y“ in Bruchzahlen von null bis eins; alles andere ergibt <c>null</c>.</summary>
    public static (double X, double Y)? LiesZeiger(string? text)
    {
        // For example, "0.25;0.5" gives (0.25, 0.5). "0,25;0,5" gives null because of the
        // invariant culture, and values outside 0..1 also give null rather than being clamped.
        var teile = text?.Split(';');
        if (teile == null || teile.Length != 2
            || !double.TryParse(teile[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x)
            || !double.TryParse(teile[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var y)
            || x < 0 || x > 1 || y < 0 || y > 1) return null;
        return (x, y);
    }

    /// <summary>Holt die Werkzeuge der Gegenseite; leer, wenn sie nicht rechtzeitig antwortet.</summary>
    public async Task<IReadOnlyList<Werkzeug>> HoleWerkzeugeAsync()
    {
        TaskCompletionSource<IReadOnlyList<Werkzeug>> anfrage;
        lock (_werkzeugSchloss)
        {
            if (!IstOffen) return Array.Empty<Werkzeug>();
            // A non-empty list is cached for the session; an empty answer means the next call asks
            // again.
            if (_werkzeuge.Count > 0) return _werkzeuge;
            // Unlike the session actions, concurrent callers share one pending request through
            // ??=.
            anfrage = _werkzeugliste ??= new TaskCompletionSource<IReadOnlyList<Werkzeug>>(TaskCreationOptions.RunContinuationsAsynchronously);
        }
        try
        {
            _quelle.SendControl("{\"kind\":\"qf-list\"}");
            return await anfrage.Task.WaitAsync(TimeSpan.FromSeconds(8), _ende.Token);
        }
        catch (TimeoutException) { return Array.Empty<Werkzeug>(); }
        finally
        {
            lock (_werkzeugSchloss)
                if (ReferenceEquals(_werkzeugliste, anfrage)) _werkzeugliste = null;
        }
    }

    /// <summary>Führt ein Werkzeug auf der Gegenseite aus und liefert, was sie gemeldet hat.</summary>
    public async Task<Werkzeugergebnis> FuehreWerkzeugAsync(string id)
    {
        var anfrage = new TaskCompletionSource<Werkzeugergebnis>(TaskCreationOptions.RunContinuationsAsynchronously);
        var tag = Guid.NewGuid().ToString("N");
        lock (_werkzeugSchloss)
        {
            // At most four tool runs may be pending. A refusal reports Angenommen = false, meaning
            // it was never sent.
            if (!IstOffen || !_werkzeuge.Any(w => w.Id == id) || _werkzeugauftraege.Count >= 4)
                return new Werkzeugergebnis(false, false, "");
            _werkzeugauftraege[tag] = anfrage;
        }
        try
        {
            _quelle.SendControl(JsonSerializer.Serialize(new { kind = "qf-run", id, tag }));
            return await anfrage.Task.WaitAsync(TimeSpan.FromSeconds(90), _ende.Token);
        }
        catch (TimeoutException) { return new Werkzeugergebnis(true, false, ""); }
        finally
        {
            // Removing the entry frees one of the four slots, even after a timeout or
            // cancellation.
            lock (_werkzeugSchloss)
                _werkzeugauftraege.Remove(tag);
        }
    }

    /// <summary>Ein Werkzeug der Gegenseite.</summary>
    public sealed record Werkzeug(string Id, string Titel, string Kategorie, bool MitAusgabe);
    /// <summary>Ergebnis eines Befehls auf der Gegenseite; <c>Angenommen</c> unterscheidet „nicht angenommen“
    ///  von „fehlgeschlagen“.</summary>
    public sealed record Werkzeugergebnis(bool Angenommen, bool Gelungen, string Ausgabe);

    private IReadOnlyList<Werkzeug> _werkzeuge = Array.Empty<Werkzeug>();
    private TaskCompletionSource<IReadOnlyList<Werkzeug>>? _werkzeugliste;
    private readonly Dictionary<string, TaskCompletionSource<Werkzeugergebnis>> _werkzeugauftraege = new();

    /// <summary>
    /// A string field is cut to max characters; for example, a 1500-character title keeps its first
    /// 1000. A missing or non-string field gives "".
    /// </summary>
    internal static string Aktionsfeld(JsonElement w, string n, int max = 1000) =>
        w.TryGetProperty(n, out var o) && o.ValueKind == JsonValueKind.String
            ? o.GetString()![..Math.Min(o.GetString()!.Length, max)] : "";
    /// <summary>
    /// Only a literal true counts; a missing field, false or "true" gives false.
    /// </summary>
    internal static bool Aktionsschalter(JsonElement w, string n) =>
        w.TryGetProperty(n, out var o) && o.ValueKind == JsonValueKind.True;

    internal static string Werkzeugfeld(JsonElement w, string n, int max)
        => w.TryGetProperty(n, out var o) && o.ValueKind == JsonValueKind.String ? o.GetString()![..Math.Min(o.GetString()!.Length, max)] : "";
    internal static bool Werkzeugschalter(JsonElement w, string n) =>
        w.TryGetProperty(n, out var o) && o.ValueKind == JsonValueKind.True;
}
