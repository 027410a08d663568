// Stand-in for the station program's shared audio bus and AF feed: plays 12 kHz WAV files as the
// receiver's 48 kHz audio in real time, one file a period from the next period boundary on, and
// writes each transmission it is given to a WAV file in the data folder.
namespace HamCommandCenter.Modules;

public sealed class WavAudioBus : IAudioBus, IDisposable
{
    private const int Rate = 12000;
    private readonly string _txFolder;
    private readonly object _gate = new();
    private readonly Dictionary<string, IRxSink> _sinks = new();
    private readonly List<(DateTimeOffset Start, short[] Pcm)> _scheduled = new();
    private readonly List<short> _tx = new();
    private readonly Thread _thread;
    private readonly DateTimeOffset _t0 = DateTimeOffset.UtcNow;
    private DateTimeOffset _txFirst, _txLast;
    private long _sent;
    private volatile bool _stop;

    public WavAudioBus(string dataRoot)
    {
        _txFolder = Path.Combine(dataRoot, "tx");
        _thread = new Thread(Pump) { IsBackground = true, Name = "audio-bus" };
        _thread.Start();
    }

    /// <summary>Each 12 kHz block as it is played.</summary>
    public event Action<short[]> Played;

    /// <summary>Each transmission's WAV file once written.</summary>
    public event Action<string> Transmitted;

    public bool IsOpen { get { lock (_gate) return _sinks.Count > 0; } }

    public string Diag() { lock (_gate) return "WAV bus · " + _scheduled.Count + " queued"; }

    /// <summary>Queues a 12 kHz mono 16-bit WAV file (jt9/ft8sim style) for the next free period.</summary>
    public void Play(string wavPath) => Play(ReadWav(wavPath));

    /// <summary>Queues 12 kHz audio from the next period boundary after what is already queued
    /// (and not before notBefore); a recording of 7.5 s or less is an FT4 period, longer ones whole
    /// 15 s periods.</summary>
    public DateTimeOffset Play(short[] pcm12k, DateTimeOffset notBefore = default)
    {
        long slotMs = pcm12k.Length <= Rate * 15 / 2 ? 7500 : (pcm12k.Length * 1000L / Rate + 14999) / 15000 * 15000;
        lock (_gate)
        {
            var after = Max(notBefore, DateTimeOffset.UtcNow.AddMilliseconds(100));
            foreach (var s in _scheduled)
                after = Max(after, s.Start.AddMilliseconds(Math.Max(slotMs, s.Pcm.Length * 1000L / Rate)));
            long ms = after.ToUnixTimeMilliseconds();
            var start = DateTimeOffset.FromUnixTimeMilliseconds((ms + slotMs - 1) / slotMs * slotMs);
            _scheduled.Add((start, pcm12k));
            return start;
        }
    }

    public string Attach(string owner, IRxSink sink, bool listen)
    {
        lock (_gate) _sinks[owner] = sink;
        return "";
    }

    public void Detach(string owner) { lock (_gate) _sinks.Remove(owner); }

    public void WriteTx12k(ReadOnlySpan<short> pcm12k)
    {
        lock (_gate)
        {
            if (_tx.Count == 0) _txFirst = DateTimeOffset.UtcNow;
            foreach (var s in pcm12k) _tx.Add(s);
            _txLast = DateTimeOffset.UtcNow;
        }
    }

    public void CancelTx() => FlushTx();

    public void Dispose()
    {
        _stop = true;
        _thread.Join(1000);
        FlushTx();
    }

    private static DateTimeOffset Max(DateTimeOffset a, DateTimeOffset b) => a > b ? a : b;

    /// <summary>Real time: every 20 ms the receive audio that is due goes out in 48 kHz blocks.</summary>
    private void Pump()
    {
        while (!_stop)
        {
            Thread.Sleep(20);
            long due = (long)((DateTimeOffset.UtcNow - _t0).TotalSeconds * Rate);
            while (_sent + 240 <= due) Emit();
            bool idle;
            lock (_gate) idle = _tx.Count > 0 && DateTimeOffset.UtcNow - _txLast > TimeSpan.FromSeconds(1);
            if (idle) FlushTx();
        }
    }

    private void Emit()
    {
        var block = new short[240];
        IRxSink[] sinks;
        lock (_gate)
        {
            var t = _t0.AddTicks(_sent * TimeSpan.TicksPerSecond / Rate);
            _scheduled.RemoveAll(s => (t - s.Start).TotalSeconds * Rate >= s.Pcm.Length);
            foreach (var (start, pcm) in _scheduled)
            {
                long at = (long)Math.Round((t - start).TotalSeconds * Rate);
                for (int i = 0; i < block.Length; i++)
                    if (at + i >= 0 && at + i < pcm.Length) block[i] = pcm[at + i];
            }
            sinks = _sinks.Values.ToArray();
        }
        _sent += block.Length;
        // Each 12 kHz sample is held for four 48 kHz samples.
        var pcm48 = new short[block.Length * 4];
        for (int i = 0; i < pcm48.Length; i++) pcm48[i] = block[i / 4];
        foreach (var sink in sinks) sink.OnRx(pcm48, RxSource.Radio);
        Played?.Invoke(block);
    }

    private void FlushTx()
    {
        short[] pcm;
        DateTimeOffset first;
        lock (_gate)
        {
            pcm = _tx.ToArray();
            first = _txFirst;
            _tx.Clear();
        }
        if (pcm.Length == 0) return;
        Directory.CreateDirectory(_txFolder);
        var path = Path.Combine(_txFolder, "tx-" + first.UtcDateTime.ToString("yyyyMMdd-HHmmss") + ".wav");
        WriteWav(path, pcm);
        Console.WriteLine("audio: transmitted " + pcm.Length / (double)Rate + " s -> " + path);
        Transmitted?.Invoke(path);
    }

    public static short[] ReadWav(string path)
    {
        var bytes = File.ReadAllBytes(path);
        int at = 12;
        while (at + 8 <= bytes.Length && System.Text.Encoding.ASCII.GetString(bytes, at, 4) != "data")
            at += 8 + BitConverter.ToInt32(bytes, at + 4);
        int len = Math.Min(BitConverter.ToInt32(bytes, at + 4), bytes.Length - at - 8);
        var pcm = new short[len / 2];
        Buffer.BlockCopy(bytes, at + 8, pcm, 0, pcm.Length * 2);
        return pcm;
    }

    public static void WriteWav(string path, short[] pcm)
    {
        using var w = new BinaryWriter(File.Create(path));
        w.Write("RIFF"u8); w.Write(36 + pcm.Length * 2); w.Write("WAVEfmt "u8); w.Write(16);
        w.Write((short)1); w.Write((short)1); w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(pcm.Length * 2);
        foreach (var s in pcm) w.Write(s);
    }
}

/// <summary>Stand-in AF feed: while requested, a spectrum line of the bus's receive audio every 250 ms,
/// 64 levels from 0 to 3000 Hz.</summary>
public sealed class AfFeed : IAfFeed
{
    private readonly object _gate = new();
    private readonly List<AfLine> _lines = new();
    private readonly short[] _window = new short[1024];
    private int _fill, _since, _users;
    private long _seq;

    public AfFeed(WavAudioBus bus) => bus.Played += OnPlayed;

    public bool Available => true;
    public bool Requested { get { lock (_gate) return _users > 0; } }
    public int Bins => 64;
    public int HighHz => 3000;
    public AfLine Latest { get { lock (_gate) return _lines.Count > 0 ? _lines[^1] : null; } }

    public IDisposable Request(string owner)
    {
        lock (_gate) _users++;
        return new Release(this);
    }

    public IReadOnlyList<AfLine> Since(long seq, int max)
    {
        lock (_gate) return _lines.Where(l => l.Seq > seq).Take(max).ToList();
    }

    private void OnPlayed(short[] block)
    {
        lock (_gate)
        {
            if (_users == 0) return;
            foreach (var s in block) { _window[_fill++ % _window.Length] = s; }
            _since += block.Length;
            if (_since < 3000 || _fill < _window.Length) return;
            _since = 0;
            var level = new byte[Bins];
            for (int b = 0; b < Bins; b++)
            {
                double hz = (b + 0.5) * HighHz / Bins, re = 0, im = 0;
                for (int i = 0; i < _window.Length; i++)
                {
                    double x = _window[(_fill + i) % _window.Length], a = 2 * Math.PI * hz * i / 12000;
                    re += x * Math.Cos(a); im -= x * Math.Sin(a);
                }
                double db = 10 * Math.Log10((re * re + im * im) / _window.Length + 1);
                level[b] = (byte)Math.Clamp(db * 2.5, 0, 255);
            }
            _lines.Add(new AfLine(++_seq, level, HighHz));
            if (_lines.Count > 200) _lines.RemoveAt(0);
        }
    }

    private sealed class Release(AfFeed feed) : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0)
                lock (feed._gate) feed._users--;
        }
    }
}
