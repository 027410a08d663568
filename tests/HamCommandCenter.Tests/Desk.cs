using System.Text.Json;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;
using Hcc.Module.DigiHunter;

namespace HamCommandCenter.Tests;

/// <summary>The DigiHunter module on the station stand-ins, joined as the example host joins it.</summary>
sealed class Desk : IAsyncDisposable
{
    public readonly string Data = Path.Combine(Path.GetTempPath(), "desk-test-" + Guid.NewGuid().ToString("N"));
    public readonly StationStandIn Station;
    public readonly DigiHunterModule Module = new();
    public readonly List<string> Flashes = new();

    Desk(long freq) => Station = new StationStandIn("K1ABC", "FN42", Data, freq);

    public static async Task<Desk> StartAsync(long freq = 14_074_000, bool activate = true)
    {
        var desk = new Desk(freq);
        desk.Station.Context.Flashed += f => { lock (desk.Flashes) desk.Flashes.Add(f); };
        await desk.Module.StartAsync(desk.Station.Context);
        if (activate) await desk.Module.ActivateAsync(ActivationReason.Start, CancellationToken.None);
        return desk;
    }

    public JsonElement Snap() => JsonSerializer.SerializeToElement(Module.Snapshot());

    public async Task<ModuleReply> Op(string json) => await Module.HandleAsync(json);

    /// <summary>Polls the snapshot until the condition holds; fails after the time given.</summary>
    public async Task<JsonElement> Until(Func<JsonElement, bool> condition, int seconds)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (true)
        {
            var snap = Snap();
            if (condition(snap)) return snap;
            if (DateTime.UtcNow > end) throw new TimeoutException(snap.ToString());
            await Task.Delay(250);
        }
    }

    /// <summary>A message as another station sends it: one period of the mode, at -8 dB in noise.</summary>
    public static short[] Heard(string message, int hz, string mode = "FT8")
        => NativeStandInTests.Slot(Ft8Waveform.TrySynthesize(message, hz, mode)!, DigiModes.Resolve(mode).Spec.SlotSamples, -8);

    /// <summary>Plays a message in the next period of the given parity.</summary>
    public DateTimeOffset Send(string message, int hz, Ft8PeriodKind period, string mode = "FT8")
    {
        int slotMs = DigiModes.Resolve(mode).Spec.SlotMillis;
        var at = Ft8SlotClock.SlotStart(DateTimeOffset.UtcNow, slotMs).AddMilliseconds(slotMs);
        if (Ft8SlotClock.PeriodOf(at, slotMs) != period) at = at.AddMilliseconds(slotMs);
        return Station.Bus.Play(Heard(message, hz, mode), at);
    }

    public async ValueTask DisposeAsync()
    {
        await Module.DeactivateAsync();
        await Module.DisposeAsync();
        Station.Dispose();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
