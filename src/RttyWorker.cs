/*
 * Separates audio intake from a slow consumer. Enqueue copies each chunk into a locked queue and
 * pulses one background thread, which takes chunks one at a time and passes them to the callback
 * outside the lock. When the total queued samples exceed the cap, the oldest chunks are dropped
 * and added to Drops.
 */
namespace Hcc.Module.Rtty;

/// <summary>Одна фоновая очередь для копии: приём звука не ждёт декодера.</summary>
public sealed class RttyWorker : IDisposable
{
    private readonly Queue<short[]> _q = new();
    private readonly object _gate = new();
    private readonly AutoResetEvent _pulse = new(false);
    private readonly Action<short[]> _consume;
    private readonly Thread _thread;
    private readonly int _max;
    private int _queued;
    private bool _busy;
    private volatile bool _run = true;
    private int _drops;
    public int Drops => Volatile.Read(ref _drops);
    public bool Idle { get { lock (_gate) return _q.Count == 0 && !_busy; } }

    public RttyWorker(Action<short[]> consume, int maxSamples)
    {
        _consume = consume;
        // The cap is never below 4800 samples.
        _max = Math.Max(4800, maxSamples);
        _thread = new Thread(Loop) { IsBackground = true, Name = "HCC RTTY copy" };
        _thread.Start();
    }

    public void Enqueue(ReadOnlySpan<short> pcm)
    {
        if (pcm.Length == 0 || !_run) return;
        var arr = pcm.ToArray();
        lock (_gate)
        {
            _q.Enqueue(arr);
            _queued += arr.Length;
            // Живое декодирование важнее полноты: при подъёме показываем свежее, а не историю.
            while (_queued > _max && _q.Count > 1)
            {
                // At least the newest chunk is kept, so one chunk larger than the cap still gets
                // through. For example, with a cap of 4800 and two queued chunks of 3000, the
                // first is dropped.
                var dropped = _q.Dequeue();
                _queued -= dropped.Length;
                Interlocked.Add(ref _drops, dropped.Length);
            }
        }
        try { _pulse.Set(); } catch (ObjectDisposedException) { }
    }

    public void Clear() { lock (_gate) { _q.Clear(); _queued = 0; } }

    private void Loop()
    {
        while (_run)
        {
            short[]? next = null;
            // _busy is set under the same lock as the dequeue, so Idle never reports true while a
            // chunk is being consumed.
            lock (_gate) if (_q.Count > 0) { next = _q.Dequeue(); _queued -= next.Length; _busy = true; }
            if (next == null)
            {
                // The 50 ms timeout lets the loop recheck _run without a pulse.
                try { _pulse.WaitOne(50); } catch (ObjectDisposedException) { break; }
                continue;
            }
            try { _consume(next); }
            catch { }
            finally { lock (_gate) _busy = false; }
        }
    }

    public void Dispose()
    {
        _run = false;
        try { _pulse.Set(); } catch (ObjectDisposedException) { }
        // Dispose skips the join when it runs on the worker thread, so that thread does not wait
        // on itself.
        if (Thread.CurrentThread != _thread) _thread.Join(800);
        _pulse.Dispose();
    }
}
