/*
 * Moves files in both directions over a message channel: every outgoing message is a JSON object
 * with a kind field passed to the injected string sender, and incoming file-* messages are fed to
 * Bearbeite. SendeAsync announces an upload with file-begin, skips whatever the file-ready offset
 * says is already there, streams base64 chunks and blocks on a semaphore that file-ack messages
 * release, so only a bounded amount of data is unacknowledged. HoleAsync requests a file and lets
 * an Empfang object take the offer, write the chunks to the target stream and acknowledge each
 * window. Separate semaphores allow one upload and one download at a time, and the two may run
 * side by side.
 */
using System.Text.Json;

namespace ElvaVik.Probe.Kern;

/// <summary>Dateiübertragung im Sitzungskanal.</summary>
public sealed class Dateiweg
{
    /// <summary>Obergrenze je gesendeter Datei.</summary>
    public const long MaxBytes = 256L * 1024 * 1024;

    /// <summary>Stück je Nachricht – die Daten gehen base64 durch die Leitung.</summary>
    private const int StueckBytes = 12 * 1024;

    /// <summary>Stücke zwischen zwei Quittungen (Gleitfenster).</summary>
    private const int Fenster = 16;

    /// <summary>Fenster ohne Quittung, bevor gewartet wird.</summary>
    private const int FensterUnterwegs = 4;

    /// <summary>
    /// Used for the ready and ack waits, the final upload result, the list reply and the silence
    /// limit of a download.
    /// </summary>
    private static readonly TimeSpan Antwortfrist = TimeSpan.FromSeconds(30);

    private readonly Action<string> _sende;
    private readonly SemaphoreSlim _hinauf = new(1, 1);
    private readonly SemaphoreSlim _herunter = new(1, 1);
    /// <summary>
    /// Counts file-ready and file-ack messages. It is replaced at the start of each upload, so
    /// releases left over from an earlier upload cannot count for the next one.
    /// </summary>
    private SemaphoreSlim _quittungen = new(0);
    /// <summary>
    /// Reset to null when SendeAsync ends, so a result that arrives late completes nothing.
    /// </summary>
    private TaskCompletionSource<(bool ok, string text)>? _ergebnis;
    /// <summary>
    /// Set by the message handler and read by the send loop, which run on different threads.
    /// </summary>
    private volatile bool _abgesagt;
    /// <summary>
    /// Filled from file-ready before the semaphore is released, so SendeAsync reads it only after
    /// its first wait returns.
    /// </summary>
    private long _bereitAb;
    private TaskCompletionSource<IReadOnlyList<Eintrag>>? _liste;
    private Empfang? _empfang;

    /// <summary>Übersprungene Anfangsmenge der letzten Übertragung – 0 bei Neubeginn.</summary>
    public long Fortgesetzt { get; private set; }

    public Dateiweg(Action<string> sende) => _sende = sende;

    public sealed record Eintrag(string Name, long Groesse, DateTime Geaendert);

    /// <summary>Eine eingehende 'file-*'-Nachricht bearbeiten.</summary>
    public bool Bearbeite(string art, string roh)
    {
        // False lets the caller route other kinds elsewhere; any file-* kind counts as handled,
        // even if it is unknown or its JSON does not parse.
        if (!art.StartsWith("file-", StringComparison.Ordinal)) return false;
        try
        {
            using var doc = JsonDocument.Parse(roh);
            var w = doc.RootElement;
            switch (art)
            {
                case "file-ready":
                    // A missing or non-integer offset gives 0, meaning the upload starts from the
                    // beginning.
                    _bereitAb = w.TryGetProperty("offset", out var a) && a.TryGetInt64(out var ab) ? ab : 0;
                    _quittungen.Release();
                    break;
                case "file-ack":
                    _quittungen.Release();
                    break;
                case "file-result":
                    var ok = w.TryGetProperty("ok", out var e) && e.ValueKind == JsonValueKind.True;
                    var text = Text(w, "text");
                    if (Text(w, "dir") == "down") // zum eigenen Abholen – nicht der Upload-Pfad, trotz gleichem Wort
                        _empfang?.Scheitere(text.Length > 0 ? text : "Datei nicht verfügbar");
                    else
                    {
                        if (!ok)
                        {
                            // The flag is set before the release, so the woken upload loop sees
                            // the refusal rather than a normal acknowledgement.
                            _abgesagt = true;
                            _quittungen.Release();
                        }
                        _ergebnis?.TrySetResult((ok, text));
                    }
                    break;
                case "file-list-result":
                    var eintraege = new List<Eintrag>();
                    if (w.TryGetProperty("dateien", out var fs) && fs.ValueKind == JsonValueKind.Array)
                        foreach (var f in fs.EnumerateArray())
                            eintraege.Add(new Eintrag(
                                Text(f, "name"),
                                f.TryGetProperty("size", out var s) && s.TryGetInt64(out var sz) ? sz : 0,
                                f.TryGetProperty("modified", out var m) && m.TryGetDateTime(out var mt) ? mt : default));
                    // Only the most recent ListeAsync call receives the list, because each call
                    // replaces this field.
                    _liste?.TrySetResult(eintraege);
                    break;
                case "file-offer":
                    _empfang?.Angebot(Text(w, "id"),
                        w.TryGetProperty("size", out var o) && o.TryGetInt64(out var go) ? go : 0);
                    break;
                case "file-chunk-down":
                    _empfang?.Stueck(Text(w, "data"));
                    break;
                case "file-end-down":
                    // Only an explicit ok:false counts as failure; a missing ok finishes the
                    // download normally.
                    if (w.TryGetProperty("ok", out var gut) && gut.ValueKind == JsonValueKind.False)
                        _empfang?.Scheitere(Text(w, "text"));
                    else _empfang?.Ende();
                    break;
            }
        }
        catch (JsonException) { }
        return true;
    }

    /// <summary>
    /// Yields "" when the element is not an object, or when the property is missing or not a
    /// string.
    /// </summary>
    private static string Text(JsonElement w, string name) =>
        w.ValueKind == JsonValueKind.Object && w.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String
            ? e.GetString() ?? "" : "";

    private void Sende(object nachricht) => _sende(JsonSerializer.Serialize(nachricht));

    /// <summary>Datei an den Zielrechner senden – <paramref name="fortschritt"/> 0..1.</summary>
    public async Task<(bool ok, string text)> SendeAsync(string name, Stream strom, long groesse,
        IProgress<double>? fortschritt = null, CancellationToken abbruch = default)
    {
        if (groesse <= 0) return (false, "Die Datei ist leer.");
        // With 256 MiB the message reads "größer als 256 MB".
        if (groesse > MaxBytes) return (false, $"Die Datei ist größer als {MaxBytes / 1024 / 1024} MB.");

        // Cancellation here throws before the try block, so no file-abort is sent and the
        // semaphore is not released.
        await _hinauf.WaitAsync(abbruch);
        try
        {
            _quittungen = new SemaphoreSlim(0);
            _ergebnis = new TaskCompletionSource<(bool, string)>(TaskCreationOptions.RunContinuationsAsynchronously);
            _abgesagt = false;
            _bereitAb = 0;

            // Die Antwort 'ready' nennt, wo fortgesetzt wird.
            Sende(new { kind = "file-begin", name, size = groesse, resumable = true });
            // False means no file-ready arrived within the time limit; cancellation throws into
            // the catch below instead.
            if (!await WarteAsync(abbruch) || _abgesagt)
                return await ErgebnisOderAsync("Der Zielrechner hat die Datei nicht angenommen.");

            var puffer = new byte[StueckBytes];
            long gesendet = 0;
            // Fortsetzen: den schon übertragenen Anfang überspringen.
            if (_bereitAb > 0 && _bereitAb < groesse)
            {
                if (strom.CanSeek) strom.Seek(_bereitAb, SeekOrigin.Begin);
                else
                {
                    long rest = _bereitAb;
                    while (rest > 0)
                    {
                        // Reads at most the remaining bytes, so none past the offset are consumed:
                        // an offset of 30000 with the 12288-byte buffer reads 12288, 12288 and
                        // 5424.
                        var gelesen = await strom.ReadAsync(puffer.AsMemory(0, (int)Math.Min(puffer.Length, rest)), abbruch);
                        if (gelesen == 0) break; // Datei kürzer als gemeldet
                        rest -= gelesen;
                    }
                }
                gesendet = _bereitAb;
                Fortgesetzt = _bereitAb;
            }
            else Fortgesetzt = 0;
            // imFenster counts chunks in the current window and offen counts windows still
            // awaiting an ack.
            int n, imFenster = 0, offen = 0;
            while ((n = await strom.ReadAsync(puffer, abbruch)) > 0)
            {
                if (_abgesagt) return await ErgebnisOderAsync("Übertragung abgebrochen.");
                Sende(new { kind = "file-chunk", data = Convert.ToBase64String(puffer, 0, n) });
                gesendet += n;
                // On a resume the progress starts at the skipped share, for example 0.5 after an
                // offset of half the size.
                fortschritt?.Report((double)gesendet / groesse);

                // Every 16 chunks close a window. When the fourth open window closes, offen goes
                // to 4, drops back to 3 and one ack is awaited. From then on each further window
                // waits for one ack.
                if (++imFenster >= Fenster)
                {
                    imFenster = 0;
                    if (++offen >= FensterUnterwegs)
                    {
                        offen--;
                        if (!await WarteAsync(abbruch))
                        {
                            Sende(new { kind = "file-abort" });
                            return (false, "Keine Antwort vom Zielrechner.");
                        }
                    }
                }
            }
            Sende(new { kind = "file-end" });
            // If abbruch fires here, the cancelled delay task wins WhenAny and the method reports
            // no result instead of throwing.
            var genug = await Task.WhenAny(_ergebnis.Task, Task.Delay(Antwortfrist, abbruch)) == _ergebnis.Task;
            return genug ? _ergebnis.Task.Result : (false, "Kein Ergebnis vom Zielrechner.");
        }
        catch (OperationCanceledException)
        {
            Sende(new { kind = "file-abort" });
            return (false, "Abgebrochen.");
        }
        finally { _ergebnis = null; _hinauf.Release(); }
    }

    private Task<bool> WarteAsync(CancellationToken abbruch) => _quittungen.WaitAsync(Antwortfrist, abbruch);

    private async Task<(bool ok, string text)> ErgebnisOderAsync(string sonst)
    {
        var r = _ergebnis;
        // Gives a refusal message up to 500 ms to arrive, so its text can replace the generic one.
        if (r is not null && await Task.WhenAny(r.Task, Task.Delay(500)) == r.Task) return r.Task.Result;
        return (false, sonst);
    }

    /// <summary>Dateien einholen, die der Zielrechner zur Ablage bereithält.</summary>
    public async Task<IReadOnlyList<Eintrag>> ListeAsync(CancellationToken abbruch = default)
    {
        var warten = new TaskCompletionSource<IReadOnlyList<Eintrag>>(TaskCreationOptions.RunContinuationsAsynchronously);
        _liste = warten;
        Sende(new { kind = "file-list" });
        // A cancelled abbruch also makes the delay task win, so cancellation surfaces as a
        // TimeoutException.
        if (await Task.WhenAny(warten.Task, Task.Delay(Antwortfrist, abbruch)) != warten.Task)
            throw new TimeoutException("Keine Antwort vom Zielrechner.");
        return warten.Task.Result;
    }

    /// <summary>Eine Datei vom Zielrechner holen – in <paramref name="ziel"/> schreibend.</summary>
    public async Task<(bool ok, string text)> HoleAsync(string name, Stream ziel,
        IProgress<double>? fortschritt = null, CancellationToken abbruch = default)
    {
        await _herunter.WaitAsync(abbruch);
        var empfang = new Empfang(this, ziel, fortschritt);
        // Bearbeite forwards offer, chunk and end messages to whatever Empfang is stored here; it
        // is cleared in finally.
        _empfang = empfang;
        try
        {
            Sende(new { kind = "file-fetch", name });
            // Gegen Stille eine Frist.
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            // Jedes ankommende Stück verlängert die Frist – sonst bricht eine langsame Leitung mitten in der Datei ab.
            empfang.Lebenszeichen = () => frist.CancelAfter(Antwortfrist);
            frist.CancelAfter(Antwortfrist);
            // A timeout or a cancelled abbruch ends the download as a failure through Scheitere
            // rather than by throwing.
            using var _ = frist.Token.Register(() => empfang.Scheitere("Keine Antwort vom Zielrechner."));
            return await empfang.Fertig.Task;
        }
        finally
        {
            // Only a known offer id can be declined. A (false, text) result still completes the
            // task successfully, so it does not trigger this message.
            if (empfang.Id is not null && !empfang.Fertig.Task.IsCompletedSuccessfully)
                Sende(new { kind = "file-decline", id = empfang.Id });
            _empfang = null;
            _herunter.Release();
        }
    }

    /// <summary>Ein angebotener Abruf – Quittung je Fenster.</summary>
    private sealed class Empfang
    {
        private readonly Dateiweg _weg;
        private readonly Stream _ziel;
        private readonly IProgress<double>? _fortschritt;
        public readonly TaskCompletionSource<(bool ok, string text)> Fertig =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public string? Id;
        public Action? Lebenszeichen;
        private long _groesse, _empfangen;
        private int _imFenster;

        public Empfang(Dateiweg weg, Stream ziel, IProgress<double>? fortschritt)
        {
            _weg = weg;
            _ziel = ziel;
            _fortschritt = fortschritt;
        }

        public void Angebot(string id, long groesse)
        {
            Id = id;
            _groesse = groesse;
            Lebenszeichen?.Invoke();
            // Accepts at once; the sender's reaction to the accept is not handled here.
            _weg.Sende(new { kind = "file-accept", id });
        }

        public void Stueck(string daten)
        {
            // Chunks that arrive after a failure or after the end are dropped, so nothing more is
            // written to the target.
            if (Fertig.Task.IsCompleted) return;
            byte[] stueck;
            try
            {
                stueck = Convert.FromBase64String(daten);
                _ziel.Write(stueck);
                _empfangen += stueck.Length;
            }
            catch (Exception ex) when (ex is FormatException or IOException)
            {
                Scheitere("Schreiben fehlgeschlagen: " + ex.Message);
                return;
            }
            Lebenszeichen?.Invoke();
            // An unknown size of 0 means no progress is reported.
            if (_groesse > 0) _fortschritt?.Report((double)_empfangen / _groesse);
            if (++_imFenster >= Fenster)
            {
                _imFenster = 0;
                // Reports the running byte total every 16 chunks, for example received 196608
                // after 16 full 12-KiB chunks.
                _weg.Sende(new { kind = "file-ack-down", id = Id, received = _empfangen });
            }
        }

        public void Ende()
        {
            try { _ziel.Flush(); }
            catch (IOException ex)
            {
                Scheitere("Schreiben fehlgeschlagen: " + ex.Message);
                return;
            }
            // A size of 0 accepts any amount; size 1000 with 800 received yields "Unvollständig:
            // 800 von 1000 Bytes".
            Fertig.TrySetResult(_groesse <= 0 || _empfangen == _groesse
                ? (true, $"{_empfangen} Bytes empfangen")
                : (false, $"Unvollständig: {_empfangen} von {_groesse} Bytes"));
        }

        /// <summary>
        /// TrySetResult means only the first outcome counts; later failures or an end change
        /// nothing.
        /// </summary>
        public void Scheitere(string text) => Fertig.TrySetResult((false, text));
    }
}
