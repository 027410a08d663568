namespace HamCommandCenter.Core;

/// <summary>Значения по умолчанию для декодера FT8.</summary>
public static class Ft8DecodeLimits
{
    public const int DefaultLowHz = 50;
    public const int DefaultHighHz = 3080;
    public const int DefaultThreads = 12;

    /// <summary>
    /// Приводит слот к фиксированной длине: 180 000 отсчётов для FT8, 90 000 для FT4.
    /// Лишнее отрезается справа, недобор дополняется нулями справа.
    /// </summary>
    public static short[] PadSlot(ReadOnlySpan<short> pcm, string? protocol = null)
    {
        // Slot lengths follow the 12 kHz rate: 180000 samples is 15 s for FT8, 90000 is 7.5 s for
        // FT4.
        int expected = Ft8SlotClock.IsFt4(protocol) ? Ft8Frames.Ft4SlotSamples : Ft8Frames.SlotSamples;
        if (pcm.Length == expected)
            return pcm.ToArray();
        // A new array starts zeroed, so a short slot is padded with silence on the right.
        short[] fixedLen = new short[expected];
        pcm.Slice(0, Math.Min(pcm.Length, expected)).CopyTo(fixedLen);
        return fixedLen;
    }
}
