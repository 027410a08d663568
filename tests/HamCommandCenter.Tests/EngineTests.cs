using HamCommandCenter.Core;
using Xunit;

namespace HamCommandCenter.Tests;

/// <summary>The engine as the module joins it: pipeline → sequencer, and the slot engine on a test clock.</summary>
public class EngineTests
{
    static readonly DateTimeOffset Noon = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    static Ft8NativeHit Hit(string message, int snr = -7, float hz = 1000)
        => new() { Message = message, Snr = snr, FreqHz = hz, Dt = 0.1f };

    [Fact]
    public void DecodesThroughThePipelineWorkAWholeQsoToALogDraft()
    {
        var seq = new Ft8Sequencer(new Ft8SequencerOptions { MyCall = "K1ABC", MyGrid = "FN42", TxEven = true });
        var table = new List<DecodeTick>();
        var pipe = new NativeFt8Pipeline(seq, new UnavailableFt8Dsp(), table, new UnavailableFt8Dsp());
        var odd = Noon.AddSeconds(15);
        seq.StartCq();
        Assert.Equal("CQ DX K1ABC FN42", seq.CurrentMessage);

        pipe.AcceptHits([Hit("K1ABC W9XYZ EN37")], odd, Ft8PeriodKind.Odd);
        Assert.Equal("W9XYZ K1ABC -07", seq.OnSlotStart(Ft8PeriodKind.Even).Message);
        Assert.Equal(Ft8PeriodKind.Even, seq.TxPeriod);

        pipe.AcceptHits([Hit("K1ABC W9XYZ R-12")], odd.AddSeconds(30), Ft8PeriodKind.Odd);
        Assert.Equal("W9XYZ K1ABC RR73", seq.OnSlotStart(Ft8PeriodKind.Even).Message);
        Assert.False(seq.OnSlotStart(Ft8PeriodKind.Odd).TransmitThisSlot);

        pipe.AcceptHits([Hit("K1ABC W9XYZ 73")], odd.AddSeconds(60), Ft8PeriodKind.Odd);
        Assert.Equal("W9XYZ K1ABC 73", seq.OnSlotStart(Ft8PeriodKind.Even).Message);
        Assert.True(seq.NoteTxCompleted());

        var draft = Assert.Single(seq.TakeLoggables(radiated: true));
        Assert.Equal(("W9XYZ", "EN37", "-07", "-12"), (draft.DxCall, draft.DxGrid, draft.ReportSent, draft.ReportRcvd));
        Assert.Empty(seq.TakeLoggables(radiated: true));
        Assert.Equal(3, table.Count);
        Assert.Equal("W9XYZ", table[0].DxCall);
    }

    [Fact]
    public void KnownLineFromALaterPassUpdatesItsRowAndSkipsTheSequencer()
    {
        var seq = new Ft8Sequencer(new Ft8SequencerOptions { MyCall = "K1ABC", MyGrid = "FN42" });
        var table = new List<DecodeTick>();
        var pipe = new NativeFt8Pipeline(seq, new FixedDsp(Hit("K1ABC W9XYZ EN37", -3)), table, new UnavailableFt8Dsp());
        var decoded = new List<DecodeTick>();
        pipe.DecodeReady += decoded.Add;
        pipe.AcceptHits([Hit("K1ABC W9XYZ EN37", -9)], Noon, Ft8PeriodKind.Even);
        table[0].Id = "7";

        var again = pipe.OnDeepDecode(new Ft8SlotCapture { SlotStart = Noon, Pcm12k = new short[10], Samples = 10 });

        var row = Assert.Single(table);
        Assert.Equal(("7", -3, false), (row.Id, row.Snr, row.IsNew));
        Assert.Single(again);
        Assert.Single(decoded);
    }

    sealed class FixedDsp(params Ft8NativeHit[] hits) : IFt8Dsp
    {
        public bool IsAvailable => true;
        public IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k) => hits;
    }

    sealed class TestClock(DateTimeOffset start) : IFt8Clock
    {
        long _ticks = start.UtcTicks;
        public DateTimeOffset UtcNow => new(Interlocked.Read(ref _ticks), TimeSpan.Zero);
        public Task Delay(TimeSpan delay, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            Interlocked.Add(ref _ticks, delay.Ticks);
            return Task.CompletedTask;
        }
    }

    /// <summary>12 kHz audio that is always ready; keeps what is written.</summary>
    sealed class TestAudio : IFt8AudioIo
    {
        public int Written;
        public int SampleRate => 12000;
        public string Hint => "test";
        public bool TryStart(out string error) { error = ""; return true; }
        public void Stop() { }
        public int Read(Span<short> dest, CancellationToken ct) { dest.Fill(100); return dest.Length; }
        public void Write(ReadOnlySpan<short> pcm12k) => Interlocked.Add(ref Written, pcm12k.Length);
        public void CancelTx() { }
    }

    sealed class TestPtt(TestClock clock) : IFt8Ptt
    {
        public readonly List<(bool On, DateTimeOffset At)> Changes = new();
        public void Set(bool transmit) { lock (Changes) Changes.Add((transmit, clock.UtcNow)); }
    }

    [Fact]
    public void SlotEngineKeysTheArmedBurstInItsPeriodAndHandsOnTheFullSlot()
    {
        var clock = new TestClock(Noon.AddSeconds(-1));
        var audio = new TestAudio();
        var ptt = new TestPtt(clock);
        using var engine = new Ft8AudioEngine(audio, clock, ptt);
        var full = new TaskCompletionSource<Ft8SlotCapture>();
        var done = new TaskCompletionSource();
        engine.DeepDecodeRequested += c => { if (!c.Early && c.SlotStart == Noon) full.TrySetResult(c); };
        engine.TxCompleted += () => done.TrySetResult();
        engine.ArmTransmit(p => p == Ft8PeriodKind.Even, new short[Ft8Frames.WaveformSamples]);

        engine.Start();
        Assert.True(full.Task.Wait(TimeSpan.FromSeconds(20)) && done.Task.IsCompleted);
        engine.Stop();

        var capture = full.Task.Result;
        Assert.Equal((Ft8PeriodKind.Even, 192000), (capture.Period, capture.Samples));
        Assert.Equal(Ft8Frames.WaveformSamples, audio.Written);
        lock (ptt.Changes)
        {
            var on = ptt.Changes.First(c => c.On);
            Assert.InRange(on.At, Noon - Ft8AudioEngine.TxPttLead - TimeSpan.FromMilliseconds(150), Noon);
            Assert.Contains(ptt.Changes, c => !c.On && c.At > Noon.AddSeconds(12.6) && c.At < Noon.AddSeconds(13));
        }
    }
}
