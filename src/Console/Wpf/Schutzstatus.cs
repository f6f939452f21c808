namespace ElvaVik.Console.Wpf;

/// <summary>Liest die Meldung des Hosts, ob sein Aufnahmeschutz das Bild sperrt.</summary>
public static class Schutzstatus
{
    /// <summary>Art „schutz“: „gesperrt“ ergibt wahr, „frei“ falsch; alles andere <c>null</c>.</summary>
    public static bool? Lies(string art, string? wert) =>
        art != "schutz" ? null : wert switch { "gesperrt" => true, "frei" => false, _ => null };
}
