/*
 * Runs the FT8/FT4 engine for the module and routes its events. EnsureEngine builds a
 * NativeFt8Host and wires its audio, PTT, journal and events. StopEngine detaches the host and
 * tears it down. Each decode passes through OnDecode, which feeds the console, the hunt matcher,
 * heard-spot reporting and autolog, then asks for a repaint. Each finished slot goes to
 * OnSlotDecoded, which appends it to a running period recording. The host, audio, journal and
 * recorder references are swapped under _gate, and handlers read them through Host() or a locked
 * copy. Options, LowHz and HighHz re-read the store on every call, so stored settings take effect
 * the next time they are asked for.
 */
using System.Globalization;
using System.Text.Json;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace Hcc.Module.DigiHunter;

public sealed partial class DigiHunterModule
{
    private ModuleReply Rec(JsonElement msg)
    {
        // With an "on" property, only a JSON true starts a recording; any other value, including a
        // string, stops one. Without the property the call toggles: it starts when nothing is
        // recording and stops when something is.
        var on = msg.TryGetProperty("on", out var flag) ? flag.ValueKind == JsonValueKind.True : _rec is null;
        if (!on)
        {
            StopRec("stopped");
            St.Changed();
            return ModuleReply.Done("REC off");
        }

        var host = _active ? Host() : null;
        if (host is null)
            return ModuleReply.Fail("REC: FT8/FT4 is not running");

        // A missing or unparseable count falls back to the recorder's default. A count below 1 or
        // above MaxPeriods is refused; for example, 0 fails with "REC: periods?".
        var periods = Num(msg, "periods", out var n) ? n : Ft8PeriodRecorder.DefaultPeriods;
        if (periods is < 1 or > Ft8PeriodRecorder.MaxPeriods)
            return ModuleReply.Fail("REC: periods?");

        // The recorder keeps the band, dial and mode it started on. OnSlotDecoded compares the
        // band and mode on every slot, so a later QSY or mode change ends the recording.
        var rec = new Ft8PeriodRecorder(RecFolder, DateTimeOffset.UtcNow, Band(), St.Radio.Cat.FreqHz, host.Mode,
            periods);
        lock (_gate)
        {
            // A recorder that is already running is replaced here without going through StopRec,
            // so it gets no stop note. The note is cleared for the new run.
            _rec = rec;
            _recNote = "";
        }

        St.Changed();
        return ModuleReply.Done("REC " + periods + " periods");
    }

    private void StopRec(string why, Ft8PeriodRecorder only = null)
    {
        // With no recorder passed in, this stops whatever is running. With one passed in, it stops
        // only if that recorder is still the current one. The note keeps the period count and the
        // folder for RecState to show after _rec is gone.
        lock (_gate)
        {
            var rec = _rec;
            // A stop for a recorder that has since been replaced leaves the new one running.
            if (only is not null && !ReferenceEquals(rec, only))
                return;
            _rec = null;
            if (rec is not null)
                _recNote = rec.Done + " periods in " + rec.Folder + " (" + why + ")";
        }
    }

    /// <summary>
    ///     Writes each decoded slot's audio and decodes to the running recording.
    /// </summary>
    private void OnSlotDecoded(Ft8SlotCapture capture, IReadOnlyList<DecodeTick> lines)
    {
        Ft8PeriodRecorder rec;
        // The reference is copied under the gate, and the audio write then runs outside the lock.
        lock (_gate)
            rec = _rec;

        if (rec is null)
            return;

        if (!string.Equals(rec.Band, Band(), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(rec.Mode, capture.Mode, StringComparison.OrdinalIgnoreCase))
        {
            // A recording holds one band and one mode.
            StopRec("the band or the mode changed", rec);
            St.Changed();
            return;
        }

        var me = St.Info.MyCall;
        // Off-air rows and our own transmissions are left out, so the recording holds only
        // stations that were heard.
        var rows = lines
            .Where(l => !l.OffAir && !Ft8Console.IsOwnTransmit(l.Message, me))
            .Select(l => new Ft8PeriodRecorder.Line(l.Snr, l.Dt, l.DfHz, l.Message, l.FromMemory))
            .ToList();

        // The sample count is clamped to the buffer. A negative count gives an empty span, and a
        // count past the end stops at the buffer's length.
        rec.Write(capture.SlotStart, capture.Pcm12k.AsSpan(0, Math.Clamp(capture.Samples, 0, capture.Pcm12k.Length)),
            rows, LowHz(), HighHz());

        // rec is passed along, so a recorder started in the meantime is not stopped by this one
        // filling up.
        if (rec.Full)
            StopRec("done", rec);

        St.Changed();
    }

    private int LowHz()
    {
        // An unparseable stored value falls back to the decode default. The result is clamped to
        // 0..DataPassbandHz, so a stored "3500" reads as 3000.
        return Math.Clamp(Int(St.Store.Get("lowHz", ""), Ft8DecodeLimits.DefaultLowHz), 0, DataPassbandHz);
    }

    private int HighHz()
    {
        // Clamped to 200..5000 Hz. The limits op checks that this stays above LowHz before storing
        // it.
        return Math.Clamp(Int(St.Store.Get("highHz", ""), Ft8DecodeLimits.DefaultHighHz), 200, 5000);
    }

    private Ft8SequencerOptions Options()
    {
        // The options are built fresh from the store on each call. MaxRetries is fixed at 5. A
        // stored "best" selects Ft8CallPick.Best and anything else selects First. The default Tx
        // offset is the stored txDf, or 1500 if it can't be parsed, clamped to the clear-tone
        // range.
        var mode = Mode();
        return new Ft8SequencerOptions
        {
            MyCall = St.Info.MyCall,
            MyGrid = St.Info.MyGrid,
            Activity = Ft8Console.NormalizeActivity(St.Store.Get("activity", "DX")),
            AutoSeq = Flag("autoSeq", true),
            AnswerAll = Flag("answerAll", false),
            SkipTx1 = Flag("skipTx1", true),
            TxEven = Flag("txEven", true),
            MaxRetries = 5,
            WatchdogMinutes = WatchdogMinutes(),
            OpMode = Ft8Sequencer.ParseOpMode(St.Store.Get("opMode", "")),
            HoundCallHz = Ft8Expedition.HoundCallHz,
            DefaultTxHz = Math.Clamp(Int(St.Store.Get("txDf", "1500"), 1500), Ft8ClearTone.MinHz, Ft8ClearTone.MaxHz),
            HoldTx = Flag("holdTx", false),
            CallPick = St.Store.Get("callPick", "first") == "best"
                ? Ft8CallPick.Best
                : Ft8CallPick.First,
            Mode = mode,
            SlotMs = Ft8SlotClock.SlotMillis(mode)
        };
    }

    private string Band()
    {
        return DigiBands.NameOf(St.Radio.Cat.FreqHz);
    }

    private void OnDriveChanged(int level)
    {
        // This handles TxDrive level events. Any exception is swallowed, so nothing is thrown back
        // into the code that raised the event.
        try
        {
            Host()?.SetTxLevel(level);
        }
        catch
        {
        }
    }

    private void EnsureEngine()
    {
        // Nothing starts while the module is inactive. At most one start is attempted every 3000
        // ms. The deadline is set before the attempt, so a failed start is retried by a later
        // Snapshot no sooner than 3 s afterwards. StopEngine resets it to 0.
        if (!_active)
            return;

        lock (_gate)
        {
            if (_host is not null)
                return;
            if (Environment.TickCount64 < _nextStartTry)
                return;
            _nextStartTry = Environment.TickCount64 + 3000;
        }

        var t = St;

        // The audio wrapper is created before the try so the catch can always dispose it.
        var io = new BusAudioIo(t.Radio.Audio, Id);
        Ft8QsoJournal journal = null;
        NativeFt8Host host = null;
        try
        {
            var options = Options();
            journal = new Ft8QsoJournal(
                Path.Combine(t.Info.DataRoot, "log", ModuleId),
                false);

            // Both PTT failure callbacks write to the journal; the first one also shows the error
            // as the status line.
            host = new NativeFt8Host(options, _decodes, io,
                new BusPtt(t.Radio.Ptt, Id, error =>
                {
                    journal.Note("ptt-fail", error);
                    Say(error);
                }, detail => journal.Note("ptt-fail", detail),
                    t.T("ft8.pttFault", "PTT: RADIO did not answer; the detail is in the FT8 log")),
                Ft8DspFactory.Create(options.MyCall, options.MyGrid, false),
                journal);
            // Handlers are attached before Start is called. QsoReady autologs with radiated set to
            // true.
            host.DecodeReady += OnDecode;

            host.SlotDecoded += OnSlotDecoded;
            host.QsoReady += () =>
            {
                Autolog(false, true);
                t.Changed();
            };
            host.Changed += () => t.Changed();

            // The band name is empty when the dial is in no known band, and the host's band is
            // then left unset.
            var band = Band();
            if (band.Length > 0)
                host.SetBand(band);
            host.SetTxLevel(t.Radio.TxDrive.Level);

            host.SetRxMonitor(false);
            host.SetMode(options.Mode);

            // A stored Rx offset is applied only within 100..4000 Hz; anything else leaves the
            // host's own offset in place.
            var rxStored = Int(t.Store.Get("rxDf", "1500"), 1500);
            if (rxStored is >= 100 and <= 4000)
                host.SetRxHz(rxStored);
            host.SetTxHz(options.DefaultTxHz);
            host.ApplyDecodeLimits(1, LowHz(), HighHz());
            host.Start();

            // The fields are published only after Start returns, so Host() stays null until the
            // engine is fully running.
            lock (_gate)
            {
                _host = host;
                _audio = io;
                _journal = journal;
            }
            Say("");
        }
        catch (Exception ex)
        {
            // On any failure the partly built host, the audio and the journal are all disposed.
            // The fault goes into the log and the status line points to it.
            try { host?.Dispose(); } catch { }
            io.Dispose();
            journal?.Dispose();
            NoteFault("engine-fail", ex);
            Say(t.T("ft8.engineFault", "FT8/FT4 could not start; the detail is in the FT8 log"));
        }

        // A repaint is requested whether the start succeeded or failed.
        t.Changed();
    }

    private void StopEngine(string reason)
    {
        NativeFt8Host host;
        Ft8QsoJournal journal;
        // The references are detached under the gate first, so Host() returns null to every caller
        // from here on. Resetting _nextStartTry lets the next EnsureEngine try again at once.
        lock (_gate)
        {
            host = _host;
            journal = _journal;
            _host = null;
            _audio = null;
            _journal = null;
            _nextStartTry = 0;
        }

        _toneHunt = false;
        ClearHunt(null);

        if (host is null)
            return;

        // Pending QSOs are logged with leaving set before the halt. Each step has its own try, so
        // one failure does not skip the ones after it.
        try { Autolog(host, true); } catch { }
        try { host.Halt(reason); } catch { }
        try { host.Dispose(); } catch { }
        try { journal?.Dispose(); } catch { }

        try
        {
            // PTT is released only when the base module reports Started.
            if (Started)
                St.Radio.Ptt.ReleaseAsync(Id);
        }
        catch
        {
        }
    }

    private void NoteFault(string kind, Exception ex)
    {
        try
        {
            // When no engine journal is live, a temporary one is opened in the same log folder and
            // disposed after the note. Any failure is dropped.
            var journal = _journal ?? new Ft8QsoJournal(
                Path.Combine(St.Info.DataRoot, "log", ModuleId),
                false);
            journal.Note(kind, ex.GetType().Name + " " + ex.Message);
            if (!ReferenceEquals(journal, _journal))
                journal.Dispose();
        }
        catch
        {
        }
    }

    private void Say(string text)
    {
        // A null becomes an empty string, which clears the status.
        _status = text ?? "";
        _console.SetStatus(_status);
    }

    private NativeFt8Host Host()
    {
        lock (_gate)
            return _host;
    }

    private void OnDecode(DecodeTick tick)
    {
        // Decodes without an id get one from the same counter Snapshot uses; Interlocked keeps
        // numbers unique across threads.
        if (string.IsNullOrEmpty(tick.Id))
            tick.Id = Interlocked.Increment(ref _decodeSeq).ToString(CultureInfo.InvariantCulture);

        // A Hound that hears a Fox compound message notes the Fox as heard.
        var host = Host();
        // The Fox is noted with unknown trust because the compound message alone says nothing
        // about its signature.
        if (host?.Sequencer is { OpMode: Ft8OpMode.Hound or Ft8OpMode.SuperHound } &&
            Ft8Expedition.TryParseFoxCompound(tick.Message, out _, out _, out _))
            host.Sequencer.NoteFoxHeard(SuperFoxTrust.Unknown);

        // The console, hunt and spot steps are guarded one by one, so a failure in one still lets
        // the others, autolog and the repaint run.
        try
        {
            _console.NoteDecode(tick, St.Info.MyCall);
        }
        catch
        {
        }

        try
        {
            MaybeWorkHunt(tick);
        }
        catch
        {
        }

        try
        {
            ReportHeard(tick);
        }
        catch
        {
        }

        Autolog();
        St.Changed();
    }
}
