// Stand-in for the station program's module SDK: the declarations the DigiHunter module calls,
// with only the called members. The station program itself is not rebuilt.
using System.Text.Json;

namespace HamCommandCenter.Modules;

/// <summary>Why the desk was entered.</summary>
public enum ActivationReason { Start, Return }

/// <summary>The module's embedded manifest.</summary>
public sealed record ModuleManifest(string Id, string Name, string Version)
{
    public static ModuleManifest Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        string Field(string name) => doc.RootElement.TryGetProperty(name, out var v) ? v.GetString() ?? "" : "";
        return new ModuleManifest(Field("id"), Field("name"), Field("version"));
    }
}

/// <summary>The answer to one panel message.</summary>
public sealed record ModuleReply(bool Failed, string Text)
{
    public static ModuleReply Ok { get; } = new(false, "");
    public static ModuleReply Done(string text) => new(false, text ?? "");
    public static ModuleReply Fail(string text) => new(true, text ?? "");
}

public static class ModuleOps
{
    public static string Unknown(string module, string op) => module + ": unknown op '" + op + "'";
}

/// <summary>A desk module as the station program drives it.</summary>
public abstract class DeskModuleBase : IAsyncDisposable
{
    private StationContext _st;

    protected DeskModuleBase(ModuleManifest manifest) => Manifest = manifest;

    public ModuleManifest Manifest { get; }
    public string Id => Manifest.Id;
    public bool Started => _st is not null;

    /// <summary>The station context handed in on start.</summary>
    protected StationContext St => _st ?? throw new InvalidOperationException(Id + " is not started");

    /// <summary>The host's start: hands in the station and routes this module's PTT drops to it.</summary>
    public async Task StartAsync(StationContext station, CancellationToken ct = default)
    {
        _st = station;
        station.Radio.Ptt.Dropped += (owner, reason) =>
        {
            if (owner == Id) _ = PttDroppedAsync(reason);
        };
        await OnStartAsync(ct).ConfigureAwait(false);
    }

    public virtual Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;

    public Task DeactivateAsync(CancellationToken ct = default) => OnDeactivateAsync(ct);

    public Task PttDroppedAsync(string reason) => OnPttDroppedAsync(reason);

    /// <summary>One panel message {"op": …}: band and mode have their own handlers.</summary>
    public Task<ModuleReply> HandleAsync(string json, CancellationToken ct = default)
    {
        var msg = JsonDocument.Parse(json).RootElement.Clone();
        var op = msg.TryGetProperty("op", out var o) ? o.GetString() ?? "" : "";
        return op switch
        {
            "band" => OnBandAsync(msg, ct),
            "mode" => OnModeAsync(msg, ct),
            _ => OnOpAsync(op, msg, ct)
        };
    }

    public virtual object Snapshot() => null;

    public virtual ValueTask DisposeAsync() => ValueTask.CompletedTask;

    protected virtual Task OnStartAsync(CancellationToken ct) => Task.CompletedTask;
    protected virtual Task OnDeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    protected virtual Task OnPttDroppedAsync(string reason) => Task.CompletedTask;

    protected virtual Task<ModuleReply> OnBandAsync(JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail(ModuleOps.Unknown(Id, "band")));

    protected virtual Task<ModuleReply> OnModeAsync(JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail(ModuleOps.Unknown(Id, "mode")));

    protected virtual Task<ModuleReply> OnOpAsync(string op, JsonElement msg, CancellationToken ct)
        => Task.FromResult(ModuleReply.Fail(ModuleOps.Unknown(Id, op)));
}

/// <summary>Call sign spellings.</summary>
public static class Callsign
{
    /// <summary>Removes the brackets of a hashed call: &lt;K1ABC&gt; → K1ABC.</summary>
    public static string StripHash(string call) => (call ?? "").Trim().Trim('<', '>');

    public static string Canonical(string call) => (call ?? "").Trim().ToUpperInvariant();
}
