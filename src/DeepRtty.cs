using System.Text;
using Hcc.Deep;

namespace Hcc.Module.Rtty;

/// <summary>
/// RTTY streaming decoder driven by an ONNX model.
///
/// Incoming audio is mixed by the active AF centre (from the Mark/Shift/Reverse settings) so the tone
/// pair sits where the model expects it, then resampled to the model rate. Changing those settings
/// restarts the stream, so Configure applies at once without re-creating the decoder.
///
/// The model emits ITA-2 codes per CTC step. Windows overlap, and a character near a window edge may
/// be read differently by neighbouring windows, so a merge aligns the overlapping parts and keeps the
/// more confident reading of each character.
///
/// ITA-2 decoding: LTRS/FIGS shifts, CR, LF and space, optional unshift-on-space, unknown codes dropped.
/// </summary>
public sealed class DeepRtty : IDisposable
{
    // Window hop and edge trim. Each new window starts a hop after the previous one; the edge trim
    // bounds the overlap region that the merge re-adjudicates.
    private const float HopS = 8f;     // fresh audio per model window
    private const float EdgeS = 0.5f;  // emitted-window edge trim for the alignment merge
    private const float CharBits = 7.5f;

    private readonly DeepOnnx _onnx;
    private readonly DeepMeta _meta;
    private readonly Merger _merge;
    // Model window and hop sized in whole CTC steps.
    private readonly int _window;      // model window (samples)
    private readonly int _hop;         // cut every _hop samples (multiple of OutHop)
    private readonly int _outHop;      // CTC output stride (samples)
    private readonly int _blank;

    private readonly object _gate = new();
    private readonly List<float> _pcm = new();
    private int _bufStart;       // buffer start in source stream samples
    private int _nextWindow;     // next model window start (global, multiple of _hop)
    private int _lastEnd;        // end of the last emitted window
    private readonly StringBuilder _text = new();
    private readonly Ita2 _ita2 = new();
    private readonly Deep.DeepSpec.MixState _mix = new();
    private float _mark = 2125f;
    private float _shift = 170f;
    private float _afCenter = 2210f;
    private bool _reverse;
    private bool _supported = true;
    private int _live;               // blocks left before the busy light clears

    public DeepRtty(DeepOnnx onnx)
    {
        _onnx = onnx; _meta = onnx.Meta;
        int sr = _meta.SampleRate;
        _outHop = _meta.OutputHop;
        _window = (int)Math.Round(_meta.WindowSeconds * sr);
        // Hop is rounded to a whole number of CTC output steps so every window start lands on the
        // model's output grid. Example: at 8000 Hz with an output stride of 80, 8 s gives 64000
        // samples, which is 800 steps. The Max keeps the hop at one step or more when the rounding
        // gives zero.
        _hop = Math.Max(_outHop, (int)Math.Round(HopS * sr / _outHop) * _outHop);
        _blank = _meta.BlankIndex;
        int edge = (int)Math.Round(EdgeS * sr);
        // Samples per character: 7.5 bits at the model baud rate. At 45.45 baud and 8000 Hz that
        // is about 1320 samples, so two readings of one character may lie up to about 594 samples
        // apart.
        float charSamples = CharBits / _meta.RttyBaud * sr;
        // The tolerance bounds how far apart two decodes of the same character (from overlapping
        // windows) may lie and still be treated as the same character.
        _merge = new Merger(edge, 0.45 * charSamples);
    }

    /// <summary>Returns null when the RTTY model is not installed.</summary>
    public static DeepRtty? TryCreate()
    {
        var dir = Path.GetDirectoryName(typeof(DeepRtty).Assembly.Location);
        var onnx = DeepOnnx.TryOpen("deeprtty", "model.onnx", dir);
        return onnx is null ? null : new DeepRtty(onnx);
    }

    /// <summary>Decoded RTTY text, append-only (trimmed to the most recent part).</summary>
    public string Text { get { lock (_gate) return _text.ToString(); } }

    /// <summary>Not-yet-settled trailing characters from the held window; a later window may still
    /// change them, so they are decoded without committing the shift state.</summary>
    public string Pending
    {
        get
        {
            lock (_gate)
            {
                if (!_supported) return "";
                return _ita2.Peek(_merge.PendingCodes());
            }
        }
    }

    /// <summary>Busy light: true while text was decoded recently.</summary>
    public bool Copying { get { lock (_gate) return _live > 0; } }

    /// <summary>AF centre derived from the active mark, shift and reverse settings.</summary>
    public float AfCenter { get { lock (_gate) return _afCenter; } }

    public float MarkHz { get { lock (_gate) return _mark; } }
    public float ShiftHz { get { lock (_gate) return _shift; } }
    public bool Supported { get { lock (_gate) return _supported; } }

    /// <summary>Sets mark, shift and reverse. Out-of-range values fall back to the defaults; any
    /// change restarts the stream so no buffered audio or decoder state survives it.</summary>
    public void Configure(float markHz, float shiftHz, bool reverse)
    {
        lock (_gate)
        {
            float mark   = (markHz  >= 400f && markHz  <= 2500f) ? markHz  : 2125f;
            float shift  = (shiftHz >=  50f && shiftHz <=  850f) ? shiftHz  : 170f;
            // Other shifts are stored but not decoded. Push returns early while unsupported, and
            // the busy light still winds down.
            bool supported = Math.Abs(shift - 170f) < 0.5f; // the model handles only 170 Hz shift
            // This compares against the raw values before the new ones are stored, so a repeat of
            // identical settings keeps the stream and decoder state.
            if (mark != _mark || shift != _shift || reverse != _reverse) ResetStream();
            _mark = mark; _shift = shift; _reverse = reverse; _supported = supported;
            _afCenter = RttyTune.RttyAfCenterHz(mark, shift, reverse);
        }
    }

    public void Clear()
    {
        lock (_gate) { _text.Clear(); ResetStream(); _live = 0; }
    }

    private void ResetStream()
    {
        _pcm.Clear(); _bufStart = _nextWindow = _lastEnd = 0;
        _ita2.Reset(); _merge.Reset(); _mix.Reset();
    }

    /// <summary>One audio block: mixed by the active AF centre, resampled to the model rate, then
    /// cut into model windows as enough audio is buffered.</summary>
    public void Push(ReadOnlySpan<short> pcm48)
    {
        lock (_gate)
        {
            if (!_supported)
            {
                // Not decoding, but the busy light still counts down.
                if (_live > 0) _live--;
                return;
            }
            // The mix offset depends on which side of the model's centre the tone pair has to
            // land. Reverse mirrors it, so a reversed pair ends up in the same orientation as a
            // normal one.
            float centerHz = _reverse ? (_afCenter + _meta.RttyCenterHz)
                                    : (_afCenter - _meta.RttyCenterHz);
            Deep.DeepSpec.MixAndResample(_pcm, pcm48, _meta.SampleRate, centerHz, _mix);
            CutWindows();
            // Holding one window plus one hop leaves the next window's start in the buffer after
            // this block. A smaller value would make CutWindows find its offset negative and stop
            // for good.
            int keep = _window + _hop;  // keep enough for the next window
            if (_pcm.Count > keep)
            {
                int drop = _pcm.Count - keep;
                _pcm.RemoveRange(0, drop);
                _bufStart += drop;
            }
            if (_live > 0) _live--;
        }
    }

    /// <summary>Decodes any complete windows left and emits the held window's characters.</summary>
    public void Flush()
    {
        lock (_gate) { CutWindows(); Emit(_merge.Flush()); }
    }

    private void CutWindows()
    {
        int total = _bufStart + _pcm.Count;
        while (_nextWindow + _window <= total)
        {
            int off = _nextWindow - _bufStart;
            // A negative offset means the window's audio was already dropped. Stopping here,
            // rather than skipping ahead, leaves _nextWindow unchanged.
            if (off < 0 || off + _window > _pcm.Count) break; // window no longer in the buffer
            var window = _pcm.GetRange(off, _window).ToArray();
            var decided = _merge.Push(_nextWindow, _window, Tokens(_nextWindow, window));
            Emit(decided);
            _lastEnd = _nextWindow + _window;
            _nextWindow += _hop;
        }
    }

    /// <summary>Per-step argmax, then runs of the same class collapse into one token placed at the
    /// run's centre; blank runs produce no token.</summary>
    private List<Tok> Tokens(int start, float[] audio)
    {
        var spec = Deep.DeepSpec.Spectrogram(audio, _meta);
        float[,] p = _onnx.Run(spec);                            // [steps, classes]
        int n = p.GetLength(0), classes = p.GetLength(1);
        var tokens = new List<Tok>();
        if (n == 0) return tokens;
        var argmax = new int[n];
        var bestScore = new float[n];
        for (int s = 0; s < n; s++)
        {
            int best = 0; float bestV = p[s, 0];
            for (int c = 1; c < classes; c++) if (p[s, c] > bestV) { bestV = p[s, c]; best = c; }
            argmax[s] = best; bestScore[s] = bestV;
        }
        int i = 0;
        while (i < n)
        {
            int code = argmax[i];
            int j = i + 1;
            float bestS = bestScore[i];
            while (j < n && argmax[j] == code) { if (bestScore[j] > bestS) bestS = bestScore[j]; j++; }
            if (code != _blank)
            {
                // Run centre in steps. A run over steps 10..13 gives 11.5, so with an 80-sample
                // stride the token sits 920 samples after the window start.
                double centerStep = (i + j - 1) / 2.0;
                int sample = start + (int)Math.Round(centerStep * _outHop);
                // Scores are taken to be log-probabilities, and Exp turns them back into
                // probabilities for the merge comparison. Only their order matters there.
                tokens.Add(new Tok(sample, code, MathF.Exp(bestS))); // best score over the run
            }
            i = j;
        }
        return tokens;
    }

    private void Emit(List<Tok> tokens)
    {
        if (tokens.Count == 0) return;
        var txt = _ita2.Decode(tokens.Select(t => t.Code));
        if (txt.Length == 0) return;
        _text.Append(txt);
        // 80 blocks of countdown. Push counts down once per block even while unsupported, so the
        // light clears in 80 blocks whatever the settings.
        _live = 80; // keep the busy light up for a while after decoded text
        // The text is cut back to 600 characters only after it passes 800. This stops every append
        // from shifting the buffer.
        if (_text.Length > 800) _text.Remove(0, _text.Length - 600);
    }

    public void Dispose() => _onnx.Dispose();

    public static string DecodeIta2(IEnumerable<int> codes, bool usos = true)
        => new Ita2(usos).Decode(codes);

    private static readonly Dictionary<int, char> Letters = new()
    {
        [1] = 'E', [3] = 'A', [5] = 'S', [6] = 'I', [7] = 'U', [9] = 'D', [10] = 'R', [11] = 'J',
        [12] = 'N', [13] = 'F', [14] = 'C', [15] = 'K', [16] = 'T', [17] = 'Z', [18] = 'L', [19] = 'W',
        [20] = 'H', [21] = 'Y', [22] = 'P', [23] = 'Q', [24] = 'O', [25] = 'B', [26] = 'G', [28] = 'M',
        [29] = 'X', [30] = 'V',
    };
    private static readonly Dictionary<int, char> Figures = new()
    {
        [1] = '3', [3] = '-', [5] = '\u0007', [6] = '8', [7] = '7', [9] = '$', [10] = '4', [11] = '\'',
        [12] = ',', [13] = '!', [14] = ':', [15] = '(', [16] = '5', [17] = '"', [18] = ')', [19] = '2',
        [20] = '#', [21] = '6', [22] = '0', [23] = '1', [24] = '9', [25] = '?', [26] = '&', [28] = '.',
        [29] = '/', [30] = ';',
    };

    /// <summary>ITA-2 5-bit decoding: code 31 selects LTRS, 27 selects FIGS, 2 is LF, 8 is CR,
    /// 4 is space (which also returns to LTRS when unshift-on-space is on), unknown codes dropped.
    /// Stateful: the shift state carries over between calls until Reset.</summary>
    private sealed class Ita2
    {
        private readonly bool _usos;
        private bool _figs;
        public Ita2(bool usos = true) { _usos = usos; }

        public void Reset() => _figs = false;

        /// <summary>Decode the not-yet-settled tail without committing shift state (display only).</summary>
        public string Peek(IEnumerable<int> codes) { var clone = new Ita2(_usos) { _figs = _figs }; return clone.Decode(codes); }

        public string Decode(IEnumerable<int> codes)
        {
            var sb = new StringBuilder();
            foreach (int c in codes)
            {
                // Shift codes produce no text and only switch the table used by the following
                // codes. Code 0 is ignored in both shifts.
                if (c == 31) _figs = false;
                else if (c == 27) _figs = true;
                else if (c == 0) { /* NOP */ }
                else if (c == 2) sb.Append('\n');
                else if (c == 4) { sb.Append(' '); if (_usos) _figs = false; }
                else if (c == 8) sb.Append('\r');
                else if ((_figs ? Figures : Letters).TryGetValue(c, out char ch)) sb.Append(ch);
            }
            return sb.ToString();
        }
    }

    /// <summary>One decoded token: its position in stream samples, its ITA-2 code and the best
    /// model score over its run, used to pick between readings in the merge.</summary>
    private readonly record struct Tok(int Sample, int Code, float Score);

    /// <summary>
    /// Overlap merge: window k = [start, start+length) yields its tokens; each later window drops
    /// tokens before its start plus the edge trim. Characters inside the overlap are decoded
    /// twice — possibly with different content. The first window is held back until the second
    /// exists; for each following window the overlap zone is aligned (weighted edit distance).
    /// Per aligned pair the higher score wins (ties: earlier window); an unmatched token is kept
    /// only on its own window's side of the zone's midpoint. Nothing from the last window is
    /// emitted until Flush.
    /// </summary>
    private sealed class Merger
    {
        private readonly int _edge;
        private readonly double _tol;
        private int _windows;
        private List<Tok> _pending = new();   // whole tokens of the previous window
        private double _pendingEnd = double.NegativeInfinity;     // end of the `_pending` horizon
        private double _cutoff = double.NegativeInfinity;         // zone end already emitted

        public Merger(int edge, double tol) { _edge = edge; _tol = tol; }

        public void Reset()
        {
            _pending = new(); _pendingEnd = double.NegativeInfinity;
            _cutoff = double.NegativeInfinity; _windows = 0;
        }

        /// <summary>Push the next overlapping window; decided tokens come back in stream samples.</summary>
        public List<Tok> Push(int start, int length, List<Tok> tokens)
        {
            // The first window has no earlier neighbour, so nothing at its leading edge is
            // trimmed. Every later window drops its first _edge samples.
            int relStart = start + (_windows == 0 ? 0 : _edge);
            // Only tokens at or after the window's trimmed start are used; a character truncated at
            // the leading edge would otherwise survive the merge as an orphan.
            tokens = tokens.Where(t => t.Sample >= relStart).ToList();
            _windows++;
            // The first window is only held. Its horizon stops one edge before its end, so
            // trailing characters that may be cut off get decided by the next window.
            if (_windows == 1) { _pending = tokens; _pendingEnd = start + length - _edge; return new(); }

            // Once part of the zone has been emitted, it is never adjudicated again. Starting at
            // the last cutoff stops a token from being emitted twice.
            double zoneStart = Math.Max(relStart, _cutoff);
            double zoneEnd = _pendingEnd;    // end of the previous window's horizon
            // If the new window starts beyond the previous horizon, the zone collapses to one
            // point. Then nothing is paired, and the earlier tokens simply go to emit.
            if (zoneEnd < zoneStart) zoneStart = zoneEnd = 0.5 * (zoneStart + zoneEnd);
            // Unmatched tokens are split at mid-zone: before it the previous window is trusted,
            // from it on the new window.
            double split = 0.5 * (zoneStart + zoneEnd);
            // Previous-window tokens before the zone are final, and they already come sorted by
            // sample because windows are processed in order.
            var emit = _pending.Where(t => (double)t.Sample < zoneStart).ToList();
            var oldZone = _pending.Where(t => t.Sample >= zoneStart && t.Sample <= zoneEnd).ToList();
            var newZone = tokens.Where(t => t.Sample >= zoneStart && t.Sample <= zoneEnd).ToList();
            var merged = new List<Tok>();
            foreach (var (a, b) in Align(oldZone, newZone, _tol))
            {
                switch (a, b)
                {
                    case ({ } ta, { } tb):
                        // With equal scores the previous window's reading is kept.
                        merged.Add(ta.Score >= tb.Score ? ta : tb);  // overlap readings: higher confidence wins
                        break;
                    // Unmatched tokens on the wrong side of the split are dropped on purpose. Each
                    // side trusts only the window that saw that part whole.
                    case ({ } ta, null) when (double)ta.Sample < split:
                        merged.Add(ta);     // previous window only, before the split
                        break;
                    case (null, { } tb) when (double)tb.Sample >= split:
                        merged.Add(tb);
                        break;
                }
            }
            // Alignment output follows edit order, not time. Sorting keeps the emitted characters
            // in stream order before they reach the stateful ITA-2 decoder.
            merged.Sort((x, y) => x.Sample.CompareTo(y.Sample));
            emit.AddRange(merged);
            _cutoff = zoneEnd;
            // Only new-window tokens beyond the zone are held. Those inside it have just been
            // decided, so they must not come back in the next merge.
            _pending = tokens.Where(t => (double)t.Sample > zoneEnd).ToList();
            _pendingEnd = start + length - _edge;
            return emit;
        }

        public int[] PendingCodes() => _pending.Select(t => t.Code).ToArray();

        /// <summary>Drain on stop: the held window's characters.</summary>
        public List<Tok> Flush() { var all = _pending; _pending = new(); return all; }

        /// <summary>Weighted edit alignment: match = scaled time distance + code mismatch penalty,
        /// gap = 1.0; matches are allowed only within the time tolerance.</summary>
        private static List<(Tok? A, Tok? B)> Align(List<Tok> a, List<Tok> b, double tol)
        {
            int na = a.Count, nb = b.Count;
            var d = new double[na + 1, nb + 1];
            var bt = new byte[na + 1, nb + 1]; // 0 diag, 1 up (gap in b), 2 left (gap in a)
            // Column 0 costs one gap per old token and row 0 one per new token. Setting d[0,0] to
            // zero afterwards gives the origin no cost.
            for (int i = 0; i <= na; i++) { d[i, 0] = i; bt[i, 0] = 1; }
            for (int j = 0; j <= nb; j++) { d[0, j] = j; bt[0, j] = 2; }
            d[0, 0] = 0;
            for (int i = 1; i <= na; i++)
            {
                for (int j = 1; j <= nb; j++)
                {
                    double up = d[i - 1, j] + 1.0, left = d[i, j - 1] + 1.0, diag;
                    byte b_ = 1;
                    // When up and left cost the same, up is kept, so an old-window gap is
                    // preferred over a new-window gap.
                    if (left < up) { up = left; b_ = 2; }
                    int dtm = Math.Abs(a[i - 1].Sample - b[j - 1].Sample);
                    // A diagonal is allowed only when the two tokens lie within the tolerance,
                    // so a token is never paired with a clearly different character.
                    if (dtm <= tol)
                    {
                        // A time offset costs at most 0.5, and a code mismatch adds 0.9. A near
                        // pair with the same code (at most 0.5) beats two gaps (2.0), and so does
                        // a different-code pair (at most 1.4). Characters at the same time are
                        // therefore always paired, and the score decides between them.
                        diag = d[i - 1, j - 1] + 0.5 * dtm / tol + (a[i - 1].Code == b[j - 1].Code ? 0.0 : 0.9);
                        // With `<=`, a tie goes to the diagonal, so pairing wins over gaps at
                        // equal cost.
                        if (diag <= up) { up = diag; b_ = 0; }
                    }
                    d[i, j] = up; bt[i, j] = b_;
                }
            }
            var ops = new List<(Tok?, Tok?)>();
            int r = na, c = nb;
            // The traceback runs from the end back to the origin, and the borders point straight
            // up or left. Empty lists give an empty result.
            while (r > 0 || c > 0)
            {
                switch (bt[r, c])
                {
                    case 0: ops.Add((a[r - 1], b[c - 1])); r--; c--; break;
                    case 1: ops.Add((a[r - 1], null)); r--; break;
                    default: ops.Add((null, b[c - 1])); c--; break;
                }
            }
            ops.Reverse();
            return ops;
        }
    }
}
