using Gegenstelle;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

namespace ElvaVik.Tests;

/// <summary>Der Stand-in aus stubs/Gegenstelle, im Testprozess auf 127.0.0.1 mit freiem Port.</summary>
internal sealed class Gegenstellenlauf : IAsyncDisposable
{
    public WebApplication App { get; }
    public string Url { get; }
    public string Dateiordner { get; }
    /// <summary>
    /// Resolved from the service container on every access, so it always reflects the live host-1
    /// entry.
    /// </summary>
    public Fernhost Host => App.Services.GetRequiredService<Vermittlungsdienst>().Hosts["host-1"];

    private Gegenstellenlauf(WebApplication app, string dateiordner)
    {
        App = app;
        Url = app.Urls.First();
        Dateiordner = dateiordner;
    }

    public static async Task<Gegenstellenlauf> StarteAsync(params string[] einstellungen)
    {
        var ordner = Directory.CreateTempSubdirectory("gegenstelle-").FullName;
        var app = Vermittlungsdienst.Baue(["--urls", "http://127.0.0.1:0", "--Hosts", "host-1", "--Dateiordner", ordner, .. einstellungen]);
        await app.StartAsync();
        return new Gegenstellenlauf(app, ordner);
    }

    /// <summary>Hat der Host eine Zeile ausgegeben, die <paramref name="teil"/> enthält?</summary>
    public Task AusgegebenAsync(string teil) => BisAsync(() => Host.Ausgabe.Any(z => z.Contains(teil, StringComparison.Ordinal)));

    /// <summary>
    /// Polls every 50 ms and throws TimeoutException once more than 15 seconds have passed without
    /// the condition holding.
    /// </summary>
    public static async Task BisAsync(Func<bool> bedingung)
    {
        var frist = DateTime.UtcNow.AddSeconds(15);
        while (!bedingung())
        {
            if (DateTime.UtcNow > frist) throw new TimeoutException("Bedingung nicht erreicht");
            await Task.Delay(50);
        }
    }

    public ValueTask DisposeAsync() => App.DisposeAsync();
}
