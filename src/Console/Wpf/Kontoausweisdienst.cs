using System.Net.Http.Json;
using System.Text.Json;

namespace ElvaVik.Console.Wpf;

/// <summary>Ausweise des angemeldeten Kontos, die mit der Zugangsanfrage reisen.</summary>
public static class Kontoausweisspeicher
{
    /// <summary>Ein vom Vermittlungsdienst signierter Ausweis des Kontos für einen Host.</summary>
    public sealed record Eintrag(string Text, string Signatur);
}

/// <summary>Holt den Ausweis des Kontos für einen Host beim Vermittlungsdienst.</summary>
public static class Kontoausweisdienst
{
    private static readonly HttpClient Leitung = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Dienst, Token und Konto der Anmeldung; ohne Konto gibt es keinen Ausweis.</summary>
    public static Func<(string Vermittlung, string Token, string? Konto)>? Anmeldequelle { get; set; }

    /// <summary>Der Ausweis für <paramref name="hostKennung"/>; <c>null</c> ohne Konto oder wenn er nicht zu haben ist.</summary>
    public static async Task<Kontoausweisspeicher.Eintrag?> HoleAsync(string hostKennung, CancellationToken ct)
    {
        if (Anmeldequelle?.Invoke() is not { } anmeldung || string.IsNullOrWhiteSpace(anmeldung.Konto)) return null;
        try
        {
            using var anfrage = new HttpRequestMessage(HttpMethod.Get, anmeldung.Vermittlung.TrimEnd('/') +
                "/api/konto/ausweis?konto=" + Uri.EscapeDataString(anmeldung.Konto) + "&host=" + Uri.EscapeDataString(hostKennung));
            anfrage.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", anmeldung.Token);
            using var antwort = await Leitung.SendAsync(anfrage, ct);
            return antwort.IsSuccessStatusCode
                ? await antwort.Content.ReadFromJsonAsync<Kontoausweisspeicher.Eintrag>(ct) : null;
        }
        catch (Exception e) when (e is HttpRequestException or JsonException or OperationCanceledException)
        {
            return null;
        }
    }
}
