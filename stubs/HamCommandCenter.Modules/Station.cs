// Stand-in for the station program's module SDK: the station context a module is handed, its
// service interfaces and the records they pass, with only the members the module calls.
namespace HamCommandCenter.Modules;

/// <summary>What the station program lends a module.</summary>
public sealed class StationContext
{
    public required IModuleStore Store { get; init; }
    public required ILogBook Book { get; set; }
    public required StationInfo Info { get; init; }
    public required RadioContext Radio { get; init; }
    public required IMapView Map { get; init; }
    public required IGeo Geo { get; init; }
    public required ISpots Spots { get; init; }

    /// <summary>Raised when the module asks the panel to repaint.</summary>
    public event Action Repaint;

    /// <summary>Raised for each flash message.</summary>
    public event Action<string> Flashed;

    /// <summary>The operator's translation of a key; this stand-in has none, so the fallback.</summary>
    public string T(string key, string fallback) => fallback;

    public void Flash(string text) => Flashed?.Invoke(text);

    public void Changed() => Repaint?.Invoke();
}

public sealed record StationInfo(string MyCall, string MyGrid, string DataRoot);

/// <summary>The station's radio and what hangs off it.</summary>
public sealed class RadioContext
{
    public required ICatRig Cat { get; init; }
    public required IBandPlan Bands { get; init; }
    public required ITxDrive TxDrive { get; init; }
    public required IAudioBus Audio { get; init; }
    public required IPttArbiter Ptt { get; init; }
    public required IAfFeed Af { get; init; }
    public required IStationClock Clock { get; init; }
}

public interface IModuleStore
{
    string Get(string key, string fallback);
    void Set(string key, string value);
}

public interface ICatRig
{
    long FreqHz { get; }
    string Mode { get; }
    long SplitTxHz { get; }
    event Action Changed;
    Task<string> TuneAsync(long hz, string mode);
    Task<string> SetSplitAsync(long txHz);
    Task<string> SetRitAsync(int hz);
    Task<string> SetPassbandAsync(int hz);
    /// <summary>Shows the dial on the station's frequency display.</summary>
    void ShowDial(long hz, string mode);
    Task HaltIfRadiatingAsync();
}

public interface IBandPlan
{
    /// <summary>The rig's band memory for a mode's dial; 0 when none.</summary>
    long DialHz(string band, string mode);
    bool IsAmateur(long hz);
}

public interface ITxDrive
{
    int Level { get; }
    bool Auto { get; }
    bool AutoAllowed { get; }
    bool Locked { get; }
    event Action<int> LevelChanged;
    void Use(string owner, bool on);
    string SetLevel(int level);
    string SetAuto(bool on);
}

/// <summary>Where receive audio goes: 48 kHz blocks from the radio or a tee.</summary>
public interface IRxSink
{
    void OnRx(ReadOnlySpan<short> pcm48, RxSource source);
}

public enum RxSource { Radio, Tee }

public interface IAudioBus
{
    bool IsOpen { get; }
    string Diag();
    /// <summary>Attaches a receive sink; "" on success, else the error.</summary>
    string Attach(string owner, IRxSink sink, bool listen);
    void Detach(string owner);
    void WriteTx12k(ReadOnlySpan<short> pcm12k);
    void CancelTx();
}

public interface IPttArbiter
{
    /// <summary>Keys for the owner for at most the lease; "" on success, else the error.</summary>
    Task<string> KeyAsync(string owner, TimeSpan lease);
    Task<string> ReleaseAsync(string owner);
    /// <summary>The owner's PTT was dropped, with the reason.</summary>
    event Action<string, string> Dropped;
}

public sealed record AfLine(long Seq, byte[] Level, int HighHz);

/// <summary>Spectrum lines of the receive audio.</summary>
public interface IAfFeed
{
    bool Available { get; }
    int Bins { get; }
    int HighHz { get; }
    AfLine Latest { get; }
    IDisposable Request(string owner);
    /// <summary>Up to max lines after seq, oldest first.</summary>
    IReadOnlyList<AfLine> Since(long seq, int max);
}

public interface IStationClock
{
    DateTimeOffset UtcNow { get; }
}

public enum LogStatus { Saved, Queued, Failed }

public sealed record LogWriteResult(bool Ok, string Text, LogStatus Status);

public sealed class QsoDraft
{
    public string Call { get; init; } = "";
    public string Grid { get; init; } = "";
    public long FreqHz { get; init; }
    public string Mode { get; init; } = "";
    public string RstSent { get; init; } = "";
    public string RstRcvd { get; init; } = "";
    public DateTimeOffset StartUtc { get; init; }
    public DateTimeOffset EndUtc { get; init; }
    public string Comment { get; init; } = "";
}

public sealed record CallbookEntry(string Call, string Name, string Qth);

/// <summary>What a call would be new for on the log.</summary>
public sealed record LogNeed
{
    public static LogNeed None { get; } = new();
    public bool Ready { get; init; }
    public string Entity { get; init; } = "";
    public bool NewEntity { get; init; }
    public bool NewBand { get; init; }
    public bool NewSlot { get; init; }
    public bool NewGrid { get; init; }
    public bool NewMarathon { get; init; }
    public bool NewState { get; init; }
    public string State { get; init; } = "";
    public bool NewProvince { get; init; }
    public string Province { get; init; } = "";
    public bool NewPrefix { get; init; }
    public string Prefix { get; init; } = "";
    public bool NewZone { get; init; }
    public int CqZone { get; init; }
    public bool NewContinent { get; init; }
    public string Continent { get; init; } = "";
    public bool NewFieldRef { get; init; }
    public string FieldRef { get; init; } = "";
    public string FieldProgram { get; init; } = "";
    public bool Lotw { get; init; }
    public bool Eqsl { get; init; }
}

public interface ILogBook
{
    bool Ready { get; }
    LogNeed Needed(string call, string band, string mode, string grid);
    bool Worked(string call, string band = null, string mode = null);
    Task<CallbookEntry> LookupAsync(string call);
    Task<LogWriteResult> WriteAsync(QsoDraft qso);
}

/// <summary>No log book: never ready, knows nothing.</summary>
public sealed class NullLogBook : ILogBook
{
    public bool Ready => false;
    public LogNeed Needed(string call, string band, string mode, string grid) => LogNeed.None;
    public bool Worked(string call, string band = null, string mode = null) => false;
    public Task<CallbookEntry> LookupAsync(string call) => Task.FromResult<CallbookEntry>(null);
    public Task<LogWriteResult> WriteAsync(QsoDraft qso)
        => Task.FromResult(new LogWriteResult(false, "no log book", LogStatus.Failed));
}

public readonly record struct GeoPoint(double Lat, double Lon);

public readonly record struct GeoPath(double Km, double AzimuthDeg);

public sealed record DxccInfo(bool Found, string Entity, string Continent, int CqZone)
{
    public static DxccInfo Unknown { get; } = new(false, "", "", 0);
}

public interface IGeo
{
    bool IsGrid(string grid);
    GeoPoint? Center(string grid);
    GeoPath? Path(string fromGrid, string toGrid);
    DxccInfo Dxcc(string call);
}

public sealed class MapPoint
{
    public double Lat { get; init; }
    public double Lon { get; init; }
    public string Label { get; init; } = "";
    public string Color { get; init; } = "";
}

public sealed class MapPath
{
    public GeoPoint From { get; init; }
    public GeoPoint To { get; init; }
    public string Color { get; init; } = "";
}

public interface IMapView
{
    void Points(IReadOnlyList<MapPoint> points);
    void Path(MapPath path);
    void Focus(string call, string grid);
    void Clear();
}

public sealed class HeardReport
{
    public string Call { get; init; } = "";
    public string Grid { get; init; } = "";
    public long FreqHz { get; init; }
    public int Snr { get; init; }
    public string Mode { get; init; } = "";
}

public interface ISpots
{
    void ReportHeard(HeardReport report);
}
