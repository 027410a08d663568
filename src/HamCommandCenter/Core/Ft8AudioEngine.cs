using System;
using System.Threading;
using System.Threading.Tasks;

namespace HamCommandCenter.Core;

/// <summary>
/// The slot engine for FT8, FT4 and Q65: receive capture, decode requests
/// and keyed transmit, all on one loop thread.
/// </summary>
public sealed partial class Ft8AudioEngine : IDisposable
{
    /// <summary>Early-decode points, seconds into the FT8 slot.</summary>
    public static readonly double[] EarlyDecodeOffsetsSeconds = [11.8d, 13.6d];

    /// <summary>The lean profile's FT8 pass set: one 13.6 s pass, not 11.8+13.6.</summary>
    public static readonly double[] EarlyDecodeOffsetsLean = [13.6d];

    /// <summary>FT4's early-decode point, seconds into the 7.5 s slot.</summary>
    public static readonly double[] Ft4EarlyDecodeOffsetsSeconds = [5.8d];

    /// <summary>
    /// Device audio is either 12 kHz, read straight, or 48 kHz, decimated 4:1 in ReadDown; the
    /// capture buffers are sized for those two rates only.
    /// </summary>
    private readonly IFt8AudioIo _io;
    private readonly IFt8Clock _clock;
    private readonly IFt8Ptt _ptt;
    /// <summary>
    /// Replaced on every Start and cleared by Stop under _gate; Stop cancels and disposes the
    /// source it took out.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Task? _loop;
    private readonly object _gate = new();
    private Func<Ft8PeriodKind, bool>? _shouldTx;
    /// <summary>
    /// Armed burst audio at 12 kHz; null or empty means nothing to send, and TryBeginTx then
    /// declines to key.
    /// </summary>
    private short[]? _txPcm;
    /// <summary>
    /// TX drive level; the setter passes every value through Ft8AudioLevel.Clamp.
    /// </summary>
    private int _txLevel = 80;
    private int _rxVu;
    private int _txVu;
    private long _vuTick;
    private long _wfTick;

    private readonly Ft8SpectrumAgc _wfAgc = new();

    /// <summary>
    /// Rolling receive waveform: a 64-cell ring of recent slices' peak
    /// levels (0–100), newest overwriting oldest. The control polls it.
    /// </summary>
    private readonly int[] _rxScope = new int[64];
    /// <summary>
    /// Next cell to overwrite, which is also the oldest cell, so RxScope reads from here round to
    /// get oldest first.
    /// </summary>
    private int _scopeAt;

    /// <summary>Peak levels of recent receive slices, oldest first.</summary>
    public int[] RxScope {
        get {
            lock (_gate)
            {
                // A fresh copy under the lock, so the caller never sees the ring advance mid-read.
                var arr = new int[_rxScope.Length];
                for (var i = 0; i < _rxScope.Length; i++)
                    arr[i] = _rxScope[(_scopeAt + i) % _rxScope.Length];
                return arr;
            }
        }
    }

    /// <summary>Newest spectrum hop.</summary>
    public int[] RxSpec {
        get {
            lock (_gate) return (int[])_rxSpec.Clone();
        }
    }

    /// <summary>The hop trail, oldest first, newest last. [] until receive has run.</summary>
    public int[][] RxTrail {
        get {
            lock (_gate)
            {
                var n = _trailFill;
                var outp = new int[n][];
                // Before the ring has wrapped the oldest hop sits at index 0; after wrapping it
                // sits at _trailAt, the next slot to overwrite.
                var start = _trailFill < _rxTrail.Length ? 0 : _trailAt;
                for (var i = 0; i < n; i++)
                    outp[i] = (int[])_rxTrail[(start + i) % _rxTrail.Length].Clone();
                return outp;
            }
        }
    }

    /// <summary>
    /// The increasing hop counter the display keys its rebuild on — RxTrail
    /// is a fresh array every visit, so the control watches this instead.
    /// </summary>
    public int RxHopSeq { get { lock (_gate) return _hopSeq; } }

    /// <summary>
    /// Up to maxRows of the newest hops from the history ring, oldest first,
    /// for scroll-back seeding.
    /// </summary>
    public int[][] CopyHistory(int maxRows)
    {
        lock (_gate)
        {
            if (_histFill <= 0) return [];
            // maxRows below 1 still returns one row, and maxRows above the fill returns every row
            // held.
            var n = Math.Min(Math.Clamp(maxRows, 1, _histFill), _histFill);
            var outp = new int[n][];
            var start = _histFill < _rxHist.Length ? 0 : _histAt;
            // Leading hops are skipped so the newest n are returned. With 2000 held and maxRows
            // 500, skip is 1500.
            var skip = _histFill - n;
            for (var i = 0; i < n; i++)
                outp[i] = (int[])_rxHist[(start + skip + i) % _rxHist.Length].Clone();
            return outp;
        }
    }
    private readonly int[][] _rxTrail;
    private readonly int[][] _rxHist;      // 2000 hops of 800 bins, ~6.4 MB
    private int _trailAt;
    private int _trailFill;
    private int _histAt;
    private int _histFill;
    private int _hopSeq;
    /// <summary>
    /// 4096 samples at 12 kHz is about 0.34 s of audio as the spectrum window.
    /// </summary>
    private readonly short[] _rxRing = new short[4096];
    private readonly short[] _rxLinear = new short[4096];
    private readonly int[] _rxSpec = new int[800];
    private int _ringAt;
    private int _ringFill;

    /// <summary>
    /// Abort counter: each AbortTx bumps it, and the loop compares it against the baseline it read
    /// at the slot boundary.
    /// </summary>
    private int _txAbort;

    private short[]? _pendingPcm;
    private int _pendingSamples;
    private DateTimeOffset _pendingStart;
    private Ft8PeriodKind _pendingPeriod;
    /// <summary>
    /// Start of the last slot announced through SlotBeginning; LeadNextSlot can set it early, so
    /// the boundary does not announce the same slot twice.
    /// </summary>
    private DateTimeOffset? _begunSlot;

    /// <summary>The operating mode's slot: FT8 is 15.0 s, FT4 7.5 s. Set by SetSlotProfile.</summary>
    private int _slotMs = 15000;

    /// <summary>As _slotMs, samples at 12 kHz.</summary>
    private int _slotSamples = Ft8Frames.SlotSamples;

    /// <summary>The armed operating mode's name: decode requests carry it. Set by SetSlotProfile.</summary>
    private string _mode = "FT8";

    /// <summary>Decode on at least this many samples — 12.6 s for FT8.</summary>
    private int _decodeMinSamples = 151200;

    /// <summary>T/R keying: PTT leads the slot boundary by TxPttLead and drops TxPttTail after the burst's own end.</summary>
    public static readonly TimeSpan TxPttLead = TimeSpan.FromMilliseconds(200);
    public static readonly TimeSpan TxPttTail = TimeSpan.FromMilliseconds(40);
    private bool _pttHeld;
    /// <summary>
    /// Set before PTT is keyed and cleared only after a confirmed release, so a failed Set(false)
    /// leaves it set.
    /// </summary>
    private bool _pttMayBeOn;
    private DateTimeOffset _pttOnAt;

    public Ft8AudioEngine(IFt8AudioIo io, IFt8Clock? clock = null, IFt8Ptt? ptt = null)
    {
        _io = io;
        _clock = clock ?? new SystemFt8Clock();
        _ptt = ptt ?? new NullFt8Ptt();
        _rxTrail = new int[12][];
        for (var i = 0; i < _rxTrail.Length; i++)
            _rxTrail[i] = new int[800];
        _rxHist = new int[2000][];
        for (var i = 0; i < _rxHist.Length; i++)
            _rxHist[i] = new int[800];
    }

    /// <summary>Receive audio at 12 kHz, handed to an observer as it is read.</summary>
    public Action<ReadOnlyMemory<short>>? ObserveRx { get; set; }

    public event Action<Ft8SlotCapture>? DeepDecodeRequested;
    public event Action<Ft8SlotCapture>? SlotComplete;
    public event Action? TxCompleted;

    private void RaiseTxCompleted()
    {
        try { this.TxCompleted?.Invoke(); } catch { /* an app callback must never trip the audio engine */ }
    }

    /// <summary>Fires at every slot start with that slot's period — before any decode work.</summary>
    public event Action<Ft8PeriodKind>? SlotBeginning;
    public event Action<string>? StatusChanged;

    /// <summary>The loop thread faulted. Sampled-slot decodes are lost until restart; the app must say so.</summary>
    public event Action<Exception>? Faulted;

    /// <summary>Fires when a new spectrum hop has been recorded.</summary>
    public event Action? LevelsChanged;

    /// <summary>Is the receive loop running?</summary>
    public bool Running {
        get
        {
            lock (_gate)
                return this._loop is { IsCompleted: false };
        }
    }

    public int RxVu { get { lock (_gate) return this._rxVu; } }

    public int TxVu { get { lock (_gate) return this._txVu; } }
    public int TxLevel {
        get { lock (_gate) return this._txLevel; }
        set { lock (_gate) this._txLevel = Ft8AudioLevel.Clamp(value); }
    }

    /// <summary>
    /// Adopt an operating mode's slot profile: slot length and decode gate.
    /// The loop picks it up at the next slot.
    /// </summary>
    public void SetSlotProfile(string? mode)
    {
        lock (_gate)
        {
            var (_, spec) = DigiModes.Resolve(mode);
            _mode = spec.Name;
            _slotMs = spec.SlotMillis;
            _slotSamples = spec.SlotSamples;
            _decodeMinSamples = spec.DecodeMinSamples;
        }
    }

    public string Hint { get { return this._io.Hint; } }

    public const int TxChunkSamples = 480;          // 40 ms at 12 kHz — T/R-responsive without timer thrash
    public const int TxQueueChunks = 16;            // 640 ms lookahead through the configured audio sink
    public const int TxLookaheadSamples = TxChunkSamples * TxQueueChunks;
    private const int DecodeTailSamples = 12000;
    public const int EarlyDecodeBudgetMs = 1200;
    public const int Ft4EarlyDecodeBudgetMs = 1000;
    internal static Func<double[]>? EarlyOffsetsOverride;

    public void Start()
    {
        Stop();
        if (!this._io.TryStart(out var hint) && hint.Length > 0)
            this.StatusChanged?.Invoke(hint);
        var cts = new CancellationTokenSource();
        lock (_gate)
        {
            this._cts = cts;
            // A real thread: a pending UI/COM callback can never starve the clock.
            this._loop = Task.Factory.StartNew(() => { this.Run(cts.Token); },
                cts.Token, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        }
    }

    public void Stop()
    {
        CancellationTokenSource? cts;
        Task? loop;
        lock (_gate)
        {
            cts = this._cts;
            loop = this._loop;
            this._cts = null;
            this._loop = null;
        }
        try { cts?.Cancel(); } catch { }
        try { loop?.Wait(TimeSpan.FromSeconds(2)); } catch { }
        cts?.Dispose();
        this._io.Stop();
        // Only when a loop existed; Wait is capped at 2 s, so PTT is released here even if the
        // loop's finally block hasn't run yet.
        if (loop != null) ForcePttOff();   // the loop's finally-window is bounded; the rig comes home regardless
    }

    /// <summary>
    /// Arm a burst for the slots shouldTx accepts. shouldTx is the live
    /// eligibility predicate, asked again at every slot start, so a change
    /// of period takes effect at the next boundary.
    /// </summary>
    public void ArmTransmit(Func<Ft8PeriodKind, bool> shouldTx, short[] pcm12k)
    {
        lock (_gate) { this._shouldTx = shouldTx; this._txPcm = pcm12k; }
    }

    /// <summary>
    /// Cancel any armed or active transmission and drop PTT.
    /// </summary>
    public void AbortTx()
    {
        // The counter bump lets the running slot see the abort even though it already holds a copy
        // of the burst.
        lock (_gate) { this._shouldTx = _ => false; this._txPcm = null; this._txAbort++; this._pttHeld = false; }
        _io.CancelTx();
        ForcePttOff();
    }

    /// <summary>Has AbortTx run since the count was seen?</summary>
    private bool TxAborted(int seen) { lock (_gate) return this._txAbort != seen; }

    /// <summary>
    /// Deliberately empty: there is no monitor path in this engine.
    /// </summary>
    public void SetRxMonitor(bool hear)
    {
    }

    public void Dispose() { this.Stop(); }

    private void Run(CancellationToken ct)
    {
        short[] slot = new short[Ft8Frames.SlotSamples];
        // Scratch holds 20 ms of device audio: 960 samples at 48 kHz, or 240 at 12 kHz.
        short[] scratch = this._io.SampleRate == 48000 ? new short[960] : new short[240];
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // The slot profile is read once per slot, under the lock, so
                // the slot computations and buffers below stay consistent.
                int slotMsNow, slotSamplesNow, decodeMinNow;
                string modeNow;
                lock (_gate)
                {
                    slotMsNow = _slotMs;
                    slotSamplesNow = _slotSamples;
                    decodeMinNow = _decodeMinSamples;
                    modeNow = _mode;
                }
                // The buffer is reallocated only on a slot-length change, such as FT8 180000 to
                // FT4 90000 samples.
                if (slot.Length != slotSamplesNow) slot = new short[slotSamplesNow];

                DateTimeOffset now = this._clock.UtcNow;
                var qMode = Q65Mode.IsQ65(modeNow);
                // Q65 is tested first; among the rest, slots longer than 7.5 s are FT8.
                var isFt8 = !qMode && slotMsNow > 7500;
                var isFt4 = !qMode && !isFt8;                   // after Q: FT4 is the 7.5 s remainder
                DateTimeOffset start = Ft8SlotClock.SlotStart(now, slotMsNow);
                // Stale samples are cleared so a short read leaves silence rather than last slot's
                // audio.
                Array.Clear(slot);
                var filled = 0;
                var period = Ft8SlotClock.PeriodOf(start, slotMsNow);
                DateTimeOffset deepAt = Ft8SlotClock.DeepDecodeUtc(start, slotMsNow, modeNow);
                var deepRequested = false;

                var early = isFt8 ? EarlyOffsets()
                    : isFt4 ? Ft4EarlyDecodeOffsetsSeconds
                    : [];           // Q65 waits for whole slot
                var nextEarly = 0;

                // A release that didn't stick: cut it again at every slot boundary.
                if (PttReleasePending()) ForcePttOff();
                BeginSlot(period, start);

                var transmitting = false;
                var txAt = 0;
                short[]? txPcm = null;
                // the abort flag's boundary baseline, read under the lock — a later
                // AbortTx must be able to cut THIS window's TX, not only the next one
                int armed; lock (_gate) armed = this._txAbort;
                // Handles a burst already armed for this period, for example when the loop starts
                // late inside the slot.
                if (TryBeginTx(period, start, now, slotMsNow, ref txAt, out txPcm)) transmitting = true;
                else NoteTx(ReadOnlySpan<short>.Empty);

                while (!ct.IsCancellationRequested)
                {
                    DateTimeOffset utc = this._clock.UtcNow;

                    // The deep check runs both before and after the read, so the deep pass isn't
                    // held back by a slow read. FT8 takes the pending-tail path instead.
                    if (!isFt8 && !deepRequested && utc >= deepAt && filled >= decodeMinNow)
                    {
                        RequestDeep(start, period, slot, filled, modeNow);
                        deepRequested = true;
                    }

                    // At the slot end, read whatever remains up to the boundary and then leave;
                    // samples past the boundary belong to the next slot.
                    if (utc >= start.AddMilliseconds(slotMsNow))
                    {
                        int want = SamplesThrough(start, start.AddMilliseconds(slotMsNow), filled, slotSamplesNow);
                        if (want > filled)
                        {
                            Span<short> dest = slot.AsSpan(filled, want - filled);
                            int read = this.ReadDown(scratch, dest, ct);
                            if (read > 0)
                                this.NoteRx(dest[..read]);
                            filled += read;
                        }
                        break;
                    }

                    // An abort during this window drops the transmission and PTT.
                    if (transmitting && TxAborted(armed))
                    {
                        transmitting = false; txPcm = null;
                        DropPtt(); NoteTx(ReadOnlySpan<short>.Empty);
                        // Fresh baseline, so a later burst armed in this same window is not cut by
                        // the abort already handled.
                        lock (_gate) armed = this._txAbort;
                    }
                    // Lead the next slot: key PTT just ahead of the opposite period's start.
                    if (!transmitting) LeadNextSlot(period, start, utc, slotMsNow);
                    // A burst armed after the boundary can still start while the slot is within
                    // its first 2.0 s, or 1.2 s for FT4.
                    if (!transmitting && LateTxWindow(start, utc, slotMsNow)
                        && !TxAborted(armed)
                        && TryBeginTx(period, start, utc, slotMsNow, ref txAt, out txPcm))
                        transmitting = true;
                    if (!transmitting) ReleaseStrayPtt(period, start, utc, slotMsNow);
                    if (transmitting && txPcm != null && txPcm.Length > 0)
                    {
                        // A write fault is swallowed so the receive side keeps running;
                        // WaveFinished still ends the burst on time.
                        try { FeedTx(txPcm, start, utc, ref txAt); } catch { }
                        if (WaveFinished(txPcm, start, utc))
                            { transmitting = false; txPcm = null; DropPtt(); NoteTx(ReadOnlySpan<short>.Empty); RaiseTxCompleted(); }
                    }

                    int through = SamplesThrough(start, utc, filled, slotSamplesNow);
                    if (through > filled)
                    {
                        Span<short> dest = slot.AsSpan(filled, through - filled);
                        int read = this.ReadDown(scratch, dest, ct);
                        if (read > 0)
                            NoteRx(dest[..read]);
                        filled += read;

                        // No audio was available, so wait 20 ms rather than spin.
                        if (read == 0)
                            this._clock.Delay(TimeSpan.FromMilliseconds(20), ct).GetAwaiter().GetResult();
                    }
                    else
                    {
                        this._clock.Delay(TimeSpan.FromMilliseconds(20), ct).GetAwaiter().GetResult();
                    }
                    if (!transmitting) NoteTx(ReadOnlySpan<short>.Empty);
                    // Runs every pass; it does nothing until a pending FT8 pass exists and 12000
                    // samples of this slot are in.
                    this.PublishPendingTail(slot, filled);

                    // Early decode passes at the mode's offsets into the slot.
                    if ((isFt8 || isFt4) && nextEarly < early.Length && utc >= start.AddSeconds(early[nextEarly])
                        && filled >= (int)(Ft8Frames.SampleRate * (early[nextEarly] - 0.3)))
                    {
                        // A snapshot, because the slot buffer keeps filling while the decoder
                        // works.
                        var snap = new short[filled];
                        Array.Copy(slot, snap, filled);
                        this.DeepDecodeRequested?.Invoke(new Ft8SlotCapture
                        {
                            SlotStart = start, Period = period, Pcm12k = snap, Samples = filled, Deep = true, Early = true,
                            BudgetMs = isFt4 ? Ft4EarlyDecodeBudgetMs
                                : EarlyDecodeBudgetMs,
                            Mode = modeNow,
                        });
                        nextEarly++;
                    }

                    if (!isFt8 && !deepRequested && utc >= deepAt && filled >= decodeMinNow)
                    {
                        RequestDeep(start, period, slot, filled, modeNow);
                        deepRequested = true;
                    }
                }

                // Q65 pass: the whole slot is in by now.
                if (qMode && !ct.IsCancellationRequested && filled >= decodeMinNow)
                    RequestDeep(start, period, slot, filled, modeNow);
                // End-of-slot safety release for a burst that WaveFinished has not closed.
                if (transmitting) DropPtt();
                if (isFt8 && !deepRequested && filled >= decodeMinNow)
                {
                    // FT8's full pass waits for the next slot's first second,
                    // published with it as a tail by PublishPendingTail.
                    var snap = new short[filled];
                    Array.Copy(slot, snap, filled);
                    // Held until PublishPendingTail attaches 12000 samples, 1 s, from the next
                    // slot.
                    this._pendingPcm = snap;
                    this._pendingSamples = filled;
                    this._pendingStart = start;
                    this._pendingPeriod = period;
                }

                // The observer gets its own copy of the slot.
                this.SlotComplete?.Invoke(new Ft8SlotCapture
                {
                    SlotStart = start, Period = period, Pcm12k = (short[])slot.Clone(), Samples = filled, Deep = false,
                    Mode = modeNow,
                });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                // An RF/USB fault here must not read as normal decode absence.
                // The loop stays alive for recovery, but its samples are absent
                // until restart; make that visible to the active mode instead.
                this.ForcePttOff();
                try { this.Faulted?.Invoke(ex); } catch { }
                var faulted = DigiText.T("ft8.audioFault");
                this.StatusChanged?.Invoke(faulted == "ft8.audioFault" ? "FT8/FT4: RADIO's audio failed; the detail is in the FT8 log" : faulted);
                // 200 ms back-off so a persistent fault does not spin the loop; a cancel during
                // the wait exits.
                try { this._clock.Delay(TimeSpan.FromMilliseconds(200), ct).GetAwaiter().GetResult(); }
                catch (OperationCanceledException) { break; }
            }
        }
        // The loop's final release, reached on cancel or exit.
        this.ForcePttOff();
    }

    private bool TryBeginTx(Ft8PeriodKind period, DateTimeOffset start, DateTimeOffset utc, int slotMs,
        ref int txAt, out short[]? txPcm)
    {
        Func<Ft8PeriodKind, bool>? shouldTx;
        lock (_gate) { shouldTx = this._shouldTx; txPcm = this._txPcm; }
        if (shouldTx == null || !shouldTx(period) || txPcm is not { Length: > 0 })
        {
            // No burst is due, so any held key from a lead is released.
            if (this._pttHeld) this.ForcePttOff();
            return false;
        }

        // Nothing of the burst is left to play in this slot: don't key.
        if (SamplesPlayed(start, utc) >= txPcm.Length)
        {
            if (this._pttHeld) this.ForcePttOff();
            return false;
        }
        if (!_pttHeld)
        {
            if (!LateTxWindow(start, utc, slotMs)) return false;
            this.KeyPtt(utc);
        }
        // The key stays up for TxPttLead before audio flows, and audio never starts before the
        // slot boundary.
        if (utc < start || utc < this._pttOnAt + TxPttLead) return false;
        try { FeedTx(txPcm, start, utc, ref txAt); }
        catch { }
        return true;
    }

    private static double[] EarlyOffsets()
    {
        var o = EarlyOffsetsOverride;
        return o != null ? o()
            : DigiEngineHost.Lean() ? EarlyDecodeOffsetsLean : EarlyDecodeOffsetsSeconds;
    }

    private void BeginSlot(Ft8PeriodKind period, DateTimeOffset slotStart)
    {
        // A slot that LeadNextSlot already announced is not announced twice.
        if (_begunSlot == slotStart) return;
        try { SlotBeginning?.Invoke(period); }
        catch { }
        _begunSlot = slotStart;
    }

    private void LeadNextSlot(Ft8PeriodKind period, DateTimeOffset start, DateTimeOffset utc, int slotMs)
    {
        var nextStart = start.AddMilliseconds(slotMs);
        var next = Ft8SlotClock.Opposite(period);
        Func<Ft8PeriodKind, bool>? check;
        lock (_gate) check = this._shouldTx;
        if (check == null || !check(next)) return;

        // Announce the next slot shortly before its lead, then key PTT
        // once inside the lead window.
        var leadStart = nextStart - TxPttLead - TimeSpan.FromMilliseconds(100);
        if (utc >= leadStart
            && _begunSlot != nextStart)
            BeginSlot(next, nextStart);
        // Keying happens only after the announcement, so listeners learn the period before PTT
        // rises.
        if (_pttHeld || _begunSlot != nextStart) return;
        if (utc < nextStart - TxPttLead || utc >= nextStart) return;
        KeyPtt(this._clock.UtcNow);
    }

    private void DropPtt()
    {
        ForcePttOff();
    }

    private void ReleaseStrayPtt(Ft8PeriodKind period, DateTimeOffset start, DateTimeOffset utc, int slotMs)
    {
        bool held; Func<Ft8PeriodKind, bool>? shouldTx;
        lock (_gate) { held = this._pttHeld; shouldTx = this._shouldTx; }
        if (!held) return;
        var nextStart = start.AddMilliseconds(slotMs);
        var next = Ft8SlotClock.Opposite(period);
        var leadStart = nextStart - TxPttLead - TimeSpan.FromMilliseconds(100);
        // A hold is kept for a lead into the next slot or for a join window in this one; any other
        // held key is stray.
        if (utc >= leadStart && shouldTx != null && shouldTx(next)) return;
        if (LateTxWindow(start, utc, slotMs) && shouldTx != null && shouldTx(period)) return;
        ForcePttOff();
    }

    private bool PttReleasePending()
    {
        lock (_gate) return _pttMayBeOn && !_pttHeld;
    }

    private void KeyPtt(DateTimeOffset utc)
    {
        lock (_gate) { _pttMayBeOn = true; _pttOnAt = utc; }
        try
        {
            _ptt.Set(true);
            // _pttHeld is set only after Set(true) succeeds, while _pttMayBeOn is already set, so
            // a half-raised key is tracked.
            lock (_gate) _pttHeld = true;
        }
        catch
        {
            // Drop any half-up key before passing the fault on.
            ForcePttOff();
            throw;
        }
    }

    private void ForcePttOff()
    {
        // Cleared first, so even a failed release stops the loop from treating the key as held.
        lock (_gate) _pttHeld = false;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            try { _ptt.Set(false); lock (_gate) { _pttHeld = false; _pttMayBeOn = false; } return; }
            catch { lock (_gate) _pttMayBeOn = true; }
        }
        // Repeated failure leaves _pttMayBeOn set; the loop retries at the next slot boundary.
    }

    private static bool WaveFinished(short[] pcm, DateTimeOffset start, DateTimeOffset utc)
    {
        var elapsed = (utc - start).TotalSeconds;
        var waveSeconds = (double)pcm.Length / Ft8Frames.SampleRate;
        // With a 12.64 s wave (151680 samples), the burst ends once 12.68 s have passed since the
        // slot start.
        return elapsed >= waveSeconds + TxPttTail.TotalSeconds;
    }

    /// <summary>Samples the clock says have played since start, in whole chunks.</summary>
    private static int SamplesPlayed(DateTimeOffset start, DateTimeOffset utc)
    {
        var elapsed = (utc - start).TotalSeconds;
        if (elapsed <= 0) return 0;
        var raw = (int)Math.Floor(elapsed * Ft8Frames.SampleRate);
        if (raw < 0) raw = 0;
        // Rounded down to a 480-sample chunk: 1.03 s gives 12360, reported as 12000.
        return raw - raw % TxChunkSamples;
    }

    /// <summary>The eligibility predicate supplies cadence; this supplies start/join safety.</summary>
    private static bool LateTxWindow(DateTimeOffset start, DateTimeOffset utc, int slotMs)
    {
        var elapsed = (utc - start).TotalSeconds;
        // FT4's shorter slot allows 1.2 s to join, FT8 and others 2.0 s.
        var limit = slotMs <= 7500 ? 1.2 : 2.0;
        return elapsed >= 0 && elapsed < limit;
    }

    private void FeedTx(short[] pcm, DateTimeOffset start, DateTimeOffset utc, ref int at)
    {
        if (at >= pcm.Length) return;

        // Skip what the clock says has already played.
        var played = SamplesPlayed(start, utc);
        // Audio the clock has already passed is skipped rather than sent late, keeping the burst
        // aligned to the slot.
        if (at < played) at = played;
        if (at >= pcm.Length) return;
        // Keep TxLookaheadSamples of audio buffered ahead of real time.
        var goal = Math.Min(pcm.Length, played + TxLookaheadSamples);
        // Feed whole chunks, but always through the end of the data.
        if (goal < pcm.Length) goal -= goal % TxChunkSamples;

        while (at < goal)
        {
            int n = Math.Min(TxChunkSamples, goal - at);
            WriteTxSlice(pcm.AsSpan(at, n));
            at += n;
        }
    }

    /// <summary>One PCM slice out through the TX drive level.</summary>
    private void WriteTxSlice(ReadOnlySpan<short> pcm)
    {
        int level;
        lock (_gate) level = this._txLevel;
        // One reused buffer, grown only when needed; the armed burst stays unscaled.
        if (this._drive.Length < pcm.Length) this._drive = new short[pcm.Length];
        pcm.CopyTo(this._drive);
        var drive = this._drive.AsSpan(0, pcm.Length);
        Ft8AudioLevel.ApplyTxDrive(drive, level);
        this.NoteTx(drive);
        this._io.Write(drive);
    }

    private short[] _drive = [];
    private void RequestDeep(DateTimeOffset start, Ft8PeriodKind period, short[] slot, int filled, string modeName)
    {
        this.DeepDecodeRequested?.Invoke(new Ft8SlotCapture
        {
            SlotStart = start, Period = period, Pcm12k = (short[])slot.Clone(), Samples = filled, Deep = true,
            Mode = modeName,
        });
    }

    /// <summary>Once the next slot's first second has arrived, publish the
    /// pending pass with it as a tail.</summary>
    private void PublishPendingTail(short[] slot, int filled)
    {
        // Requires a full second of this slot, 12000 samples.
        if (_pendingPcm == null || filled < DecodeTailSamples) return;
        var extended = new short[_pendingSamples + DecodeTailSamples];
        Array.Copy(_pendingPcm, extended, _pendingSamples);
        Array.Copy(slot, 0, extended, _pendingSamples, DecodeTailSamples);
        var capture = new Ft8SlotCapture
        {
            SlotStart = _pendingStart, Period = _pendingPeriod, Pcm12k = extended,
            Samples = _pendingSamples + DecodeTailSamples, Deep = true,
            Mode = this._mode,
        };
        // Cleared before the event, so a handler that throws cannot cause a double publish.
        _pendingPcm = null;
        this.DeepDecodeRequested?.Invoke(capture);
    }

    private void NoteRx(ReadOnlySpan<short> pcm)
    {
        this.NoteVu(true, pcm);
        if (pcm.IsEmpty) return;
        // About 8 scope cells per read; reads under 8 samples give one cell per sample.
        int step = Math.Max(1, pcm.Length / 8);
        var hop = false;
        lock (_gate)
        {
            for (int off = 0; off < pcm.Length; off += step)
            {
                int end = Math.Min(pcm.Length, off + step);
                int peak = 0;
                for (int i = off; i < end; i++)
                {
                    int v = pcm[i]; int a = v < 0 ? -v : v;
                    if (a > peak) peak = a;
                    _rxRing[_ringAt] = pcm[i];
                    _ringAt = (_ringAt + 1) % _rxRing.Length;
                    if (_ringFill < _rxRing.Length) _ringFill++;
                }
                // Peak scaled to 0–100: 16384 gives 50.
                _rxScope[_scopeAt] = Math.Clamp((int)Math.Round(peak * (100.0 / 32768)), 0, 100);
                _scopeAt = (_scopeAt + 1) % _rxScope.Length;
            }
            var nowTick = Environment.TickCount64;
            // A hop needs 256 samples and at least 80 ms since the last one.
            if (_ringFill >= 256 && nowTick - _wfTick >= 80)
            {
                // The ring's wrapped order is not a valid FFT window:
                // linearize it first, at most every 80 ms.
                if (_ringFill < _rxRing.Length)
                    Array.Copy(_rxRing, _rxLinear, _ringFill);
                else
                {
                    var tail = _rxRing.Length - _ringAt;
                    Array.Copy(_rxRing, _ringAt, _rxLinear, 0, tail);
                    Array.Copy(_rxRing, 0, _rxLinear, tail, _ringAt);
                }
                Ft8Spectrum.Fill(_rxLinear.AsSpan(0, _ringFill), _rxSpec, _wfAgc);
                Array.Copy(_rxSpec, _rxTrail[_trailAt], _rxSpec.Length);
                _trailAt = (_trailAt + 1) % _rxTrail.Length;
                if (_trailFill < _rxTrail.Length) _trailFill++;
                // History ring for scroll-back, 1:1 with the hop trail.
                Array.Copy(_rxSpec, _rxHist[_histAt], _rxSpec.Length);
                _histAt = (_histAt + 1) % _rxHist.Length;
                if (_histFill < _rxHist.Length) _histFill++;
                _hopSeq++;
                _wfTick = nowTick;
                hop = true;
            }
        }
        // Raised outside the lock so handlers may read properties that take _gate.
        if (hop) this.LevelsChanged?.Invoke();
        var observe = this.ObserveRx;
        // The observer gets its own array, because the span points into the slot buffer.
        if (observe != null && !pcm.IsEmpty) observe(pcm.ToArray());
    }

    private void NoteTx(ReadOnlySpan<short> pcm) { this.NoteVu(false, pcm); }

    /// <summary>
    /// How many 12 kHz samples the wall clock says have elapsed, capped at a
    /// full slot and never allowed to run backwards.
    /// </summary>
    private static int SamplesThrough(DateTimeOffset start, DateTimeOffset utc, int already, int slotSamples)
    {
        var elapsed = (utc - start).TotalSeconds;
        // A clock at or before the start never shrinks the fill.
        if (elapsed <= 0) return already;
        var want = (int)Math.Min(slotSamples, Math.Floor(elapsed * Ft8Frames.SampleRate));
        return Math.Max(already, want);
    }

    /// <summary>
    /// Pull device audio into a 12 kHz destination. 48 kHz material goes
    /// 4:1 through Ft8Pcm.Decimate4, via the capture's own scratch.
    /// </summary>
    private int ReadDown(short[] scratch, Span<short> dest12k, CancellationToken ct)
    {
        if (dest12k.Length == 0) return 0;
        if (this._io.SampleRate == Ft8Frames.SampleRate)
            return this._io.Read(dest12k, ct);
        var want = Math.Min(scratch.Length, dest12k.Length * 4);
        var got = this._io.Read(scratch.AsSpan(0, want), ct);
        // Fewer than 4 device samples can't make one 12 kHz sample.
        if (got < 4) return 0;
        return Ft8Pcm.Decimate4(scratch.AsSpan(0, got), dest12k);
    }
}
