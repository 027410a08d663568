using System;
using System.Collections.Generic;

namespace HamCommandCenter.Core;

/// <summary>
/// Native FT8 DSP. LDPC decoding stays in the DLL; FT4 uses a 2 s budget
/// so it does not stall the 15 s cycle.
/// The wrapper only moves PCM12k in and translates hits out.
/// </summary>
public interface IFt8Dsp
{
    /// <summary>
    /// Default members return empty or forward to the simpler overload, so an implementation only
    /// has to supply IsAvailable and the one-argument DecodeSlot.
    /// </summary>
    bool IsAvailable { get; }
    string Engine => "";
    string Status => "";
    IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k);
    IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k, int budgetMs)
        => DecodeSlot(pcm12k);

    /// <summary>Bounded decode deadline (ms; negative = unbounded).</summary>
    IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k, int budgetMs,
        FtxProtocol protocol, float fMin, float fMax)
        => DecodeSlot(pcm12k, budgetMs);

    /// <summary>Tell the engine who we are, for AP/hint decoding.</summary>
    void Configure(string myCall, string myGrid) { }

    /// <summary>Audio decode window in Hz.</summary>
    void SetLimits(int lowHz, int highHz) { }

    void SetProtocol(FtxProtocol protocol) { }

    /// <summary>Arm or clear Q65 EME decode. <c>null</c> = FT8/FT4.</summary>
    void SetQ65(Q65Mode? mode) { }

    /// <summary>Q65 receive frequency, tolerance and maximum drift.</summary>
    void SetQ65Decode(int rxHz, int fTolHz, int maxDriftHz) { }

    /// <summary>Enable repeated-slot averaging for Q65.</summary>
    void SetQ65Average(bool on) { }
    void ClearQ65Average() { }

    void SetDxCall(string call) { }

    void BeginSlot(long slot) { }
    void ClearMemory() { }
}

/// <summary>
/// Null-object decoder used when no native engine is given: it reports unavailable and always
/// returns an empty hit list.
/// </summary>
public sealed class UnavailableFt8Dsp : IFt8Dsp
{
    public bool IsAvailable => false;
    public IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k)
        => Array.Empty<Ft8NativeHit>();
}

/// <summary>
/// Synchronous hcc_ft8 wrapper.
/// </summary>
public sealed partial class HccFt8Dsp : IFt8Dsp
{
    /// <summary>
    /// Size of the hit buffer handed to the native decoder; hits beyond this many are dropped for
    /// the slot.
    /// </summary>
    public const int DefaultHitCap = 400;
    public const int DefaultLdpcIters = 25;
    public const int DefaultBudgetMs = 12000;          // per-slot decode cap
    /// <summary>Unbounded decode budget; resolves to native budget 0 = no limit.</summary>
    public const int UnboundedBudgetMs = -1;
    /// <summary>FT4 must not block the FT8 clock for 12 s.</summary>
    public const int Ft4DefaultBudgetMs = 2000;
    private readonly int _budgetMs;               // active per-slot decode cap
    private string _myCall = "";                  // so the engine can hint our calls
    private string _dxCall = "";                  // DX partner passed to the Q65 decoder
    private readonly Ft8DecodeMemory _memory = new();
    // Current T/R period; -1 = none.
    private long _slot = -1;
    /// <summary>
    /// Static, so every instance shares one lock around the native library and its state.
    /// </summary>
    private static readonly object _nativeGate = new();
    public int MemoryDepth { get => _memory.Depth; set { lock (_nativeGate) _memory.Depth = value; } }
    public bool MemoryDecoys { get; set; }
    /// <summary>Hits in the last decode that came from memory hints.</summary>
    public int LastFromMemory { get; private set; }
    public FtxProtocol Protocol { get; private set; } = FtxProtocol.Ft8;  // FT8 or FT4
    public float FMin { get; private set; } = Ft8DecodeLimits.DefaultLowHz;                        // decode audio window
    public float FMax { get; private set; } = 3100f;
    // Q65 EME decode.
    private Q65Mode? _q65;
    private bool _q65AvgOn;          // repeated-slot accumulator
    private IntPtr _q65Avg;
    private int _q65RxHz;
    private int _q65FtolHz;
    private int _q65DriftHz = -1;

    /// <param name="budgetMs">0 or <see cref="UnboundedBudgetMs"/> = no FT8 wall ceiling.</param>
    public HccFt8Dsp(int budgetMs = DefaultBudgetMs) => _budgetMs = Math.Max(0, budgetMs);

    /// <inheritdoc />
    public void BeginSlot(long slot)
    {
        // Decode memory is keyed by this slot index; -1 disables storing and hint lookup.
        lock (_nativeGate) _slot = slot;
    }

    /// <inheritdoc />
    public void ClearMemory()
    {
        lock (_nativeGate)
        {
            _memory.Clear();
            // Resetting the slot to -1 means no hints are used or stored until BeginSlot is called
            // again.
            _slot = -1;
        }
    }

    /// <inheritdoc />
    public void Configure(string myCall, string myGrid) => _myCall = (myCall ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Probed on every access, so availability follows the DLL rather than being fixed at
    /// construction.
    /// </summary>
    public bool IsAvailable => Ft8LibNative.Probe();
    public string Engine => !IsAvailable ? "" : HccQ65Native.Available ? "hcc_ft8+hcc_q65" : "hcc_ft8";

    /// <summary>The installed DLL lacks the FT4 exports. FT8 is unaffected.</summary>
    public bool Ft4Unsupported { get; private set; }

    public string Status => Ft4Unsupported
        ? DigiText.T("ft8.ft4NeedsDll")
        : "";

    /// <inheritdoc />
    public void SetProtocol(FtxProtocol protocol) => Protocol = protocol;

    /// <inheritdoc />
    public void SetQ65(Q65Mode? mode)
    {
        // Averaging memory belongs to the mode.
        if (_q65 != mode) ClearQ65Average();
        // Any non-null mode sends Decode down the Q65 path instead of FT8/FT4.
        _q65 = mode;
    }

    /// <inheritdoc />
    public void SetQ65Average(bool on)
    {
        // Serialise with decode so the native handle cannot be
        // freed while a native call is still using it.
        lock (_nativeGate)
        {
            _q65AvgOn = on;
            if (!on && _q65Avg != IntPtr.Zero)
            {
                // Missing DLL or export is ignored, but the handle is still zeroed so it is never
                // freed twice.
                try { HccQ65Native.AvgFree(_q65Avg); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
                _q65Avg = IntPtr.Zero;
            }
        }
    }

    /// <summary>Reset the averaging accumulator.</summary>
    public void ClearQ65Average()
    {
        lock (_nativeGate)
        {
            // Nothing to clear until the first averaged decode has created the accumulator.
            if (_q65Avg == IntPtr.Zero) return;
            try { HccQ65Native.AvgClear(_q65Avg); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
        }
    }

    /// <inheritdoc />
    public void SetQ65Decode(int rxHz, int fTolHz, int maxDriftHz)
    {
        _q65RxHz = Math.Max(0, rxHz);
        _q65FtolHz = Math.Max(0, fTolHz);
        // Drift is passed through unclamped; the field starts at -1.
        _q65DriftHz = maxDriftHz;
    }

    /// <inheritdoc />
    public void SetDxCall(string call) => _dxCall = (call ?? "").Trim().ToUpperInvariant();

    /// <inheritdoc />
    public void SetLimits(int lowHz, int highHz)
    {
        FMin = Math.Max(0, lowHz);
        // An inverted or empty window falls back to 3100 Hz, e.g. SetLimits(2000, 1500) gives
        // 2000..3100.
        FMax = highHz > FMin ? highHz : 3100;
    }

    /// <summary>Explicit positive = forced; negative = unbounded; zero = protocol default.</summary>
    public static int ResolveBudgetMs(int budgetMs, FtxProtocol protocol, int defaultFt8Ms)
    {
        // Native budget 0 means no limit, so -1 maps to 0 here.
        if (budgetMs < 0) return 0;          // caller asked for unlimited work
        if (budgetMs > 0) return budgetMs;   // any explicit ceiling
        // Zero picks the protocol default: FT4 always gets 2000 ms, FT8 gets the constructor
        // budget (e.g. 12000).
        return protocol != FtxProtocol.Ft4
            ? Math.Max(0, defaultFt8Ms)
            : Ft4DefaultBudgetMs;
    }

    public IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k)
        => DecodeSlot(pcm12k, 0, Protocol, FMin, FMax);

    /// <inheritdoc />
    public IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k, int budgetMs)
        => DecodeSlot(pcm12k, budgetMs, Protocol, FMin, FMax);

    /// <inheritdoc />
    public IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k, int budgetMs,
        FtxProtocol protocol, float fMin, float fMax)
    {
        // Empty audio is rejected before pinning, since GetPinnableReference on an empty span
        // gives no usable address.
        if (pcm12k.Length == 0 || !IsAvailable)
            return Array.Empty<Ft8NativeHit>();

        // The native decoder is shared by every instance, so calls are serialised.
        lock (_nativeGate)
        {
            try
            {
                // Q65 resolves its own default by period, so it gets the budget as asked.
                int effective = _q65.HasValue ? budgetMs : ResolveBudgetMs(budgetMs, protocol, _budgetMs);
                return Decode(pcm12k, effective, protocol, fMin, fMax);
            }
            catch (DllNotFoundException) { return Array.Empty<Ft8NativeHit>(); }
            catch (EntryPointNotFoundException)
            {
                // A missing export during FT4 marks FT4 unsupported so Status can show the DLL
                // notice; FT8 keeps working.
                if (protocol == FtxProtocol.Ft4) Ft4Unsupported = true;
                return Array.Empty<Ft8NativeHit>();
            }
        }
    }

    private unsafe IReadOnlyList<Ft8NativeHit> Decode(ReadOnlySpan<short> pcm12k,
        int budgetMs, FtxProtocol protocol, float fMin, float fMax)
    {
        // Q65 EME takes the structurally different path.
        if (_q65.HasValue) return DecodeQ65(pcm12k, budgetMs, _q65.Value, fMin, fMax);

        var hits = new HccFt8Hit[DefaultHitCap];

        fixed (short* pcm = &pcm12k.GetPinnableReference())
        fixed (HccFt8Hit* outHits = hits)
        {
            int n;
            bool acceptHints = false;
            if (protocol == FtxProtocol.Ft4)
            {
                // FT4 goes straight to DecodeFtx; a DLL without it cannot decode FT4.
                try
                {
                    n = HccFt8Native.DecodeFtx(pcm, pcm12k.Length, Ft8Frames.SampleRate,
                        (int)protocol, fMin, fMax, outHits, hits.Length,
                        DefaultLdpcIters, budgetMs);
                    // Cleared again on success so a newer DLL loaded later removes the notice.
                    Ft4Unsupported = false;
                }
                catch (EntryPointNotFoundException)
                {
                    Ft4Unsupported = true;
                    return Array.Empty<Ft8NativeHit>();
                }
            }
            else
            {
                // Memory hints first, then older DLL exports.
                try
                {
                    // Hints are only requested when a slot was started, otherwise an empty array
                    // is passed.
                    var live = _slot >= 0 ? _memory.HintsFor(_slot) : Array.Empty<HccFt8Hint>();
                    fixed (HccFt8Hint* liveP = live)
                        n = HccFt8Native.DecodeFtxMem(pcm, pcm12k.Length, Ft8Frames.SampleRate,
                            (int)protocol, fMin, fMax, outHits, hits.Length,
                            DefaultLdpcIters, budgetMs, _myCall, liveP, live.Length,
                            MemoryDecoys ? 1 : 0);
                    // Only the memory-capable export gets its results stored back as hints for
                    // later slots.
                    acceptHints = true;
                }
                catch (EntryPointNotFoundException)
                {
                    try
                    {
                        // Fallback chain tries ever older exports; each step drops a feature
                        // (memory, then AP hints, then protocol selection, then budget).
                        n = HccFt8Native.DecodeFtxAp(pcm, pcm12k.Length, Ft8Frames.SampleRate,
                            (int)protocol, fMin, fMax, outHits, hits.Length,
                            DefaultLdpcIters, budgetMs, _myCall);
                    }
                    catch (EntryPointNotFoundException)
                    {
                        try
                        {
                            n = HccFt8Native.DecodeFtx(pcm, pcm12k.Length, Ft8Frames.SampleRate,
                                (int)protocol, fMin, fMax, outHits, hits.Length,
                                DefaultLdpcIters, budgetMs);
                        }
                        catch (EntryPointNotFoundException)
                        {
                            // Very old DLL.
                            try { n = HccFt8Native.DecodePcmBudget(pcm, pcm12k.Length, Ft8Frames.SampleRate,
                                outHits, hits.Length, DefaultLdpcIters, budgetMs); }
                            catch (EntryPointNotFoundException)
                            { n = HccFt8Native.DecodePcm(pcm, pcm12k.Length, Ft8Frames.SampleRate,
                                outHits, hits.Length, DefaultLdpcIters); }
                        }
                    }
                }
            }

            // Reset before counting so a failed or empty decode reports zero from memory.
            LastFromMemory = 0;
            var result = new List<Ft8NativeHit>(Math.Max(0, n));
            // Both bounds are checked so a native count larger than the buffer cannot read past
            // it.
            for (int i = 0; i < n && i < hits.Length; i++)
            {
                result.Add(Ft8DecodeMapper.FromNative(hits[i]));
                // LdpcErrors value 2 is the marker counted as a memory-hinted hit.
                if (hits[i].LdpcErrors == 2) LastFromMemory++;
            }
            if (acceptHints && _slot >= 0) _memory.Store(_slot, result);
            return result;
        }
    }

    /// <summary>The Q65 path. The caller holds <see cref="_nativeGate"/>
    /// around this call. Hits are mapped into the same <see cref="Ft8NativeHit"/>.</summary>
    private unsafe IReadOnlyList<Ft8NativeHit> DecodeQ65(ReadOnlySpan<short> pcm12k,
        int budgetMs, Q65Mode mode, float fMin, float fMax)
    {
        // Without the Q65 DLL expose nothing.
        if (!HccQ65Native.Available) return Array.Empty<Ft8NativeHit>();

        // Q65 uses a buffer of at most 32 hits.
        var hits = new HccQ65Hit[Math.Min(DefaultHitCap, 32)];
        // Same budget rule as FT8, but zero resolves by period: 8000 ms up to 60 s periods,
        // otherwise 20000 ms.
        int bud = budgetMs < 0 ? 0 : budgetMs > 0 ? budgetMs
            : mode.PeriodSeconds <= 60 ? 8000 : 20000;
        // Tolerance is only applied with a known receive frequency; otherwise both are sent as 0.
        int ftol = _q65FtolHz > 0 && _q65RxHz > 0 ? _q65FtolHz : 0;

        fixed (short* pcm = &pcm12k.GetPinnableReference())
        fixed (HccQ65Hit* outp = hits)
        {
            int n;
            try
            {
                // Create the averaging accumulator on first use.
                if (_q65AvgOn && _q65Avg == IntPtr.Zero)
                {
                    // If creation fails the handle stays zero and the non-averaging decode is used
                    // below.
                    try { _q65Avg = HccQ65Native.AvgNew(); } catch (EntryPointNotFoundException) { } catch (DllNotFoundException) { }
                }
                try
                {
                    if (_q65AvgOn && _q65Avg != IntPtr.Zero)
                        n = HccQ65Native.DecodePcmAvg(pcm, pcm12k.Length, Ft8Frames.SampleRate,
                            mode.PeriodSeconds, mode.Letter, fMin, fMax,
                            ftol > 0 ? _q65RxHz : 0, ftol, _q65DriftHz, _q65Avg,
                            _myCall, _dxCall, outp, hits.Length, bud);
                    else
                        n = HccQ65Native.DecodePcmDrift(pcm, pcm12k.Length, Ft8Frames.SampleRate,
                            mode.PeriodSeconds, mode.Letter, fMin, fMax,
                            ftol > 0 ? _q65RxHz : 0, ftol, _q65DriftHz,
                            _myCall, _dxCall, outp, hits.Length, bud);
                }
                catch (EntryPointNotFoundException)
                {
                    // Oldest Q65 export: no drift and no averaging.
                    n = HccQ65Native.DecodePcm(pcm, pcm12k.Length, Ft8Frames.SampleRate,
                        mode.PeriodSeconds, mode.Letter, fMin, fMax,
                        ftol > 0 ? _q65RxHz : 0, ftol,
                        _myCall, _dxCall, outp, hits.Length, bud);
                }
            }
            catch (DllNotFoundException) { return Array.Empty<Ft8NativeHit>(); }
            catch (EntryPointNotFoundException) { return Array.Empty<Ft8NativeHit>(); }
            // A negative native count is treated as no hits.
            if (n <= 0) return Array.Empty<Ft8NativeHit>();

            var result = new List<Ft8NativeHit>(n);
            for (int i = 0; i < n && i < hits.Length; i++)
                result.Add(FromQ65(hits[i]));
            return result;
        }
    }
}
