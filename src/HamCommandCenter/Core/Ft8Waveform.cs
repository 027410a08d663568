/*
 * Produces 16-bit PCM transmit audio for a digital-mode message at a chosen audio offset.
 * TrySynthesize normalizes the input, consults an optional readiness override and passes the
 * message to the IDigiMode that DigiModes resolves. The FT8/FT4 and Q65 paths pack the text into a
 * 10-byte payload, expand it to one tone per symbol and let the native encoder write samples into
 * a pinned array. Each of those steps returns null when it fails. SynthesizeFsk builds a plain FSK
 * tone sequence in managed code without the native library.
 */
namespace HamCommandCenter.Core;

/// <summary>Transmit waveform synthesis for the digital modes.</summary>
public static class Ft8Waveform
{
    /// <summary>Test seam: when set, replaces the native-library probe.</summary>
    internal static Func<bool>? NativeReady
    {
        // Backed by an AsyncLocal, so an override set in one async flow (a test, for instance) is
        // seen only by code in that flow and its children, not by parallel callers.
        get => NativeReadyLocal.Value;
        set => NativeReadyLocal.Value = value;
    }

    public static short[]? TrySynthesize(string message, int audioHz, string? mode = null)
    {
        if (string.IsNullOrWhiteSpace(message)) return null;
        // Offsets below 100 Hz are replaced, not clamped: audioHz 50 becomes 1500.
        if (audioHz < 100) audioHz = 1500;

        Func<bool>? native = NativeReady;
        // An override that returns false stops synthesis here; with no override set, the resolved
        // mode is always called.
        if (native is not null && !native())
            return null;

        (IDigiMode digi, DigiModeSpec spec) = DigiModes.Resolve(mode);
        return digi.Synthesize(message, audioHz, spec);
    }

    /// <summary>FT8/FT4 PCM from the native encoder; null when the library is missing.</summary>
    internal static unsafe short[]? SynthesizeFtx(string message, int audioHz, bool ft4)
    {
        try
        {
            // Only a missing native library or a missing export becomes null; any other exception
            // from the native path reaches the caller.
            return SynthesizeNative(message, audioHz, ft4);
        }
        catch (DllNotFoundException)
        {
            return null;
        }
        catch (EntryPointNotFoundException)
        {
            return null;
        }
    }

    /// <summary>Q65 PCM from the native encoder.</summary>
    internal static unsafe short[]? SynthesizeQ65(string message, int audioHz, Q65Mode mode)
    {
        if (!HccQ65Native.Available) return null;

        byte* payload = stackalloc byte[10];
        // A nonzero return from any native step means failure; 10 bytes hold the 77-bit packed
        // payload.
        if (HccQ65Native.Pack77(message, payload) != 0) return null;

        byte* itone = stackalloc byte[85];
        if (HccQ65Native.EncodeTones(payload, itone) != 0) return null;

        int nWave = HccQ65Native.WaveSamples(mode.PeriodSeconds, mode.Letter);
        // A non-positive count from the native library falls back to the mode's own sample count.
        if (nWave <= 0) nWave = mode.WaveSamples;

        short[] wave = new short[nWave];
        fixed (short* p = wave)
        {
            int n = HccQ65Native.Synthesize(itone, mode.PeriodSeconds, mode.Letter, audioHz, Ft8Frames.SampleRate, p, wave.Length);
            if (n <= 0) return null;
            // The array is pinned for the native write and trimmed when fewer samples come back
            // than were allotted.
            if (n < wave.Length) Array.Resize(ref wave, n);
            return wave;
        }
    }

    private static readonly AsyncLocal<Func<bool>?> NativeReadyLocal = new();

    // packed[10] -> itone[79] (FT8) or itone[105] (FT4) -> wave. length = slot samples for mode.
    private static unsafe short[]? SynthesizeNative(string message, int audioHz, bool ft4)
    {
        // An override, when set, replaces the probe entirely; Ft8LibNative.Probe is called only
        // when there is none.
        bool ready = NativeReady?.Invoke() ?? Ft8LibNative.Probe();
        if (!ready) return null;

        byte* packed = stackalloc byte[10];
        if (HccFt8Native.Pack77(message, packed) != 0) return null;

        if (ft4)
        {
            byte* itone4 = stackalloc byte[105];
            if (HccFt8Native.EncodeTonesFt4(packed, itone4) != 0) return null;

            short[] wave = new short[Ft8Frames.Ft4WaveformSamples];
            fixed (short* p = wave)
            {
                int n = HccFt8Native.SynthesizeFt4(itone4, audioHz, Ft8Frames.SampleRate, p, wave.Length);
                if (n <= 0) return null;
                if (n < wave.Length) Array.Resize(ref wave, n);
                return wave;
            }
        }

        byte* itone = stackalloc byte[79];
        if (HccFt8Native.EncodeTones(packed, itone) != 0) return null;

        // 151680 = 12.64 s @ 12 kHz
        {
            short[] wave = new short[Ft8Frames.WaveformSamples];
            fixed (short* p = wave)
            {
                int n = HccFt8Native.Synthesize(itone, audioHz, Ft8Frames.SampleRate, p, wave.Length);
                if (n <= 0) return null;
                if (n < wave.Length) Array.Resize(ref wave, n);
                return wave;
            }
        }
    }

    internal static short[]? SynthesizeFsk(string message, int audioHz, bool ft4 = false)
    {
        int symbols = ft4 ? 105 : 79;
        int sps = ft4 ? Ft8Frames.Ft4SymbolSamples : Ft8Frames.SymbolSamples;

        byte[] tones = new byte[symbols];
        // .NET randomizes string hash codes per process, so a message maps to the same tones only
        // within one run.
        uint h = (uint)StringComparer.Ordinal.GetHashCode(message);
        int mask = ft4 ? 0b11 : 0b111;
        for (int i = 0; i < tones.Length; i++)
            tones[i] = (byte)((h >> (i % 8)) & mask);

        short[] wave = new short[symbols * sps];
        double phase = 0;
        double spacing = ft4 ? 20.833 : 6.25;
        for (int i = 0; i < wave.Length; i++)
        {
            byte tone = tones[i / sps];
            double f = audioHz + (tone * spacing);
            // Phase carries across symbols instead of restarting, so tone changes have no phase
            // jump; for example, FT8 tone 7 at audioHz 1500 plays 1500 + 7 × 6.25 = 1543.75 Hz.
            phase += 2 * Math.PI * f / Ft8Frames.SampleRate;
            wave[i] = (short)(Math.Sin(phase) * 28_000);
        }

        return wave;
    }
}
