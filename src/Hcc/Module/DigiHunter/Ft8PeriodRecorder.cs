/*
 * Saves one received period per Write call into a folder named by the session start time, band and
 * mode. Each call writes three files named by the slot start time: a 12 kHz mono PCM16 WAV, a text
 * listing of the decodes sorted by frequency, and indented JSON metadata. Done and Decodes count
 * only completed writes, and once Done reaches Periods every further call returns an empty string
 * without touching the disk.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Hcc.Module.DigiHunter;

/// <summary>Copia de cada PERIODO: un WAV PCM16 mono a 12 kHz, un TXT con los
/// decodificados y un JSON con metadatos.</summary>
public sealed class Ft8PeriodRecorder
{
    public const int DefaultPeriods = 240;
    public const int MaxPeriods = 960;
    public const int SampleRate = 12000;

    public Ft8PeriodRecorder(string root, DateTimeOffset startedUtc,
        string band, long dialHz, string mode, int periods)
    {
        Band = band;
        DialHz = dialHz;
        Mode = mode;
        // Zero or negative falls back to 240, then the value is clamped to 1..960, so 5000 becomes
        // 960 and -3 becomes 240.
        Periods = Math.Clamp(periods <= 0 ? DefaultPeriods : periods, 1, MaxPeriods);
        // An empty band is replaced by the word "band" so the folder name never contains an empty
        // segment.
        Folder = Path.Combine(root,
            startedUtc.UtcDateTime.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
            $"-{(band.Length > 0 ? band : "band")}-{mode}");
    }

    public string Folder { get; }
    public string Band { get; }
    public long DialHz { get; }
    public string Mode { get; }
    public int Periods { get; }
    public int Done { get; private set; }
    public int Decodes { get; private set; }
    public bool Full => Done >= Periods;

    /// <summary>Una línea decodificada del periodo: SNR dt Hz mensaje (° = por memoria).</summary>
    public readonly record struct Line(int Snr, double Dt, int Hz, string Message, bool FromMemory);

    /// <summary>Escribe WAV + TXT + JSON del periodo y devuelve la ruta del WAV
    /// ("" si no se grabó).</summary>
    public string Write(DateTimeOffset slotStartUtc, ReadOnlySpan<short> pcm,
        IReadOnlyList<Line> lines, int lowHz, int highHz)
    {
        // Fewer than 12000 samples (one second) is treated as a gap and is neither written nor
        // counted.
        if (pcm.Length < SampleRate || Full) return "";    // menos de 1 s = hueco, no un periodo
        Directory.CreateDirectory(Folder);
        var stem = slotStartUtc.UtcDateTime.ToString("yyMMdd_HHmmss", CultureInfo.InvariantCulture);
        var wav = Path.Combine(Folder, stem + ".wav");

        using (var fs = File.Create(wav))
        using (var w = new BinaryWriter(fs, Encoding.ASCII))
        {
            // The data size is two bytes per sample, and the RIFF size of 36 + data covers
            // everything after the first 8 bytes, so 180000 samples (15 s) gives 360000 and
            // 360036.
            int data = pcm.Length * 2;
            w.Write("RIFF"u8);
            w.Write(36 + data);
            w.Write("WAVEfmt "u8);
            w.Write(16);
            w.Write((short)1);                 // PCM
            w.Write((short)1);                 // mono
            w.Write(SampleRate);
            w.Write(SampleRate * 2);           // byte rate
            // Block align is 2 bytes (one 16-bit mono sample), followed by 16 bits per sample.
            w.Write((short)2); w.Write((short)16);
            w.Write("data"u8);
            w.Write(data);
            // BinaryWriter writes each short little-endian, which matches the byte order WAV
            // requires.
            foreach (var s in pcm) w.Write(s);
        }

        var ic = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.AppendLine($"# {slotStartUtc.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", ic)} UTC  " +
                      $"{(DialHz / 1000.0).ToString("0.000", ic)} kHz {Mode}  {lowHz}-{highHz} Hz  {lines.Count} decodificados (° = por memoria)");
        // Lines are sorted by audio frequency, with SNR, dt and Hz right-aligned to widths 4, 6
        // and 6, and ° marks lines decoded from memory.
        foreach (var l in lines.OrderBy(l => l.Hz))
            sb.AppendLine($"{l.Snr.ToString(ic).PadLeft(4)} {l.Dt.ToString("0.0", ic).PadLeft(6)} {l.Hz.ToString(ic).PadLeft(6)}" +
                (l.FromMemory ? " ° " : "   ") + l.Message.Trim());
        // UTF-8 without a byte order mark, which still encodes the non-ASCII ° mark correctly.
        File.WriteAllText(Path.Combine(Folder, stem + ".copia.txt"), sb.ToString(),
            new UTF8Encoding(false));

        // The anonymous type's property names become the JSON keys as written, and seconds is
        // rounded to two decimals, so 180000 samples gives 15.
        var meta = new
        {
            utc = slotStartUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", ic),
            seconds = Math.Round(pcm.Length / (double)SampleRate, 2),
            dialHz = DialHz,
            band = Band,
            mode = Mode,
            lowHz,
            highHz,
            decoded = lines.Count,
            fromMemory = lines.Count(l => l.FromMemory),
        };
        File.WriteAllText(Path.Combine(Folder, stem + ".json"),
            JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }),
            new UTF8Encoding(false));
        // The counters advance only after all three files are written, so an exception during a
        // write leaves Done and Decodes unchanged.
        Done += 1;
        Decodes += lines.Count;
        return wav;
    }
}
