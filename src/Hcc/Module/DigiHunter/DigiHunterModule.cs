/*
 * The module class itself: its shared state, manifest loading, the start, activation, deactivation
 * and disposal lifecycle, and the radio helpers the other parts share. OnStartAsync sets up the
 * engine's text, path and version hooks and subscribes to TxDrive and CAT events. On a Start
 * activation, ActivateAsync clears split and RIT and moves the radio to a digital dial, then
 * starts the engine and the spectrum feed. OnDeactivateAsync stops the recording, the feed and the
 * engine and clears the map, and DisposeAsync unsubscribes. Mode, Flag and Int read store settings
 * with fallbacks.
 */
using System.IO;
using System.Globalization;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace Hcc.Module.DigiHunter;

public sealed partial class DigiHunterModule : DeskModuleBase
{
    public const string ModuleId = "digihunter";
    public const string FtModeOp = "ft-mode";

    /// <summary>
    /// This caps both the decode rows shaped per snapshot and the points drawn on the map.
    /// </summary>
    private const int MaxRows = 300;
    private const int AfTrail = 24;

    // How long a named call is listened for before the hunt stands down.
    public const int HuntListenMs = 180_000;
    private IDisposable _af;
    private DigiAlerts.Memory _alertMem;
    private CallbookEntry _lookup;

    /// <summary>
    /// The gate guards the host, audio, journal, start deadline, recorder, recording note and
    /// spectrum feed references.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The list is handed to the host when it is built; the module reads it only through Rows().
    /// </summary>
    private readonly List<DecodeTick> _decodes = new();
    private readonly Ft8Console _console = new();

    // Distance and bearing from our grid to each DX grid, keyed "<my grid>><DX grid>".
    private readonly Dictionary<string, (int? Km, int? Az)> _paths =
        new(StringComparer.OrdinalIgnoreCase);

    private NativeFt8Host _host;
    private BusAudioIo _audio;
    private Ft8QsoJournal _journal;
    private bool _active;
    private string _lookupCall = "";
    private string _status = "";
    private string _lastLogged = "";
    private DateTimeOffset _lastLoggedUtc;
    private long _decodeSeq;
    private long _nextStartTry;

    private long _lastCqAt;
    private string _huntCall = "";
    private long _huntUntil;

    // Clear Tx frequency search: pick a quiet offset and lock it at a slot boundary.
    private bool _toneHunt;
    private int _toneTarget;
    private long _toneUntil;

    /// <summary>
    /// This is the upper bound for LowHz and the passband width set after each tune.
    /// </summary>
    internal const int DataPassbandHz = 3000;

    private long _splitOffAt;

    /// <summary>
    /// EntryDial keeps the radio's frequency when it lies from the band's dial up to 4000 Hz above
    /// it.
    /// </summary>
    internal const long DialWindowHz = 4000;

    private Ft8PeriodRecorder _rec;
    /// <summary>
    /// -1 never equals a decode generation, so the first snapshot always builds the map.
    /// </summary>
    private int _mapGen = -1;
    private string _mapPathKey = "";
    private string _recNote = "";

    public DigiHunterModule()
        : base(LoadManifest())
    {
    }

    private static ModuleManifest LoadManifest()
    {
        // The manifest must be an embedded resource; without it the constructor throws.
        using var s = typeof(DigiHunterModule).Assembly
                          .GetManifestResourceStream("module.json")
                      ?? throw new InvalidOperationException("module.json is not embedded");
        using var r = new StreamReader(s);
        return ModuleManifest.Parse(r.ReadToEnd());
    }

    protected override Task OnStartAsync(CancellationToken ct)
    {
        var t = St;
        _alertMem = new DigiAlerts.Memory(t.Book, null);

        // The engine's texts: the operator's translation, else the key; {0} holes fill positionally.
        DigiEngineHost.Text = (key, args) =>
        {
            // A missing translation falls back to the key itself, and a format error returns the
            // text unformatted.
            var raw = t.T(key, key);
            if (args.Length == 0)
                return raw;
            try
            {
                return string.Format(CultureInfo.InvariantCulture, raw, args);
            }
            catch (FormatException)
            {
                return raw;
            }
        };
        DigiEngineHost.DataRootPath = () => t.Info.DataRoot;
        DigiEngineHost.Version = Manifest.Version;
        DigiEngineHost.NativeDir = Path.GetDirectoryName(typeof(DigiHunterModule).Assembly.Location) ?? "";

        t.Radio.TxDrive.Use(Id, true);
        t.Radio.TxDrive.LevelChanged += OnDriveChanged;

        t.Radio.Cat.Changed += OnRigChanged;
        return Task.CompletedTask;
    }

    private async Task<string> SimplexAsync()
    {
        var rig = St.Radio.Cat;
        var said = "";
        try
        {
            // Split is turned off only when it is set, but RIT is zeroed every time. Any failure
            // is ignored, and the returned text is empty unless split was touched.
            if (rig.SplitTxHz != 0)
            {
                var err = await rig.SetSplitAsync(0).ConfigureAwait(false);
                said = err.Length > 0
                    ? err
                    : St.T("ft8.splitOff", "SPLIT off: FT8/FT4 transmits on the dial");
            }
        }
        catch
        {
        }

        try
        {
            await rig.SetRitAsync(0).ConfigureAwait(false);
        }
        catch
        {
        }

        if (said.Length > 0)
            Say(said);
        return said;
    }

    private void OnRigChanged()
    {
        try
        {
            // This runs only while the module is active and split is set, and at most once per
            // 2000 ms. The work goes to the thread pool so the CAT event returns at once.
            if (!_active || St.Radio.Cat.SplitTxHz == 0)
                return;

            var now = Environment.TickCount64;
            if (now - Interlocked.Read(ref _splitOffAt) < 2000)
                return;
            Interlocked.Exchange(ref _splitOffAt, now);

            _ = Task.Run(async () =>
            {
                await SimplexAsync().ConfigureAwait(false);
                try
                {
                    St.Changed();
                }
                catch
                {
                }
            });
        }
        catch
        {
        }
    }

    /// <summary>
    ///     Moves the radio to a digital dial and opens its receive passband
    ///     to the data passband width.
    /// </summary>
    private async Task<string> TuneDigitalAsync(long hz, string mode)
    {
        // A tuning error is returned. A failure to set the passband is ignored, so the tune still
        // counts as done.
        var err = await St.Radio.Cat.TuneAsync(hz, mode).ConfigureAwait(false);
        if (err.Length > 0)
            return err;

        try
        {
            await St.Radio.Cat.SetPassbandAsync(DataPassbandHz).ConfigureAwait(false);
        }
        catch
        {
        }

        return "";
    }

    protected override Task OnPttDroppedAsync(string reason)
    {
        _toneHunt = false;
        // A reason starting with "SWR" halts with "swr", which Snapshot reports in halted; any
        // other reason halts with "dropped".
        var fault = reason.StartsWith("SWR", StringComparison.OrdinalIgnoreCase);
        try
        {
            Host()?.Halt(fault ? "swr" : "dropped");
        }
        catch
        {
        }

        Say("PTT: " + reason);
        try
        {
            St.Changed();
        }
        catch
        {
        }

        return Task.CompletedTask;
    }

    public override async Task ActivateAsync(ActivationReason reason, CancellationToken ct)
    {
        _active = true;

        // A fresh activation repaints the map points and the path.
        _mapGen = -1;
        _mapPathKey = "";

        // Only a Start activation clears split and retunes; other activations keep the radio where
        // it is.
        if (reason == ActivationReason.Start)
        {
            await SimplexAsync().ConfigureAwait(false);

            var entry = EntryDial(St.Radio.Cat.FreqHz);
            if (entry > 0)
            {
                var err = await TuneDigitalAsync(entry, Mode()).ConfigureAwait(false);
                if (err.Length > 0)
                    Say(err);
                else
                {
                    St.Radio.Cat.ShowDial(entry, Mode());
                    St.Store.Set("band", DigiBands.NameOf(entry));
                }
            }
        }

        EnsureEngine();
        SyncAf();
    }

    /// <summary>
    ///     Holds the audio spectrum feed only while the module is active and
    ///     the waterfall is switched on.
    /// </summary>
    private void SyncAf()
    {
        // The feed object is disposed outside the lock, and any error from it is dropped.
        var want = _active && Started && St.Store.Get("wf", "0") == "1";
        IDisposable stop = null;
        lock (_gate)
        {
            if (want && _af is null)
                _af = AfRequest();
            else if (!want && _af is not null)
            {
                stop = _af;
                _af = null;
            }
        }

        try
        {
            stop?.Dispose();
        }
        catch
        {
        }
    }

    protected override Task OnDeactivateAsync(CancellationToken ct)
    {
        _active = false;

        // The recording stops before the engine, so its note says the operator left the desk.
        StopRec("left the desk");
        SyncAf();
        StopEngine("leave");
        try
        {
            St.Map.Clear();
        }
        catch
        {
        }

        return Task.CompletedTask;
    }

    public override async ValueTask DisposeAsync()
    {
        _active = false;
        // Unsubscribing and dropping the feed happen only if the module started. The engine is
        // stopped in either case.
        if (Started)
            SyncAf();
        if (Started)
        {
            St.Radio.TxDrive.LevelChanged -= OnDriveChanged;
            St.Radio.Cat.Changed -= OnRigChanged;
            St.Radio.TxDrive.Use(Id, false);
        }

        StopEngine("dispose");
        await base.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    ///     The dial an entry into FT8/FT4 should open on: the rig's own
    ///     frequency when it already sits in this mode's window on the current
    ///     band, else that band's dial; on a band without one, the dial of the
    ///     stored band or 20 m.
    /// </summary>
    private long EntryDial(long freq)
    {
        var mode = Mode();
        // With a dial on the current band, the radio's frequency is kept when it is from that dial
        // up to 4000 Hz above it. For a dial of 14,074,000, 14,075,500 stays and 14,080,000 moves
        // to the dial. Without a dial here, the stored band or 20m is used.
        var here = DialOf(Band(), mode);
        if (here > 0)
            return freq < here || freq >= here + DialWindowHz ? here : freq;

        return DialOf(DigiBands.Find(St.Store.Get("band", "20m"))?.Name ?? "20m", mode);
    }

    private long DialOf(string band, string mode)
    {
        // An unknown band or a band without a dial for the mode gives 0. A dial marked on the
        // radio is used only inside the band's edges; otherwise the nominal dial is used.
        var b = DigiBands.Find(band);
        if (b is null)
            return 0;

        var nominal = DigiBands.DialHz(b.Name, mode);
        if (nominal <= 0)
            return 0;

        long marked = 0;
        try
        {
            marked = St.Radio.Bands.DialHz(b.Name, mode);
        }
        catch
        {
        }

        return marked < b.LowHz || marked >= b.HighHz ? nominal : marked;
    }

    private string Mode()
    {
        return DigiBands.TryMode(St.Store.Get("mode", "FT8"), out var mode) ? mode : "FT8";
    }

    private bool Flag(string key, bool fallback)
    {
        // Any stored value other than "0" reads as on.
        return St.Store.Get(key, fallback ? "1" : "0") != "0";
    }

    private void SetFlag(string key, bool on)
    {
        St.Store.Set(key, on ? "1" : "0");
    }

    private static int Int(string text, int fallback)
    {
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
            ? value
            : fallback;
    }

    /// <summary>
    ///     Where the Record button's periods land.
    /// </summary>
    internal string RecFolder => Path.Combine(St.Info.DataRoot, ModuleId, "rec");
}
