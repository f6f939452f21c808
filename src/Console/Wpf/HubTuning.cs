using Microsoft.AspNetCore.SignalR.Client;

namespace ElvaVik.Console.Wpf;

/// <summary>Fristen der Verbindung zum Vermittlungsdienst.</summary>
public static class HubTuning
{
    /// <summary>Stellt Serverfrist, Lebenszeichen und Handschlagfrist ein und liefert die Verbindung zurück.</summary>
    public static HubConnection Tuned(HubConnection verbindung)
    {
        verbindung.ServerTimeout = TimeSpan.FromSeconds(30);
        verbindung.KeepAliveInterval = TimeSpan.FromSeconds(10);
        verbindung.HandshakeTimeout = TimeSpan.FromSeconds(15);
        return verbindung;
    }
}
