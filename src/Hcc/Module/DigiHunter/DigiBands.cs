/*
 * Holds a fixed table of amateur bands, with edges and FT8/FT4 dial frequencies in Hz, plus static
 * lookups over it. Band names from callers go through Norm before Find compares them, so text like
 * " 20 M" or "20" matches "20m". DialHz, HasDial and BandsFor pick the FT4 column only for the
 * mode "FT4" and the FT8 column otherwise. KeepsDial combines NameOf and Norm to check whether a
 * current dial still fits a band and mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Hcc.Module.DigiHunter;

public static class DigiBands
{
    /// Band edges with FT8 and FT4 dial frequencies.
    /// Dial of 0 = no such FT mode on that band.
    public static readonly IReadOnlyList<Band> All = new Band[]
    {
        new("2200m", 135_700, 137_800, 136_000, 0),
        new("630m", 472_000, 479_000, 474_200, 0),
        new("160m", 1_800_000, 2_000_000, 1_840_000, 0),
        new("80m", 3_500_000, 4_000_000, 3_573_000, 3_575_000),
        new("60m", 5_350_000, 5_450_000, 5_357_000, 5_352_500),
        new("40m", 7_000_000, 7_300_000, 7_074_000, 7_047_500),
        new("30m", 10_100_000, 10_150_000, 10_136_000, 10_140_000),
        new("20m", 14_000_000, 14_350_000, 14_074_000, 14_080_000),
        new("17m", 18_068_000, 18_168_000, 18_100_000, 18_104_000),
        new("15m", 21_000_000, 21_450_000, 21_074_000, 21_140_000),
        new("12m", 24_890_000, 24_990_000, 24_915_000, 24_919_000),
        new("10m", 28_000_000, 29_700_000, 28_074_000, 28_180_000),
        new("6m", 50_000_000, 54_000_000, 50_313_000, 50_318_000),
        new("4m", 69_000_000, 71_000_000, 70_154_000, 70_160_000),
        new("2m", 144_000_000, 148_000_000, 144_174_000, 144_170_000),
        new("1.25m", 219_000_000, 225_000_000, 222_174_000, 0),
        new("70cm", 420_000_000, 450_000_000, 432_174_000, 432_170_000),
        new("33cm", 902_000_000, 928_000_000, 902_200_000, 0),
        new("23cm", 1_240_000_000, 1_300_000_000, 1_296_174_000, 0),
    };

    /// <summary>
    /// LowHz is inclusive and HighHz exclusive when NameOf matches a frequency.
    /// </summary>
    public sealed record Band(string Name, long LowHz, long HighHz,
        long Ft8DialHz, long Ft4DialHz);

    /// Band name for any receiver frequency, or "" when outside all
    /// listed allocations.
    public static string NameOf(long hz)
    {
        // The first band containing hz wins; the upper edge is excluded, so 14_350_000 yields "".
        foreach (var b in All)
            if (hz >= b.LowHz && hz < b.HighHz) return b.Name;
        return "";
    }

    public static Band? Find(string name)
    {
        // "70" normalizes to "70m", which no entry has, so it returns null; "70CM" matches "70cm".
        var want = Norm(name);
        foreach (var b in All)
            if (string.Equals(b.Name, want, StringComparison.OrdinalIgnoreCase))
                return b;
        return null;
    }

    public static string Norm(string name)
    {
        string s = (name ?? "").Trim().Replace(" ", "", StringComparison.Ordinal)
            .ToLowerInvariant();
        if (s.Length == 0) return "";
        // A trailing digit gets "m" appended, so "20" becomes "20m" and "1.25" becomes "1.25m",
        // while "70cm" stays unchanged.
        if (char.IsDigit(s[^1])) s += "m";
        return s;
    }

    public static long DialHz(string band, string mode)
    {
        var b = Find(band);
        if (b is null) return 0;
        // Any mode other than FT4, including empty or unknown text, gets the FT8 dial, which may
        // be 0.
        return IsFt4(mode) ? b.Ft4DialHz : b.Ft8DialHz;
    }

    public static bool HasDial(string band, string mode) => DialHz(band, mode) > 0;

    /// <summary>
    /// Names come back in table order, from the lowest band upward.
    /// </summary>
    public static string[] BandsFor(string mode)
        => All.Where(b => (IsFt4(mode) ? b.Ft4DialHz : b.Ft8DialHz) > 0)
              .Select(b => b.Name).ToArray();

    public static bool IsFt4(string mode)
        => string.Equals((mode ?? "").Trim(), "FT4", StringComparison.OrdinalIgnoreCase);

    public static bool TryMode(string text, out string mode)
    {
        string u = (text ?? "").Trim().ToUpperInvariant();
        // On success, mode is upper-cased ("ft4" gives "FT4"); otherwise it is "" and the result
        // is false.
        mode = u is "FT8" or "FT4" ? u : "";
        return mode.Length > 0;
    }

    /// True when the dial lies on the given band and the requested
    /// mode is the same as the previous one.
    public static bool KeepsDial(string previousMode, string requested,
        string band, long dialHz)
    {
        // A zero dial fails at once; the mode comparison ignores case but does not trim.
        return dialHz > 0
            && string.Equals(NameOf(dialHz), Norm(band), StringComparison.OrdinalIgnoreCase)
            && string.Equals(previousMode, requested, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The value is divided as a double and printed with one decimal and a dot separator, so
    /// 14_074_000 gives "14074.0".
    /// </summary>
    public static string Khz(long hz) => (hz / 1000.0).ToString("0.0",
        System.Globalization.CultureInfo.InvariantCulture);
}
