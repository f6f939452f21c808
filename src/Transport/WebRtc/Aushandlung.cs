namespace ElvaVik.Transport.WebRtc;

/// <summary>Angebot oder Antwort der Aushandlung.</summary>
public sealed record SessionDescription(string Sdp);

/// <summary>Ein Kandidat für den Netzweg, als Kandidatenzeile.</summary>
public sealed record IceCandidate(string Candidate);

/// <summary>Ein STUN- oder TURN-Server mit seinen Zugangsdaten.</summary>
public sealed record IceServerSetting(string Urls, string? Username = null, string? Credential = null)
{
    /// <summary>Die ältere Form: eine reine URL-Liste, ein Eintrag je URL.</summary>
    public static IReadOnlyList<IceServerSetting> FromUrls(string[]? urls) =>
        urls?.Select(u => new IceServerSetting(u)).ToArray() ?? Array.Empty<IceServerSetting>();
}
