/*
 * Dispatches the desk's commands for the module. Band and mode changes go through QsyBandAsync and
 * SetModeAsync, which stop any transmission before retuning. OnOpAsync first handles ops that work
 * with or without an engine. With no host, setting ops are only stored for the next start, and
 * engine ops fail with the engine status. With a host, each op is passed to it and mirrored into
 * the store. Work, SetDx, FindHeard and FindClicked start QSOs from decode rows, and Str, Num and
 * On read loose JSON fields with defaults.
 */
using System.Globalization;
using System.Text.Json;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace Hcc.Module.DigiHunter;

public sealed partial class DigiHunterModule
{
    /// <summary>
    /// These are the ops that need a running engine. The set is used only to choose the failure
    /// text when no host exists.
    /// </summary>
    internal static readonly HashSet<string> EngineOps = new(StringComparer.Ordinal)
    {
        "work", "dx", "tx6", "freetext", "cq", "enable", "stop", "halt", "log", "clear", "clear-rx",
        "rxdf", "listen", "txdf", "location", "push-grid", "deep"
    };

    protected override Task<ModuleReply> OnBandAsync(JsonElement msg, CancellationToken ct)
    {
        return QsyBandAsync(Host(), Str(msg, "band"), Str(msg, "mode"));
    }

    protected override Task<ModuleReply> OnModeAsync(JsonElement msg, CancellationToken ct)
    {
        // A mode this module does not take falls through to the base handler.
        return DigiBands.TryMode(Str(msg, "mode"), out _)
            ? SetModeAsync(Host(), Str(msg, "mode"), Str(msg, "band"))
            : base.OnModeAsync(msg, ct);
    }

    protected override async Task<ModuleReply> OnOpAsync(string op, JsonElement msg, CancellationToken ct)
    {
        var t = St;
        var host = Host();
        // Every op except cat-level, cat-func and wf counts as operator activity on the sequencer,
        // including ops that later fail as unknown.
        if (op is not ("cat-level" or "cat-func" or "wf"))
            host?.Sequencer.NoteActivity();

        switch (op)
        {
            case FtModeOp:
                return await SetModeAsync(host, Str(msg, "mode"), Str(msg, "band")).ConfigureAwait(false);

            case "qsy-band":
                var qsyBand = DigiBands.Find(Str(msg, "band"));
                // The band must have a dial for the stored mode; otherwise the op reports as
                // unknown.
                if (qsyBand is null || DialOf(qsyBand.Name, Mode()) <= 0)
                    return ModuleReply.Fail(ModuleOps.Unknown(Id, op));
                return await QsyBandAsync(host, qsyBand.Name, "").ConfigureAwait(false);

            // Accepted and ignored.
            case "cat-level":
            case "cat-func":
                return ModuleReply.Ok;

            case "wf":
                t.Store.Set("wf", On(msg) ? "1" : "0");
                // The waterfall setting is stored first, so SyncAf reads the new value when it
                // takes or drops the spectrum feed.
                SyncAf();
                t.Changed();
                return ModuleReply.Ok;

            case "autolog":
                SetFlag("autolog", On(msg));
                t.Changed();
                return ModuleReply.Done(Flag("autolog", true) ? "AUTO-LOG on" : "AUTO-LOG off");

            case "txlevel":
                if (!Num(msg, "level", out var level))
                    return ModuleReply.Fail("TX level?");
                // SetLevel returns an empty string on success.
                var levelErr = t.Radio.TxDrive.SetLevel(level);
                return levelErr.Length > 0 ? ModuleReply.Fail(levelErr) : ModuleReply.Ok;

            case "txauto":
                var autoErr = t.Radio.TxDrive.SetAuto(On(msg));
                t.Changed();
                return autoErr.Length > 0
                    ? ModuleReply.Fail(autoErr)
                    : ModuleReply.Done(t.Radio.TxDrive.Auto ? "AUTO PWR" : "MAN PWR");

            case "alert":
                var alertKey = DigiAlerts.KeyOf(Str(msg, "key"));
                if (alertKey.Length == 0)
                    return ModuleReply.Fail("alert?");
                if (DigiAlerts.IsList(alertKey))
                {
                    // List alerts store the words of the "value" string joined by spaces; a
                    // missing or non-string value stores an empty list.
                    var list = msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("value", out var listEl) &&
                               listEl.ValueKind == JsonValueKind.String
                        ? listEl.GetString() ?? ""
                        : "";
                    t.Store.Set("alert." + alertKey, string.Join(" ", DigiAlerts.SplitList(list)));
                }
                else
                    t.Store.Set("alert." + alertKey, On(msg) ? "1" : "0");

                t.Changed();
                return ModuleReply.Ok;

            case "autoseq":
                SetFlag("autoSeq", On(msg));
                // Reconfiguring from Options pushes every stored setting to the host, not only
                // this one.
                host?.Configure(Options());
                t.Changed();
                return ModuleReply.Done(Flag("autoSeq", true) ? "AUTO SEQ on" : "AUTO SEQ off");

            case "activity":
                var activity = Ft8Console.NormalizeActivity(Str(msg, "text"));
                t.Store.Set("activity", activity);
                t.Changed();
                return ModuleReply.Done("CQ " + activity);

            case "watchdog":
                // The accepted range is 0..60 minutes, and 0 turns the watchdog off.
                if (!Num(msg, "minutes", out var minutes) || minutes is < 0 or > 60)
                    return ModuleReply.Fail("Tx watchdog?");
                t.Store.Set("watchdogMin", minutes.ToString(CultureInfo.InvariantCulture));
                host?.Configure(Options());
                t.Changed();
                return ModuleReply.Done(minutes == 0
                    ? "Tx watchdog off"
                    : "Tx watchdog " + minutes + " min");

            case "rec":
                return Rec(msg);

            case "limits":
                // An omitted edge keeps its current value. Each edge is clamped before they are
                // compared, so lowHz 4000 becomes 3000, and a low of 2500 with a high of 2000 is
                // refused.
                var low = Num(msg, "lowHz", out var lowIn) ? Math.Clamp(lowIn, 0, DataPassbandHz) : LowHz();
                var high = Num(msg, "highHz", out var highIn) ? Math.Clamp(highIn, 200, 5000) : HighHz();
                if (high <= low)
                    return ModuleReply.Fail("Decode window?");
                t.Store.Set("lowHz", low.ToString(CultureInfo.InvariantCulture));
                t.Store.Set("highHz", high.ToString(CultureInfo.InvariantCulture));
                host?.ApplyDecodeLimits(1, low, high);
                t.Changed();
                return ModuleReply.Ok;

            default:
                // Without an engine the settings below are only stored; Options() hands them to
                // the host when the next one starts. A hunt is accepted and dropped.
                if (host is null)
                    switch (op)
                    {
                        case "holdtx":
                            SetFlag("holdTx", On(msg));
                            t.Changed();
                            return ModuleReply.Ok;

                        case "skiptx1":
                            SetFlag("skipTx1", On(msg));
                            t.Changed();
                            return ModuleReply.Ok;

                        case "answerall":
                            SetFlag("answerAll", On(msg));
                            t.Changed();
                            return ModuleReply.Ok;

                        case "callpick":
                            t.Store.Set("callPick", Str(msg, "pick").Equals("best", StringComparison.OrdinalIgnoreCase)
                                ? "best"
                                : "first");
                            t.Changed();
                            return ModuleReply.Ok;

                        case "txfirst":
                            // Only an explicit "first": false chooses the odd period; everything
                            // else keeps even.
                            SetFlag("txEven", msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("first", out var tf) || tf.ValueKind != JsonValueKind.False);
                            t.Changed();
                            return ModuleReply.Ok;

                        case "opmode":
                            var storedOpMode = Ft8Sequencer.ParseOpMode(Str(msg, "mode"));
                            // A non-normal operating mode while FT4 is stored switches the stored
                            // mode to FT8.
                            if (storedOpMode != Ft8OpMode.Normal && DigiBands.IsFt4(Mode()))
                                t.Store.Set("mode", "FT8");
                            t.Store.Set("opMode", Ft8Sequencer.WireName(storedOpMode));
                            t.Changed();
                            return ModuleReply.Ok;

                        case "hunt":
                            return ModuleReply.Ok;

                        default:
                            return EngineOps.Contains(op)
                                ? ModuleReply.Fail(_status.Length > 0 ? _status : "FT8/FT4: the engine is not running")
                                : ModuleReply.Fail(ModuleOps.Unknown(Id, op));
                    }

                switch (op)
                {
                    case "work":
                        var tick = FindClicked(msg);
                        if (tick is null)
                            return ModuleReply.Fail(t.T("core.decodeGone", "That decode is gone"));

                        // Split and RIT are cleared before the QSO starts, so the reply goes out
                        // on the dial.
                        await SimplexAsync().ConfigureAwait(false);
                        var workErr = Work(host, tick);
                        if (workErr.Length > 0)
                            return ModuleReply.Fail(workErr);
                        t.Changed();
                        return ModuleReply.Ok;

                    case "hunt":
                        var named = Str(msg, "call").ToUpperInvariant();
                        if (named.Length < 3 || !Ft8Console.LooksLikeCall(named))
                            return ModuleReply.Fail(t.T("core.decodeNoCall", "Not a call") + ": " + named);
                        if (Ft8Console.SameCall(named, t.Info.MyCall))
                            return ModuleReply.Fail(t.T("core.decodeOwnTx", "That is your own call"));
                        // A station heard recently is worked at once. If there is none, or Work
                        // refuses it, the hunt is armed and waits for the next decode.
                        var heard = FindHeard(named);
                        if (heard is not null && Work(host, heard).Length == 0)
                        {
                            t.Changed();
                            return ModuleReply.Ok;
                        }

                        ArmHunt(host, named);
                        t.Changed();
                        return ModuleReply.Ok;

                    case "tx6":
                    case "freetext":
                        var free = Str(msg, "text").ToUpperInvariant();
                        // Pending QSOs are logged as left before the free text replaces the Tx6
                        // line. The activity stored is the one the console parses from that text.
                        Autolog(host, true);
                        _console.ApplyTx6(free, t.Info.MyCall, t.Info.MyGrid);
                        t.Store.Set("activity", _console.Activity);
                        host.SetTx6(free);
                        t.Changed();
                        return ModuleReply.Ok;

                    case "cq":
                        // A second click within half a second is ignored.
                        var now = Environment.TickCount64;
                        // A second click within 500 ms is swallowed.
                        if (now - _lastCqAt < 500)
                            return ModuleReply.Ok;
                        _lastCqAt = now;

                        await SimplexAsync().ConfigureAwait(false);

                        // CQ cancels any hunt and logs pending QSOs before the CQ message is set,
                        // then starts a clear-frequency search from the current Tx offset.
                        ClearHunt(host);
                        var cq = Ft8Console.NormalizeActivity(t.Store.Get("activity", "DX"));
                        Autolog(host, true);

                        host.SetTx6(Ft8Console.BuildCq(t.Info.MyCall, t.Info.MyGrid, cq));
                        _console.StartCq(t.Info.MyCall, t.Info.MyGrid, cq);
                        BeginToneHunt(host, host.Sequencer.TxAudioHz);
                        _status = "";
                        t.Changed();
                        return ModuleReply.Ok;

                    case "enable":
                        // Enable runs only when Tx is off. EnableTx returns a code, which is shown
                        // as translated text; an empty code means Tx is enabled.
                        if (!host.Sequencer.TxEnabled)
                        {
                            await SimplexAsync().ConfigureAwait(false);

                            var enable = host.EnableTx();
                            Say(enable switch
                            {
                                "no-fox" => t.T("ft8.noFox", "No Fox heard yet"),
                                "hound-need-dx" => t.T("ft8.houndNeedDx", "Hound needs the Fox's call"),
                                "" => t.T("ft8.enableTx", "Enable Tx"),
                                _ => enable
                            });
                        }

                        // A search for a clear frequency runs only when there is no DX to answer.
                        if (string.IsNullOrEmpty(host.Sequencer.DxCall))
                            BeginToneHunt(host, host.Sequencer.TxAudioHz);
                        t.Changed();
                        return ModuleReply.Ok;

                    case "halt":
                        _toneHunt = false;
                        host.Halt("halt");

                        // Stop the audio at once rather than waiting for the line to drop.
                        St.Radio.Audio.CancelTx();
                        await St.Radio.Ptt.ReleaseAsync(Id).ConfigureAwait(false);
                        Say(t.T("ft8.haltTx", "Halt Tx"));
                        t.Changed();
                        return ModuleReply.Ok;

                    case "stop":
                        _toneHunt = false;
                        // Unlike halt, this only turns Enable Tx off. The audio is not cancelled
                        // and PTT is not released here.
                        host.Halt("enable-off");
                        Say(t.T("ft8.enableTxOff", "Enable Tx off"));
                        t.Changed();
                        return ModuleReply.Ok;

                    case "log":
                        var seq = host.Sequencer;
                        var callDx = seq.DxCall.Trim().ToUpperInvariant();
                        if (callDx.Length < 3)
                            return ModuleReply.Fail(t.T("ft8.logNeedDx", "Log needs a DX call"));
                        // A manual log falls back to the console grid and to the current time for
                        // a missing start.
                        Write(host, new NativeQsoDraft
                        {
                            DxCall = callDx,
                            DxGrid = seq.DxGrid.Length > 0 ? seq.DxGrid : _console.DxGrid,
                            ReportSent = seq.ReportSent,
                            ReportRcvd = seq.ReportRcvd,
                            StartUtc = seq.QsoStartUtc == default ? DateTimeOffset.UtcNow : seq.QsoStartUtc
                        }, "LOG QSO " + host.Mode);
                        return ModuleReply.Ok;

                    case "clear":
                        host.ClearActivity();
                        _console.Reset(t.T("ft8.clearedBandActivity", "Band Activity cleared"));
                        t.Changed();
                        return ModuleReply.Ok;

                    case "txfirst":
                        var first = !msg.TryGetProperty("first", out var firstEl) || firstEl.ValueKind != JsonValueKind.False;
                        host.SetTxEven(first);
                        SetFlag("txEven", first);
                        t.Changed();
                        return ModuleReply.Ok;

                    case "rxdf":
                    case "listen":
                        // The offset is read from "hz", else from "df", and must lie within
                        // 100..4000 Hz. The store keeps the value the host accepted.
                        if (!Num(msg, "hz", out var rx) && !Num(msg, "df", out rx))
                            return ModuleReply.Fail("RX Hz?");
                        if (rx is < 100 or > 4000)
                            return ModuleReply.Fail("RX Hz?");
                        host.SetRxHz(rx);
                        t.Store.Set("rxDf", host.RxDf.ToString(CultureInfo.InvariantCulture));
                        t.Changed();
                        return ModuleReply.Ok;

                    case "txdf":
                        if (!Num(msg, "hz", out var tx))
                            return ModuleReply.Fail("TX Hz?");

                        // An operator pick ends any running clear-frequency search.
                        _toneHunt = false;
                        // No range check is done here; the store keeps the value the sequencer
                        // accepted.
                        host.SetTxHz(tx);
                        t.Store.Set("txDf", host.Sequencer.TxAudioHz.ToString(CultureInfo.InvariantCulture));
                        t.Changed();
                        return ModuleReply.Ok;

                    case "deep":
                        host.ArmDeep();
                        Say(t.T("ft8.deepOn", "Deep decode armed"));
                        t.Changed();
                        return ModuleReply.Ok;

                    case "dx":
                        return SetDx(host, Str(msg, "call").ToUpperInvariant(), Str(msg, "grid").ToUpperInvariant());

                    case "clear-rx":
                        Autolog(host, true);
                        host.Halt("clear-dx");
                        host.SetDx("", null);
                        _console.Reset(t.T("ft8.clearedRxFrequency", "Rx Frequency cleared"));
                        t.Changed();
                        return ModuleReply.Ok;

                    case "holdtx":
                        var hold = On(msg);
                        host.SetHoldTx(hold);
                        SetFlag("holdTx", hold);
                        t.Changed();
                        return ModuleReply.Ok;

                    case "skiptx1":
                        var skip = On(msg);
                        host.SetSkipTx1(skip);
                        SetFlag("skipTx1", skip);
                        t.Changed();
                        return ModuleReply.Ok;

                    case "answerall":
                        var answerAll = On(msg);
                        host.SetAnswerAll(answerAll);
                        SetFlag("answerAll", answerAll);
                        t.Changed();
                        return ModuleReply.Done(answerAll ? "ANSWER ALL on" : "ANSWER ALL off");

                    case "callpick":
                        var best = Str(msg, "pick").Equals("best", StringComparison.OrdinalIgnoreCase);
                        host.SetCallPick(best ? Ft8CallPick.Best : Ft8CallPick.First);
                        t.Store.Set("callPick", best ? "best" : "first");
                        t.Changed();
                        return ModuleReply.Ok;

                    case "opmode":
                        var opMode = Ft8Sequencer.ParseOpMode(Str(msg, "mode"));
                        if (opMode != Ft8OpMode.Normal && DigiBands.IsFt4(host.Mode))
                        {
                            // DXpedition modes run on FT8 only.
                            var back = await SetModeAsync(host, "FT8", Band()).ConfigureAwait(false);
                            if (back.Failed)
                                return back;
                        }

                        host.SetOpMode(opMode);
                        t.Store.Set("opMode", Ft8Sequencer.WireName(opMode));
                        Say(t.T("ft8.opModeSet", "Mode {0}").Replace("{0}", Ft8Sequencer.WireName(opMode), StringComparison.Ordinal));
                        t.Changed();
                        return ModuleReply.Ok;

                    case "location":
                    case "push-grid":
                        // An empty grid uses the station's profile grid. The grid goes to the host
                        // only and is not stored.
                        var myGrid = Str(msg, "grid").ToUpperInvariant();
                        if (myGrid.Length == 0)
                            myGrid = t.Info.MyGrid;
                        if (!Grid46(myGrid))
                            return ModuleReply.Fail(t.T("core.grid46", "Grid must be 4 or 6 characters"));

                        host.SetMyGrid(myGrid);
                        return ModuleReply.Done(myGrid);

                    default:
                        return ModuleReply.Fail(ModuleOps.Unknown(Id, op));
                }
        }
    }

    private string Work(NativeFt8Host host, DecodeTick tick)
    {
        var t = St;
        // A row gone off air, a row without a call, or a row from our own station is refused with
        // a text instead of an exception.
        if (tick.OffAir)
            return t.T("core.decodeGone", "That decode is gone");

        var me = t.Info.MyCall;
        var call = Ft8Console.ExtractWorkCall(tick.Message, me);
        if (string.IsNullOrEmpty(call))
            return t.T("core.decodeNoCall", "No call in that line");
        if (Ft8Console.SameCall(call, me) || Ft8Console.IsOwnTransmit(tick.Message, me))
            return t.T("core.decodeOwnTx", "That is your own transmission");

        // The hunt is cleared and pending QSOs are logged before the host takes the new station.
        ClearHunt(host);
        Autolog(host, true);
        var err = host.Work(tick);
        if (!string.IsNullOrEmpty(err))
            return err;

        // The Rx offset follows the decode only within 100..4000 Hz.
        if (tick.DfHz is >= 100 and <= 4000)
        {
            host.SetRxHz(tick.DfHz);
            t.Store.Set("rxDf", host.RxDf.ToString(CultureInfo.InvariantCulture));
        }

        // A QSO counts as from CQ when we were calling CQ or the previous QSO came from one.
        var fromCq = _console.Phase == "cq" || _console.FromCq;
        var grid = Ft8Console.RemoteGrid(tick.Message, tick.Grid, t.Info.MyGrid);
        _console.StartWork(call, grid, me, t.Info.MyGrid, tick.Snr, null,
            Ft8Console.NormalizeActivity(t.Store.Get("activity", "DX")), fromCq, host.Sequencer.TxIndex);
        try
        {
            t.Map.Focus(call, Grid46(grid) ? grid : null);
        }
        catch
        {
        }

        _status = "";
        return "";
    }

    private ModuleReply SetDx(NativeFt8Host host, string call, string grid)
    {
        var t = St;
        // An empty call ends the QSO: pending logs are written, Tx halts and the DX is cleared.
        if (call.Length == 0)
        {
            Autolog(host, true);
            host.Halt("clear-dx");
            host.SetDx("", null);
            _console.Reset(null);
            t.Changed();
            return ModuleReply.Ok;
        }

        if (call.Length < 3 || !Ft8Console.LooksLikeCall(call))
            return ModuleReply.Fail(t.T("core.decodeNoCall", "Not a call") + ": " + call);
        if (Ft8Console.SameCall(call, t.Info.MyCall))
            return ModuleReply.Fail(t.T("core.decodeOwnTx", "That is your own call"));
        if (grid.Length > 0 && !Grid46(grid))
            return ModuleReply.Fail("Grid? " + grid);

        // A station heard recently is worked from its decode; otherwise the DX is set without one.
        var heard = FindHeard(call);
        if (heard is not null && Work(host, heard).Length == 0)
        {
            t.Changed();
            return ModuleReply.Ok;
        }

        Autolog(host, true);
        // The host gets only the first four characters of the grid, for example FN31 from FN31PR;
        // the console and the map get the whole grid.
        host.SetDx(call, grid.Length >= 4 ? grid.Substring(0, 4) : null);
        _console.StartWork(call, grid, t.Info.MyCall, t.Info.MyGrid, 0, null,
            Ft8Console.NormalizeActivity(t.Store.Get("activity", "DX")), false, host.Sequencer.TxIndex);
        BeginToneHunt(host, host.Sequencer.TxAudioHz);
        try
        {
            t.Map.Focus(call, grid.Length > 0 ? grid : null);
        }
        catch
        {
        }

        Say("DX " + call + (grid.Length > 0 ? " " + grid : ""));
        t.Changed();
        return ModuleReply.Ok;
    }

    private async Task<ModuleReply> QsyBandAsync(NativeFt8Host host, string bandName, string modeText)
    {
        var t = St;
        // The mode comes from the message, else the host, else the store.
        var mode = DigiBands.TryMode(modeText, out var parsed) ? parsed : host?.Mode ?? Mode();
        var band = DigiBands.Find(bandName);
        if (band is null)
            return ModuleReply.Fail("FT8/FT4: band?");

        var hz = DialOf(band.Name, mode);
        if (hz <= 0)
            return ModuleReply.Fail(mode + ": no dial on " + band.Name);

        // Transmission stops before the radio moves. A tuning error leaves the stored band
        // unchanged.
        await HaltForRetuneAsync(host).ConfigureAwait(false);
        var err = await TuneDigitalAsync(hz, mode).ConfigureAwait(false);
        if (err.Length > 0)
            return ModuleReply.Fail(err);

        t.Radio.Cat.ShowDial(hz, mode);
        t.Store.Set("band", band.Name);
        host?.SetBand(band.Name);
        t.Changed();
        return ModuleReply.Done("QSY " + band.Name + " " + DigiBands.Khz(hz));
    }

    private async Task<ModuleReply> SetModeAsync(NativeFt8Host host, string modeText, string bandName)
    {
        var t = St;
        if (!DigiBands.TryMode(modeText, out var mode))
            return ModuleReply.Fail(t.T("ft8.modeUnknown", "This desk works FT8 and FT4") + ": " + modeText);

        var was = host?.Mode ?? Mode();
        var band = DigiBands.Find(bandName)?.Name ?? "";
        // The band falls back from the requested one to the current one, then to 20m, taking the
        // first that has a dial for the mode.
        if (!DigiBands.HasDial(band, mode))
            band = Band();
        if (!DigiBands.HasDial(band, mode))
            band = "20m";

        var keep = DigiBands.KeepsDial(was, mode, band, t.Radio.Cat.FreqHz);
        // Only a real mode change on a running host logs, halts, resets DXpedition modes for FT4
        // and clears band activity.
        if (host is not null && !string.Equals(was, mode, StringComparison.OrdinalIgnoreCase))
        {
            Autolog(host, true);
            await HaltForRetuneAsync(host).ConfigureAwait(false);
            if (mode == "FT4" && host.Sequencer.OpMode != Ft8OpMode.Normal)
            {
                host.SetOpMode(Ft8OpMode.Normal);
                t.Store.Set("opMode", Ft8Sequencer.WireName(Ft8OpMode.Normal));
            }

            host.SetMode(mode);
            t.Store.Set("txDf", host.Sequencer.TxAudioHz.ToString(CultureInfo.InvariantCulture));
            host.ClearActivity();
        }

        // The mode is stored even without a host, so the next engine starts in it.
        t.Store.Set("mode", mode);
        var flash = "HCC " + mode;
        // When the dial is not kept, a tuning error is only shown; the reply still reports done
        // with "HCC" and the mode.
        if (!keep)
        {
            var hz = DialOf(band, mode);
            var err = await TuneDigitalAsync(hz, mode).ConfigureAwait(false);
            if (err.Length > 0)
                Say(err);
            else
            {
                t.Radio.Cat.ShowDial(hz, mode);
                t.Store.Set("band", band);
                flash = "QSY " + band + " " + DigiBands.Khz(hz) + " " + mode;
            }
        }

        Say(flash);
        t.Changed();
        return ModuleReply.Done(flash);
    }

    private async Task HaltForRetuneAsync(NativeFt8Host host)
    {
        _toneHunt = false;
        ClearHunt(host);
        // The halt, audio cancel, PTT release and 200 ms pause happen only while transmitting or
        // with Tx enabled. The radio is asked to stop radiating in every case.
        if (host is not null && (host.Transmitting || host.Sequencer.TxEnabled))
        {
            host.Halt("qsy");
            St.Radio.Audio.CancelTx();
            await St.Radio.Ptt.ReleaseAsync(Id).ConfigureAwait(false);
            _console.Abandon(St.T("ft8.haltTx", "Halt Tx"));
            await Task.Delay(200).ConfigureAwait(false);
        }

        await St.Radio.Cat.HaltIfRadiatingAsync().ConfigureAwait(false);
    }

    private DecodeTick FindClicked(JsonElement msg)
    {
        var id = Str(msg, "id");
        var text = Str(msg, "message");
        if (text.Length == 0)
            text = Str(msg, "msg");
        // A negative or missing "tms" becomes 0, and "df" is optional.
        var timeMs = (uint)(Num(msg, "tms", out var tms) && tms >= 0 ? tms : 0);
        int? df = Num(msg, "df", out var dfIn) ? dfIn : null;
        return JtdxBandActivity.PickClicked(Rows().ToList(), id, text, timeMs, df);
    }

    private DecodeTick FindHeard(string call)
    {
        var me = St.Info.MyCall;
        var rows = Rows();
        // Rows are searched newest first. Rows that are off air, our own, or neither new nor live
        // within 45,000 ms are skipped. A match on the message's work call or on the row's DxCall
        // is accepted.
        for (var i = rows.Length - 1; i >= 0; i--)
        {
            var r = rows[i];
            if (r.OffAir || Ft8Console.IsOwnTransmit(r.Message, me))
                continue;
            if (!r.IsNew && !Ft8Console.IsLiveDecode(r.TimeMs, DateTime.UtcNow, 45000))
                continue;
            if (Ft8Console.SameCall(Ft8Console.ExtractWorkCall(r.Message, me), call) ||
                Ft8Console.SameCall(r.DxCall, call))
                return r;
        }

        return null;
    }

    private static string Str(JsonElement msg, string name)
    {
        // Anything but a string property gives an empty string; a string is trimmed.
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.String)
            return "";
        return (value.GetString() ?? "").Trim();
    }

    private static bool Num(JsonElement msg, string name, out int value)
    {
        value = 0;
        // Whole numbers are read directly. Other numbers are rounded when they fit an int, so
        // 1500.6 gives 1501. Strings parse as invariant integers, so "1500" passes and "1500.5"
        // fails.
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty(name, out var element))
            return false;

        if (element.ValueKind == JsonValueKind.Number)
        {
            if (element.TryGetInt32(out value))
                return true;
            if (element.TryGetDouble(out var d) && !double.IsNaN(d) && Math.Abs(d) < int.MaxValue)
            {
                value = (int)Math.Round(d);
                return true;
            }

            return false;
        }

        return element.ValueKind == JsonValueKind.String &&
               int.TryParse(element.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    private static bool On(JsonElement msg)
    {
        // The value is true unless "on" is present and false. A message that is not an object also
        // counts as on.
        return msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty("on", out var on) ||
               on.ValueKind != JsonValueKind.False;
    }
}
