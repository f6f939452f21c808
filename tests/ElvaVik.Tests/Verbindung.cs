/*
 * Tests connecting to host-1, each on its own Gegenstellenlauf: opening a Fernsitzung with its
 * status messages, refusals, relay-only without TURN, PIN redemption, the first frames, ends by
 * the owner, the viewer or a lost path, receive reports and ICE server retrieval. OeffneAsync
 * collects every status message so their order can be checked.
 */
using ElvaVik.Codec.Abstractions;
using ElvaVik.Console.Wpf;
using ElvaVik.Probe.Kern;

namespace ElvaVik.Tests;

public class Verbindung
{
    /// <summary>
    /// Passes konto-1 as account, which the host prints back together with the host id.
    /// </summary>
    private static async Task<(Fernsitzung? Sitzung, List<string> Meldungen)> OeffneAsync(Gegenstellenlauf lauf, string hostId = "host-1")
    {
        var meldungen = new List<string>();
        var sitzung = await Fernsitzung.OeffneAsync(lauf.Url, "test-token", hostId, "host-1", "konto-1", meldungen.Add);
        return (sitzung, meldungen);
    }

    [Fact]
    public async Task Sitzung_oeffnet_sich_und_scheitert_mit_Meldung()
    {
        await using var lauf = await Gegenstellenlauf.StarteAsync();
        var (sitzung, meldungen) = await OeffneAsync(lauf);
        // Awaited using on a possibly null session disposes it only when non-null; the session is
        // closed before the same run is reused.
        await using (sitzung)
        {
            Assert.True(sitzung!.IstOffen);
            Assert.Equal(["Frage um Zugang …", "Zugang erteilt"], meldungen);
            await lauf.AusgegebenAsync("Konto: konto=konto-1;host=host-1");
        }

        var (unbekannt, dazu) = await OeffneAsync(lauf, "host-9");
        Assert.Null(unbekannt);
        // An unknown host id gives null, with the not-signed-in text as the last message.
        Assert.Equal(Sprachmanager.Text("T.Relay.NichtAngemeldet"), dazu.Last());

        await using var verweigernd = await Gegenstellenlauf.StarteAsync("--Zugang", "verweigern");
        var (abgewiesen, grund) = await OeffneAsync(verweigernd);
        Assert.Null(abgewiesen);
        Assert.Contains("Der Besitzer hat den Zugang verweigert.", grund);

        // Nur über TURN, doch der Dienst nennt keinen TURN-Server: kein Netzweg.
        await using var ohneTurn = await Gegenstellenlauf.StarteAsync("--IceServer:0:Urls", "stun:127.0.0.1:3478", "--IceServer:1:Urls", "stun:127.0.0.1:3479");
        var quelle = new RelayedWebRtcSource(ohneTurn.Url, "test-token", "host-1") { NurRelay = true };
        string? gescheitert = null;
        quelle.Failed += g => gescheitert = g;
        Assert.False(await quelle.TryConnectAsync(null, async kanal => (await kanal.RequestAsync(false)).Token));
        Assert.Equal(Sprachmanager.Text("T.Relay.KeinNetzweg"), gescheitert);
    }

    [Fact]
    public async Task Zugang_per_PIN()
    {
        await using var lauf = await Gegenstellenlauf.StarteAsync("--Zugang", "pin", "--Pin", "482915");
        await using var quelle = new RelayedWebRtcSource(lauf.Url, "test-token", "host-1");
        AccessOutcome? eingeloest = null;
        // In PIN mode the request is not granted at once; a wrong PIN yields no token, while the
        // right one grants access and returns the token that completes the connection.
        Assert.True(await quelle.TryConnectAsync(null, async kanal =>
        {
            var anfrage = await kanal.RequestAsync(false);
            Assert.False(anfrage.Granted);
            Assert.Null((await kanal.RedeemAsync(anfrage.RequestId!, "000000")).Token);
            eingeloest = await kanal.RedeemAsync(anfrage.RequestId!, "482915");
            return eingeloest.Token;
        }));
        Assert.True(eingeloest!.Granted);

        await using var falsch = new RelayedWebRtcSource(lauf.Url, "test-token", "host-1");
        string? verweigert = null;
        falsch.Denied += g => verweigert = g;
        // A wrong PIN given directly to TryConnectAsync raises Denied with the refusal text and
        // returns false.
        Assert.False(await falsch.TryConnectAsync("111111"));
        Assert.Equal("Kein gültiger Zugang für dieses Angebot.", verweigert);
    }

    [Fact]
    public async Task Bilder_kommen_mit_einem_Schluesselbild_zuerst()
    {
        await using var lauf = await Gegenstellenlauf.StarteAsync();
        var bilder = new List<EncodedFrame>();
        var (sitzung, _) = await OeffneAsync(lauf);
        await using var _s = sitzung;
        // The handler, the poll and the checks all lock the list, since frames may arrive while
        // the test reads it.
        sitzung!.Bild += bild => { lock (bilder) bilder.Add(bild); };
        await Gegenstellenlauf.BisAsync(() => { lock (bilder) return bilder.Count >= 5; });
        lock (bilder)
        {
            Assert.True(bilder[0].IsKeyframe);
            Assert.All(bilder, b => Assert.NotEmpty(b.Data));
        }
    }

    [Fact]
    public async Task Besitzer_beendet_den_Zugang()
    {
        await using var lauf = await Gegenstellenlauf.StarteAsync();
        var (sitzung, _) = await OeffneAsync(lauf);
        var beendet = new TaskCompletionSource<string>();
        sitzung!.Beendet += g => beendet.TrySetResult(g);
        // An owner's end raises Beendet with the revoked text naming the host, marks the session
        // closed and cut by the owner, and still sends bye.
        await lauf.Host.BeendeAsync("Feierabend");
        Assert.Equal(Sprachmanager.Text("T.Meld.Zugang.Widerrufen", "host-1"), await beendet.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.True(sitzung.VomBesitzerGetrennt);
        Assert.False(sitzung.IstOffen);
        await lauf.AusgegebenAsync("bye");
    }

    [Fact]
    public async Task Ende_meldet_bye_und_verlorener_Weg_beendet()
    {
        await using var lauf = await Gegenstellenlauf.StarteAsync();
        var (sitzung, _) = await OeffneAsync(lauf);
        var beendet = false;
        sitzung!.Beendet += _ => beendet = true;
        // The viewer's own dispose sends bye without raising Beendet; a cut on the host side
        // raises it with the disconnected text.
        await sitzung.DisposeAsync();
        await lauf.AusgegebenAsync("bye");
        Assert.False(beendet);

        var (zweite, _) = await OeffneAsync(lauf);
        await using var _z = zweite;
        var grund = new TaskCompletionSource<string>();
        zweite!.Beendet += g => grund.TrySetResult(g);
        lauf.Host.Trenne();
        Assert.Equal(Sprachmanager.Text("T.Status.Getrennt"), await grund.Task.WaitAsync(TimeSpan.FromSeconds(10)));
    }

    [Fact]
    public async Task Empfangsberichte_erreichen_den_Host_und_der_Netzweg_steht()
    {
        await using var lauf = await Gegenstellenlauf.StarteAsync();
        var (sitzung, _) = await OeffneAsync(lauf);
        await using var _s = sitzung;
        // The path is TCP over loopback, and at least one report must carry a nonzero packet
        // count.
        Assert.StartsWith("tcp 127.0.0.1:", sitzung!.Netzweg);
        await lauf.AusgegebenAsync("{\"kind\":\"report\",\"bytes\":");
        Assert.Contains(lauf.Host.Ausgabe, z => z.StartsWith("{\"kind\":\"report\"", StringComparison.Ordinal) && !z.Contains("\"pakete\":0,"));
    }

    [Fact]
    public async Task IceServer_voll_sonst_als_URL_Liste()
    {
        // By default ICE servers come with TURN credentials; with IceAlsListe they come as bare
        // URLs.
        await using var voll = await Gegenstellenlauf.StarteAsync();
        Assert.Equal([new("stun:127.0.0.1:3478"), new("turn:127.0.0.1:3478", "gegenstelle", "ersatz")],
            await RelayedWebRtcSource.HoleIceServerAsync(voll.Url, "test-token"));

        await using var liste = await Gegenstellenlauf.StarteAsync("--IceAlsListe", "true");
        Assert.Equal([new("stun:127.0.0.1:3478"), new("turn:127.0.0.1:3478")],
            await RelayedWebRtcSource.HoleIceServerAsync(liste.Url, "test-token"));
    }
}
