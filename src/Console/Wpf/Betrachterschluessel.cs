using System.Security.Cryptography;
using System.Text;

namespace ElvaVik.Console.Wpf;

/// <summary>
/// Der ECDSA-Schlüssel dieses Betrachters; er liegt in einer Datei unter den lokalen
/// Anwendungsdaten des Benutzers und bleibt so über Programmläufe hinweg derselbe.
/// </summary>
public static class Betrachterschluessel
{
    private static readonly Lazy<ECDsa> Schluessel = new(Laden);

    private static ECDsa Laden()
    {
        var pfad = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create), "ElvaVik", "betrachter.key");
        var schluessel = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(pfad)) schluessel.ImportPkcs8PrivateKey(File.ReadAllBytes(pfad), out _);
        else
        {
            Directory.CreateDirectory(Path.GetDirectoryName(pfad)!);
            File.WriteAllBytes(pfad, schluessel.ExportPkcs8PrivateKey());
        }
        return schluessel;
    }

    /// <summary>Der öffentliche Schlüssel (SubjectPublicKeyInfo) als Base64.</summary>
    public static string OeffentlicherSchluessel => Convert.ToBase64String(Schluessel.Value.ExportSubjectPublicKeyInfo());

    /// <summary>Signatur (Base64) über Host und Zeitpunkt, wie sie <see cref="Nachweis"/> bildet.</summary>
    public static string Signiere(string hostKennung, DateTime zeitUtc)
    {
        lock (Schluessel) return Convert.ToBase64String(Schluessel.Value.SignData(Nachweis(hostKennung, zeitUtc), HashAlgorithmName.SHA256));
    }

    /// <summary>Was signiert wird: „Host|Zeitpunkt (UTC, ISO 8601)“.</summary>
    public static byte[] Nachweis(string hostKennung, DateTime zeitUtc) =>
        Encoding.UTF8.GetBytes(hostKennung + "|" + zeitUtc.ToUniversalTime().ToString("O"));
}
