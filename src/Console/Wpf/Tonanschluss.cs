using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Console.Wpf;

/// <summary>Der Tonanschluss der Sitzung; er hängt am Bildempfänger.</summary>
public sealed class Tonanschluss
{
    /// <summary>Der Empfänger, an dem der Ton hängt; <c>null</c>, solange keiner verbunden ist.</summary>
    public WebRtcVideoReceiver? Empfaenger { get; private set; }

    public void Verbinde(WebRtcVideoReceiver empfaenger) => Empfaenger = empfaenger;
}
