// STAND-IN: die Leitung, die in den Stand-ins den WebRTC-Weg ersetzt. Eine TCP-Verbindung auf dem
// eigenen Rechner trägt Rahmen aus Art (1 Byte), Länge (4 Byte) und Inhalt. Beide Seiten nutzen sie:
// der Empfänger-Stand-in in der Bibliothek und der Host-Stand-in in stubs/Gegenstelle.
using System.Buffers.Binary;
using System.Net.Sockets;

namespace ElvaVik.Transport.WebRtc;

/// <summary>Die Arten der Rahmen auf der Ersatzleitung.</summary>
internal enum Rahmenart : byte
{
    /// <summary>Verbindungsprüfung: „Host-ufrag:Betrachter-ufrag:Host-pwd“.</summary>
    Pruefung = 1,
    /// <summary>Der Host bestätigt eine Prüfung.</summary>
    Bestaetigung,
    /// <summary>Ein Paket eines Bildes, mit <see cref="Ersatzleitung.PaketKopf"/> davor.</summary>
    Paket,
    /// <summary>Lebenszeichen des Hosts.</summary>
    Puls,
    /// <summary>Ein Steuertext (UTF-8).</summary>
    Steuer,
}

/// <summary>Eine Ersatzleitung: Rahmen schreiben (aus mehreren Fäden) und der Reihe nach lesen.</summary>
internal sealed class Ersatzleitung : IDisposable
{
    /// <summary>Folgenummer, Bild, Teil, Teile, Schlüsselbild, Zeitstempel.</summary>
    public const int PaketKopf = 4 + 4 + 2 + 2 + 1 + 8;

    private readonly TcpClient _tcp;
    private readonly NetworkStream _strom;
    private readonly SemaphoreSlim _schreiben = new(1, 1);

    public Ersatzleitung(TcpClient tcp)
    {
        _tcp = tcp;
        _strom = tcp.GetStream();
    }

    public System.Net.IPEndPoint Lokal => (System.Net.IPEndPoint)_tcp.Client.LocalEndPoint!;

    public async Task SendeAsync(Rahmenart art, ReadOnlyMemory<byte> inhalt, CancellationToken ct = default)
    {
        var kopf = new byte[5];
        kopf[0] = (byte)art;
        BinaryPrimitives.WriteInt32BigEndian(kopf.AsSpan(1), inhalt.Length);
        await _schreiben.WaitAsync(ct);
        try
        {
            await _strom.WriteAsync(kopf, ct);
            await _strom.WriteAsync(inhalt, ct);
        }
        finally { _schreiben.Release(); }
    }

    /// <summary>Der nächste Rahmen; <c>null</c>, wenn die Gegenseite die Leitung geschlossen hat.</summary>
    public async Task<(Rahmenart Art, byte[] Inhalt)?> LiesAsync(CancellationToken ct = default)
    {
        var kopf = new byte[5];
        if (await _strom.ReadAtLeastAsync(kopf, kopf.Length, false, ct) < kopf.Length) return null;
        var inhalt = new byte[BinaryPrimitives.ReadInt32BigEndian(kopf.AsSpan(1))];
        await _strom.ReadExactlyAsync(inhalt, ct);
        return ((Rahmenart)kopf[0], inhalt);
    }

    public static byte[] Paket(uint folge, uint bild, int teil, int teile, bool schluesselbild, long zeit, ReadOnlySpan<byte> nutzlast)
    {
        var paket = new byte[PaketKopf + nutzlast.Length];
        BinaryPrimitives.WriteUInt32BigEndian(paket, folge);
        BinaryPrimitives.WriteUInt32BigEndian(paket.AsSpan(4), bild);
        BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(8), (ushort)teil);
        BinaryPrimitives.WriteUInt16BigEndian(paket.AsSpan(10), (ushort)teile);
        paket[12] = schluesselbild ? (byte)1 : (byte)0;
        BinaryPrimitives.WriteInt64BigEndian(paket.AsSpan(13), zeit);
        nutzlast.CopyTo(paket.AsSpan(PaketKopf));
        return paket;
    }

    public static (uint Folge, uint Bild, int Teil, int Teile, bool Schluesselbild, long Zeit) LiesPaket(byte[] paket) => (
        BinaryPrimitives.ReadUInt32BigEndian(paket),
        BinaryPrimitives.ReadUInt32BigEndian(paket.AsSpan(4)),
        BinaryPrimitives.ReadUInt16BigEndian(paket.AsSpan(8)),
        BinaryPrimitives.ReadUInt16BigEndian(paket.AsSpan(10)),
        paket[12] == 1,
        BinaryPrimitives.ReadInt64BigEndian(paket.AsSpan(13)));

    /// <summary>Der Wert einer Zeile „a=name:wert“ der Beschreibung.</summary>
    public static string? SdpFeld(string sdp, string name) =>
        sdp.Split('\n').Select(z => z.Trim()).FirstOrDefault(z => z.StartsWith("a=" + name + ":", StringComparison.Ordinal))?[(name.Length + 3)..];

    public void Dispose() => _tcp.Dispose();
}
