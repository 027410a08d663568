namespace HamCommandCenter.Core;

public enum Ft8CallPick { First, Best }

public enum Ft8OpMode { Normal, Hound, Fox, SuperHound, SuperFox }

/// <summary>Periodo respecto a UTC: PAR o IMPAR.</summary>
public enum Ft8PeriodKind { Even, Odd }

public static class Ft8Frames
{
    /// <summary>Receive, decode and transmit audio all run at 12 kHz.</summary>
    public const int SampleRate = 12000;
    /// <summary>
    /// At 12 kHz a 15 s slot is 180000 samples and a 60 s capture is 720000.
    /// </summary>
    public const int SlotSamples = SampleRate * 15;
    public const int CaptureSlotSamples = SampleRate * 60;
    public const int SymbolSamples = 1920;    // 1920 @ 12 kHz
    /// <summary>
    /// 79 symbols × 1920 = 151680 samples, about 12.64 s, which fits inside the 15 s slot.
    /// </summary>
    public const int WaveformSamples = SymbolSamples * 79;

    public const int Ft4SymbolSamples = 576;    // 48 ms/símbolo @ 12 kHz
    public const int Ft4SlotSamples = SampleRate * 15 / 2;
    /// <summary>
    /// 105 symbols × 576 = 60480 samples (5.04 s) inside a 7.5 s slot of 90000.
    /// </summary>
    public const int Ft4WaveformSamples = Ft4SymbolSamples * 105;
}
