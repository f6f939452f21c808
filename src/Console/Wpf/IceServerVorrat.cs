using ElvaVik.Transport.WebRtc;

namespace ElvaVik.Console.Wpf;

/// <summary>
/// Hält die ICE-Server je Dienst und Token einige Minuten vor, damit spätere Verbindungen nicht neu
/// fragen. Gleichzeitige Anfragen teilen sich einen Abruf; eine leere Liste wird nicht behalten.
/// </summary>
public sealed class IceServerVorrat
{
    private static readonly TimeSpan Haltbarkeit = TimeSpan.FromMinutes(5);

    private readonly Func<string, string, Task<IReadOnlyList<IceServerSetting>>> _abrufen;
    private readonly Dictionary<(string, string), (Task<IReadOnlyList<IceServerSetting>> Abruf, DateTime Bis)> _vorrat = new();

    public IceServerVorrat(Func<string, string, Task<IReadOnlyList<IceServerSetting>>> abrufen) => _abrufen = abrufen;

    public Task<IReadOnlyList<IceServerSetting>> HoleAsync(string serverUrl, string token)
    {
        lock (_vorrat)
        {
            // Ein laufender Abruf wird geteilt, ein fertiger nur, solange er frisch und nicht leer ist.
            if (_vorrat.TryGetValue((serverUrl, token), out var eintrag)
                && (!eintrag.Abruf.IsCompleted
                    || (eintrag.Abruf.IsCompletedSuccessfully && eintrag.Abruf.Result.Count > 0 && eintrag.Bis > DateTime.UtcNow)))
                return eintrag.Abruf;
            var abruf = _abrufen(serverUrl, token);
            _vorrat[(serverUrl, token)] = (abruf, DateTime.UtcNow + Haltbarkeit);
            return abruf;
        }
    }
}
