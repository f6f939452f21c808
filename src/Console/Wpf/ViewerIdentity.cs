using System.Security.Cryptography;

namespace ElvaVik.Console.Wpf;

/// <summary>Wer dieser Betrachter ist, wie ihn die Zugangsanfrage dem Host nennt.</summary>
public static class ViewerIdentity
{
    private static readonly Lazy<string> Kennung = new(() => Convert.ToHexString(
        SHA256.HashData(Convert.FromBase64String(Betrachterschluessel.OeffentlicherSchluessel)))[..16].ToLowerInvariant());

    /// <summary>Bleibt für diesen Betrachter gleich, denn es stammt aus seinem Schlüssel.</summary>
    public static string Id => Kennung.Value;

    /// <summary>Der angezeigte Name: die Vorgabe, sonst Benutzer und Rechner.</summary>
    public static string Label => Helferangaben.Vorgabe ?? $"{Environment.UserName}@{Environment.MachineName}";

    /// <summary>Wie der Host den Betrachter zurückrufen kann, sofern angegeben.</summary>
    public static string? Rueckruf { get; set; }
}

/// <summary>Angaben zum Helfer, die dem Host gezeigt werden.</summary>
public static class Helferangaben
{
    /// <summary>Der Name, unter dem der Helfer auftritt; gesetzt von der geöffneten Sitzung.</summary>
    public static string? Vorgabe { get; set; }
}
