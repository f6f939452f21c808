// Beispiel: sucht eine neuere Fassung, öffnet eine Fernsitzung, zeigt einige Bilder, das System der
// Gegenseite und eine Chatantwort, und schließt die Sitzung wieder.
using ElvaVik.Probe.Kern;

// The first command-line argument replaces the address of the mediation service. Without it, the
// local address on port 5080 is used.
var vermittlung = args.Length > 0 ? args[0] : "http://127.0.0.1:5080";

// Version 1.0 is passed as the running version. A null offer means nothing newer exists, which the
// next line reports.
var angebot = await Desktopangebot.HoleAsync(vermittlung, "elvavik_" + Desktopangebot.Architektur("deb"), new Version(1, 0));
Console.WriteLine(angebot is null ? "Keine neuere Fassung." : $"Neue Fassung {angebot.Fassung}: {angebot.Paket.Datei}");

await using var sitzung = await Fernsitzung.OeffneAsync(vermittlung, "beispiel", "host-1", "host-1", null, Console.WriteLine);
// A null session means opening failed, and the program ends with exit code 1.
if (sitzung is null) return 1;

var fuenfBilder = new TaskCompletionSource();
var bilder = 0;
sitzung.Bild += bild =>
{
    // The counter keeps rising, so frames after the fifth are skipped and the wait below completes
    // when the fifth arrives.
    if (++bilder > 5) return;
    Console.WriteLine($"Bild {bilder}: {bild.Data.Length} Bytes{(bild.IsKeyframe ? ", Schlüsselbild" : "")}");
    if (bilder == 5) fuenfBilder.TrySetResult();
};
var antwort = new TaskCompletionSource<string>();
// Lines marked VonMir are skipped, so only the other side's reply completes the wait.
sitzung.Chat += zeile => { if (!zeile.VonMir) antwort.TrySetResult(zeile.Text); };

// WaitAsync throws a TimeoutException if five frames do not arrive within ten seconds, ending the
// program with that exception.
await fuenfBilder.Task.WaitAsync(TimeSpan.FromSeconds(10));
await sitzung.SystemErfragenAsync();
Console.WriteLine($"System der Gegenseite: {sitzung.Zielsystem}");
sitzung.SendeChat("Hallo aus dem Beispiel");
Console.WriteLine($"Chat: {await antwort.Task.WaitAsync(TimeSpan.FromSeconds(10))}");
return 0;
