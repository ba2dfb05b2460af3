using System.Diagnostics;
using System.Text;

namespace Hcc.Module.Rtty;

/// <summary>Copy в реальном времени: pull–decode–insert. Тоны можно менять на лету.</summary>
internal sealed class RttyRedLive : IDisposable
{
    public event Action<string>? Printed;
    public event Action<string>? Failed;

    private readonly RttyRed _net;
    private readonly RttyRed.DeskTones _conv;
    private readonly Func<(double markHz, double spaceHz)> _tones;
    private readonly object _gate = new();
    private readonly List<float> _x = new();
    private long _base, _slot;       // _x[0]=_base; _slot — первый ещё не принятый кадр
    private readonly int _hop, _look, _ctx, _dedup;
    public int MaxMerge { get; set; } = 4;
    private readonly Dictionary<long, float[]> _raw = new();   // сырьё по пиксельным номерам
    private readonly object _stepGate = new();   // шаг декодера; отдельно от _gate (хвост «центральной» сборки тяжёлый)
    private readonly Thread _thread;
    private volatile bool _run = true;
    private bool _restart;
    private readonly AutoResetEvent _pulse = new(false);
    /// <summary>Декодер догнал поток: запаса на следующий шаг ещё нет.</summary>
    internal bool CaughtUp { get { lock (_gate) return _base + _x.Count < _slot + _hop + _look; } }
    private long _passes;
    private double _passMs;
    private long _merged;
    public long Merged { get { lock (_gate) return _merged; } }
    private long _lastAt = long.MinValue / 2;
    private int _lastCode = -1;
    private readonly BaudotDecoder _dec = new(usos: true);

    public RttyRedLive(RttyRed net, int busRate, Func<(double, double)> tones)
    {
        _net = net;
        _tones = tones;
        _conv = new RttyRed.DeskTones(busRate, net.Rate, net.MarkHz, net.SpaceHz);
        _hop = net.HopFrames * net.Frame;
        _look = (int)Math.Round(net.LookS * net.Rate / net.Frame, MidpointRounding.ToEven) * net.Frame;
        _ctx = (int)Math.Round(net.CtxS * net.Rate / net.Frame, MidpointRounding.ToEven) * net.Frame;
        _dedup = (int)Math.Round(net.DedupS * net.Rate);
        _thread = new Thread(Loop) { IsBackground = true, Name = "HCC RTTY RED", Priority = ThreadPriority.BelowNormal };
        _thread.Start();
    }

    private readonly StringBuilder _text = new();
    public string Text { get { lock (_gate) return _text.ToString(); } }

    public (double perPassMs, long passes) Cost
    { get { lock (_gate) return (_passes == 0 ? 0 : _passMs / _passes, _passes); } }

    public void Clear() { lock (_gate) { _text.Clear(); _dec.Reset(); } }

    public void Push(ReadOnlySpan<short> pcm)
    {
        if (!_run) return;
        var (markHz, spaceHz) = _tones();
        lock (_gate)
        {
            // A requested restart rebases the buffer at the current end, so earlier samples are
            // dropped and the next accepted frame starts with the new audio; the cached raw frames
            // are flagged for clearing because their keys belong to the old grid.
            if (_restart) { _base += _x.Count; _x.Clear(); _slot = _base; _lastCode = -1; _rawStale = true; _restart = false; }
            _conv.Push(pcm, markHz, spaceHz, _x);
            if (_run) _pulse.Set();
        }
    }

    /// <summary>Сбросить накопленное прошлое (сменили полосу): декод продолжится с нового звука.</summary>
    public void Skip() { lock (_gate) _restart = true; }

    private void Loop()
    {
        while (_run)
        {
            _pulse.WaitOne(200);
            if (!_run) break;
            try { while (_run && Step(final: false)) { } } catch (Exception ex) { Failed?.Invoke("RED: " + ex.Message); }
        }
    }

    /// <summary>Финал перед остановкой: дожать всё, что уже принято.</summary>
    internal void Finish() { while (Step(final: true)) { } }

    /// <summary>Один шаг декодера под отдельным гейтом.</summary>
    private bool Step(bool final)
    {
        // Step — и в фоне, и финалом из потока страницы: без гейта два шага дублировали
        // буквы у переданного рубежа слота.
        lock (_stepGate) return StepLocked(final);
    }

    private bool StepLocked(bool final)
    {
        float[] win;
        long winStart;
        int slot;
        long snap;
        lock (_gate)
        {
            snap = _slot;
            // Запас вперёд: окно + hop + look; финалу достаточно любого непринятого кадра.
            long end = _base + _x.Count;
            // A normal step needs hop plus look samples past the slot; the final pass goes ahead
            // as long as any sample at or after the slot is unaccepted.
            if (final ? snap >= end : end < snap + _hop + _look) return false;
            // Сгладить всплеск: копим больше одного hop за шаг, не больше MaxMerge.
            slot = final
                ? 1
                : (int)Math.Clamp((end - _look - snap) / _hop, 1L, Math.Max(1, MaxMerge));
            // The window reaches back ctx samples for context, but not past _base, since older
            // samples are already gone.
            winStart = Math.Max(_base, snap - _ctx);
            // The window is clipped to the data actually buffered, so the final pass may run with
            // less than the full look.
            long winEnd = Math.Min(end, snap + (long)slot * _hop + _look);
            // Copying under the lock lets the decoder run without holding _gate, so Push is never
            // blocked by inference.
            win = _x.GetRange((int)(winStart - _base), (int)(winEnd - winStart)).ToArray();   // снимок, без декода под гейтом
        }
        var sw = Stopwatch.GetTimestamp();
        var sb = new StringBuilder();
        if (win.Length >= _net.MinWindow)
        {
            var feats = Features(win, winStart, out int frames);
            // Берём только коды внутри текущего слота; контекст и запас окна лишь помогают декоду.
            foreach (var (fr, code) in _net.Greedy(_net.Codes(feats, frames)))
            {
                long at = winStart + (long)fr * _net.Frame;
                // Codes that land in the context or the lookahead are skipped here; the next
                // window picks up the lookahead part again, so every code is emitted once.
                if (at < snap || at >= snap + (long)slot * _hop) continue;
                // Overlapping windows can report the same code a few frames apart, so a repeat of
                // the same code within _dedup samples is treated as the same character.
                if (code == _lastCode && at - _lastAt < _dedup) continue;
                _lastCode = code; _lastAt = at;
                lock (_gate)
                {
                    // The Baudot decoder keeps shift state, and Clear resets it under _gate, so it
                    // is only pushed to under the same lock.
                    var o = _dec.Push(code);
                    if (o != default && o != '\r') sb.Append(o);
                }
            }
        }
        var stepMs = Stopwatch.GetElapsedTime(sw).TotalMilliseconds;
        lock (_gate)
        {
            _passes++;
            _passMs += stepMs;
            if (slot > 1) _merged++;
            // The slot advances even if the window was too short to decode, so a short window can
            // never stall the loop; a restart in Push meanwhile has already rebased it.
            if (_slot == snap) _slot = snap + (long)slot * _hop;
            // Кадры до _slot - ctx больше не впишутся ни в одно окно;
            // хвост памяти держим равным ctx.
            {
                long retain = _slot - _ctx;
                if (retain > _base) { int cut = (int)Math.Min(retain - _base, _x.Count); _x.RemoveRange(0, cut); _base += cut; }
            }
            if (sb.Length > 0)
            {
                _text.Append(sb);
                // The text is capped by cutting it to the last 4000 characters once it passes
                // 6000.
                if (_text.Length > 6000) _text.Remove(0, _text.Length - 4000);
            }
        }
        // Printed is raised outside both locks, so a handler may read Text or call Clear.
        if (sb.Length > 0) Printed?.Invoke(sb.ToString());
        return true;
    }

    private bool _rawStale;   // полоса перенастроилась: сырьё прошлой сетки чисто
    /// <summary>Признаки сетки: сырьё FFT кэшируется для кадров фиксированных пиксельных номеров,
    /// свежие считаются обычным путём.</summary>
    private float[] Features(float[] win, long start, out int frames)
    {
        lock (_gate) if (_rawStale) { _raw.Clear(); _rawStale = false; }
        // Windows shorter than one analysis window skip the cache and use the plain feature path.
        if (win.Length < _net.Win) return _net.Features(win, out frames);
        frames = _net.FramesFor(win.Length);
        var raws = new List<float[]>(frames);
        for (int f = 0; f < frames; f++)
        {
            // The key is an absolute sample index, so the same frame gives the same key in
            // overlapping windows, as long as start stays on the HopSize grid.
            long key = start + (long)f * _net.HopSize;
            if (!_raw.TryGetValue(key, out var raw))
            {
                raw = new float[_net.Bins];
                _net.RawFrame(win, f * _net.HopSize, raw);
                _raw[key] = raw;
            }
            raws.Add(raw);
        }
        // Old keys are pruned only once the cache grows well past the current frame count, so the
        // scan is not run on every step.
        if (_raw.Count > 2 * frames + 256)    // хвост прошлого: всё меньше `start`
            foreach (var k in _raw.Keys.Where(k => k < start).ToList()) _raw.Remove(k);
        return _net.Normalize(raws);
    }

    public void Dispose()
    {
        // Clearing _run and pulsing wakes Loop right away rather than after its 200 ms wait.
        _run = false;
        _pulse.Set();
        if (_thread.Join(3000)) lock (_gate) _pulse.Dispose();
    }
}
