using System.Globalization;
using System.Text.RegularExpressions;

namespace HamCommandCenter.Core;

/// <summary>
/// The FT8 message rules (static) and the module's QSO console (instance): which station a line
/// is from and for, what it answers, and the phase of the QSO on the desk.
/// </summary>
public sealed partial class Ft8Console
{
    [GeneratedRegex(@"^([A-Z0-9]{1,4}/)?[A-Z0-9]{0,2}[A-Z][0-9][A-Z0-9]{0,3}[A-Z](/[A-Z0-9]{1,4})?$|^([A-Z0-9]{1,4}/)?[0-9][A-Z][0-9][A-Z0-9]{0,3}[A-Z](/[A-Z0-9]{1,4})?$")]
    private static partial Regex CallPattern();

    [GeneratedRegex(@"^[A-R]{2}[0-9]{2}([A-X]{2})?$")]
    private static partial Regex GridPattern();

    [GeneratedRegex(@"^R?[+-][0-9]{1,2}$")]
    private static partial Regex ReportPattern();

    static readonly string[] Closes = ["RR73", "RRR", "73"];

    static string[] Words(string? message)
        => (message ?? "").Trim().ToUpperInvariant().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);

    static string Unhash(string call) => (call ?? "").Trim().ToUpperInvariant().Trim('<', '>');

    /// <summary>Any non-blank line is shown.</summary>
    public static bool IsShownDecode(string? message) => !string.IsNullOrWhiteSpace(message);

    /// <summary>+05, -12.</summary>
    public static string FormatSnr(int snr)
        => (snr < 0 ? "-" : "+") + Math.Abs(snr).ToString("00", CultureInfo.InvariantCulture);

    public static bool LooksLikeCall(string? text)
    {
        var c = Unhash(text ?? "");
        return c.Length >= 3 && !LooksGrid(c) && CallPattern().IsMatch(c);
    }

    /// <summary>Same station: case, hash brackets and a /P or /R suffix are ignored.</summary>
    public static bool SameCall(string? a, string? b)
    {
        static string Core(string? c)
        {
            var s = Unhash(c ?? "");
            return s.EndsWith("/P", StringComparison.Ordinal) || s.EndsWith("/R", StringComparison.Ordinal) ? s[..^2] : s;
        }
        var x = Core(a);
        return x.Length > 0 && x == Core(b);
    }

    /// <summary>The station to work: the call after CQ and its optional tag, else the sender,
    /// else the other party when the sender is us.</summary>
    public static string ExtractWorkCall(string? message, string? myCall)
    {
        var w = Words(message);
        if (w.Length == 0) return "";
        if (w[0] is "CQ" or "QRZ")
        {
            for (int i = 1; i < w.Length && i <= 2; i++)
                if (LooksLikeCall(w[i])) return Unhash(w[i]);
            return "";
        }
        // A Fox compound "DONE RR73; NEXT <FOX> -12" is sent by the last call.
        int semi = Array.FindIndex(w, x => x.EndsWith(';'));
        if (semi >= 0 && w.Length >= semi + 3 && LooksLikeCall(w[semi + 2])) return Unhash(w[semi + 2]);
        if (w.Length >= 2 && LooksLikeCall(w[1]))
            return SameCall(w[1], myCall) && LooksLikeCall(w[0]) ? Unhash(w[0]) : Unhash(w[1]);
        return "";
    }

    /// <summary>The first four characters of a valid grid, else "".</summary>
    public static string ShortGrid(string? grid)
    {
        var g = (grid ?? "").Trim().ToUpperInvariant();
        return LooksGrid(g) ? g[..4] : "";
    }

    /// <summary>The call without hash brackets.</summary>
    public static string PlainCall(string? call) => Unhash(call ?? "");

    /// <summary>The CQ tag (DX, NA, POTA, TEST, a three-digit frequency…); "" for a plain CQ.</summary>
    public static string NormalizeActivity(string? tag)
    {
        var t = (tag ?? "").Trim().ToUpperInvariant();
        if (t.StartsWith("CQ", StringComparison.Ordinal)) t = t[2..].Trim();
        return Regex.IsMatch(t, "^([A-Z]{1,4}|[0-9]{3})$") ? t : "";
    }

    public static bool LooksCq(string? message) => Words(message) is [("CQ" or "QRZ"), ..];

    /// <summary>The tag of a CQ, "" when there is none.</summary>
    public static string ParseCqTag(string? text, string? myCall)
    {
        var w = Words(text);
        return w.Length >= 3 && w[0] == "CQ" && !LooksLikeCall(w[1]) && !SameCall(w[1], myCall)
            ? NormalizeActivity(w[1]) : "";
    }

    /// <summary>CQ [tag] CALL GRID.</summary>
    public static string BuildCq(string? myCall, string? myGrid, string? activity)
        => string.Join(" ", new[] { "CQ", NormalizeActivity(activity), (myCall ?? "").Trim().ToUpperInvariant(), ShortGrid(myGrid) }
            .Where(p => p.Length > 0));

    public static bool LooksGrid(string? text)
    {
        var g = (text ?? "").Trim().ToUpperInvariant();
        return g != "RR73" && GridPattern().IsMatch(g);
    }

    public static bool LooksReport(string? text) => ReportPattern().IsMatch((text ?? "").Trim().ToUpperInvariant());

    public static int ParseReportSnr(string? text)
    {
        var t = (text ?? "").Trim().ToUpperInvariant().TrimStart('R');
        return int.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var v) ? v : 0;
    }

    /// <summary>The Tx step that answers a message: CQ → Tx1 (Tx2 with skip); grid to us → Tx2;
    /// report → Tx3; R-report → Tx4; RR73/RRR/73 → Tx5; anything else starts a call.</summary>
    public static int NextTxAfter(string? message, string? myCall, bool skipTx1)
    {
        int open = skipTx1 ? 2 : 1;
        if (LooksCq(message) || !TryParseAnswerToMe(message, myCall, out _, out var extra)) return open;
        if (LooksGrid(extra)) return 2;
        if (LooksReport(extra)) return extra.StartsWith('R') ? 4 : 3;
        return Closes.Contains(extra) ? 5 : open;
    }

    /// <summary>RR73, RRR or 73 sent to us; kind is that word.</summary>
    public static bool TryCloseQso(string? message, string? myCall, out string dxCall, out string kind)
    {
        dxCall = kind = "";
        var w = Words(message);
        if (w.Length < 3 || !SameCall(w[0], myCall) || !Closes.Contains(w[^1]) || !LooksLikeCall(w[1])) return false;
        dxCall = Unhash(w[1]);
        kind = w[^1];
        return true;
    }

    /// <summary>A message to us from another station: their call and the last word ("" for two words).</summary>
    public static bool TryParseAnswerToMe(string? message, string? myCall, out string their, out string extra)
    {
        their = extra = "";
        var w = Words(message);
        if (w.Length < 2 || !SameCall(w[0], myCall) || !LooksLikeCall(w[1]) || SameCall(w[1], myCall)) return false;
        their = Unhash(w[1]);
        extra = w.Length >= 3 ? w[^1] : "";
        return true;
    }

    /// <summary>Tx1..Tx6: DX ME GRID, DX ME -12, DX ME R-12, DX ME RR73, DX ME 73, the CQ.</summary>
    public static string[] BuildMessages(string dx, string myCall, string myGrid, int snr, string activity)
    {
        var head = (dx ?? "").Trim().ToUpperInvariant() + " " + (myCall ?? "").Trim().ToUpperInvariant();
        var rpt = FormatSnr(snr);
        return
        [
            (head + " " + ShortGrid(myGrid)).Trim(), head + " " + rpt, head + " R" + rpt,
            head + " RR73", head + " 73", BuildCq(myCall, myGrid, activity)
        ];
    }

    /// <summary>A line we sent ourselves.</summary>
    public static bool IsOwnTransmit(string? message, string? myCall)
    {
        var w = Words(message);
        if (w.Length == 0 || (myCall ?? "").Trim().Length < 3) return false;
        return LooksCq(message) ? SameCall(ExtractWorkCall(message, ""), myCall) : w.Length >= 2 && SameCall(w[1], myCall);
    }

    /// <summary>The other station's grid: the decode's, else the message's unless it is ours.</summary>
    public static string RemoteGrid(string? message, string? tickGrid, string? myGrid)
    {
        var g = ShortGrid(tickGrid);
        if (g.Length > 0) return g;
        g = Ft8Expedition.ExtractGrid(message ?? "");
        return g == ShortGrid(myGrid) ? "" : g;
    }

    /// <summary>Heard within maxAgeMs of now, across midnight.</summary>
    public static bool IsLiveDecode(uint timeMs, DateTime utcNow, int maxAgeMs)
    {
        long age = (long)utcNow.TimeOfDay.TotalMilliseconds - timeMs;
        if (age < 0) age += 86_400_000;
        return age <= maxAgeMs;
    }

    // The desk's QSO console.

    /// <summary>"" idle, "cq" calling CQ, "work" in a QSO, "confirmed" once the worked station's
    /// close to us is heard, "logged" after the log write, "tx6" free text.</summary>
    public string Phase { get; private set; } = "";
    public string DxCall { get; private set; } = "";
    public string DxGrid { get; private set; } = "";
    public bool FromCq { get; private set; }
    public string Status { get; private set; } = "";
    public string Activity { get; private set; } = "DX";

    public void SetStatus(string? status) => Status = status ?? "";

    /// <summary>The worked station's close to us confirms the QSO.</summary>
    public void NoteDecode(DecodeTick tick, string myCall)
    {
        if (Phase == "work" && TryCloseQso(tick.Message, myCall, out var dx, out _) && SameCall(dx, DxCall))
            Phase = "confirmed";
    }

    /// <summary>Follows the sequencer: a new DX starts work, CQ with no DX is the CQ phase.</summary>
    public void SyncFromRadio(RadioStatus status, string myCall, string myGrid, string activity)
    {
        Activity = NormalizeActivity(activity);
        var dx = (status.DxCall ?? "").Trim().ToUpperInvariant();
        if (dx.Length >= 3)
        {
            if (!SameCall(dx, DxCall)) StartWork(dx, status.DxGrid, myCall, myGrid, 0, null, activity, Phase == "cq" || FromCq, 0);
            else if (DxGrid.Length == 0) DxGrid = ShortGrid(status.DxGrid);
        }
        else if (status.TxEnabled && LooksCq(status.TxMessage))
            StartCq(myCall, myGrid, activity);
    }

    public void StartCq(string myCall, string myGrid, string activity)
    {
        Phase = "cq";
        DxCall = DxGrid = "";
        FromCq = false;
        Activity = NormalizeActivity(activity);
    }

    public void StartWork(string call, string grid, string myCall, string myGrid, int snr, string? status,
        string activity, bool fromCq, int txIndex)
    {
        Phase = "work";
        DxCall = (call ?? "").Trim().ToUpperInvariant();
        DxGrid = ShortGrid(grid);
        FromCq = fromCq;
        Activity = NormalizeActivity(activity);
        if (status is not null) Status = status;
    }

    /// <summary>A CQ text starts the CQ phase with its tag; other text is free text.</summary>
    public void ApplyTx6(string text, string myCall, string myGrid)
    {
        if (LooksCq(text) || string.IsNullOrWhiteSpace(text))
        {
            var tag = ParseCqTag(text, myCall);
            StartCq(myCall, myGrid, tag.Length > 0 ? tag : Activity);
            return;
        }
        Phase = "tx6";
        DxCall = DxGrid = "";
        FromCq = false;
    }

    public void MarkLogged(string call)
    {
        if (SameCall(call, DxCall)) Phase = "logged";
    }

    public void Reset(string? status)
    {
        Phase = DxCall = DxGrid = "";
        FromCq = false;
        Status = status ?? "";
    }

    /// <summary>Tx stopped mid-QSO; the DX stays shown.</summary>
    public void Abandon(string? status)
    {
        Phase = "";
        Status = status ?? "";
    }
}
