/*
 * Decodes RTTY from the radio's 48 kHz receive audio and, in AFSK, keys the radio and plays
 * rendered teleprinter audio, all driven by panel operations and snapshots. Received samples go
 * from OnRx into an RttyWorker, whose thread calls Classic; Classic feeds the RED live reader, the
 * RttyCopy decoder, the recorder and the AFC assist, then moves fresh text onto the QSO board.
 * Panel requests arrive through OnOpAsync and the tune, mode and band overrides, which retune the
 * rig through its CAT interface or change settings kept in the module store. Sending validates a
 * message, then either queues it or starts SendLoopAsync, which holds PTT and paces audio writes
 * against the clock. The audio thread, background tasks and panel calls share state through the
 * _gate, _boardGate, _txGate and _redGate locks plus Interlocked flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using HamCommandCenter.Modules;

namespace Hcc.Module.Rtty;

/// <summary>
/// RTTY desk: copy and, in afsk, send.
/// </summary>
public sealed class RttyModule : DeskModuleBase, IRxSink
{
    /// <summary>
    /// Passed to RttyWorker as its queue size: 960,000 samples.
    /// </summary>
    private const int ClassicQueue = 48000 * 20; // seconds at 48 kHz
    /// <summary>
    /// Assist thresholds: an AFC offset must be at least 6 Hz, stay within 5 Hz of where timing
    /// began for 1 s of audio, and come at least 2 s of audio after the last nudge. For example,
    /// AFC at 10 Hz from 3.0 s to 4.0 s, with the last nudge at 1.5 s, triggers a NET at 4.0 s.
    /// </summary>
    internal const double AssistMinHz = 6;
    internal const double AssistSteadyHz = 5;
    internal const double AssistSettleS = 1.0;
    internal const double AssistGapS = 2.0;
    /// <summary>
    /// _assistSince of -1 means no steady offset is being timed; _assistLast starts at -100 so the
    /// first nudge is not held back by the gap.
    /// </summary>
    private bool _assist = true; private double _assistSince = -1, _assistLast = -100; private string _assistNote = "";
    /// <summary>
    /// _audioS is a clock in seconds counted from received samples, not wall time; _assistAt is the
    /// offset being timed; _assistBusy is a 0/1 flag claimed with Interlocked so only one assist
    /// NET runs at a time.
    /// </summary>
    private double _audioS; private double _assistAt; private int _assistBusy;
    // The operator's board: every copied QSO keeps its text. A fresh QSO starts where
    // the mark carrier changed by more than BoardBreakHz or the copy has been silent
    // longer than BoardQuietMs.
    internal const int BoardBreakHz = 150;
    /// <summary>
    /// Compared against differences of Environment.TickCount64, so it is measured in real
    /// milliseconds since the QSO's last activity.
    /// </summary>
    internal const int BoardQuietMs = 90_000;
    internal const int BoardMax = 40;          // QSOs kept, oldest dropped
    private const int BoardMaxChars = 2400;    // text kept per QSO, oldest dropped
    /// <summary>
    /// _boardGate guards _board, every BoardQso in it, _boardSeq and _boardGen.
    /// </summary>
    private readonly object _boardGate = new();
    private readonly List<BoardQso> _board = new();
    /// <summary>
    /// _boardSeq numbers QSOs from 1 and is never reset by a clear; _boardGen goes up on each clear
    /// so the panel can tell that the whole list was replaced.
    /// </summary>
    private int _boardSeq, _boardGen;

    /// <summary>
    /// Number of level points sent in the tuner strip.
    /// </summary>
    internal const int TunerPoints = 96;
    /// <summary>
    /// Peak sample amplitude at 100 % drive; Keying scales it by the drive level.
    /// </summary>
    internal const int FullScale = 30000;
    /// <summary>
    /// Longest message SendProblem accepts, in milliseconds of rendered audio.
    /// </summary>
    internal const int MaxSendMs = 120000;
    /// <summary>
    /// Messages that may wait behind the one on the air; one more is refused.
    /// </summary>
    internal const int MaxQueued = 8;
    /// <summary>
    /// Characters kept per exchange field by Field.
    /// </summary>
    internal const int MaxField = 24;
    /// <summary>
    /// The send loop never writes audio more than this far ahead of what has gone on air, and wakes
    /// this long before a message ends when another is queued.
    /// </summary>
    internal const int TxLeadMs = 500;
    /// <summary>
    /// Samples handed to the audio output per write.
    /// </summary>
    private const int TxSlice = 240;
    /// <summary>
    /// Added to each message's duration when PTT is keyed.
    /// </summary>
    internal static readonly TimeSpan SendSlack = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Volatile because the audio thread, background tasks and panel calls all read it.
    /// </summary>
    private volatile bool _active;
    /// <summary>
    /// Created once and kept across retunes and restarts so copied text survives; StartCopy only
    /// reconfigures it.
    /// </summary>
    private RttyCopy _copy;
    /// <summary>
    /// Tick of the last St.Changed raised from Classic; read and written with Interlocked.
    /// </summary>
    private long _pushAt;
    /// <summary>
    /// Created and swapped out under _gate; null while the copy is stopped.
    /// </summary>
    private RttyWorker _worker;
    private readonly object _gate = new();
    /// <summary>
    /// Keying and decoding settings, each persisted in the store and read back in OnStartAsync or
    /// StartCopy.
    /// </summary>
    private double _baud = RttyTune.DefaultBaud;
    private int _shift = RttyTune.DefaultShiftHz;
    private int _width = RttyTune.WidthHz;
    private bool _afc = true;
    private bool _sql = true;
    private bool _afsk = true;
    private bool _rev;
    private bool _autoRev = true;
    /// <summary>
    /// Last dial frequency Block saw; a change resets the AFC.
    /// </summary>
    private long _dialHz;
    /// <summary>
    /// Names of bands whose plan has an RTTY dial frequency.
    /// </summary>
    private string[] _bands = Array.Empty<string>();
    /// <summary>
    /// Handle on the audio-line feed, requested on activation and disposed on deactivation.
    /// </summary>
    private IDisposable _af;

    /// <summary>
    /// Set when a new DX call is entered; LogQsoAsync uses it as the QSO start.
    /// </summary>
    private DateTimeOffset _qsoStart;
    private string _rcvd = "";
    private string _lastLogged = "";
    /// <summary>
    /// _needCall and _needAt cache LogBlock's log lookup per call for 30 seconds; _need holds the
    /// answer object.
    /// </summary>
    private string _needCall = "";
    private long _needAt;
    private object _need;

    /// <summary>
    /// Active recording or null; _recFile is the last saved file name and _recSeen the copy text
    /// already handed to the recorder.
    /// </summary>
    private RttyRecorder _rec;
    private string _recFile = "";
    private string _recSeen = "";

    /// <summary>
    /// _red is the loaded model, _redLive the reader fed from the audio thread, _redLoading the
    /// running load task, _redErr the last load or read error.
    /// </summary>
    private RttyRed _red;
    private RttyRedLive _redLive;
    private bool _redOn;
    private Task _redLoading;
    private long _redPushAt;
    private string _redErr = "";
    /// <summary>
    /// Guards _red, _redLoading and starting the live reader.
    /// </summary>
    private readonly object _redGate = new();

    /// <summary>
    /// Guards _txQueue, _sendCts, _txText, _txProgress and _txStartTick.
    /// </summary>
    private readonly object _txGate = new();
    private readonly Queue<string> _txQueue = new();
    /// <summary>
    /// Token source of the send loop that currently owns the transmitter; a finishing loop only
    /// clears state if this still equals its own.
    /// </summary>
    private CancellationTokenSource _sendCts;
    /// <summary>
    /// 1 from the moment a send loop is claimed until the last loop gives up the transmitter; read
    /// through Sending.
    /// </summary>
    private int _sending;
    /// <summary>
    /// Tick when the current message's audio is due on air; TxBlock measures progress from it.
    /// </summary>
    private long _txStartTick;
    private string _txText = "";
    /// <summary>
    /// Pairs of characters sent and seconds into the message, from RttyTx.Progress.
    /// </summary>
    private List<(int, double)> _txProgress = new();
    /// <summary>
    /// Starts far in the past so RxDeaf's subtraction reads as long ago without overflowing.
    /// </summary>
    private long _txEndedAt = long.MinValue / 2;
    /// <summary>
    /// One line of status shown on the panel.
    /// </summary>
    private string _note = "";
    /// <summary>
    /// The chosen macro set and an editable copy of its macros.
    /// </summary>
    private RttyMacroSet _set = RttyMacros.Sets[0];
    private RttyMacro[] _macros = RttyMacros.Sets[0].Keys.ToArray();
    private string _dxCall = "";
    private string _rst = "599";
    private string _name = "";
    private string _exch = "";
    /// <summary>
    /// Serial number sent as {NR}, kept between 1 and 9999.
    /// </summary>
    private int _nr = 1;

    /// <summary>
    /// Assist only moves the dial in AFSK with AFC on, while the desk is active and not
    /// transmitting.
    /// </summary>
    private bool AssistOn => _assist && _afsk && _afc && _active && !Sending;

    /// <summary>
    /// Runs on the worker thread for each received block; it times how long the AFC offset stays
    /// put and, once steady, starts a NET in the background.
    /// </summary>
    void Assist(int samples48)
    {
        // For example, 4,800 samples advance the clock by 0.1 s.
        _audioS += samples48 / 48000.0;
        // No carrier or assist off drops any timing in progress.
        if (!AssistOn || _copy is not { Carrier: true } c) { _assistSince = -1; return; }
        double d = c.AfcHz;
        // Offsets under 6 Hz are left to the AFC.
        if (Math.Abs(d) < AssistMinHz) { _assistSince = -1; return; }
        // A first reading, or one more than 5 Hz from where timing began, restarts the timer at
        // this offset.
        if (_assistSince < 0 || Math.Abs(d - _assistAt) > AssistSteadyHz) { _assistSince = _audioS; _assistAt = d; return; }
        if (_audioS - _assistSince < AssistSettleS || _audioS - _assistLast < AssistGapS) return;
        // Claims the busy flag; if another assist NET or a pre-send one holds it, this block does
        // nothing.
        if (Interlocked.CompareExchange(ref _assistBusy, 1, 0) != 0) return;
        // Timing restarts only after the nudge, so the next one needs another full settle.
        _assistLast = _audioS; _assistSince = -1;
        // The NET runs off the audio thread; the finally frees the flag even when it throws.
        _ = Task.Run(async () => { try { await AssistNetAsync().ConfigureAwait(false); }
            catch (Exception ex) { St.Log.Warn("assist: " + ex.Message); }
            finally { Interlocked.Exchange(ref _assistBusy, 0); } });
    }

    private async Task AssistNetAsync()
    {
        // Re-checks the conditions, since sending or keying may have changed between scheduling
        // and running.
        if (!AssistOn) return;
        // No click frequency, so NetAsync moves the dial by the copy's AFC offset.
        var r = await NetAsync().ConfigureAwait(false);
        if (r.Failed || string.IsNullOrEmpty(r.Flash)) return;
        // Only a successful reply with a flash message becomes the assist note.
        _assistNote = r.Flash; St.Changed();
    }

    /// <summary>
    /// Corrects a smaller offset, from 3 Hz, right before transmitting, without waiting for it to
    /// settle.
    /// </summary>
    private async Task AssistBeforeSendAsync()
    {
        if (!AssistOn || _copy is not { Carrier: true } c) return;
        if (Math.Abs(c.AfcHz) < 3) return;
        // Skipped when an assist NET is already running.
        if (Interlocked.CompareExchange(ref _assistBusy, 1, 0) != 0) return;
        try { await AssistNetAsync().ConfigureAwait(false); }
        finally { Interlocked.Exchange(ref _assistBusy, 0); }
    }

    /// <summary>
    /// Persists the choice and drops any timing; turning it off also clears the note.
    /// </summary>
    private void SetAssist(bool on)
    {
        _assist = on; _assistSince = -1; if (!on) _assistNote = "";
        St.Store.Set("assist", on ? "1" : "0"); St.Changed();
    }

    /// <summary>
    /// auto reports whether keying and AFC would allow assist; the activity and sending checks are
    /// left out.
    /// </summary>
    private object AssistBlock() => new
    {
        on = _assist, auto = _assist && _afsk && _afc, note = _assistNote,
        minHz = AssistMinHz,
    };

    /// <summary>
    /// Picks the QSO that new text belongs to; callers hold _boardGate.
    /// </summary>
    private BoardQso BoardHere()
    {
        // For example, with the last QSO at 14,083,170 Hz and the mark now at 14,083,400 Hz, the
        // 230 Hz move exceeds 150 Hz and opens a new QSO.
        long hz = MarkRf();
        long now = Environment.TickCount64;
        var cur = _board.Count > 0 ? _board[^1] : null;
        // reception that opened before the QSO starts on its own carrier
        if (cur is { Lines.Count: 0, Closed: false }) { cur.Hz = hz; cur.Tick = now; return cur; }
        // A new QSO also starts after a logged or closed one, or after 90 s without text.
        if (cur is null || cur.Closed || Math.Abs(hz - cur.Hz) > BoardBreakHz || now - cur.Tick > BoardQuietMs)
            cur = BoardNew(hz);
        else cur.Hz = hz;
        // Refreshes the quiet timer from this activity.
        cur.Tick = now;
        return cur;
    }

    /// <summary>
    /// Caller holds _boardGate. Ids increase from 1; the partner defaults to the current DX call.
    /// </summary>
    private BoardQso BoardNew(long hz, string dx = null)
    {
        var q = new BoardQso(++_boardSeq, St.Radio.Clock.UtcNow, hz) { Dx = dx ?? _dxCall };
        _board.Add(q);
        // Keeps at most 40 QSOs by removing the oldest.
        if (_board.Count > BoardMax) _board.RemoveRange(0, _board.Count - BoardMax);
        return q;
    }

    /// <summary>What the copy produced.</summary>
    internal void BoardRx(string chars)
    {
        // Called with each batch of fresh copy text from Classic.
        if (string.IsNullOrEmpty(chars)) return;
        lock (_boardGate)
        {
            var last = _board.Count > 0 ? _board[^1] : null;
            // blanks alone only count while a received line is open
            if (string.IsNullOrWhiteSpace(chars) && (last is null || last.Closed ||
                last.Lines.Count == 0 || last.Lines[^1].Tx)) return;
            var q = BoardHere();
            BoardLine l;
            // Received text continues the last line while it is a received one; otherwise a new
            // line starts with its leading blanks trimmed.
            if (q.Lines.Count > 0 && !q.Lines[^1].Tx) l = q.Lines[^1];
            else { l = new BoardLine(false); q.Lines.Add(l); chars = chars.TrimStart(); }
            l.Text.Append(chars);
            BoardTrim(q);
            // Ver marks the QSO as changed for the panel.
            q.Ver++;
        }
    }

    /// <summary>What this station sent.</summary>
    internal void BoardTx(string text)
    {
        // Each sent message becomes its own line, trimmed; an empty one adds nothing.
        text = (text ?? "").Trim();
        if (text.Length == 0) return;
        lock (_boardGate)
        {
            var q = BoardHere();
            var l = new BoardLine(true);
            l.Text.Append(text);
            q.Lines.Add(l);
            BoardTrim(q);
            q.Ver++;
        }
    }

    /// <summary>
    /// Keeps a QSO's text near BoardMaxChars by dropping whole lines from the front first.
    /// </summary>
    private static void BoardTrim(BoardQso q)
    {
        while (q.Length > BoardMaxChars && q.Lines.Count > 1) q.Lines.RemoveAt(0);
        // A single line still over the limit keeps its last 1,800 characters; for example, 3,000
        // characters lose the first 1,200. The 600-character margin means this does not run on
        // every append.
        if (q.Length > BoardMaxChars && q.Lines.Count == 1)
        {
            var t = q.Lines[0].Text;
            t.Remove(0, t.Length - (BoardMaxChars - 600));
        }
    }

    /// <summary>
    /// Closes the latest QSO as logged. The call's worked-before answer is dropped from the cache
    /// so the next board snapshot asks the log again.
    /// </summary>
    internal void BoardLogged(string call)
    {
        lock (_boardGate)
        {
            lock (_workedCache) _workedCache.Remove(call);
            if (_board.Count == 0) return;
            var q = _board[^1];
            q.Logged = call;
            // A QSO with no partner yet takes the logged call.
            if (q.Dx.Length == 0) q.Dx = call;
            q.Closed = true; q.Ver++;
        }
    }

    /// <summary>
    /// Called when the DX call changes; reassigns or splits the latest open QSO.
    /// </summary>
    private void BoardDx(string call)
    {
        lock (_boardGate)
        {
            if (_board.Count == 0) return;
            var q = _board[^1];
            // Closed QSOs and an unchanged call are left alone.
            if (q.Closed || q.Dx == call) return;
            // A different partner on the same carrier: a new QSO, unless the previous one
            // has no text at all.
            if (q.Dx.Length > 0 && call.Length > 0 && q.Lines.Count > 0)
            {
                q.Closed = true; q.Ver++;
                BoardNew(MarkRf(), call);
            }
            else if (call.Length > 0) { q.Dx = call; q.Ver++; }
        }
    }

    /// <summary>
    /// Takes the board lock so a clear cannot interleave with an append.
    /// </summary>
    private void BoardClear()
    {
        lock (_boardGate) { _board.Clear(); _boardGen++; }
    }

    /// <summary>Worked-before answers per call, kept for 30 seconds.</summary>
    private readonly Dictionary<string, (bool Yes, long Tick)> _workedCache = new(StringComparer.Ordinal);

    /// <summary>
    /// Answers whether a call was worked on the current band in RTTY, caching each answer for 30 s.
    /// </summary>
    private bool Worked(string call)
    {
        // Short calls and a log that is not ready return false without caching.
        if (call.Length < 3 || !St.Book.Ready) return false;
        long now = Environment.TickCount64;
        lock (_workedCache)
        {
            if (_workedCache.TryGetValue(call, out var w) && now - w.Tick < 30_000) return w.Yes;
            // Past 400 entries the whole cache is emptied, not just old ones.
            if (_workedCache.Count > 400) _workedCache.Clear();
            bool yes = false;
            try { var band = St.Radio.Bands.NameOf(MarkRf());
                // Lookup errors count as not worked and are cached like any answer.
                yes = band.Length > 0 && St.Book.Worked(call, band, "RTTY"); } catch { }
            _workedCache[call] = (yes, now);
            return yes;
        }
    }

    /// <summary>
    /// Copies the board to plain values under the lock, then builds the panel object outside it, so
    /// worked-before lookups do not hold the board lock.
    /// </summary>
    private object BoardBlock()
    {
        (int Id, int Ver, DateTimeOffset At, long Hz, string Dx, string Logged, bool Closed, (bool Tx, string Text)[] Lines)[] snap;
        int gen;
        lock (_boardGate)
        {
            gen = _boardGen;
            snap = _board.Select(q => (q.Id, q.Ver, q.At, q.Hz, q.Dx, q.Logged, q.Closed,
                Lines: q.Lines.Select(l => (l.Tx, Text: l.Text.ToString())).ToArray())).ToArray();
        }
        // For example, a QSO at 14,083,170 Hz becomes khz 14083.17.
        return new { gen, me = St.Info.MyCall ?? "", qsos = snap.Select(q => new
        {
            id = q.Id, ver = q.Ver, t = q.At.ToString("HH:mm", CultureInfo.InvariantCulture),
            // bare number: the panel formats it
            khz = Math.Round(q.Hz / 1000.0, 2),
            call = q.Dx, logged = q.Logged, closed = q.Closed,
            io = WorkedCalls(q.Lines, q.Logged),
            lines = q.Lines.Select(l => new { tx = l.Tx, text = l.Text }).ToArray(),
        }).ToArray() };
    }

    /// <summary>The calls in a QSO's received text, other than the logged one, that are
    /// already worked on this band in RTTY.</summary>
    private string[] WorkedCalls((bool Tx, string Text)[] lines, string logged)
        => lines.Where(l => !l.Tx)
            .SelectMany(l => l.Text.Split(new[] { ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            .Distinct(StringComparer.Ordinal)
            .Where(w => w != logged && RttyMacros.LooksLikeCall(w) && Worked(w))
            .ToArray();

    /// <summary>One line of a QSO, sent or received.</summary>
    private sealed class BoardLine
    {
        /// <summary>
        /// True for a sent line, false for a received one.
        /// </summary>
        public readonly bool Tx;
        public readonly StringBuilder Text;
        public BoardLine(bool tx) { Tx = tx; Text = new StringBuilder(); }
    }

    /// <summary>
    /// One QSO on the board; Hz follows the carrier and Tick records the last activity for the
    /// quiet timeout.
    /// </summary>
    private sealed class BoardQso
    {
        public readonly int Id;
        public readonly DateTimeOffset At;
        public long Hz;                 // mark RF at copy time
        public string Dx, Logged;
        public bool Closed;
        public long Tick;
        public int Ver;
        public readonly List<BoardLine> Lines;
        public BoardQso(int id, DateTimeOffset at, long hz)
        { Id = id; At = at; Hz = hz; Dx = ""; Logged = ""; Tick = Environment.TickCount64; Lines = new List<BoardLine>(); }
        /// <summary>
        /// Summed over all lines on each read; BoardTrim reads it once per removal.
        /// </summary>
        public int Length => Lines.Sum(l => l.Text.Length);
    }

    /// <summary>
    /// The manifest comes from the embedded module.json.
    /// </summary>
    public RttyModule() : base(LoadManifest()) { }

    /// <summary>
    /// Throws when the resource is missing, so construction fails.
    /// </summary>
    private static ModuleManifest LoadManifest()
    {
        using var s = typeof(RttyModule).Assembly.GetManifestResourceStream("module.json")
                      ?? throw new InvalidOperationException("module.json is not embedded");
        using var r = new StreamReader(s);
        return ModuleManifest.Parse(r.ReadToEnd());
    }

    /// <summary>
    /// Restores persisted settings with defaults; shift and width pass through normalisation.
    /// </summary>
    protected override Task OnStartAsync(CancellationToken ct)
    {
        var store = St.Store;
        _shift = RttyTune.NormShift(Int(store.Get("shift", ""), RttyTune.DefaultShiftHz));
        _width = RttyTune.NormWidth(Int(store.Get("width", ""), RttyTune.WidthHz));
        // Any stored value other than "0" counts as on.
        _afc = store.Get("afc", "1") != "0";
        _assist = store.Get("assist", "1") != "0";
        _sql = store.Get("sql", "1") != "0";
        // Only "fsk", in any case, selects FSK keying; anything else is AFSK.
        _afsk = !string.Equals(store.Get("keying", "afsk"), "fsk", StringComparison.OrdinalIgnoreCase);
        _rev = store.Get("rev", "0") == "1";
        _autoRev = store.Get("autorev", "1") != "0";
        // Only the bands whose plan has an RTTY segment.
        var plan = St.Radio.Bands;
        _bands = plan.Bands.Where(b => plan.DialHz(b, "RTTY") > 0).ToArray();
        // Restores the macro set, exchange and serial number.
        LoadTx();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sets _active first so audio reaching OnRx is accepted once the copy is running.
    /// </summary>
    public override Task ActivateAsync(ActivationReason reason, CancellationToken ct)
    {
        _active = true;
        _dialHz = St.Radio.Cat.FreqHz;
        StartCopy();
        // Requests the audio feed only when no handle is held.
        _af ??= St.Radio.Af.Request(Id);
        St.Radio.TxDrive.Use(Id, true);
        St.Radio.TxDrive.LevelChanged += OnLevelChanged;
        // After a rearm the radio is set up again in the background; an error or flash is
        // reported.
        if (reason == ActivationReason.Rearm) _ = Task.Run(async () =>
        {
            try { var r = await ArmAsync().ConfigureAwait(false);
                var f = r.Failed ? r.Error : r.Flash;
                if (!string.IsNullOrEmpty(f)) St.Flash(f); }
            catch (Exception ex) { St.Log.Warn("arm: " + ex.Message); }
        });
        return Task.CompletedTask;
    }

    /// <summary>
    /// Clears _active before tearing down so Classic and OnRx stop using the copy and worker.
    /// </summary>
    protected override Task OnDeactivateAsync(CancellationToken ct)
    {
        _active = false;
        // Cancelling ends the send loop, which releases PTT in its finally.
        CancelSend(); // the message stops at once
        if (Started) { St.Radio.TxDrive.LevelChanged -= OnLevelChanged; St.Radio.TxDrive.Use(Id, false); }
        // A recording in progress is saved rather than lost.
        StopRec(save: true);
        _af?.Dispose(); _af = null;
        StopCopy();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Same teardown as deactivation, plus detaching from the radio audio when started.
    /// </summary>
    public override ValueTask DisposeAsync()
    {
        _active = false;
        CancelSend();
        StopRec(save: true);
        _af?.Dispose(); _af = null;
        StopCopy();
        if (Started) St.Radio.Audio.Detach(Id);
        return base.DisposeAsync();
    }

    /// <summary>The drive level changed: the panel shows it.</summary>
    private void OnLevelChanged(int level) { try { if (Started) St.Changed(); } catch { } }

    /// <summary>
    /// Returns null while inactive. Each snapshot calls StartCopy, so stored settings such as baud
    /// are read again and a stopped worker is recreated.
    /// </summary>
    public override object Snapshot()
    {
        if (!_active || !Started) return null;
        StartCopy();
        return Block();
    }

    /// <summary>
    /// Whether the rig's current mode is a lower-sideband one.
    /// </summary>
    private bool Lower() => RttyTune.IsLowerSideband(St.Radio.Cat.Mode);

    /// <summary>The tones the copy listens for: the mark then the space.</summary>
    private (int Mark, int Space) Tones()
    {
        // In AFSK the tones depend on the shift, the sideband and the desk's own reverse flag.
        if (_afsk) return RttyTune.AfskTones(_shift, Lower(), _rev);
        bool rev = RttyTune.IsReverse(St.Radio.Cat.Mode);     // the space is the lower of the pair
        // In FSK the mark is fixed at RttyAfMarkHz and the rig's reverse mode puts the space below
        // it; with shift 170 the space is mark + 170, or mark − 170 in reverse.
        return (RttyTune.RttyAfMarkHz, rev ? RttyTune.RttyAfMarkHz - _shift : RttyTune.RttyAfMarkHz + _shift);
    }

    /// <summary>
    /// Configures the copy for the current tones and baud, makes sure a worker exists and attaches
    /// to the receive audio; it is called on every snapshot and after setting changes.
    /// </summary>
    private void StartCopy()
    {
        var store = St.Store;
        // A missing or unparsable stored baud falls back to the default before normalising.
        _baud = RttyTune.NormBaud(double.TryParse(store.Get("baud", ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var baud) ? baud : RttyTune.DefaultBaud);
        var (mark, space) = Tones();
        // The copy is told the pair is inverted whenever the space tone lies below the mark.
        bool lsb = space < mark;
        if (_copy == null) _copy = new RttyCopy(); // keeps the text across a retune
        _copy.Configure(mark, _shift, lsb, _baud);
        _copy.Afc = _afc;
        _copy.Squelch = _sql;
        _copy.AutoReverse = _autoRev;
        lock (_gate)
        {
            // The worker calls Classic for each block it takes from its queue.
            if (_worker == null) _worker = new RttyWorker(Classic, ClassicQueue);
        }
        StartRed();
        St.Radio.Audio.Attach(Id, this, false);
    }

    /// <summary>
    /// Takes the worker out under the lock and disposes it outside, ignoring disposal errors.
    /// </summary>
    private void StopCopy()
    {
        RttyWorker worker;
        lock (_gate) { worker = _worker; _worker = null; }
        try { worker?.Dispose(); } catch { }
        StopRedLive();
    }

    public void OnRx(ReadOnlySpan<short> pcm48, RxSource source)
    {
        // Audio from the transmit path is never decoded.
        if (!_active || source == RxSource.Tx) return;
        _worker?.Enqueue(pcm48);
    }

    /// <summary>
    /// Worker callback for one block of 48 kHz samples.
    /// </summary>
    private void Classic(short[] pcm)
    {
        if (!_active) return;
        // The RED reader hears every block, including deaf ones, so it can skip them.
        NoteRed(pcm, RxDeaf);
        // While sending and for 300 ms after, nothing reaches the copy, the recorder or the
        // assist.
        if (RxDeaf || _copy is not { } copy) return;
        bool fresh = copy.Push(pcm);
        NoteRec(pcm);
        Assist(pcm.Length);
        // The board, the reverse check and the panel only update when the copy produced something
        // new.
        if (!fresh) return;
        BoardRx(copy.TakeFresh());
        if (copy.TakeFlip()) FlipSense();
        // About four pushes a second
        long now = Environment.TickCount64;
        // Limits panel updates from decoding to one per 250 ms.
        if (now - Interlocked.Read(ref _pushAt) < 250) return;
        Interlocked.Exchange(ref _pushAt, now);
        if (Started) St.Changed();
    }

    /// <summary>The desk's notion of being finished; the harness waits on this.</summary>
    internal bool Idle => _worker?.Idle ?? true;

    /// <summary>
    /// True while a worker exists, i.e. the copy is running.
    /// </summary>
    internal bool Working => _worker != null;

    /// <summary>
    /// The FSK mode name that keeps the rig's current reverse state.
    /// </summary>
    private string Sense()
    {
        bool rev = RttyTune.IsReverse(St.Radio.Cat.Mode);
        return rev ? "RTTYR" : "RTTY";
    }

    /// <summary>
    /// AFSK needs a mode RttyTune accepts for AFSK; FSK needs an RTTY mode.
    /// </summary>
    private bool Armed()
    {
        string m = St.Radio.Cat.Mode;
        return _afsk ? RttyTune.IsAfskMode(m) : RttyTune.IsRtty(m);
    }

    /// <summary>The radio frequency of the mark tone; in fsk, the dial.</summary>
    private long MarkRf()
    {
        long dial = St.Radio.Cat.FreqHz;
        // In FSK, or with no valid dial reading under 1 kHz, the dial itself is returned.
        if (!_afsk || dial < 1000) return dial;
        return RttyTune.ToneRfHz(dial, Tones().Mark, Lower());
    }

    /// <summary>
    /// For example, 14,083,170 Hz gives "14083.170".
    /// </summary>
    private static string Khz(long hz) => (hz / 1e3).ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads a number, or a numeric string, from a JSON object; NaN, infinity, other kinds and a
    /// missing property give null. For example "hz":"170" gives 170.
    /// </summary>
    private static double? Dbl(JsonElement e, string name)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(name, out var v)) return null;
        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var d) && !double.IsNaN(d) && !double.IsInfinity(d))
            return d;
        if (v.ValueKind == JsonValueKind.String
            && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var s)
            && !double.IsNaN(s) && !double.IsInfinity(s))
            return s;
        return null;
    }

    /// <summary>
    /// Invariant-culture parse with a fallback for missing or bad text.
    /// </summary>
    private static int Int(string text, int fallback)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : fallback;

    // ===================================================================== radio

    private async Task<ModuleReply> ArmAsync()
    {
        var rig = St.Radio.Cat;
        // A retune invalidates the AFC's hold.
        _copy?.ResetAfc(); // text already copied stays
        await rig.HaltIfRadiatingAsync().ConfigureAwait(false);
        // The desk may have closed while waiting for the rig.
        if (!_active) return ModuleReply.Ok;
        long hz = rig.FreqHz;
        // No dial reading yet: nothing to arm.
        if (hz < 1000) return ModuleReply.Ok;
        if (_afsk)
        {
            // AFSK puts the rig in its data mode at the current dial with the AFSK width.
            var af = await rig.TuneDataAsync(hz, RttyTune.AfskWidthHz).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(af)) return ModuleReply.Fail(af);
            rig.ShowDial(hz, null); St.Changed();
            return ModuleReply.Done("RTTY AFSK");
        }
        string mode = Sense(); int w = _width;
        // FSK sets the RTTY mode matching the current sense, with the stored width.
        string err = await rig.TuneWorkAsync(hz, mode, w).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(err)) return ModuleReply.Fail(err);
        rig.ShowDial(hz, mode);
        return ModuleReply.Done("RTTY " + w.ToString(CultureInfo.InvariantCulture) + " Hz");
    }

    /// <summary>
    /// Retunes so the requested carrier lands on the mark tone; hz of 0 or less keeps the current
    /// dial.
    /// </summary>
    private async Task<ModuleReply> TuneAsync(long hz, string mode, int width)
    {
        if (!_active) return ModuleReply.Ok;
        var rig = St.Radio.Cat;
        _copy?.ResetAfc();
        if (_afsk)
        {
            bool armed = Armed();
            // The sideband only counts once the rig is in data mode; before that the tone is
            // placed as for upper sideband.
            bool lower = armed && Lower();
            int tone = RttyTune.AfskTones(_shift, lower, _rev).mark;
            // For example, a requested carrier and a mark tone give the dial that makes that tone
            // fall on the carrier.
            long dial = hz > 0 ? RttyTune.DialForToneHz(hz, tone, lower) : rig.FreqHz;
            if (dial < 1000) return ModuleReply.Ok;
            await rig.HaltIfRadiatingAsync().ConfigureAwait(false);
            if (!_active) return ModuleReply.Ok;
            // Width 0 when already armed, otherwise the AFSK width, as in StepAsync.
            var af = await rig.TuneDataAsync(dial, armed ? 0 : RttyTune.AfskWidthHz).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(af)) return ModuleReply.Fail(af);
            rig.ShowDial(dial, null);
            St.Changed();
            // The reply reports the resulting mark RF, not the dial.
            return ModuleReply.Done("RTTY " + Khz(RttyTune.ToneRfHz(dial, tone, lower)));
        }
        if (hz <= 0) hz = rig.FreqHz;
        if (hz < 1000) return ModuleReply.Ok;
        // Any RTTY mode text is reduced to RTTY or RTTYR; other text keeps the rig's current
        // sense.
        mode = RttyTune.IsReverse(mode) ? "RTTYR"
             : RttyTune.IsRtty(mode) ? "RTTY" : Sense();
        await rig.HaltIfRadiatingAsync().ConfigureAwait(false);
        if (!_active) return ModuleReply.Ok;
        string err = await rig.TuneWorkAsync(hz, mode, width).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(err)) return ModuleReply.Fail(err);
        // Out-of-band dials are not shown here; the rig poll reports them.
        if (rig.IsAmateurHz(hz)) rig.ShowDial(hz, mode); // off the band the poll will report it
        return ModuleReply.Done(mode + " " + Khz(hz));
    }

    /// <summary>
    /// Moves the dial by a step clamped to ±10 kHz; for example 25,000 becomes +10,000.
    /// </summary>
    private async Task<ModuleReply> StepAsync(long by)
    {
        var rig = St.Radio.Cat;
        long dial = rig.FreqHz;
        if (!_active || by == 0 || dial < 1000) return ModuleReply.Ok;
        dial += Math.Clamp(by, -10000, 10000);
        // In FSK the dial is the carrier, so the new dial goes through TuneAsync.
        if (!_afsk) return await TuneAsync(dial, "", 0).ConfigureAwait(false);
        _copy?.ResetAfc();
        await rig.HaltIfRadiatingAsync().ConfigureAwait(false);
        if (!_active) return ModuleReply.Ok;
        var af = await rig.TuneDataAsync(dial, Armed() ? 0 : RttyTune.AfskWidthHz).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(af)) return ModuleReply.Fail(af);
        rig.ShowDial(dial, null); St.Changed();
        // The reply shows the mark RF after the move.
        return ModuleReply.Done("RTTY " + Khz(MarkRf()));
    }

    /// <summary>AUTO REV: the copy found the tones crossed, so the sense flips. No-op
    /// while a frame is on the air.</summary>
    private void FlipSense()
    {
        // Called from Classic on the audio thread, so the retune runs in a task.
        if (!_active || Sending) return;
        // The new sense is the opposite of the current one: the desk flag in AFSK, the rig mode in
        // FSK.
        bool reverse = !(_afsk ? _rev : RttyTune.IsReverse(St.Radio.Cat.Mode));
        _ = Task.Run(async () =>
        {
            try
            {
                var r = await SenseAsync(reverse).ConfigureAwait(false);
                if (r.Failed) return;
                _note = St.T(reverse ? "rtty.autoRev" : "rtty.autoNor",
                    reverse ? "AUTO REV: this station sends the other way round"
                            : "AUTO REV: back to NOR for this station");
                St.Changed();
            }
            catch (Exception ex) { St.Log.Warn("auto rev: " + ex.Message); }
        });
    }

    /// <summary>
    /// FSK switches the rig between RTTY and RTTYR at the current dial; AFSK only swaps the tones
    /// locally.
    /// </summary>
    private async Task<ModuleReply> SenseAsync(bool reverse)
    {
        if (!_afsk)
            return await TuneAsync(0,
                reverse ? "RTTYR" : "RTTY", 0).ConfigureAwait(false);
        // The flag is persisted and the copy restarted so the new tones take effect.
        _rev = reverse;
        St.Store.Set("rev", reverse ? "1" : "0");
        _copy?.ResetAfc();
        if (_active) StartCopy();
        St.Changed();
        return ModuleReply.Done(reverse ? "RTTY REV" : "RTTY NOR");
    }

    protected override async Task<ModuleReply> OnTuneAsync(JsonElement msg, CancellationToken ct)
    {
        // hz must lie between 10 kHz and 250 GHz.
        if (!Long(msg, "hz", out var hz) || hz < 10_000 || hz > 250_000_000_000L)
            return ModuleReply.Fail("tune: hz?");
        // A width is passed only between 1 and 99,999 Hz; otherwise 0.
        int width = Long(msg, "width", out var w) && w > 0 && w < 100_000 ? (int)w : 0;
        return await TuneAsync(hz, Text(msg, "mode"), width).ConfigureAwait(false);
    }

    // ================================================================= mode/band

    protected override async Task<ModuleReply> OnModeAsync(JsonElement msg, CancellationToken ct)
    {
        // Modes other than RTTY go to the base handler.
        string mode = Text(msg, "mode");
        if (!RttyTune.IsRtty(mode)) return await base.OnModeAsync(msg, ct).ConfigureAwait(false);
        if (!_afsk) return await TuneAsync(0, mode, _width).ConfigureAwait(false);
        // AFSK sets the sense, then arms the rig's data mode when active.
        await SenseAsync(RttyTune.IsReverse(mode)).ConfigureAwait(false);
        return _active ? await ArmAsync().ConfigureAwait(false) : ModuleReply.Ok;
    }

    /// <summary>
    /// The band name is lower-cased with spaces removed, so "20 M" becomes "20m".
    /// </summary>
    protected override async Task<ModuleReply> OnBandAsync(JsonElement msg, CancellationToken ct)
    {
        string band = Text(msg, "band").ToLowerInvariant().Replace(" ", "");
        if (band.Length == 0) return ModuleReply.Fail("band?");
        // In AFSK this dial value is treated by TuneAsync as the carrier for the mark tone.
        long hz = St.Radio.Bands.DialHz(band, "RTTY");
        if (hz <= 0) return ModuleReply.Fail(St.T("rtty.noBand", "RTTY: no segment on {0}").Replace("{0}", band));
        return await TuneAsync(hz, "", _width).ConfigureAwait(false);
    }

    /// <summary>
    /// Dispatches panel operations; unknown ones fall through to transmit, QSO and then base
    /// handling.
    /// </summary>
    protected override async Task<ModuleReply> OnOpAsync(string op, JsonElement msg, CancellationToken ct)
    {
        switch (op)
        {
            case "shift":
                // A missing hz keeps the current shift; the value is rounded and normalised.
                double v = Dbl(msg, "hz") ?? _shift;
                _shift = RttyTune.NormShift((int)Math.Round(v));
                St.Store.Set("shift", _shift.ToString(CultureInfo.InvariantCulture));
                if (_active) StartCopy();
                St.Changed();
                return ModuleReply.Ok;
            case "baud":
                _baud = RttyTune.NormBaud(Dbl(msg, "bd") ?? _baud);
                St.Store.Set("baud", _baud.ToString(CultureInfo.InvariantCulture));
                if (_active) StartCopy();
                St.Changed();
                return ModuleReply.Ok;
            case "keying":
                string kind = Text(msg, "id").ToLowerInvariant();
                if (kind != "afsk" && kind != "fsk") return ModuleReply.Fail("keying: afsk or fsk");
                // Keying cannot change while a message is on the air.
                if (Sending)
                    return ModuleReply.Fail(St.T("rtty.txBusy", "RTTY: transmitting"));
                _afsk = kind == "afsk";
                St.Store.Set("keying", kind);
                // Inactive: only stored, and activation reads it back.
                if (!_active) return ModuleReply.Ok; // asleep: activation reads the store
                StartCopy();
                St.Changed();
                return await ArmAsync().ConfigureAwait(false);
            case "clear":
                // Empties the worker's queue, the copy's text, the RED text and the board.
                _worker?.Clear();
                _copy?.Clear();
                _redLive?.Clear();
                BoardClear();
                St.Changed();
                return ModuleReply.Ok;
            case "step":
                return await StepAsync((long)Math.Round(Dbl(msg, "hz") ?? 0)).ConfigureAwait(false);
            case "sense":
                // Only a JSON true selects reverse; a missing or other value selects normal.
                bool rev = msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("reverse", out var rv)
                           && rv.ValueKind == JsonValueKind.True;
                return await SenseAsync(rev).ConfigureAwait(false);
            case "width":
                _width = RttyTune.NormWidth((int)Math.Round(Dbl(msg, "hz") ?? _width));
                St.Store.Set("width", _width.ToString(CultureInfo.InvariantCulture));
                St.Changed();
                // AFSK tunes with its own width, so the new width is only stored there.
                return _afsk ? ModuleReply.Ok : await TuneAsync(0, "", _width).ConfigureAwait(false);
            case "afc":
            case "sql":
                bool on = msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("on", out var ov)
                          && ov.ValueKind == JsonValueKind.True;
                if (op == "afc") _afc = on; else _sql = on;
                // Both flags are persisted whichever one changed.
                St.Store.Set("afc", _afc ? "1" : "0");
                St.Store.Set("sql", _sql ? "1" : "0");
                if (_copy != null) { _copy.Afc = _afc; _copy.Squelch = _sql; }
                St.Changed();
                return ModuleReply.Ok;
            case "autorev":
                _autoRev = msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("on", out var av)
                           && av.ValueKind == JsonValueKind.True;
                St.Store.Set("autorev", _autoRev ? "1" : "0");
                if (_copy != null) _copy.AutoReverse = _autoRev;
                St.Changed();
                return ModuleReply.Ok;
            case "rec":
                return SetRec(msg);
            case "red":
                return SetRed(msg);
            case "assist":
                bool a = msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("on", out var asv) && asv.ValueKind == JsonValueKind.True;
                SetAssist(a);
                return ModuleReply.Ok;
            case "arm":
                return _active ? await ArmAsync().ConfigureAwait(false) : ModuleReply.Ok;
            case "qsy-band":
                // A missing or out-of-range carrier leaves the operation to the base handler.
                if (!Long(msg, "carrier", out var hz) || hz < 10_000 || hz > 250_000_000_000L)
                    return await base.OnOpAsync(op, msg, ct).ConfigureAwait(false);
                return await TuneAsync(hz, Text(msg, "mode"), _width).ConfigureAwait(false);
            default:
                // A null reply means the transmit handler did not know the operation.
                var txr = await TxOpAsync(op, msg, ct).ConfigureAwait(false);
                return txr ?? await QsoOpAsync(op, msg, ct).ConfigureAwait(false) ?? await base.OnOpAsync(op, msg, ct).ConfigureAwait(false);
        }
    }

    // ================================================================ snapshot

    private object Block()
    {
        // Builds the panel's whole state object; called from Snapshot.
        var rig = St.Radio.Cat;
        string mode = (rig.Mode ?? "").Trim().ToUpperInvariant();
        long dial = rig.FreqHz;
        // Any dial change since the last snapshot resets the AFC.
        if (dial != _dialHz) { _dialHz = dial; _copy?.ResetAfc(); }   // a retune drops the AFC's hold
        // Without a copy all levels are zero.
        var (markLevel, spaceLevel, _) = _copy?.Levels ?? default;
        double top = Math.Max(markLevel, spaceLevel);

        // Levels are relative to the louder tone; mark 0.8 and space 0.2 give 100 and 25.
        int Bar(double level) => top > 0 ? (int)Math.Round(Math.Clamp(level / top, 0, 1) * 100) : 0;
        var (markHz, spaceHz) = Tones();
        bool armed = Armed();
        // In FSK rev comes from the rig mode; mini is only given for armed AFSK on upper sideband,
        // centred between the tones and 130 Hz wider than the shift.
        return new
        {
            text = _copy?.Text ?? "",
            textHex = "",
            board = BoardBlock(),
            copying = _copy?.Copying == true,
            baud = _baud == RttyTune.DefaultBaud ? "RTTY" : "RTTY " + _baud.ToString("0", CultureInfo.InvariantCulture) + " Bd",
            tone = _copy is { } c0 ? c0.AfCenter : 0f,
            markTone = _copy is { } c1 ? c1.MarkHz : markHz,
            shift = _shift,
            worker = true,
            drops = _worker?.Drops ?? 0,
            bd = _baud,
            q = Math.Round(_copy?.Quality ?? 0, 2),
            locked = _copy?.Locked == true,
            levels = new { mark = Bar(markLevel), space = Bar(spaceLevel) },
            afc = _afc,
            afcHz = (int)Math.Round(_copy?.AfcHz ?? 0),
            sql = _sql,
            carrier = _copy?.Carrier == true,
            mode = mode,
            keying = _afsk ? "afsk" : "fsk",
            armed,
            rev = _afsk ? _rev : RttyTune.IsReverse(mode),
            autoRev = _autoRev,
            width = _width,
            dial = rig.FreqHz,
            rf = MarkRf(),
            connected = rig.Connected,
            bands = _bands,
            mini = _afsk && armed && !Lower() ? new { center = (markHz + spaceHz) / 2, width = _shift + 130 } : null,
            tx = TxBlock(),
            macros = _macros.Select(m => new { l = m.Label, t = m.Text, warn = RttyMacros.Warnings(m.Text) }).ToArray(),
            macroSet = _set.Id,
            macroSets = RttyMacros.Sets.Select(s => new { id = s.Id, name = s.Name }).ToArray(),
            exch = new { call = _dxCall, rst = _rst, rcvd = _rcvd, name = _name, exch = _exch, nr = _nr },
            log = LogBlock(),
            tuner = TunerBlock(),
            assist = AssistBlock(),
            rec = RecBlock(),
            red = RedBlock(),
            me = St.Info.MyCall,
            note = _note,
            drive = St.Radio.TxDrive.Level,
            auto = St.Radio.TxDrive.Auto,
            page = PageStore,
        };
    }

    /// <summary>The copy window for the tuner strip: its edges, the tones, where the AFC
    /// puts them and the audio levels across it. Nothing when there is no copy.</summary>
    private object TunerBlock()
    {
        // Read once, so a concurrent change does not mix two copies.
        var c = _copy;
        if (c == null) return null; // no copy, no claim
        var (mark, space) = Tones();
        // The window reaches shift/2 + 250 Hz each side of the tones' midpoint; with mark 2125 and
        // space 2295, the centre is 2210 and the edges 1875 and 2545.
        double center = (mark + space) / 2.0, wide = _shift / 2.0 + 250, afc = c.AfcHz;
        var feed = St.Radio.Af;
        return new
        {
            von = (int)Math.Round(center - wide), bis = (int)Math.Round(center + wide),
            mark, space,
            markAfc = (int)Math.Round(mark + afc), spaceAfc = (int)Math.Round(space + afc),
            af = feed.Available,
            levels = AfLevels(feed.Latest, center - wide, center + wide, TunerPoints),
        };
    }

    /// <summary>The audio line's levels between two frequencies in a number of points,
    /// 0..100, with the median set at 8.</summary>
    internal static int[] AfLevels(AfLine line, double loHz, double hiHz, int points)
    {
        // Zero levels come back for a missing line, a reversed range or fewer than two bins.
        var levels = new int[Math.Max(0, points)];
        if (line is null || points <= 0 || hiHz <= loHz || line.Level.Length < 2 || line.HighHz <= 0) return levels;
        int bins = line.Level.Length;
        // Bins are assumed to cover 0 Hz up to HighHz evenly.
        double binHz = (double)line.HighHz / bins;
        var peak = new int[points];
        for (int i = 0; i < points; i++)
        {
            // Each point covers its share of the range and takes the loudest bin in it; from and
            // to stay inside the bins and to never falls before from.
            int from = Math.Clamp((int)Math.Floor((loHz + (hiHz - loHz) * i / points) / binHz), 0, bins - 1);
            int to = Math.Clamp((int)Math.Ceiling((loHz + (hiHz - loHz) * (i + 1) / points) / binHz) - 1, from, bins - 1);
            int max = 0;
            for (int j = from; j <= to; j++) max = Math.Max(max, (int)line.Level[j]);
            peak[i] = max;
        }
        var sorted = (int[])peak.Clone();
        Array.Sort(sorted);
        // The median peak is the noise floor.
        int floor = sorted[points / 2];
        for (int i = 0; i < points; i++)
            levels[i] = (int)Math.Round(Math.Clamp(8 + (peak[i] - floor) * 92.0 / Math.Max(1, 255 - floor), 0, 100));
        return levels;
    }

    // ================================================================ send/log

    private async Task<ModuleReply?> QsoOpAsync(string op, JsonElement msg, CancellationToken ct)
    {
        switch (op)
        {
            // Null for other operations lets the caller try the base handler.
            case "log": return await LogQsoAsync(ct).ConfigureAwait(false);
            case "net": return await NetAsync(Dbl(msg, "af")).ConfigureAwait(false);
            default: return null;
        }
    }

    /// <summary>
    /// Sets the DX call, splits the board if the partner changed and starts the QSO clock; the same
    /// call again does nothing.
    /// </summary>
    private void NewDx(string call)
    {
        if (call == _dxCall) return;
        _dxCall = call;
        BoardDx(call);
        _qsoStart = call.Length > 0 ? St.Radio.Clock.UtcNow : default;
        if (call.Length > 0)
        {
            // Map focus errors are ignored.
            try { St.Map.Focus(call, null); } catch { }
        }
    }

    /// <summary>
    /// Writes the current exchange to the log, then clears it for the next station.
    /// </summary>
    private async Task<ModuleReply> LogQsoAsync(CancellationToken ct)
    {
        var st = St;
        string call = _dxCall;
        // Refused, with a note, when the DX field does not look like a call.
        if (!RttyMacros.LooksLikeCall(call))
            return Refuse(st.T("rtty.logNeedsCall", "RTTY: the log needs the station's call"));
        var end = st.Radio.Clock.UtcNow;
        // A missing or future start time becomes the end time.
        var start = _qsoStart == default || _qsoStart > end ? end : _qsoStart;
        string[] parts = _rcvd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // a leading 2- or 3-digit group is the report received
        bool rstFirst = parts.Length != 0 && parts[0].All(char.IsDigit) && parts[0].Length is 2 or 3;
        string rstRcvd = rstFirst ? parts[0] : "599";
        string rx = string.Join(' ', rstFirst ? parts.Skip(1) : parts);
        // The comment records baud and shift; the default baud is written as 45.45.
        string comment = "HCC RTTY " + (_baud == RttyTune.DefaultBaud ? "45.45" : _baud.ToString("0", CultureInfo.InvariantCulture))
                         + " Bd " + _shift.ToString(CultureInfo.InvariantCulture) + " Hz";
        bool serial = UsesSerial();
        // The sent exchange is the zero-padded serial, when any macro uses {NR}, followed by the
        // exchange field.
        string tx = string.Join(' ', new[] { serial ? _nr.ToString("000", CultureInfo.InvariantCulture) : "", _exch }
            .Where(s => s.Length > 0));
        if (tx.Length > 0) comment += " · TX " + tx;
        if (rx.Length > 0) comment += " · RX " + rx;
        var qso = new QsoDraft
        {
            Call = call, FreqHz = MarkRf(), Mode = "RTTY",
            RstSent = _rst.Length > 0 ? _rst : "599", RstRcvd = rstRcvd,
            StartUtc = start, EndUtc = end, Name = _name, Comment = comment,
        };
        LogResult result;
        // A throwing log write counts as a failure with its message.
        try { result = await st.Book.WriteAsync(qso, ct).ConfigureAwait(false); }
        catch (Exception ex) { result = new LogResult(LogStatus.Failed, ex.Message); }
        if (!result.Ok)
            return Refuse(result.Status == LogStatus.Off
                ? st.T("rtty.logOff", "RTTY: the log is off")
                : "RTTY: " + (result.Text.Length > 0 ? result.Text : result.Status.ToString()));
        _lastLogged = call;
        BoardLogged(call);
        string how = result.Status switch
        {
            LogStatus.Queued => " " + st.T("rtty.logQueued", "logged (waiting for Sentinel)"),
            LogStatus.Duplicate => " " + st.T("rtty.logDup", "was already in the log"),
            _ => " " + st.T("rtty.logged", "logged"),
        };
        _note = "RTTY: " + call + how;
        // The serial advances once per logged QSO, not for duplicates, and stops at 9999.
        if (serial && result.Status != LogStatus.Duplicate)
        {
            _nr = Math.Min(9999, _nr + 1);
            st.Store.Set("nr", _nr.ToString(CultureInfo.InvariantCulture));
        }
        _needCall = "";
        // Clearing the call also clears the QSO start time.
        NewDx("");
        _rcvd = "";
        _name = "";
        st.Changed();
        return ModuleReply.Done(call + " → LOG");
    }

    /// <summary>
    /// Serial numbers are in use only when a macro contains {NR}, in any case.
    /// </summary>
    private bool UsesSerial() => _macros.Any(m => m.Text.Contains("{NR}", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Log status for the panel; the needed/worked lookup for a call-like DX call is refreshed at
    /// most every 30 s or when the call changes.
    /// </summary>
    private object LogBlock()
    {
        var book = St.Book;
        string call = _dxCall;
        object need = null;
        if (RttyMacros.LooksLikeCall(call))
        {
            long now = Environment.TickCount64;
            if (call != _needCall || now - _needAt >= 30_000)
            {
                _needCall = call;
                _needAt = now;
                try
                {
                    string band = St.Radio.Bands.NameOf(MarkRf());
                    var n = book.Needed(call, band.Length > 0 ? band : null, "RTTY", null);
                    bool worked = band.Length > 0 && book.Worked(call, band, "RTTY");
                    _need = new
                    {
                        worked, ready = n.Ready, entity = n.Entity, newEntity = n.NewEntity,
                        newBand = n.NewBand, newSlot = n.NewSlot, newCall = n.NewCall,
                    };
                }
                catch { _need = null; }
            }
            need = _need;
        }
        return new { ready = book.Ready, last = _lastLogged, need };
    }

    /// <summary>NET: moves the dial so the carrier sits on the tones, by the operator's
    /// click when there is one, else by the copy's AFC.</summary>
    private async Task<ModuleReply> NetAsync(double? afHz = null)
    {
        var st = St;
        if (!_active) return ModuleReply.Ok;
        // Only AFSK can move the carrier onto the tones by moving the dial.
        if (!_afsk) return ModuleReply.Fail(st.T("rtty.netNeedAfsk", "RTTY: NET works in AFSK"));
        if (!Armed()) return ModuleReply.Fail(st.T("rtty.txNeedMode", "RTTY TX needs the data sideband: the desk is setting it, send again"));
        if (Sending) return ModuleReply.Fail(st.T("rtty.txBusy", "RTTY: transmitting"));
        var (mark, space) = Tones();
        // The nearest tone to the click is the carrier that was meant; without one, the copy's own peak.
        double delta;
        if (afHz is double af)
        {
            // Clicks must fall between 200 and 3,800 Hz.
            if (af < 200 || af > 3800) return ModuleReply.Fail("net: af?");
            // The nearer tone decides; with mark 2125 and space 2295, a click at 2280 is 15 Hz
            // from the space and gives −15.
            delta = Math.Abs(af - mark) <= Math.Abs(af - space) ? af - mark : af - space;
        }
        else delta = _copy?.AfcHz ?? 0;
        // Under 0.5 Hz rounds to 0 and nothing moves.
        long net = (long)Math.Round(delta);
        if (net == 0) return ModuleReply.Ok;
        // In lower sideband the audio offset moves the dial the other way.
        long dial = st.Radio.Cat.FreqHz + (Lower() ? -net : net);
        if (dial < 1000) return ModuleReply.Ok;
        _copy?.ResetAfc(); // the window is about to move under the samples
        await st.Radio.Cat.HaltIfRadiatingAsync().ConfigureAwait(false);
        var err = await st.Radio.Cat.TuneDataAsync(dial, 0).ConfigureAwait(false);
        if (!string.IsNullOrEmpty(err)) return ModuleReply.Fail(err);
        st.Radio.Cat.ShowDial(dial, null);
        st.Changed();
        return ModuleReply.Done("NET " + (net > 0 ? "+" : "−")
            + Math.Abs(net).ToString(CultureInfo.InvariantCulture) + " Hz");
    }

    // ================================================================ recording

    internal string RecFolder => Path.Combine(St.Info.DataRoot, "rtty", "rec");

    /// <summary>
    /// Reads the field once, since StopRec can clear it from another thread.
    /// </summary>
    private void NoteRec(ReadOnlySpan<short> pcm)
    {
        var rec = _rec;
        if (rec == null) return;
        rec.Push(pcm);
        TakeText(rec);
        // A full recording is saved and stopped.
        if (rec.Full) StopRec(save: true);
    }

    private ModuleReply SetRec(JsonElement msg)
    {
        // Without an on property the request toggles.
        bool on = _rec == null;
        if (msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("on", out var v))
            on = v.ValueKind == JsonValueKind.True;
        if (!on) { StopRec(save: true); return ModuleReply.Ok; }
        // Starting is ignored while already recording or inactive.
        if (_rec != null || !_active) return ModuleReply.Ok;
        int seconds = (int)Math.Round(Dbl(msg, "seconds") ?? RttyRecorder.DefaultSeconds);
        var (mark, space) = Tones();
        _recFile = "";
        _rec = new RttyRecorder(48000, seconds)
        {
            StartedUtc = St.Radio.Clock.UtcNow.UtcDateTime,
            DialHz = St.Radio.Cat.FreqHz,
            MarkRfHz = MarkRf(),
            Mode = St.Radio.Cat.Mode ?? "",
            Keying = _afsk ? "afsk" : "fsk",
            MarkHz = mark,
            SpaceHz = space,
            ShiftHz = _shift,
            Baud = _baud,
            Reverse = _rev,
            Engine = "classic",
        };
        // Copy text from before the start is not put into the recording.
        _recSeen = CopyText();
        St.Changed();
        return ModuleReply.Ok;
    }

    private string CopyText() => _copy?.Text ?? "";

    /// <summary>
    /// Hands the recorder only the copy text it has not seen yet.
    /// </summary>
    private void TakeText(RttyRecorder rec)
    {
        string text = CopyText();
        string seen = _recSeen;
        if (text == seen) return;
        string fresh;
        // Usually the copy has only grown, so the fresh part is what follows the seen text.
        if (text.StartsWith(seen, StringComparison.Ordinal)) fresh = text[seen.Length..];
        else
        {
            // the copy trimmed its front: find where the last seen text ends
            string tail = seen.Length <= 40 ? seen : seen[^40..];
            int at = tail.Length > 0 ? text.LastIndexOf(tail, StringComparison.Ordinal) : -1;
            fresh = at < 0 ? text : text[(at + tail.Length)..];
        }
        _recSeen = text;
        rec.AddText(fresh);
    }

    /// <summary>
    /// Interlocked.Exchange ensures only one caller takes and saves a given recording.
    /// </summary>
    private void StopRec(bool save)
    {
        var rec = Interlocked.Exchange(ref _rec, null);
        if (rec == null) return;
        if (save)
        {
            try
            {
                TakeText(rec);
                double afc = _copy?.AfcHz ?? 0;
                // The saved file carries the current AFC offset and copy quality.
                string path = rec.Save(RecFolder, afc, _copy?.Quality ?? 0);
                _recFile = path.Length > 0 ? Path.GetFileName(path) : "";
                // The RED pass reads the file at the AFC-corrected tones.
                ReadRecWithRed(path, rec.MarkHz + afc, rec.SpaceHz + afc, rec.Baud, rec.ShiftHz);
                if (path.Length > 0) St.Log.Info("recorded " + path);
            }
            catch (Exception ex)
            {
                _recFile = "";
                // A failed save is reported on the status line and leaves no file name.
                St.Status("RTTY REC: " + ex.Message);
            }
        }
        if (Started) St.Changed();
    }

    private object RecBlock() => new
    {
        on = _rec != null,
        seconds = (int)(_rec?.Seconds ?? 0),
        file = _recFile,
        folder = Started ? RecFolder : "",
    };

    // ================================================================ RED network

    internal static string RedFolder()
    {
        // The model folder sits next to the assembly as "red", else under modules/rtty/red; when
        // neither has model.onnx the first path is returned and loading reports the error.
        string home = Path.GetDirectoryName(typeof(RttyModule).Assembly.Location) ?? "";
        string near = Path.Combine(home, "red");
        if (File.Exists(Path.Combine(near, "model.onnx"))) return near;
        string deep = Path.Combine(home, "modules", "rtty", "red");
        return File.Exists(Path.Combine(deep, "model.onnx")) ? deep : near;
    }

    private (double, double) RedTones()
    {
        // The live reader calls this delegate, so it always gets the current tones plus AFC.
        var (mark, space) = Tones();
        double afc = _copy?.AfcHz ?? 0;
        return (mark + afc, space + afc);
    }

    /// <summary>
    /// Whether the RED model reads this baud and shift.
    /// </summary>
    private bool RedReads() => RttyRed.Reads(_baud, _shift);

    /// <summary>
    /// Re-reads the stored flag on every StartCopy and starts loading or reading when it is on.
    /// </summary>
    private void StartRed()
    {
        _redOn = St.Store.Get("red", "0") == "1";
        if (!_redOn) return;
        EnsureRed();
        lock (_redGate)
        {
            if (_red != null && _active) StartRedLive();
        }
    }

    /// <summary>
    /// Loads the model once in a background task; a second call while loading or loaded returns at
    /// once.
    /// </summary>
    private void EnsureRed()
    {
        lock (_redGate)
        {
            if (_red != null || _redLoading != null) return;
            _redLoading = Task.Run(() =>
            {
                var red = RttyRed.TryLoad(RedFolder(), out var err, 1);
                // The result is applied under the lock; the live reader starts only if RED is
                // still on and the desk active.
                lock (_redGate)
                {
                    _redLoading = null;
                    if (red == null)
                    {
                        _redErr = err;
                        if (Started) St.Log.Info("rtty red: " + err);
                    }
                    else
                    {
                        _red = red;
                        _redErr = "";
                        if (Started) St.Log.Info("rtty red: " + red.Source + " loaded from " + RedFolder());
                        if (_redOn && _active) StartRedLive();
                    }
                }
                try { if (Started) St.Changed(); } catch { }
            });
        }
    }

    /// <summary>
    /// Callers hold _redGate; does nothing without a model or when a reader exists.
    /// </summary>
    private void StartRedLive()
    {
        if (_red == null || _redLive != null) return;
        var live = new RttyRedLive(_red, 48000, RedTones);
        live.Printed += _ =>
        {
            long now = Environment.TickCount64;
            // Panel updates from RED output are limited to one per 250 ms.
            if (now - Interlocked.Read(ref _redPushAt) < 250) return;
            Interlocked.Exchange(ref _redPushAt, now);
            try { if (Started) St.Changed(); } catch { }
        };
        live.Failed += msg => _redErr = msg;
        _redLive = live;
    }

    /// <summary>
    /// Swaps the reader out before disposing it, so NoteRed either sees the old one or null.
    /// </summary>
    private void StopRedLive() => Interlocked.Exchange(ref _redLive, null)?.Dispose();

    private void NoteRed(ReadOnlySpan<short> pcm, bool deaf)
    {
        var live = _redLive;
        if (live == null) return;
        // While deaf, or at a baud and shift the model does not read, the reader is told to skip
        // instead of getting samples.
        if (deaf || !RedReads()) { live.Skip(); return; }
        live.Push(pcm);
    }

    private ModuleReply SetRed(JsonElement msg)
    {
        // Without an on property the request toggles.
        bool on = msg.ValueKind == JsonValueKind.Object && msg.TryGetProperty("on", out var v)
            ? v.ValueKind == JsonValueKind.True
            : !_redOn;
        _redOn = on;
        St.Store.Set("red", on ? "1" : "0");
        if (on)
        {
            EnsureRed();
            lock (_redGate)
            {
                if (_red != null && _active) StartRedLive();
            }
        }
        else StopRedLive();
        St.Changed();
        return ModuleReply.Ok;
    }

    private object RedBlock() => new
    {
        on = _redOn,
        loaded = _red != null,
        loading = _redLoading != null,
        reads = RedReads(),
        text = _redLive?.Text ?? "",
        error = _redErr,
        source = _red?.Source ?? "",
        cost = Math.Round(_redLive?.Cost.perPassMs ?? 0, 1),
    };

    private void ReadRecWithRed(string wav, double mark, double space, double baud, double shift)
    {
        // Read once so the background task keeps the model it started with.
        var net = _red;
        // No model, no file or unreadable settings: no pass.
        if (net == null || wav.Length == 0 || !RttyRed.Reads(baud, shift)) return;
        _ = Task.Run(() =>
        {
            try
            {
                string text = ReadWavWithRed(net, wav, mark, space, out long ms);
                var sb = new StringBuilder();
                sb.AppendLine("# RED (" + net.Source + "), mark " + Math.Round(mark).ToString() + " Hz, space "
                    + Math.Round(space).ToString() + " Hz, " + ms.ToString() + " ms; ventanas de 8 s cada 4 s, como evaluate.py");
                sb.AppendLine(text);
                // The text goes beside the recording with .red.txt in place of its extension,
                // UTF-8 without a byte-order mark.
                File.WriteAllText(Path.ChangeExtension(wav, null) + ".red.txt", sb.ToString(), new UTF8Encoding(false));
                if (Started) St.Log.Info("rtty red: " + Path.GetFileName(wav) + " read");
            }
            catch (Exception ex)
            {
                if (Started) St.Log.Info("rtty red: " + ex.Message);
            }
        });
    }

    /// <summary>
    /// Converts the recording to the model's rate and tones, reads it whole and reports the
    /// processing time, file reading excluded.
    /// </summary>
    internal static string ReadWavWithRed(RttyRed net, string wav, double mark, double space, out long ms)
    {
        short[] pcm = ReadPcm16(wav, out int rate);
        long t0 = Environment.TickCount64;
        // Capacity guesses the sample count after rate conversion, with a little room.
        var audio = new List<float>(pcm.Length / Math.Max(1, rate / net.Rate) + 16);
        new RttyRed.DeskTones(rate, net.Rate, net.MarkHz, net.SpaceHz).Push(pcm, mark, space, audio);
        string text = net.ReadFile(audio, 8, 4);
        ms = Environment.TickCount64 - t0;
        return text;
    }

    /// <summary>
    /// Walks the RIFF chunks from byte 12; fmt gives channels, rate and bit depth, and the first
    /// data chunk is returned.
    /// </summary>
    internal static short[] ReadPcm16(string path, out int rate)
    {
        rate = 0;
        byte[] data = File.ReadAllBytes(path);
        int pos = 12;
        int channels = 1;
        int bits = 16;
        while (pos + 8 <= data.Length)
        {
            string id = Encoding.ASCII.GetString(data, pos, 4);
            int size = BitConverter.ToInt32(data, pos + 4);
            int body = pos + 8;
            if (id == "fmt ")
            {
                channels = BitConverter.ToInt16(data, body + 2);
                rate = BitConverter.ToInt32(data, body + 4);
                bits = BitConverter.ToInt16(data, body + 14);
            }
            else if (id == "data")
            {
                // Anything but 16-bit samples is rejected.
                if (bits != 16) throw new InvalidDataException("wav: only 16-bit");
                // A data size running past the file is cut to what is there.
                size = Math.Min(size, data.Length - body);
                int frames = size / 2 / channels;
                var samples = new short[frames];
                // Only the first channel of each frame is kept; in stereo frame i starts at body +
                // 4i.
                for (int i = 0; i < frames; i++) samples[i] = BitConverter.ToInt16(data, body + i * 2 * channels);
                return samples;
            }
            // Chunks are padded to an even size.
            pos = body + size + (size & 1);
        }
        // A file without a data chunk gives no samples.
        return Array.Empty<short>();
    }

    // ================================================================ transmit

    internal bool Sending => Volatile.Read(ref _sending) != 0;

    /// <summary>The copy ignores what it hears while sending and for a moment after.</summary>
    private bool RxDeaf => Sending || Environment.TickCount64 - Interlocked.Read(ref _txEndedAt) < 300;

    /// <summary>
    /// Restores the macro set and its edited macros, the exchange and the serial, clamped to
    /// 1–9999.
    /// </summary>
    private void LoadTx()
    {
        var store = St.Store;
        _set = RttyMacros.Set(store.Get("macroSet", ""));
        _macros = RttyMacros.Load(store.Get("macros." + _set.Id, ""), _set.Keys);
        _exch = Field(store.Get("exch", ""));
        _nr = Math.Clamp(Int(store.Get("nr", "1"), 1), 1, 9999);
    }

    /// <summary>
    /// Cleans the text for the teleprinter, turns newlines into spaces and keeps 24 characters.
    /// </summary>
    private static string Field(string text)
    {
        string t = RttyTx.Clean(text).Replace('\n', ' ');
        return t.Length <= MaxField ? t : t.Substring(0, MaxField);
    }

    /// <summary>
    /// Transmit and exchange operations; null means the operation is not one of these.
    /// </summary>
    private async Task<ModuleReply?> TxOpAsync(string op, JsonElement msg, CancellationToken ct)
    {
        var st = St;
        switch (op)
        {
            case "abort":
                CancelSend();
                _note = "";
                st.Changed();
                return ModuleReply.Ok;
            case "macro":
            {
                // Macro numbers are 1-based.
                int n = (int)Math.Round(Dbl(msg, "n") ?? 0);
                if (n < 1 || n > _macros.Length) return ModuleReply.Fail("macro: 1-" + _macros.Length.ToString());
                // A macro that needs an empty field is refused with that field named.
                string text = RttyMacros.Expand(_macros[n - 1].Text, MacroValues(), out string missing);
                if (missing.Length > 0)
                    return Refuse(st.T("rtty.macroMissing", "RTTY: {0} is empty").Replace("{0}", missing));
                if (text.Length == 0) return ModuleReply.Ok;
                return await SendAsync(text).ConfigureAwait(false);
            }
            case "send":
                return await SendAsync(Text(msg, "text")).ConfigureAwait(false);
            case "macro-set":
            {
                int n = (int)Math.Round(Dbl(msg, "n") ?? 0);
                if (n < 1 || n > _macros.Length) return ModuleReply.Fail("macro: 1-" + _macros.Length.ToString());
                // Edits one macro and saves the set's macros under its id.
                _macros[n - 1] = RttyMacros.Clean(Text(msg, "label"), Text(msg, "text"), _macros[n - 1]);
                st.Store.Set("macros." + _set.Id, RttyMacros.Save(_macros));
                st.Changed();
                return ModuleReply.Ok;
            }
            case "macro-reset":
                // Returns the set's default macros and saves them.
                _macros = _set.Keys.ToArray();
                st.Store.Set("macros." + _set.Id, RttyMacros.Save(_macros));
                st.Changed();
                return ModuleReply.Ok;
            case "set":
            {
                string id = Text(msg, "id");
                // Set ids match in any case.
                if (!RttyMacros.Sets.Any(s => s.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
                    return ModuleReply.Fail("set: " + string.Join(", ", RttyMacros.Sets.Select(s => s.Id)));
                _set = RttyMacros.Set(id);
                _macros = RttyMacros.Load(st.Store.Get("macros." + _set.Id, ""), _set.Keys);
                st.Store.Set("macroSet", _set.Id);
                st.Changed();
                return ModuleReply.Ok;
            }
            case "dx":
                // Only properties present are updated; the call loses its spaces and only the
                // exchange and serial are persisted.
                if (msg.ValueKind == JsonValueKind.Object)
                {
                    if (msg.TryGetProperty("call", out _))
                        NewDx(Field(Text(msg, "call")).Replace(" ", "", StringComparison.Ordinal));
                    if (msg.TryGetProperty("rcvd", out _)) _rcvd = Field(Text(msg, "rcvd"));
                    if (msg.TryGetProperty("rst", out _)) _rst = Field(Text(msg, "rst"));
                    if (msg.TryGetProperty("name", out _)) _name = Field(Text(msg, "name"));
                    if (msg.TryGetProperty("exch", out _))
                    {
                        _exch = Field(Text(msg, "exch"));
                        st.Store.Set("exch", _exch);
                    }
                    if (Dbl(msg, "nr") is double nr)
                    {
                        _nr = (int)Math.Clamp(Math.Round(nr), 1, 9999);
                        st.Store.Set("nr", _nr.ToString(CultureInfo.InvariantCulture));
                    }
                }
                st.Changed();
                return ModuleReply.Ok;
            default:
                return null;
        }
    }

    /// <summary>
    /// {NR} is the serial padded to three digits, e.g. 7 gives "007".
    /// </summary>
    private Dictionary<string, string> MacroValues() => new(StringComparer.Ordinal)
    {
        ["MYCALL"] = St.Info.MyCall,
        ["CALL"] = _dxCall,
        ["RST"] = _rst,
        ["NAME"] = _name,
        ["GRID"] = St.Info.MyGrid,
        ["EXCH"] = _exch,
        ["NR"] = _nr.ToString("000", CultureInfo.InvariantCulture),
    };

    private RttyKeying Keying()
    {
        var (mark, space) = Tones();
        // Drive scales the amplitude; 40 % gives 12,000.
        int amplitude = (int)Math.Round(FullScale * Math.Clamp(St.Radio.TxDrive.Level, 0, 100) / 100.0);
        return new RttyKeying(mark, space, _baud, 1.5, amplitude, 150, 60, 4.0);
    }

    /// <summary>
    /// Shows the reason as the note and returns it as the failure.
    /// </summary>
    private ModuleReply Refuse(string why)
    {
        _note = why;
        St.Changed();
        return ModuleReply.Fail(why);
    }

    /// <summary>
    /// Returns the first reason a message cannot go out, or an empty string.
    /// </summary>
    private string SendProblem(string text, RttyKeying key, int audioMs)
    {
        var st = St;
        var rig = st.Radio.Cat;
        if (!_afsk) return st.T("rtty.txNeedAfsk", "RTTY transmits by AFSK: press AFSK");
        if (!rig.Connected) return st.T("rtty.txOffline", "RTTY: the radio is not connected");
        string bad = RttyTx.Unsendable(text);
        if (bad.Length > 0) return st.T("rtty.txBadChar", "RTTY: the teleprinter has no") + " " + bad;
        if (!Armed()) return st.T("rtty.txNeedMode", "RTTY TX needs the data sideband: the desk is setting it, send again");
        bool lower = Lower();
        long dial = rig.FreqHz;
        // Both tones must land inside an amateur band at the current dial and sideband.
        foreach (int tone in new[] { (int)key.MarkHz, (int)key.SpaceHz })
        {
            long rf = RttyTune.ToneRfHz(dial, tone, lower);
            if (!rig.IsAmateurHz(rf))
                return st.T("rtty.txOutOfBand", "RTTY: the transmit frequency is outside the band") + " (" + Khz(rf) + ")";
        }
        if (audioMs > MaxSendMs)
            return st.T("rtty.txTooLong", "RTTY: message too long") + " (" + (audioMs / 1000).ToString()
                   + " s, max " + (MaxSendMs / 1000).ToString() + " s)";
        return "";
    }

    /// <summary>
    /// Cleans and checks a message, then starts the send loop or queues it behind the one on air.
    /// </summary>
    private async Task<ModuleReply> SendAsync(string text)
    {
        text = RttyTx.Clean(text);
        if (text.Length == 0) return ModuleReply.Ok;
        var st = St;
        if (!_active) return Refuse(st.T("rtty.txOffDesk", "RTTY: the desk is not open"));
        var key = Keying();
        int ms = RttyTx.DurationMs(text, key);
        string problem = SendProblem(text, key, ms);
        if (problem.Length > 0)
        {
            // When the radio is connected but not in data mode, the desk arms it before refusing,
            // so a second send can go.
            if (_afsk && st.Radio.Cat.Connected && !Armed()) await ArmAsync().ConfigureAwait(false);
            return Refuse(problem);
        }
        string audioErr = st.Radio.Audio.EnsureOpen();
        if (audioErr.Length > 0 || !st.Radio.Audio.IsOpen)
            return Refuse(audioErr.Length > 0 ? audioErr : st.T("rtty.needAudio", "RTTY needs RADIO's audio open"));
        // Only the first message of a run may move the dial first.
        if (!Sending) await AssistBeforeSendAsync().ConfigureAwait(false);
        _note = "";
        CancellationTokenSource cts;
        lock (_txGate)
        {
            // Deciding between queueing and starting under _txGate keeps two loops from starting
            // at once.
            if (Sending)
            {
                if (_txQueue.Count >= MaxQueued) return Refuse(st.T("rtty.txQueueFull", "RTTY: too many messages waiting"));
                _txQueue.Enqueue(text);
                st.Changed();
                return ModuleReply.Ok;
            }
            // The flag is set before the lock is released so later sends queue.
            Interlocked.Exchange(ref _sending, 1);
            cts = new CancellationTokenSource();
            _sendCts = cts;
        }
        st.Changed();
        // The loop runs in the background; this reply returns at once.
        _ = Task.Run(() => SendLoopAsync(text, cts));
        return ModuleReply.Ok;
    }

    /// <summary>Keys the radio and plays one message after another from the queue, the
    /// audio written no more than the lead ahead of the air.</summary>
    private async Task SendLoopAsync(string text, CancellationTokenSource cts)
    {
        var st = St;
        bool first = true;
        long busyUntil = 0;
        string next = null;
        CancellationTokenSource again = null;
        try
        {
            // Sends one message per pass, then takes the next from the queue.
            while (text != null && _active && !cts.IsCancellationRequested)
            {
                var key = Keying();
                int ms = RttyTx.DurationMs(text, key);
                if (!first)
                {
                    // Queued messages are checked again at their turn; the carrier is already up,
                    // so no lead is rendered.
                    string problem = SendProblem(text, key, ms);
                    if (problem.Length > 0) { Refuse(problem); break; }
                    key = key with { LeadMs = 0 }; // the carrier is already up
                    ms = RttyTx.DurationMs(text, key);
                }
                short[] audio = RttyTx.Render(text, key);
                // PTT is keyed for the message's length plus the slack.
                string err = await st.Radio.Ptt.KeyAsync(Id, TimeSpan.FromMilliseconds(ms) + SendSlack).ConfigureAwait(false);
                if (!string.IsNullOrEmpty(err)) { Refuse(err); st.Status(err); break; }
                // A queued message starts when the previous one ends, even if its audio is written
                // earlier.
                long start = Math.Max(Environment.TickCount64, busyUntil);
                lock (_txGate)
                {
                    _txText = text;
                    _txProgress = RttyTx.Progress(text, key);
                    _txStartTick = start;
                }
                BoardTx(text);
                st.Changed();
                long pushAt = Environment.TickCount64;
                long written = 0;
                while (written < audio.Length && !cts.IsCancellationRequested)
                {
                    long now = Environment.TickCount64;
                    // Audio ahead of the air is the milliseconds written minus those elapsed; at
                    // 600 written and 50 elapsed the 550 ms lead is reached, so the loop waits.
                    if (written * 1000 / RttyTx.SampleRate - (now - start) >= TxLeadMs)
                        await Task.Delay(10, cts.Token).ConfigureAwait(false);
                    else
                    {
                        int n = (int)Math.Min(TxSlice, audio.Length - written);
                        st.Radio.Audio.WriteTx12k(audio.AsSpan((int)written, n));
                        written += n;
                    }
                    // Panel updates every 250 ms show progress.
                    if (Environment.TickCount64 - pushAt >= 250) { pushAt = Environment.TickCount64; st.Changed(); }
                }
                busyUntil = start + ms;
                bool more;
                lock (_txGate) more = _txQueue.Count > 0;
                // With more queued the loop wakes a lead before the end so audio follows without a
                // gap; otherwise it waits 80 ms past the end.
                long waitUntil = more ? busyUntil - TxLeadMs : busyUntil + 80;
                while (!cts.IsCancellationRequested && Environment.TickCount64 < waitUntil)
                {
                    await Task.Delay(20, cts.Token).ConfigureAwait(false);
                    if (Environment.TickCount64 - pushAt >= 250) { pushAt = Environment.TickCount64; st.Changed(); }
                }
                if (cts.IsCancellationRequested) break;
                first = false;
                lock (_txGate) text = _txQueue.Count > 0 ? _txQueue.Dequeue() : null;
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            _note = ex.Message;
            try { st.Log.Warn("send: " + ex.Message); } catch { }
        }
        finally
        {
            // Stops any queued audio, marks the end for RxDeaf and releases PTT, even on cancel or
            // error.
            try { st.Radio.Audio.CancelTx(); } catch { }
            Interlocked.Exchange(ref _txEndedAt, Environment.TickCount64);
            try { await st.Radio.Ptt.ReleaseAsync(Id).ConfigureAwait(false); } catch { }
            lock (_txGate)
            {
                _txText = "";
                _txProgress = new List<(int, double)>();
                // A message queued after the loop finished starts a new loop with a new token,
                // keeping Sending set; this only happens while this loop still owns the
                // transmitter.
                if (_active && !cts.IsCancellationRequested && _txQueue.Count > 0 && _sendCts == cts)
                {
                    next = _txQueue.Dequeue();
                    again = new CancellationTokenSource();
                    _sendCts = again;
                }
                else if (_sendCts == cts)
                {
                    // Otherwise this loop gives up the transmitter and drops anything left.
                    _txQueue.Clear();
                    _sendCts = null;
                    Interlocked.Exchange(ref _sending, 0);
                }
            }
            // Receiving starts again with a fresh AFC.
            _copy?.ResetAfc();
            if (next != null && again != null) _ = Task.Run(() => SendLoopAsync(next, again));
            try { st.Changed(); } catch { }
        }
    }

    /// <summary>
    /// Drops the queue and cancels the running loop, which releases PTT; audio stops at once.
    /// </summary>
    private void CancelSend()
    {
        CancellationTokenSource cts;
        lock (_txGate)
        {
            _txQueue.Clear();
            cts = _sendCts;
        }
        try { cts?.Cancel(); } catch { }
        if (Started)
        {
            try { St.Radio.Audio.CancelTx(); } catch { }
        }
    }

    /// <summary>
    /// A lost PTT stops the message and shows the reason.
    /// </summary>
    protected override Task OnPttDroppedAsync(string reason)
    {
        CancelSend();
        _note = "RTTY: " + reason;
        St.Changed();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Progress for the panel: done is the character count of the last entry whose time has passed.
    /// </summary>
    private object TxBlock()
    {
        lock (_txGate)
        {
            int done = 0;
            if (_txText.Length > 0)
            {
                double elapsed = (Environment.TickCount64 - _txStartTick) / 1000.0;
                foreach (var (chars, at) in _txProgress)
                {
                    // With entries (5, 0.6) and (10, 1.2) and 0.9 s elapsed, done is 5.
                    if (at > elapsed) break;
                    done = chars;
                }
            }
            return new { on = Sending, text = _txText, done, queued = _txQueue.Count, queue = _txQueue.ToArray() };
        }
    }
}
