/*
 * Tests the FT8 engine pieces in the way the module joins them. Decoder hits go through
 * NativeFt8Pipeline into a decode table and the Ft8Sequencer. Each test then calls OnSlotStart for
 * a period to read what the sequencer would transmit then. Small test doubles stand in for the
 * DSP, clock, audio and PTT. With them the slot engine runs on virtual time, and each test checks
 * sequencer rules (retries, watchdog, answer-all, call pick, fox and hound) on its own. The last
 * test runs Q65 in real time through NativeFt8Host over a WAV audio bus and a real decoder.
 */
using HamCommandCenter.Core;
using Xunit;

namespace HamCommandCenter.Tests;

/// <summary>The engine as the module joins it: pipeline → sequencer, and the slot engine on a test clock.</summary>
public class EngineTests
{
    /// <summary>
    /// A whole minute, so the tests treat it as an even period start; Noon plus 15 s is passed as
    /// odd.
    /// </summary>
    static readonly DateTimeOffset Noon = new(2026, 12, 13, 12, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// The default SNR of -7 dB is what later appears as the "-07" report sent to the caller.
    /// </summary>
    static Ft8NativeHit Hit(string message, int snr = -7, float hz = 1000)
        => new() { Message = message, Snr = snr, FreqHz = hz, Dt = 0.1f };

    [Fact]
    public void DecodesThroughThePipelineWorkAWholeQsoToALogDraft()
    {
        // TxEven puts our CQ in even periods; every hit in this test is fed as odd, so the replies
        // go out in even periods.
        var seq = new Ft8Sequencer(new Ft8SequencerOptions { MyCall = "K1ABC", MyGrid = "FN42", TxEven = true });
        var table = new List<DecodeTick>();
        // Hits enter only through AcceptHits here; each accepted hit becomes one row in the table.
        var pipe = new NativeFt8Pipeline(seq, new UnavailableFt8Dsp(), table, new UnavailableFt8Dsp());
        var odd = Noon.AddSeconds(15);
        seq.StartCq();
        Assert.Equal("CQ DX K1ABC FN42", seq.CurrentMessage);

        pipe.AcceptHits([Hit("K1ABC W9XYZ EN37")], odd, Ft8PeriodKind.Odd);
        // The caller's grid message gets a report built from the hit's SNR, -7 formatted as "-07".
        Assert.Equal("W9XYZ K1ABC -07", seq.OnSlotStart(Ft8PeriodKind.Even).Message);
        Assert.Equal(Ft8PeriodKind.Even, seq.TxPeriod);

        // The "R-12" reply moves the sequencer to RR73 and keeps -12 as the report received.
        pipe.AcceptHits([Hit("K1ABC W9XYZ R-12")], odd.AddSeconds(30), Ft8PeriodKind.Odd);
        Assert.Equal("W9XYZ K1ABC RR73", seq.OnSlotStart(Ft8PeriodKind.Even).Message);
        // The odd period is not our transmit period, so nothing is sent there.
        Assert.False(seq.OnSlotStart(Ft8PeriodKind.Odd).TransmitThisSlot);

        pipe.AcceptHits([Hit("K1ABC W9XYZ 73")], odd.AddSeconds(60), Ft8PeriodKind.Odd);
        Assert.Equal("W9XYZ K1ABC 73", seq.OnSlotStart(Ft8PeriodKind.Even).Message);
        // NoteTxCompleted returns true once our final 73 has gone out, which makes the QSO
        // loggable.
        Assert.True(seq.NoteTxCompleted());

        var draft = Assert.Single(seq.TakeLoggables(radiated: true));
        Assert.Equal(("W9XYZ", "EN37", "-07", "-12"), (draft.DxCall, draft.DxGrid, draft.ReportSent, draft.ReportRcvd));
        // Drafts are handed out once; a second take finds nothing.
        Assert.Empty(seq.TakeLoggables(radiated: true));
        // One row for each of the three accepted hits, in arrival order.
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
        // The row is marked so the later assert can tell that the same row was updated, not
        // replaced.
        table[0].Id = "7";

        // FixedDsp ignores the audio, so ten samples are enough to trigger a deep pass.
        var again = pipe.OnDeepDecode(new Ft8SlotCapture { SlotStart = Noon, Pcm12k = new short[10], Samples = 10 });

        var row = Assert.Single(table);
        // The deeper pass raises the SNR from -9 to -3 in the existing row and leaves it not new.
        Assert.Equal(("7", -3, false), (row.Id, row.Snr, row.IsNew));
        Assert.Single(again);
        // The known line does not raise DecodeReady again; only the first pass did.
        Assert.Single(decoded);
    }

    /// <summary>
    /// Returns the same hits for any audio it is given.
    /// </summary>
    sealed class FixedDsp(params Ft8NativeHit[] hits) : IFt8Dsp
    {
        public bool IsAvailable => true;
        public IReadOnlyList<Ft8NativeHit> DecodeSlot(ReadOnlySpan<short> pcm12k) => hits;
    }

    /// <summary>
    /// Delay moves virtual time forward at once instead of waiting, so the engine runs through
    /// slots as fast as its loop spins. Interlocked lets the engine thread and the test read the
    /// time together. A cancelled token throws before any time is added.
    /// </summary>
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
        /// <summary>
        /// Each key change is stamped with the test clock's time for the timing asserts; the lock
        /// is needed because the engine thread adds entries while the test reads them.
        /// </summary>
        public readonly List<(bool On, DateTimeOffset At)> Changes = new();
        public void Set(bool transmit) { lock (Changes) Changes.Add((transmit, clock.UtcNow)); }
    }

    [Fact]
    public async Task SlotEngineKeysTheArmedBurstInItsPeriodAndHandsOnTheFullSlot()
    {
        // Starting 1 s before Noon makes Noon the first slot boundary the engine reaches, and that
        // even slot is where the armed burst goes.
        var clock = new TestClock(Noon.AddSeconds(-1));
        var audio = new TestAudio();
        var ptt = new TestPtt(clock);
        using var engine = new Ft8AudioEngine(audio, clock, ptt);
        var full = new TaskCompletionSource<Ft8SlotCapture>();
        var done = new TaskCompletionSource();
        // Early, partial captures also raise the event; only the full capture of the Noon slot
        // completes the wait.
        engine.DeepDecodeRequested += c => { if (!c.Early && c.SlotStart == Noon) full.TrySetResult(c); };
        engine.TxCompleted += () => done.TrySetResult();
        // The predicate lets the burst go out in even periods only.
        engine.ArmTransmit(p => p == Ft8PeriodKind.Even, new short[Ft8Frames.WaveformSamples]);

        engine.Start();
        var capture = await full.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.True(done.Task.IsCompleted);
        engine.Stop();

        // 192000 samples at 12 kHz is 16 s of audio handed on for the full slot.
        Assert.Equal((Ft8PeriodKind.Even, 192000), (capture.Period, capture.Samples));
        Assert.Equal(Ft8Frames.WaveformSamples, audio.Written);
        lock (ptt.Changes)
        {
            var on = ptt.Changes.First(c => c.On);
            // PTT must come on no later than Noon, and no earlier than TxPttLead plus 150 ms of
            // slack before it.
            Assert.InRange(on.At, Noon - Ft8AudioEngine.TxPttLead - TimeSpan.FromMilliseconds(150), Noon);
            // PTT must drop between 12.6 and 13 s after the slot start, just after the burst has
            // been written.
            Assert.Contains(ptt.Changes, c => !c.On && c.At > Noon.AddSeconds(12.6) && c.At < Noon.AddSeconds(13));
        }
    }

    /// <summary>
    /// Options start with our call and grid; the action may then change any of them.
    /// </summary>
    static Ft8Sequencer Seq(Action<Ft8SequencerOptions> set = null)
    {
        var o = new Ft8SequencerOptions { MyCall = "K1ABC", MyGrid = "FN42" };
        set?.Invoke(o);
        return new Ft8Sequencer(o);
    }

    /// <summary>
    /// TimeMs 15000 places the decode in an odd period; 30000 places it in an even one.
    /// </summary>
    static DecodeTick Tick(string message, int snr = -7, int df = 1000, uint timeMs = 15000)
        => new() { Message = message, Snr = snr, DfHz = df, TimeMs = timeMs };

    [Fact]
    public void RetriesAndTheWatchdogHaltTx()
    {
        // With MaxRetries at 2, two unanswered transmissions are allowed and the third slot halts
        // with reason "retries".
        var seq = Seq(o => o.MaxRetries = 2);
        seq.Work("W9XYZ", -5);
        Assert.True(seq.OnSlotStart(Ft8PeriodKind.Even).TransmitThisSlot);
        Assert.True(seq.OnSlotStart(Ft8PeriodKind.Even).TransmitThisSlot);
        Assert.True(seq.OnSlotStart(Ft8PeriodKind.Even).HaltTx);
        Assert.Equal("retries", seq.HaltReason);

        // With a one-minute watchdog, four 15 s slots pass without a halt and the fifth stops
        // transmitting.
        seq = Seq(o => o.WatchdogMinutes = 1);
        seq.StartCq();
        for (int i = 0; i < 4; i++) Assert.False(seq.OnSlotStart(i % 2 == 0 ? Ft8PeriodKind.Even : Ft8PeriodKind.Odd).HaltTx);
        Assert.Equal(Ft8Sequencer.WatchdogHalt, seq.OnSlotStart(Ft8PeriodKind.Even).Reason);
        Assert.False(seq.TxEnabled);
    }

    [Fact]
    public void AnswerAllArmsACallerWhileTxIsOffButNotAfterTheWatchdog()
    {
        var seq = Seq();
        // A call to us does not arm transmit on its own while transmit is off; it arms only once
        // AnswerAll is set.
        Assert.False(seq.OnDecode(Tick("K1ABC W9XYZ EN37"), Ft8PeriodKind.Odd).ArmTx);
        seq.AnswerAll = true;
        Assert.True(seq.OnDecode(Tick("K1ABC W9XYZ EN37"), Ft8PeriodKind.Odd).ArmTx);
        Assert.Equal(("W9XYZ K1ABC -07", Ft8PeriodKind.Even), (seq.CurrentMessage, seq.TxPeriod));
        seq.HaltTx(Ft8Sequencer.WatchdogHalt);
        // After a watchdog halt, AnswerAll no longer arms transmit.
        Assert.False(seq.OnDecode(Tick("K1ABC N0XX EM10"), Ft8PeriodKind.Odd).ArmTx);
    }

    [Fact]
    public void CallPickSkipTx1AndHoldTxShapeTheReply()
    {
        // With CallPick Best, the -15 dB caller is held back with reason "call-best", and the
        // stronger +3 dB caller gets the reply.
        var seq = Seq(o => o.CallPick = Ft8CallPick.Best);
        seq.StartCq();
        Assert.Equal("call-best", seq.OnDecode(Tick("K1ABC W9XYZ EN37", -15), Ft8PeriodKind.Odd).Reason);
        seq.OnDecode(Tick("K1ABC N0XX EM10", 3), Ft8PeriodKind.Odd);
        Assert.Equal("N0XX K1ABC +03", seq.OnSlotStart(Ft8PeriodKind.Even).Message);

        // With SkipTx1 off, the reply to a CQ starts with our grid message. HoldTx keeps our audio
        // at 1500 Hz instead of moving to the DX's 800 Hz.
        seq = Seq(o => { o.SkipTx1 = false; o.HoldTx = true; });
        Assert.Equal("", seq.Reply(Tick("CQ W9XYZ EN37", df: 800)));
        Assert.Equal(("W9XYZ K1ABC FN42", 1500, Ft8PeriodKind.Even), (seq.CurrentMessage, seq.TxAudioHz, seq.TxPeriod));
        seq.HoldTx = false;
        // Once HoldTx is cleared, the reply moves to 800 Hz. A decode from an even period gets its
        // reply in the odd period.
        seq.Reply(Tick("CQ W9XYZ EN37", df: 800, timeMs: 30000));
        Assert.Equal((800, Ft8PeriodKind.Odd), (seq.TxAudioHz, seq.TxPeriod));
    }

    [Fact]
    public void FoxSendsTheCompoundToTheNextHoundAndHoundsNeedAFox()
    {
        var fox = Seq(o => o.OpMode = Ft8OpMode.Fox);
        fox.StartCq();
        fox.OnDecode(Tick("K1ABC W9XYZ EN37"), Ft8PeriodKind.Odd);
        fox.OnDecode(Tick("K1ABC W9XYZ R-10"), Ft8PeriodKind.Odd);
        fox.OnDecode(Tick("K1ABC N0XX EM10", -12), Ft8PeriodKind.Odd);
        // The fox puts one caller's RR73 and the next caller's report into one compound message,
        // sent only in even periods.
        Assert.Equal(("W9XYZ RR73; N0XX -12", Ft8PeriodKind.Even), (fox.CurrentMessage, fox.TxPeriod));
        Assert.False(fox.WouldTransmit(Ft8PeriodKind.Odd));

        var hound = Seq(o => o.OpMode = Ft8OpMode.SuperHound);
        // A SuperHound refuses to transmit until a fox has been heard.
        Assert.Equal("no-fox", hound.TryEnableTx(true));
        hound.NoteFoxHeard();
        hound.SetDx("KH1ABC");
        Assert.Equal(("", 1350, Ft8PeriodKind.Odd), (hound.TryEnableTx(true), hound.TxAudioHz, hound.TxPeriod));

        hound = Seq(o => { o.OpMode = Ft8OpMode.Hound; o.MyCall = "G4XYZ"; o.MyGrid = "IO91"; });
        hound.SetDx("JA1QRZ");
        hound.TryEnableTx(true);
        // The fox's compound message names G4XYZ with the fox's call in angle brackets. From it
        // the hound takes -12 as the report received and answers R-08 from the decode's SNR.
        Assert.Equal("fox-assign", hound.OnDecode(Tick("K1ABC RR73; G4XYZ <JA1QRZ> -12", -8), Ft8PeriodKind.Even).Reason);
        Assert.Equal(("JA1QRZ G4XYZ R-08", "-12"), (hound.CurrentMessage, hound.ReportRcvd));
    }

    [Fact]
    public async Task Q65ThroughTheHostDecodesAPeriodAndTransmitsItsWaveform()
    {
        var data = Path.Combine(Path.GetTempPath(), "q65-test-" + Guid.NewGuid().ToString("N"));
        using var bus = new HamCommandCenter.Modules.WavAudioBus(data);
        var sent = new TaskCompletionSource<string>();
        // A transmission joined late is cut short; all but its first 0.2 s is wanted (a busy
        // loop may start the burst a few chunks late).
        bus.Transmitted += p => { if (HamCommandCenter.Modules.WavAudioBus.ReadWav(p).Length >= 85 * 1800 - 2400) sent.TrySetResult(p); };
        // This test runs in real time on a WAV bus, so its waits are long.
        var heard = new TaskCompletionSource<DecodeTick>();
        using var host = new NativeFt8Host(new Ft8SequencerOptions { MyCall = "K1ABC", MyGrid = "FN42" }, new List<DecodeTick>(),
            new Hcc.Module.DigiHunter.BusAudioIo(bus, "q65"));
        host.DecodeReady += t => heard.TrySetResult(t);
        host.SetMode("Q65-15A");
        host.SetRxHz(1000);
        host.SetQ65Tolerance(50, 5);
        host.SetQ65Average(true);
        // The next slot start is at least 15 s ahead and is moved to an odd period if it is even.
        var slot = Ft8SlotClock.SlotStart(DateTimeOffset.UtcNow, 15000).AddSeconds(15);
        if (Ft8SlotClock.PeriodOf(slot, 15000) == Ft8PeriodKind.Even) slot = slot.AddSeconds(15);
        // 180000 samples is 15 s at 12 kHz, one Q65-15A period, with the CQ placed at -8 dB in
        // noise.
        bus.Play(NativeStandInTests.Slot(Ft8Waveform.TrySynthesize("CQ W9XYZ EN37", 1000, "Q65-15A")!, 180000, -8), slot);
        host.Start();
        host.StartCq();

        Assert.Equal(("Q65-15A", 15u), (host.Mode, host.ToRadioStatus(14_074_000, "USB").TrPeriod));
        // Up to 30 s to the played period, its 15 s, then jt9's averaging pass (about 16 s here).
        var tick = await heard.Task.WaitAsync(TimeSpan.FromSeconds(120));
        Assert.Equal(("CQ W9XYZ EN37", "W9XYZ"), (tick.Message, tick.DxCall));
        // The host's own transmission is checked with a separate decoder set up for Q65-15A.
        var dsp = new HccFt8Dsp();
        DigiModes.Q65.ApplyDecoder(dsp, DigiModes.Resolve("Q65-15A").Spec);
        dsp.SetQ65Decode(1500, 50, -1);
        // Heard over the air, in noise: jt9 finds no Q65 sync on a noiseless signal.
        var tx = NativeStandInTests.Slot(HamCommandCenter.Modules.WavAudioBus.ReadWav(await sent.Task.WaitAsync(TimeSpan.FromSeconds(60))), 180000, -8);
        Assert.Equal("CQ DX K1ABC FN42", Assert.Single(dsp.DecodeSlot(tx)).Message);
        host.ClearQ65Average();
        // Clearing the average leaves averaging switched on.
        Assert.True(host.Q65AverageOn);
        // Disposed here, ahead of the using blocks, so the directory is deleted after the host and
        // bus have stopped.
        host.Dispose();
        bus.Dispose();
        Directory.Delete(data, true);
    }
}
