namespace HamCommandCenter.Core;

/// <summary>One captured receive slot at 12 kHz, handed to the decoder.</summary>
public sealed class Ft8SlotCapture
{
    public DateTimeOffset SlotStart { get; init; }
    public Ft8PeriodKind Period { get; init; }
    public short[] Pcm12k { get; init; } = [];

    /// <summary>Samples of <see cref="Pcm12k"/> that hold audio.</summary>
    public int Samples { get; init; }
    public bool Deep { get; init; }

    /// <summary>An early pass on a slot that is still being captured.</summary>
    public bool Early { get; init; }

    /// <summary>Decode budget in ms; 0 = the protocol's default.</summary>
    public int BudgetMs { get; init; }
    public string Mode { get; init; } = "FT8";
}

/// <summary>Slot arithmetic on the UTC clock for every mode's T/R period.</summary>
public static class Ft8SlotClock
{
    public static bool IsFt4(string? mode)
        => string.Equals((mode ?? "").Trim(), "FT4", StringComparison.OrdinalIgnoreCase);

    public static int SlotMillis(string mode) => DigiModes.Resolve(mode).Spec.SlotMillis;

    /// <summary>The boundary at or before t; slots are counted from the Unix epoch, so they
    /// line up with the UTC minute.</summary>
    public static DateTimeOffset SlotStart(DateTimeOffset t, long slotMs)
    {
        long ms = t.ToUnixTimeMilliseconds();
        return DateTimeOffset.FromUnixTimeMilliseconds(ms - ms % Math.Max(1, slotMs));
    }

    /// <summary>Even for the first period of each pair, counted from the minute.</summary>
    public static Ft8PeriodKind PeriodOf(DateTimeOffset start, int slotMs)
        => start.ToUnixTimeMilliseconds() / Math.Max(1, slotMs) % 2 == 0 ? Ft8PeriodKind.Even : Ft8PeriodKind.Odd;

    /// <summary>The same from a time of the UTC day in ms.</summary>
    public static Ft8PeriodKind PeriodOfTimeMs(uint timeMs, int slotMs)
        => timeMs / (uint)Math.Max(1, slotMs) % 2 == 0 ? Ft8PeriodKind.Even : Ft8PeriodKind.Odd;

    public static Ft8PeriodKind Opposite(Ft8PeriodKind period)
        => period == Ft8PeriodKind.Even ? Ft8PeriodKind.Odd : Ft8PeriodKind.Even;

    /// <summary>When a non-FT8 full pass is due: FT4 once its decode minimum is in; Q65 never
    /// inside its own slot, so that only the engine's after-slot Q65 pass runs.</summary>
    public static DateTimeOffset DeepDecodeUtc(DateTimeOffset start, int slotMs, string mode)
    {
        var spec = DigiModes.Resolve(mode).Spec;
        return spec.Q65 is null
            ? start.AddMilliseconds(Math.Min(slotMs, spec.DecodeMinSamples / 12))
            : start.AddMilliseconds(2L * slotMs);
    }

    /// <summary>Time left until the next FT8 15 s boundary.</summary>
    public static TimeSpan UntilNextSlot(DateTimeOffset now)
        => SlotStart(now, 15000).AddMilliseconds(15000) - now;

    public static uint TimeMsOfDay(DateTimeOffset t) => (uint)t.UtcDateTime.TimeOfDay.TotalMilliseconds;
}
