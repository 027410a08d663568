namespace HamCommandCenter.Core;

public sealed partial class Ft8AudioEngine
{
    /// <summary>The receive or transmit meter from one block's peak, 0–100; an empty block
    /// means that side is idle.</summary>
    private void NoteVu(bool rx, ReadOnlySpan<short> pcm)
    {
        int peak = 0;
        foreach (var s in pcm)
        {
            int a = s < 0 ? -s : s;
            if (a > peak) peak = a;
        }
        int level = Ft8AudioLevel.Clamp((int)Math.Round(peak * 100.0 / 32767));
        lock (_gate)
        {
            if (rx) _rxVu = level;
            else _txVu = level;
            _vuTick = Environment.TickCount64;
        }
    }
}

/// <summary>Drive and meter levels on a 0–100 scale.</summary>
public static class Ft8AudioLevel
{
    public static int Clamp(int level) => Math.Clamp(level, 0, 100);

    /// <summary>Scales the samples by the drive level in per cent.</summary>
    public static void ApplyTxDrive(Span<short> pcm, int level)
    {
        double gain = Clamp(level) / 100.0;
        for (int i = 0; i < pcm.Length; i++)
            pcm[i] = (short)Math.Round(pcm[i] * gain);
    }
}

/// <summary>Sample-rate conversion of the receive audio.</summary>
public static class Ft8Pcm
{
    /// <summary>48 kHz to 12 kHz: each output sample is the mean of four inputs (a low-pass
    /// that keeps the FT band), then every fourth is kept. Returns the count written.</summary>
    public static int Decimate4(ReadOnlySpan<short> src48k, Span<short> dest12k)
    {
        int n = Math.Min(src48k.Length / 4, dest12k.Length);
        for (int i = 0; i < n; i++)
        {
            var s = src48k.Slice(i * 4, 4);
            dest12k[i] = (short)((s[0] + s[1] + s[2] + s[3]) / 4);
        }
        return n;
    }
}

/// <summary>The waterfall's noise floor in dB, followed slowly from hop to hop.</summary>
public sealed class Ft8SpectrumAgc
{
    public double FloorDb { get; private set; } = double.NaN;

    internal void Track(double medianDb)
        => FloorDb = double.IsNaN(FloorDb) ? medianDb : FloorDb + (medianDb - FloorDb) * 0.1;
}

/// <summary>One waterfall line: 0–3000 Hz as display levels 0–100 above the noise floor.</summary>
public static class Ft8Spectrum
{
    public const double TopHz = 3000;

    public static void Fill(ReadOnlySpan<short> pcm12k, int[] spec, Ft8SpectrumAgc agc)
    {
        int n = 256;
        while (n * 2 <= pcm12k.Length) n *= 2;
        if (pcm12k.Length < n || spec.Length == 0) return;
        var re = new double[n];
        var im = new double[n];
        var window = pcm12k[^n..];
        for (int i = 0; i < n; i++)
            re[i] = window[i] * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / (n - 1)));
        Fft(re, im);
        var db = new double[spec.Length];
        double binHz = 12000.0 / n;
        for (int c = 0; c < spec.Length; c++)
        {
            int lo = (int)(c * TopHz / spec.Length / binHz), hi = Math.Max(lo, (int)((c + 1) * TopHz / spec.Length / binHz) - 1);
            double p = 0;
            for (int b = lo; b <= hi && b < n / 2; b++) p = Math.Max(p, re[b] * re[b] + im[b] * im[b]);
            db[c] = 10 * Math.Log10(p + 1e-9);
        }
        var sorted = (double[])db.Clone();
        Array.Sort(sorted);
        agc.Track(sorted[sorted.Length / 2]);
        // The floor sits at 10; 36 dB above it reaches the top.
        for (int c = 0; c < spec.Length; c++)
            spec[c] = Math.Clamp((int)Math.Round(10 + (db[c] - agc.FloorDb) * 2.5), 0, 100);
    }

    /// <summary>In-place radix-2 FFT.</summary>
    static void Fft(double[] re, double[] im)
    {
        int n = re.Length;
        for (int i = 1, j = 0; i < n; i++)
        {
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1) j ^= bit;
            j ^= bit;
            if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
        }
        for (int len = 2; len <= n; len <<= 1)
        {
            double a = -2 * Math.PI / len;
            for (int i = 0; i < n; i += len)
                for (int k = 0; k < len / 2; k++)
                {
                    double wr = Math.Cos(a * k), wi = Math.Sin(a * k);
                    int u = i + k, v = u + len / 2;
                    double tr = re[v] * wr - im[v] * wi, ti = re[v] * wi + im[v] * wr;
                    re[v] = re[u] - tr; im[v] = im[u] - ti;
                    re[u] += tr; im[u] += ti;
                }
        }
    }
}
