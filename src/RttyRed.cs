/*
 * Turns audio into RTTY text with an ONNX model, and moves a received tone pair onto fixed desk
 * tones. The constructor reads the model's constants from red.json, then builds a windowed DFT
 * table. Samples flow through Features (log power per bin, normalized per clip), then Codes (model
 * run, argmax per frame), then Greedy (collapses runs and drops blanks), then Text (Baudot
 * characters). ReadFile runs that chain over overlapping windows and joins the glyph streams by
 * sample position. DeskTones is a separate streaming converter whose filter and phase state carry
 * from one Push call to the next, so it needs one instance per continuous stream.
 */
namespace Hcc.Module.Rtty;

using System.Numerics;
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

// The RTTY model run through ONNX Runtime.
// The constants come out of red.json.
internal sealed class RttyRed : IDisposable {
    readonly InferenceSession _session;

    public readonly int    Rate, Win, FftSize, HopSize, LowestBin, Bins, Blank, MinWindow;
    public readonly double MarkHz, SpaceHz, LookS, CtxS, DedupS;
    public readonly int    HopFrames;
    public string Source { get; }                // for the about line
    readonly double[]         _hann;
    /// <summary>
    /// Each entry is the Hann weight times the DFT kernel for bin LowestBin+b of an FftSize-point
    /// transform, so a frame is one multiply-add pass per bin.
    /// </summary>
    readonly Complex[,]       _tw;               // (bins, win)

    public int Frame => HopSize * 2;            // samples per model output frame

    /// <summary>
    /// Any missing key in red.json makes GetProperty throw, and TryLoad catches that.
    /// </summary>
    RttyRed(string folder, int threads) {
        using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(folder, "red.json")));
        JsonElement cfg = doc.RootElement;
        Rate=cfg.GetProperty("rate").GetInt32(); Win=cfg.GetProperty("win").GetInt32(); FftSize=cfg.GetProperty("nfft").GetInt32();
        HopSize=cfg.GetProperty("hop").GetInt32();
        LowestBin=cfg.GetProperty("lo_bin").GetInt32();
        Bins=cfg.GetProperty("bins").GetInt32();
        Blank=cfg.GetProperty("blank").GetInt32(); MarkHz=cfg.GetProperty("mark_hz").GetDouble();
        SpaceHz=cfg.GetProperty("space_hz").GetDouble();
        MinWindow=cfg.GetProperty("min_window").GetInt32();
        JsonElement live = cfg.GetProperty("live");
        LookS=live.GetProperty("look_s").GetDouble();
        HopFrames=live.GetProperty("hop_frames").GetInt32();
        CtxS=live.GetProperty("ctx_s").GetDouble(); DedupS=live.GetProperty("dedup_s").GetDouble();
        Source=cfg.TryGetProperty("source", out JsonElement s) ? s.GetString() ?? "" : "";

        // The periodic term divides by Win-1, so the window is symmetric and reaches zero at both
        // ends.
        _hann = new double[Win];
        for (int n = 0; n < Win; n++) _hann[n] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * n / (Win - 1));
        _tw = new Complex[Bins, Win];
        for (int b = 0; b < Bins; b++)
        for (int n = 0; n < Win; n++) _tw[b, n] = Complex.FromPolarCoordinates(_hann[n], -2 * Math.PI * (LowestBin + b) * n / FftSize);

        var opts = new SessionOptions { GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
        // Intra-op threads are clamped to at least one; inter-op stays at one.
        opts.IntraOpNumThreads = Math.Max(1, threads);
        opts.InterOpNumThreads = 1;
        _session = new InferenceSession(Path.Combine(folder, "model.onnx"), opts);
    }

    // null with the reason in error when the model is missing or fails to load
    public static RttyRed TryLoad(string folder, out string error, int threads = 1) {
        error = "";
        try {
            // The model file is checked first, so a missing model gets its own message. Any other
            // load failure, such as a bad red.json, is reported by exception type and message.
            if (!File.Exists(Path.Combine(folder, "model.onnx"))) { error = "no red/model.onnx in " + folder; return null!; }
            return new RttyRed(folder, threads);
        } catch (Exception e) { error = e.GetType().Name + ": " + e.Message; return null!; }
    }

    /// <summary>
    /// Releases the native session, so the instance cannot run the model afterwards.
    /// </summary>
    public void Dispose() => _session.Dispose();

    // the model reads 45.45 baud with about 170 Hz of shift
    public static bool Reads(double baud, double shiftHz) =>
        Math.Abs(baud - RttyTune.DefaultBaud) < 0.3 && Math.Abs(shiftHz - RttyTune.DefaultShiftHz) < 20.0;

    // ---- features ----------------------------------------------------------

    public void RawFrame(IReadOnlyList<float> x, int at, float[] into) {
        for (int b = 0; b < Bins; b++) {
            double re = 0, im = 0;
            for (int n = 0; n < Win; n++) {
                int i = at + n;
                // Samples past the end of x are treated as zeros, so a frame near the end still
                // yields Bins values.
                if (i >= x.Count) break;

                float xn = x[i];
                Complex w = _tw[b, n];
                re += xn * w.Real;
                im += xn * w.Imaginary;
            }
            into[b] = (float)Math.Log(re * re + im * im + 1e-10);
        }
    }

    /// <summary>
    /// For example, with Win 256 and HopSize 128, len 1000 gives 1 + 744/128 = 6 frames. Any len up
    /// to Win gives one frame.
    /// </summary>
    public int FramesFor(int len) => 1 + (Math.Max(len, Win) - Win) / HopSize;

    // per-clip affine normalization (same normalize the model was trained with)
    public float[] Normalize(IReadOnlyList<float[]> raw) {
        int frames = raw.Count;
        float[] pool = new float[frames * Bins];
        int k = 0;
        foreach (float[] r in raw) foreach (float v in r) pool[k++] = v;
        // The median sets the floor, and the distance to the 90th percentile sets the scale. The
        // scale is kept at least 1e-3 so a flat clip does not divide by zero.
        double lo = Percentile(pool, 0.5);
        double hi = Math.Max(Percentile(pool, 0.9) - lo, 1e-3);

        // Bin-major layout, feats[b*frames+t], matches the [1, Bins, frames] tensor that Codes
        // builds.
        float[] feats = new float[Bins * frames];
        for (int t = 0; t < frames; t++)
        for (int b = 0; b < Bins; b++) feats[b * frames + t] = (float)((raw[t][b] - lo) / hi);
        return feats;
    }

    // linear interpolation between order statistics; reorders v
    internal static double Percentile(float[] v, double q) {
        if (v.Length == 0) return 0;
        // With five values and q 0.9, pos is 3.6. The fourth and fifth smallest values are blended
        // as a + 0.6(b - a).
        double pos = q * (v.Length - 1);
        int lo = (int)Math.Floor(pos);
        double a = Select(v, 0, v.Length - 1, lo);
        if (lo + 1 >= v.Length || pos == lo) return a;
        float b = float.PositiveInfinity;
        // After Select leaves v partitioned around index lo, every later element is at least
        // v[lo], so their minimum is the next order statistic.
        for (int i = lo + 1; i < v.Length; i++) if (v[i] < b) b = v[i];   // the next order statistic lies above lo
        return a + (pos - lo) * (b - a);
    }

    /// <summary>
    /// A Hoare-partition quickselect. Each pass swaps elements around a middle pivot, then keeps
    /// only the side that holds index k. It returns once k falls between the two scans, or once the
    /// range shrinks to one element.
    /// </summary>
    private static float Select(float[] v, int lo, int hi, int k) {
        while (lo < hi) {
            float pivot = v[lo + ((hi - lo) >>> 1)];
            int i = lo, j = hi;
            while (i <= j) {
                while (v[i] < pivot) i++;
                while (v[j] > pivot) j--;
                if (i <= j) {
                    (v[i], v[j]) = (v[j], v[i]);
                    i++;
                    j--;
                }
            }
            if (k <= j) hi = j;
            else if (k >= i) lo = i;
            else return v[k];
        }
        return v[k];
    }

    // frames cut from the stream, starting at its first sample; a signal shorter than a window is zero-padded
    public float[] Features(IReadOnlyList<float> x, out int frames) {
        IReadOnlyList<float> xs = x;
        // Padding to one window guarantees at least one frame.
        if (x.Count < Win) {
            var padded = new List<float>(x);
            while (padded.Count < Win) padded.Add(0f);
            xs = padded;
        }
        frames = FramesFor(xs.Count);

        var raw = new List<float[]>(frames);
        for (int t = 0; t < frames; t++) {
            var f = new float[Bins];
            RawFrame(xs, t * HopSize, f);
            raw.Add(f);
        }
        return Normalize(raw);
    }

    // no probabilities out — the argmax per frame is the greedy pick
    public int[] Codes(float[] feats, int frames) {
        // The feature array is wrapped as the "features" input without copying. The first output
        // is read as [1, frames, tokens].
        var input = new DenseTensor<float>(feats.AsMemory(), [1, Bins, frames]);
        using IDisposableReadOnlyCollection<DisposableNamedOnnxValue> result =
            _session.Run([NamedOnnxValue.CreateFromTensor("features", input)]);
        Tensor<float> logp = result.First().AsTensor<float>();
        int outFrames = logp.Dimensions[1], tokens = logp.Dimensions[2];

        var best = new int[outFrames];
        for (int t = 0; t < outFrames; t++) {
            int arg = 0;
            float top = logp[0, t, 0];
            // The strict comparison means a tie keeps the lowest token index.
            for (int c = 1; c < tokens; c++) { float v = logp[0, t, c]; if (v > top) { top = v; arg = c; } }
            best[t] = arg;
        }
        return best;
    }

    /// <summary>
    /// Emits each token at the first frame of its run. A blank between two equal tokens resets
    /// prev, so both are kept: [B,5,5,B,5,7] gives (1,5), (4,5), (5,7).
    /// </summary>
    public List<(int Frame, int Token)> Greedy(int[] best) {
        var runs = new List<(int, int)>();
        int prev = Blank;
        for (int t = 0; t < best.Length; t++) {
            int c = best[t];
            if (c != Blank && c != prev) runs.Add((t, c));
            prev = c;
        }
        return runs;
    }

    public static string Text(IEnumerable<int> codes) {
        var dec = new BaudotDecoder(true);
        var sb = new System.Text.StringBuilder();
        foreach (int c in codes) {
            // A zero char from the decoder and carriage returns add nothing to the text.
            char ch = dec.Push(c);
            switch (ch) {
                case '\0': break;
                case '\r': break;
                default: sb.Append(ch); break;
            }
        }
        return sb.ToString();
    }

    // ---- file, in windows ---------------------------------------------------

    public string ReadFile(IReadOnlyList<float> x, double winS = 8.0, double hopS = 4.0) {
        int n = x.Count;
    // overlapping windows of winS every hopS; each window keeps only the glyphs in its middle part,
    // the first and the last window keep their open edge too
        int win = (int)(winS * Rate), hop = (int)(hopS * Rate), half = (win - hop) / 2;

        var glyphs = new List<(double Sample, int Code)>();              // sample positions keep windows merging in order
        var offsets = new List<int>();
        // With defaults and 20 s of audio, the bound is 16 s, so windows start at 0, 4, 8 and 12
        // s. Math.Max keeps at least one offset for short input.
        for (int o = 0; o < Math.Max(1, n - win + hop); o += hop) offsets.Add(o);

        for (int i = 0; i < offsets.Count; i++) {
            int off = offsets[i], len = Math.Min(win, n - off);
            // A window shorter than four model windows stops the scan, and so does every later
            // one.
            if (len < Win * 4) break;

            float[] f = Features(new ListSlice(x, off, len), out int frames);
            // For 8 s windows every 4 s, half is 2 s. The first window keeps 0–6 s, middle windows
            // keep their 2–6 s span, and the last keeps from 2 s to its end. In the example above
            // this gives the contiguous spans 0–6, 6–10, 10–14 and 14–20 s.
            int lo = i == 0 ? 0 : half, hi = off + win >= n ? len : half + hop;
            foreach ((int tf, int code) in Greedy(Codes(f, frames))) {
                // Model frame index times Frame gives the sample offset inside the window.
                double s = (double)tf * Frame;
                if (s >= lo && s < hi) glyphs.Add((off + s, code));
            }
        }

        // Sorting by sample, then by code, restores stream order after merging windows.
        glyphs.Sort((p, q) => p.Sample != q.Sample ? p.Sample.CompareTo(q.Sample) : p.Code.CompareTo(q.Code));
        return Text(glyphs.Select(g => g.Code));
    }

    // ---- a signal, out ------------------------------------------------------

    // moves the received tone pair to the desk's mark and space: in at the bus rate, out at the
    // sound card's rate. The signal is mixed to baseband, low-passed, decimated and mixed up again;
    // a reversed pair (mark below space) is mirrored on the way.
    public sealed class DeskTones {
        readonly int _in, _step;
        readonly double _outCenter;
        readonly double[] _k;                                         // sinc low-pass, cut under the output band
        readonly double[] _re, _im;
        int _pos;
        long _n;
        double _phIn, _phOut;

        public DeskTones(int inRate, int outRate, double deskMark, double deskSpace) {
            if (inRate % outRate != 0)
                throw new ArgumentException("the bus rate must be a multiple of " + outRate);
            // Each output sample is produced after _step input samples; 48000 in and 12000 out
            // gives step 4 and 129 taps.
            _in = inRate;
            _step = inRate / outRate;
            _outCenter = (deskMark + deskSpace) / 2.0 / outRate;
            int taps = 32 * _step + 1;
            _k = new double[taps];
            // The cutoff is 1200 Hz, expressed in cycles per input sample.
            double cut = 1200.0 / inRate;
            double mid = (taps - 1) / 2.0;
            for (int t = 0; t < taps; t++) {
                double x = t - mid;
                double sinc = x == 0 ? 2 * cut : Math.Sin(2 * Math.PI * cut * x) / (Math.PI * x);
                double blackman = 0.42 - 0.5 * Math.Cos(2 * Math.PI * t / (taps - 1)) + 0.08 * Math.Cos(4 * Math.PI * t / (taps - 1));
                _k[t] = sinc * blackman;
            }
            // Dividing by the tap sum gives the filter a DC gain of one.
            double gain = _k.Sum();
            for (int t = 0; t < taps; t++) _k[t] /= gain;               // unity gain
            _re = new double[taps];
            _im = new double[taps];
        }

        public void Push(ReadOnlySpan<short> pcm, double markHz, double spaceHz, List<float> output) {
            // The tone centers can change on every call, while the oscillator phases carry on
            // without a jump.
            double inCenter = (markHz + spaceHz) / 2.0 / _in;
            bool swapped = markHz < spaceHz;
            int taps = _k.Length;
            foreach (short s in pcm) {
                double x = s / 32768.0;
                // Multiplying by cos and -sin shifts the input center to zero Hz. The complex
                // result goes into a circular buffer of taps length.
                _re[_pos] = x * Math.Cos(_phIn);
                _im[_pos] = -x * Math.Sin(_phIn);
                _phIn += 2 * Math.PI * inCenter;
                // Wrapping keeps the phase small so precision does not drift over long runs.
                if (_phIn > Math.PI) _phIn -= 2 * Math.PI;
                _pos = (_pos + 1) % taps;

                // The filter is evaluated only on every _step-th input, which both low-passes and
                // decimates.
                if (++_n % _step != 0) continue;

                double re = 0, im = 0;
                // After the increment, _pos points at the oldest sample. The kernel is symmetric,
                // so the order in which it is applied makes no difference.
                int at = _pos;
                for (int t = 0; t < taps; t++) {
                    re += _re[at] * _k[t];
                    im += _im[at] * _k[t];
                    if (++at == taps) at = 0;
                }
                if (swapped) im = -im;                              // a reversed pair puts the space upstairs
                // Taking the real part after mixing up to the desk center restores a real tone
                // pair.
                double co = Math.Cos(_phOut), si = Math.Sin(_phOut);
                output.Add((float)(2 * (re * co - im * si)));       // twice the baseband, back to the tone's own amplitude
                _phOut += 2 * Math.PI * _outCenter;
                if (_phOut > Math.PI) _phOut -= 2 * Math.PI;
            }
        }
    }

    // a read-only view of part of a list, without copying
    internal sealed class ListSlice(IReadOnlyList<float> src, int from, int count) : IReadOnlyList<float> {
        /// <summary>
        /// Indexes are shifted by from and passed to the source list.
        /// </summary>
        public float this[int i] => src[from + i];
        public int Count => count;
        public System.Collections.Generic.IEnumerator<float> GetEnumerator() {
            for (int i = 0; i < count; i++) yield return src[from + i];
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
