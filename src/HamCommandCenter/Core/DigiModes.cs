using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>The slot profile and limits of one operating mode.</summary>
public sealed record DigiModeSpec
{
    public string Name { get; init; } = "FT8";
    public int SlotMillis { get; init; } = 15000;

    /// <summary>A whole slot at 12 kHz.</summary>
    public int SlotSamples { get; init; } = Ft8Frames.SlotSamples;

    /// <summary>A full decode waits for at least this many samples (FT8: 12.6 s; Q65: the
    /// waveform after its 0.5 s start).</summary>
    public int DecodeMinSamples { get; init; } = 151200;
    public uint TrPeriodSeconds { get; init; } = 15;

    /// <summary>The Q65 submode; null for FT8 and FT4.</summary>
    public Q65Mode? Q65 { get; init; }

    public int ClampRxDf(int hz) => Math.Clamp(hz, 100, 4000);
    public int ClampTxDf(int hz) => Math.Clamp(hz, Ft8ClearTone.MinHz, Ft8ClearTone.MaxHz);
}

/// <summary>Resolves a mode name to its implementation and slot profile.</summary>
public static class DigiModes
{
    public static readonly IDigiMode Ftx = new FtxDigiMode();
    public static readonly IDigiMode Q65 = new Q65DigiMode();

    /// <summary>Unknown or empty names resolve to FT8.</summary>
    public static (IDigiMode Mode, DigiModeSpec Spec) Resolve(string? mode)
    {
        var text = mode ?? "";
        var digi = Q65Mode.IsQ65(text) ? Q65 : Ftx;
        return (digi, digi.Parse(text));
    }
}

/// <summary>FT8 and FT4: the 77-bit FTX family of the native hcc_ft8 library.</summary>
public sealed class FtxDigiMode : IDigiMode
{
    static readonly DigiModeSpec Ft8 = new();
    static readonly DigiModeSpec Ft4 = new()
    {
        Name = "FT4", SlotMillis = 7500, SlotSamples = Ft8Frames.Ft4SlotSamples, DecodeMinSamples = 75600, TrPeriodSeconds = 7
    };

    public string Family => "FTX";

    public DigiModeSpec Parse(string text) => Ft8SlotClock.IsFt4(text) ? Ft4 : Ft8;

    public void ApplyDecoder(IFt8Dsp dsp, DigiModeSpec spec)
    {
        dsp.SetQ65(null);
        dsp.SetProtocol(spec.Name == "FT4" ? FtxProtocol.Ft4 : FtxProtocol.Ft8);
    }

    public short[] Synthesize(string message, int audioHz, DigiModeSpec spec)
        => Ft8Waveform.SynthesizeFtx(message, audioHz, spec.Name == "FT4");
}

/// <summary>Q65 on the native hcc_q65 library.</summary>
public sealed class Q65DigiMode : IDigiMode
{
    public string Family => "Q65";

    public DigiModeSpec Parse(string text)
    {
        var q = Q65Mode.Parse(text);
        int samples = q.PeriodSeconds * Ft8Frames.SampleRate;
        return new DigiModeSpec
        {
            Name = q.Name, SlotMillis = q.PeriodSeconds * 1000, SlotSamples = samples,
            DecodeMinSamples = Math.Min(samples, 6000 + q.WaveSamples), TrPeriodSeconds = (uint)q.PeriodSeconds, Q65 = q
        };
    }

    public void ApplyDecoder(IFt8Dsp dsp, DigiModeSpec spec)
    {
        dsp.SetProtocol(FtxProtocol.Q65);
        dsp.SetQ65(spec.Q65);
    }

    public short[] Synthesize(string message, int audioHz, DigiModeSpec spec)
        => spec.Q65 is { } q ? Ft8Waveform.SynthesizeQ65(message, audioHz, q) : null;
}

/// <summary>A Q65 submode: T/R period in seconds and tone-spacing letter A–E, named like Q65-60A.</summary>
public readonly record struct Q65Mode(int PeriodSeconds, char Letter)
{
    static readonly int[] Periods = [15, 30, 60, 120, 300];

    /// <summary>Samples of one symbol at 12 kHz, by period.</summary>
    public int SymbolSamples => PeriodSeconds switch
    {
        15 => 1800, 30 => 3600, 120 => 16000, 300 => 41472, _ => 7200
    };

    /// <summary>85 channel symbols.</summary>
    public int WaveSamples => 85 * SymbolSamples;

    public string Name => "Q65-" + PeriodSeconds.ToString(CultureInfo.InvariantCulture) + Letter;

    public static bool IsQ65(string mode)
        => (mode ?? "").Trim().StartsWith("Q65", StringComparison.OrdinalIgnoreCase);

    /// <summary>"Q65-60A", "Q65-30B", "Q65"; a missing or unknown period is 60 s, a missing letter A.</summary>
    public static Q65Mode Parse(string mode)
    {
        var rest = (mode ?? "").Trim().ToUpperInvariant();
        rest = rest.StartsWith("Q65", StringComparison.Ordinal) ? rest[3..].TrimStart('-', ' ') : "";
        int digits = 0;
        while (digits < rest.Length && char.IsDigit(rest[digits])) digits++;
        int period = int.TryParse(rest[..digits], NumberStyles.None, CultureInfo.InvariantCulture, out var p)
                     && Periods.Contains(p) ? p : 60;
        char letter = digits < rest.Length && rest[digits] is >= 'A' and <= 'E' ? rest[digits] : 'A';
        return new Q65Mode(period, letter);
    }
}
