/*
 * Turns sequencer results into log entries, runs the timed hunt for a named call and the
 * clear-frequency search, and builds the state object the desk polls. Autolog takes finished
 * drafts from the sequencer, and Write sends each one to the log book as a background task.
 * ArmHunt, HuntCall and MaybeWorkHunt keep a deadline-based listen for one call that OnDecode can
 * turn into a QSO. BeginToneHunt picks a quiet Tx offset, and MaybeLockTone, called from each
 * Snapshot, commits it near a slot boundary. Snapshot is the polling entry point: it restarts the
 * engine if needed, pushes the dial to the host, syncs the console and map, and shapes the decode
 * rows with alert results. The Af pairs wrap the spectrum feed.
 */
using System.Globalization;
using System.Text.Json;
using HamCommandCenter.Core;
using HamCommandCenter.Modules;

namespace Hcc.Module.DigiHunter;

public sealed partial class DigiHunterModule
{
    private void Autolog(bool leaving = false, bool radiated = false)
    {
        // With no engine running, this does nothing.
        var host = Host();
        if (host is not null)
            Autolog(host, leaving, radiated);
    }

    private void Autolog(NativeFt8Host host, bool leaving = false, bool radiated = false)
    {
        // The "autolog" flag defaults to on.
        if (!Flag("autolog", true))
            return;

        // leaving and radiated are passed straight to the sequencer, which decides which drafts
        // are ready.
        var drafts = host.Sequencer.TakeLoggables(leaving, radiated);
        foreach (var draft in drafts)
            Write(host, draft, "HCC " + host.Mode);
        // A confirmed QSO is asked for only when no drafts were logged and the console sits in the
        // "confirmed" phase. It is matched against the console's DX call and grid.
        if (drafts.Count > 0 || _console.Phase != "confirmed")
            return;

        var confirmed = host.Sequencer.TakeConfirmed(_console.DxCall, _console.DxGrid);
        if (confirmed is not null)
            Write(host, confirmed, "HCC " + host.Mode);
    }

    private void Write(NativeFt8Host host, NativeQsoDraft draft, string comment)
    {
        var t = St;
        // The journal line is written at once, before the log book write, so the journal shows the
        // attempt even if the write fails.
        _journal?.Note("log", "call=" + draft.DxCall + " sent=" + draft.ReportSent +
                              " rcvd=" + draft.ReportRcvd + " grid=" + draft.DxGrid);
        var call = draft.DxCall.Trim().ToUpperInvariant();
        // An empty draft grid falls back to the console's DX grid, and the grid is kept only when
        // it is a valid 4 or 6 character locator. A missing start time becomes now.
        var grid = draft.DxGrid.Length > 0 ? draft.DxGrid : _console.DxGrid;
        var qso = new QsoDraft
        {
            Call = call,
            Grid = Grid46(grid) ? grid.Trim().ToUpperInvariant() : "",
            FreqHz = t.Radio.Cat.FreqHz,
            Mode = DigiBands.IsFt4(host.Mode) ? "FT4" : "FT8",
            RstSent = draft.ReportSent,
            RstRcvd = draft.ReportRcvd,
            StartUtc = draft.StartUtc == default ? DateTimeOffset.UtcNow : draft.StartUtc,
            EndUtc = DateTimeOffset.UtcNow,
            Comment = comment
        };

        // The console mark and the last-QSO fields are set before the write finishes, so the desk
        // shows the QSO at once. A failure is reported later through the status line.
        _console.MarkLogged(call);

        _lastLogged = call;
        _lastLoggedUtc = DateTimeOffset.UtcNow;
        // The call is cleared from the alert memory both before the write and again after it
        // completes.
        _alertMem?.Forget(call);
        // The write runs in the background, so callers never wait on the log book. Every outcome
        // ends with a repaint.
        _ = Task.Run(async () =>
        {
            try
            {
                // A Queued status still counts as Ok and flashes with "(queued)"; a failure shows
                // the book's text, or its status when the text is empty.
                var r = await t.Book.WriteAsync(qso).ConfigureAwait(false);

                _alertMem?.Forget(call);
                if (!r.Ok)
                    Say(r.Text.Length > 0 ? r.Text : "LOG: " + r.Status);
                else
                    t.Flash("LOG " + call + (r.Status == LogStatus.Queued ? " (queued)" : ""));
            }
            catch (Exception ex)
            {
                NoteFault("log-fail", ex);
                Say(t.T("log.writeFailed",
                        "LOG: the QSO with {0} was not saved; the detail is in radio.log"
                    ).Replace("{0}", call, StringComparison.Ordinal));
            }

            t.Changed();
        });
    }

    private void ArmHunt(NativeFt8Host host, string call)
    {
        // Listen quietly until the named call is heard, then work it.
        _huntCall = call;
        // HuntListenMs is 180000 ms, so the hunt stands down three minutes after it is armed
        // unless the call is heard first.
        _huntUntil = Environment.TickCount64 + HuntListenMs;
        host.Sequencer.QuietListen = true;
        Say(St.T("ft8.huntListen", "Listening for {0}").Replace("{0}", call, StringComparison.Ordinal));
    }

    private void ClearHunt(NativeFt8Host host)
    {
        // With a null host only the local hunt state is cleared. StopEngine calls it that way
        // because the host is already detached by then.
        _huntCall = "";
        _huntUntil = 0;
        if (host is not null)
            host.Sequencer.QuietListen = false;
    }

    private string HuntCall()
    {
        // Expiry is checked lazily on read. For example, a hunt armed at tick 1,000 runs until
        // 181,000, and the first read after that clears it and turns QuietListen back off.
        if (_huntUntil > 0 && Environment.TickCount64 > _huntUntil)
            ClearHunt(Host());
        return _huntCall;
    }

    private static bool DecodeIsStation(string message, string huntCall, string myCall)
    {
        // Calls shorter than three characters never match. Our own transmissions are rejected
        // before the work call is compared.
        if (string.IsNullOrWhiteSpace(message) || huntCall.Length < 3)
            return false;
        if (Ft8Console.IsOwnTransmit(message, myCall))
            return false;
        return Ft8Console.SameCall(Ft8Console.ExtractWorkCall(message, myCall), huntCall);
    }

    private void MaybeWorkHunt(DecodeTick tick)
    {
        if (tick.OffAir)
            return;
        var hunt = HuntCall();
        if (hunt.Length == 0 || !DecodeIsStation(tick.Message, hunt, St.Info.MyCall))
            return;
        var host = Host();
        if (host is null)
            return;
        // The hunt is cleared before Work, so a second decode of the same station can't trigger a
        // second start.
        ClearHunt(host);
        _journal?.Note("arm", "hunt " + hunt);
        var err = Work(host, tick);
        Say(err.Length > 0
            ? err
            : St.T("ft8.huntWork", "Working {0}").Replace("{0}", hunt, StringComparison.Ordinal));
    }

    /// <summary>
    ///     Starts looking for a clear Tx audio frequency; the pick is locked by
    ///     MaybeLockTone on a later snapshot.
    /// </summary>
    private void BeginToneHunt(NativeFt8Host host, int preferHz)
    {
        // No search runs while Tx is held or in Hound and SuperHound modes; the offset is left as
        // it is.
        if (host.Sequencer.HoldTx)
            return;
        if (host.Sequencer.OpMode is Ft8OpMode.Hound or Ft8OpMode.SuperHound)
            return;

        var slotMs = Ft8SlotClock.SlotMillis(host.Mode);
        var now = DateTimeOffset.UtcNow;
        var parity = Ft8SlotClock.PeriodOf(now, slotMs);
        var untilRollover = (int)Ft8SlotClock.UntilNextSlot(now).TotalMilliseconds;
        var txing = host.Sequencer.WouldTransmit(parity);
        // The first target is picked around preferHz, away from the offsets heard in the last 35
        // s.
        _toneTarget = Ft8ClearTone.Pick(OccupiedTxHz(), preferHz, Ft8ClearTone.MinHz, Ft8ClearTone.MaxHz);
        // If this period is ours to transmit, the search has 400 ms. Otherwise it lasts up to 400
        // ms before rollover, clamped to 800..4500 ms. For example, 7000 ms to rollover gives
        // 6600, clamped to 4500; 900 ms gives 500, raised to 800.
        _toneUntil = Environment.TickCount64 + (txing ? 400 : Math.Clamp(untilRollover - 400, 800, 4500));
        _toneHunt = true;
    }

    private void MaybeLockTone(NativeFt8Host host)
    {
        if (!_toneHunt)
            return;

        // The pick is redone on every call with the latest occupancy, starting from the current
        // target, so the target can move while the search runs.
        _toneTarget = Ft8ClearTone.Pick(OccupiedTxHz(), _toneTarget, Ft8ClearTone.MinHz, Ft8ClearTone.MaxHz);
        var slotMs = Ft8SlotClock.SlotMillis(host.Mode);
        var now = DateTimeOffset.UtcNow;
        var parity = Ft8SlotClock.PeriodOf(now, slotMs);
        var untilRollover = Ft8SlotClock.UntilNextSlot(now).TotalMilliseconds;

        // Lock when the search window is over, when this period is ours to
        // transmit, or just before a period that is.
        if (!(Environment.TickCount64 >= _toneUntil ||
              host.Sequencer.WouldTransmit(parity) ||
              (untilRollover < 450 && host.Sequencer.WouldTransmit(Ft8SlotClock.Opposite(parity)))))
            return;

        // The stored txDf is read back from the sequencer after SetTxHz, not taken from the
        // target, so the store holds the value the host accepted.
        host.SetTxHz(_toneTarget);
        St.Store.Set("txDf", host.Sequencer.TxAudioHz.ToString(CultureInfo.InvariantCulture));
        _toneHunt = false;
    }

    private object RecState()
    {
        // All fields are read under one lock, so they describe the same recorder.
        lock (_gate)
            return new
            {
                on = _rec is not null,
                done = _rec?.Done ?? 0,
                periods = _rec?.Periods ?? 0,
                decodes = _rec?.Decodes ?? 0,
                folder = _rec?.Folder ?? "",
                note = _recNote
            };
    }

    /// <summary>
    ///     The median dt of the latest period's decodes, rounded to a tenth;
    ///     null with fewer than four rows.
    /// </summary>
    internal static double? MedianDt(IEnumerable<(uint TimeMs, double Dt)> rows)
    {
        var list = rows.ToList();
        if (list.Count == 0)
            return null;
        // Only rows that share the largest TimeMs count. With dt values 0.1, 0.2, 0.6 and 0.8 that
        // gives (0.2 + 0.6) / 2 = 0.4. Three rows or fewer give null.
        var last = list.Max(r => r.TimeMs);
        var values = list.Where(r => r.TimeMs == last).Select(r => r.Dt).OrderBy(x => x).ToList();
        if (values.Count < 4)
            return null;
        var n = values.Count;
        var median = n % 2 == 1 ? values[n / 2] : (values[n / 2 - 1] + values[n / 2]) / 2;
        return Math.Round(median, 1);
    }

    private List<int> OccupiedTxHz()
    {
        // Row age is measured in milliseconds of the UTC day. A negative age adds one day
        // (86,400,000 ms), so at 1,000 ms past midnight a row stamped 86,390,000 is 11,000 ms old
        // and counts as occupied.
        var now = Ft8SlotClock.TimeMsOfDay(DateTimeOffset.UtcNow);
        var occupied = new List<int>();
        foreach (var r in Rows())
        {
            if (r.OffAir || r.DfHz is < 100 or > 4000)
                continue;
            var age = (int)(now - r.TimeMs);
            if (age < 0)
                age += 86_400_000;
            if (age <= 35_000)
                occupied.Add(r.DfHz);
        }

        return occupied;
    }

    public override object Snapshot()
    {
        // The desk gets null while the module is inactive.
        if (!_active)
            return null;

        // Each poll calls EnsureEngine, so a failed start is retried here at the 3 s pace it
        // allows.
        EnsureEngine();

        var t = St;
        var rig = t.Radio.Cat;
        var me = t.Info.MyCall;
        var myGrid = t.Info.MyGrid;
        var host = Host();
        var band = DigiBands.NameOf(rig.FreqHz);
        var mode = host?.Mode ?? Mode();
        var bands = DigiBands.BandsFor(mode);
        var mail = DigiAlerts.FromStore(t.Store);

        if (host is null)
        {
            // Without an engine the object carries only settings and radio state, all taken from
            // the store and the radio.
            return new
            {
                available = false,
                status = _status,
                mode,
                band,
                hz = rig.FreqHz,
                me,
                myGrid,
                bands,
                cycle = Ft8SlotClock.SlotMillis(mode) / 1000.0,
                utc = t.Radio.Clock.UtcNow.ToUnixTimeMilliseconds(),
                opMode = t.Store.Get("opMode", "normal"),
                activity = Ft8Console.NormalizeActivity(t.Store.Get("activity", "DX")),
                txEven = Flag("txEven", true),
                lowHz = LowHz(),
                highHz = HighHz(),
                watchdog = WatchdogMinutes(),
                hold = Flag("holdTx", false),
                skipTx1 = Flag("skipTx1", true),
                answerAll = Flag("answerAll", false),
                autoSeq = Flag("autoSeq", true),
                autolog = Flag("autolog", true),
                callPick = t.Store.Get("callPick", "first") == "best" ? "best" : "first",
                txLevel = t.Radio.TxDrive.Level,
                txAuto = t.Radio.TxDrive.Auto,
                txAutoAllowed = t.Radio.TxDrive.AutoAllowed,
                wf = t.Store.Get("wf", "0") == "1",
                callbook = t.Book.Ready,
                alert = mail.ToWire()
            };
        }

        // The band and dial are pushed to the host on every poll. The tone lock is checked here,
        // so how quickly it resolves depends on how often the desk polls.
        if (band.Length > 0)
            host.SetBand(band);
        host.SetDial(rig.FreqHz);
        MaybeLockTone(host);

        BusAudioIo audio;
        lock (_gate)
            audio = _audio;

        var audioOpened = "";
        try
        {
            // Ensure returns error text and an empty string on success. An exception is turned
            // into the audio fault text.
            audioOpened = audio?.Ensure() ?? "";
        }
        catch (Exception ex)
        {
            NoteFault("audio-fail", ex);
            audioOpened = t.T("ft8.audioFault", "RADIO's audio failed; the detail is in the FT8 log");
        }

        // A negative dial is treated as 0 before the unsigned cast.
        var status = host.ToRadioStatus((ulong)Math.Max(0, rig.FreqHz), rig.Mode);
        if (me.Length >= 3)
            try
            {
                _console.SyncFromRadio(status, me, myGrid,
                    Ft8Console.NormalizeActivity(t.Store.Get("activity", "DX")));
            }
            catch
            {
            }

        var seq = host.Sequencer;
        var dx = seq.DxCall;
        // The sequencer's grid is used when it is a valid locator; otherwise the console's.
        var dxGrid = Grid46(seq.DxGrid) ? seq.DxGrid : _console.DxGrid;
        var txMessages = seq.Messages;
        var txIndex = seq.TxIndex;
        // The CQ message is kept in slot 5 and txIndex 6 marks it.
        if (_console.Phase == "cq")
        {
            // While calling CQ there is no DX and only the CQ line is shown.
            dx = "";
            dxGrid = "";
            txMessages = ["", "", "", "", "", txMessages.Length > 5 ? txMessages[5] : ""];
            txIndex = 6;
        }

        // This starts a callbook lookup only when the DX changes. The result is shown only while
        // its call still matches the current DX.
        LookupDx(dx);
        var fromMe = PathTo(myGrid, dxGrid);
        var dxDxcc = "";
        if (dx.Length >= 3)
            try
            {
                var info = t.Geo.Dxcc(dx);
                dxDxcc = info.Found ? info.Entity : "";
            }
            catch
            {
            }

        var entry = _lookup;
        var displayCall = entry is not null && string.Equals(entry.Call, dx, StringComparison.OrdinalIgnoreCase)
            ? entry
            : null;

        var all = Rows();

        try
        {
            PaintMap(host, all, me, myGrid, dxGrid);
        }
        catch
        {
        }

        // Only the newest MaxRows (300) rows are shaped. With 450 rows the loop starts at 150.
        var start = Math.Max(0, all.Length - MaxRows);
        var items = new List<object>(all.Length - start);
        var rxIds = new List<string>();
        var hidden = 0;
        var decodeMode = DigiBands.IsFt4(mode) ? "FT4" : "FT8";
        var alertMem = AlertMemory();
        var rxDf = host.RxDf;

        for (var i = start; i < all.Length; i++)
        {
            var r = all[i];
            if (r.OffAir)
                continue;
            // Rows that OnDecode has not yet numbered get an id from the same counter.
            if (string.IsNullOrEmpty(r.Id))
                r.Id = Interlocked.Increment(ref _decodeSeq).ToString(CultureInfo.InvariantCulture);

            var message = (r.Message ?? "").Trim();
            // When the message yields no call to work, the decoder's own DxCall is used.
            var call = Ft8Console.ExtractWorkCall(message, me);
            if (call.Length == 0)
                call = (r.DxCall ?? "").Trim().ToUpperInvariant();
            var own = Ft8Console.IsOwnTransmit(message, me);
            var grid = (r.Grid ?? "").Trim().ToUpperInvariant();
            var toMe = !own && me.Length >= 3 && Ft8Console.TryParseAnswerToMe(message, me, out _, out _);
            // Our own transmissions are never evaluated for alerts. Hidden hits are counted and
            // left out of the list.
            var hit = own
                ? DigiAlerts.Hit.None
                : DigiAlerts.Evaluate(mail, alertMem, t.Geo, me, call, message, band, decodeMode, grid);
            if (hit.Hidden)
            {
                hidden++;
                continue;
            }

            var path = own ? default : PathTo(myGrid, grid);
            if (OnRxFrequency(message, r.DfHz, rxDf, dx, toMe, me))
                rxIds.Add(r.Id);

            items.Add(new
            {
                id = r.Id,
                time = r.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture),
                timeMs = r.TimeMs,
                snr = r.Snr,
                dt = Math.Round(r.Dt, 1),
                df = r.DfHz,
                msg = message,
                dx = call,
                grid,
                @new = r.IsNew,
                confidence = r.LowConfidence,
                ap = r.FromMemory,
                mine = own,
                cq = Ft8Console.LooksCq(message),
                toMe,
                b4 = hit.B4,
                primary = hit.Primary.Length > 0 ? hit.Primary : null,
                badge = hit.Badge.Length > 0 ? hit.Badge : null,
                rank = hit.Rank.Length > 0 ? hit.Rank : null,
                detail = hit.Detail.Length > 0 ? hit.Detail : null,
                color = hit.Color.Length > 0 ? hit.Color : null,
                needed = hit.Needed ? (bool?)true : null,
                lotw = hit.Lotw ? (bool?)true : null,
                eqsl = hit.Eqsl ? (bool?)true : null,
                sound = hit.Sound.Length > 0 ? hit.Sound : null,
                entity = hit.Entity.Length > 0 ? hit.Entity : null,
                km = path.Km,
                az = path.Az
            });
        }

        // A status line from the audio error comes first, then the module's own status, then the
        // console's.
        var audioOk = audioOpened.Length == 0 && t.Radio.Audio.IsOpen;
        var statusText = audioOpened.Length > 0 ? audioOpened : _status.Length > 0 ? _status : _console.Status;

        // halted is reported only for the watchdog, SWR and retry stops. The dt median leaves out
        // low-confidence rows and our own transmissions.
        return new
        {
            available = true,
            audio = audioOk,
            status = statusText,
            engine = "hcc_ft8",
            dsp = host.DspAvailable,
            mode,
            band,
            freq = rig.FreqHz,
            modemMode = rig.Mode,
            me,
            myGrid,
            bands,
            cycle = Ft8SlotClock.SlotMillis(mode) / 1000.0,
            utc = t.Radio.Clock.UtcNow.ToUnixTimeMilliseconds(),
            opMode = Ft8Sequencer.WireName(seq.OpMode),
            activity = Ft8Console.NormalizeActivity(t.Store.Get("activity", "DX")),
            txEnabled = status.TxEnabled,
            transmitting = host.Transmitting,
            decoding = host.Decoding,
            txNext = status.TxFirst,
            phase = _console.Phase,
            fromCq = _console.FromCq,
            txIndex,
            tx = txMessages,
            composeMessage = status.TxMessage ?? "",
            dx,
            dxGrid,
            dxDxcc,
            dxName = displayCall?.Name ?? "",
            dxQth = displayCall?.Qth ?? "",
            fromMeKm = fromMe.Km,
            fromMeAz = fromMe.Az,
            report = seq.ReportSent,
            rcvd = seq.ReportRcvd,
            rxDf,
            txDf = seq.TxAudioHz,
            txMinHz = Ft8ClearTone.MinHz,
            txMaxHz = Ft8ClearTone.MaxHz,
            lowHz = LowHz(),
            highHz = HighHz(),
            hold = seq.HoldTx,
            skipTx1 = seq.SkipTx1,
            answerAll = seq.AnswerAll,
            autoSeq = Flag("autoSeq", true),
            autolog = Flag("autolog", true),
            callPick = seq.CallPick == Ft8CallPick.Best ? "best" : "first",
            deep = host.DeepArmed,
            txLevel = host.TxLevel,
            txAuto = t.Radio.TxDrive.Auto,
            txAutoAllowed = t.Radio.TxDrive.AutoAllowed,
            txAutoLocked = t.Radio.TxDrive.Locked,
            rxVu = host.RxVu,
            watchdog = WatchdogMinutes(),
            rec = RecState(),
            halted = seq.HaltReason is "watchdog" or "swr" or "retries" ? seq.HaltReason : "",
            dt = MedianDt(all
                .Where(r => !r.OffAir && !r.LowConfidence && !Ft8Console.IsOwnTransmit(r.Message, me))
                .Select(r => (r.TimeMs, r.Dt))),
            hunt = HuntCall(),
            toneHunt = _toneHunt,
            toneTarget = _toneTarget,
            wf = t.Store.Get("wf", "0") == "1",
            lastQsoDx = _lastLogged,
            lastQso = _lastLogged.Length > 0
                ? _lastLoggedUtc.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                : "",
            callbook = t.Book.Ready,
            alert = mail.ToWire(),
            decodeGen = host.DecodeGen,
            hidden,
            decodes = items,
            rxIds,
            txLines = TxRows(host),
            waterfall = t.Store.Get("wf", "0") == "1" ? AfWaterfall() : null,
            afAvailable = AfAvailable()
        };
    }

    /// <summary>
    /// Each Af helper calls a separate non-inlined method, so a missing member, type or method on
    /// the radio's spectrum feed fails only when that inner call is reached. It is caught here as
    /// null or false, and the outer method still runs.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private IDisposable AfRequest()
    {
        try { return AfRequestCore(); }
        catch (Exception ex) when (ex is MissingMethodException or TypeLoadException or MissingMemberException)
        { return null; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private IDisposable AfRequestCore()
    {
        return St.Radio.Af.Request(Id);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private object AfWaterfall()
    {
        try { return AfWaterfallCore(); }
        catch (Exception ex) when (ex is MissingMethodException or TypeLoadException or MissingMemberException)
        { return null; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private object AfWaterfallCore()
    {
        return Waterfall(St.Radio.Af);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool AfAvailable()
    {
        try { return AfAvailableCore(); }
        catch (Exception ex) when (ex is MissingMethodException or TypeLoadException or MissingMemberException)
        { return false; }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private bool AfAvailableCore()
    {
        return St.Radio.Af.Available;
    }

    /// <summary>
    ///     The waterfall feed as an object: the newest line's sequence, the bin
    ///     count, the high edge, and the recent lines as base 64 byte levels.
    /// </summary>
    internal static object Waterfall(IAfFeed af)
    {
        // With no line yet, an empty set is returned that still carries the feed's bin count and
        // upper edge.
        var head = af.Latest;
        if (head is null)
            return new { seq = 0L, bins = af.Bins, highHz = af.HighHz, lines = Array.Empty<string>() };
        // This asks for up to AfTrail (24) lines ending at the newest; with head 100 it starts
        // from 76. The bin count comes from the newest line's length.
        var recent = af.Since(head.Seq - AfTrail, AfTrail);
        var lines = new string[recent.Count];
        for (var i = 0; i < recent.Count; i++)
            lines[i] = Convert.ToBase64String(recent[i].Level);
        return new { seq = head.Seq, bins = head.Level.Length, highHz = head.HighHz, lines };
    }
}
