/*
 * Tests the desktop update offer against a Gegenstellenlauf that serves one random 200,000-byte
 * package as version 2.1.0. HoleAsync must offer only a strictly newer version for a package name
 * it serves, and return null otherwise or when nothing listens. LadeAsync must write the exact
 * bytes, report progress up to 1.0 and refuse a checksum mismatch. Architektur must name the
 * running machine's architecture.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Tests;

public class Desktopangebote
{
    /// <summary>
    /// Keeps only the most recent report, so the test can check that the last value was 1.0.
    /// </summary>
    private sealed class Fortschritt : IProgress<double>
    {
        public double Letzter;
        public void Report(double wert) => Letzter = wert;
    }

    /// <summary>
    /// Random bytes make the expected SHA-256 differ on every run; the caller owns the returned run
    /// and must dispose it.
    /// </summary>
    private static async Task<(Gegenstellenlauf Lauf, byte[] Paket)> MitPaketAsync()
    {
        var ordner = Directory.CreateTempSubdirectory("pakete-").FullName;
        var paket = RandomNumberGenerator.GetBytes(200_000);
        await File.WriteAllBytesAsync(Path.Combine(ordner, "elvavik_amd64.deb"), paket);
        return (await Gegenstellenlauf.StarteAsync("--Paketordner", ordner, "--Fassung", "2.1.0"), paket);
    }

    [Fact]
    public async Task Angebot_nur_fuer_neuere_Fassung_mit_dem_Paket()
    {
        var (lauf, paket) = await MitPaketAsync();
        await using var _ = lauf;

        var angebot = await Desktopangebot.HoleAsync(lauf.Url, "elvavik_amd64", new Version(2, 0, 9));
        Assert.Equal(new Version(2, 1, 0), angebot!.Fassung);
        // The offer carries the file name, the lower-case hex SHA-256 of the served bytes and
        // their length.
        Assert.Equal(new Desktopangebot.Paket("elvavik_amd64.deb", Convert.ToHexString(SHA256.HashData(paket)).ToLowerInvariant(), paket.Length), angebot.Paket);
        // Die vierte Stelle zählt nicht: 2.1.0.7 ist dieselbe Fassung.
        Assert.Null(await Desktopangebot.HoleAsync(lauf.Url, "elvavik_amd64", new Version(2, 1, 0, 7)));
        // An equal or newer local version gets no offer, and neither does a package name the
        // folder does not serve.
        Assert.Null(await Desktopangebot.HoleAsync(lauf.Url, "elvavik_amd64", new Version(3, 0)));
        Assert.Null(await Desktopangebot.HoleAsync(lauf.Url, "elvavik_arm64", new Version(1, 0)));

        // Binding port 0 and stopping again yields a loopback port with nothing listening, so
        // HoleAsync must return null there instead of throwing.
        var frei = new TcpListener(IPAddress.Loopback, 0);
        frei.Start();
        var port = ((IPEndPoint)frei.LocalEndpoint).Port;
        frei.Stop();
        Assert.Null(await Desktopangebot.HoleAsync($"http://127.0.0.1:{port}", "elvavik_amd64", new Version(1, 0)));
    }

    [Fact]
    public async Task Laden_prueft_Groesse_und_Pruefsumme()
    {
        var (lauf, paket) = await MitPaketAsync();
        await using var _ = lauf;
        var angebot = (await Desktopangebot.HoleAsync(lauf.Url, "elvavik_amd64", new Version(1, 0)))!;
        var ziel = Directory.CreateTempSubdirectory("laden-").FullName;

        var fortschritt = new Fortschritt();
        var datei = await Desktopangebot.LadeAsync(angebot, ziel, fortschritt);
        Assert.Equal(Path.Combine(ziel, "elvavik_amd64.deb"), datei);
        Assert.Equal(paket, await File.ReadAllBytesAsync(datei));
        Assert.Equal(1.0, fortschritt.Letzter);

        // The nested with-copies change only the checksum; LadeAsync must then throw and leave the
        // fresh target directory empty.
        var falsch = angebot with { Paket = angebot.Paket with { Sha256 = new string('0', 64) } };
        var anderesZiel = Directory.CreateTempSubdirectory("laden-").FullName;
        await Assert.ThrowsAsync<InvalidOperationException>(() => Desktopangebot.LadeAsync(falsch, anderesZiel));
        Assert.Empty(Directory.GetFiles(anderesZiel));
    }

    [Fact]
    public void Architektur_nennt_die_Paketnamen_dieser_Maschine()
    {
        var arm = RuntimeInformation.OSArchitecture == Architecture.Arm64;
        Assert.Equal(arm ? "arm64" : "amd64", Desktopangebot.Architektur("deb"));
        Assert.Equal(arm ? "aarch64" : "x86_64", Desktopangebot.Architektur("rpm"));
        Assert.Equal(arm ? "arm64" : "x64", Desktopangebot.Architektur("appimage"));
    }
}
