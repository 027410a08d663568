// Stand-in for the station program's geo service: Maidenhead grid checks, centres, distance and
// bearing, and DXCC entities read from Debian's wsjtx-data cty.dat.
namespace HamCommandCenter.Modules;

public sealed class Geo : IGeo
{
    public const string DefaultCtyPath = "/usr/share/wsjtx/cty.dat";

    private readonly Dictionary<string, DxccInfo> _prefixes = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DxccInfo> _exact = new(StringComparer.OrdinalIgnoreCase);

    public Geo(string ctyPath = DefaultCtyPath)
    {
        if (!File.Exists(ctyPath)) return;
        DxccInfo entity = DxccInfo.Unknown;
        foreach (var raw in File.ReadLines(ctyPath))
        {
            // "Name: cqz: ituz: cont: lat: lon: tz: prefix:" starts an entity; its aliases follow
            // on indented lines up to the ';'.
            if (!raw.StartsWith(' '))
            {
                var f = raw.Split(':');
                if (f.Length >= 8)
                    entity = new DxccInfo(true, f[0].Trim(), f[3].Trim(), int.TryParse(f[1].Trim(), out var z) ? z : 0);
                continue;
            }
            foreach (var alias in raw.Trim().TrimEnd(';').Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                var a = alias.Trim();
                int cut = a.IndexOfAny(['(', '[', '<', '{', '~']);
                if (cut >= 0) a = a[..cut];
                if (a.StartsWith('=')) _exact[a[1..]] = entity;
                else if (a.Length > 0) _prefixes[a] = entity;
            }
        }
    }

    public bool IsGrid(string grid)
    {
        var g = (grid ?? "").Trim().ToUpperInvariant();
        if (g.Length is not (4 or 6) || g[0] is < 'A' or > 'R' || g[1] is < 'A' or > 'R'
            || !char.IsAsciiDigit(g[2]) || !char.IsAsciiDigit(g[3]))
            return false;
        return g.Length == 4 || g[4] is >= 'A' and <= 'X' && g[5] is >= 'A' and <= 'X';
    }

    public GeoPoint? Center(string grid)
    {
        if (!IsGrid(grid)) return null;
        var g = grid.Trim().ToUpperInvariant();
        double lon = (g[0] - 'A') * 20 - 180 + (g[2] - '0') * 2;
        double lat = (g[1] - 'A') * 10 - 90 + (g[3] - '0');
        if (g.Length == 6) return new GeoPoint(lat + (g[5] - 'A' + 0.5) / 24, lon + (g[4] - 'A' + 0.5) / 12);
        return new GeoPoint(lat + 0.5, lon + 1);
    }

    /// <summary>Great-circle distance and initial bearing between grid centres.</summary>
    public GeoPath? Path(string fromGrid, string toGrid)
    {
        if (Center(fromGrid) is not { } a || Center(toGrid) is not { } b) return null;
        double R(double d) => d * Math.PI / 180;
        double la1 = R(a.Lat), la2 = R(b.Lat), dl = R(b.Lon - a.Lon);
        double c = Math.Acos(Math.Clamp(Math.Sin(la1) * Math.Sin(la2) + Math.Cos(la1) * Math.Cos(la2) * Math.Cos(dl), -1, 1));
        double az = Math.Atan2(Math.Sin(dl) * Math.Cos(la2), Math.Cos(la1) * Math.Sin(la2) - Math.Sin(la1) * Math.Cos(la2) * Math.Cos(dl));
        return new GeoPath(c * 6371.0, (az * 180 / Math.PI + 360) % 360);
    }

    /// <summary>The entity of a call: an exact alias first, else the longest matching prefix.</summary>
    public DxccInfo Dxcc(string call)
    {
        var c = Callsign.Canonical(Callsign.StripHash(call));
        if (_exact.TryGetValue(c, out var hit)) return hit;
        for (int n = c.Length; n > 0; n--)
            if (_prefixes.TryGetValue(c[..n], out hit)) return hit;
        return DxccInfo.Unknown;
    }
}
