/*
 * Checks the synthesizer and decoder round trip directly, without the module. Slot builds a
 * slot-length PCM buffer with the waveform at sample 6000 in Gaussian noise. Each test sets up an
 * HccFt8Dsp from DigiModes for the mode, then decodes that buffer and checks the text, offset, SNR
 * and timing. The Q65 test feeds two noisy periods in order to show that averaging is stateful and
 * that clearing it resets it.
 */
using HamCommandCenter.Core;
using Xunit;

namespace HamCommandCenter.Tests;

/// <summary>The engine's synthesis and decode through the native stand-in.</summary>
public class NativeStandInTests
{
    /// <summary>The waveform at 0.5 s into a silent slot, scaled and buried in white noise for the
    /// wanted SNR in 2500 Hz.</summary>
    internal static short[] Slot(short[] wave, int slotSamples, double snrDb, int seed = 1)
    {
        var rng = new Random(seed);
        const double amp = 600;
        // The sine power amp²/2 is divided by the wanted SNR, then spread over the 6000 Hz
        // half-band instead of 2500 Hz. At -8 dB, 180000/0.158/0.417 gives sigma ≈ 1651.
        double sigma = Math.Sqrt(amp * amp / 2 / Math.Pow(10, snrDb / 10) / (2500.0 / 6000));
        var pcm = new short[slotSamples];
        for (int i = 0; i < pcm.Length; i++)
        {
            // Box-Muller normal sample. 1 - NextDouble keeps Log away from zero.
            double g = Math.Sqrt(-2 * Math.Log(1 - rng.NextDouble())) * Math.Cos(2 * Math.PI * rng.NextDouble());
            int w = i - 6000;
            // Outside the waveform's span only noise is written. The sum is clamped to the short
            // range.
            double s = w >= 0 && w < wave.Length ? wave[w] * amp / 28000 : 0;
            pcm[i] = (short)Math.Clamp(s + g * sigma, short.MinValue, short.MaxValue);
        }
        return pcm;
    }

    [Theory]
    [InlineData("FT8", "CQ K1ABC FN42", 1200)]
    [InlineData("FT4", "K1ABC W9XYZ R-07", 800)]
    [InlineData("Q65-30A", "W9XYZ K1ABC FN42", 1000)]
    public void SynthesizedSlotDecodesBackToItsText(string mode, string message, int hz)
    {
        var wave = Ft8Waveform.TrySynthesize(message, hz, mode);
        Assert.NotNull(wave);
        var (digi, spec) = DigiModes.Resolve(mode);
        var dsp = new HccFt8Dsp();
        digi.ApplyDecoder(dsp, spec);
        dsp.SetQ65Decode(hz, 50, -1);
        // A single decode at -8 dB must land within 5 Hz, within -12 to -4 dB and within ±0.3 s.
        var hits = dsp.DecodeSlot(Slot(wave, spec.SlotSamples, -8));
        var hit = Assert.Single(hits);
        Assert.Equal(message, hit.Message);
        Assert.InRange(hit.FreqHz, hz - 5, hz + 5);
        Assert.InRange(hit.Snr, -12, -4);
        Assert.InRange(hit.Dt, -0.3, 0.3);
        Assert.Equal(10, hit.Payload!.Length);
    }

    [Fact]
    public void Q65AveragingDecodesPeriodsTooWeakAlone()
    {
        var wave = Ft8Waveform.TrySynthesize("K1ABC JA1QRZ PM95", 1000, "Q65-15A");
        // Same waveform, different noise seeds, so averaging adds signal but not the same noise.
        var periods = new[] { Slot(wave, 180000, -24, 1), Slot(wave, 180000, -24, 2) };
        var dsp = new HccFt8Dsp();
        DigiModes.Q65.ApplyDecoder(dsp, DigiModes.Resolve("Q65-15A").Spec);
        dsp.SetQ65Decode(1000, 50, -1);
        Assert.All(periods, p => Assert.Empty(dsp.DecodeSlot(p)));

        dsp.SetQ65Average(true);
        // With averaging on, the first period alone still gives nothing, and the second decodes
        // from the sum.
        Assert.Empty(dsp.DecodeSlot(periods[0]));
        Assert.Equal("K1ABC JA1QRZ PM95", Assert.Single(dsp.DecodeSlot(periods[1])).Message);
        // A cleared average starts over: the second period alone is too weak again.
        dsp.ClearQ65Average();
        Assert.Empty(dsp.DecodeSlot(periods[1]));
    }

    [Fact]
    public void MessageTheToolCannotPackGivesNoWaveform()
    {
        // Text too long to pack yields null, while short free text synthesizes.
        Assert.Null(Ft8Waveform.TrySynthesize("THIS IS WAY TOO LONG FOR FT8", 1500));
        Assert.NotNull(Ft8Waveform.TrySynthesize("TNX 73 GL", 1500));
    }
}
