using System.Text;

namespace Hcc.Module.Rtty;

/// <summary>
/// The classic copy. The received audio is brought down to 8000 Hz; the mark and space tones are
/// each mixed to zero and summed over one bit, and the normalised difference of the two is read by
/// an asynchronous bit timer: start bit (space), five data bits, least significant first, stop bit
/// (mark). A second timer reads the pair swapped, for AUTO REV. RttyAfc follows the pair and tells
/// whether a carrier is there.
/// </summary>
public sealed class RttyCopy
{
    const int Rate = RttyAfc.Rate;
    const int Step = 48000 / Rate;
    /// <summary>The AFC looks for the pair within this many Hz of the configured tones.</summary>
    const double AfcRangeHz = 100;
    /// <summary>A pair this far above the local noise floor is a carrier.</summary>
    const double CarrierPresence = 3;

    readonly object _gate = new();
    readonly RttyAfc _afc = new();
    readonly BaudotDecoder _dec = new(usos: true);
    readonly StringBuilder _text = new(), _fresh = new();
    readonly double[] _lp, _in;
    int _inPos;
    long _n;

    int _mark;
    double _space, _baud;
    int _shift;
    bool _lsb;
    // the tone filters: each tone's product with its own oscillator, summed over one bit
    double[] _mRe = [], _mIm = [], _sRe = [], _sIm = [];
    int _fPos;
    double _mSumRe, _mSumIm, _sSumRe, _sSumIm, _phM, _phS;
    double _markLevel, _spaceLevel, _noise;
    Reader _straight, _swapped;
    double _afcHz;
    bool _locked, _carrier, _flip, _flipped, _afcOn;
    long _charTick = long.MinValue / 2;

    public bool Squelch { get; set; }
    public bool AutoReverse { get; set; }
    public bool Afc { get { lock (_gate) return _afcOn; } set { lock (_gate) _afcOn = value; } }

    public RttyCopy()
    {
        // Low-pass under 3600 Hz before keeping every sixth sample: a Blackman-windowed sinc.
        int taps = 8 * Step + 1;
        _lp = new double[taps];
        _in = new double[taps];
        double cut = 3600.0 / 48000, mid = (taps - 1) / 2.0, sum = 0;
        for (int t = 0; t < taps; t++)
        {
            double x = t - mid;
            double sinc = x == 0 ? 2 * cut : Math.Sin(2 * Math.PI * cut * x) / (Math.PI * x);
            _lp[t] = sinc * (0.42 - 0.5 * Math.Cos(2 * Math.PI * t / (taps - 1)) + 0.08 * Math.Cos(4 * Math.PI * t / (taps - 1)));
            sum += _lp[t];
        }
        for (int t = 0; t < taps; t++) _lp[t] /= sum;
    }

    /// <summary>A change of tones or baud restarts the demodulator; the text is kept.</summary>
    public void Configure(int markHz, int shiftHz, bool lsb, double baud)
    {
        lock (_gate)
        {
            double space = lsb ? markHz - shiftHz : markHz + shiftHz;
            if (markHz == _mark && space == _space && baud == _baud) return;
            _mark = markHz; _space = space; _shift = shiftHz; _lsb = lsb; _baud = baud;
            int len = (int)Math.Round(Rate / baud);
            _mRe = new double[len]; _mIm = new double[len]; _sRe = new double[len]; _sIm = new double[len];
            _fPos = 0; _mSumRe = _mSumIm = _sSumRe = _sSumIm = 0;
            _straight = new Reader(Rate / baud);
            _swapped = new Reader(Rate / baud);
            _dec.Reset();
            _flip = _flipped = false;
            _carrier = false;
            DropAfc();
        }
    }

    // The carrier stays as it was until the next spectrum tells again.
    void DropAfc() { _afc.Reset(); _afcHz = 0; _locked = false; }

    public void ResetAfc() { lock (_gate) DropAfc(); }

    double AfcNow => _afcOn && _locked ? _afcHz : 0;

    public double AfcHz { get { lock (_gate) return AfcNow; } }
    public bool Locked { get { lock (_gate) return _afcOn && _locked; } }
    public bool Carrier { get { lock (_gate) return _carrier; } }
    public float MarkHz { get { lock (_gate) return (float)(_mark + AfcNow); } }
    public float AfCenter { get { lock (_gate) return RttyTune.RttyAfCenterHz((float)(_mark + AfcNow), _shift, _lsb); } }
    public (double Mark, double Space, double Noise) Levels { get { lock (_gate) return (_markLevel, _spaceLevel, _noise); } }
    public bool Copying => Environment.TickCount64 - Interlocked.Read(ref _charTick) < 2000;

    /// <summary>How cleanly the recent characters framed, 0..1.</summary>
    public double Quality { get { lock (_gate) return _straight is { Count: > 0 } r ? (double)r.Ok / r.Count : 0; } }

    public string Text { get { lock (_gate) return _text.ToString(); } }

    public string TakeFresh()
    {
        lock (_gate) { string s = _fresh.ToString(); _fresh.Clear(); return s; }
    }

    public bool TakeFlip()
    {
        lock (_gate) { bool f = _flip; _flip = false; return f; }
    }

    public void Clear()
    {
        lock (_gate) { _text.Clear(); _fresh.Clear(); _dec.Reset(); }
    }

    /// <summary>One received block at 48 kHz; true when it completed new characters.</summary>
    public bool Push(short[] pcm48)
    {
        bool got = false;
        lock (_gate)
        {
            if (_straight == null) return false;
            int taps = _lp.Length;
            foreach (short s in pcm48)
            {
                _in[_inPos] = s / 32768.0;
                _inPos = (_inPos + 1) % taps;
                if (++_n % Step != 0) continue;
                double y = 0;
                for (int t = 0, at = _inPos; t < taps; t++, at = at + 1 == taps ? 0 : at + 1) y += _in[at] * _lp[t];
                got |= Sample(y);
            }
            if (_text.Length > 6000) _text.Remove(0, _text.Length - 4000);
        }
        return got;
    }

    bool Sample(double y)
    {
        if (_afc.Push((float)y))
        {
            double low = Math.Min(_mark, _space);
            if (_afcOn)
            {
                var (best, presence) = _afc.Best(low, _shift, AfcRangeHz);
                if (presence > 0) { _afcHz = best - low; _locked = true; }
            }
            _carrier = _afc.Presence(low + AfcNow, _shift) > CarrierPresence;
        }

        double afc = AfcNow;
        _phM += 2 * Math.PI * (_mark + afc) / Rate; if (_phM > Math.PI) _phM -= 2 * Math.PI;
        _phS += 2 * Math.PI * (_space + afc) / Rate; if (_phS > Math.PI) _phS -= 2 * Math.PI;
        Slide(ref _mSumRe, _mRe, y * Math.Cos(_phM)); Slide(ref _mSumIm, _mIm, -y * Math.Sin(_phM));
        Slide(ref _sSumRe, _sRe, y * Math.Cos(_phS)); Slide(ref _sSumIm, _sIm, -y * Math.Sin(_phS));
        _fPos = (_fPos + 1) % _mRe.Length;
        double m = Math.Sqrt(_mSumRe * _mSumRe + _mSumIm * _mSumIm) / _mRe.Length;
        double sp = Math.Sqrt(_sSumRe * _sSumRe + _sSumIm * _sSumIm) / _sRe.Length;
        _markLevel += (m - _markLevel) * 0.001;
        _spaceLevel += (sp - _spaceLevel) * 0.001;
        _noise += (Math.Min(m, sp) - _noise) * 0.001;
        double d = (m - sp) / (m + sp + 1e-12);

        bool got = false;
        int code = _straight.Step(d, out bool framed);
        if (code >= 0 && framed && (!Squelch || _carrier))
        {
            char c = _dec.Push(code);
            if (c != '\0' && c != '\r')
            {
                _text.Append(c); _fresh.Append(c); got = true;
                Interlocked.Exchange(ref _charTick, Environment.TickCount64);
            }
        }
        // AUTO REV: the swapped reading frames nearly every character while the straight one
        // fails on many. It flips once; the flipped tones come back through Configure.
        if (_swapped.Step(-d, out bool swapped) >= 0 && swapped && AutoReverse && _carrier && !_flipped
            && _swapped.Count == Reader.History && _swapped.Ok >= Reader.History - 2 && _straight.Ok <= _swapped.Ok - 5)
        {
            _flip = _flipped = true;
        }
        return got;
    }

    void Slide(ref double sum, double[] ring, double v)
    {
        sum += v - ring[_fPos];
        ring[_fPos] = v;
    }

    /// <summary>The bit timer over the decision: above zero is mark.</summary>
    sealed class Reader(double spb)
    {
        public const int History = 12;
        readonly Queue<bool> _framed = new();
        int _state;          // 0: waiting for mark, 1: on mark, 2: in a character
        double _t;
        int _bit, _code;
        public int Ok { get; private set; }
        public int Count => _framed.Count;

        /// <summary>The code of a completed character, else -1; framed when its stop bit held.</summary>
        public int Step(double d, out bool framed)
        {
            framed = false;
            if (_state == 0) { if (d > 0) _state = 1; return -1; }
            if (_state == 1)
            {
                if (d < 0) { _state = 2; _t = 0; _bit = 0; _code = 0; }
                return -1;
            }
            // Each bit is read in its middle: the sum over one bit is then all of that bit.
            if (++_t < (_bit + 0.5) * spb) return -1;
            if (_bit == 0 && d >= 0) { _state = 1; return -1; }   // no start bit after all
            if (_bit is >= 1 and <= 5 && d > 0) _code |= 1 << (_bit - 1);
            if (_bit++ < 6) return -1;
            framed = d > 0;
            _framed.Enqueue(framed);
            if (framed) Ok++;
            if (_framed.Count > History && _framed.Dequeue()) Ok--;
            _state = framed ? 1 : 0;
            return _code;
        }
    }
}
