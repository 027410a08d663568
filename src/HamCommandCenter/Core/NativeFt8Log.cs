namespace HamCommandCenter.Core;

/// <summary>Rules for when a finished exchange is committed to the log.</summary>
public static class NativeFt8Log
{
    /// <summary>close cards that always mean QSO done.</summary>
    public static bool IsCloseHalt(string? halt)
        => halt is "rx-rr73" or "rx-73" or "rx-rrr" or "fox-rr73";

    /// <summary>True on a closing halt, or when a close was sent and then retries ran out, it was radiated, or we left.</summary>
    public static bool ShouldCommit(string dx, string? halt, bool sentClose,
        bool leaving, bool radiated = false)
    {
        // A call shorter than three characters after trimming is never logged.
        if (string.IsNullOrWhiteSpace(dx) || dx.Trim().Length < 3)
            return false;
        if (IsCloseHalt(halt))
            return true;
        // Running out of retries counts as done only if our closing message already went out.
        if (halt == "retries" && sentClose)
            return true;
        if (radiated && sentClose)
            return true;
        // Leaving commits only after a close was sent; without one nothing is logged.
        return leaving && sentClose;
    }
}

/// <summary>QSO details held while the exchange is in progress.</summary>
public sealed class NativeQsoDraft
{
    public DateTimeOffset StartUtc { get; init; }
    public string DxCall { get; init; } = "";
    public string DxGrid { get; init; } = "";
    public string ReportSent { get; init; } = "";
    public string ReportRcvd { get; init; } = "";
}
