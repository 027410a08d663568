using System.Linq;

namespace HamCommandCenter.Core;

/// <summary>
/// GUI bridge. The caller still owns 15 s slot timing; this pipeline owns
/// decode mapping, activity table and auto-seq state.
/// </summary>
public sealed class NativeFt8Pipeline
{
    private readonly Ft8Sequencer _seq;
    private readonly IFt8Dsp _dsp;
    /// <summary>
    /// Second decoder whose hits are accepted alongside the main decoder's results.
    /// </summary>
    private readonly IFt8Dsp _preview;            // independent full-band decode
    private readonly List<DecodeTick>? _table;
    private long _dialHz;                        // scope to observed dial
    private readonly SuperFoxKeyRing _sfKeys = new();
    private readonly object _gate = new();
    private string _band = "";                  // observed band from the decode input

    public NativeFt8Pipeline(
        Ft8Sequencer sequencer,
        IFt8Dsp? dsp = null,
        List<DecodeTick>? bandActivity = null,
        IFt8Dsp? preview = null)
    {
        _seq = sequencer;
        _dsp = dsp ?? new UnavailableFt8Dsp();
        // The default preview decoder gets a 12 s budget.
        _preview = preview ?? new HccFt8Dsp(HccFt8Dsp.DefaultBudgetMs);
        _table = bandActivity;
    }

    /// <summary>Raised for each decode after table + sequencer handling.</summary>
    public event Action<DecodeTick>? DecodeReady;

    /// <summary>Raised with the sequencer plan after each decode.</summary>
    public event Action<Ft8TxPlan>? TxPlanChanged;

    public Ft8Sequencer Sequencer => _seq;
    public bool NativeDsp => _dsp.IsAvailable;

    /// <summary>Clear only the attached console table (new slot / tab refresh).</summary>
    public void ClearActivity()
    {
        lock (_gate) _table?.Clear();
    }

    /// <summary>Record observed band and drop native decode memory on a
    /// real band change.</summary>
    public void SetBand(string band)
    {
        band ??= "";
        bool changed;
        // The first band seen only records it; memory is dropped only when a non-empty band
        // changes, case-insensitive.
        lock (_gate) { changed = _band.Length > 0 && !string.Equals(_band, band, StringComparison.OrdinalIgnoreCase); _band = band; }
        if (changed) _dsp.ClearMemory();
    }

    /// <summary>Record observed dial and drop memory on retune (more than 5 Hz).</summary>
    public void SetDial(long hz)
    {
        if (hz <= 0) return;
        bool changed;
        // Retunes of 5 Hz or less keep memory; e.g. 14074000 to 14074003 is unchanged.
        lock (_gate) { changed = _dialHz > 0 && Math.Abs(_dialHz - hz) > 5; _dialHz = hz; }
        if (changed) _dsp.ClearMemory();
    }

    public IReadOnlyList<DecodeTick> OnDeepDecode(Ft8SlotCapture capture, int? budgetMs = null)
    {
        string band;
        lock (_gate) band = _band;

        int count = Math.Max(0, capture.Samples);
        // Negative sample counts become 0, giving an empty span that decodes to nothing.
        ReadOnlySpan<short> pcm = capture.Pcm12k.AsSpan(0, count);
        var merged = new List<DecodeTick>();

        // Independent full-band pass on full captures.
        if (_preview.IsAvailable && !ReferenceEquals(_preview, _dsp)
            && _preview.GetType() != _dsp.GetType()
            && !capture.Early)
        {
            var hits = _preview.DecodeSlot(pcm);
            merged.AddRange(AcceptHits(hits, capture.SlotStart, capture.Period, band));
        }

        // Resolve the exact mode once: both the protocol and its period length
        // come from the same DigiModeSpec.
        var (mode, modeSpec) = DigiModes.Resolve(capture.Mode);
        // Applies the mode to the decoder before the slot index and decode so they run with this
        // capture's settings.
        mode.ApplyDecoder(_dsp, modeSpec);
        // Slot index for the native decode memory.
        _dsp.BeginSlot(capture.SlotStart.ToUnixTimeMilliseconds()
            / Math.Max(1, modeSpec.SlotMillis));
        var pinned = _dsp.DecodeSlot(pcm, budgetMs ?? capture.BudgetMs);
        merged.AddRange(MergeSlot(pinned, capture.SlotStart, capture.Period, band));
        return merged;
    }

    private List<DecodeTick> MergeSlot(IReadOnlyList<Ft8NativeHit> hits,
        DateTimeOffset utc, Ft8PeriodKind period, string band)
    {
        var merged = new List<DecodeTick>(hits.Count);
        foreach (var hit in hits)
        {
            if (!Ft8Console.IsShownDecode(hit.Message)) continue;
            var tick = Ft8DecodeMapper.ToTick(hit, utc, band, Ft8SlotClock.SlotMillis(_seq.Mode), _seq.Mode);
            bool clearedNew;
            lock (_gate)
            {
                // Lines already in the table are updated and marked not new but skip the
                // sequencer, so it sees each line once.
                if (_table is not null && JtdxBandActivity.IndexOfLine(_table, tick) >= 0)
                { tick.IsNew = false; JtdxBandActivity.Apply(_table, tick); clearedNew = true; }
                else clearedNew = false;
            }
            if (clearedNew) { merged.Add(tick); continue; }
            // Not in the table yet, so the sequencer has never seen it:
            // run it through the full accept path.
            merged.AddRange(AcceptHits(new[] { hit }, utc, period, band));
        }
        return merged;
    }

    /// <summary>Merges contest hits: known lines update the table, new ones go
    /// through the accept path. Returns how many new hits were accepted.</summary>
    public int MergeContest(IReadOnlyList<Ft8NativeHit> hits, DateTimeOffset utc,
        Ft8PeriodKind period, string? band = null)
    {
        if (hits is null || hits.Count == 0) return 0;
        int n = 0;
        foreach (var hit in hits)
        {
            if (!Ft8Console.IsShownDecode(hit.Message)) continue;
            var tick = Ft8DecodeMapper.ToTick(hit, utc, band, Ft8SlotClock.SlotMillis(_seq.Mode), _seq.Mode);
            bool known;
            lock (_gate)
            {
                if (_table is not null && JtdxBandActivity.IndexOfLine(_table, tick) >= 0)
                { tick.IsNew = false; JtdxBandActivity.Apply(_table, tick); known = true; }
                else known = false;
            }
            if (known) continue;
            // Only hits not yet in the table are counted in the return value.
            AcceptHits(new[] { hit }, utc, period, band);
            n++;
        }
        return n;
    }

    /// <summary>Accept already-decoded hits (for testing or worker hand-off).</summary>
    public IReadOnlyList<DecodeTick> AcceptHits(IReadOnlyList<Ft8NativeHit> hits,
        DateTimeOffset utc, Ft8PeriodKind period, string? band = null)
    {
        var merged = new List<DecodeTick>(hits.Count);
        foreach (var hit in hits)
        {
            if (!Ft8Console.IsShownDecode(hit.Message))
                continue;
            var tick = Ft8DecodeMapper.ToTick(hit, utc, band, Ft8SlotClock.SlotMillis(_seq.Mode), _seq.Mode);
            // Table update is locked; the sequencer and events below run outside the lock.
            lock (_gate)
                if (_table is not null)
                    JtdxBandActivity.Apply(_table, tick);
            merged.Add(tick);

            // A verified super-fox counts its win BEFORE OnDecode.
            if (_seq.OpMode == Ft8OpMode.SuperHound)
            {
                if (hit.Payload is { Length: > 0 })
                {
                    // Verifies against the sequencer's DX partner when it looks like a call (3+
                    // chars), else the decoded caller.
                    var reqFox = _seq.DxCall.Length >= 3 ? _seq.DxCall : tick.DxCall;
                    // Re-run the verification against the key ring. A message-level
                    // prefix match alone would let a spoofed super-fox call count.
                    var sig = new SuperFoxSignature(reqFox, hit.Payload, default);
                    // Must run before OnDecode so the sequencer sees the verified fox in the same
                    // decode.
                    if (_sfKeys.Verify(sig).Trust == SuperFoxTrust.Verified)
                        _seq.NoteFoxHeard(SuperFoxTrust.Verified);
                }
            }

            var plan = _seq.OnDecode(tick, period);
            DecodeReady?.Invoke(tick);
            TxPlanChanged?.Invoke(plan);
        }
        return merged;
    }
}
