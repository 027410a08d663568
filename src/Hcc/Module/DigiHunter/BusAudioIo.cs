using System.Buffers;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace Hcc.Module.DigiHunter;

/// <summary>IFt8AudioIo sobre el audio compartido (IAudioBus): el módulo descodifica LO
/// QUE SUENA y TX por el mismo cable. OnRx (48 kHz) se decima ÷4 a 12 kHz para la cola de
/// lectura del ciclo; Write (12 kHz) se pasa tal cual al bus.</summary>
public sealed class BusAudioIo : IFt8AudioIo, IRxSink
{
    private IAudioBus _bus;
    private string _owner;
    /// <summary>
    /// The cap is 48000 samples at 12 kHz, which is 4 s of audio.
    /// </summary>
    private const int MaxQueued = 48000;          // 4 s en 12 kHz

    private readonly object _gate = new();
    private readonly Queue<short> _rx = new();
    private short[] _scratch = new short[1024];
    private bool _started;

    // Captura radio+tee: el PCM del tee manda; el de radio sólo mientras el tee lleve >1 s mudo.
    private long _lastTee = long.MinValue / 2;
    private const int TeeAliveMs = 1000;

    public BusAudioIo(IAudioBus bus, string owner) { _bus = bus; _owner = owner; }

    public int SampleRate => Ft8Frames.SampleRate;

    /// <summary>Resumen del bus para la ficha de ciclo.</summary>
    public string Hint => _bus.Diag();

    public bool TryStart(out string error)
    {
        _started = true;
        // _started is set before attaching, so Ensure can retry even after a failed attach. An
        // empty error string means success.
        error = _bus.Attach(_owner, this, listen: true);
        return error.Length == 0;
    }

    /// <summary>Reanexa si el bus cayó (dispositivo caído/reconectado): sin ello el ciclo
    /// se queda leyendo silencio. Idempotente.</summary>
    public string Ensure()
    {
        if (_started && !_bus.IsOpen) return _bus.Attach(_owner, this, listen: true);
        return "";
    }

    public void Stop()
    {
        if (!_started) return;
        _started = false;
        _bus.CancelTx();
        _bus.Detach(_owner);
        // PulseAll wakes any Read waiting on the gate so it returns at once.
        lock (_gate) { _rx.Clear(); Monitor.PulseAll(_gate); }
    }

    public void OnRx(ReadOnlySpan<short> pcm48, RxSource source)
    {
        // Fewer than 4 samples at 48 kHz cannot yield a single 12 kHz sample.
        if (!_started || pcm48.Length < 4) return;
        // Ambos alimentan el mismo decodificador: mezclarlos intercalaría el audio.
        // Tee manda; el PCM de radio sólo entra mientras el tee lleve >1 s mudo.
        long now = Environment.TickCount64;
        if (source == RxSource.Tee) _lastTee = now;
        else if (source == RxSource.Radio && now - _lastTee < TeeAliveMs) return;
        // Each 48 kHz block gives a quarter as many samples, for example 4800 → 1200. The scratch
        // buffer only grows, and it is reused under the lock.
        int n = pcm48.Length / 4;
        lock (_gate)
        {
            if (_scratch.Length < n) _scratch = new short[n];
            int d = Ft8Pcm.Decimate4(pcm48, _scratch.AsSpan(0, n));
            for (int i = 0; i < d; i++) _rx.Enqueue(_scratch[i]);
            while (_rx.Count > MaxQueued) _rx.Dequeue();   // el ciclo no llega: conservar el más reciente
            Monitor.PulseAll(_gate);
        }
    }

    public int Read(Span<short> dest, CancellationToken ct)
    {
        if (dest.Length == 0) return 0;
        lock (_gate)
        {
            // This waits at most 40 ms, and only when the queue is empty and still started. It may
            // therefore return 0, and the caller reads again.
            if (_rx.Count == 0 && _started && !ct.IsCancellationRequested)
                Monitor.Wait(_gate, 40);   // espera breve; el ciclo vuelve a leer
            int n = 0;
            while (n < dest.Length && _rx.Count > 0) dest[n++] = _rx.Dequeue();
            return n;
        }
    }

    public void Write(ReadOnlySpan<short> pcm12k)
    {
        if (_started) _bus.WriteTx12k(pcm12k);
    }

    public void CancelTx() => _bus.CancelTx();

    public void Dispose() => Stop();
}
