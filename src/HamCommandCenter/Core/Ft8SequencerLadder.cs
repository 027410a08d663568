using System;
using System.Collections.Generic;

namespace HamCommandCenter.Core
{
    /// <summary>
    /// The FT8 sequencer: plans the Tx1..Tx6 ladder for each decode and each slot, and parks
    /// finished QSOs for the log once their close mark has gone out.
    ///
    /// Threading: the engine ticks on its own thread once per period; the UI calls in from
    /// another. Every public member takes the gate.
    /// </summary>
    public sealed class Ft8Sequencer
    {
        /// <summary>Optional trace sink. null = silent (production).</summary>
        public IFt8QsoTrace Trace { get; set; }

        public const string WatchdogHalt = "watchdog";
        public const string SwrHalt = "swr";

        private readonly object _gate = new object();

        private Ft8SequencerOptions _opt;
        private string[] _msgs = new string[] { "", "", "", "", "", "" };
        private int _txIndex;                                 // 1..6; 0 = idle
        private string _dx = "";
        private string _dxGrid = "";
        private int _snr = -10;
        private string _rptRcvd = "";
        private int _retries;
        private string _halt = "";
        private string _resendDx = "";    // station just parked; a late copy of its close must not re-log it
        private DateTimeOffset _qsoStart;
        private bool _txEnabled;
        private bool _fromCq;
        private bool _sentClose;           // we transmitted RR73/RRR/73 — QSO way out
        private bool _closeOnAir;          // ...and that close mark finished radiating locally
        private bool _rr73Out;             // RR73 (Normal mode Tx4) went out for this QSO
        private bool _logTaken;            // this QSO is already accounted for (parked/taken)
        private bool _foxHeard;            // FOX heard (superhound TX unlock)
        private bool _quietListen;         // decode only, never arm or reply
        private SuperFoxTrust _foxTrust;   // last reported SuperFox trust
        private int _cycle;               // slot counter; ages remembered callers
        private readonly Queue<NativeQsoDraft> _done = new();
        private readonly List<(string call, int snr, string grid, DecodeTick tick, Ft8PeriodKind heard, int cycle)> _callers = new();
        private readonly List<(string call, int snr, string grid, DecodeTick tick, Ft8PeriodKind heard)> _foxQueue = new();
        private bool _awaitListen;            // close went out — waiting for a receive slot
        private bool _listenedAfterClose;     // a receive slot passed since our close mark
        private bool _repeatReport;           // they repeated their R-report after our close
        private int _rr73Extra;               // close re-sends so far (at most 1)
        private int _closeSends;              // close marks sent since the last listen
        private string _watchedMsg = "";      // message under the dead-QSO watch
        private int _idleSlots;               // slots the watched message sat unchanged
        private const int CallerWaitSlots = 8;  // retry move-on: callers heard within 8 slots stay eligible

        /// <summary>Copies the options and applies the role locks.</summary>
        public Ft8Sequencer(Ft8SequencerOptions options = null)
        {
            _opt = Clone(options ?? new Ft8SequencerOptions());
            ApplyRoleLocksLocked();
        }

        public Ft8OpMode OpMode { get { lock (_gate) return _opt.OpMode; } }

        public bool TxEnabled { get { lock (_gate) return _txEnabled; } }

        public int TxIndex { get { lock (_gate) return _txIndex; } }

        public string DxCall { get { lock (_gate) return _dx; } }

        public string DxGrid { get { lock (_gate) return _dxGrid; } }

        /// <summary>Remembered stations that called us — the call table.</summary>
        public IReadOnlyList<HunterCaller> PendingCallers()
        {
            lock (_gate)
            {
                ExpireCallersLocked();
                if (_callers.Count == 0) return Array.Empty<HunterCaller>();
                var list = new HunterCaller[_callers.Count];
                for (var i = 0; i < _callers.Count; i++)
                {
                    var c = _callers[i];
                    var pos = DigiEngineHost.Locate(c.call, c.grid);
                    list[i] = new HunterCaller
                    {
                        Call = c.call, Grid = c.grid, Snr = c.snr,
                        Age = Math.Max(0, _cycle - c.cycle),
                        Lat = pos.Lat, Lon = pos.Lon, Pos = pos.Grid
                    };
                }
                return list;
            }
        }

        /// <summary>
        /// The message the rig holds right now: Tx1..Tx6, or the Fox compound message.
        /// </summary>
        public string CurrentMessage { get { lock (_gate) return LiveMessage(); } }

        /// <summary>The six Tx1..Tx6 messages, for display and QSO draft building.</summary>
        public string[] Messages { get { lock (_gate) return (string[])_msgs.Clone(); } }

        /// <summary>Even/first or odd period of the current transmit.</summary>
        public Ft8PeriodKind TxPeriod { get { lock (_gate) return _opt.TxEven ? Ft8PeriodKind.Even : Ft8PeriodKind.Odd; } }

        public int TxAudioHz { get { lock (_gate) return AudioHzLocked(); } }

        /// <summary>Counted retries for the current transmit index.</summary>
        public int RetryCount { get { lock (_gate) return _retries; } }

        public string HaltReason { get { lock (_gate) return _halt; } }

        /// <summary>Hunter quiet copy: decode/map DX calls but never arm or reply.</summary>
        public bool QuietListen { get { lock (_gate) return _quietListen; } set { lock (_gate) _quietListen = value; } }

        /// <summary>WSJT-X "Hold Tx Freq" analog: keep TX on the pinned DF.</summary>
        public bool HoldTx { get { lock (_gate) return _opt.HoldTx; } set { lock (_gate) _opt.HoldTx = value; } }

        /// <summary>Let a call directed at us arm TX even while TX is off (not after a watchdog or SWR halt).</summary>
        public bool AnswerAll { get { lock (_gate) return _opt.AnswerAll; } set { lock (_gate) _opt.AnswerAll = value; } }

        /// <summary>Open with Tx2 instead of Tx1.</summary>
        public bool SkipTx1 { get { lock (_gate) return _opt.SkipTx1; } set { lock (_gate) _opt.SkipTx1 = value; } }

        /// <summary>Whose pileup call we answer when &gt;1 station chooses us.</summary>
        public Ft8CallPick CallPick { get { lock (_gate) return _opt.CallPick; } set { lock (_gate) _opt.CallPick = value; } }

        /// <summary>FOX heard (superhound TX unlock).</summary>
        public bool FoxHeard { get { lock (_gate) return _foxHeard; } }

        public SuperFoxTrust FoxTrust { get { lock (_gate) return _foxTrust; } }

        public string ReportSent { get { lock (_gate) return Ft8Console.FormatSnr(_snr); } }

        public string ReportRcvd { get { lock (_gate) return _rptRcvd; } }

        public DateTimeOffset QsoStartUtc { get { lock (_gate) return _qsoStart; } }

        public bool SentClose { get { lock (_gate) return _sentClose; } }

        /// <summary>Marks the pending close mark as radiated; true when one was pending.</summary>
        public bool NoteTxCompleted()
        {
            lock (_gate)
            {
                // A close that has already been parked or taken is not marked again. The result
                // tells the caller whether a pending close existed.
                if (!_sentClose || _logTaken) return false;
                _closeOnAir = true;
                return true;
            }
        }

        /// <summary>Parks the current QSO if it is owed, then returns the next finished draft or null.</summary>
        public NativeQsoDraft TakeLoggable(bool leaving = false, bool radiated = false)
        {
            lock (_gate)
            {
                ParkCurrentLocked(leaving, radiated);
                return _done.Count == 0 ? null : _done.Dequeue();
            }
        }

        /// <summary>Parks the current QSO if it is owed, then returns all finished drafts.</summary>
        public IReadOnlyList<NativeQsoDraft> TakeLoggables(bool leaving = false, bool radiated = false)
        {
            lock (_gate)
            {
                ParkCurrentLocked(leaving, radiated);
                if (_done.Count == 0) return Array.Empty<NativeQsoDraft>();
                var all = _done.ToArray();
                _done.Clear();
                return all;
            }
        }

        /// <summary>
        /// Native decodes are heard evidence only. The sequencer is the sole owner of QSO identity.
        /// </summary>
        public NativeQsoDraft TakeConfirmed(string dx, string grid)
        {
            lock (_gate)
            {
                if (_logTaken) return null;

                dx = (dx ?? "").Trim().ToUpperInvariant();
                if (dx.Length < 3) return null;

                // A confirmation for some other call must not take over the QSO we are working.
                if (_dx.Length >= 3 && !Ft8Console.SameCall(_dx, dx)) return null;
                // Both parts are needed: our close must have been sent, and NoteTxCompleted must
                // report that it finished radiating.
                if (!_sentClose || !_closeOnAir) return null;
                // With no DX armed, a confirmation for the station just parked is its late close
                // and has already been logged.
                if (Ft8Console.SameCall(_resendDx, dx) && _dx.Length < 3) return null;

                // Setting the latch first means this draft and a later ParkCurrentLocked can never
                // both log the same QSO.
                _logTaken = true;
                if (_dx.Length < 3) _dx = dx;
                if (string.IsNullOrWhiteSpace(_dxGrid) && !string.IsNullOrWhiteSpace(grid))
                    _dxGrid = Ft8Console.ShortGrid(grid);
                if (_qsoStart == default) _qsoStart = DateTimeOffset.UtcNow;
                return DraftLocked();
            }
        }

        private NativeQsoDraft DraftLocked() => new()
        {
            DxCall = Ft8Console.PlainCall(_dx), DxGrid = _dxGrid,
            ReportSent = Ft8Console.FormatSnr(_snr), ReportRcvd = _rptRcvd,
            StartUtc = _qsoStart == default ? DateTimeOffset.UtcNow : _qsoStart
        };

        /// <summary>Replace the manual options. Sequence state and messages survive.</summary>
        public void Configure(Ft8SequencerOptions options)
        {
            lock (_gate)
            {
                _opt = Clone(options);
                ApplyRoleLocksLocked();
            }
        }

        /// <summary>Manual period switch from the UI; Hound and Fox roles keep their locked period.</summary>
        public void SetTxEven(bool even)
        {
            lock (_gate)
            {
                // Hounds always transmit odd and Foxes even, so the period requested from the UI
                // is ignored for those roles.
                if (Ft8Expedition.IsHoundRole(_opt.OpMode)) { _opt.TxEven = false; return; }
                if (Ft8Expedition.IsFoxRole(_opt.OpMode)) { _opt.TxEven = true; return; }
                _opt.TxEven = even;
            }
        }

        /// <summary>Manual TX audio offset.</summary>
        public void SetTxHz(int hz)
        {
            lock (_gate)
            {
                hz = ClampTxAudioHz(_opt.Mode, hz);
                if (Ft8Expedition.IsFoxRole(_opt.OpMode)) hz = Ft8Expedition.ClampFoxTxHz(hz);
                else if (_opt.OpMode == Ft8OpMode.SuperHound ||
                         (_opt.OpMode == Ft8OpMode.Hound && (_txIndex == 0 || _txIndex == 6 || _dx.Length == 0)) &&
                         hz <= Ft8Expedition.SplitHz)
                    hz = Ft8Expedition.ClampHoundCallHz(hz);
                _opt.DefaultTxHz = hz;
            }
        }

        public string Mode { get { lock (_gate) return _opt.Mode; } }
        public int SlotMs { get { lock (_gate) return _opt.SlotMs; } }

        /// <summary>A same-family speed change updates cadence and the TX-offset limit.</summary>
        public void SetMode(string mode)
        {
            lock (_gate)
            {
                var spec = DigiModes.Resolve(mode).Spec;
                _opt.Mode = spec.Name;
                _opt.SlotMs = spec.SlotMillis;
                _opt.DefaultTxHz = ClampTxAudioHz(_opt.Mode, _opt.DefaultTxHz);
            }
        }

        private static int ClampTxAudioHz(string mode, int hz)
            => DigiModes.Resolve(mode).Spec.ClampTxDf(hz);

        public void SetOpMode(Ft8OpMode mode)
        {
            lock (_gate)
            {
                _opt.OpMode = mode;
                ApplyRoleLocksLocked();
                // Leaving Superhound forgets the Fox heard and its trust, so returning to
                // Superhound needs a new Fox before TX can be enabled.
                if (mode != Ft8OpMode.SuperHound) { _foxHeard = false; _foxTrust = SuperFoxTrust.Unknown; }
            }
        }

        public void NoteFoxHeard(SuperFoxTrust trust = SuperFoxTrust.Unknown)
        {
            lock (_gate) { _foxHeard = true; if (trust != SuperFoxTrust.Unknown) _foxTrust = trust; }
        }

        public void SetMyGrid(string grid) { lock (_gate) _opt.MyGrid = Ft8Console.ShortGrid(grid); }

        public static string WireName(Ft8OpMode m) => m switch
        {
            Ft8OpMode.Hound => "hound",
            Ft8OpMode.Fox => "fox",
            Ft8OpMode.SuperHound => "superhound",
            Ft8OpMode.SuperFox => "superfox",
            _ => "normal"
        };

        public static Ft8OpMode ParseOpMode(string raw)
        {
            var s = (raw ?? "").Trim().ToLowerInvariant();
            return s switch
            {
                "hound" or "fh" or "f/h" or "f-h" => Ft8OpMode.Hound,
                "fox" => Ft8OpMode.Fox,
                "sh" or "s/h" or "superhound" => Ft8OpMode.SuperHound,
                "sf" or "superfox" => Ft8OpMode.SuperFox,
                _ => Ft8OpMode.Normal
            };
        }

        /// <summary>
        /// Arm a QSO with a station picked by the operator, starting at Tx1 (Tx2 with SkipTx1).
        /// </summary>
        public void SetDx(string call, string grid = null) => Work(call, snr: _snr, grid, false);

        /// <summary>Transmit this text as the rig's Tx6.</summary>
        public void SetFreeText(string text) => SetTx6(text);

        /// <summary>
        /// An empty or CQ text re-arms CQ (taking its activity tag); any other text is cut to
        /// 13 characters and sent as Tx6.
        /// </summary>
        public void SetTx6(string text)
        {
            lock (_gate)
            {
                text = (text ?? "").Trim().ToUpperInvariant();
                if (text.Length == 0 || Ft8Console.LooksCq(text))
                {
                    var tag = Ft8Console.ParseCqTag(text, _opt.MyCall);
                    if (tag.Length > 0) _opt.Activity = Ft8Console.NormalizeActivity(tag);
                    // Hound roles never CQ. A CQ request turns TX off and names what is needed (a
                    // Fox heard, or a DX call).
                    if (Ft8Expedition.IsHoundRole(_opt.OpMode)) { ApplyHoundCallHz(); _txEnabled = false; _halt = _opt.OpMode == Ft8OpMode.SuperHound && !_foxHeard ? "no-fox" : "hound-need-dx"; return; }
                    ArmCqLocked();
                    if (text.Length > 0) _msgs[5] = text;
                    _txEnabled = true;
                    _halt = "";
                    return;
                }
                // Free text is cut to 13 characters, the limit used here for Tx6.
                if (text.Length > 13) text = text.Substring(0, 13);

                // Leaving for free text parks whatever the current station is owed. A close that
                // went out counts as radiated.
                ParkCurrentLocked(leaving: true, radiated: _sentClose);

                _dx = "";
                _dxGrid = "";
                _fromCq = false;
                _sentClose = false;
                _rr73Out = false;
                _logTaken = false;
                _awaitListen = false;
                _listenedAfterClose = false;
                _repeatReport = false;
                _callers.Clear();
                _foxQueue.Clear();
                _txIndex = 6;
                _retries = 0;
                _msgs = new string[] { "", "", "", "", "", text };
                // Free text that is empty after trimming cannot reach this line, but TX is enabled
                // only for non-empty text.
                _txEnabled = text.Length > 0;
                if (_txEnabled) _halt = "";
            }
        }

        public void EnableTx(bool on) { lock (_gate) TryEnableLocked(on); }

        /// <summary>Superhound: Enable TX is refused until a FOX is heard; Hound roles need a DX call.</summary>
        public string TryEnableTx(bool on)
        {
            lock (_gate) return TryEnableLocked(on);
        }

        private string TryEnableLocked(bool on)
        {
            if (on && _opt.OpMode == Ft8OpMode.SuperHound && !_foxHeard)
            { _txEnabled = false; _halt = "no-fox"; return "no-fox"; }
            if (on && Ft8Expedition.IsHoundRole(_opt.OpMode) && _dx.Length < 3) { _txEnabled = false; _halt = "hound-need-dx"; return "hound-need-dx"; }
            if (on && LiveMessage().Length == 0)
            {
                // Enabling TX with an empty message rebuilds the ladder first. Without that, the
                // transmit test would find nothing to send and stay silent.
                if (_dx.Length >= 3) ArmWorkLocked(_dx, _snr, _dxGrid, _fromCq, _opt.SkipTx1 ? 2 : 1);
                else if (!Ft8Expedition.IsHoundRole(_opt.OpMode)) ArmCqLocked();
            }
            _txEnabled = on;
            if (on) _halt = "";
            return "";
        }

        public void HaltTx(string reason = "halt") { lock (_gate) HaltLocked(reason); }

        /// <summary>
        /// Re-arm CQ and keep transmitting right now. QSO state is reset exactly like a fresh CQ.
        /// Hound roles instead re-arm the known DX, or halt until one is set.
        /// </summary>
        public void StartCq()
        {
            lock (_gate)
            {
                if (Ft8Expedition.IsHoundRole(_opt.OpMode))
                {
                    ApplyHoundCallHz();
                    if (_dx.Length >= 3)
                    {
                        ArmWorkLocked(_dx, _snr, _dxGrid, true, _opt.SkipTx1 ? 2 : 1, "hound");
                        // Superhound needs a Fox heard before this arm may transmit.
                        _txEnabled = _opt.OpMode != Ft8OpMode.SuperHound || _foxHeard;
                        if (!_txEnabled) _halt = "no-fox";
                    }
                    else
                    {
                        _txEnabled = false;
                        _halt = _opt.OpMode == Ft8OpMode.SuperHound && !_foxHeard ? "no-fox" : "hound-need-dx";
                    }
                    return;
                }
                ArmCqLocked();
                if (Ft8Expedition.IsFoxRole(_opt.OpMode)) ApplyFoxTxHz();
                _txEnabled = true;
            }
        }

        /// <summary>
        /// This resets every piece of per-QSO state so that nothing from the previous station
        /// reaches the next contact.
        /// </summary>
        private void ArmCqLocked()
        {
            // The station we were on is left as it is —
            // whatever was owed to the log goes in before we move on.
            ParkCurrentLocked(leaving: true, radiated: _sentClose);

            _dx = "";
            _dxGrid = "";
            _fromCq = false;
            _retries = 0;
            _halt = "";
            _sentClose = false;
            _rr73Out = false;
            _logTaken = false;
            _awaitListen = false;
            _listenedAfterClose = false;
            _repeatReport = false;
            _rr73Extra = 0;
            _closeSends = 0;
            _callers.Clear();
            _foxQueue.Clear();
            _txIndex = 6;
            _msgs = new string[]
            {
                "", "", "", "", "",
                Ft8Console.BuildCq(_opt.MyCall, _opt.MyGrid, _opt.Activity)
            };
            // After a reset, Hound and Fox roles take their offset from the role and not from the
            // receive offset.
            if (Ft8Expedition.IsHoundRole(_opt.OpMode)) ApplyHoundCallHz();   // Work/CQ edits transmit by role, not RX DF
            if (Ft8Expedition.IsFoxRole(_opt.OpMode)) ApplyFoxTxHz();
        }

        /// <summary>Work a station: seed the exchange (we know their report / grid ahead of a decode).</summary>
        public void Work(string dxCall, int snr, string dxGrid = null, bool fromCq = false)
        {
            lock (_gate)
            {
                // Like the arm itself, no call leaves Tx as it is (a cleared DX must not re-enable it).
                if ((dxCall ?? "").Trim().Length < 3) return;
                ArmWorkLocked(dxCall, snr, dxGrid, fromCq, _opt.SkipTx1 ? 2 : 1);
                ApplyWorkRoleLocked();
                _txEnabled = _opt.OpMode != Ft8OpMode.SuperHound || _foxHeard;
            }
        }

        /// <summary>
        /// Answer a decoded message picked by the operator: arm the Tx that follows it, take
        /// their report, and set period and offset by role.
        /// </summary>
        public string Reply(DecodeTick tick)
        {
            lock (_gate)
            {
                var msg = (tick.Message ?? "").Trim();
                var dx = Ft8Console.ExtractWorkCall(msg, _opt.MyCall);
                if (dx.Length < 3) return DigiText.T("core.decodeNoCall");
                var extra = ExtraToken(msg);
                var grid = !string.IsNullOrWhiteSpace(tick.Grid) ? tick.Grid
                    : Ft8Console.LooksGrid(extra) ? extra
                    : _dxGrid;
                var tx = Ft8Console.NextTxAfter(msg, _opt.MyCall, _opt.SkipTx1);
                ArmWorkLocked(dx, SnrOf(tick), grid, Ft8Console.LooksCq(msg), tx, "reply");
                if (Ft8Console.LooksReport(extra)) _rptRcvd = Ft8Console.FormatSnr(Ft8Console.ParseReportSnr(extra));
                if (_opt.OpMode == Ft8OpMode.Hound) _foxHeard = true;
                if (Ft8Expedition.IsHoundRole(_opt.OpMode) || Ft8Expedition.IsFoxRole(_opt.OpMode))
                    ApplyWorkRoleLocked();                   // Hound roles: odd period; Fox roles: even
                else LockOpposite(Ft8SlotClock.PeriodOfTimeMs(tick.TimeMs, _opt.SlotMs));
                // A standard Hound moves to a Fox stream offset when the decode is on one.
                // Otherwise it goes back to the Hound call tone.
                if (_opt.OpMode == Ft8OpMode.Hound) { if (!ApplyFoxQsyLocked(tick)) ApplyHoundCallHz(); }
                else if (!Ft8Expedition.IsHoundRole(_opt.OpMode) && !Ft8Expedition.IsFoxRole(_opt.OpMode) && !_opt.HoldTx)
                { var rx = tick.DfHz; if (rx >= 100 && rx <= 4000) _opt.DefaultTxHz = tick.DfHz; }
                // Superhound with no FOX heard must not enable TX by itself.
                if (_opt.OpMode == Ft8OpMode.SuperHound && !_foxHeard)
                    _txEnabled = false;
                else
                    _txEnabled = true;
                _halt = "";
                return "";
            }
        }

        private static string ExtraToken(string message)
        {
            var p = (message ?? "").Trim().ToUpperInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // The third or later word is the extra token (grid, report, RR73). Messages with fewer
            // words have none.
            return p.Length >= 3 ? p[^1] : "";
        }

        /// <summary>
        /// The per-decode hook, run once per incoming decode. Returns the directed reply plan
        /// when one of ours arms us, or an empty plan (nothing transmits from a decode by itself).
        /// </summary>
        public Ft8TxPlan OnDecode(DecodeTick tick, Ft8PeriodKind heardOn)
        {
            lock (_gate)
            {
                var msg = (tick.Message ?? "").Trim();
                if (msg.Length == 0 || !Ft8Console.IsShownDecode(msg)) return Snapshot(false, false, "", false);
                // Only decodes that mention our call are traced, so the trace keeps to our own
                // traffic.
                if (_opt.MyCall.Length >= 3 && msg.Contains(_opt.MyCall, StringComparison.OrdinalIgnoreCase))
                    Trace?.Note("rx", msg);

                // Quiet listen still traces decodes aimed at us, but returns before any path that
                // could arm.
                if (_quietListen) return Snapshot(false, false, "listen");
                if (Ft8Expedition.TryParseFoxCompound(msg, out var foxA, out var foxB, out var foxReport))
                {
                    // The Fox compound message names us first: Fox's RR73 to us, so the Fox
                    // exchange is finished. A halt is needed only if something is armed.
                    if (IsMe(foxA)) return _dx.Length > 0 || _txEnabled ? HaltLocked("fox-rr73") : Snapshot(false, false, "listen");
                    if (IsMe(foxB))
                    {
                        if (!MayArmFromListenLocked()) return Snapshot(false, false, "listen");
                        return HandleFoxAssignLocked(tick, heardOn, Ft8Console.LooksLikeCall(tick.DxCall) ? tick.DxCall : _dx, foxReport);
                    }
                }
                if (Ft8Console.TryCloseQso(msg, _opt.MyCall, out var dxCall, out var kind))
                {
                    // RR73/RRR/73 for US closes the QSO — but only from the station we
                    // are actually working.
                    if (DirectedAtMe(msg) && _dx.Length > 0 && SameDx(dxCall) && (kind == "RR73" || kind == "RRR" || kind == "73"))
                    {
                        if (_opt.OpMode == Ft8OpMode.Normal && !_sentClose)
                        {
                            // Their close is answered with 73 only while TX is armed, not halted,
                            // and auto-sequencing is on. Otherwise only the current state is
                            // reported.
                            if (!_txEnabled || _halt.Length > 0 || !_opt.AutoSeq)
                                return Snapshot(false, _halt.Length > 0, _halt.Length > 0 ? _halt : "manual");
                            _txIndex = 5;                     // answer their close with our 73
                            _txEnabled = true;
                            _halt = "";
                            return Snapshot(true, false, "autoseq-tx5");
                        }
                        // In roles other than Normal, or after our own close has gone out, their
                        // close ends the QSO. The close halt parks the QSO, and the next slot
                        // moves on.
                        return HaltLocked("rx-" + kind.ToLowerInvariant());
                    }
                }
                if (!_opt.AutoSeq) return Snapshot(false, false, "manual");
                if (!Ft8Console.TryParseAnswerToMe(msg, _opt.MyCall, out var their, out var extra))
                    return Snapshot(false, false, "");   // not to us — no decision this tick.
                if (!MayArmFromListenLocked()) return Snapshot(false, false, "listen");

                var snr = SnrOf(tick);
                var txIndex = Ft8Console.NextTxAfter(msg, _opt.MyCall, _opt.SkipTx1);
                var grid = Ft8Console.LooksGrid(extra) ? extra : _dxGrid;

                // We are CQing, so whoever answered us works whatever they send next.
                var fromCq = _fromCq || Ft8Console.LooksCq(_msgs[5]);

                // Hound: hold the station we are working; another caller must not take the mark.
                if (Ft8Expedition.IsHoundRole(_opt.OpMode) && _dx.Length >= 3 && !SameDx(their))
                    return Snapshot(false, false, "hold-dx");
                // A Hound with no Fox selected never arms from a decode. It waits for a Fox
                // assignment or for the operator.
                if (Ft8Expedition.IsHoundRole(_opt.OpMode) && _dx.Length < 3)
                    return Snapshot(false, false, "listen");
                // An open QSO (Tx1-Tx5) is not reseeded by a pileup decode: remember the call
                // for the move-on and stay on the current mark.
                if (QsoOpenLocked())
                {
                    // A decode from a different station during an open QSO is only remembered for
                    // the move-on. It never takes over the current QSO.
                    if (!SameDx(their)) { RememberCallerLocked(their, snr, Ft8Console.LooksGrid(extra) ? extra : "", tick, heardOn); return Snapshot(false, false, "hold-dx"); }
                    // They repeated their R-report after our close went out: re-arm the
                    // close, never restart the exchange.
                    if ((_rr73Out || _sentClose) && IsRReport(extra))
                    {
                        _repeatReport = true;
                        // Once the close flag is set, the index is left as it is. OnSlotStart
                        // resets it to Tx4 only when it actually resends.
                        if (!_sentClose && _txIndex > 4) _txIndex = 4;
                        return Snapshot(false, false, "rr73-again");
                    }
                    // An answer that would walk us BACK must not restart the exchange.
                    if (txIndex < _txIndex) txIndex = _txIndex;
                }

                // pick=Best while CQing defers the choice. Callers are collected now and the best
                // one is armed at the next slot start.
                if ((_opt.CallPick == Ft8CallPick.Best && fromCq) && (_txIndex == 6 || _dx.Length == 0))
                { RememberCallerLocked(their, snr, Ft8Console.LooksGrid(extra) ? extra : "", tick, heardOn); return Snapshot(false, false, "call-best"); }

                ArmWorkLocked(their, snr, grid, fromCq, txIndex);
                if (Ft8Console.LooksReport(extra)) _rptRcvd = Ft8Console.FormatSnr(Ft8Console.ParseReportSnr(extra));

                if (Ft8Expedition.IsHoundRole(_opt.OpMode) || Ft8Expedition.IsFoxRole(_opt.OpMode)) ApplyWorkRoleLocked();
                else LockOpposite(heardOn);                           // transmit opposite the heard period
                var foxQsy = ApplyFoxQsyLocked(tick);
                _txEnabled = true;
                // Arming clears any halt, watchdog and SWR included.
                _halt = "";

                // Arming from a decode never transmits at once. The send happens at the next
                // OnSlotStart for the locked period.
                return Snapshot(true, false, "autoseq-tx" + txIndex, foxQsy, foxQsy ? tick.DfHz : 0);
            }
        }

        /// <summary>
        /// The per-slot hook: ages callers, runs the watchdog, moves on after a close, counts
        /// retries and returns the plan for the upcoming slot.
        /// </summary>
        public Ft8TxPlan OnSlotStart(Ft8PeriodKind upcoming)
        {
            lock (_gate)
            {
                _cycle++;
                ExpireCallersLocked();
                // The first slot that is not ours after a close counts as the listen slot in which
                // their reply could be heard.
                if (_awaitListen && upcoming != TxPeriodLocked())
                {
                    _awaitListen = false;
                    _listenedAfterClose = true;
                }
                if (WatchdogExpiredLocked())
                {
                    Trace?.Note("arm", "watchdog " + _opt.WatchdogMinutes + " min");
                    return HaltLocked(WatchdogHalt);
                }
                // A close halt left by OnDecode is turned into a move-on here, one slot later.
                // Hound roles skip this because HaltLocked has already set them back to hunting.
                if (NativeFt8Log.IsCloseHalt(_halt) && !Ft8Expedition.IsHoundRole(_opt.OpMode))
                {
                    _halt = "";
                    MoveOnAfterCloseLocked();
                }
                // Normal mode: RR73 went out; after a listen slot (or two sends) resend it once
                // for a repeated report, else follow with 73.
                if (_opt.OpMode == Ft8OpMode.Normal && _rr73Out && !_sentClose && _txEnabled && _halt.Length == 0
                    && _txIndex == 4 && upcoming == TxPeriodLocked())
                {
                    // Either condition allows the next step: a receive slot has passed, or two
                    // close sends have gone out back to back (for example when our period never
                    // yields a listen slot).
                    var listened = _listenedAfterClose || _closeSends >= 2;
                    // Only one resend is allowed per QSO (_rr73Extra < 1). A second repeated
                    // report falls through to 73 or the move-on.
                    if (listened && _repeatReport && _rr73Extra < 1)
                    {
                        _rr73Extra++;
                        _repeatReport = false;
                        _listenedAfterClose = false;
                        _awaitListen = false;
                        _closeSends = 0;
                        _retries = 0;
                        Trace?.Note("arm", "rr73-resend " + _dx);
                    }
                    else if (listened)
                    {
                        _txIndex = 5;
                        _repeatReport = false;
                        _listenedAfterClose = false;
                        _awaitListen = false;
                        _closeSends = 0;
                        Trace?.Note("arm", "73 " + _dx);
                    }
                }
                if (_opt.OpMode == Ft8OpMode.Normal || Ft8Expedition.IsFoxRole(_opt.OpMode) || Ft8Expedition.IsHoundRole(_opt.OpMode))
                {
                    if (_sentClose && _txEnabled && _halt.Length == 0 && upcoming == TxPeriodLocked())
                    {
                        var listened = _listenedAfterClose || _closeSends >= 2;
                        // Hound roles never resend the close. They only wait for a listen before
                        // moving on.
                        if (listened && _repeatReport && _rr73Extra < 1 && !Ft8Expedition.IsHoundRole(_opt.OpMode))
                        {
                            _rr73Extra++;
                            _repeatReport = false;
                            _listenedAfterClose = false;
                            _awaitListen = false;
                            _closeSends = 0;
                            _retries = 0;
                            _txIndex = 4;
                            Trace?.Note("arm", "rr73-resend " + _dx);
                        }
                        else if (listened)
                        {
                            MoveOnAfterCloseLocked();
                        }
                    }
                }
                // With pick=Best, callers are gathered during CQ and the strongest is armed once
                // per slot instead of answering the first decode.
                if (_opt.CallPick == Ft8CallPick.Best && _callers.Count > 0
                    && (_txIndex == 6 || _dx.Length == 0) && _halt.Length == 0)
                    ArmBestCallerLocked("call-best");

                // Retries and close marks are counted only in slots that actually transmit, so
                // listen slots and halted slots leave the counters alone.
                if (!WouldTransmitLocked(upcoming))
                    return Snapshot(false, _halt.Length > 0, _halt);

                // Only the opening steps Tx1..Tx3 count retries. The report and close steps are
                // limited by the close logic and the watchdog instead.
                if (_txIndex >= 1 && _txIndex <= 3)
                {
                    _retries++;
                    // MaxRetries is at least 1 after Clone. Example: with MaxRetries = 3, the
                    // fourth send of the same opening step hits the cap.
                    if (_retries > Math.Max(1, _opt.MaxRetries))
                    {
                        if (!_opt.AutoSeq || !NextCallerAfterRetriesLocked()) return HaltLocked("retries");
                        // The new caller may be armed for the other period, in which case this
                        // slot stays silent.
                        if (!WouldTransmitLocked(upcoming)) return Snapshot(false, false, "retries-next");
                        // The new caller's first send is counted here as its first try.
                        _retries = 1;
                    }
                }
                // In Normal mode RR73 is only flagged as out. The QSO counts as closed once 73
                // (Tx5) is sent, or once RR73 went out and we leave.
                if (_txIndex == 4 && _opt.OpMode == Ft8OpMode.Normal)
                {
                    _rr73Out = true;
                    _awaitListen = true;
                    _listenedAfterClose = false;
                    _closeSends++;
                }
                else if (_txIndex is 4 or 5)
                {
                    // _closeOnAir is cleared until NoteTxCompleted reports that this close
                    // finished radiating. TakeConfirmed needs that confirmation.
                    _sentClose = true;
                    _closeOnAir = false;
                    _awaitListen = true;
                    _listenedAfterClose = false;
                    _closeSends++;
                }
                Trace?.Note("slot", "period=" + upcoming + " tx=" + _txIndex + " try=" + _retries + " dx=" + _dx + " msg=" + LiveMessage());
                return new Ft8TxPlan
                {
                    ArmTx = true,
                    TransmitThisSlot = true,
                    TxIndex = _txIndex,
                    Message = LiveMessage(),
                    AudioHz = AudioHzLocked(),
                    Reason = "slot"
                };
            }
        }

        public bool WouldTransmit(Ft8PeriodKind upcoming)
        {
            lock (_gate) return WouldTransmitLocked(upcoming);
        }

        /// <summary>A directed call may arm us while TX is on, or with AnswerAll unless halted by watchdog or SWR.</summary>
        private bool MayArmFromListenLocked()
            => _txEnabled ||
               (_opt.AnswerAll && _halt != WatchdogHalt && _halt != SwrHalt);

        /// <summary>A foreground radio action counts as activity for the dead-QSO watchdog.</summary>
        public void NoteActivity()
        {
            lock (_gate) _idleSlots = 0;
        }

        private int WatchdogSlotsLocked()
        {
            if (_opt.WatchdogMinutes <= 0) return 0;
            // The limit is converted to slots. Example: 2 minutes with 15000 ms slots gives 8
            // slots; 0 minutes turns the watchdog off.
            return Math.Max(1, _opt.WatchdogMinutes * 60000 / Math.Max(1, _opt.SlotMs));
        }

        /// <summary>
        /// Counts one schedulable slot of the SAME TX message; any other message (ours
        /// changed, or they did) restarts the count. True when the message sat idle past
        /// the limit.
        /// </summary>
        private bool WatchdogExpiredLocked()
        {
            // While TX is off or halted, the idle count is reset, so a re-armed QSO starts the
            // watchdog from zero.
            if (!_txEnabled || _halt.Length > 0) { _idleSlots = 0; _watchedMsg = ""; return false; }
            var msg = LiveMessage();
            if (!string.Equals(msg, _watchedMsg, StringComparison.Ordinal)) { _watchedMsg = msg; _idleSlots = 0; }
            var limit = WatchdogSlotsLocked();
            // The watchdog fires on the slot after the limit. With 8 slots, the ninth slot of the
            // same message halts TX.
            return limit > 0 && ++_idleSlots > limit;
        }

        /// <summary>An open QSO: armed, not halted, at TX1..TX5 with a clear DX call.</summary>
        private bool QsoOpenLocked()
            => _txEnabled && _halt.Length == 0
               && _dx.Length >= 3 && _txIndex >= 1 && _txIndex <= 5;

        /// <summary>True when this slot would transmit.</summary>
        private bool WouldTransmitLocked(Ft8PeriodKind upcoming)
        {
            if (!_txEnabled || _halt.Length > 0) return false;
            if (LiveMessage().Length == 0) return false;
            // Hounds never transmit in an even slot and Foxes never in an odd one, whatever TxEven
            // says.
            if (Ft8Expedition.IsHoundRole(_opt.OpMode) && upcoming == Ft8PeriodKind.Even) return false;
            if (Ft8Expedition.IsFoxRole(_opt.OpMode) && upcoming == Ft8PeriodKind.Odd) return false;
            return upcoming == TxPeriodLocked();
        }

        private static uint TrPeriodOf(string mode) => DigiModes.Resolve(mode).Spec.TrPeriodSeconds;

        /// <summary>Snapshot for the radio surface — same builder the engine used.</summary>
        public RadioStatus ToRadioStatus()
        {
            lock (_gate)
                return new RadioStatus
                {
                    DeCall = _opt.MyCall,
                    DeGrid = _opt.MyGrid,
                    DxCall = _dx,
                    DxGrid = _dxGrid,
                    TxEnabled = _txEnabled,
                    Transmitting = false,
                    TxFirst = _opt.TxEven,
                    TxDf = AudioHzLocked(),
                    TxMessage = LiveMessage(),
                    TxMode = _opt.Mode,
                    Mode = _opt.Mode,
                    Report = Ft8Console.FormatSnr(_snr),
                    SpecialOp = SpecialOpByte(_opt.OpMode),
                    TrPeriod = TrPeriodOf(_opt.Mode)
                };
        }

        private Ft8TxPlan HandleFoxAssignLocked(DecodeTick tick, Ft8PeriodKind heardOn, string dx, int report)
        {
            if (Ft8Expedition.IsHoundRole(_opt.OpMode))
            {
                _foxHeard = true;
                if (dx.Length >= 3 && !IsMe(dx)) { ArmWorkLocked(dx, SnrOf(tick), _dxGrid, true, 3, "fox"); _rptRcvd = Ft8Console.FormatSnr(report); }
                ApplyWorkRoleLocked();
                var qsy = ApplyFoxQsyLocked(tick);
                _txEnabled = _opt.OpMode != Ft8OpMode.SuperHound || _foxHeard;
                return Snapshot(true, false, "fox-assign", qsy, qsy ? tick.DfHz : 0);
            }
            return OnPlainDirectedLocked(tick, heardOn);
        }

        private Ft8TxPlan OnPlainDirectedLocked(DecodeTick tick, Ft8PeriodKind heardOn)
        {
            if (!Ft8Console.TryParseAnswerToMe(tick.Message, _opt.MyCall, out var their, out _))
                return Snapshot(false, false, "");
            ArmWorkLocked(their, SnrOf(tick), _dxGrid, false, Ft8Console.NextTxAfter(tick.Message, _opt.MyCall, _opt.SkipTx1));
            if (Ft8Expedition.IsHoundRole(_opt.OpMode) || Ft8Expedition.IsFoxRole(_opt.OpMode)) ApplyWorkRoleLocked();
            else LockOpposite(heardOn);
            _txEnabled = true;
            return Snapshot(true, false, "autoseq");
        }

        private void ArmWorkLocked(string dx, int snr, string dxGrid, bool fromCq, int txIndex, string source = "sequencer")
        {
            dx = (dx ?? "").Trim().ToUpperInvariant();
            // Calls shorter than three characters are ignored and all state is left unchanged.
            if (dx.Length < 3) return;
            // The report is clamped to -50..+49 dB before it is stored and used in the messages.
            if (snr > 49) snr = 49; if (snr < -50) snr = -50;
            if (txIndex < 1) txIndex = _opt.SkipTx1 ? 2 : 1;
            // With SkipTx1 the ladder never starts at Tx1, even when a caller asks for it.
            if (_opt.SkipTx1 && txIndex == 1) txIndex = 2;
            if (txIndex > 6) txIndex = 6;

            var sameDx = Ft8Console.SameCall(_dx, dx);
            var sameMark = sameDx && _txIndex == txIndex;

            if (!sameDx)
            {
                // The previous station is written into the log on the way out when it
                // owed its close (RR73 or close mark sent).
                ParkCurrentLocked(leaving: _rr73Out || _sentClose, radiated: _sentClose);
                // A new QSO is not accounted for yet, so the "already logged" latch drops —
                // except when the station just parked comes back at Tx4 or later: that is
                // the close of the same exchange and must not be logged twice.
                var resendDx = Ft8Console.SameCall(dx, _resendDx) && txIndex >= 4;
                _rptRcvd = "";
                _dxGrid = "";
                _qsoStart = DateTimeOffset.UtcNow;
                _sentClose = false;
                _rr73Out = false;
                // When the station just parked comes back at Tx4 or later, the new arm starts with
                // _logTaken already set. The closing exchange can then run again without adding a
                // second log entry.
                _logTaken = resendDx;
                _awaitListen = false;
                _listenedAfterClose = false;
                _repeatReport = false;
                _closeSends = 0;
                // `_resendDx` is the one-shot latch and dies at the NEXT arm either way —
                // but while this arm IS the parked call's close the resend counter survives.
                if (!resendDx)
                {
                    _rr73Extra = 0;
                    _resendDx = "";
                }
                _callers.Clear();
                Trace?.Note("arm", source + " " + dx + " tx" + txIndex);
            }

            _dx = dx;
            if (!string.IsNullOrWhiteSpace(dxGrid)) _dxGrid = Ft8Console.ShortGrid(dxGrid);
            _snr = snr;
            _fromCq = fromCq;
            _txIndex = txIndex;
            _msgs = Ft8Console.BuildMessages(_dx, _opt.MyCall, _opt.MyGrid, _snr, _opt.Activity);
            // Repeating the same station at the same step keeps its retry count, so the retry cap
            // still applies.
            if (!sameMark) _retries = 0;
            _halt = "";
        }

        /// <summary>
        /// Transmit in the period opposite the one the station was heard on.
        /// </summary>
        private void LockOpposite(Ft8PeriodKind heardOn)
        {
            // Example: a station heard in an odd period is answered in the even period.
            _opt.TxEven = heardOn == Ft8PeriodKind.Odd;
        }

        /// <summary>
        /// Hound roles transmit odd and keep the call tone unless already on a FOX stream DF;
        /// Fox roles transmit even within the Fox TX range.
        /// </summary>
        private void ApplyWorkRoleLocked()
        {
            if (Ft8Expedition.IsHoundRole(_opt.OpMode))
            {
                _opt.TxEven = false;                              // Odd   stream
                // No FOX stream DF yet (or superhound): use the Hound call tone.
                if (_opt.OpMode == Ft8OpMode.SuperHound || !Ft8Expedition.IsFoxStreamHz(_opt.DefaultTxHz))
                    ApplyHoundCallHz();
            }
            else if (Ft8Expedition.IsFoxRole(_opt.OpMode))
            {
                _opt.TxEven = true;                               // Even  stream
                ApplyFoxTxHz();
            }
        }

        /// <summary>Stream and TX offset locks for the current operating mode.</summary>
        private void ApplyRoleLocksLocked()
        {
            if (Ft8Expedition.IsHoundRole(_opt.OpMode))
            {
                _opt.TxEven = false;
                ApplyHoundCallHz();
            }
            else if (Ft8Expedition.IsFoxRole(_opt.OpMode))
            {
                _opt.TxEven = true;
                ApplyFoxTxHz();
            }
        }

        /// <summary>
        /// Standard Hound only: adopt the heard decode DF as TX offset when it lies on a FOX stream.
        /// </summary>
        private bool ApplyFoxQsyLocked(DecodeTick tick)
        {
            if (_opt.OpMode != Ft8OpMode.Hound) return false;
            var txDf = tick.DfHz;
            if (!Ft8Expedition.IsFoxStreamHz(txDf)) return false;
            _opt.DefaultTxHz = txDf;                              // FOX decode DF
            return true;
        }

        private void ApplyHoundCallHz()
        {
            if (Ft8Expedition.IsHoundRole(_opt.OpMode))
                _opt.DefaultTxHz = Ft8Expedition.ClampHoundCallHz(_opt.HoundCallHz);
        }

        private void ApplyFoxTxHz()
        {
            if (Ft8Expedition.IsFoxRole(_opt.OpMode))
                _opt.DefaultTxHz = Ft8Expedition.ClampFoxTxHz(_opt.DefaultTxHz);
        }

        private Ft8TxPlan HaltLocked(string reason)
        {
            _txEnabled = false;
            _halt = reason;
            _retries = 0;
            _awaitListen = false;
            _listenedAfterClose = false;
            // A close halt (or running out of retries after a close) parks the QSO first.
            if (NativeFt8Log.IsCloseHalt(reason) || (reason == "retries" && _sentClose))
                ParkCurrentLocked(leaving: false, radiated: _sentClose);
            // Hound: a close halt goes back to hunting with an empty ladder.
            if (Ft8Expedition.IsHoundRole(_opt.OpMode) && NativeFt8Log.IsCloseHalt(reason))
            { _dx = ""; _dxGrid = ""; _fromCq = false; _txIndex = 0; _msgs = new string[] { "", "", "", "", "", "" };
              _sentClose = false; _rr73Out = false; _halt = "hound-hunting"; Trace?.Note("arm", "hound-hunting"); }
            return Snapshot(false, true, _halt);
        }

        private void ParkCurrentLocked(bool leaving, bool radiated)
        {
            // Parking happens at most once per QSO: _logTaken latches here and is reset only when
            // a different station is armed or CQ/Tx6 resets the ladder. With fewer than three
            // characters there is no station to log.
            if (_logTaken || _dx.Length < 3) return;                      // nothing to owe
            // A sent close, or an RR73 out when leaving, owes a log entry.
            var sent = _sentClose || leaving && _rr73Out;
            if (!NativeFt8Log.ShouldCommit(_dx, _halt, sent, leaving, radiated)) return;
            _logTaken = true;
            // This latch lets ArmWorkLocked and TakeConfirmed recognise a late copy of this
            // station's close. Otherwise that copy would be taken as a new QSO and logged a second
            // time.
            _resendDx = _dx;   // a fresh copy of THIS station's RR73 must not re-arm its QSO
            // The draft is built before anything else runs, because the callers below re-arm and
            // overwrite _dx, the grid, the reports and the start time.
            var draft = DraftLocked();   // snapshot before any caller clear/re-arm rewrites state
            _done.Enqueue(draft);
            Trace?.Note("park", draft.DxCall + " halt=" + _halt + " sentClose=" + _sentClose
                + " leaving=" + leaving + " radiated=" + radiated + " rcvd=" + draft.ReportRcvd);
        }

        private void MoveOnAfterCloseLocked()
        {
            // QSO closed — park BEFORE the next caller or queue arms, since arming
            // clears the callers and re-arms state.
            ParkCurrentLocked(leaving: false, radiated: true);
            _sentClose = false;
            _rr73Out = false;
            _listenedAfterClose = false;
            _awaitListen = false;
            _repeatReport = false;
            _closeSends = 0;
            _rr73Extra = 0;

            // Never carry this station's exchange into the next contact.
            var closedDx = _dx;

            // HOUND = hunter: a finished QSO means HUNT again, not CQ.
            if (Ft8Expedition.IsHoundRole(_opt.OpMode))
            {
                _dx = "";
                _dxGrid = "";
                _fromCq = false;
                _txEnabled = false;
                _txIndex = 0;
                _msgs = new string[] { "", "", "", "", "", "" };
                _halt = "hound-hunting";
                Trace?.Note("arm", "hound-hunting");
                return;
            }

            if (Ft8Expedition.IsFoxRole(_opt.OpMode) && _foxQueue.Count > 0) ArmFoxQueueLocked();
            else if (_callers.Count > 0) ArmBestCallerLocked("pileup");

            // The exchange goes back to CQ only when nobody was armed and the index still points
            // at the old station's close.
            if (_foxQueue.Count == 0 && _callers.Count == 0
                && Ft8Console.SameCall(closedDx, _dx) && (_txIndex is 4 or 5))
            {
                ArmCqLocked();                     // lone QSO → back to CQ
                _txEnabled = true;
                Trace?.Note("arm", "cq-after-close");
            }
        }

        /// <summary>
        /// On the retry cap, move to the next remembered caller. False when none.
        /// </summary>
        private bool NextCallerAfterRetriesLocked()
        {
            // The station that exhausted the ladder must never be re-picked.
            var silent = _dx;
            // Besides the silent station, callers older than CallerWaitSlots (8) are dropped.
            // Example: at _cycle = 20, a caller heard in cycle 11 goes and one heard in cycle 12
            // stays.
            _callers.RemoveAll(c => Ft8Console.SameCall(c.call, silent) || c.cycle < _cycle - CallerWaitSlots);
            if (_callers.Count == 0) return false;
            ArmBestCallerLocked("retries-next");
            Trace?.Note("arm", "retries-next from " + silent + " to " + _dx);
            // This returns false if the arm did not switch stations or TX is off. The caller then
            // halts with "retries".
            return !Ft8Console.SameCall(_dx, silent) && _txEnabled;
        }

        /// <summary>Arm the strongest remembered caller.</summary>
        private void ArmBestCallerLocked(string source)
        {
            var next = TakeBestCallerLocked();
            if (next == null) return;
            var txIndex = Ft8Console.NextTxAfter(next.Value.tick.Message, _opt.MyCall, _opt.SkipTx1);
            ArmWorkLocked(next.Value.call, next.Value.snr, next.Value.grid, fromCq: true, txIndex, source);
            var extra = ExtraToken(next.Value.tick.Message);
            if (Ft8Console.LooksReport(extra)) _rptRcvd = Ft8Console.FormatSnr(Ft8Console.ParseReportSnr(extra));
            if (Ft8Expedition.IsHoundRole(_opt.OpMode) || Ft8Expedition.IsFoxRole(_opt.OpMode)) ApplyWorkRoleLocked();
            else LockOpposite(next.Value.heard);
            _txEnabled = true;
            _halt = "";
        }

        private (string call, int snr, string grid, DecodeTick tick, Ft8PeriodKind heard)? TakeBestCallerLocked()
        {
            ExpireCallersLocked();
            if (_callers.Count == 0) return null;
            var best = 0;
            for (var i = 1; i < _callers.Count; i++)
                if (_callers[i].snr > _callers[best].snr) best = i;
            var pick = _callers[best];
            // Clear the WHOLE remembered pileup on a move-on, not just the chosen station.
            _callers.Clear();
            return (pick.call, pick.snr, pick.grid, pick.tick, pick.heard);
        }

        /// <summary>Remember a directed caller while our QSO is open or pick=Best.</summary>
        private void RememberCallerLocked(string their, int snr, string grid, DecodeTick tick, Ft8PeriodKind heard)
        {
            their = (their ?? "").Trim().ToUpperInvariant();
            if (their.Length < 3) return;
            for (var i = 0; i < _callers.Count; i++)
            {
                if (Ft8Console.SameCall(_callers[i].call, their))
                {
                    // A duplicate call keeps one entry, replaced only by a stronger report. A
                    // weaker repeat does not refresh the entry's cycle, so it can still expire.
                    if (snr > _callers[i].snr) _callers[i] = (their, snr, grid ?? "", tick, heard, _cycle);
                    return;
                }
            }
            _callers.Add((their, snr, grid ?? "", tick, heard, _cycle));
            // Fox roles also queue new callers for the compound Tx4 message. ExpireCallersLocked
            // never ages this queue.
            if (Ft8Expedition.IsFoxRole(_opt.OpMode)) QueueFoxLocked(their, snr, grid ?? "", tick, heard);
        }

        private void QueueFoxLocked(string their, int snr, string grid, DecodeTick tick, Ft8PeriodKind heard)
        {
            // The station being worked and our own call never enter the Fox queue.
            if (Ft8Console.SameCall(their, _dx) || IsMe(their)) return;
            for (var i = 0; i < _foxQueue.Count; i++)
            {
                if (Ft8Console.SameCall(_foxQueue[i].call, their))
                {
                    if (snr > _foxQueue[i].snr) _foxQueue[i] = (their, snr, grid, tick, heard);
                    return;
                }
            }
            // The queue is capped at 5 entries. The oldest entry is dropped first, whatever its
            // SNR.
            if (_foxQueue.Count >= 5) _foxQueue.RemoveAt(0);
            _foxQueue.Add((their, snr, grid, tick, heard));
        }

        private void ArmFoxQueueLocked()
        {
            if (_foxQueue.Count == 0) return;
            var best = 0;
            for (var i = 1; i < _foxQueue.Count; i++)
                if (_foxQueue[i].snr > _foxQueue[best].snr) best = i;
            var pick = _foxQueue[best];
            _foxQueue.RemoveAt(best);
            var txIndex = Ft8Console.NextTxAfter(pick.tick.Message, _opt.MyCall, _opt.SkipTx1);
            ArmWorkLocked(pick.call, pick.snr, pick.grid, true, txIndex, "fox-queue");
            var extra = ExtraToken(pick.tick.Message);
            if (Ft8Console.LooksReport(extra)) _rptRcvd = Ft8Console.FormatSnr(Ft8Console.ParseReportSnr(extra));
            ApplyWorkRoleLocked();
            _txEnabled = true; _halt = "";
        }

        private void ExpireCallersLocked()
        {
            // Never drop a pileup caller while a QSO is open and still owed an exchange.
            // The hold ends once the close ships or the QSO is closed/halted.
            if (QsoOpenLocked() && !_sentClose) return;
            // Otherwise callers not heard within the last two slots expire.
            _callers.RemoveAll(c => c.cycle < _cycle - 2);
        }

        /// <summary>A directed answer that is the station's R-prefixed report.</summary>
        private static bool IsRReport(string extra)
        {
            var t = (extra ?? "").Trim().ToUpperInvariant();
            return t.StartsWith('R') && Ft8Console.LooksReport(t);
        }

        private Ft8TxPlan Snapshot(bool arm, bool halt, string reason, bool qsy = false, int assigned = 0)
        {
            if (reason.Length > 0) Trace?.Note("plan", reason + " dx=" + _dx + " tx=" + _txIndex);
            return new Ft8TxPlan
            {
                ArmTx = arm,
                HaltTx = halt,
                TransmitThisSlot = false,
                TxIndex = _txIndex,
                Message = LiveMessage(),
                AudioHz = AudioHzLocked(),
                QsyWaterfall = qsy,
                AssignedHz = assigned,
                Reason = reason
            };
        }

        private string LiveMessage()
        {
            // Fox at Tx4: compound message to the DX plus the best waiting caller.
            if (Ft8Expedition.IsFoxRole(_opt.OpMode) && _txIndex == 4 && _dx.Length >= 3)
            {
                var waiting = PeekBestCallerLocked();
                // The Fox compound is used only when a different station is waiting. Otherwise
                // plain Tx4 goes out.
                if (waiting != null && !Ft8Console.SameCall(waiting.Value.call, _dx))
                    return Ft8Expedition.BuildFoxCompound(_dx, waiting.Value.call, waiting.Value.snr);
            }
            // Index 0 (idle) or anything outside 1..6 yields an empty message, and
            // WouldTransmitLocked then treats the slot as silent.
            return _txIndex is >= 1 and <= 6 ? _msgs[_txIndex - 1] : "";
        }

        private int AudioHzLocked()
        {
            // Superhound always transmits inside the Hound call range.
            if (_opt.OpMode == Ft8OpMode.SuperHound) return Ft8Expedition.ClampHoundCallHz(_opt.DefaultTxHz);
            // A Hound that is not yet in a QSO (idle, at Tx6, or with no DX) calls on the Hound
            // call tone, whatever the stored offset is.
            if (_opt.OpMode == Ft8OpMode.Hound && (_txIndex is 0 or 6 || _dx.Length == 0))
                return Ft8Expedition.ClampHoundCallHz(_opt.HoundCallHz);
            if (Ft8Expedition.IsFoxRole(_opt.OpMode))
                return Ft8Expedition.ClampFoxTxHz(_opt.DefaultTxHz);
            return _opt.DefaultTxHz;
        }

        private (string call, int snr, string grid, DecodeTick tick, Ft8PeriodKind heard)? PeekBestCallerLocked()
        {
            if (Ft8Expedition.IsFoxRole(_opt.OpMode) && _foxQueue.Count > 0)
            {
                var best = 0;
                for (var i = 1; i < _foxQueue.Count; i++)
                    if (_foxQueue[i].snr > _foxQueue[best].snr) best = i;
                var q = _foxQueue[best];
                if (!Ft8Console.SameCall(q.call, _dx)) return q;
            }
            ExpireCallersLocked();
            (string call, int snr, string grid, DecodeTick tick, Ft8PeriodKind heard, int cycle)? bestCaller = null;
            foreach (var c in _callers)
            {
                if (Ft8Console.SameCall(c.call, _dx)) continue;
                if (bestCaller == null || c.snr > bestCaller.Value.snr) bestCaller = c;
            }
            if (bestCaller == null) return null;
            return (bestCaller.Value.call, bestCaller.Value.snr, bestCaller.Value.grid, bestCaller.Value.tick, bestCaller.Value.heard);
        }

        private Ft8PeriodKind TxPeriodLocked()
            => _opt.TxEven ? Ft8PeriodKind.Even : Ft8PeriodKind.Odd;

        private bool IsMe(string call) => Ft8Console.SameCall(call, _opt.MyCall);
        private bool SameDx(string call) => Ft8Console.SameCall(call, _dx);

        private bool DirectedAtMe(string message)
        {
            var p = (message ?? "").Trim().ToUpperInvariant().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // A message counts as directed at us only when our call is its first word and at least
            // one more word follows.
            return p.Length >= 2 && IsMe(p[0]);
        }

        private static int SnrOf(DecodeTick tick) => tick.Snr;

        private static byte SpecialOpByte(Ft8OpMode mode) => mode switch
        {
            Ft8OpMode.Hound => 1,
            Ft8OpMode.Fox => 2,
            Ft8OpMode.SuperHound => 6,
            Ft8OpMode.SuperFox => 7,
            _ => 0
        };

        private static Ft8SequencerOptions Clone(Ft8SequencerOptions o) => new()
        {
            MyCall = (o.MyCall ?? "").Trim().ToUpperInvariant(),
            MyGrid = Ft8Console.ShortGrid(o.MyGrid),
            Activity = Ft8Console.NormalizeActivity(o.Activity),
            AutoSeq = o.AutoSeq,
            AnswerAll = o.AnswerAll,
            SkipTx1 = o.SkipTx1,
            TxEven = o.TxEven,
            MaxRetries = o.MaxRetries < 1 ? 1 : o.MaxRetries,
            WatchdogMinutes = Math.Clamp(o.WatchdogMinutes, 0, 60),
            OpMode = o.OpMode,
            HoundCallHz = o.HoundCallHz,
            DefaultTxHz = o.DefaultTxHz,
            HoldTx = o.HoldTx,
            CallPick = o.CallPick,
            SlotMs = o.SlotMs <= 0 ? 15000 : o.SlotMs,
            Mode = Ft8SlotClock.IsFt4(o.Mode) ? "FT4" : "FT8",
        };
    }
}
