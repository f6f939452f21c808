/*
 * Asks a mediation server for the announced desktop version, compares its first three parts with
 * the running one and, when it is newer and a package exists for the given key, returns an offer.
 * LadeAsync then downloads that package next to a temporary ".teil" file, checks its size and
 * SHA-256 and only then moves it into place. Architektur maps a package type to the architecture
 * label of this machine. All requests share one static HttpClient.
 */
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;

namespace ElvaVik.Probe.Kern;

/// <summary>Fassungsprüfung und Nachladen des Desktops.</summary>
public static class Desktopangebot
{
    /// <summary>
    /// The ten-minute timeout covers a full package download; the version check sets its own
    /// shorter limit.
    /// </summary>
    private static readonly HttpClient Leitung = new() { Timeout = TimeSpan.FromMinutes(10) };

    public sealed record Paket(string Datei, string Sha256, long Groesse);
    public sealed record Angebot(Version Fassung, string Portal, Paket Paket);

    /// <summary>Bekanntgegebene Fassung holen und mit der eigenen vergleichen – <c>null</c>, wenn sie nicht neuer ist
    /// oder die Seite nicht erreichbar ist.</summary>
    public static async Task<Angebot?> HoleAsync(string vermittlung, string schluessel, Version eigene,
        CancellationToken abbruch = default)
    {
        try
        {
            using var frist = CancellationTokenSource.CreateLinkedTokenSource(abbruch);
            frist.CancelAfter(TimeSpan.FromSeconds(20));
            // The 20-second limit is linked to abbruch, so whichever fires first cancels the
            // request.
            var roh = await Leitung.GetStringAsync(vermittlung.TrimEnd('/') + "/api/update/desktop", frist.Token);
            using var a = JsonDocument.Parse(roh);
            var wurzel = a.RootElement;
            // A missing version string makes TryParse fail, which returns null like an older or
            // equal version.
            if (!Version.TryParse(wurzel.GetProperty("version").GetString(), out var bekannt) || Normal(bekannt) <= Normal(eigene))
                return null;
            if (!wurzel.GetProperty("pakete").TryGetProperty(schluessel, out var paket))
                return null;
            return new Angebot(
                bekannt,
                wurzel.GetProperty("portal").GetString() ?? "https://dl.downloads.example/update",
                new Paket(
                    paket.GetProperty("datei").GetString()!,
                    paket.GetProperty("sha256").GetString()!,
                    paket.GetProperty("groesse").GetInt64()));
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or KeyNotFoundException
                                       or OperationCanceledException or InvalidOperationException)
        {
            return null;              // nicht erreichbar oder anders geformt
        }
    }

    /// <summary>Nur die ersten drei Stellen zählen – die vierte bleibt beim Vergleich außen vor.</summary>
    private static Version Normal(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build));

    /// <summary>Das Paket nach <c>zielordner/&lt;datei&gt;</c> laden – geprüft, zuerst als <c>.teil</c>.</summary>
    public static async Task<string> LadeAsync(Angebot angebot, string zielordner,
        IProgress<double>? fortschritt = null, CancellationToken abbruch = default)
    {
        // GetFileName drops any directory part of the announced name, so the file always lands
        // directly in zielordner.
        Directory.CreateDirectory(zielordner);
        var ziel = Path.Combine(zielordner, Path.GetFileName(angebot.Paket.Datei));
        var teil = ziel + ".teil";
        using var antwort = await Leitung.GetAsync(angebot.Portal.TrimEnd('/') + "/" + Uri.EscapeDataString(angebot.Paket.Datei),
            HttpCompletionOption.ResponseHeadersRead, abbruch);
        antwort.EnsureSuccessStatusCode();
        await using var quelle = await antwort.Content.ReadAsStreamAsync(abbruch);
        {
            // The inner block closes this file before File.Move below, which needs the handle
            // released.
            await using var datei = File.Create(teil);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var puffer = new byte[64 * 1024];
            long gelesen = 0;
            int n;
            while ((n = await quelle.ReadAsync(puffer, abbruch)) > 0)
            {
                await datei.WriteAsync(puffer.AsMemory(0, n), abbruch);
                hash.AppendData(puffer, 0, n);
                gelesen += n;
                // Capped at 1.0 in case the server sends more than announced; an announced size of
                // 0 reports 0.
                fortschritt?.Report(angebot.Paket.Groesse > 0 ? Math.Min(1.0, gelesen / (double)angebot.Paket.Groesse) : 0);
            }
                var pruefsumme = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
                // Both size and hash must match, and the hex strings are compared in lower case on
                // both sides.
                if (gelesen != angebot.Paket.Groesse || pruefsumme != angebot.Paket.Sha256.ToLowerInvariant())
                {
                    datei.Close();
                    File.Delete(teil);
                    throw new InvalidOperationException("Prüfsumme stimmt nicht — Download verworfen.");
                }
        }
        // Overwrites an existing file of the same name.
        File.Move(teil, ziel, true);
        return ziel;
    }

    /// <summary>Welcher Paketname zu dieser Maschine passt (amd64/arm64, dort wo es getrennte Bauten gibt).</summary>
    public static string Architektur(string art)
    {
        // Only Arm64 counts as arm; every other architecture gets the x86-64 label.
        var arm = RuntimeInformation.OSArchitecture == Architecture.Arm64;
        return art switch
        {
            "deb" => arm ? "arm64" : "amd64",
            "rpm" => arm ? "aarch64" : "x86_64",
            _ => arm ? "arm64" : "x64",
        };
    }
}
