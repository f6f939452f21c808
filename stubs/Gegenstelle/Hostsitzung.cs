// STAND-IN für die Seite des Hosts auf dem Netzweg zu einem Betrachter: wartet auf der Ersatzleitung,
// bestätigt Prüfungen, sendet Bilder (als Pakete), Lebenszeichen und Steuertexte und beantwortet die
// Steuertexte des Betrachters mit eigenem Zustand: Zeiger, Bildschirme, Ablage, Chat, Aktionen,
// Werkzeuge und Dateien in seinem Dateiordner.
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using ElvaVik.Transport.WebRtc;

namespace Gegenstelle;

public sealed class Hostsitzung : IDisposable
{
    private const int Paketgroesse = 1200;
    /// <summary>
    /// In this stub, two fixed displays are reported whatever screens the machine actually has.
    /// </summary>
    private static readonly (string Name, int Breite, int Hoehe)[] Bildschirme = [("Hauptbildschirm", 1920, 1080), ("Zweiter Bildschirm", 1280, 1024)];
    private static readonly string[] Aktionen = ["sperren", "abmelden", "neustart"];
    private static readonly (string Id, string Titel, bool Trennt)[] Sitzungsaktionen =
        [("bildschirm-sperren", "Bildschirm sperren", false), ("abmelden", "Benutzer abmelden", true)];
    private static readonly (string Id, string Titel, string Kategorie)[] Werkzeuge =
        [("systemangaben", "Systemangaben", "System"), ("dateiliste", "Dateien im Dateiordner", "Dateien")];

    private readonly Fernhost _host;
    private readonly string _betrachter, _angebotUfrag;
    private readonly string _ufrag = Guid.NewGuid().ToString("N")[..8], _pwd = Guid.NewGuid().ToString("N");
    private readonly TcpListener _horcher = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _ende = new();
    private readonly string _ordner;
    private Ersatzleitung? _leitung;
    private volatile bool _schluesselbild;
    private int _bilderLaufen;
    private uint _bild, _folge;
    private (double X, double Y) _zeiger;
    private bool _gedrueckt;
    private int _aktiv;
    private string _ablage = "";
    private FileStream? _hinauf;
    private string _hinaufName = "";
    private long _hinaufGroesse;
    private int _stuecke;
    private (string Id, string Pfad)? _abruf;
    private SemaphoreSlim _quittungenHerunter = new(0);
    private CancellationTokenSource? _herunterEnde;

    public Hostsitzung(Fernhost host, string betrachter, string angebotUfrag)
    {
        _host = host;
        _betrachter = betrachter;
        _angebotUfrag = angebotUfrag;
        _ordner = host.Einstellungen["Dateiordner"] is { Length: > 0 } ordner ? ordner : Path.Combine(Path.GetTempPath(), "gegenstelle-dateien");
        Directory.CreateDirectory(_ordner);
        _horcher.Start();
        _ = AnnehmenAsync();
    }

    public string Sdp => $"v=0\r\na=ice-ufrag:{_ufrag}\r\na=ice-pwd:{_pwd}\r\n";

    public string Kandidat
    {
        get
        {
            var punkt = (IPEndPoint)_horcher.LocalEndpoint;
            return $"candidate:1 1 tcp 2130706431 {punkt.Address} {punkt.Port} typ host";
        }
    }

    /// <summary>Das nächste Bild wird ein Schlüsselbild; die erste Anforderung startet die Bilder, denn dann ist der Betrachter bereit.</summary>
    public void Schluesselbild()
    {
        _schluesselbild = true;
        if (_leitung != null && Interlocked.Exchange(ref _bilderLaufen, 1) == 0)
            _ = SolangeAsync(TimeSpan.FromMilliseconds(100), SendeBildAsync);
    }

    /// <summary>Der Betrachter geht: nichts mehr senden. Die Leitung schließt er selbst.</summary>
    public void Beende() => _ende.Cancel();

    /// <summary>Nimmt die erste Verbindung an, deren Prüfung zu diesem Angebot und dieser Antwort passt.</summary>
    private async Task AnnehmenAsync()
    {
        try
        {
            var erwartet = $"{_ufrag}:{_angebotUfrag}:{_pwd}";
            while (_leitung is null)
            {
                var leitung = new Ersatzleitung(await _horcher.AcceptTcpClientAsync(_ende.Token));
                var pruefung = await leitung.LiesAsync(_ende.Token);
                if (pruefung is { Art: Rahmenart.Pruefung } p && Encoding.UTF8.GetString(p.Inhalt) == erwartet) _leitung = leitung;
                else leitung.Dispose();
            }
            _horcher.Stop();
            await _leitung.SendeAsync(Rahmenart.Bestaetigung, ReadOnlyMemory<byte>.Empty, _ende.Token);
            _host.Vermerke("Netzweg steht");
            await SendeSteuerAsync(new { kind = "schutz", text = _host.Einstellungen["Schutz"] ?? "frei" });
            _ = SolangeAsync(WebRtcVideoReceiver.PulsTakt, () => _leitung.SendeAsync(Rahmenart.Puls, ReadOnlyMemory<byte>.Empty, _ende.Token));
            // Gelesen wird, bis der Betrachter die Leitung schließt, auch nach seinem „bye“.
            while (await _leitung.LiesAsync() is { } rahmen)
            {
                if (rahmen.Art == Rahmenart.Pruefung && !_ende.IsCancellationRequested) await _leitung.SendeAsync(Rahmenart.Bestaetigung, ReadOnlyMemory<byte>.Empty, _ende.Token);
                else if (rahmen.Art == Rahmenart.Steuer) await SteuerungAsync(Encoding.UTF8.GetString(rahmen.Inhalt), false);
            }
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
        Dispose();
    }

    private async Task SolangeAsync(TimeSpan takt, Func<Task> schritt)
    {
        try
        {
            while (true)
            {
                await Task.Delay(takt, _ende.Token);
                await schritt();
            }
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException or ObjectDisposedException) { }
    }

    /// <summary>Ein Bild in Paketen: jedes dreißigste und das nach einer Anforderung ist ein Schlüsselbild.</summary>
    private async Task SendeBildAsync()
    {
        var schluessel = _schluesselbild || _bild % 30 == 0;
        _schluesselbild = false;
        var nutzlast = new byte[schluessel ? 24_000 : 2_400];
        // In this stub, a frame is random bytes, 24,000 for a keyframe and 2,400 otherwise, not
        // screen content.
        Random.Shared.NextBytes(nutzlast);
        var teile = (nutzlast.Length + Paketgroesse - 1) / Paketgroesse;
        var zeit = Environment.TickCount64;
        for (var teil = 0; teil < teile; teil++)
            await _leitung!.SendeAsync(Rahmenart.Paket, Ersatzleitung.Paket(_folge++, _bild, teil, teile, schluessel, zeit,
                nutzlast.AsSpan(teil * Paketgroesse, Math.Min(Paketgroesse, nutzlast.Length - teil * Paketgroesse))), _ende.Token);
        _bild++;
    }

    private Task SendeSteuerAsync(object nachricht) =>
        _leitung!.SendeAsync(Rahmenart.Steuer, JsonSerializer.SerializeToUtf8Bytes(nachricht), _ende.Token);

    private static string Text(JsonElement w, string name) =>
        w.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : "";

    /// <summary>Ein Steuertext des Betrachters; die Antwort nimmt denselben Weg zurück.</summary>
    public async Task SteuerungAsync(string text, bool ueberVermittlung)
    {
        Func<object, Task> antworte = ueberVermittlung
            ? n => _host.AnBetrachterAsync(_betrachter, "steuerung", JsonSerializer.Serialize(n))
            : SendeSteuerAsync;
        using var dokument = JsonDocument.Parse(text);
        var n = dokument.RootElement;
        var art = Text(n, "kind");
        switch (art)
        {
            case "move":
                _zeiger = (n.GetProperty("x").GetDouble(), n.GetProperty("y").GetDouble());
                _host.Vermerke(text);
                break;
            case "button":
                _gedrueckt = n.GetProperty("down").GetBoolean();
                _host.Vermerke(text);
                break;
            case "char" or "key" or "wheel" or "cad" or "report":
                _host.Vermerke(text);
                break;
            case "keyframe":
                Schluesselbild();
                break;
            case "zeiger-an":
                await antworte(new { kind = "zeiger", text = string.Create(CultureInfo.InvariantCulture, $"{_zeiger.X};{_zeiger.Y}") });
                break;
            case "zeigerform-an":
                await antworte(new { kind = "system", text = RuntimeInformation.OSDescription });
                await antworte(new { kind = "zeigerform", text = _gedrueckt ? "hand" : "pfeil" });
                break;
            case "disp-list":
                await antworte(new
                {
                    kind = "disp-list", aktiv = _aktiv,
                    displays = Bildschirme.Select((b, i) => new { i, name = b.Name, w = b.Breite, h = b.Hoehe, haupt = i == 0 }),
                });
                break;
            case "disp-set":
                if (n.GetProperty("key").GetInt32() is var schirm && schirm >= 0 && schirm < Bildschirme.Length)
                {
                    _aktiv = schirm;
                    _schluesselbild = true;
                }
                _host.Vermerke(text);
                break;
            case "aktion":
                _host.Vermerke(text);
                // In this stub, the action is not carried out. Any name in the fixed list is
                // simply answered with ok.
                await antworte(new { kind = "aktion-ergebnis", name = Text(n, "name"), ok = Aktionen.Contains(Text(n, "name")) });
                break;
            case "clip-set":
                _ablage = Text(n, "text");
                break;
            case "clip-get":
                await antworte(new { kind = "clip", text = _ablage });
                break;
            case "chat":
                // Statt der Person am Host antwortet der Stand-in mit einem Zitat.
                _host.Vermerke(text);
                await antworte(new { kind = "chat", text = $"Gelesen: „{Text(n, "text")}“" });
                break;
            case "sa-list":
                await antworte(new
                {
                    kind = "sa-list",
                    aktionen = Sitzungsaktionen.Select(a => new
                    {
                        id = a.Id, titel = a.Titel, beschreibung = a.Titel + " auf dem Host.", bestaetigen = true,
                        trennt = a.Trennt, kommtZurueck = !a.Trennt, danach = a.Trennt ? "Die Sitzung endet." : "",
                    }),
                });
                break;
            case "sa-run":
                // In this stub, a known session action is answered as executed, but nothing is
                // locked or logged off.
                var aktion = Sitzungsaktionen.FirstOrDefault(a => a.Id == Text(n, "id"));
                _host.Vermerke(text);
                await antworte(new { kind = "sa-result", tag = Text(n, "tag"), ok = aktion.Id != null,
                    text = aktion.Id != null ? aktion.Titel + ": ausgeführt" : "Unbekannte Aktion" });
                break;
            case "qf-list":
                await antworte(new { kind = "qf-list", werkzeuge = Werkzeuge.Select(w => new { id = w.Id, titel = w.Titel, kategorie = w.Kategorie, mitAusgabe = true }) });
                break;
            case "qf-run":
                var ausgabe = Text(n, "id") switch
                {
                    "systemangaben" => $"{Environment.MachineName}: {RuntimeInformation.OSDescription}, {Environment.ProcessorCount} Kerne, .NET {Environment.Version}",
                    "dateiliste" => string.Join("\n", Directory.GetFiles(_ordner).Select(Path.GetFileName)),
                    _ => null,
                };
                await antworte(new { kind = "qf-result", tag = Text(n, "tag"), ok = ausgabe != null, ausgabe = ausgabe ?? "Unbekanntes Werkzeug" });
                break;
            default:
                if (art.StartsWith("file-", StringComparison.Ordinal)) await DateiAsync(art, n, antworte);
                break;
        }
    }

    private string Pfad(string name) => Path.Combine(_ordner, Path.GetFileName(name));

    /// <summary>Dateien: hinauf in „name.teil“, das nach einem Abbruch zum Fortsetzen bleibt, und herunter in Stücken.</summary>
    private async Task DateiAsync(string art, JsonElement n, Func<object, Task> antworte)
    {
        switch (art)
        {
            case "file-begin":
                _hinauf?.Dispose();
                _hinaufName = Path.GetFileName(Text(n, "name"));
                _hinaufGroesse = n.GetProperty("size").GetInt64();
                _stuecke = 0;
                var fortsetzen = n.TryGetProperty("resumable", out var r) && r.ValueKind == JsonValueKind.True;
                _hinauf = new FileStream(Pfad(_hinaufName) + ".teil", fortsetzen ? FileMode.Append : FileMode.Create);
                _host.Vermerke($"Datei {_hinaufName} ab {_hinauf.Length}");
                await antworte(new { kind = "file-ready", offset = _hinauf.Length });
                break;
            case "file-chunk":
                _hinauf?.Write(Convert.FromBase64String(Text(n, "data")));
                if (++_stuecke % 16 == 0) await antworte(new { kind = "file-ack" });
                break;
            case "file-end" when _hinauf != null:
                var laenge = _hinauf.Length;
                _hinauf.Dispose();
                _hinauf = null;
                var ok = laenge == _hinaufGroesse;
                if (ok) File.Move(Pfad(_hinaufName) + ".teil", Pfad(_hinaufName), true);
                else File.Delete(Pfad(_hinaufName) + ".teil");
                _host.Vermerke($"Datei {_hinaufName}: {laenge} Bytes");
                await antworte(new { kind = "file-result", ok, text = ok ? $"{laenge} Bytes gespeichert." : $"{laenge} statt {_hinaufGroesse} Bytes." });
                break;
            case "file-abort":
                _hinauf?.Dispose();
                _hinauf = null;
                _host.Vermerke($"Datei {_hinaufName} abgebrochen");
                break;
            case "file-list":
                await antworte(new
                {
                    kind = "file-list-result",
                    dateien = new DirectoryInfo(_ordner).GetFiles().Where(d => d.Extension != ".teil")
                        .Select(d => new { name = d.Name, size = d.Length, modified = d.LastWriteTimeUtc }),
                });
                break;
            case "file-fetch":
                var pfad = Pfad(Text(n, "name"));
                if (!File.Exists(pfad))
                {
                    await antworte(new { kind = "file-result", dir = "down", ok = false, text = "Die Datei gibt es hier nicht." });
                    break;
                }
                _abruf = (Guid.NewGuid().ToString("N"), pfad);
                await antworte(new { kind = "file-offer", id = _abruf.Value.Id, size = new FileInfo(pfad).Length });
                break;
            case "file-accept":
                if (_abruf is { } abruf && abruf.Id == Text(n, "id")) _ = HerunterAsync(abruf.Pfad, antworte);
                break;
            case "file-ack-down":
                _quittungenHerunter.Release();
                break;
            case "file-decline":
                _herunterEnde?.Cancel();
                break;
        }
    }

    /// <summary>Sendet die Datei in Stücken zu 12 KiB und wartet nach je 16 auf die Quittung.</summary>
    private async Task HerunterAsync(string pfad, Func<object, Task> antworte)
    {
        using var ende = CancellationTokenSource.CreateLinkedTokenSource(_ende.Token);
        _herunterEnde = ende;
        var quittungen = _quittungenHerunter = new SemaphoreSlim(0);
        try
        {
            await using var datei = File.OpenRead(pfad);
            var puffer = new byte[12 * 1024];
            int gelesen, stuecke = 0;
            while ((gelesen = await datei.ReadAsync(puffer, ende.Token)) > 0)
            {
                await antworte(new { kind = "file-chunk-down", data = Convert.ToBase64String(puffer, 0, gelesen) });
                if (++stuecke % 16 == 0 && !await quittungen.WaitAsync(TimeSpan.FromSeconds(30), ende.Token)) return;
            }
            await antworte(new { kind = "file-end-down" });
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    public void Dispose()
    {
        _ende.Cancel();
        _horcher.Stop();
        _leitung?.Dispose();
        _hinauf?.Dispose();
    }
}
