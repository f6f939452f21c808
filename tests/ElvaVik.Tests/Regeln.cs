/*
 * Checks pure decision and formatting helpers without any network: when a relayed WebRTC source
 * counts as broken off, how receive reports and display messages are written and read, which ICE
 * candidates are dropped, which input path wins, and how the ICE server cache shares and keeps
 * results. Each assertion pins a boundary value.
 */
using ElvaVik.Console.Wpf;
using ElvaVik.Probe.Kern;
using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Tests;

/// <summary>Die Regeln, auf denen die Aufgaben ruhen.</summary>
public class Regeln
{
    private static TimeSpan Ms(int ms) => TimeSpan.FromMilliseconds(ms);

    [Fact]
    public void Abriss_wird_je_Zweig_erkannt()
    {
        // Ein laufender Steuerstrom hält die Verbindung, wie still alles andere auch ist.
        Assert.False(RelayedWebRtcSource.AbrissErkannt(60_000, Ms(60_000), Ms(60_000), false, Ms(1499)));
        // Bekannte Lebenszeichen-Stille bei freiem Kanal: je 1500 ms ohne Bild und ohne Puls.
        Assert.True(RelayedWebRtcSource.AbrissErkannt(1500, null, Ms(1500)));
        // Either threshold alone is not enough: 1499 ms without a frame, or 1499 ms of pulse
        // silence, keeps the connection.
        Assert.False(RelayedWebRtcSource.AbrissErkannt(1499, null, Ms(60_000)));
        Assert.False(RelayedWebRtcSource.AbrissErkannt(60_000, null, Ms(1499)));
        // Belegter Kanal oder unbekannter Puls: 5000 ms ohne Bild und 6500 ms ICE-Stille.
        Assert.False(RelayedWebRtcSource.AbrissErkannt(4999, Ms(60_000), Ms(60_000), true));
        // Both limits of the slow branch are inclusive: exactly 5000 ms without a frame and 6500
        // ms of ICE silence count as broken off.
        Assert.True(RelayedWebRtcSource.AbrissErkannt(5000, Ms(6500), Ms(60_000), true));
        // One millisecond short of 6500 keeps the connection, and an unknown ICE silence (null)
        // does not count either.
        Assert.False(RelayedWebRtcSource.AbrissErkannt(60_000, Ms(6499)));
        Assert.False(RelayedWebRtcSource.AbrissErkannt(60_000, null));
        // An unknown pulse falls back to the slow branch, and a control stream silent for 1500 ms
        // no longer holds the connection as 1499 ms did above.
        Assert.True(RelayedWebRtcSource.AbrissErkannt(5000, Ms(6500), null, false, Ms(1500)));
    }

    [Fact]
    public void Empfangsbericht_fuehrt_Bytes_Messwerte_und_Zusaetze()
    {
        // The four metrics follow bytes in order as pakete, fehlend, nachzuegler and
        // unvollstaendig; the extra text is appended verbatim after erstesBildMs, so it carries
        // its own leading comma.
        var messwerte = new WebRtcVideoReceiver.Empfangsmesswerte(10, 2, 1, 3);
        Assert.Equal("{\"kind\":\"report\",\"bytes\":500,\"pakete\":10,\"fehlend\":2,\"nachzuegler\":1,\"unvollstaendig\":3}",
            RelayedWebRtcSource.Empfangsbericht(500, messwerte));
        Assert.Equal("{\"kind\":\"report\",\"bytes\":0,\"pakete\":10,\"fehlend\":2,\"nachzuegler\":1,\"unvollstaendig\":3,\"erstesBildMs\":250,\"gezeigt\":4}",
            RelayedWebRtcSource.Empfangsbericht(0, messwerte, 250, ",\"gezeigt\":4"));
    }

    [Fact]
    public void Zeiger_und_Bildschirme_werden_gelesen()
    {
        // Two invariant-culture numbers separated by a semicolon are accepted; comma decimals, a
        // value above 1, a third part or null give null.
        Assert.Equal((0.25, 0.5), Fernsitzung.LiesZeiger("0.25;0.5"));
        Assert.Null(Fernsitzung.LiesZeiger("0,25;0,5"));
        Assert.Null(Fernsitzung.LiesZeiger("1.5;0"));
        Assert.Null(Fernsitzung.LiesZeiger("0.1;0.2;0.3"));
        Assert.Null(Fernsitzung.LiesZeiger(null));

        // Missing display fields default to an empty name, zero size and not primary, and
        // unparsable JSON gives an empty list rather than an exception.
        var (schirme, aktiv) = Fernsitzung.LiesBildschirme(
            "{\"aktiv\":1,\"displays\":[{\"i\":0,\"name\":\"A\",\"w\":1920,\"h\":1080,\"haupt\":true},{\"i\":1}]}");
        Assert.Equal(1, aktiv);
        Assert.Equal([new Fernsitzung.Bildschirm(0, "A", 1920, 1080, true), new Fernsitzung.Bildschirm(1, "", 0, 0, false)], schirme);
        Assert.Empty(Fernsitzung.LiesBildschirme("{kaputt").Bildschirme);
    }

    [Fact]
    public void Netzwegfilter_verwirft_nur_Aussichtsloses()
    {
        // Link-local IPv4 and IPv6, .local names and truncated lines are dropped; loopback TCP and
        // fec0:: addresses are kept.
        Assert.True(Netzwegfilter.IstAussichtslos("candidate:1 1 udp 2130706431 169.254.10.20 50000 typ host"));
        Assert.True(Netzwegfilter.IstAussichtslos("candidate:1 1 udp 2130706431 fe80::1 50000 typ host"));
        Assert.True(Netzwegfilter.IstAussichtslos("candidate:1 1 udp 2130706431 3f2a.local 50000 typ host"));
        Assert.True(Netzwegfilter.IstAussichtslos("candidate:1 1 udp"));
        Assert.False(Netzwegfilter.IstAussichtslos("candidate:1 1 tcp 2130706431 127.0.0.1 50123 typ host"));
        Assert.False(Netzwegfilter.IstAussichtslos("candidate:1 1 udp 2130706431 fec0::1 50000 typ host"));
    }

    [Fact]
    public void Eingaben_nehmen_den_Datenkanal_vor_der_Vermittlung()
    {
        // The data channel wins whenever it is open, the relay is the fallback, and with neither
        // there is no input path.
        Assert.Equal(Eingabeweg.Datenkanal, Eingabewahl.Waehle(true, true));
        Assert.Equal(Eingabeweg.Vermittlung, Eingabewahl.Waehle(false, true));
        Assert.Equal(Eingabeweg.Keiner, Eingabewahl.Waehle(false, false));
        Assert.False(Eingabewahl.Steuerbar(false, false));
        Assert.True(Eingabewahl.Steuerbar(false, true));
    }

    [Fact]
    public async Task IceVorrat_behaelt_teilt_und_vergisst_Leeres()
    {
        // The fetch returns a task the test completes by hand, so the second request arrives while
        // the first is pending and must get the very same task.
        var abrufe = 0;
        var antwort = new TaskCompletionSource<IReadOnlyList<IceServerSetting>>();
        var vorrat = new IceServerVorrat((_, _) => { abrufe++; return antwort.Task; });
        // Gleichzeitige Anfragen teilen sich den Abruf.
        var erste = vorrat.HoleAsync("http://a", "t");
        Assert.Same(erste, vorrat.HoleAsync("http://a", "t"));
        antwort.SetResult([new IceServerSetting("stun:a")]);
        // Ein Ergebnis bleibt für denselben Dienst und Token.
        Assert.Single(await vorrat.HoleAsync("http://a", "t"));
        Assert.Equal(1, abrufe);
        // The token is part of the cache key, so another token for the same service fetches again.
        await vorrat.HoleAsync("http://a", "anderes");
        Assert.Equal(2, abrufe);

        // Eine leere Liste wird nicht behalten.
        var leer = new IceServerVorrat((_, _) => { abrufe++; return Task.FromResult<IReadOnlyList<IceServerSetting>>([]); });
        await leer.HoleAsync("http://a", "t");
        await leer.HoleAsync("http://a", "t");
        Assert.Equal(4, abrufe);
    }
}
