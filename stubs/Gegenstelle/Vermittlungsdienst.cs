// STAND-IN für den Vermittlungsdienst: SignalR-Hub der Aushandlung, ICE-Server, Fassungsangebot mit
// Paketportal und Kontoausweise. Hinter ihm stehen die Hosts (Fernhost.cs). Einstellungen in
// appsettings.json oder auf der Befehlszeile (--Zugang pin, --Pin 123456, --Paketordner …).
using System.Security.Cryptography;
using System.Text;
using ElvaVik.Transport.WebRtc;
using Microsoft.AspNetCore.SignalR;

namespace Gegenstelle;

public sealed class Vermittlungsdienst
{
    private readonly IConfiguration _einstellungen;
    private readonly IHubContext<Signalisierung> _hub;
    private readonly ECDsa _schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);

    public Vermittlungsdienst(IConfiguration einstellungen, IHubContext<Signalisierung> hub)
    {
        _einstellungen = einstellungen;
        _hub = hub;
        Hosts = (einstellungen["Hosts"] ?? "host-1").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .ToDictionary(id => id, id => new Fernhost(id, einstellungen, this));
    }

    /// <summary>Die Hosts, die hier angemeldet sind, nach ihrer Kennung.</summary>
    public IReadOnlyDictionary<string, Fernhost> Hosts { get; }

    public Task AnBetrachterAsync(string betrachter, string art, string nutzlast) =>
        _hub.Clients.Client(betrachter).SendAsync("SignalFromHost", art, nutzlast);

    private IceServerSetting[] IceServer => _einstellungen.GetSection("IceServer").GetChildren()
        .Select(s => new IceServerSetting(s["Urls"]!, s["Username"], s["Credential"])).ToArray();

    /// <summary>Die Pakete im Paketordner: Schlüssel ist der Dateiname ohne Endung.</summary>
    private Dictionary<string, object> Pakete()
    {
        var ordner = _einstellungen["Paketordner"];
        if (string.IsNullOrEmpty(ordner) || !Directory.Exists(ordner)) return new();
        return new DirectoryInfo(ordner).GetFiles().ToDictionary(d => Path.GetFileNameWithoutExtension(d.Name), d => (object)new
        {
            datei = d.Name,
            sha256 = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(d.FullName))).ToLowerInvariant(),
            groesse = d.Length,
        });
    }

    public static WebApplication Baue(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ContentRootPath = AppContext.BaseDirectory,
        });
        builder.Services.AddSignalR();
        builder.Services.AddSingleton<Vermittlungsdienst>();
        var app = builder.Build();
        var dienst = app.Services.GetRequiredService<Vermittlungsdienst>();
        // In this stub, any Authorization header that starts with "Bearer " counts as signed in,
        // and the token itself is never checked.
        static bool Angemeldet(HttpContext http) => http.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal);

        // Ohne Token keine Aushandlung.
        app.Use(async (http, weiter) =>
        {
            // In this stub, the hub needs only a non-empty access_token, and its value is not
            // validated.
            if (http.Request.Path.StartsWithSegments("/hub/signaling") && string.IsNullOrEmpty(http.Request.Query["access_token"]))
                http.Response.StatusCode = StatusCodes.Status401Unauthorized;
            else await weiter(http);
        });
        app.MapHub<Signalisierung>("/hub/signaling");

        app.MapGet("/api/ice", (HttpContext http) =>
            !Angemeldet(http) ? Results.Unauthorized()
            : app.Configuration.GetValue<bool>("IceAlsListe") ? Results.Json(dienst.IceServer.Select(s => s.Urls))
            : Results.Json(dienst.IceServer));

        app.MapGet("/api/update/desktop", (HttpContext http) => Results.Json(new
        {
            version = app.Configuration["Fassung"],
            portal = $"{http.Request.Scheme}://{http.Request.Host}/pakete",
            pakete = dienst.Pakete(),
        }));

        app.MapGet("/pakete/{datei}", (string datei) =>
        {
            var pfad = Path.GetFullPath(Path.Combine(app.Configuration["Paketordner"] ?? "", Path.GetFileName(datei)));
            return File.Exists(pfad) ? Results.File(pfad, "application/octet-stream") : Results.NotFound();
        });

        // Der Ausweis des Kontos für einen Host, vom Dienst signiert.
        app.MapGet("/api/konto/ausweis", (HttpContext http, string konto, string host) =>
        {
            if (!Angemeldet(http)) return Results.Unauthorized();
            var text = $"konto={konto};host={host}";
            return Results.Json(new { text, signatur = Convert.ToBase64String(dienst._schluessel.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256)) });
        });

        // Endet der Dienst, enden auch die Netzwege der Hosts.
        app.Lifetime.ApplicationStopping.Register(() => { foreach (var host in dienst.Hosts.Values) host.Trenne(); });
        return app;
    }
}

/// <summary>Der Hub der Aushandlung zwischen Betrachtern und Hosts.</summary>
public sealed class Signalisierung(Vermittlungsdienst dienst) : Hub
{
    public bool IsHostReachable(string hostId) => dienst.Hosts.ContainsKey(hostId);

    public async Task<bool> SignalToHost(string hostId, string kind, string payload)
    {
        if (!dienst.Hosts.TryGetValue(hostId, out var host)) return false;
        await host.EmpfangeAsync(Context.ConnectionId, kind, payload);
        return true;
    }
}
