// STAND-IN für einen Host hinter dem Vermittlungsdienst: entscheidet über den Zugang (erteilen,
// verweigern oder PIN), beantwortet Angebote und öffnet dafür eine Hostsitzung auf der Ersatzleitung.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using ElvaVik.Console.Wpf;
using ElvaVik.Transport.WebRtc;

namespace Gegenstelle;

public sealed class Fernhost(string id, IConfiguration einstellungen, Vermittlungsdienst dienst)
{
    private readonly ConcurrentDictionary<string, Hostsitzung> _sitzungen = new();
    private readonly ConcurrentDictionary<string, bool> _token = new();
    private readonly ConcurrentDictionary<string, bool> _anfragen = new();

    /// <summary>Alles, was der Host ausgegeben hat, der Reihe nach.</summary>
    public ConcurrentQueue<string> Ausgabe { get; } = new();

    public IConfiguration Einstellungen => einstellungen;

    public void Vermerke(string zeile)
    {
        Ausgabe.Enqueue(zeile);
        System.Console.WriteLine($"[{id}] {zeile}");
    }

    public Task AnBetrachterAsync(string betrachter, string art, string nutzlast) =>
        dienst.AnBetrachterAsync(betrachter, art, nutzlast);

    public async Task EmpfangeAsync(string betrachter, string art, string nutzlast)
    {
        _sitzungen.TryGetValue(betrachter, out var sitzung);
        switch (art)
        {
            case "access": await AnBetrachterAsync(betrachter, "access-result", Zugang(nutzlast)); break;
            case "redeem": await AnBetrachterAsync(betrachter, "redeem-result", Einloesen(nutzlast)); break;
            case "offer": await AngebotAsync(betrachter, nutzlast); break;
            // In this stub, the viewer's candidates are only logged and are never used to build a
            // connection.
            case "candidate": Vermerke("Kandidat des Betrachters: " + nutzlast); break;
            case "keyframe": sitzung?.Schluesselbild(); break;
            case "steuerung": if (sitzung != null) await sitzung.SteuerungAsync(nutzlast, true); break;
            case "bye":
                Vermerke("bye");
                if (_sitzungen.TryRemove(betrachter, out var alt)) alt.Beende();
                break;
        }
    }

    private static string? Text(JsonElement w, string name) =>
        w.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static string Merke(ConcurrentDictionary<string, bool> menge)
    {
        var schluessel = Guid.NewGuid().ToString("N");
        menge[schluessel] = true;
        return schluessel;
    }

    private string Zugang(string nutzlast)
    {
        using var dokument = JsonDocument.Parse(nutzlast);
        var a = dokument.RootElement;
        if (Text(a, "OeffentlicherSchluessel") is { } schluessel && !SignaturGilt(schluessel, Text(a, "Signatur"), a.GetProperty("NachweisZeitpunktUtc")))
            return JsonSerializer.Serialize(new { Granted = false, Message = "Die Signatur des Betrachters gilt nicht." });
        Vermerke($"Zugangsanfrage von {Text(a, "ViewerLabel")} ({Text(a, "ViewerId")}), Konto: {Text(a, "Kontoausweis") ?? "—"}");
        // In this stub, the owner's decision comes only from the setting Zugang, and no one is
        // asked.
        return einstellungen["Zugang"] switch
        {
            "verweigern" => JsonSerializer.Serialize(new { Granted = false, Message = "Der Besitzer hat den Zugang verweigert." }),
            "pin" => JsonSerializer.Serialize(new { Granted = false, RequestId = Merke(_anfragen), Message = "Bitte den PIN des Besitzers eingeben." }),
            _ => JsonSerializer.Serialize(new { Granted = true, Token = Merke(_token) }),
        };
    }

    /// <summary>Die Signatur muss mit dem mitgeschickten Schlüssel über diesen Host und einen Zeitpunkt der letzten Minuten gehen.</summary>
    private bool SignaturGilt(string schluessel, string? signatur, JsonElement zeit)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(schluessel), out _);
            var zeitpunkt = zeit.GetDateTime();
            return Math.Abs((DateTime.UtcNow - zeitpunkt.ToUniversalTime()).TotalMinutes) < 5
                && ecdsa.VerifyData(Betrachterschluessel.Nachweis(id, zeitpunkt), Convert.FromBase64String(signatur ?? ""), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException or InvalidOperationException)
        {
            return false;
        }
    }

    private string Einloesen(string nutzlast)
    {
        using var dokument = JsonDocument.Parse(nutzlast);
        var anfrage = Text(dokument.RootElement, "RequestId") ?? "";
        return _anfragen.ContainsKey(anfrage) && Text(dokument.RootElement, "Pin") == einstellungen["Pin"] && _anfragen.TryRemove(anfrage, out _)
            ? JsonSerializer.Serialize(new { Granted = true, Token = Merke(_token) })
            : JsonSerializer.Serialize(new { Granted = false, Message = "Der PIN stimmt nicht." });
    }

    /// <summary>Ein Angebot gilt mit einem erteilten Token (oder im PIN-Betrieb dem PIN selbst).</summary>
    private async Task AngebotAsync(string betrachter, string nutzlast)
    {
        using var dokument = JsonDocument.Parse(nutzlast);
        var angebot = dokument.RootElement;
        var pin = Text(angebot, "Pin") ?? "";
        if (!_token.ContainsKey(pin) && !(einstellungen["Zugang"] == "pin" && pin == einstellungen["Pin"]))
        {
            Vermerke("Angebot ohne gültigen Zugang abgewiesen");
            await AnBetrachterAsync(betrachter, "denied", JsonSerializer.Serialize("Kein gültiger Zugang für dieses Angebot."));
            return;
        }
        var sitzung = new Hostsitzung(this, betrachter, Ersatzleitung.SdpFeld(Text(angebot, "Sdp") ?? "", "ice-ufrag") ?? "");
        if (_sitzungen.TryRemove(betrachter, out var alt)) alt.Dispose();
        _sitzungen[betrachter] = sitzung;
        await AnBetrachterAsync(betrachter, "answer", JsonSerializer.Serialize(new SessionDescription(sitzung.Sdp)));
        // Nur über TURN: ohne TURN-Server im Angebot gibt es keinen Weg.
        var turn = angebot.GetProperty("IceServer").EnumerateArray()
            .Any(s => Text(s, "Urls")?.StartsWith("turn:", StringComparison.Ordinal) == true);
        if (angebot.GetProperty("NurRelay").GetBoolean() && !turn)
            await AnBetrachterAsync(betrachter, "netzweg-gescheitert", "\"\"");
        else
            await AnBetrachterAsync(betrachter, "candidate", JsonSerializer.Serialize(new IceCandidate(sitzung.Kandidat)));
    }

    /// <summary>Der Besitzer beendet den Zugang aller Betrachter; sie räumen mit „bye“ selbst auf.</summary>
    public async Task BeendeAsync(string grund)
    {
        Vermerke("Zugang beendet: " + grund);
        foreach (var betrachter in _sitzungen.Keys)
            await AnBetrachterAsync(betrachter, "beendet",
                JsonSerializer.Serialize(new { grund, bis = DateTime.UtcNow.AddMinutes(10) }));
    }

    /// <summary>Schließt alle Netzwege.</summary>
    public void Trenne()
    {
        foreach (var betrachter in _sitzungen.Keys)
            if (_sitzungen.TryRemove(betrachter, out var sitzung)) sitzung.Dispose();
    }
}
