/*
 * Runs session tests against one open session: the xUnit class fixture OffeneSitzung starts a
 * Gegenstellenlauf with recording protection locked and opens a Fernsitzung to host-1 once, and
 * every test in Sitzung reuses that session and run. Tests send input, chat, actions, clipboard
 * text and files through the session, then either poll the host's printed lines or wait on session
 * events with a ten-second limit. Chat history and the host's file folder are shared by all tests.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using ElvaVik.Console.Wpf;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Tests;

/// <summary>Eine offene Sitzung zum Stand-in, dessen Aufnahmeschutz sperrt.</summary>
public sealed class OffeneSitzung : IAsyncLifetime
{
    /// <summary>
    /// Both properties are set in InitializeAsync before any test runs; the null! initialisers only
    /// satisfy nullability.
    /// </summary>
    internal Gegenstellenlauf Lauf { get; private set; } = null!;
    public Fernsitzung Sitzung { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Lauf = await Gegenstellenlauf.StarteAsync("--Schutz", "gesperrt");
        // Opened without an account and with a status callback that discards every message.
        Sitzung = (await Fernsitzung.OeffneAsync(Lauf.Url, "test-token", "host-1", "host-1", null, _ => { }))!;
    }

    public async Task DisposeAsync()
    {
        // The session goes first, so its closing message can still reach the running host.
        await Sitzung.DisposeAsync();
        await Lauf.DisposeAsync();
    }
}

public class Sitzung(OffeneSitzung offen) : IClassFixture<OffeneSitzung>
{
    private Fernsitzung S => offen.Sitzung;
    private Gegenstellenlauf L => offen.Lauf;
    private static readonly TimeSpan Frist = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Cancels as soon as a report of 20% or more arrives, cutting an upload off part way.
    /// </summary>
    private sealed class Abbrecher(CancellationTokenSource abbruch) : IProgress<double>
    {
        public void Report(double wert) { if (wert >= 0.2) abbruch.Cancel(); }
    }

    /// <summary>
    /// Accepts writes but throws on Flush, so HoleAsync fails while writing to the target.
    /// </summary>
    private sealed class VollesZiel : MemoryStream
    {
        public override void Flush() => throw new IOException("Datenträger voll");
    }

    [Fact]
    public async Task Eingaben_erreichen_den_Host()
    {
        // The host is expected to print y as 1 for 1.7, so pointer values are clamped to 1 before
        // sending.
        S.Zeiger(0.25, 1.7);
        S.Taste(1, true);
        S.Tippe("Grüße \"zurück\"");
        S.Tastencode(13, false);
        S.Rad(-3);
        S.StrgAltEntf();
        foreach (var zeile in new[] { "{\"kind\":\"move\",\"x\":0.25,\"y\":1}", "{\"kind\":\"button\",\"button\":1,\"down\":true}",
                     "{\"kind\":\"key\",\"key\":13,\"down\":false}", "{\"kind\":\"wheel\",\"delta\":-3}", "{\"kind\":\"cad\"}" })
            await L.AusgegebenAsync(zeile);
        // The typed text is compared after parsing the JSON line, so escaping of quotes and
        // umlauts in the line does not matter.
        await Gegenstellenlauf.BisAsync(() => L.Host.Ausgabe.Any(z => z.Contains("\"char\"")
            && JsonDocument.Parse(z).RootElement.GetProperty("text").GetString() == "Grüße \"zurück\""));
    }

    [Fact]
    public async Task Chat_geht_hin_und_zurueck_und_bleibt_im_Verlauf()
    {
        // Blank text and text over 4000 characters are refused; accepted text is trimmed before it
        // is stored.
        Assert.False(S.SendeChat("   "));
        Assert.False(S.SendeChat(new string('x', 4001)));
        Assert.True(S.SendeChat(" Hallo "));
        await Gegenstellenlauf.BisAsync(() => S.Chatverlauf.Contains(new Fernsitzung.Chatzeile(false, "Gelesen: „Hallo“")));
        Assert.Equal(new Fernsitzung.Chatzeile(true, "Hallo"), S.Chatverlauf[0]);

        // One Hallo and 110 lines, each with a read receipt, make 222 entries; the history keeps
        // the newest 200, so the 22 oldest, Hallo among them, are dropped.
        for (var i = 0; i < 110; i++) S.SendeChat($"Zeile {i}");
        await Gegenstellenlauf.BisAsync(() => S.Chatverlauf[^1] == new Fernsitzung.Chatzeile(false, "Gelesen: „Zeile 109“"));
        Assert.Equal(200, S.Chatverlauf.Count);
        Assert.DoesNotContain(new Fernsitzung.Chatzeile(true, "Hallo"), S.Chatverlauf);
    }

    [Fact]
    public async Task Sitzungsaktionen_nur_aus_der_Liste_des_Hosts()
    {
        var abgelehnt = new Fernsitzung.Aktionantwort(false, Sprachmanager.Text("T.Meld.Aktion.AktionenBrauchen"));
        // Before the action list is fetched every action is refused with the same text, and
        // afterwards unknown ids still are.
        Assert.Equal(abgelehnt, await S.FuehreSitzungsaktionAsync("bildschirm-sperren"));
        var aktionen = await S.HoleSitzungsaktionenAsync();
        Assert.Equal(new Fernsitzung.Sitzungsaktion("abmelden", "Benutzer abmelden", "Benutzer abmelden auf dem Host.",
            true, true, false, "Die Sitzung endet."), aktionen[1]);
        Assert.Equal(new Fernsitzung.Aktionantwort(true, "Bildschirm sperren: ausgeführt"), await S.FuehreSitzungsaktionAsync("bildschirm-sperren"));
        Assert.Equal(abgelehnt, await S.FuehreSitzungsaktionAsync("gibt-es-nicht"));
    }

    [Fact]
    public async Task Werkzeuge_liefern_die_Ausgabe_des_Hosts()
    {
        // Likewise a tool runs only after HoleWerkzeugeAsync; before that the result is not
        // accepted, not successful and empty.
        Assert.Equal(new Fernsitzung.Werkzeugergebnis(false, false, ""), await S.FuehreWerkzeugAsync("systemangaben"));
        Assert.Equal(["systemangaben", "dateiliste"], (await S.HoleWerkzeugeAsync()).Select(w => w.Id));
        var ergebnis = await S.FuehreWerkzeugAsync("systemangaben");
        Assert.True(ergebnis.Angenommen && ergebnis.Gelungen);
        Assert.StartsWith(Environment.MachineName + ": ", ergebnis.Ausgabe);
        Assert.False((await S.FuehreWerkzeugAsync("gibt-es-nicht")).Angenommen);
    }

    [Fact]
    public async Task Zeiger_Zeigerform_und_System_der_Gegenseite()
    {
        // TrySetResult lets later events after the first pass without throwing.
        var zeiger = new TaskCompletionSource<(double X, double Y)?>();
        var form = new TaskCompletionSource<string>();
        S.ZielzeigerGemeldet += z => zeiger.TrySetResult(z);
        S.ZielzeigerformGemeldet += f => form.TrySetResult(f);
        S.Zeiger(0.5, 0.75);
        S.Taste(0, false);
        S.ZielzeigerAnfordern();
        Assert.Equal((0.5, 0.75), await zeiger.Task.WaitAsync(Frist));
        await S.SystemErfragenAsync();
        Assert.Equal(RuntimeInformation.OSDescription, S.Zielsystem);
        Assert.Equal("pfeil", await form.Task.WaitAsync(Frist));
    }

    [Fact]
    public async Task Bildschirme_mit_dem_aktiven_und_Wahl()
    {
        var listen = new ConcurrentQueue<(IReadOnlyList<Fernsitzung.Bildschirm> Bildschirme, int Aktiv)>();
        S.Bildschirme += listen.Enqueue;
        S.BildschirmeAnfordern();
        // Waiting for the first list before choosing keeps the replies apart: the first names
        // display 0 as active, the second display 1.
        await Gegenstellenlauf.BisAsync(() => listen.Count == 1);
        S.BildschirmWaehlen(1);
        S.BildschirmeAnfordern();
        await Gegenstellenlauf.BisAsync(() => listen.Count == 2);
        Assert.Equal(new Fernsitzung.Bildschirm(0, "Hauptbildschirm", 1920, 1080, true), listen.First().Bildschirme[0]);
        Assert.Equal([0, 1], listen.Select(l => l.Aktiv));
    }

    [Fact]
    public async Task Aktionen_des_Hosts_melden_Erfolg()
    {
        var ergebnisse = new ConcurrentQueue<(string, bool)>();
        S.AktionErgebnis += (name, ok) => ergebnisse.Enqueue((name, ok));
        S.Aktion("sperren");
        S.Aktion("zaubern");
        await Gegenstellenlauf.BisAsync(() => ergebnisse.Count == 2);
        // Results come in sending order, and an unknown action is reported as failed.
        Assert.Equal([("sperren", true), ("zaubern", false)], ergebnisse);
    }

    [Fact]
    public async Task Ablage_kommt_zurueck()
    {
        var ablage = new TaskCompletionSource<string>();
        S.Steuermeldung += (art, text) => { if (art == "clip") ablage.TrySetResult(text); };
        S.AblageSetzen("Klemmtext mit „Zeichen“");
        S.AblageHolen();
        Assert.Equal("Klemmtext mit „Zeichen“", await ablage.Task.WaitAsync(Frist));
    }

    [Fact]
    public async Task Aufnahmeschutz_des_Hosts() =>
        await Gegenstellenlauf.BisAsync(() => S.SchutzGesperrt == true);

    [Fact]
    public async Task Hochladen_setzt_nach_Abbruch_fort()
    {
        // An empty file and one over Dateiweg.MaxBytes are refused with ok false.
        Assert.False((await S.Dateien.SendeAsync("leer.bin", Stream.Null, 0)).ok);
        Assert.False((await S.Dateien.SendeAsync("riesig.bin", Stream.Null, Dateiweg.MaxBytes + 1)).ok);

        // Abgebrochen wird vor der ersten Quittung (nach 16 Stücken): eine Quittung der ersten
        // Übertragung, die erst während der zweiten ankäme, zählte dort mit.
        var daten = RandomNumberGenerator.GetBytes(500_000);
        using var abbruch = new CancellationTokenSource();
        Assert.Equal((false, "Abgebrochen."),
            await S.Dateien.SendeAsync("gross.bin", new MemoryStream(daten), daten.Length, new Abbrecher(abbruch), abbruch.Token));
        // Resending the same name resumes: Fortgesetzt lies between 1 and one byte short of the
        // file, and the host's file equals all 500,000 bytes.
        var ergebnis = await S.Dateien.SendeAsync("gross.bin", new MemoryStream(daten), daten.Length);
        Assert.True(ergebnis.ok, ergebnis.text);
        Assert.InRange(S.Dateien.Fortgesetzt, 1, daten.Length - 1);
        Assert.Equal(daten, await File.ReadAllBytesAsync(Path.Combine(L.Dateiordner, "gross.bin")));
    }

    [Fact]
    public async Task Liste_der_bereitgehaltenen_Dateien()
    {
        await File.WriteAllBytesAsync(Path.Combine(L.Dateiordner, "bereit.txt"), [1, 2, 3]);
        Assert.Contains(await S.Dateien.ListeAsync(), e => e.Name == "bereit.txt" && e.Groesse == 3);
    }

    [Fact]
    public async Task Herunterladen_liefert_dieselben_Bytes()
    {
        var daten = RandomNumberGenerator.GetBytes(500_000);
        await File.WriteAllBytesAsync(Path.Combine(L.Dateiordner, "abholen.bin"), daten);
        var ziel = new MemoryStream();
        Assert.True((await S.Dateien.HoleAsync("abholen.bin", ziel)).ok);
        Assert.Equal(daten, ziel.ToArray());
        // Failures, a missing file or a write error on the target stream, come back as false with
        // a text rather than as an exception.
        Assert.Equal((false, "Die Datei gibt es hier nicht."), await S.Dateien.HoleAsync("fehlt.bin", new MemoryStream()));
        Assert.Equal((false, "Schreiben fehlgeschlagen: Datenträger voll"), await S.Dateien.HoleAsync("abholen.bin", new VollesZiel()));
    }
}
