/*
 * Pins the static rules with fixed inputs and no audio or waiting: message parsing and building in
 * Ft8Console, slot timing in Ft8SlotClock, mode resolution in DigiModes, row matching in
 * JtdxBandActivity, and the PCM, drive and spectrum helpers. One Ft8Console instance is followed
 * from CQ to logged through SyncFromRadio, NoteDecode and MarkLogged, in that order.
 */
using HamCommandCenter.Core;
using Xunit;

namespace HamCommandCenter.Tests;

/// <summary>The message, slot and table rules the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void MessagesNameTheRightStation()
    {
        Assert.Equal("W9XYZ", Ft8Console.ExtractWorkCall("CQ POTA W9XYZ EN37", "K1ABC"));
        Assert.Equal("W9XYZ", Ft8Console.ExtractWorkCall("K1ABC W9XYZ -12", "K1ABC"));
        Assert.Equal("W9XYZ", Ft8Console.ExtractWorkCall("W9XYZ K1ABC R-03", "K1ABC"));
        // With no own call, the bracketed call after the "; " part is taken.
        Assert.Equal("KH1ABC", Ft8Console.ExtractWorkCall("K1ABC RR73; W9XYZ <KH1ABC> -12", ""));
        Assert.Equal("", Ft8Console.ExtractWorkCall("TNX BOB 73 GL", "K1ABC"));
        // SameCall ignores brackets, case and a /P suffix. Two empty calls do not match.
        Assert.True(Ft8Console.SameCall("<k1abc>", "K1ABC/P"));
        Assert.False(Ft8Console.SameCall("", ""));
        Assert.False(Ft8Console.LooksLikeCall("FN42AB"));
        Assert.False(Ft8Console.LooksLikeCall("RR73"));
        Assert.True(Ft8Console.LooksLikeCall("3DA0RU"));
        // Our own transmit is one where our call is the sender, after CQ or after the other call,
        // compared without regard to case.
        Assert.True(Ft8Console.IsOwnTransmit("CQ DX K1ABC FN42", "K1ABC"));
        Assert.True(Ft8Console.IsOwnTransmit("W9XYZ K1ABC RR73", "k1abc"));
        Assert.False(Ft8Console.IsOwnTransmit("K1ABC W9XYZ RR73", "K1ABC"));
    }

    [Theory]
    [InlineData("CQ W9XYZ EN37", true, 2)]
    [InlineData("CQ W9XYZ EN37", false, 1)]
    [InlineData("K1ABC W9XYZ EN37", true, 2)]
    [InlineData("K1ABC W9XYZ -05", true, 3)]
    [InlineData("K1ABC W9XYZ R+02", true, 4)]
    [InlineData("K1ABC W9XYZ RR73", true, 5)]
    [InlineData("K1ABC W9XYZ 73", false, 5)]
    [InlineData("N0CALL W9XYZ -05", false, 1)]
    public void NextTxAnswersEachStep(string message, bool skipTx1, int tx)
        => Assert.Equal(tx, Ft8Console.NextTxAfter(message, "K1ABC", skipTx1));

    [Fact]
    public void CloseAndAnswerToMeNeedOurCallFirst()
    {
        // Closing needs our call first. The reverse order is our own RR73, not theirs.
        Assert.True(Ft8Console.TryCloseQso("K1ABC W9XYZ RRR", "K1ABC", out var dx, out var kind));
        Assert.Equal(("W9XYZ", "RRR"), (dx, kind));
        Assert.False(Ft8Console.TryCloseQso("W9XYZ K1ABC RR73", "K1ABC", out _, out _));
        Assert.True(Ft8Console.TryParseAnswerToMe("K1ABC W9XYZ", "K1ABC", out var their, out var extra));
        Assert.Equal(("W9XYZ", ""), (their, extra));
        Assert.False(Ft8Console.TryParseAnswerToMe("K1ABC K1ABC -01", "K1ABC", out _, out _));
    }

    [Fact]
    public void LadderAndCqAreBuiltFromTheStation()
    {
        Assert.Equal(
            ["W9XYZ K1ABC FN42", "W9XYZ K1ABC +05", "W9XYZ K1ABC R+05", "W9XYZ K1ABC RR73", "W9XYZ K1ABC 73", "CQ POTA K1ABC FN42"],
            Ft8Console.BuildMessages("w9xyz", "K1ABC", "FN42ab", 5, "pota"));
        Assert.Equal("CQ K1ABC FN42", Ft8Console.BuildCq("K1ABC", "FN42", "CQ"));
        Assert.Equal("TEST", Ft8Console.ParseCqTag("CQ TEST K1ABC FN42", "K1ABC"));
        // Activity text of seven letters is rejected as empty.
        Assert.Equal("", Ft8Console.NormalizeActivity("TOOLONG"));
        Assert.Equal("-12", Ft8Console.FormatSnr(-12));
        Assert.Equal(-3, Ft8Console.ParseReportSnr("R-03"));
        Assert.False(Ft8Console.LooksGrid("RR73"));
        Assert.True(Ft8Console.LooksReport("R+15"));
    }

    [Fact]
    public void ConsoleFollowsTheQsoToConfirmedAndLogged()
    {
        var console = new Ft8Console();
        console.SyncFromRadio(new RadioStatus { TxEnabled = true, TxMessage = "CQ K1ABC FN42" }, "K1ABC", "FN42", "");
        Assert.Equal("cq", console.Phase);
        // A dx set while in the cq phase turns the phase to work and marks the contact as coming
        // from a CQ.
        console.SyncFromRadio(new RadioStatus { DxCall = "W9XYZ", DxGrid = "EN37" }, "K1ABC", "FN42", "");
        Assert.Equal(("work", "W9XYZ", "EN37", true), (console.Phase, console.DxCall, console.DxGrid, console.FromCq));
        // An RR73 from another call leaves the phase at work.
        console.NoteDecode(new DecodeTick { Message = "K1ABC N0XX RR73" }, "K1ABC");
        Assert.Equal("work", console.Phase);
        console.NoteDecode(new DecodeTick { Message = "K1ABC W9XYZ RR73" }, "K1ABC");
        Assert.Equal("confirmed", console.Phase);
        console.MarkLogged("W9XYZ");
        Assert.Equal("logged", console.Phase);
    }

    [Fact]
    public void SlotsAndModesFollowTheUtcClock()
    {
        var t = new DateTimeOffset(2026, 12, 13, 12, 0, 52, 300, TimeSpan.Zero);
        // 12:00:52.300 falls in the 15 s slot at 12:00:45.000, 7300 ms earlier. 45 s is slot 3, so
        // it is odd.
        Assert.Equal(t.AddMilliseconds(-7300), Ft8SlotClock.SlotStart(t, 15000));
        Assert.Equal(Ft8PeriodKind.Odd, Ft8SlotClock.PeriodOf(Ft8SlotClock.SlotStart(t, 15000), 15000));
        // At 7.5 s the slot is 12:00:45.0, the sixth, so it is even.
        Assert.Equal(Ft8PeriodKind.Even, Ft8SlotClock.PeriodOf(Ft8SlotClock.SlotStart(t, 7500), 7500));
        Assert.Equal(Ft8PeriodKind.Odd, Ft8SlotClock.PeriodOfTimeMs(45_000, 15000));
        // 7700 ms reaches 12:01:00.000, the next 15 s boundary.
        Assert.Equal(TimeSpan.FromMilliseconds(7700), Ft8SlotClock.UntilNextSlot(t));

        var (_, ft4) = DigiModes.Resolve("ft4");
        Assert.Equal((7500, 90000, 7u), (ft4.SlotMillis, ft4.SlotSamples, ft4.TrPeriodSeconds));
        // An unknown mode resolves to FT8.
        Assert.Equal("FT8", DigiModes.Resolve("JT65").Spec.Name);
        var (q65, spec) = DigiModes.Resolve("Q65-120C");
        Assert.Equal(("Q65", "Q65-120C", 120000, new Q65Mode(120, 'C')), (q65.Family, spec.Name, spec.SlotMillis, spec.Q65!.Value));
        // A period of 45 and sub-mode Z come back as 60 and A.
        Assert.Equal(new Q65Mode(60, 'A'), Q65Mode.Parse("Q65-45Z"));
        Assert.Equal(6000 + 85 * 16000, spec.DecodeMinSamples);
        // The deep pass for a 120 s slot at 12:00:00 falls at 12:04:00, two periods later.
        Assert.Equal(new DateTimeOffset(2026, 12, 13, 12, 4, 0, TimeSpan.Zero),
            Ft8SlotClock.DeepDecodeUtc(new DateTimeOffset(2026, 12, 13, 12, 0, 0, TimeSpan.Zero), 120000, "Q65-120C"));
    }

    [Fact]
    public void ClickedRowIsFoundByIdElseByTextTimeAndNearestOffset()
    {
        var rows = new List<DecodeTick>
        {
            new() { Id = "1", Message = "CQ W9XYZ EN37", TimeMs = 1000, DfHz = 500 },
            new() { Id = "2", Message = "CQ W9XYZ EN37", TimeMs = 1000, DfHz = 1500 },
            new() { Id = "3", Message = "CQ W9XYZ EN37", TimeMs = 16000, DfHz = 900 }
        };
        Assert.Equal("1", JtdxBandActivity.PickClicked(rows, "1", "", 0, null)!.Id);
        // Without an id, the text is matched without regard to case and time, and 700 Hz is nearer
        // 500 than 1500.
        Assert.Equal("1", JtdxBandActivity.PickClicked(rows, "", "cq w9xyz en37", 1000, 700)!.Id);
        // An id that is not found falls back to the text and returns row 3.
        Assert.Equal("3", JtdxBandActivity.PickClicked(rows, "9", "CQ W9XYZ EN37", 0, null)!.Id);
        Assert.Null(JtdxBandActivity.PickClicked(rows, "", "CQ N0XX", 1000, null));

        // A repeat of the same text and time updates row 3's SNR in place, so the count stays 3.
        JtdxBandActivity.Apply(rows, new DecodeTick { Message = "CQ W9XYZ EN37", TimeMs = 16000, Snr = 4 });
        Assert.Equal(("3", 4, 3), (rows[2].Id, rows[2].Snr, rows.Count));
    }

    [Fact]
    public void AudioLevelsDecimateDriveAndShowSignals()
    {
        var dest = new short[3];
        // Each group of four is averaged: (4+8+12+16)/4 = 10, then -4. The trailing 9 is dropped
        // and dest[2] stays 0.
        Assert.Equal(2, Ft8Pcm.Decimate4(new short[] { 4, 8, 12, 16, -4, -4, -4, -4, 9 }, dest));
        Assert.Equal(new short[] { 10, -4, 0 }, dest);

        var drive = new short[] { 1000, -20000 };
        // A drive of 50 halves each sample, and Clamp caps 130 at 100.
        Ft8AudioLevel.ApplyTxDrive(drive, 50);
        Assert.Equal(new short[] { 500, -10000 }, drive);
        Assert.Equal(100, Ft8AudioLevel.Clamp(130));

        var tone = new short[4096];
        // A 1500 Hz tone at 12000 samples/s plus a deterministic ripple of about ±100.
        for (int i = 0; i < tone.Length; i++) tone[i] = (short)(8000 * Math.Sin(2 * Math.PI * 1500 * i / 12000.0) + (i * 7919 % 200 - 100));
        var spec = new int[800];
        Ft8Spectrum.Fill(tone, spec, new Ft8SpectrumAgc());
        Assert.True(spec[400] > 80 && spec[100] < 30, spec[400] + " / " + spec[100]);
    }
}
