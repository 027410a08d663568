/*
 * Runs a digital-mode station around one audio engine. The engine's slot, decode and transmit
 * events drive an Ft8Sequencer, a decode pipeline and a DSP backend, and the host raises Changed
 * so a panel can repaint. Slot captures wait in a two-deep queue that at most one thread-pool
 * worker drains at a time, and each finished pass bumps a generation counter. After anything that
 * can change what goes out next, RefreshTxArm synthesizes the current message and re-arms the
 * engine. Mode, offsets, flags, the queue and the transmitted-line log live under the single lock
 * _gate, and DSP calls are made outside it.
 */
using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>Native digital-mode host: audio engine, sequencer and a two-deep decode queue.</summary>
public sealed class NativeFt8Host : IDisposable
{
    private readonly Ft8Sequencer _seq;
    private readonly Ft8AudioEngine _audio;
    private readonly NativeFt8Pipeline _pipe;
    private readonly IFt8Dsp _dsp;
    /// <summary>
    /// Guards _rxDf, _mode, the transmit and decode flags, the pending queue, the Q65 settings and
    /// _txLines.
    /// </summary>
    private readonly object _gate = new();
    private string _band = "";
    private int _rxDf = 1500;
    private string _mode = "FT8";
    /// <summary>
    /// Holds at most two captures: OnDeepDecode drops the oldest beyond that, and DrainDecodes
    /// takes them in arrival order.
    /// </summary>
    private readonly Queue<Ft8SlotCapture> _pendingSlots = new();
    private bool _transmitting;
    private bool _decoding;
    /// <summary>
    /// Set by ArmDeep and consumed by the next non-early capture that DrainDecodes takes.
    /// </summary>
    private bool _deepNext;
    /// <summary>
    /// 0 or 1, changed only through Interlocked: it is 1 while a DrainDecodes worker is scheduled
    /// or running, so a second worker is never queued.
    /// </summary>
    private int _decodeWorker;
    private int _decodeGen;

    private readonly IFt8QsoTrace? _trace;

    // our own transmitted lines as they went on air
    private readonly List<TxLine> _txLines = new();

    internal const int MaxTxLines = 200;

    public NativeFt8Host(
        Ft8SequencerOptions options,
        List<DecodeTick> bandActivity,
        IFt8AudioIo audio,
        IFt8Ptt? ptt = null,
        IFt8Dsp? dsp = null,
        IFt8QsoTrace? trace = null)
    {
        _trace = trace;
        _seq = new Ft8Sequencer(options) { Trace = trace };
        _dsp = dsp ?? Ft8DspFactory.Create(options.MyCall, options.MyGrid);
        _pipe = new NativeFt8Pipeline(_seq, _dsp, bandActivity);

        // A null switch becomes NullFt8Ptt; every PTT change passes through this wrapper, which is
        // how _transmitting follows the keying.
        TrackingPtt trackingPtt = new(ptt ?? new NullFt8Ptt(), on =>
        {
            bool rising;
            lock (_gate)
            {
                // Only an off-to-on edge counts, so repeated Set(true) calls record one line; the
                // flag is updated under the lock and the slower work runs after it is released.
                rising = on && !_transmitting;
                _transmitting = on;
            }

            if (rising)
            {
                // Failures while recording the line are swallowed so that keying the radio carries
                // on.
                try { NoteTxStarted(DateTimeOffset.UtcNow); }
                catch { }
            }

            Changed?.Invoke();
        });
        _audio = new Ft8AudioEngine(
            audio ?? throw new ArgumentNullException(nameof(audio), "the engine needs RADIO's audio"),
            ptt: trackingPtt);
        _audio.DeepDecodeRequested += OnDeepDecode;
        _audio.SlotBeginning += period =>
        {
            // The sequencer moves to the new slot first, so the re-arm that follows sees its state
            // for that slot.
            _seq.OnSlotStart(period);
            RefreshTxArm();
        };
        // every slot re-arms; even a bare CQ with nobody to work keeps cycling
        _audio.SlotComplete += _ => RefreshTxArm();
        // the sequencer decides whether this transmission finished a QSO
        _audio.TxCompleted += () =>
        {
            if (!_seq.NoteTxCompleted())
                return;
            ThreadPool.QueueUserWorkItem(_ =>
            {
                try { QsoReady?.Invoke(); }
                catch { /* a log write must never break the air chain */ }
            });
        };
        _audio.StatusChanged += s => StatusText = s;
        _audio.Faulted += ex =>
        {
            // a dead mic or line must not be silence nobody chases
            _trace?.Note("audio-fail", ex.GetType().Name + " " + ex.Message);
        };
        _pipe.DecodeReady += tick => DecodeReady?.Invoke(tick);
        // A changed transmit plan from the pipeline re-synthesizes the armed wave.
        _pipe.TxPlanChanged += _ => RefreshTxArm();
    }

    /// <summary>Raised for each decode the pipeline reports.</summary>
    public event Action<DecodeTick>? DecodeReady;

    /// <summary>Raised after each full (non-early) slot decode pass with all its decodes.</summary>
    public event Action<Ft8SlotCapture, IReadOnlyList<DecodeTick>>? SlotDecoded;

    /// <summary>Raised whenever state shown on the panel changes.</summary>
    public event Action? Changed;

    /// <summary>Raised off the audio thread when a completed transmission finishes a QSO.</summary>
    public event Action? QsoReady;

    public Ft8Sequencer Sequencer => _seq;

    /// <summary>Clears the band activity and the transmitted lines.</summary>
    public void ClearActivity()
    {
        _pipe.ClearActivity();
        lock (_gate)
        {
            _txLines.Clear();
        }
    }

    public bool Running => _audio.Running;
    public bool DspAvailable => _dsp.IsAvailable;
    /// <summary>
    /// An empty engine name from the DSP is reported as hcc_ft8.
    /// </summary>
    public string DspEngine => string.IsNullOrEmpty(_dsp.Engine) ? "hcc_ft8" : _dsp.Engine;

    public bool Transmitting
    {
        get { lock (_gate) return _transmitting; }
    }

    public bool Decoding
    {
        get { lock (_gate) return _decoding; }
    }

    public int RxDf
    {
        get { lock (_gate) return _rxDf; }
    }

    public string Mode
    {
        get { lock (_gate) return _mode; }
    }

    public bool DeepArmed
    {
        get { lock (_gate) return _deepNext; }
    }

    public int RxVu => _audio.RxVu;
    public int TxVu => _audio.TxVu;
    public int TxLevel => _audio.TxLevel;
    public string StatusText { get; private set; } = "";

    /// <summary>Audio hint, DSP engine and DSP status joined with " · ", empty parts left out.</summary>
    public string AudioHint
    {
        get
        {
            string hint = _audio.Hint;
            string engine = _dsp.Engine;
            string status = _dsp.Status;
            // For example, an empty hint with engine X and status Y gives "X · Y"; if all three
            // parts are empty the result is empty.
            string head = engine.Length == 0 ? hint : hint.Length == 0 ? engine : hint + " · " + engine;
            if (status.Length == 0)
                return head;
            return head.Length == 0 ? status : head + " · " + status;
        }
    }

    public void SetTxLevel(int level) => _audio.TxLevel = level;

    /// <summary>on-air lines at the transmit audio freq, newest kept to <see cref="MaxTxLines"/>.</summary>
    public TxLine[] TxLines
    {
        get { lock (_gate) return _txLines.ToArray(); }
    }

    // records the line going on air, stamped with the start of the slot it lands in
    internal void NoteTxStarted(DateTimeOffset now)
    {
        // A null message counts as empty, and nothing is recorded for an empty line.
        string msg = (_seq.CurrentMessage ?? "").Trim();
        if (msg.Length == 0)
            return;

        string mode;
        lock (_gate)
        {
            mode = _mode;
        }

        long slotMs = Ft8SlotClock.SlotMillis(mode);

        // a second of slack puts a key-up just before the boundary into the coming slot
        DateTimeOffset airStart = Ft8SlotClock.SlotStart(now.AddSeconds(1), slotMs);
        TxLine line = new(airStart, _seq.TxAudioHz, msg);
        lock (_gate)
        {
            // a second key-up in the same slot replaces the line instead of adding one
            if (_txLines.Count > 0 && _txLines[^1].Utc == airStart)
                _txLines[^1] = line;
            else
                _txLines.Add(line);

            // Beyond MaxTxLines the oldest lines are removed from the front: at 201 lines,
            // RemoveRange(0, 1) drops the first.
            if (_txLines.Count > MaxTxLines)
                _txLines.RemoveRange(0, _txLines.Count - MaxTxLines);
        }
    }

    /// <summary>Bumped when a decode pass finishes; window tops key off this.</summary>
    public int DecodeGen => Volatile.Read(ref _decodeGen);

    public void Start()
    {
        // Arming before Start means the engine starts with transmit already armed.
        RefreshTxArm();
        _audio.Start();
        // The audio hint wins; without one, the text shows whether the DSP backend is available.
        StatusText = !string.IsNullOrWhiteSpace(_audio.Hint)
            ? _audio.Hint
            : _dsp.IsAvailable ? "HCC FT8" : "HCC FT8 · DSP offline";
        Changed?.Invoke();
    }

    public void Configure(Ft8SequencerOptions options)
    {
        _seq.Configure(options);
        _dsp.Configure(options.MyCall, options.MyGrid);
        RefreshTxArm();
    }

    /// <summary>Applies the decode band limits; the thread count is not used.</summary>
    public void ApplyDecodeLimits(int threads, int lowHz, int highHz)
        => _dsp.SetLimits(lowHz, highHz);

    public void SetBand(string band)
    {
        // A null band is stored as empty; DrainDecodes re-sends this value to the pipeline before
        // each pass.
        _band = band ?? "";
        _pipe.SetBand(_band);
    }

    /// <summary>Dial frequency in Hz, passed on to the decode pipeline.</summary>
    public void SetDial(long hz) => _pipe.SetDial(hz);

    public string Work(DecodeTick tick)
    {
        // A non-empty reply is returned at once, skipping the re-arm and Changed below; only an
        // empty reply re-arms and notifies.
        string tx1 = _seq.Reply(tick);
        if (tx1.Length > 0)
            return tx1;

        RefreshTxArm();
        Changed?.Invoke();
        return "";
    }

    public string StartCq()
    {
        _seq.StartCq();
        RefreshTxArm();
        Changed?.Invoke();
        return "";
    }

    public string EnableTx()
    {
        string result = _seq.TryEnableTx(true);
        RefreshTxArm();
        Changed?.Invoke();
        return result;
    }

    public string Halt(string reason = "halt")
    {
        // The sequencer is stopped first, then any audio already going out is aborted; unlike most
        // setters here, no re-arm follows.
        _seq.HaltTx(reason);
        _audio.AbortTx();
        Changed?.Invoke();
        return "";
    }

    public void SetTxEven(bool even)
    {
        _seq.SetTxEven(even);
        RefreshTxArm();
        Changed?.Invoke();
    }

    public void SetTxHz(int hz)
    {
        _seq.SetTxHz(hz);
        RefreshTxArm();
        Changed?.Invoke();
    }

    public void SetRxHz(int hz)
    {
        string mode;
        lock (_gate)
        {
            mode = _mode;
        }

        // The mode is read under the lock but clamped outside it, so the offset follows that
        // mode's ClampRxDf limits; the clamped value is also pushed to the Q65 decoder.
        hz = DigiModes.Resolve(mode).Spec.ClampRxDf(hz);
        lock (_gate)
        {
            _rxDf = hz;
        }

        PushQ65Decode();
        Changed?.Invoke();
    }

    public int Q65FtolHz
    {
        get { lock (_gate) return _q65FtolHz; }
    }

    public int Q65DriftHz
    {
        get { lock (_gate) return _q65DriftHz; }
    }

    public bool Q65AverageOn
    {
        get { lock (_gate) return _q65AvgOn; }
    }

    private int _q65FtolHz;
    private int _q65DriftHz = -1;
    private bool _q65AvgOn;

    public void SetQ65Average(bool on)
    {
        lock (_gate)
        {
            _q65AvgOn = on;
        }

        _dsp.SetQ65Average(on);
        Changed?.Invoke();
    }

    public void ClearQ65Average()
    {
        _dsp.ClearQ65Average();
        Changed?.Invoke();
    }

    public void SetQ65Tolerance(int fTolHz, int maxDriftHz)
    {
        lock (_gate)
        {
            // For example, SetQ65Tolerance(1500, -5) stores 1000 and -1; -1 is also the starting
            // drift value.
            _q65FtolHz = Math.Clamp(fTolHz, 0, 1000);
            _q65DriftHz = Math.Clamp(maxDriftHz, -1, 100);
        }

        PushQ65Decode();
        Changed?.Invoke();
    }

    private void PushQ65Decode()
    {
        int rxDf;
        int ftol;
        int drift;
        lock (_gate)
        {
            rxDf = _rxDf;
            ftol = _q65FtolHz;
            drift = _q65DriftHz;
        }

        // Values are copied under the lock and sent after it is released, so the DSP is never
        // called while _gate is held.
        _dsp.SetQ65Decode(rxDf, ftol, drift);
    }

    public void SetRxMonitor(bool hear) => _audio.SetRxMonitor(hear);

    public int RxHopSeq => _audio.RxHopSeq;

    public int[][] CopyRxHistory(int maxRows) => _audio.CopyHistory(maxRows);

    public Action<ReadOnlyMemory<short>>? ObserveRx
    {
        get => _audio.ObserveRx;
        set => _audio.ObserveRx = value;
    }

    public void SetHoldTx(bool hold)
    {
        _seq.HoldTx = hold;
        Changed?.Invoke();
    }

    public void SetAnswerAll(bool on)
    {
        _seq.AnswerAll = on;
        Changed?.Invoke();
    }

    public void SetSkipTx1(bool skip)
    {
        _seq.SkipTx1 = skip;
        Changed?.Invoke();
    }

    public void SetCallPick(Ft8CallPick pick)
    {
        _seq.CallPick = pick;
        Changed?.Invoke();
    }

    public void ArmDeep()
    {
        lock (_gate)
        {
            _deepNext = true;
        }

        Changed?.Invoke();
    }

    public int[] RxScope => _audio.RxScope;
    public int[] RxSpec => _audio.RxSpec;
    public int[][] RxTrail => _audio.RxTrail;

    public void SetMode(string mode)
    {
        (IDigiMode digiMode, DigiModeSpec spec) = DigiModes.Resolve(mode);
        // The decoder is reconfigured before anything is stored, and the stored name comes from
        // the resolved spec rather than from the argument.
        digiMode.ApplyDecoder(_dsp, spec);
        string name = spec.Name;
        lock (_gate)
        {
            _mode = name;
            // The current receive offset is re-clamped to the new mode's range.
            _rxDf = spec.ClampRxDf(_rxDf);
        }

        _seq.SetMode(name);
        // Any mode other than FT8 forces the sequencer back to Ft8OpMode.Normal.
        if (name != "FT8")
            _seq.SetOpMode(Ft8OpMode.Normal);

        _audio.SetSlotProfile(name);
        RefreshTxArm();
        Changed?.Invoke();
    }

    public void SetOpMode(Ft8OpMode mode)
    {
        _seq.SetOpMode(mode);
        RefreshTxArm();
        Changed?.Invoke();
    }

    public void SetMyGrid(string grid)
    {
        _seq.SetMyGrid(grid);
        Changed?.Invoke();
    }

    public void SetDx(string call, string? grid = null)
    {
        _seq.SetDx(call, grid);
        _dsp.SetDxCall(call);
        RefreshTxArm();
        Changed?.Invoke();
    }

    /// <summary>Same as <see cref="SetTx6"/>.</summary>
    public void SetFreeText(string text)
        => SetTx6(text);

    /// <summary>Sets the free-text (Tx6) message.</summary>
    public void SetTx6(string text)
    {
        _seq.SetTx6(text);
        RefreshTxArm();
        Changed?.Invoke();
    }

    public RadioStatus ToRadioStatus(ulong dialHz, string catMode)
    {
        RadioStatus status = _seq.ToRadioStatus();
        status.DialFrequencyHz = dialHz;

        // Mode precedence is the sequencer's own value, then a non-blank CAT mode, then the host
        // mode; TxMode is always the host mode.
        if (!string.IsNullOrWhiteSpace(catMode) && string.IsNullOrWhiteSpace(status.Mode))
            status.Mode = catMode;

        string mode = Mode;
        if (string.IsNullOrWhiteSpace(status.Mode))
            status.Mode = mode;

        status.TxMode = mode;
        status.Transmitting = Transmitting;
        status.Decoding = Decoding;
        status.ClientId = "HCC FT8";
        status.ClientVersion = DigiEngineHost.Version;
        status.RxDf = RxDf;
        status.TrPeriod = DigiModes.Resolve(mode).Spec.TrPeriodSeconds;
        return status;
    }

    public void Dispose()
    {
        // Each step has its own try, so a failing halt still lets the audio engine be disposed.
        try { Halt("dispose"); }
        catch { /* shutdown only */ }

        try { _audio.Dispose(); }
        catch { /* shutdown only */ }
    }

    private void OnDeepDecode(Ft8SlotCapture cap)
    {
        lock (_gate)
        {
            // The queue head tells Ft8DecodePriority whether a capture is pending and whether it
            // is a full one; the last argument is true only for an early capture of a period the
            // sequencer would transmit in.
            Ft8SlotCapture? headBefore = _pendingSlots.Count > 0 ? _pendingSlots.Peek() : null;
            bool hadPending = headBefore != null;
            bool headDeep = headBefore is { Early: false };
            if (!Ft8DecodePriority.Accept(
                    hadPending,
                    headDeep,
                    headBefore?.SlotStart ?? default,
                    cap.Early,
                    cap.SlotStart,
                    cap.Early && _seq.WouldTransmit(cap.Period)))
            {
                // A rejected capture is only traced, never queued, so Decoding and the worker flag
                // stay as they were.
                _trace?.Note(
                    "decode-drop",
                    "early=" + cap.Early.ToString()
                    + " period=" + cap.Period.ToString()
                    + " start=" + cap.SlotStart.ToString("HH:mm:ss", CultureInfo.InvariantCulture));
                return;
            }

            _pendingSlots.Enqueue(cap);
            // Keeps the two newest: with two pending, a third arrival pushes out the oldest before
            // it is decoded.
            while (_pendingSlots.Count > 2)
            {
                _pendingSlots.Dequeue();
            }

            _decoding = true;
        }

        Changed?.Invoke();

        // Exchange returns the old flag: 1 means a worker is already scheduled and will pick this
        // capture up, so only the caller that flips 0 to 1 queues DrainDecodes.
        if (Interlocked.Exchange(ref _decodeWorker, 1) == 1)
        {
            return;
        }

        ThreadPool.QueueUserWorkItem(_ => DrainDecodes());
    }

    private void DrainDecodes()
    {
        try
        {
            while (true)
            {
                Ft8SlotCapture? cap;
                bool deep = false;
                lock (_gate)
                {
                    if (_pendingSlots.Count == 0)
                        return;

                    cap = _pendingSlots.Dequeue();
                    // The deep flag is spent only on a full capture; early captures leave it armed
                    // for the next one.
                    if (!cap.Early && _deepNext)
                    {
                        _deepNext = false;
                        deep = true;
                    }
                }

                try
                {
                    // an early capture of our own transmit slot holds only our signal; skip the DSP
                    if (Transmitting && _seq.WouldTransmit(cap.Period) && cap.Early)
                    {
                        _trace?.Note("decode-own-tx", "period=" + cap.Period.ToString());
                    }
                    else
                    {
                        // The band is re-sent before each pass, using the value current at decode
                        // time.
                        _pipe.SetBand(_band);
                        IReadOnlyList<DecodeTick> all = _pipe.OnDeepDecode(cap, deep ? -1 : null);

                        // only full passes are reported to listeners
                        if (!cap.Early)
                        {
                            // A listener's exception is traced on its own so it is not reported as
                            // a decode failure.
                            try { SlotDecoded?.Invoke(cap, all); }
                            catch (Exception recEx)
                            {
                                _trace?.Note("rec-fail", recEx.GetType().Name + " " + recEx.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed pass is traced and the loop continues with the next capture.
                    _trace?.Note("decode-fail", ex.GetType().Name + " " + ex.Message);
                }

                // Lateness is measured against the slot end for the mode current now; for example,
                // a 15000 ms slot starting 12:00:00 closes at 12:00:15, and a pass finishing at
                // 12:00:15.8 logs lateMs=800.
                DateTimeOffset slotClose = cap.SlotStart.AddMilliseconds(Ft8SlotClock.SlotMillis(Mode));
                double lateMs = (DateTimeOffset.UtcNow - slotClose).TotalMilliseconds;
                _trace?.Note(
                    "decode-pass",
                    "early=" + cap.Early.ToString()
                    + " period=" + cap.Period.ToString()
                    + " deep=" + (deep ? "1" : "0")
                    + " lateMs=" + lateMs.ToString("0", CultureInfo.InvariantCulture)
                    + " samples=" + cap.Samples.ToString());

                // bump BEFORE Changed so window tops repaint with this pass's decodes
                Interlocked.Increment(ref _decodeGen);
                // Transmit is re-armed after every pass, whether or not the DSP ran.
                RefreshTxArm();
                Changed?.Invoke();
            }
        }
        finally
        {
            // The flag is cleared before the queue is checked again. A capture that arrived after
            // the last empty check saw the flag still at 1 and queued no worker, so this check
            // claims the flag and reschedules. Decoding goes false only when the queue is really
            // empty.
            Interlocked.Exchange(ref _decodeWorker, 0);

            bool more = false;
            lock (_gate)
            {
                if (_pendingSlots.Count > 0)
                    more = Interlocked.Exchange(ref _decodeWorker, 1) == 0;
                else
                    _decoding = false;
            }

            if (more)
                ThreadPool.QueueUserWorkItem(_ => DrainDecodes());

            Changed?.Invoke();
        }
    }

    private void RefreshTxArm()
    {
        string message = _seq.CurrentMessage;
        // A wave is built only when transmit is enabled and a message exists; otherwise null is
        // armed.
        short[]? wave = _seq.TxEnabled && message.Length > 0
            ? Ft8Waveform.TrySynthesize(message, _seq.TxAudioHz, Mode)
            : null;

        // The engine gets the wave together with a predicate that defers to the sequencer for each
        // period.
        _audio.ArmTransmit(period => _seq.WouldTransmit(period), wave);
    }

    /// <param name="Utc">start of the slot this line went out in.</param>
    /// <param name="DfHz">transmit audio freq.</param>
    /// <param name="Message">the text that went on air.</param>
    public readonly record struct TxLine(DateTimeOffset Utc, int DfHz, string Message);
}

/// <summary>Forwards PTT to the inner switch and reports each change to a callback.</summary>
internal sealed class TrackingPtt : IFt8Ptt
{
    private readonly IFt8Ptt _inner;
    private readonly Action<bool> _on;

    public TrackingPtt(IFt8Ptt inner, Action<bool> on)
    {
        _inner = inner;
        _on = on;
    }

    public void Set(bool transmit)
    {
        // The inner switch is set before the callback, so the host's transmit flag changes only
        // after the switch has been told.
        _inner.Set(transmit);
        _on(transmit);
    }
}
