using System.Text;

namespace HamCommandCenter.Core;

/// <summary>One decoded message as the native decoder reported it.</summary>
public sealed class Ft8NativeHit
{
    public string Message { get; init; } = "";

    /// <summary>The packed 77-bit message (10 bytes), or null when the decoder gave none.</summary>
    public byte[]? Payload { get; init; }

    /// <summary>0 = clean; 1 = low confidence; 2 = found through a memory hint.</summary>
    public int LdpcErrors { get; init; }
    public float FreqHz { get; init; }
    public float Dt { get; init; }
    public int Snr { get; init; }
}

/// <summary>One line of the band activity table.</summary>
public sealed class DecodeTick
{
    public string Id { get; set; } = "";

    /// <summary>Start of the slot the line was heard in (UTC).</summary>
    public DateTimeOffset Time { get; init; }

    /// <summary>The same as ms of the UTC day.</summary>
    public uint TimeMs { get; init; }
    public string Message { get; init; } = "";

    /// <summary>The station that sent the message.</summary>
    public string DxCall { get; init; } = "";
    public string Grid { get; init; } = "";
    public int Snr { get; init; }
    public int DfHz { get; init; }
    public double Dt { get; init; }
    public bool IsNew { get; set; } = true;
    public bool OffAir { get; init; }
    public bool LowConfidence { get; init; }
    public bool FromMemory { get; init; }
}

/// <summary>Native hits to managed hits and table lines.</summary>
public static class Ft8DecodeMapper
{
    public static unsafe Ft8NativeHit FromNative(HccFt8Hit hit)
    {
        var payload = new byte[10];
        for (int i = 0; i < 10; i++) payload[i] = hit.Payload[i];
        return new Ft8NativeHit
        {
            Message = Text(hit.Message, 36), Payload = payload, LdpcErrors = hit.LdpcErrors,
            FreqHz = hit.FreqHz, Dt = hit.Dt, Snr = hit.Snr
        };
    }

    /// <summary>A NUL-terminated ASCII field.</summary>
    internal static unsafe string Text(byte* s, int max)
    {
        int n = 0;
        while (n < max && s[n] != 0) n++;
        return Encoding.ASCII.GetString(s, n).Trim();
    }

    public static DecodeTick ToTick(Ft8NativeHit hit, DateTimeOffset slotStart, string? band, int slotMs, string mode)
    {
        var message = (hit.Message ?? "").Trim();
        return new DecodeTick
        {
            Time = slotStart.ToUniversalTime(),
            TimeMs = Ft8SlotClock.TimeMsOfDay(slotStart),
            Message = message,
            DxCall = Ft8Console.ExtractWorkCall(message, ""),
            Grid = Ft8Expedition.ExtractGrid(message),
            Snr = hit.Snr,
            DfHz = (int)Math.Round(hit.FreqHz),
            Dt = hit.Dt,
            LowConfidence = hit.LdpcErrors == 1,
            FromMemory = hit.LdpcErrors == 2
        };
    }
}

public sealed partial class HccFt8Dsp
{
    /// <summary>A Q65 hit in the FTX hit shape; a Q65 average or a poor sync reads as low confidence.</summary>
    public static unsafe Ft8NativeHit FromQ65(HccQ65Hit hit)
    {
        var payload = new byte[10];
        for (int i = 0; i < 10; i++) payload[i] = hit.Payload[i];
        return new Ft8NativeHit
        {
            Message = Ft8DecodeMapper.Text(hit.Message, 36), Payload = payload,
            LdpcErrors = hit.QFlag != 0 ? 1 : 0, FreqHz = hit.FreqHz, Dt = hit.Dt, Snr = hit.Snr
        };
    }
}

public sealed partial class Ft8DecodeMemory
{
    /// <summary>A decoder hint for a remembered hit: kind 0 same parity, 1 previous slot, 2 known.</summary>
    public static unsafe HccFt8Hint Hint(Ft8NativeHit hit, byte kind, int age)
    {
        var h = new HccFt8Hint { Kind = kind, Age = (byte)Math.Clamp(age, 0, 255), FreqHz = hit.FreqHz, Dt = hit.Dt };
        for (int i = 0; i < 10 && i < hit.Payload.Length; i++) h.Payload[i] = hit.Payload[i];
        return h;
    }
}

/// <summary>The band activity table: one row per period and message.</summary>
public static class JtdxBandActivity
{
    public static int IndexOfLine(List<DecodeTick> rows, DecodeTick tick)
    {
        for (int i = rows.Count - 1; i >= 0; i--)
            if (rows[i].TimeMs == tick.TimeMs
                && string.Equals(rows[i].Message, tick.Message, StringComparison.OrdinalIgnoreCase))
                return i;
        return -1;
    }

    /// <summary>Replaces the same line in place, keeping its Id, or appends the tick.</summary>
    public static void Apply(List<DecodeTick> rows, DecodeTick tick)
    {
        int i = IndexOfLine(rows, tick);
        if (i < 0) { rows.Add(tick); return; }
        if (string.IsNullOrEmpty(tick.Id)) tick.Id = rows[i].Id;
        rows[i] = tick;
    }

    /// <summary>The row a click names: by id, else the newest row with that message and time
    /// (time 0 = any), nearest to df when one is given.</summary>
    public static DecodeTick? PickClicked(List<DecodeTick> rows, string? id, string? message, uint timeMs, int? df)
    {
        if (!string.IsNullOrEmpty(id))
            for (int i = rows.Count - 1; i >= 0; i--)
                if (rows[i].Id == id) return rows[i];
        var text = (message ?? "").Trim();
        if (text.Length == 0) return null;
        DecodeTick? best = null;
        for (int i = rows.Count - 1; i >= 0; i--)
        {
            var r = rows[i];
            if (!string.Equals(r.Message, text, StringComparison.OrdinalIgnoreCase)) continue;
            if (timeMs != 0 && r.TimeMs != timeMs) continue;
            if (best is null || df is { } d && Math.Abs(r.DfHz - d) < Math.Abs(best.DfHz - d)) best = r;
        }
        return best;
    }
}
