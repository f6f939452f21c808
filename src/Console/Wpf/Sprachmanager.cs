using System.Globalization;
using System.Text.Json;

namespace ElvaVik.Console.Wpf;

/// <summary>Die deutschen Texte der Oberfläche, aus der mitgelieferten Tabelle.</summary>
public static class Sprachmanager
{
    private static readonly Lazy<Dictionary<string, string>> Tabelle = new(() =>
    {
        using var strom = typeof(Sprachmanager).Assembly.GetManifestResourceStream("ElvaVik.Texte.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(strom)!;
    });

    /// <summary>Der Text zum Schlüssel mit eingesetzten Werten; ein unbekannter Schlüssel kommt unverändert zurück.</summary>
    public static string Text(string schluessel, params object?[] werte) =>
        Tabelle.Value.TryGetValue(schluessel, out var text)
            ? string.Format(CultureInfo.CurrentCulture, text, werte)
            : schluessel;
}
