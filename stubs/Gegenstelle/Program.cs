// STAND-IN für den Vermittlungsdienst und die Hosts dahinter: startet beide auf diesem Rechner.
// Eine Zeile „beenden <grund>“ an der Konsole beendet als Besitzer den Zugang aller Betrachter.
using Gegenstelle;

var app = Vermittlungsdienst.Baue(args);
await app.StartAsync();
System.Console.WriteLine("Vermittlungsdienst läuft: " + string.Join(", ", app.Urls));
var dienst = app.Services.GetRequiredService<Vermittlungsdienst>();
// Die Konsole wird neben dem Hauptweg gelesen, damit Strg+C und SIGTERM das Programm beenden.
_ = Task.Run(async () =>
{
    while (System.Console.ReadLine() is { } zeile)
        if (zeile.StartsWith("beenden", StringComparison.Ordinal))
            foreach (var host in dienst.Hosts.Values) await host.BeendeAsync(zeile[7..].Trim());
});
await app.WaitForShutdownAsync();
