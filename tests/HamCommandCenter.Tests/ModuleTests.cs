/*
 * Runs the DigiHunter module end to end on a desk built around it. Each test sends JSON ops
 * through desk.Op, feeds signals with desk.Send or Bus.Play, and polls serialized snapshots with
 * desk.Until until the awaited state shows. The assertions then read what the module drove: the
 * rig, the PTT arbiter, the audio bus, the log book, the map and the spot list. Str, Row and Has
 * read snapshot JSON. KeyUp must be armed before the op that keys the transmitter. Compose runs
 * one op that has to succeed and returns the fresh snapshot.
 */
using System.Text.Json;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;
using Hcc.Module.DigiHunter;
using Xunit;

// The desk tests run in real time on two cores: one at a time keeps each decode on schedule.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HamCommandCenter.Tests;

/// <summary>Each desk job through the module on the stand-ins, as the host joins them.</summary>
public class ModuleTests
{
    /// <summary>
    /// JsonElement.ToString gives the raw text of strings and numbers and "True" or "False" for
    /// booleans, so mixed tuples compare booleans as those strings. A missing property throws
    /// KeyNotFoundException.
    /// </summary>
    static string Str(JsonElement e, string name) => e.GetProperty(name).ToString();

    [Fact]
    public async Task StartAndActivateTurnsSplitOffTunesTheDialAndRunsTheEngine()
    {
        // The desk starts without activating, so a split can be set first and activation has to
        // undo it.
        await using var desk = await Desk.StartAsync(14_000_000, activate: false);
        await desk.Station.Rig.SetSplitAsync(14_076_000);
        await desk.Module.ActivateAsync(ActivationReason.Start, CancellationToken.None);

        var snap = desk.Snap();
        Assert.True(snap.GetProperty("available").GetBoolean());
        // Starting at 14,000,000 Hz, activation clears the split to 0, moves the dial to
        // 14,074,000 and sets a 3000 Hz passband.
        Assert.Equal((0L, 14_074_000L, 3000), (desk.Station.Rig.SplitTxHz, desk.Station.Rig.FreqHz, desk.Station.Rig.PassbandHz));
        Assert.Equal("digihunter", desk.Station.Drive.Owner);
        Assert.True(desk.Station.Bus.IsOpen);
        Assert.Equal(("20m", "FT8"), (Str(snap, "band"), Str(snap, "mode")));
    }

    [Fact]
    public async Task EntryInsideTheDialWindowKeepsTheRigWhereItIs()
    {
        // 14,075,500 is above the 14,074,000 dial that the previous test lands on, yet the rig is
        // not retuned.
        await using var desk = await Desk.StartAsync(14_075_500);
        Assert.Equal(14_075_500, desk.Station.Rig.FreqHz);
    }

    [Fact]
    public async Task WithoutAnEngineTheSnapshotCarriesTheStoredSettings()
    {
        await using var desk = await Desk.StartAsync(activate: false);
        // With no engine running, a setting such as holdtx is still accepted, while work on row
        // "1" fails.
        Assert.True((await desk.Op("""{"op":"holdtx","on":true}""")) is { Failed: false });
        Assert.True((await desk.Op("""{"op":"work","id":"1"}""")).Failed);
        // Copies the desk's context with audio swapped for DeadBus, so that a second module cannot
        // attach audio when it starts.
        var dead = new DeadBus();
        var ctx = desk.Station.Context;
        var station = new StationContext
        {
            Store = ctx.Store, Book = ctx.Book, Info = ctx.Info, Map = ctx.Map, Geo = ctx.Geo, Spots = ctx.Spots,
            Radio = new RadioContext
            {
                Cat = ctx.Radio.Cat, Bands = ctx.Radio.Bands, TxDrive = ctx.Radio.TxDrive, Audio = dead,
                Ptt = ctx.Radio.Ptt, Af = ctx.Radio.Af, Clock = ctx.Radio.Clock
            }
        };
        await using var module = new DigiHunterModule();
        // This second module shares the desk's store, so the hold saved above shows in its
        // snapshot after the engine fails.
        await module.StartAsync(station);
        await module.ActivateAsync(ActivationReason.Start, CancellationToken.None);

        var snap = JsonSerializer.SerializeToElement(module.Snapshot());
        Assert.False(snap.GetProperty("available").GetBoolean());
        Assert.True(snap.GetProperty("hold").GetBoolean());
        Assert.Equal("FT8/FT4 could not start; the detail is in the FT8 log", Str(snap, "status"));
    }

    /// <summary>An audio bus whose device is gone.</summary>
    sealed class DeadBus : IAudioBus
    {
        public bool IsOpen => false;
        public string Diag() => "no device";
        /// <summary>
        /// Attach throws, which is the failure path the snapshot status reports. The other members
        /// do nothing.
        /// </summary>
        public string Attach(string owner, IRxSink sink, bool listen) => throw new IOException("no sound card");
        public void Detach(string owner) { }
        public void WriteTx12k(ReadOnlySpan<short> pcm12k) { }
        public void CancelTx() { }
    }

    [Fact]
    public async Task ReceivedAudioIsDecodedMappedAndSpotted()
    {
        await using var desk = await Desk.StartAsync();
        // A low edge above the high edge is refused.
        Assert.True((await desk.Op("""{"op":"limits","lowHz":900,"highHz":800}""")).Failed);
        Assert.False((await desk.Op("""{"op":"limits","lowHz":100,"highHz":2900}""")).Failed);
        // Deep reads true here but false once both decodes have arrived.
        Assert.False((await desk.Op("""{"op":"deep"}""")).Failed);
        Assert.True(desk.Snap().GetProperty("deep").GetBoolean());
        // Two messages on opposite periods at 1200 and 600 Hz, so they come from separate slots.
        desk.Send("CQ W9XYZ EN37", 1200, Ft8PeriodKind.Even);
        desk.Send("K1ABC N0XX -15", 600, Ft8PeriodKind.Odd);

        var snap = await desk.Until(s => s.GetProperty("decodes").GetArrayLength() >= 2, 60);
        var cq = snap.GetProperty("decodes").EnumerateArray().First(d => Str(d, "msg") == "CQ W9XYZ EN37");
        Assert.Equal(("W9XYZ", "EN37", "True", "False"), (Str(cq, "dx"), Str(cq, "grid"), Str(cq, "cq"), Str(cq, "toMe")));
        // Both signals are synthesized near -8 dB, hence the -12 to -4 window.
        Assert.InRange(cq.GetProperty("snr").GetInt32(), -12, -4);
        Assert.InRange(cq.GetProperty("df").GetInt32(), 1195, 1205);
        // Distance and bearing are measured from the station's own grid to EN37.
        Assert.Equal((1810, 295), (cq.GetProperty("km").GetInt32(), cq.GetProperty("az").GetInt32()));
        Assert.Equal(("atno", "#FFB300"), (Str(cq, "rank"), Str(cq, "color")));
        var toMe = snap.GetProperty("decodes").EnumerateArray().First(d => Str(d, "dx") == "N0XX");
        Assert.True(toMe.GetProperty("toMe").GetBoolean());
        Assert.False(snap.GetProperty("deep").GetBoolean());

        // The map point uses its own colour, not the decode row's colour.
        Assert.Contains(desk.Station.Map.LastPoints, p => p.Label == "W9XYZ" && p.Color == "#4CD964");
        var spot = Assert.Single(desk.Station.Spots.Heard, h => h.Call == "W9XYZ");
        // Spot frequency is dial plus audio offset: 14,074,000 + about 1200 gives 14,075,195 to
        // 14,075,205.
        Assert.InRange(spot.FreqHz, 14_075_195, 14_075_205);
        Assert.Equal(("EN37", "FT8"), (spot.Grid, spot.Mode));
    }

    /// <summary>
    /// First throws if no row carries that dx, which fails the test.
    /// </summary>
    static JsonElement Row(JsonElement snap, string dx)
        => snap.GetProperty("decodes").EnumerateArray().First(d => Str(d, "dx") == dx);

    static bool Has(JsonElement snap, string msg)
        => snap.GetProperty("decodes").EnumerateArray().Any(d => Str(d, "msg") == msg);

    /// <summary>Waits for the module's next key-up at the arbiter.</summary>
    static Task KeyUp(Desk desk)
    {
        // The handler is attached before the caller issues the op, so a fast key-up is not missed.
        // TrySetResult ignores later key-ups.
        var up = new TaskCompletionSource();
        desk.Station.Ptt.Keyed += (owner, on) => { if (on && owner == "digihunter") up.TrySetResult(); };
        // Throws TimeoutException if the module does not key up within 40 s.
        return up.Task.WaitAsync(TimeSpan.FromSeconds(40));
    }

    [Fact]
    public async Task CqGoesOutOnAClearToneThroughThePttAndDecodesBack()
    {
        await using var desk = await Desk.StartAsync();
        var sent = new TaskCompletionSource<string>();
        // Only the first transmitted path is kept.
        desk.Station.Bus.Transmitted += p => sent.TrySetResult(p);
        // A heard signal at 1500 Hz gives the tone hunt a busy spot to avoid.
        desk.Send("CQ W9XYZ EN37", 1500, Ft8PeriodKind.Odd);
        await desk.Until(s => Has(s, "CQ W9XYZ EN37"), 60);
        // The activity text is uppercased into the CQ tag.
        Assert.Equal("CQ POTA", (await desk.Op("""{"op":"activity","text":"pota"}""")).Text);
        var keyed = KeyUp(desk);
        Assert.False((await desk.Op("""{"op":"cq"}""")).Failed);

        // Once the tone hunt ends, the offset has moved to 1600, clear of the 1500 Hz signal.
        var snap = await desk.Until(s => !s.GetProperty("toneHunt").GetBoolean(), 20);
        Assert.Equal(("cq", "CQ POTA K1ABC FN42", 1600), (Str(snap, "phase"), Str(snap, "composeMessage"), snap.GetProperty("txDf").GetInt32()));
        await keyed;
        // Decodes the written WAV with a fresh DSP, so the check covers the audio itself and not
        // the module's own state.
        var hit = Assert.Single(new HccFt8Dsp().DecodeSlot(WavAudioBus.ReadWav(await sent.Task.WaitAsync(TimeSpan.FromSeconds(30)))));
        Assert.Equal("CQ POTA K1ABC FN42", hit.Message);
        Assert.InRange(hit.FreqHz, 1595, 1605);
        // After sending, the PTT owner is empty again.
        Assert.Equal("", desk.Station.Ptt.Owner);
        Assert.Contains(desk.Snap().GetProperty("txLines").EnumerateArray(), l => Str(l, "msg") == "CQ POTA K1ABC FN42");

        // Free text for tx6 comes back uppercased.
        await desk.Op("""{"op":"tx6","text":"tnx 73 gl"}""");
        Assert.Equal("TNX 73 GL", Str(desk.Snap(), "composeMessage"));
        await desk.Op("""{"op":"stop"}""");
        Assert.False(desk.Snap().GetProperty("txEnabled").GetBoolean());
        await desk.Op("""{"op":"enable"}""");
        Assert.True(desk.Snap().GetProperty("txEnabled").GetBoolean());
    }

    [Fact]
    public async Task WorkedStationIsSequencedToTheCloseAndLoggedOnce()
    {
        await using var desk = await Desk.StartAsync();
        // FT4 moves the dial to 14,080,000 and reports it as a QSY.
        Assert.Equal("QSY 20m 14080.0 FT4", (await desk.Op("""{"op":"ft-mode","mode":"FT4"}""")).Text);
        desk.Send("CQ W9XYZ EN37", 1200, Ft8PeriodKind.Odd, "FT4");
        var heard = await desk.Until(s => Has(s, "CQ W9XYZ EN37"), 40);
        var keyed = KeyUp(desk);
        // Work picks the row by its id. The first reply is the report message.
        Assert.False((await desk.Op("{\"op\":\"work\",\"id\":\"" + Str(Row(heard, "W9XYZ"), "id") + "\"}")).Failed);
        Assert.StartsWith("W9XYZ K1ABC -", Str(desk.Snap(), "composeMessage"));

        await keyed;
        // KeyUp is re-armed before the next message arrives, so the RR73 key-up is caught.
        keyed = KeyUp(desk);
        desk.Send("K1ABC W9XYZ R-10", 1200, Ft8PeriodKind.Odd, "FT4");
        await desk.Until(s => Str(s, "composeMessage") == "W9XYZ K1ABC RR73", 20);
        await keyed;
        desk.Send("K1ABC W9XYZ 73", 1200, Ft8PeriodKind.Odd, "FT4");
        // The 73 closes the contact. The report received is parsed from R-10.
        var done = await desk.Until(s => Str(s, "lastQsoDx") == "W9XYZ", 30);

        Assert.Equal(("W9XYZ K1ABC 73", "-10"), (Str(done, "composeMessage"), Str(done, "rcvd")));
        // Gives the log write time to finish before counting records.
        await Task.Delay(500);
        var qso = Assert.Single(desk.Station.Book.Records());
        Assert.Equal(("W9XYZ", "EN37", "FT4", "-10"), (qso["CALL"], qso["GRIDSQUARE"], qso["MODE"], qso["RST_RCVD"]));
        // Flashes is read under a lock on the list itself.
        lock (desk.Flashes) Assert.Contains("LOG W9XYZ", desk.Flashes);
    }

    [Fact]
    public async Task WorkOptionsDxAndHuntReachTheSequencer()
    {
        await using var desk = await Desk.StartAsync();
        // holdtx with no "on" value leaves hold true.
        foreach (var op in new[] { """{"op":"holdtx"}""", """{"op":"skiptx1","on":false}""", """{"op":"answerall"}""", """{"op":"callpick","pick":"best"}""" })
            Assert.False((await desk.Op(op)).Failed);
        // The station's own call is refused as dx, and so is an invalid grid.
        Assert.True((await desk.Op("""{"op":"dx","call":"K1ABC"}""")).Failed);
        Assert.True((await desk.Op("""{"op":"dx","call":"W9XYZ","grid":"XX99"}""")).Failed);
        Assert.False((await desk.Op("""{"op":"dx","call":"W9XYZ","grid":"EN37"}""")).Failed);
        var snap = desk.Snap();
        Assert.Equal(("True", "False", "True", "best"), (Str(snap, "hold"), Str(snap, "skipTx1"), Str(snap, "answerAll"), Str(snap, "callPick")));
        // Setting dx moves the ladder to index 1, the grid call with the station's FN42.
        Assert.Equal(("W9XYZ", "EN37", 1, "W9XYZ K1ABC FN42"), (Str(snap, "dx"), Str(snap, "dxGrid"), snap.GetProperty("txIndex").GetInt32(), Str(snap, "composeMessage")));

        Assert.False((await desk.Op("""{"op":"hunt","call":"N0XX"}""")).Failed);
        Assert.Equal("N0XX", Str(desk.Snap(), "hunt"));
        // A CQ from the hunted call starts work with it and clears the hunt.
        desk.Send("CQ N0XX EM10", 900, Ft8PeriodKind.Even);
        snap = await desk.Until(s => Str(s, "dx") == "N0XX", 60);
        Assert.Equal(("", "work"), (Str(snap, "hunt"), Str(snap, "phase")));
    }

    [Fact]
    public async Task LogIsWrittenByHandWhileAutologIsOffAndChangesTheAlert()
    {
        await using var desk = await Desk.StartAsync();
        // With autolog off, finishing a contact must not write the book.
        Assert.Equal("AUTO-LOG off", (await desk.Op("""{"op":"autolog","on":false}""")).Text);
        desk.Send("K1ABC W9XYZ 73", 1200, Ft8PeriodKind.Odd);
        var heard = await desk.Until(s => Has(s, "K1ABC W9XYZ 73"), 60);
        // Detail reads YOU because the message is addressed to us, and NEW because the country has
        // not been worked yet.
        Assert.Equal(("YOU · NEW United States of America", "False"), (Str(Row(heard, "W9XYZ"), "detail"), Str(Row(heard, "W9XYZ"), "b4")));
        var keyed = KeyUp(desk);
        await desk.Op("{\"op\":\"work\",\"id\":\"" + Str(Row(heard, "W9XYZ"), "id") + "\"}");
        // Working a 73 answers with our own 73.
        Assert.Equal("W9XYZ K1ABC 73", Str(desk.Snap(), "composeMessage"));
        await keyed;
        await desk.Until(s => !s.GetProperty("transmitting").GetBoolean(), 20);
        // Leaves time for any log write before checking that the book is still empty.
        await Task.Delay(1500);
        Assert.Empty(desk.Station.Book.Records());

        Assert.False((await desk.Op("""{"op":"log"}""")).Failed);
        // A manual log marks the row b4 and changes the detail to B4.
        var after = await desk.Until(s => Str(Row(s, "W9XYZ"), "b4") == "True", 10);
        Assert.Equal("W9XYZ", Assert.Single(desk.Station.Book.Records())["CALL"]);
        Assert.Equal("YOU · B4", Str(Row(after, "W9XYZ"), "detail"));
        lock (desk.Flashes) Assert.Contains("LOG W9XYZ", desk.Flashes);
    }

    [Fact]
    public async Task TxAndRxControlsRefuseOutOfRangeValues()
    {
        await using var desk = await Desk.StartAsync();
        Assert.False((await desk.Op("""{"op":"txfirst","first":false}""")).Failed);
        Assert.False((await desk.Op("""{"op":"txdf","hz":900}""")).Failed);
        Assert.False((await desk.Op("""{"op":"listen","hz":2100}""")).Failed);
        // A 4500 Hz receive offset is refused, while 2100 is accepted.
        Assert.True((await desk.Op("""{"op":"rxdf","hz":4500}""")).Failed);
        Assert.False((await desk.Op("""{"op":"txlevel","level":35}""")).Failed);
        Assert.Equal("AUTO PWR", (await desk.Op("""{"op":"txauto"}""")).Text);
        Assert.Equal("AUTO SEQ off", (await desk.Op("""{"op":"autoseq","on":false}""")).Text);
        // A watchdog of 61 minutes is refused. Two minutes is accepted and shows in the snapshot.
        Assert.True((await desk.Op("""{"op":"watchdog","minutes":61}""")).Failed);
        Assert.Equal("Tx watchdog 2 min", (await desk.Op("""{"op":"watchdog","minutes":2}""")).Text);
        Assert.True((await desk.Op("""{"op":"location","grid":"ZZ99"}""")).Failed);
        // The pushed grid is uppercased, and the next dx compose uses FN43.
        Assert.Equal("FN43", (await desk.Op("""{"op":"push-grid","grid":"fn43"}""")).Text);
        var snap = desk.Snap();
        Assert.Equal((false, 900, 2100, 35, 2, false), (snap.GetProperty("txNext").GetBoolean(), snap.GetProperty("txDf").GetInt32(),
            snap.GetProperty("rxDf").GetInt32(), snap.GetProperty("txLevel").GetInt32(), snap.GetProperty("watchdog").GetInt32(), snap.GetProperty("autoSeq").GetBoolean()));
        Assert.Equal("W9XYZ K1ABC FN43", (await Compose(desk, """{"op":"dx","call":"W9XYZ"}""")).GetProperty("tx")[0].GetString());

        Assert.Equal("Halt Tx", Str(await Compose(desk, """{"op":"halt"}"""), "status"));
        await desk.Op("""{"op":"enable"}""");
        Assert.Equal("Enable Tx off", Str(await Compose(desk, """{"op":"stop"}"""), "status"));
        await desk.Op("""{"op":"enable"}""");
        // Clear-rx leaves transmit off even though it was just enabled.
        var cleared = await Compose(desk, """{"op":"clear-rx"}""");
        Assert.False(cleared.GetProperty("txEnabled").GetBoolean());
        Assert.Equal(0, (await Compose(desk, """{"op":"clear"}""")).GetProperty("decodes").GetArrayLength());
    }

    static async Task<JsonElement> Compose(Desk desk, string op)
    {
        // The op has to succeed before the snapshot is taken.
        Assert.False((await desk.Op(op)).Failed);
        return desk.Snap();
    }

    [Fact]
    public async Task ModeAndBandMoveTheRigAndTheEngine()
    {
        await using var desk = await Desk.StartAsync();
        Assert.False((await desk.Op("""{"op":"mode","mode":"FT4"}""")).Failed);
        var snap = desk.Snap();
        // FT4 gives a 7.5 s cycle and a 14,080,000 dial.
        Assert.Equal(("FT4", 7.5, 14_080_000L), (Str(snap, "mode"), snap.GetProperty("cycle").GetDouble(), desk.Station.Rig.FreqHz));
        // A band change keeps the current mode, so 40m lands on the FT4 frequency 7047.5 kHz.
        Assert.Equal("QSY 40m 7047.5", (await desk.Op("""{"op":"band","band":"40"}""")).Text);
        // An unknown band is refused by both band ops.
        Assert.True((await desk.Op("""{"op":"qsy-band","band":"11m"}""")).Failed);
        Assert.True((await desk.Op("""{"op":"band","band":"11m"}""")).Failed);
        Assert.False((await desk.Op("""{"op":"ft-mode","mode":"FT8"}""")).Failed);
        // Back to FT8 on 40m: 7,074,000 and a 15 s cycle.
        Assert.Equal((7_074_000L, "40m", 15.0), (desk.Station.Rig.FreqHz, Str(desk.Snap(), "band"), desk.Snap().GetProperty("cycle").GetDouble()));
        Assert.False((await desk.Op("""{"op":"qsy-band","band":"15m"}""")).Failed);
        Assert.Equal(21_074_000L, desk.Station.Rig.FreqHz);
    }

    [Fact]
    public async Task DxpeditionRolesLockPeriodAndTone()
    {
        await using var desk = await Desk.StartAsync();
        await desk.Op("""{"op":"opmode","mode":"hound"}""");
        await desk.Op("""{"op":"enable"}""");
        var snap = desk.Snap();
        // Hound fixes the offset at 1350 and the first period to false, and keeps transmit off
        // until a Fox call is set.
        Assert.Equal(("hound", false, 1350, false), (Str(snap, "opMode"), snap.GetProperty("txNext").GetBoolean(), snap.GetProperty("txDf").GetInt32(), snap.GetProperty("txEnabled").GetBoolean()));
        Assert.Equal("Hound needs the Fox's call", Str(snap, "status"));
        snap = await Compose(desk, """{"op":"dx","call":"KH1ABC"}""");
        // Naming the Fox enables transmit and keeps the hound period and tone.
        Assert.Equal((true, false, 1350), (snap.GetProperty("txEnabled").GetBoolean(), snap.GetProperty("txNext").GetBoolean(), snap.GetProperty("txDf").GetInt32()));

        snap = await Compose(desk, """{"op":"opmode","mode":"fox"}""");
        // Fox transmits first at 300 Hz.
        Assert.Equal(("fox", true, 300), (Str(snap, "opMode"), snap.GetProperty("txNext").GetBoolean(), snap.GetProperty("txDf").GetInt32()));

        await desk.Op("""{"op":"opmode","mode":"superhound"}""");
        await desk.Op("""{"op":"stop"}""");
        // Superhound will not enable until a Fox has been heard.
        Assert.Equal("No Fox heard yet", Str(await Compose(desk, """{"op":"enable"}"""), "status"));
        Assert.False(desk.Snap().GetProperty("txEnabled").GetBoolean());
    }

    [Fact]
    public async Task AlertsRankColourAndHideRows()
    {
        await using var desk = await Desk.StartAsync();
        // A prior contact in EN37 means W9XYZ's grid is not new, so its alert falls to cq, while
        // EM10 still counts as a new grid.
        await desk.Station.Book.WriteAsync(new QsoDraft { Call = "K9AAA", Grid = "EN37", FreqHz = 14_074_000, Mode = "FT8" });
        var a = Desk.Heard("CQ W9XYZ EN37", 1200);
        var b = Desk.Heard("CQ N0XX EM10", 1800);
        // Averages the two signals sample by sample, halving each, and plays them as one slot.
        desk.Station.Bus.Play(a.Select((x, i) => (short)((x + b[i]) / 2)).ToArray());
        var snap = await desk.Until(s => s.GetProperty("decodes").GetArrayLength() == 2, 50);
        Assert.Equal(("cq", "#C4A050"), (Str(Row(snap, "W9XYZ"), "primary"), Str(Row(snap, "W9XYZ"), "color")));
        Assert.Equal(("grid", "mode", "#00D4FF"), (Str(Row(snap, "N0XX"), "primary"), Str(Row(snap, "N0XX"), "rank"), Str(Row(snap, "N0XX"), "color")));

        await desk.Op("""{"op":"alert","key":"neededOnly"}""");
        snap = desk.Snap();
        // neededOnly hides one row and leaves only the needed N0XX.
        Assert.Equal((1, "N0XX"), (snap.GetProperty("hidden").GetInt32(), Str(snap.GetProperty("decodes")[0], "dx")));
        await desk.Op("""{"op":"alert","key":"alert.wantedCalls","value":"w9xyz"}""");
        // Wanted calls match without regard to case and raise W9XYZ to a call alert.
        Assert.Equal(("call", "#FF8C00"), (Str(Row(desk.Snap(), "W9XYZ"), "primary"), Str(Row(desk.Snap(), "W9XYZ"), "color")));
        await desk.Op("""{"op":"alert","key":"ignore","value":"N0XX"}""");
        snap = desk.Snap();
        // Once N0XX is ignored, W9XYZ is shown as a wanted call, and the hidden count is still 1.
        Assert.Equal((1, "W9XYZ"), (snap.GetProperty("hidden").GetInt32(), Str(Assert.Single(snap.GetProperty("decodes").EnumerateArray()), "dx")));
        // An unknown alert key is refused.
        Assert.True((await desk.Op("""{"op":"alert","key":"nothing"}""")).Failed);
    }

    [Fact]
    public async Task RecordWritesEachDecodedPeriodAndStopsOnABandChange()
    {
        await using var desk = await Desk.StartAsync();
        Assert.Equal("REC 3 periods", (await desk.Op("""{"op":"rec","periods":3}""")).Text);
        var snap = await desk.Until(s => s.GetProperty("rec").GetProperty("done").GetInt32() >= 1, 50);
        var folder = Str(snap.GetProperty("rec"), "folder");
        Assert.StartsWith(Path.Combine(desk.Data, "digihunter", "rec"), folder);
        var files = Directory.GetFiles(folder).Select(f => Path.GetFileName(f)).Order().ToArray();
        // Names are sorted, and each suffix is taken from the first dot, so "x.copia.txt" yields
        // ".copia.txt".
        Assert.Equal([".copia.txt", ".json", ".wav"], files.Take(3).Select(f => f[f.IndexOf('.')..]).ToArray());

        // A band change ends the recording early with a note.
        await desk.Op("""{"op":"qsy-band","band":"40m"}""");
        snap = await desk.Until(s => !s.GetProperty("rec").GetProperty("on").GetBoolean(), 50);
        Assert.EndsWith("(the band or the mode changed)", Str(snap.GetProperty("rec"), "note"));
    }

    [Fact]
    public async Task WaterfallLinesFlowOnlyWhileRequested()
    {
        await using var desk = await Desk.StartAsync();
        Assert.False((await desk.Op("""{"op":"wf","on":true}""")).Failed);
        // Turning the waterfall on sets the AF request. Lines arrive as 64-bin rows.
        Assert.True(desk.Station.Af.Requested);
        var snap = await desk.Until(s => s.GetProperty("waterfall").ValueKind == JsonValueKind.Object
            && s.GetProperty("waterfall").GetProperty("lines").GetArrayLength() >= 2, 10);
        Assert.Equal(64, snap.GetProperty("waterfall").GetProperty("bins").GetInt32());
        await desk.Op("""{"op":"wf","on":false}""");
        Assert.False(desk.Station.Af.Requested);
        // When it is off, the request is cleared and the snapshot waterfall is null.
        Assert.Equal(JsonValueKind.Null, desk.Snap().GetProperty("waterfall").ValueKind);
    }

    [Fact]
    public async Task LeavingDropsAndSplitStopTheTransmitter()
    {
        await using var desk = await Desk.StartAsync();
        await desk.Station.Rig.SetSplitAsync(14_076_000);
        // A split set while the module is active is cleared again within half a second.
        await Task.Delay(500);
        Assert.Equal(0, desk.Station.Rig.SplitTxHz);

        var keyed = KeyUp(desk);
        await desk.Op("""{"op":"cq"}""");
        await keyed;
        // The arbiter drops the module's key with an SWR reason, which halts and disables
        // transmit.
        desk.Station.Ptt.Drop("digihunter", "SWR 3.5");
        var snap = await desk.Until(s => Str(s, "halted") == "swr", 5);
        Assert.Equal(("PTT: SWR 3.5", false), (Str(snap, "status"), snap.GetProperty("txEnabled").GetBoolean()));

        // Recording and transmit are left on, so leaving the desk has to stop both.
        await desk.Op("""{"op":"rec","periods":2}""");
        await desk.Op("""{"op":"enable"}""");
        await desk.Module.DeactivateAsync();
        // Deactivation nulls the snapshot, closes audio, releases the PTT and clears the map.
        Assert.Equal(JsonValueKind.Null, desk.Snap().ValueKind);
        Assert.False(desk.Station.Bus.IsOpen);
        Assert.Equal("", desk.Station.Ptt.Owner);
        Assert.Empty(desk.Station.Map.LastPoints);
        await desk.Module.ActivateAsync(ActivationReason.Return, CancellationToken.None);
        // On return, the recording shows that it stopped because the desk was left.
        Assert.EndsWith("(left the desk)", Str(desk.Snap().GetProperty("rec"), "note"));
    }
}
