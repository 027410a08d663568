using System.Text.Json;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace Hcc.Module.DigiHunter;

public sealed partial class DigiHunterModule
{
    /// <summary>
    ///     The Tx watchdog in minutes, 0 for off.
    /// </summary>
    private int WatchdogMinutes()
    {
        // Missing or unreadable values mean 6 minutes; the result is held to 0..60.
        return Math.Clamp(Int(St.Store.Get("watchdogMin", ""), 6), 0, 60);
    }
}
