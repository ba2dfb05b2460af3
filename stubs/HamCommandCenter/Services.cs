// Stand-in for the host program's services as a desk module sees them: its settings, the station,
// the log, the map, the panel's refresh and the log book. Kept in memory.
namespace HamCommandCenter.Modules;

public sealed class HostServices
{
    public ModuleStore Store { get; } = new();
    public StationInfo Info { get; } = new();
    public HostLog Log { get; } = new();
    public HostMap Map { get; } = new();
    public Radio Radio { get; } = new();
    public LogBook Book { get; }

    public HostServices() => Book = new LogBook(Radio.Bands);

    /// <summary>The host's translations: none here, so the fallback.</summary>
    public string T(string key, string fallback) => fallback;

    public string LastFlash = "";
    /// <summary>The module's panel has something new to show; there is no panel here.</summary>
    public void Changed() { }
    public void Flash(string text) { LastFlash = text; Log.Info("flash: " + text); }
    public void Status(string text) => Log.Info("status: " + text);
}

/// <summary>The module's own settings.</summary>
public sealed class ModuleStore
{
    readonly Dictionary<string, string> _values = new();
    public string Get(string key, string fallback) { lock (_values) return _values.TryGetValue(key, out var v) ? v : fallback; }
    public void Set(string key, string value) { lock (_values) _values[key] = value; }
}

public sealed class StationInfo
{
    public string MyCall { get; set; } = "";
    public string MyGrid { get; set; } = "";
    public string DataRoot { get; set; } = Path.Combine(Path.GetTempPath(), "hcc");
}

public sealed class HostLog
{
    public TextWriter Out { get; set; } = TextWriter.Null;
    public void Info(string text) => Out.WriteLine("info: " + text);
    public void Warn(string text) => Out.WriteLine("warn: " + text);
}

public sealed class HostMap
{
    /// <summary>Centres the host's map on a station; there is no map here.</summary>
    public void Focus(string call, string? grid) { }
}

public sealed class QsoDraft
{
    public string Call { get; init; } = "";
    public long FreqHz { get; init; }
    public string Mode { get; init; } = "";
    public string RstSent { get; init; } = "";
    public string RstRcvd { get; init; } = "";
    public DateTimeOffset StartUtc { get; init; }
    public DateTimeOffset EndUtc { get; init; }
    public string Name { get; init; } = "";
    public string Comment { get; init; } = "";
}

public enum LogStatus { Logged, Queued, Duplicate, Off, Failed }

public sealed record LogResult(LogStatus Status, string Text)
{
    public bool Ok => Status is LogStatus.Logged or LogStatus.Queued or LogStatus.Duplicate;
}

public sealed record Need(bool Ready, string Entity, bool NewEntity, bool NewBand, bool NewSlot, bool NewCall);

/// <summary>The station's log book, in memory. The entity of a call is its prefix up to the
/// first run of digits.</summary>
public sealed class LogBook(BandPlan bands)
{
    readonly List<(QsoDraft Qso, string Band)> _qsos = new();
    public bool Ready { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public IReadOnlyList<QsoDraft> Qsos { get { lock (_qsos) return _qsos.Select(q => q.Qso).ToArray(); } }

    static string Entity(string call)
    {
        int i = 0;
        while (i < call.Length && !char.IsDigit(call[i])) i++;
        while (i < call.Length && char.IsDigit(call[i])) i++;
        return call[..i].ToUpperInvariant();
    }

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    public bool Worked(string call, string band, string mode)
    {
        lock (_qsos) return _qsos.Any(q => Same(q.Qso.Call, call) && Same(q.Band, band) && Same(q.Qso.Mode, mode));
    }

    public Need Needed(string call, string? band, string mode, string? grid)
    {
        string entity = Entity(call);
        lock (_qsos)
        {
            var same = _qsos.Where(q => Entity(q.Qso.Call) == entity).ToList();
            bool onBand = band != null && same.Any(q => Same(q.Band, band));
            bool inSlot = band != null && same.Any(q => Same(q.Band, band) && Same(q.Qso.Mode, mode));
            return new Need(Ready, entity, same.Count == 0, band != null && !onBand, band != null && !inSlot,
                !_qsos.Any(q => Same(q.Qso.Call, call)));
        }
    }

    public Task<LogResult> WriteAsync(QsoDraft qso, CancellationToken ct)
    {
        if (!Enabled) return Task.FromResult(new LogResult(LogStatus.Off, ""));
        string band = bands.NameOf(qso.FreqHz);
        lock (_qsos)
        {
            if (_qsos.Any(q => Same(q.Qso.Call, qso.Call) && q.Band == band && Same(q.Qso.Mode, qso.Mode)))
                return Task.FromResult(new LogResult(LogStatus.Duplicate, ""));
            _qsos.Add((qso, band));
        }
        return Task.FromResult(new LogResult(LogStatus.Logged, ""));
    }
}
