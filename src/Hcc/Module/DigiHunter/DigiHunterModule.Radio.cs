/*
 * Helpers that turn decodes into effects outside the module and into cached views for the desk.
 * They cover heard spots, map points and the path line, copies of the decode rows, the alert
 * memory, grid-to-grid distance and bearing, the callbook lookup of the DX, the Tx line list and
 * the Rx Frequency filter. ReportHeard is called from OnDecode; Snapshot drives most of the rest
 * on each poll, and the caches let repeated polls skip repeated work.
 */
using System.Globalization;
using System.Text.Json;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace Hcc.Module.DigiHunter;

public sealed partial class DigiHunterModule
{
    private bool Grid46(string grid)
    {
        // A null becomes empty. Only 4 or 6 characters that the geo service accepts as a grid
        // pass.
        var g = (grid ?? "").Trim();
        return (g.Length == 4 || g.Length == 6) && St.Geo.IsGrid(g);
    }

    /// <summary>
    ///     Reports every new, confident decode of another station on an
    ///     amateur band as a heard spot.
    /// </summary>
    private void ReportHeard(DecodeTick tick)
    {
        // A decode is reported only once, while it is new, on air and confident.
        if (!tick.IsNew || tick.OffAir || tick.LowConfidence)
            return;

        var t = St;
        var me = t.Info.MyCall;
        if (Ft8Console.IsOwnTransmit(tick.Message, me))
            return;

        var d = (tick.DxCall ?? "").Trim().ToUpperInvariant();
        if (d.Length < 3 || Ft8Console.SameCall(d, me))
            return;
        // The audio offset must lie within 0..5000 Hz, and the dial must be inside an amateur
        // band.
        if (tick.DfHz is < 0 or > 5000)
            return;

        var dial = t.Radio.Cat.FreqHz;
        if (!t.Radio.Bands.IsAmateur(dial))
            return;

        var host = Host();
        // The spot frequency is the dial plus the offset: 14,074,000 + 1,200 gives 14,075,200 Hz.
        t.Spots.ReportHeard(new HeardReport
        {
            Call = d,
            Grid = Grid46(tick.Grid) ? tick.Grid.Trim().ToUpperInvariant() : "",
            FreqHz = dial + tick.DfHz,
            Snr = tick.Snr,
            Mode = host is not null && DigiBands.IsFt4(host.Mode) ? "FT4" : "FT8"
        });
    }

    private void PaintMap(NativeFt8Host host, DecodeTick[] rows, string me, string myGrid, string dxGrid)
    {
        var t = St;

        // The points: rebuilt once per decode generation, from stations heard
        // within the last minute, each call once.
        if (host.DecodeGen != _mapGen)
        {
            _mapGen = host.DecodeGen;
            var now = Ft8SlotClock.TimeMsOfDay(DateTimeOffset.UtcNow);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var pts = new List<MapPoint>();
            // Rows are walked newest first, so each call is placed from its latest row with a
            // grid; at most MaxRows points are drawn. Age wraps at midnight the same way as in
            // OccupiedTxHz, with a 60 s limit.
            for (var idx = rows.Length - 1; idx >= 0 && pts.Count < MaxRows; idx--)
            {
                var r = rows[idx];
                if (r.OffAir || !Grid46(r.Grid))
                    continue;
                var age = (int)(now - r.TimeMs);
                if (age < 0)
                    age += 86_400_000;
                if (age > 60_000)
                    continue;
                var c = (r.DxCall ?? "").Trim().ToUpperInvariant();
                if (c.Length < 3 || seen.Contains(c))
                    continue;
                if (Ft8Console.IsOwnTransmit(r.Message, me))
                    continue;

                if (t.Geo.Center(r.Grid) is not { } point)
                    continue;
                // Only a row that is placed marks its call, so an older placeable row can still win.
                seen.Add(c);

                pts.Add(new MapPoint
                {
                    Lat = point.Lat,
                    Lon = point.Lon,
                    Label = c,
                    Color = me.Length >= 3
                            && Ft8Console.TryParseAnswerToMe(r.Message, me, out _, out _)
                        ? "#FFB020"
                        : Ft8Console.LooksCq(r.Message) ? "#4CD964" : "#3EC8E8"
                });
            }

            t.Map.Points(pts);
        }

        // The link, painted only when both ends are known.
        var key = myGrid + ">" + dxGrid;
        // The path is repainted only when the pair of grids changes. A null path, when either end
        // can't be placed, is sent so the old line is cleared.
        if (key == _mapPathKey)
            return;
        _mapPathKey = key;

        MapPath path = null;
        var own = t.Geo.Center(myGrid);
        if (own is { } from && Grid46(dxGrid) && t.Geo.Center(dxGrid) is { } to)
            path = new MapPath { From = from, To = to, Color = "#FFB020" };
        t.Map.Path(path);
    }

    private DecodeTick[] Rows()
    {
        // The copy is retried when it throws; after three failed tries the caller gets an empty
        // array instead of an exception.
        for (var tries = 0; tries < 3; tries++)
            try
            {
                return _decodes.ToArray();
            }
            catch (ArgumentException)
            {
                // Decode tick added while copying; try again.
            }
            catch (InvalidOperationException)
            {
            }

        return [];
    }

    /// <summary>
    ///     The alert memory, reset when the station's log book changes.
    /// </summary>
    private DigiAlerts.Memory AlertMemory()
    {
        // The memory is created on first use. When the station's log book object changes, the
        // memory is pointed at the new book and forgotten as a whole.
        var mem = _alertMem ?? (_alertMem = new DigiAlerts.Memory(St.Book, null));
        if (!ReferenceEquals(mem.Book, St.Book))
        {
            mem.Book = St.Book;
            mem.Forget(null);
        }

        return mem;
    }

    /// <summary>
    ///     Distance and bearing from our own grid to a DX grid, cached per pair.
    /// </summary>
    private (int? Km, int? Az) PathTo(string myGrid, string grid)
    {
        // Without two valid grids both values are null.
        if (!Grid46(grid) || !Grid46(myGrid))
            return default;

        var key = myGrid + ">" + grid;
        lock (_paths)
            if (_paths.TryGetValue(key, out var cached))
                return cached;

        var result = default((int? Km, int? Az));
        // A failed or empty path is cached as nulls too, so the pair is not computed again. The
        // bearing uses % 360, so 359.6° rounds to 360 and reads 0.
        try
        {
            if (St.Geo.Path(myGrid, grid) is { } p)
                result = ((int)Math.Round(p.Km), (int)Math.Round(p.AzimuthDeg) % 360);
        }
        catch
        {
        }

        lock (_paths)
        {
            // The cache is emptied all at once when it passes 5000 pairs.
            if (_paths.Count > 5000)
                _paths.Clear();
            _paths[key] = result;
        }

        return result;
    }

    private void LookupDx(string dx)
    {
        dx = (dx ?? "").Trim().ToUpperInvariant();
        // A repeat of the same DX does nothing. A new DX clears the old entry at once, before its
        // own answer comes back.
        if (dx == _lookupCall)
            return;
        _lookupCall = dx;
        _lookup = null;
        if (dx.Length < 3)
            return;

        var t = St;
        _ = Task.Run(async () =>
        {
            try
            {
                var entry = await t.Book.LookupAsync(dx).ConfigureAwait(false);
                // An answer is kept only if the DX has not changed while the lookup ran, so a slow
                // reply for an earlier call is dropped.
                if (entry is not null && _lookupCall == dx)
                {
                    _lookup = entry;
                    t.Changed();
                }
            }
            catch
            {
            }
        });
    }

    private static object[] TxRows(NativeFt8Host host)
    {
        var tx = host.TxLines;
        // At most the newest 80 Tx lines are sent. Each id comes from the line's Unix time in
        // milliseconds.
        var start = Math.Max(0, tx.Length - 80);
        var result = new object[tx.Length - start];
        for (var i = start; i < tx.Length; i++)
        {
            var line = tx[i];
            result[i - start] = new
            {
                id = "tx" + line.Utc.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture),
                time = line.Utc.UtcDateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                timeMs = (uint)line.Utc.UtcDateTime.TimeOfDay.TotalMilliseconds,
                df = line.DfHz,
                msg = line.Message
            };
        }

        return result;
    }

    /// <summary>
    ///     Whether a decode belongs to the Rx Frequency list: it answers us,
    ///     names our call, lies within 25 Hz of our Rx frequency, or names the DX.
    /// </summary>
    internal static bool OnRxFrequency(string msg, int df, int rxDf, string dx, bool toMe, string me = "")
    {
        // The checks run in order and the first match wins. For example, with rxDf 1500 a decode
        // at 1520 Hz matches, while rxDf 0 turns the frequency test off. A leading hash is
        // stripped from each word before calls are compared.
        if (toMe)
            return true;
        if (me.Length >= 3)
            foreach (var token in msg.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                if (Ft8Console.SameCall(Callsign.StripHash(token), me))
                    return true;
        if (rxDf > 0 && Math.Abs(df - rxDf) <= 25)
            return true;
        if (dx.Length < 3)
            return false;
        foreach (var token in msg.Split(' ', StringSplitOptions.RemoveEmptyEntries))
            if (Ft8Console.SameCall(Callsign.StripHash(token), dx))
                return true;
        return false;
    }
}
