using System;
using System.Collections.Generic;

namespace HamCommandCenter.Core;

/// <summary>
/// Clear-tone TX pick: never land the TX tone on top of a decoded station —
/// a second station there reads as one garbled transmission. A free tone is
/// picked at StepHz raster steps instead.
/// </summary>
public static class Ft8ClearTone
{
    /// <summary>Lowest tone of the default pick range.</summary>
    public const int MinHz = 300;

    /// <summary>Highest tone of the default pick range.</summary>
    public const int MaxHz = 2_700;
    /// <summary>
    /// Any station within 70 Hz of the tone blocks it: 1500 clashes with 1430 but not with 1570.
    /// </summary>
    public const int GuardHz = 70;
    public const int StepHz = 50;

    public static int Clamp(int hz)
    {
        if (hz < MinHz) return MinHz;
        return hz > MaxHz ? MaxHz : hz;
    }

    /// <summary>
    /// Would a transmission at hz stay clear of every occupied carrier?
    /// Entries below 100 Hz or above 4000 Hz are not stations and are ignored.
    /// </summary>
    public static bool IsClear(int hz, IEnumerable<int> occupied)
    {
        foreach (var o in occupied)
        {
            // Values outside 100–4000 Hz are ignored.
            if (o is < 100 or > 4000) continue;
            if (Math.Abs(o - hz) < GuardHz) return false;
        }
        return true;
    }

    /// <summary>
    /// Nearest clear spot to the preferred frequency, spiralling outward by
    /// StepHz within [minHz, maxHz] (MinHz..MaxHz by default); the preferred
    /// frequency, clamped into that window, when everything is occupied.
    /// The window is ordered defensively so the clamp never throws.
    /// </summary>
    public static int Pick(IEnumerable<int> occupied, int preferHz = 1500, int minHz = 0, int maxHz = 0)
    {
        var lo = minHz > 0 ? minHz : MinHz;
        var hi = maxHz > 0 ? maxHz : MaxHz;
        // An inverted window collapses to lo, leaving the search a single point.
        if (hi < lo) hi = lo;
        var prefer = preferHz >= lo && preferHz <= hi ? preferHz : Math.Clamp(preferHz, lo, hi);
        if (IsClear(prefer, occupied)) return prefer;
        // The search alternates up then down, each step 50 Hz further from the preferred tone; at
        // equal distance the higher tone wins.
        for (var step = StepHz; step <= hi - lo; step += StepHz)
        {
            var up = prefer + step;
            if (up <= hi && IsClear(up, occupied)) return up;
            var down = prefer - step;
            if (down >= lo && IsClear(down, occupied)) return down;
        }
        // Nothing clear: fall back to the clamped preferred tone.
        return prefer;
    }
}
