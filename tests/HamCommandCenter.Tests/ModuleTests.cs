using System.Text.Json;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;
using Hcc.Module.DigiHunter;
using Xunit;

namespace HamCommandCenter.Tests;

/// <summary>Each desk job through the module on the stand-ins, as the host joins them.</summary>
public class ModuleTests
{
    static string Str(JsonElement e, string name) => e.GetProperty(name).ToString();

    [Fact]
    public async Task StartAndActivateTurnsSplitOffTunesTheDialAndRunsTheEngine()
    {
        await using var desk = await Desk.StartAsync(14_000_000, activate: false);
        await desk.Station.Rig.SetSplitAsync(14_076_000);
        await desk.Module.ActivateAsync(ActivationReason.Start, CancellationToken.None);

        var snap = desk.Snap();
        Assert.True(snap.GetProperty("available").GetBoolean());
        Assert.Equal((0L, 14_074_000L, 3000), (desk.Station.Rig.SplitTxHz, desk.Station.Rig.FreqHz, desk.Station.Rig.PassbandHz));
        Assert.Equal("digihunter", desk.Station.Drive.Owner);
        Assert.True(desk.Station.Bus.IsOpen);
        Assert.Equal(("20m", "FT8"), (Str(snap, "band"), Str(snap, "mode")));
    }

    [Fact]
    public async Task EntryInsideTheDialWindowKeepsTheRigWhereItIs()
    {
        await using var desk = await Desk.StartAsync(14_075_500);
        Assert.Equal(14_075_500, desk.Station.Rig.FreqHz);
    }

    [Fact]
    public async Task WithoutAnEngineTheSnapshotCarriesTheStoredSettings()
    {
        await using var desk = await Desk.StartAsync(activate: false);
        Assert.True((await desk.Op("""{"op":"holdtx","on":true}""")) is { Failed: false });
        Assert.True((await desk.Op("""{"op":"work","id":"1"}""")).Failed);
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
        public string Attach(string owner, IRxSink sink, bool listen) => throw new IOException("no sound card");
        public void Detach(string owner) { }
        public void WriteTx12k(ReadOnlySpan<short> pcm12k) { }
        public void CancelTx() { }
    }

    [Fact]
    public async Task ReceivedAudioIsDecodedMappedAndSpotted()
    {
        await using var desk = await Desk.StartAsync();
        Assert.True((await desk.Op("""{"op":"limits","lowHz":900,"highHz":800}""")).Failed);
        Assert.False((await desk.Op("""{"op":"limits","lowHz":100,"highHz":2900}""")).Failed);
        Assert.False((await desk.Op("""{"op":"deep"}""")).Failed);
        Assert.True(desk.Snap().GetProperty("deep").GetBoolean());
        desk.Send("CQ W9XYZ EN37", 1200, Ft8PeriodKind.Even);
        desk.Send("K1ABC N0XX -15", 600, Ft8PeriodKind.Odd);

        var snap = await desk.Until(s => s.GetProperty("decodes").GetArrayLength() >= 2, 50);
        var cq = snap.GetProperty("decodes").EnumerateArray().First(d => Str(d, "msg") == "CQ W9XYZ EN37");
        Assert.Equal(("W9XYZ", "EN37", "True", "False"), (Str(cq, "dx"), Str(cq, "grid"), Str(cq, "cq"), Str(cq, "toMe")));
        Assert.InRange(cq.GetProperty("snr").GetInt32(), -12, -4);
        Assert.InRange(cq.GetProperty("df").GetInt32(), 1195, 1205);
        Assert.Equal((1810, 295), (cq.GetProperty("km").GetInt32(), cq.GetProperty("az").GetInt32()));
        Assert.Equal(("atno", "#FFB300"), (Str(cq, "rank"), Str(cq, "color")));
        var toMe = snap.GetProperty("decodes").EnumerateArray().First(d => Str(d, "dx") == "N0XX");
        Assert.True(toMe.GetProperty("toMe").GetBoolean());
        Assert.False(snap.GetProperty("deep").GetBoolean());

        Assert.Contains(desk.Station.Map.LastPoints, p => p.Label == "W9XYZ" && p.Color == "#4CD964");
        var spot = Assert.Single(desk.Station.Spots.Heard, h => h.Call == "W9XYZ");
        Assert.InRange(spot.FreqHz, 14_075_195, 14_075_205);
        Assert.Equal(("EN37", "FT8"), (spot.Grid, spot.Mode));
    }
}
