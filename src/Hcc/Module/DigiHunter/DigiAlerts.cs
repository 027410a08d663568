/*
 * Ranks one decoded row of digital traffic against the user's alert settings and the log book, and
 * returns a Hit that carries a primary kind, badge, rank class, color, sound, detail text and a
 * hidden state. FromStore reads the settings from "alert."-prefixed store keys, and KeyOf maps
 * incoming keys back to flag names. Evaluate resolves the row's call and applies the ignore list.
 * It then gets a Lookup from a Memory cache, which holds log-book answers under a lock for 60
 * seconds. Next it gathers kinds in a fixed order and picks the primary, which ColorOf, RankOf and
 * BadgeOf turn into display values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HamCommandCenter.Modules;

namespace Hcc.Module.DigiHunter;

/// <summary>
/// Rank and color Decode Console rows by what they would mean for
/// you to work.
/// </summary>
public static class DigiAlerts
{
    /// <summary>
    /// These strings serve three purposes: store key suffixes (after "alert."), the kind names kept
    /// in Hit.Kinds, and the patterns matched in ColorOf, RankOf and BadgeOf. Changing a value
    /// therefore changes all three at once.
    /// </summary>
    public const string You = "you", Cq = "cq", Call = "call",
        Grid = "grid", Prefix = "prefix", State = "state",
        Province = "province", Zone = "zone", Continent = "continent",
        Marathon = "marathon", Hunt = "hunt",
        Dxcc = "dxcc", DxccBand = "dxccBand", DxccMode = "dxccMode",
        Station = "station", StationBand = "stationBand",
        StationMode = "stationMode", B4 = "b4";

    /// <summary>Every flag a setting key may name.</summary>
    public static readonly string[] Flags =
    {
        You, Cq, Call,
        // Each names something not yet on the log
        Dxcc, DxccBand, DxccMode, Station, Grid, Prefix,
        State, Province, Zone, Continent, Marathon, Hunt,
        // Worked-before handling
        B4, "hideB4", "neededOnly",
        // Modifier: changes whether an alert sounds
        "sound",
        // QSL flags
        "lotw", "eqsl",
        "highlight",
    };

    /// <summary>List-valued settings.</summary>
    public static readonly string[] Lists = { "wantedCalls", "wantedGrids", "ignore" };

    /// <summary>
    /// Both checks are ordinal and case-sensitive, unlike KeyOf, so "DXCC" fails here but resolves
    /// through KeyOf.
    /// </summary>
    public static bool IsFlag(string key) => Flags.Contains(key, StringComparer.Ordinal);
    public static bool IsList(string key) => Lists.Contains(key, StringComparer.Ordinal);

    /// <summary>The flag a wire key names, or "".</summary>
    public static string KeyOf(string raw)
    {
        // The prefixes are stripped in order, "alert." first and then "jtalert.". For example, "
        // Alert.dxccband " becomes "dxccband" and matches "dxccBand", while "jtalert.alert.cq"
        // keeps "alert.cq" and matches nothing.
        string k = (raw ?? "").Trim();
        if (k.StartsWith("alert.", StringComparison.OrdinalIgnoreCase)) k = k[6..];
        // JTAlert's own prefix works too.
        if (k.StartsWith("jtalert.", StringComparison.OrdinalIgnoreCase)) k = k[8..];
        // The result is the spelling from Flags or Lists, not the caller's casing, so it can be
        // used directly as a store key suffix.
        return Flags.Concat(Lists).FirstOrDefault(f => f.Equals(k, StringComparison.OrdinalIgnoreCase)) ?? "";
    }

    /// <summary>What to look for and how to say it.</summary>
    public sealed record Config
    {
        public bool You { get; init; } = true;
        public bool Cq { get; init; } = true;
        public bool Call { get; init; } = true;
        public bool Grid { get; init; } = true;
        public bool Prefix { get; init; } = true;
        public bool State { get; init; } = true;
        public bool Province { get; init; } = true;
        public bool Zone { get; init; } = true;
        public bool Continent { get; init; } = true;
        public bool Marathon { get; init; } = true;
        public bool Hunt { get; init; } = true;
        public bool Dxcc { get; init; } = true;
        public bool DxccBand { get; init; } = true;
        public bool DxccMode { get; init; } = true;
        /// <summary>
        /// Station is off by default, both here and in FromStore.
        /// </summary>
        public bool Station { get; init; }
        public bool ShowB4 { get; init; } = true;
        public bool HideB4 { get; init; }
        public bool NeededOnly { get; init; }
        /// <summary>
        /// FromStore never sets MuteB4 and ToWire never sends it, so it keeps this default unless a
        /// caller sets it with an initializer.
        /// </summary>
        public bool MuteB4 { get; init; } = true;
        public bool Lotw { get; init; } = true;
        public bool Eqsl { get; init; } = true;
        public bool Sound { get; init; } = true;
        public bool Highlight { get; init; } = true;

        /// <summary>
        /// The sets ignore case when matching, and SplitList also upper-cases their entries.
        /// </summary>
        public HashSet<string> WantedCalls { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> WantedGrids { get; init; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Ignore { get; init; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Flag members take their property names, but the three lists go out under lower-case
        /// names as space-joined strings sorted ordinally. For example, {K1ABC, AA1X} becomes "AA1X
        /// K1ABC", so the output stays the same regardless of set order.
        /// </summary>
        public object ToWire() => new
        {
            You, Cq, Call, Grid, Prefix, State, Province, Zone, Continent,
            Marathon, Hunt, Dxcc, DxccBand, DxccMode, Station, ShowB4, HideB4,
            NeededOnly, Sound, Lotw, Eqsl, Highlight,
            wantedCalls = string.Join(" ", WantedCalls.Order(StringComparer.Ordinal)),
            wantedGrids = string.Join(" ", WantedGrids.Order(StringComparer.Ordinal)),
            ignore = string.Join(" ", Ignore.Order(StringComparer.Ordinal)),
        };
    }

    /// <summary>Blank means unset and keeps the default. Only "0"
    /// reads as off.</summary>
    public static Config FromStore(IModuleStore store)
    {
        // Any non-blank value other than "0" reads as on, so "false" or "no" stored under a key
        // still turns that alert on.
        bool On(string key, bool fallback)
        {
            string v = store.Get("alert." + key, "");
            return v.Length == 0 ? fallback : v != "0";
        }
        // DXCC is read first because its value is the fallback for DxccBand and DxccMode. For
        // example, with alert.dxcc="0" and alert.dxccBand unset, DxccBand is false; with
        // alert.dxccBand="1", it is true.
        bool dxcc = On(Dxcc, true);
        return new Config
        {
            You = On(You, true), Cq = On(Cq, true), Call = On(Call, true),
            Grid = On(Grid, true), Prefix = On(Prefix, true), State = On(State, true),
            Province = On(Province, true), Zone = On(Zone, true),
            Continent = On(Continent, true), Marathon = On(Marathon, true),
            Hunt = On(Hunt, true), Dxcc = dxcc,
            // The DXCC-family children follow DXCC unless set.
            DxccBand = On(DxccBand, dxcc), DxccMode = On(DxccMode, dxcc),
            Station = On(Station, false), ShowB4 = On(B4, true),
            HideB4 = On("hideB4", false), NeededOnly = On("neededOnly", false),
            Sound = On("sound", true), Lotw = On("lotw", true), Eqsl = On("eqsl", true), Highlight = On("highlight", true),
            WantedCalls = SplitList(store.Get("alert.wantedCalls", "")),
            WantedGrids = SplitList(store.Get("alert.wantedGrids", "")),
            Ignore = SplitList(store.Get("alert.ignore", "")),
        };
    }

    /// <summary>
    /// Splits on commas, semicolons and whitespace, upper-cases each token and drops tokens shorter
    /// than two characters. For example, "k1abc, w;aa1x k1abc" gives {K1ABC, AA1X}: "W" is dropped
    /// and the repeated call collapses.
    /// </summary>
    public static HashSet<string> SplitList(string raw)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var t in (raw ?? "").Split(new[] { ',', ';', ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        {
            string u = t.Trim().ToUpperInvariant();
            if (u.Length >= 2) set.Add(u);
        }
        return set;
    }

    /// <summary>
    /// The outcome of Evaluate; a hidden Hit fills only Hidden, B4 and Entity, or Detail "ignore".
    /// </summary>
    public sealed class Hit
    {
        /// <summary>
        /// Evaluate returns this shared instance when no usable call can be found. It has no kinds,
        /// is not hidden and has empty strings throughout.
        /// </summary>
        public static readonly Hit None = new();
        public string Primary { get; init; } = "";
        public string Badge { get; init; } = "";
        /// <summary>The rank class of the primary kind: "atno",
        /// "band", "mode" or "hunt"; "" where the kind has no rank.</summary>
        public string Rank { get; init; } = "";
        public string Detail { get; init; } = "";
        /// <summary>
        /// Kinds keep the order in which Evaluate added them, and that order decides the primary.
        /// </summary>
        public IReadOnlyList<string> Kinds { get; init; } = Array.Empty<string>();
        public bool Needed { get; init; }
        public bool B4 { get; init; }
        public bool Lotw { get; init; }
        public bool Eqsl { get; init; }
        public string Sound { get; init; } = "";
        public bool Hidden { get; init; }
        public string Color { get; init; } = "";
        /// <summary>The entity the call resolved to.</summary>
        public string Entity { get; init; } = "";
    }

    /// <summary>What the log book says about one call on one band,
    /// mode and grid.</summary>
    public readonly record struct Lookup(
        HamCommandCenter.Modules.LogNeed Need, bool WorkedAny,
        bool WorkedBand, bool WorkedSlot);

    /// <summary>Log book answers, held for a short while, keyed by
    /// call, band, mode and grid.</summary>
    public sealed class Memory
    {
        /// <summary>How long a held answer stays fresh.</summary>
        public const int KeepMs = 60000;

        /// <summary>
        /// Maps each key to the answer and the clock reading taken when its look began.
        /// </summary>
        readonly Dictionary<string, (Lookup Look, long At)> _kept = new();
        readonly Func<long> _now = () => Environment.TickCount64;
        /// <summary>
        /// The gate guards only _kept. Book queries run outside it, so two concurrent misses on one
        /// key can both ask the book, and the later store wins.
        /// </summary>
        readonly object _gate = new();

        /// <summary>
        /// Replacing Book leaves earlier answers in place until they age out or Forget drops them.
        /// </summary>
        public ILogBook Book { get; set; } = new NullLogBook();

        /// <summary>The book to ask and the clock in ms; null keeps the default tick count.</summary>
        public Memory(ILogBook book, Func<long> now)
        {
            // Field initializers run before this body, so a null book keeps the NullLogBook and a
            // null clock keeps TickCount64.
            Book = book ?? Book;
            _now = now ?? _now;
        }

        public Lookup Look(string call, string band, string mode, string grid)
        {
            // Call comes first in the key, which Forget relies on; for example,
            // "K1ABC|20m|FT8|FN42".
            string key = call + "|" + band + "|" + mode + "|" + grid;
            long now = _now();
            // An answer is fresh while younger than KeepMs. Stored at 10000, a look at 69999 hits,
            // while one at 70000 reads the book again.
            lock (_gate)
                if (_kept.TryGetValue(key, out var hit) && now - hit.At < KeepMs)
                    return hit.Look;

            Lookup l;
            try
            {
                var book = Book;
                if (!book.Ready)
                {
                    l = new Lookup(HamCommandCenter.Modules.LogNeed.None, false, false, false);
                }
                else
                {
                    // Empty band, mode or grid is passed as null to mean no such constraint.
                    var need = book.Needed(call, band.Length > 0 ? band : null,
                        mode.Length > 0 ? mode : null, grid.Length > 0 ? grid : null);
                    bool wa = book.Worked(call);
                    // Each narrower check runs only if the wider one held, so WorkedSlot implies
                    // WorkedBand, which implies WorkedAny, and unneeded book queries are skipped.
                    bool wb = wa && band.Length > 0 && book.Worked(call, band);
                    bool ws = wb && mode.Length > 0 && book.Worked(call, band, mode);
                    l = new Lookup(need, wa, wb, ws);
                }
            }
            catch
            {
                // A throwing book yields the same empty answer as an unready one, so the row reads
                // as nothing worked.
                l = new Lookup(HamCommandCenter.Modules.LogNeed.None, false, false, false);
            }

            lock (_gate)
            {
                // Once more than 4000 answers are held, the whole map is dropped rather than
                // trimmed, which bounds its size.
                if (_kept.Count > 4000) _kept.Clear();
                // A not-ready book is not an answer worth holding:
                // it would outlive the moment the file arrives.
                if (l.Need.Ready) _kept[key] = (l, now);
            }
            return l;
        }

        /// <summary>Drops the held answers for one call, so the next
        /// look reads the book again. null or empty clears
        /// everything.</summary>
        public void Forget(string call = null)
        {
            lock (_gate)
            {
                if (string.IsNullOrEmpty(call)) { _kept.Clear(); return; }
                // Matching on call plus "|" keeps "K1AB" from dropping "K1ABC" entries. ToList
                // snapshots the keys, because removing entries while enumerating Keys would throw.
                foreach (var k in _kept.Keys.Where(k =>
                    k.StartsWith(call + "|", StringComparison.OrdinalIgnoreCase)).ToList())
                    _kept.Remove(k);
            }
        }
    }

    static void Add(List<string> kinds, List<string> details, string kind, string detail)
    {
        // The first detail for a kind wins, and a repeat is ignored along with its detail. A blank
        // detail adds the kind alone, so details can be shorter than kinds.
        if (kinds.Contains(kind)) return;
        kinds.Add(kind);
        if (!string.IsNullOrWhiteSpace(detail)) details.Add(detail.Trim());
    }

    /// <summary>Whether the first word of the message is my call.</summary>
    static bool AddressedTo(string msg, string me)
    {
        // A call shorter than three characters never matches, which also covers an empty or unset
        // own call.
        if (me.Length < 3) return false;
        int space = msg.IndexOf(' ');
        // Only the first word is compared, or the whole message when there is no space, using
        // exact equality after canonicalizing.
        return Callsign.Canonical(Callsign.StripHash(space > 0 ? msg[..space] : msg)) == me;
    }

    /// <summary>One Decode Console row, resolved.</summary>
    public static Hit Evaluate(
        Config cfg, Memory memory, IGeo geo,
        string myCall, string call, string message, string band, string mode, string grid)
    {
        // The text is upper-cased once here so that the parsing helpers and the "RR73" check see a
        // single case.
        string text = (message ?? "").Trim().ToUpperInvariant();
        string me = Callsign.Canonical(myCall);
        string row = Callsign.StripHash(call);
        // With no usable call in the column, the decoded text says
        // who is calling.
        if (row.Length < 3)
            row = Callsign.StripHash(HamCommandCenter.Core.Ft8Console.ExtractWorkCall(text, me));
        string canonical = Callsign.Canonical(row);
        // Returning None here skips the ignore check and the log lookup.
        if (canonical.Length < 3) return Hit.None;

        // Ignore only ever hides.
        if (cfg.Ignore.Contains(canonical) || cfg.Ignore.Contains(row))
            return new Hit { Hidden = true, Detail = "ignore" };

        band = (band ?? "").Trim();
        mode = (mode ?? "").Trim().ToUpperInvariant();
        string g4 = (grid ?? "").Trim().ToUpperInvariant();
        // A longer locator is cut to its square, for example "FN42ab" becomes "FN42". "RR73" is
        // refused even if it passes IsGrid, because it is also a common FT8 message token.
        if (g4.Length > 4) g4 = g4[..4];
        if (g4.Length < 4 || !geo.IsGrid(g4) || g4 == "RR73") g4 = "";

        // The canonical call is used so that cache keys and Forget agree, whatever form the row
        // showed.
        Lookup look = memory.Look(canonical, band, mode, g4);
        LogNeed need = look.Need;
        // Only a ready answer that says worked on this band counts as worked before; a contact on
        // another band does not.
        bool workedBefore = need.Ready && look.WorkedBand;
        bool qslLotw = cfg.Lotw && need.Lotw;
        bool qslEqsl = cfg.Eqsl && need.Eqsl;

        // The entity: the prefix lookup first, the log book's otherwise.
        DxccInfo dxcc;
        // The prefix lookup uses the stripped call, not the canonical one. If it throws, the
        // entity falls back to the log book's.
        try { dxcc = geo.Dxcc(row); } catch { dxcc = DxccInfo.Unknown; }
        string entity = dxcc.Found && dxcc.Entity.Length > 0 ? dxcc.Entity : need.Entity;

        var kinds = new List<string>(6);
        var details = new List<string>(6);

        if (cfg.You && me.Length >= 3 &&
            HamCommandCenter.Core.Ft8Console.TryParseAnswerToMe(text, me, out _, out _))
            Add(kinds, details, You, "YOU");

        if (cfg.Call && (cfg.WantedCalls.Contains(canonical) || cfg.WantedCalls.Contains(row)))
            Add(kinds, details, Call, canonical);

        // Every log-based kind depends on a ready answer, so with an unready book only You, Call
        // and Cq can appear.
        if (need.Ready)
        {
            // The wider catch masks the narrower one: a new entity
            // says nothing more about its band or mode.
            if (cfg.Dxcc && need.NewEntity) Add(kinds, details, Dxcc, "NEW " + entity);
            else if (cfg.DxccBand && need.NewBand && band.Length > 0) Add(kinds, details, DxccBand, "BAND " + entity + " " + band);
            else if (cfg.DxccMode && need.NewSlot && mode.Length > 0) Add(kinds, details, DxccMode, "MODE " + entity + " " + mode);
            // Station: same suppression order as the Dxcc family.
            if (cfg.Station)
            {
                // The Station sub-kinds are gated by the Dxcc, DxccBand and DxccMode switches, and
                // they form their own chain, so one row can carry both a Dxcc-family and a Station
                // kind. For example, a row worked on 40m but not on 20m gives StationBand.
                if (cfg.Dxcc && !look.WorkedAny) Add(kinds, details, Station, "NEW CALL " + canonical);
                else if (cfg.DxccBand && look.WorkedAny && band.Length > 0 && !look.WorkedBand) Add(kinds, details, StationBand, "BAND CALL " + canonical + " " + band);
                else if (cfg.DxccMode && look.WorkedBand && mode.Length > 0 && !look.WorkedSlot) Add(kinds, details, StationMode, "MODE CALL " + canonical + " " + mode);
            }
            // The year comes from the current UTC clock, not from the decode.
            if (cfg.Marathon && need.NewMarathon) Add(kinds, details, Marathon, "MAR " + DateTime.UtcNow.Year + " " + entity);
            if (cfg.State && need.NewState && need.State.Length > 0) Add(kinds, details, State, need.State);
            if (cfg.Province && need.NewProvince && need.Province.Length > 0) Add(kinds, details, Province, need.Province);
            // A grid alerts only if the square is valid and the wanted-grid list is either empty
            // or contains it.
            if (cfg.Grid && g4.Length == 4 && need.NewGrid &&
                (cfg.WantedGrids.Count == 0 || cfg.WantedGrids.Contains(g4)))
                Add(kinds, details, Grid, g4);
            if (cfg.Prefix && need.NewPrefix && need.Prefix.Length > 0) Add(kinds, details, Prefix, "WPX " + need.Prefix);
            if (cfg.Zone && need.NewZone && need.CqZone > 0) Add(kinds, details, Zone, "CQZ " + need.CqZone);
            if (cfg.Continent && need.NewContinent && need.Continent.Length > 0) Add(kinds, details, Continent, need.Continent);
            if (cfg.Hunt && need.NewFieldRef && need.FieldRef.Length > 0)
                Add(kinds, details, Hunt, (need.FieldProgram + " " + need.FieldRef).Trim());
        }

        // CQ is suppressed when the row already answers you.
        if (cfg.Cq && HamCommandCenter.Core.Ft8Console.LooksCq(text) && !kinds.Contains(You))
            Add(kinds, details, Cq, "CQ");

        // Needed: any kind other than CQ and worked-before.
        bool queueNeeded = kinds.Any(k => k is not (Cq or B4));
        if (cfg.ShowB4 && workedBefore) Add(kinds, details, B4, "B4");

        bool needed = queueNeeded;
        bool wanted = cfg.WantedCalls.Contains(canonical) || cfg.WantedCalls.Contains(row);
        // An answer to you, or a message addressed to you, is never
        // hidden.
        bool answering = kinds.Contains(You) || AddressedTo(text, me);
        // The primary is the first kind added that is not B4 or CQ, so You outranks Call, which
        // outranks the DXCC family. Otherwise the first remaining kind is used, so [Dxcc, Grid,
        // Cq, B4] gives Dxcc and [Cq, B4] gives Cq.
        string primary = kinds.FirstOrDefault(k => k is not (B4 or Cq)) ?? kinds.FirstOrDefault() ?? "";
        // A B4 primary never sounds. A worked-before row sounds only if its primary is You, MuteB4
        // is off, or the call is wanted.
        bool sound = cfg.Sound && primary != "" && primary != B4 &&
            (primary == You || !workedBefore || !cfg.MuteB4 || wanted);
        // NeededOnly applies only when the book is ready, so rows are not hidden while the log is
        // unavailable.
        if (cfg.NeededOnly && need.Ready && !queueNeeded && !answering)
            return new Hit { Hidden = true, B4 = workedBefore, Entity = entity };
        // A worked-before row with only CQ or B4 kinds is hidden unless it answers you or the call
        // is wanted.
        if (cfg.HideB4 && workedBefore && !answering && !wanted && !queueNeeded)
            return new Hit { Hidden = true, B4 = true, Entity = entity };

        return new Hit
        {
            Primary = primary,
            Badge = primary == "" ? "" : BadgeOf(primary),
            Rank = RankOf(primary),
            Detail = string.Join(" · ", details.Distinct()),
            Kinds = kinds,
            Needed = needed,
            B4 = workedBefore,
            Lotw = qslLotw,
            Eqsl = qslEqsl,
            Sound = sound ? primary : "",
            Color = cfg.Highlight ? ColorOf(primary) : "",
            Entity = entity,
        };
    }

    /// <summary>One color per kind; "" is the neutral bucket.</summary>
    public static string ColorOf(string primary) => primary switch
    {
        You => "#FF4D5E",                                  // red
        Call => "#FF8C00",                                 // dark orange
        Dxcc or Station => "#FFB300",                      // amber
        DxccBand or StationBand => "#FF7043",              // deep orange
        DxccMode or StationMode => "#F6C445",              // yellow
        Grid => "#00D4FF",                                 // cyan
        Prefix => "#F6C445",                               // yellow
        State or Province => "#50C878",                    // green
        Zone or Marathon or Continent => "#FF7043",        // deep orange
        Hunt => "#00D4FF",                                 // cyan
        Cq => "#C4A050",                                   // gold
        _ => "",
    };

    /// <summary>The rank class of a kind: "atno", "band", "mode" or
    /// "hunt"; "" where the kind has no rank.</summary>
    public static string RankOf(string primary) => primary switch
    {
        You or Call or Dxcc or Station => "atno",
        Zone or DxccBand or Province or Marathon or StationBand or State or Continent => "band",
        Grid or DxccMode or StationMode or Prefix => "mode",
        Hunt => Hunt,
        _ => "",
    };

    /// <summary>
    /// Kinds without their own case fall back to their upper-cased name, so "lotw" gives "LOTW".
    /// Dxcc and Station share "NEW", so a badge alone does not tell them apart.
    /// </summary>
    public static string BadgeOf(string kind) => kind switch
    {
        You => "YOU",
        Cq => "CQ",
        Call => "CALL",
        Grid => "GRID",
        Prefix => "WPX",
        State => "ST",
        Province => "VE",
        Zone => "CQZ",
        Continent => "CONT",
        Marathon => "MAR",
        Hunt => "HUNT",
        Dxcc or Station => "NEW",
        DxccBand or StationBand => "BAND",
        DxccMode or StationMode => "MODE",
        B4 => "B4",
        _ => kind.ToUpperInvariant(),
    };
}
