// Stand-ins for the station program's services, plain and working, for the example host and the
// tests: store, rig, band plan, TX drive, PTT arbiter, log book, map, spots, clock.
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace HamCommandCenter.Modules;

/// <summary>Stand-in key/value store, saved as JSON in the data folder.</summary>
public sealed class JsonModuleStore : IModuleStore
{
    private readonly string _path;
    private readonly Dictionary<string, string> _values;
    private readonly object _gate = new();

    public JsonModuleStore(string path)
    {
        _path = path;
        _values = File.Exists(path)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new()
            : new();
    }

    public string Get(string key, string fallback)
    {
        lock (_gate) return _values.TryGetValue(key, out var v) ? v : fallback;
    }

    public void Set(string key, string value)
    {
        lock (_gate)
        {
            _values[key] = value ?? "";
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_values));
        }
    }
}

/// <summary>Stand-in CAT rig: keeps frequency, mode, split, RIT and passband in memory.</summary>
public sealed class MemoryRig : ICatRig
{
    public MemoryRig(long freqHz, string mode = "USB") { FreqHz = freqHz; Mode = mode; }

    public long FreqHz { get; private set; }
    public string Mode { get; private set; }
    public long SplitTxHz { get; private set; }
    public int RitHz { get; private set; }
    public int PassbandHz { get; private set; }
    public event Action Changed;

    public Task<string> TuneAsync(long hz, string mode)
    {
        FreqHz = hz;
        Mode = string.IsNullOrEmpty(mode) ? Mode : mode;
        return Done();
    }

    public Task<string> SetSplitAsync(long txHz) { SplitTxHz = txHz; return Done(); }
    public Task<string> SetRitAsync(int hz) { RitHz = hz; return Done(); }
    public Task<string> SetPassbandAsync(int hz) { PassbandHz = hz; return Done(); }
    public void ShowDial(long hz, string mode) => Console.WriteLine("rig: dial " + hz + " " + mode);
    public Task HaltIfRadiatingAsync() => Task.CompletedTask;

    private Task<string> Done()
    {
        Changed?.Invoke();
        return Task.FromResult("");
    }
}

/// <summary>Stand-in band plan: amateur band edges, no band memory.</summary>
public sealed class BandPlan : IBandPlan
{
    private static readonly (long Low, long High)[] Edges =
    [
        (135_700, 137_800), (472_000, 479_000), (1_800_000, 2_000_000), (3_500_000, 4_000_000),
        (5_350_000, 5_450_000), (7_000_000, 7_300_000), (10_100_000, 10_150_000), (14_000_000, 14_350_000),
        (18_068_000, 18_168_000), (21_000_000, 21_450_000), (24_890_000, 24_990_000), (28_000_000, 29_700_000),
        (50_000_000, 54_000_000), (69_000_000, 71_000_000), (144_000_000, 148_000_000),
        (219_000_000, 225_000_000), (420_000_000, 450_000_000), (902_000_000, 928_000_000),
        (1_240_000_000, 1_300_000_000)
    ];

    public long DialHz(string band, string mode) => 0;

    public bool IsAmateur(long hz) => Edges.Any(e => hz >= e.Low && hz < e.High);
}

/// <summary>Stand-in TX drive level, 0–100.</summary>
public sealed class TxDrive : ITxDrive
{
    public int Level { get; private set; } = 80;
    public bool Auto { get; private set; }
    public bool AutoAllowed => true;
    public bool Locked => false;
    public string Owner { get; private set; } = "";
    public event Action<int> LevelChanged;

    public void Use(string owner, bool on) => Owner = on ? owner : Owner == owner ? "" : Owner;

    public string SetLevel(int level)
    {
        if (level is < 0 or > 100) return "TX level 0-100";
        Level = level;
        LevelChanged?.Invoke(level);
        return "";
    }

    public string SetAuto(bool on) { Auto = on; return ""; }
}

/// <summary>Stand-in PTT arbiter: keys and releases per owner, drops an expired lease and reports drops.</summary>
public sealed class PttArbiter : IPttArbiter, IDisposable
{
    private readonly object _gate = new();
    private readonly Timer _watch;
    private string _owner = "";
    private DateTimeOffset _until;

    public PttArbiter() => _watch = new Timer(_ => Expire(), null, 500, 500);

    public event Action<string, string> Dropped;

    /// <summary>Raised on every key (true) and release (false).</summary>
    public event Action<string, bool> Keyed;

    public string Owner { get { lock (_gate) return _owner; } }

    public Task<string> KeyAsync(string owner, TimeSpan lease)
    {
        lock (_gate)
        {
            if (_owner.Length > 0 && _owner != owner) return Task.FromResult("PTT held by " + _owner);
            _owner = owner;
            _until = DateTimeOffset.UtcNow + lease;
        }
        Keyed?.Invoke(owner, true);
        return Task.FromResult("");
    }

    public Task<string> ReleaseAsync(string owner)
    {
        bool released;
        lock (_gate)
        {
            released = _owner == owner;
            if (released) _owner = "";
        }
        if (released) Keyed?.Invoke(owner, false);
        return Task.FromResult("");
    }

    /// <summary>Drops the owner's PTT as the radio would on a fault (SWR, timeout…).</summary>
    public void Drop(string owner, string reason)
    {
        lock (_gate)
            if (_owner == owner) _owner = "";
        Keyed?.Invoke(owner, false);
        Dropped?.Invoke(owner, reason);
    }

    private void Expire()
    {
        string owner;
        lock (_gate) owner = _owner.Length > 0 && DateTimeOffset.UtcNow > _until ? _owner : "";
        if (owner.Length > 0) Drop(owner, "lease expired");
    }

    public void Dispose() => _watch.Dispose();
}

/// <summary>Stand-in log book: appends QSOs to an ADIF file in the data folder and answers
/// Worked/Needed from that file. Its callbook finds nothing (an online sign-in service is not rebuilt).</summary>
public sealed class AdifLogBook : ILogBook
{
    private readonly string _path;
    private readonly IGeo _geo;
    private readonly object _gate = new();

    public AdifLogBook(string path, IGeo geo) { _path = path; _geo = geo; }

    public bool Ready => true;

    /// <summary>The QSOs in the file, each as its ADIF fields.</summary>
    public IReadOnlyList<Dictionary<string, string>> Records()
    {
        lock (_gate)
        {
            var list = new List<Dictionary<string, string>>();
            if (!File.Exists(_path)) return list;
            foreach (var rec in File.ReadAllText(_path).Split("<EOR>", StringSplitOptions.RemoveEmptyEntries))
            {
                var fields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int at = rec.IndexOf('<'); at >= 0; at = rec.IndexOf('<', at + 1))
                {
                    int close = rec.IndexOf('>', at);
                    var spec = close > at ? rec[(at + 1)..close].Split(':') : [];
                    if (spec.Length >= 2 && int.TryParse(spec[1], out var len) && close + 1 + len <= rec.Length)
                        fields[spec[0]] = rec.Substring(close + 1, len);
                }
                if (fields.ContainsKey("CALL")) list.Add(fields);
            }
            return list;
        }
    }

    public bool Worked(string call, string band = null, string mode = null)
        => Records().Any(r => Is(r, "CALL", call) && (band is null || Is(r, "BAND", band)) && (mode is null || Is(r, "MODE", mode)));

    public LogNeed Needed(string call, string band, string mode, string grid)
    {
        var entity = _geo.Dxcc(call);
        var records = Records();
        var same = records.Where(r => entity.Found ? _geo.Dxcc(r["CALL"]).Entity == entity.Entity : Is(r, "CALL", call)).ToList();
        return new LogNeed
        {
            Ready = true, Entity = entity.Entity,
            NewEntity = same.Count == 0,
            NewBand = band is not null && !same.Any(r => Is(r, "BAND", band)),
            NewSlot = band is not null && mode is not null && !same.Any(r => Is(r, "BAND", band) && Is(r, "MODE", mode)),
            NewGrid = grid is not null && !records.Any(r => r.TryGetValue("GRIDSQUARE", out var g) && g.StartsWith(grid, StringComparison.OrdinalIgnoreCase)),
            Continent = entity.Continent, CqZone = entity.CqZone
        };
    }

    public Task<CallbookEntry> LookupAsync(string call) => Task.FromResult<CallbookEntry>(null);

    public Task<LogWriteResult> WriteAsync(QsoDraft q)
    {
        var sb = new StringBuilder();
        void F(string name, string value) { if (!string.IsNullOrEmpty(value)) sb.Append('<').Append(name).Append(':').Append(value.Length).Append('>').Append(value).Append(' '); }
        var ic = CultureInfo.InvariantCulture;
        F("CALL", q.Call); F("GRIDSQUARE", q.Grid); F("MODE", q.Mode); F("BAND", BandOf(q.FreqHz));
        F("FREQ", (q.FreqHz / 1e6).ToString("0.000000", ic)); F("RST_SENT", q.RstSent); F("RST_RCVD", q.RstRcvd);
        F("QSO_DATE", q.StartUtc.UtcDateTime.ToString("yyyyMMdd", ic)); F("TIME_ON", q.StartUtc.UtcDateTime.ToString("HHmmss", ic));
        F("TIME_OFF", q.EndUtc.UtcDateTime.ToString("HHmmss", ic)); F("COMMENT", q.Comment);
        sb.AppendLine("<EOR>");
        lock (_gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            if (!File.Exists(_path)) File.WriteAllText(_path, "ADIF written by the station stand-in <EOH>\n");
            File.AppendAllText(_path, sb.ToString());
        }
        Console.WriteLine("log: " + q.Call + " " + q.Mode + " " + q.RstSent + "/" + q.RstRcvd);
        return Task.FromResult(new LogWriteResult(true, "", LogStatus.Saved));
    }

    private static bool Is(Dictionary<string, string> r, string field, string value)
        => r.TryGetValue(field, out var v) && string.Equals(v, value, StringComparison.OrdinalIgnoreCase);

    private static string BandOf(long hz) => (hz / 1_000_000) switch
    {
        1 => "160m", 3 => "80m", 5 => "60m", 7 => "40m", 10 => "30m", 14 => "20m", 18 => "17m", 21 => "15m",
        24 => "12m", 28 or 29 => "10m", >= 50 and < 54 => "6m", >= 144 and < 148 => "2m", _ => ""
    };
}

/// <summary>Stand-in map: keeps and prints what it is given.</summary>
public sealed class MapView : IMapView
{
    public IReadOnlyList<MapPoint> LastPoints { get; private set; } = [];
    public MapPath LastPath { get; private set; }
    public string Focused { get; private set; } = "";

    public void Points(IReadOnlyList<MapPoint> points)
    {
        LastPoints = points.ToList();
        Console.WriteLine("map: " + string.Join(" ", points.Select(p => p.Label)));
    }

    public void Path(MapPath path) => LastPath = path;
    public void Focus(string call, string grid) => Focused = call;

    public void Clear()
    {
        LastPoints = [];
        LastPath = null;
        Focused = "";
    }
}

/// <summary>Stand-in spots: keeps and prints what it is given.</summary>
public sealed class SpotList : ISpots
{
    private readonly List<HeardReport> _heard = new();

    public IReadOnlyList<HeardReport> Heard { get { lock (_heard) return _heard.ToList(); } }

    public void ReportHeard(HeardReport report)
    {
        lock (_heard) _heard.Add(report);
        Console.WriteLine("spot: " + report.Call + " " + report.FreqHz + " " + report.Snr + " " + report.Mode);
    }
}

public sealed class SystemClock : IStationClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
