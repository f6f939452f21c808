namespace ElvaVik.Console.Wpf;

/// <summary>Der Weg, auf dem beim Host um Zugang gefragt und ein PIN eingelöst wird.</summary>
public interface IAccessChannel
{
    Task<AccessOutcome> RequestAsync(
        bool fullSupport, string? hostKennung = null, bool nurZusehen = false,
        CancellationToken cancellationToken = default, bool dazuschalten = false);

    Task<AccessOutcome> RedeemAsync(string requestId, string pin, CancellationToken cancellationToken = default);
}

/// <summary>
/// Ausgang einer Zugangs- oder PIN-Anfrage. <c>Beantwortet</c> ist falsch, wenn der Host gar nicht
/// geantwortet hat (etwa eine ältere Fassung).
/// </summary>
public sealed record AccessOutcome(
    bool Granted, string? RequestId, string? Token, string Message,
    bool Beantwortet = false, bool NurZusehen = false, string? RechteText = null,
    string? Grund = null, DateTime? GesperrtBisUtc = null, string? BelegtVon = null);
