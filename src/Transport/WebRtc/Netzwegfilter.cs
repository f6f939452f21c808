using System.Net;

namespace ElvaVik.Transport.WebRtc;

/// <summary>Sortiert Kandidaten aus, über die nie ein Weg zustande kommt.</summary>
public static class Netzwegfilter
{
    /// <summary>
    /// Wahr für eine verbindungslokale Adresse (169.254.0.0/16, fe80::/10) oder eine unlesbare
    /// Kandidatenzeile. Die Adresse ist das fünfte Feld: „candidate:1 1 udp 2130706431 ADRESSE PORT typ host“.
    /// </summary>
    public static bool IstAussichtslos(string candidate)
    {
        var felder = candidate.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (felder.Length < 6 || !IPAddress.TryParse(felder[4], out var adresse)) return true;
        return adresse.IsIPv6LinkLocal
            || adresse.GetAddressBytes() is [169, 254, _, _];
    }
}
