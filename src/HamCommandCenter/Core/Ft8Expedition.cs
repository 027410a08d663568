/*
 * Helpers for Fox/Hound operation. They apply audio-frequency rules split at SplitHz, build and
 * parse the Fox compound "DONE RR73; NEXT +NN", extract grids and match calls, using Ft8Console
 * for call checks and SNR text. Ft8FoxRoster keeps up to MaxFoxStreams hound streams and evicts
 * the oldest when full. SuperFoxKeyRing stores Fox public keys by call. It verifies SuperFox
 * frames through the native library when its wrapper is loaded; otherwise the result is NoKey,
 * Failed or Unknown.
 */
using System.Globalization;

namespace HamCommandCenter.Core;

/// <summary>FT8 DXpedition messages (WSJT-X Fox / Hound).</summary>
public static class Ft8Expedition
{
    /// <summary>Boundary between Fox streams (below) and Hound calls (above).</summary>
    public const int SplitHz = 1000;
    /// <summary>
    /// Roster cap: assigning a sixth new hound evicts the first one.
    /// </summary>
    public const int MaxFoxStreams = 5;
    public const int FoxBaseHz = 300;
    public const int HoundCallHz = 1350;

    public static bool IsHoundRole(Ft8OpMode mode) => mode is Ft8OpMode.Hound or Ft8OpMode.SuperHound;
    public static bool IsFoxRole(Ft8OpMode mode) => mode is Ft8OpMode.Fox or Ft8OpMode.SuperFox;

    /// <summary>True when the audio frequency lies above the split.</summary>
    public static bool IsHoundTxHz(int hz) => hz > SplitHz;

    /// <summary>
    /// Both ends are exclusive, so 1..999 Hz qualifies while 0 and 1000 do not.
    /// </summary>
    public static bool IsFoxStreamHz(int hz) => hz > 0 && hz < SplitHz;

    /// <summary>Hound calls stay above the split; otherwise the default call frequency is used.</summary>
    public static int ClampHoundCallHz(int hz)
    {
        // For example, 1200 is returned unchanged, while 1000 or 800 gives 1350, because Max(1001,
        // 1350) is 1350.
        if (hz > SplitHz)
            return hz;
        return Math.Max(SplitHz + 1, HoundCallHz);
    }

    public static int ClampFoxTxHz(int hz)
    {
        // Anything outside 100..999 becomes 300; 50 or 1000 gives 300, while 750 is kept.
        if (hz < 100 || hz >= SplitHz)
            return FoxBaseHz;
        return hz;
    }

    /// <summary>
    /// Компаунд Фокса: "DONE RR73; NEXT +NN" — подтверждение завершённой связи и рапорт следующему.
    /// </summary>
    /// <param name="doneCall">Позывной, с которым завершили.</param>
    /// <param name="nextCall">Следующий из очереди.</param>
    /// <param name="report">SNR для следующего.</param>
    public static string BuildFoxCompound(string doneCall, string nextCall, int report)
    {
        // Null becomes empty and both calls are uppercased; ("k1abc", "w9xyz", r) gives "K1ABC
        // RR73; W9XYZ " followed by FormatSnr(r).
        doneCall = (doneCall ?? "").Trim().ToUpperInvariant();
        nextCall = (nextCall ?? "").Trim().ToUpperInvariant();
        return doneCall + " RR73; " + nextCall + " " + Ft8Console.FormatSnr(report);
    }

    /// <summary>
    /// Локатор (первые 4 знака) из последнего слова сообщения; "RR73" и рапорты не подходят.
    /// </summary>
    public static string ExtractGrid(string message)
    {
        // Splitting with a null separator array splits on whitespace and drops empty entries.
        string[] p = (message ?? "").Trim().ToUpperInvariant()
            .Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0)
            return "";
        string last = p[^1];
        // The last token must be 4 or 6 characters, start with two letters A..R then two digits,
        // and not be RR73; "FN42AB" gives "FN42", while "-12" or "RR73" gives "".
        if (last.Length is not 4 and not 6 || last[0] is < 'A' or > 'R' || last[1] is < 'A' or > 'R' ||
            !char.IsDigit(last[2]) || !char.IsDigit(last[3]) || last == "RR73")
            return "";
        return last.Length >= 4 ? last[..4] : last;
    }

    /// <summary>Разбор «CALL RR73; NEXT +NN» (компаунд Фокса).</summary>
    public static bool TryParseFoxCompound(string message, out string doneCall, out string nextCall, out int report)
    {
        // The outputs are set before any early return, so a false result still leaves empty calls
        // and a report of 0.
        doneCall = "";
        nextCall = "";
        report = 0;

        string text = (message ?? "").Trim();
        int semi = text.IndexOf(';');
        if (semi < 0)
            return false;

        string head = text[..semi].Trim().ToUpperInvariant();
        string tail = text[(semi + 1)..].Trim().ToUpperInvariant();
        string[] hp = head.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
        string[] tp = tail.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);

        // Both halves need at least two tokens; "K1ABC RR73; W9XYZ -07" splits into head [K1ABC,
        // RR73] and tail [W9XYZ, -07].
        if (hp.Length < 2 || tp.Length < 2)
            return false;
        if (!Ft8Console.LooksLikeCall(hp[0]))
            return false;
        doneCall = hp[0];
        if (!Ft8Console.LooksLikeCall(tp[0]))
            return false;
        nextCall = tp[0];
        // The report is the last tail token, and a leading R is stripped, so "R-07" yields -7. If
        // parsing fails, report stays 0 and the method still returns true.
        string repToken = tp[^1];
        if (repToken.StartsWith('R') && repToken.Length > 1)
            repToken = repToken[1..];
        int.TryParse(repToken, NumberStyles.Integer, CultureInfo.InvariantCulture, out report);
        return true;
    }

    /// <summary>
    /// True if ExtractWorkCall yields a call matching this one, or if any whitespace-separated
    /// token of the message matches it.
    /// </summary>
    public static bool MentionsCall(string message, string call)
        => Ft8Console.SameCall(Ft8Console.ExtractWorkCall(message ?? "", call), call) ||
           MessageHas(message, call);

    static bool MessageHas(string message, string call)
    {
        call = (call ?? "").Trim().ToUpperInvariant();
        // Calls shorter than 3 characters never match through this token scan.
        if (call.Length < 3)
            return false;
        foreach (string tok in (message ?? "").Trim().ToUpperInvariant()
                     .Split((char[])null!, StringSplitOptions.RemoveEmptyEntries))
            if (Ft8Console.SameCall(tok, call))
                return true;
        return false;
    }
}

public sealed class Ft8FoxStream
{
    public required string HoundCall { get; init; }
    public int AudioHz { get; init; }
    public int Snr { get; init; }
    /// <summary>
    /// Starts at 2 and, unlike the other properties, can change after creation.
    /// </summary>
    public int TxIndex { get; set; } = 2;
}

public sealed class Ft8FoxRoster
{
    /// <summary>
    /// Kept in insertion order, so index 0 holds the oldest stream and is the one evicted.
    /// </summary>
    readonly List<Ft8FoxStream> _streams = [];

    public IReadOnlyList<Ft8FoxStream> Streams => _streams;

    public Ft8FoxStream Assign(string hound, int hz, int snr)
    {
        hound = (hound ?? "").Trim().ToUpperInvariant();
        // A hound that already has a stream gets that stream back unchanged; the new hz and snr
        // are ignored.
        Ft8FoxStream? existing = _streams.Find(s => Ft8Console.SameCall(s.HoundCall, hound));
        if (existing is not null)
            return existing;
        if (_streams.Count >= Ft8Expedition.MaxFoxStreams)
            _streams.RemoveAt(0);
        // An out-of-range hz is replaced by 300 plus 60 per stream left after eviction; with 2
        // streams this gives 420.
        if (!Ft8Expedition.IsFoxStreamHz(hz))
            hz = Ft8Expedition.FoxBaseHz + _streams.Count * 60;
        var stream = new Ft8FoxStream { HoundCall = hound, AudioHz = hz, Snr = snr };
        _streams.Add(stream);
        return stream;
    }

    public bool Remove(string hound)
        => _streams.RemoveAll(s => Ft8Console.SameCall(s.HoundCall, hound)) > 0;
}

/// <summary>Подписанный кадр SuperFox: позывной Фокса, полезная нагрузка и подпись.</summary>
public readonly record struct SuperFoxSignature(
    string FoxCall,
    ReadOnlyMemory<byte> Payload,
    ReadOnlyMemory<byte> Signature);

public readonly record struct SuperFoxVerifyResult(SuperFoxTrust Trust, string FoxCall, string Detail);

/// <summary>
/// Хранилище открытых ключей Фоксов по позывному. Нет ключа — NoKey; проверка подписи
/// выполняется нативной библиотекой hcc_ft8.dll, без неё результат — Unknown.
/// </summary>
public sealed class SuperFoxKeyRing : ISuperFoxVerifier
{
    /// <summary>
    /// Lookups ignore case; Add also uppercases calls before storing.
    /// </summary>
    readonly Dictionary<string, byte[]> _keys = new(StringComparer.OrdinalIgnoreCase);

    public void Add(string foxCall, byte[] publicKey)
    {
        foxCall = (foxCall ?? "").Trim().ToUpperInvariant();
        // A call under 3 characters or an empty key is ignored without error; adding a call again
        // replaces its key.
        if (foxCall.Length < 3 || publicKey is null || publicKey.Length == 0)
            return;
        _keys[foxCall] = publicKey;
    }

    /// <summary>Загрузка строки вида «CALL,HEX».</summary>
    public bool TryLoadLine(string line)
    {
        // Splits at the first comma only and trims both parts. A bad hex string returns false; a
        // parsed line returns true even when Add ignores it.
        string[] p = (line ?? "").Split(',', 2, StringSplitOptions.TrimEntries);
        if (p.Length != 2)
            return false;
        try
        {
            Add(p[0], Convert.FromHexString(p[1]));
            return true;
        }
        catch
        {
            return false;
        }
    }

    public SuperFoxVerifyResult Verify(SuperFoxSignature frame)
    {
        // The call is normalized the same way Add normalizes it before lookup.
        string call = (frame.FoxCall ?? "").Trim().ToUpperInvariant();
        // The native check verifies the signature under this Fox's stored key.
        if (!_keys.TryGetValue(call, out byte[]? key))
            return new SuperFoxVerifyResult(SuperFoxTrust.NoKey, call, "no public key");
        // A native result is used whenever TryNative produces one; otherwise the code falls
        // through to the checks below.
        if (Ft8LibNative.WrapperLoaded && TryNative(frame, call, key, out SuperFoxVerifyResult nativeVerify))
            return nativeVerify;
        // Без нативного верификатора подпись не проверяется.
        if (frame.Payload.Length == 0 || frame.Signature.Length == 0)
            return new SuperFoxVerifyResult(SuperFoxTrust.Failed, call, "empty frame");
        // Reached without a native verdict: an empty payload or signature has already returned
        // Failed, and anything else is reported as Unknown.
        return new SuperFoxVerifyResult(SuperFoxTrust.Unknown, call, "sha256-not-superfox");
    }

    static bool TryNative(SuperFoxSignature frame, string call, byte[] key, out SuperFoxVerifyResult result)
    {
        result = default;
        try
        {
            // Copied into arrays so they can be pinned with fixed; the 16-byte foxOut buffer
            // receives the call from the native side.
            byte[] payload = frame.Payload.ToArray();
            byte[] sig = frame.Signature.ToArray();
            byte[] foxOut = new byte[16];
            // 0 — подпись верна, >0 — неверна, <0 — нативная проверка недоступна.
            unsafe
            {
                fixed (byte* p = payload)
                fixed (byte* s = sig)
                fixed (byte* k = key)
                fixed (byte* o = foxOut)
                {
                    int r = HccFt8Native.SuperFoxVerify(p, payload.Length, s, sig.Length, k, key.Length, o, foxOut.Length);
                    // A negative return means the native check is unavailable, so false makes
                    // Verify fall back.
                    if (r < 0)
                        return false;
                    // The returned call is ASCII with trailing NULs and spaces trimmed; if it is
                    // empty, the requested call is reported instead.
                    string verifiedFox = System.Text.Encoding.ASCII.GetString(foxOut)
                        .TrimEnd('\0', ' ');
                    result = new SuperFoxVerifyResult(
                        r == 0 ? SuperFoxTrust.Verified : SuperFoxTrust.Failed,
                        verifiedFox.Length > 0 ? verifiedFox : call,
                        "hcc_sf_verify");
                    return true;
                }
            }
        }
        catch (DllNotFoundException)
        {
        }
        catch (EntryPointNotFoundException)
        {
        }

        // A missing DLL or entry point counts as unavailable, while any other exception propagates
        // to the caller.
        return false;
    }
}
