// STAND-IN für den WebRTC-Empfänger: Kein bereitgestelltes Paket kann hier WebRTC (ICE, DTLS, SRTP,
// SCTP), und ein eigener Stapel überwüchse alle Aufrufer. Dieser Empfänger trägt dieselben Aufrufe
// über eine TCP-Ersatzleitung (Ersatzleitung.cs) zum Kandidaten des Hosts: Bilder und Steuertexte
// reisen wirklich, und jeder Messwert zählt, was wirklich ankommt. Die Gegenseite ist der
// Host-Stand-in in stubs/Gegenstelle.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Channels;
using ElvaVik.Codec.Abstractions;

namespace ElvaVik.Transport.WebRtc;

/// <summary>Empfängt Bilder und Steuertexte des Hosts über den ausgehandelten Weg.</summary>
public sealed class WebRtcVideoReceiver : IAsyncDisposable
{
    /// <summary>Takt der Lebenszeichen des Hosts.</summary>
    public static readonly TimeSpan PulsTakt = TimeSpan.FromMilliseconds(500);

    /// <summary>Takt der Verbindungsprüfungen.</summary>
    private static readonly TimeSpan PruefTakt = TimeSpan.FromMilliseconds(500);

    /// <summary>Ab so vielen wartenden Steuertexten gilt der Kanal als belegt.</summary>
    private const int BelegtAb = 64;

    public sealed record Empfangsmesswerte(long Pakete, long FehlendePakete, long Nachzuegler, long VerworfeneBilder);

    public sealed record SelectedPath(string Kurz);

    private readonly Action<string> _protokoll;
    private readonly Func<IceCandidate, Task> _kandidatSenden;
    private readonly string _ufrag = Guid.NewGuid().ToString("N")[..8];
    private readonly TaskCompletionSource<SessionDescription> _antwort = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly CancellationTokenSource _ende = new();
    private readonly Channel<string> _ausgang = Channel.CreateUnbounded<string>();
    private readonly MemoryStream _bild = new();
    private Ersatzleitung? _leitung;
    private string? _weg;
    private int _versuche, _gescheitert, _wartend;
    private long _pakete, _fehlend, _nachzuegler, _verworfen, _erwartet;
    private long _iceTick, _pulsTick, _steuerTick;
    private uint _bildNummer;
    private int _naechsterTeil;

    public WebRtcVideoReceiver(Action<string> protokoll, Func<IceCandidate, Task> kandidatSenden,
        IReadOnlyList<IceServerSetting> iceServer)
    {
        _protokoll = protokoll;
        _kandidatSenden = kandidatSenden;
        // TURN braucht die Ersatzleitung nicht; die Server werden nur vermerkt.
        protokoll($"Empfänger: {iceServer.Count} ICE-Server");
    }

    public event Action<EncodedFrame>? FrameReceived;
    public event Action<int>? NutzlastEingetroffen;
    public event Action<string>? ControlMessageReceived;
    public event Action? KeyframeNeeded;
    public event Action? Closed;

    public bool IsConnected => _leitung is not null;
    public bool IsFailed => _leitung is null && _versuche > 0 && Volatile.Read(ref _gescheitert) == _versuche;
    public bool IsControlChannelOpen => _leitung is not null && !_ende.IsCancellationRequested;
    public bool KanalBelegt => Volatile.Read(ref _wartend) > BelegtAb;
    public long UnvollstaendigeBilder => Interlocked.Read(ref _verworfen);

    public Empfangsmesswerte Messwerte() => new(Interlocked.Read(ref _pakete), Interlocked.Read(ref _fehlend),
        Interlocked.Read(ref _nachzuegler), Interlocked.Read(ref _verworfen));

    public TimeSpan? IceStille() => Stille(Interlocked.Read(ref _iceTick));
    public TimeSpan? PulsStille() => Stille(Interlocked.Read(ref _pulsTick));
    public TimeSpan? SteuerStille() => Stille(Interlocked.Read(ref _steuerTick));

    private static TimeSpan? Stille(long tick) =>
        tick == 0 ? null : TimeSpan.FromMilliseconds(Environment.TickCount64 - tick);

    public SelectedPath? DescribeSelectedPath() => _weg is null ? null : new SelectedPath(_weg);

    /// <summary>Das Angebot nennt die eigene Kennung, an der der Host die Prüfungen dieses Angebots erkennt.</summary>
    public Task<SessionDescription> CreateOfferAsync() =>
        Task.FromResult(new SessionDescription($"v=0\r\na=ice-ufrag:{_ufrag}\r\n"));

    public void AcceptAnswer(SessionDescription answer) => _antwort.TrySetResult(answer);

    public void AddIceCandidate(IceCandidate candidate)
    {
        Interlocked.Increment(ref _versuche);
        _ = VerbindeAsync(candidate.Candidate);
    }

    /// <summary>Verbindet zum Kandidaten und prüft mit den Angaben der Antwort, ob dort der richtige Host wartet.</summary>
    private async Task VerbindeAsync(string kandidat)
    {
        var tcp = new TcpClient();
        try
        {
            // „candidate:1 1 tcp PRIORITÄT ADRESSE PORT typ host“
            var felder = kandidat.Split(' ');
            // Only the address and port fields are read. The transport field is ignored, so a
            // candidate that names udp is still dialled over TCP, unlike ICE, where the transport
            // field sets the protocol that the checks use.
            var ziel = new IPEndPoint(IPAddress.Parse(felder[4]), int.Parse(felder[5]));
            await tcp.ConnectAsync(ziel, _ende.Token);
            var leitung = new Ersatzleitung(tcp);
            var antwort = await _antwort.Task.WaitAsync(_ende.Token);
            var pruefung = Encoding.UTF8.GetBytes(
                $"{Ersatzleitung.SdpFeld(antwort.Sdp, "ice-ufrag")}:{_ufrag}:{Ersatzleitung.SdpFeld(antwort.Sdp, "ice-pwd")}");
            await leitung.SendeAsync(Rahmenart.Pruefung, pruefung, _ende.Token);
            if ((await leitung.LiesAsync(_ende.Token).WaitAsync(TimeSpan.FromSeconds(5)))?.Art != Rahmenart.Bestaetigung)
                throw new IOException("Prüfung nicht bestätigt");
            Interlocked.Exchange(ref _iceTick, Environment.TickCount64);
            if (Interlocked.CompareExchange(ref _leitung, leitung, null) is not null) { tcp.Dispose(); return; }
            _weg = $"tcp {ziel}";
            _protokoll($"Netzweg steht: {_weg}");
            _ = LeseAsync(leitung);
            _ = PruefeAsync(leitung, pruefung);
            _ = SendeAsync(leitung);
            await _kandidatSenden(new IceCandidate(
                $"candidate:2 1 tcp 1518280447 {leitung.Lokal.Address} {leitung.Lokal.Port} typ host tcptype active"));
        }
        catch (Exception e)
        {
            _protokoll($"Kandidat {kandidat} gescheitert: {e.Message}");
            tcp.Dispose();
            Interlocked.Increment(ref _gescheitert);
        }
    }

    private async Task LeseAsync(Ersatzleitung leitung)
    {
        try
        {
            while (await leitung.LiesAsync(_ende.Token) is { } rahmen)
            {
                switch (rahmen.Art)
                {
                    case Rahmenart.Bestaetigung: Interlocked.Exchange(ref _iceTick, Environment.TickCount64); break;
                    case Rahmenart.Puls: Interlocked.Exchange(ref _pulsTick, Environment.TickCount64); break;
                    case Rahmenart.Paket: Paket(rahmen.Inhalt); break;
                    case Rahmenart.Steuer:
                        Interlocked.Exchange(ref _steuerTick, Environment.TickCount64);
                        ControlMessageReceived?.Invoke(Encoding.UTF8.GetString(rahmen.Inhalt));
                        break;
                }
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
        // Nur ein Ende von der Gegenseite meldet Closed; DisposeAsync beendet still.
        if (!_ende.IsCancellationRequested)
        {
            _protokoll("Netzweg beendet");
            _ende.Cancel();
            Closed?.Invoke();
        }
    }

    /// <summary>Setzt die Pakete zu Bildern zusammen; ein unvollständiges Bild wird verworfen.</summary>
    private void Paket(byte[] paket)
    {
        var kopf = Ersatzleitung.LiesPaket(paket);
        Interlocked.Increment(ref _pakete);
        if (kopf.Folge < _erwartet) { Interlocked.Increment(ref _nachzuegler); return; }
        Interlocked.Add(ref _fehlend, kopf.Folge - _erwartet);
        _erwartet = kopf.Folge + 1L;
        NutzlastEingetroffen?.Invoke(paket.Length - Ersatzleitung.PaketKopf);

        if (_bild.Length > 0 && (kopf.Bild != _bildNummer || kopf.Teil != _naechsterTeil))
        {
            _bild.SetLength(0);
            Interlocked.Increment(ref _verworfen);
            KeyframeNeeded?.Invoke();
        }
        // Der Rest eines verworfenen Bildes fällt aus, bis ein neues beginnt.
        if (_bild.Length == 0 && kopf.Teil != 0) return;
        _bildNummer = kopf.Bild;
        _naechsterTeil = kopf.Teil + 1;
        _bild.Write(paket, Ersatzleitung.PaketKopf, paket.Length - Ersatzleitung.PaketKopf);
        if (_naechsterTeil < kopf.Teile) return;
        var bild = new EncodedFrame(_bild.ToArray(), kopf.Schluesselbild, kopf.Zeit);
        _bild.SetLength(0);
        FrameReceived?.Invoke(bild);
    }

    /// <summary>Prüft den Weg in festem Takt; jede Bestätigung setzt die ICE-Stille zurück.</summary>
    private async Task PruefeAsync(Ersatzleitung leitung, byte[] pruefung)
    {
        try
        {
            while (true)
            {
                await Task.Delay(PruefTakt, _ende.Token);
                await leitung.SendeAsync(Rahmenart.Pruefung, pruefung, _ende.Token);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    public void SendControl(string text)
    {
        Interlocked.Increment(ref _wartend);
        _ausgang.Writer.TryWrite(text);
    }

    /// <summary>Die Sendeschlange des Steuerkanals.</summary>
    private async Task SendeAsync(Ersatzleitung leitung)
    {
        try
        {
            await foreach (var text in _ausgang.Reader.ReadAllAsync(_ende.Token))
            {
                await leitung.SendeAsync(Rahmenart.Steuer, Encoding.UTF8.GetBytes(text), _ende.Token);
                Interlocked.Decrement(ref _wartend);
            }
        }
        catch (Exception e) when (e is IOException or OperationCanceledException or ObjectDisposedException) { }
    }

    public ValueTask DisposeAsync()
    {
        _ende.Cancel();
        _leitung?.Dispose();
        return ValueTask.CompletedTask;
    }
}
