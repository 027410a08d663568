// The start: a short console program that does the station program's part and no more. It builds a
// station context from the stand-ins, starts and activates the DigiHunter module and hands it stdin:
// a JSON line is a panel message, "snapshot" prints Snapshot(), "activate"/"deactivate" enter or
// leave the desk, "drop <reason>" has the PTT arbiter drop the module's PTT.
using System.Text.Json;
using Hcc.Module.DigiHunter;
using HamCommandCenter.Modules;

string call = "K1ABC", grid = "FN42", data = Path.Combine(Path.GetTempPath(), "desk");
long freq = 14_074_000;
var rx = new List<string>();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--call": call = args[++i]; break;
        case "--grid": grid = args[++i]; break;
        case "--data": data = args[++i]; break;
        case "--freq": freq = long.Parse(args[++i]); break;
        case "--rx":
            while (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) rx.Add(args[++i]);
            break;
    }
}

using var station = new StationStandIn(call, grid, data, freq);
station.Context.Flashed += text => Console.WriteLine("flash: " + text);
foreach (var wav in rx) station.Bus.Play(wav);

var module = new DigiHunterModule();
await module.StartAsync(station.Context);
await module.ActivateAsync(ActivationReason.Start, CancellationToken.None);
var json = new JsonSerializerOptions { WriteIndented = true };
Console.WriteLine("ready: " + module.Manifest.Name + " " + module.Manifest.Version);

string line;
while ((line = Console.ReadLine()) is not null)
{
    line = line.Trim();
    if (line.StartsWith('{'))
    {
        var reply = await module.HandleAsync(line);
        Console.WriteLine((reply.Failed ? "fail: " : "ok: ") + reply.Text);
    }
    else if (line == "snapshot") Console.WriteLine(JsonSerializer.Serialize(module.Snapshot(), json));
    else if (line == "activate") await module.ActivateAsync(ActivationReason.Return, CancellationToken.None);
    else if (line == "deactivate") await module.DeactivateAsync();
    else if (line.StartsWith("drop", StringComparison.Ordinal)) station.Ptt.Drop(module.Id, line[4..].Trim());
}

await module.DeactivateAsync();
await module.DisposeAsync();
