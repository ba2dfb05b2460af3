// Stand-in for the host's radio and sound card (a device, not rebuilt here): the CAT link, the band
// plan, the received audio and its AF line, the transmit drive and audio, and the PTT line.
namespace HamCommandCenter.Modules;

public sealed class Radio
{
    public BandPlan Bands { get; } = new();
    public PttLine Ptt { get; }
    public RadioCat Cat { get; }
    public RadioAudio Audio { get; } = new();
    public AfFeed Af { get; }
    public TxDrive TxDrive { get; } = new();
    public HostClock Clock { get; } = new();

    public Radio()
    {
        Cat = new RadioCat(Bands);
        Ptt = new PttLine(Cat);
        Cat.Ptt = Ptt;
        Af = new AfFeed(Audio);
    }
}

public sealed class HostClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

/// <summary>The radio as CAT sees it: dial, mode and link.</summary>
public sealed class RadioCat(BandPlan bands)
{
    internal PttLine Ptt = null!;
    public long FreqHz { get; set; }
    public string Mode { get; set; } = "USB";
    public bool Connected { get; set; } = true;

    public async Task HaltIfRadiatingAsync()
    {
        if (Ptt.Keyed is { } id) await Ptt.ReleaseAsync(id).ConfigureAwait(false);
    }

    /// <summary>Dial for AFSK: a data sideband is set unless one already is. No filter is modelled,
    /// so the width is not kept.</summary>
    public Task<string> TuneDataAsync(long hz, int width)
    {
        if (!Connected) return Task.FromResult("CAT: the radio is not connected");
        FreqHz = hz;
        if (Mode.ToUpperInvariant() is not ("USB" or "LSB" or "PKTUSB" or "PKTLSB")) Mode = "PKTUSB";
        return Task.FromResult("");
    }

    public Task<string> TuneWorkAsync(long hz, string mode, int width)
    {
        if (!Connected) return Task.FromResult("CAT: the radio is not connected");
        FreqHz = hz;
        Mode = mode;
        return Task.FromResult("");
    }

    /// <summary>The host's dial display; there is none here.</summary>
    public void ShowDial(long hz, string? mode) { }

    public bool IsAmateurHz(long hz) => bands.NameOf(hz).Length > 0;
}

/// <summary>A small HF band plan: band edges and the RTTY segment's dial, 0 where the band has
/// none.</summary>
public sealed class BandPlan
{
    static readonly (string Name, long Lo, long Hi, long RttyHz)[] Plan =
    [
        ("160m", 1_800_000, 2_000_000, 0),
        ("80m", 3_500_000, 4_000_000, 3_580_000),
        ("60m", 5_351_500, 5_366_500, 0),
        ("40m", 7_000_000, 7_300_000, 7_080_000),
        ("30m", 10_100_000, 10_150_000, 10_140_000),
        ("20m", 14_000_000, 14_350_000, 14_080_000),
        ("17m", 18_068_000, 18_168_000, 18_100_000),
        ("15m", 21_000_000, 21_450_000, 21_080_000),
        ("12m", 24_890_000, 24_990_000, 24_920_000),
        ("10m", 28_000_000, 29_700_000, 28_080_000),
    ];

    public IEnumerable<string> Bands => Plan.Select(b => b.Name);

    public long DialHz(string band, string mode) =>
        string.Equals(mode, "RTTY", StringComparison.OrdinalIgnoreCase)
            ? Plan.FirstOrDefault(b => b.Name == band).RttyHz : 0;

    public string NameOf(long hz) => Plan.FirstOrDefault(b => hz >= b.Lo && hz <= b.Hi).Name ?? "";
}

/// <summary>The received audio's spectrum: Level bytes 0..255 from 0 Hz up to HighHz.</summary>
public sealed record AfLine(byte[] Level, int HighHz);

public sealed class AfFeed(RadioAudio audio)
{
    const int N = 4800, Bins = 400;          // 10 Hz a bin at 48 kHz, up to 4000 Hz
    static readonly double[] Cos = Enumerable.Range(0, N).Select(m => Math.Cos(2 * Math.PI * m / N)).ToArray();
    int _requests;
    long _at = -1;
    AfLine? _line;

    public IDisposable Request(string id)
    {
        Interlocked.Increment(ref _requests);
        return new Release(() => Interlocked.Decrement(ref _requests));
    }

    public bool Available => Volatile.Read(ref _requests) > 0 && audio.Heard > 0;

    /// <summary>The spectrum of the last 0.1 s heard, Hann windowed; -120..0 dBFS gives 0..255.</summary>
    public AfLine? Latest
    {
        get
        {
            if (!Available) return null;
            var (x, at) = audio.Recent(N);
            lock (this)
            {
                if (at == _at && _line != null) return _line;
                var level = new byte[Bins];
                var w = new double[N];
                for (int n = 0; n < N; n++) w[n] = x[n] * (0.5 - 0.5 * Cos[n]);
                for (int k = 0; k < Bins; k++)
                {
                    double re = 0, im = 0;
                    for (int n = 0; n < N; n++)
                    {
                        int m = k * n % N;
                        re += w[n] * Cos[m]; im -= w[n] * Cos[(m + 3 * N / 4) % N];
                    }
                    double amp = Math.Sqrt(re * re + im * im) / (N / 4.0) / 32768.0;
                    double db = 20 * Math.Log10(amp + 1e-9);
                    level[k] = (byte)Math.Clamp(Math.Round((db + 120) * 255 / 120), 0, 255);
                }
                _at = at;
                return _line = new AfLine(level, Bins * 48000 / N);
            }
        }
    }

    sealed class Release(Action release) : IDisposable
    {
        int _done;
        public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) release(); }
    }
}

public sealed class TxDrive
{
    int _level = 50;
    public event Action<int>? LevelChanged;
    public bool Auto { get; set; }
    public int Level
    {
        get => _level;
        set { _level = Math.Clamp(value, 0, 100); LevelChanged?.Invoke(_level); }
    }
    /// <summary>Which desk drives the level; one desk runs here, so there is nothing to switch.</summary>
    public void Use(string id, bool on) { }
}

/// <summary>The sound card: received 48 kHz audio goes to every attached sink; transmit audio at
/// 12 kHz is kept as it would have been played, so the host can write it to a file.</summary>
public sealed class RadioAudio
{
    readonly Dictionary<string, IRxSink> _sinks = new();
    readonly short[] _ring = new short[48000];
    long _heard;
    readonly List<short> _tx = new();
    long _txEndTick;

    public bool IsOpen { get; private set; }
    public long Heard => Interlocked.Read(ref _heard);

    public void Attach(string id, IRxSink sink, bool hearTx) { lock (_sinks) _sinks[id] = sink; }
    public void Detach(string id) { lock (_sinks) _sinks.Remove(id); }

    public string EnsureOpen() { IsOpen = true; return ""; }

    /// <summary>The host hands over one block of received audio.</summary>
    public void Receive(ReadOnlySpan<short> pcm48)
    {
        lock (_ring)
            foreach (short s in pcm48) _ring[_heard++ % _ring.Length] = s;
        IRxSink[] sinks;
        lock (_sinks) sinks = _sinks.Values.ToArray();
        foreach (var sink in sinks) sink.OnRx(pcm48, RxSource.Received);
    }

    internal (short[] Samples, long At) Recent(int n)
    {
        var x = new short[n];
        lock (_ring)
        {
            for (int i = 0; i < n; i++)
            {
                long at = _heard - n + i;
                x[i] = at < 0 ? (short)0 : _ring[at % _ring.Length];
            }
            return (x, _heard);
        }
    }

    public void WriteTx12k(ReadOnlySpan<short> pcm12)
    {
        lock (_tx)
        {
            _tx.AddRange(pcm12.ToArray());
            long now = Environment.TickCount64;
            _txEndTick = Math.Max(now, _txEndTick) + pcm12.Length * 1000L / 12000;
        }
    }

    /// <summary>Drops what was written but not yet played.</summary>
    public void CancelTx()
    {
        lock (_tx)
        {
            long ahead = _txEndTick - Environment.TickCount64;
            if (ahead <= 0) return;
            int drop = (int)Math.Min(_tx.Count, ahead * 12000 / 1000);
            _tx.RemoveRange(_tx.Count - drop, drop);
            _txEndTick = Environment.TickCount64;
        }
    }

    /// <summary>Everything played on transmit so far, at 12 kHz.</summary>
    public short[] Transmitted { get { lock (_tx) return _tx.ToArray(); } }
}

/// <summary>The PTT line: a key holds for the time asked and then drops by itself.</summary>
public sealed class PttLine(RadioCat cat)
{
    CancellationTokenSource? _hold;
    public string? Keyed { get; private set; }
    /// <summary>The id whose PTT dropped, and why.</summary>
    public event Action<string, string>? Dropped;

    public Task<string> KeyAsync(string id, TimeSpan hold)
    {
        if (!cat.Connected) return Task.FromResult("PTT: the radio is not connected");
        var cts = new CancellationTokenSource();
        Interlocked.Exchange(ref _hold, cts)?.Cancel();
        Keyed = id;
        _ = Task.Delay(hold, cts.Token).ContinueWith(t =>
        {
            if (t.IsCanceled || Interlocked.CompareExchange(ref _hold, null, cts) != cts) return;
            Keyed = null;
            Dropped?.Invoke(id, "PTT hold ran out");
        });
        return Task.FromResult("");
    }

    public Task ReleaseAsync(string id)
    {
        if (Keyed == id) { Interlocked.Exchange(ref _hold, null)?.Cancel(); Keyed = null; }
        return Task.CompletedTask;
    }
}
