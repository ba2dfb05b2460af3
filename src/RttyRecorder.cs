namespace Hcc.Module.Rtty;

using System.Globalization;
using System.Text;
using System.Text.Json;

// Keeps the baseband audio of a session together with the text decoded from it,
// and writes both out as a WAV file, a transcript and a JSON sidecar.
internal sealed class RttyRecorder(int rate, int maxSeconds) {
    int _rate = rate;
    public const int DefaultSeconds = 300;

    /// <summary>
    /// Starts with room for 30 s of audio and grows as needed, up to _max.
    /// </summary>
    readonly List<short>       _pcm   = new(rate * 30);
    /// <summary>
    /// The cap is held to 5–600 s. For example, at 8000 Hz with the default 300 s it is 2,400,000
    /// samples.
    /// </summary>
    readonly int               _max   = rate * Math.Clamp(maxSeconds, 5, 600);
    readonly StringBuilder     _text  = new();
    readonly StringBuilder     _word  = new();
    readonly List<(string, double)> _words = [];
    /// <summary>
    /// Holds -1 until the first word starts.
    /// </summary>
    double _wordAt = -1.0;

    public int Rate => _rate;
    public DateTime StartedUtc { get; init; } = DateTime.UtcNow;
    public long  DialHz { get; init; }
    public string Mode  { get; init; } = "";
    public string Keying { get; init; } = "";
    public float MarkHz { get; init; }
    public float SpaceHz { get; init; }
    public float ShiftHz { get; init; }
    public double Baud { get; init; }
    public bool Reverse { get; init; }

    // which decoder produced the text, and the RF frequency of the tracked mark
    public string Engine { get; init; } = "";
    public long MarkRfHz { get; init; }

    public double Seconds { get { lock (_pcm) { return (double)_pcm.Count / _rate; } } }
    public bool   Full    { get { lock (_pcm) { return _pcm.Count >= _max; } } }

    // the baseband, as the loop fed it: one short per sample, up to the cap
    public void Push(ReadOnlySpan<short> pcm) {
        lock (_pcm) {
            // Samples past the cap are dropped without notice. A push that straddles the cap keeps
            // only its head.
            int room = _max - _pcm.Count;
            if (room <= 0) return;

            foreach (short v in pcm[..Math.Min(room, pcm.Length)]) _pcm.Add(v);
        }
    }

    // the decoded text, split into words stamped with the time they started
    public void AddText(string printed) {
        if (string.IsNullOrEmpty(printed)) return;
        // The stamp is the audio length when the text arrives, so it trails the signal by the
        // decoder's delay.
        double at = Seconds;                                    // near enough, where the words came

        lock (_text) {
            _text.Append(printed);
            foreach (char c in printed) {
                if (char.IsWhiteSpace(c)) {
                    // Runs of whitespace close one word and never add empty words.
                    if (_word.Length > 0) _words.Add((_word.ToString(), _wordAt));
                    _word.Clear();
                } else {
                    if (_word.Length == 0) _wordAt = at;
                    _word.Append(c);
                }
            }
        }
    }

    public string                                    Text  { get { lock (_text)  return _text.ToString(); } }
    public IReadOnlyList<(string Word, double At)>  Words { get { lock (_text)  return [.. _words]; } }

    // the word still being made, not closed by whitespace yet
    public string Pending { get { lock (_text) return _word.ToString(); } }

    // writes the WAV, the transcript and the JSON sidecar next to each other;
    // less than a second of audio writes nothing and returns an empty path
    public string Save(string folder, double afcHz, double quality) {
        // The buffer is copied under the lock so that file writing does not block Push.
        short[] pcm; lock (_pcm) pcm = [.. _pcm];
        if (pcm.Length < _rate) return "";
        Directory.CreateDirectory(folder);
        string name = Name, path = Path.Combine(folder, name + ".wav");

        using (var f = File.Create(path))
        using (var w = new BinaryWriter(f, Encoding.ASCII)) {
            // This writes a 44-byte header for 16-bit mono PCM. For example, 10 s at 8000 Hz gives
            // n = 160000, RIFF size 160036, byte rate 16000 and block align 2.
            int n = pcm.Length * 2;
            w.Write("RIFF"u8); w.Write(36 + n);
        w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
            w.Write(_rate); w.Write(_rate * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(n);
            foreach (short v in pcm) w.Write(v);
        }
        // Rounded to one decimal so it matches the transcript header.
        double seconds = Math.Round((double)pcm.Length / _rate, 1);

        File.WriteAllText(Path.Combine(folder, name + ".copia.txt"), CopiaText(seconds), new UTF8Encoding(false));

        var meta = new {
            when    = StartedUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture),
            seconds,
            rate    = _rate,
            dialHz  = DialHz,
            markHz  = MarkRfHz,
            mode    = Mode,
            keying  = Keying,
            mark    = MarkHz,
            space   = SpaceHz,
            shift   = ShiftHz,
            baud    = Baud,
            reverse = Reverse,
            engine  = Engine,
            afcHz   = Math.Round(afcHz, 1),
            quality = Math.Round(quality, 2),
            copia   = Line(Text),
            pending = Pending,
        };
        File.WriteAllText(Path.Combine(folder, name + ".json"),
            JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        return path;
    }

    // ---- name --------------------------------------------------------------

    // named for when it started and the mark's RF frequency in kHz
    public string Name => StartedUtc.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + "-" +
                          (MarkRfHz / 1000.0).ToString("0.00", CultureInfo.InvariantCulture).Replace('.', '_');

    // paste-ready: one line, whitespace runs collapsed to single spaces
    internal static string Line(string text) =>
        string.Join(' ', (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    // the transcript with when each word started; a word still being made is listed apart
    internal string CopiaText(double seconds) {
        var inv = CultureInfo.InvariantCulture;
        var sb  = new StringBuilder();

        sb.Append("# ").Append(StartedUtc.ToString("yyyy-MM-dd HH:mm:ss", inv)).Append("Z  ")
          .Append((MarkRfHz / 1000.0).ToString("0.00", inv)).Append(" kHz  ")
          .Append(Mode.Length > 0 ? Mode : "?").Append("  ")
          .Append(Keying.ToUpperInvariant()).Append(Reverse ? " REV" : "").Append("  ")
          .Append(Engine).Append("  ")
          .Append(MarkHz.ToString("0", inv)).Append('/').Append(SpaceHz.ToString("0", inv)).Append(" Hz  ")
          .Append(ShiftHz.ToString("0", inv)).Append(" Hz shift  ")
          .Append(Baud.ToString("0.##", inv)).Append(" Bd  ")
          .Append(seconds.ToString("0.0", inv)).Append(" s").Append('\n');

        sb.Append(Line(Text)).Append('\n');
        // Each line is the start time in seconds, right-aligned to 6 characters, then the word.
        foreach (var (word, at) in Words) sb.Append(at.ToString("0.0", inv).PadLeft(6)).Append("  ").Append(word).Append('\n');
        string pending = Pending;
        if (pending.Length > 0) sb.Append("# pendiente: ").Append(pending).Append('\n');

        return sb.ToString();
    }
}
