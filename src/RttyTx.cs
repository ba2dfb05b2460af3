namespace Hcc.Module.Rtty;

/// <summary>Keying конкретного профиля передачи.</summary>
public sealed record RttyKeying(
    double MarkHz,
    double SpaceHz,
    double Baud = RttyTune.DefaultBaud,
    double StopBits = 1.5,
    int Amp = 16000,
    int LeadMs = 150,
    int TailMs = 60,
    double EdgeMs = 4);

public static class RttyTx
{
    public const int SampleRate = 12000;
    private const double RampMs = 5.0;

    /// <summary>Нормализация текста для TX: верхний регистр, схлопнутые пробелы, переводы строк как \n.</summary>
    public static string Clean(string? text)
    {
        var sb = new System.Text.StringBuilder();
        // Пробелы копятся, а выдаётся один, только если дальше идёт символ —
        // иначе хвост пробелов уходил бы целиком.
        var pending = false;
        var t = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Trim();
        foreach (var raw in t)
        {
            var c = char.ToUpperInvariant(raw);
            // A space is held back and only counts once text has already been written, so leading
            // and repeated spaces vanish.
            if (c is '\t' or ' ') { pending = sb.Length > 0; continue; }   // leading и повторы не нужны
            // A held space is written only between two non-newline characters, so no space ends up
            // next to a line break.
            if (pending && c != '\n' && sb[^1] != '\n') sb.Append(' ');    // пробел перед CRLF не кладём
            pending = false;
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>Символы, которых нет в Baudot (после Clean), без повторов.</summary>
    public static string Unsendable(string? text)
        => new(Clean(text).Where(c => !Baudot.CanSend(c)).Distinct().ToArray());

    /// <summary>Коды тела с CRLF и переключениями FIGS/LTRS.</summary>
    private static List<int> Body(string clean) => Baudot.Encode(clean.Replace("\n", "\r\n"), true);

    /// <summary>Вступление LTRS LTRS CR LF, Baudot-тело, завершающий пробел.</summary>
    public static List<int> Codes(string? text)
    {
        // Progress counts exactly 4 codes for the preamble.
        var codes = new List<int> { Baudot.Ltrs, Baudot.Ltrs, Baudot.Cr, Baudot.Lf };
        codes.AddRange(Body(Clean(text)));
        codes.Add(Baudot.Space);
        return codes;
    }

    /// <summary>
    /// Each code is one start bit, five data bits and then the stop bits. At 45.45 baud with 1.5
    /// stop bits, one code takes 7.5 × 1000 / 45.45 ≈ 165 ms.
    /// </summary>
    private static double CodeMs(RttyKeying key) => (5 + 1 + key.StopBits) * 1000.0 / key.Baud;

    public static int DurationMs(string? text, RttyKeying key)
        => (int)Math.Ceiling(key.LeadMs + Codes(text).Count * CodeMs(key) + key.TailMs);

    public static List<(int chars, double atSec)> Progress(string? text, RttyKeying key)
    {
        var clean = Clean(text);
        var list = new List<(int, double)>(clean.Length);
        // leader + вступление из 4 кодов; префикс clean идёт с того же места потока кодов
        double head = key.LeadMs + 4 * CodeMs(key);
        for (int i = 1; i <= clean.Length; i++)
            list.Add((i, (head + Body(clean[..i]).Count * CodeMs(key)) / 1000.0));
        return list;
    }

    public static short[] Render(string? text, RttyKeying key) => Render(Codes(text), key);

    public static short[] Render(IReadOnlyList<int> codes, RttyKeying key)
    {
        double spb = SampleRate / key.Baud;
        double headLen = key.LeadMs * SampleRate / 1000.0;
        double total = headLen + codes.Count * (6 + key.StopBits) * spb + key.TailMs * SampleRate / 1000.0;
        int n = (int)Math.Ceiling(total);
        var mark = new bool[n];
        double pos = 0;
        void Run(bool isMark, double samples)
        {
            // The position is kept as a double and rounded at each edge, so fractional bit lengths
            // do not build up drift. Example: at 12000/45.45, a bit is about 264.03 samples.
            int a = (int)Math.Round(pos); pos += samples;
            int b = Math.Min(n, (int)Math.Round(pos));
            for (int i = a; i < b; i++) mark[i] = isMark;
        }
        Run(true, key.LeadMs * SampleRate / 1000.0);
        foreach (var code in codes)
        {
            Run(false, spb);
            for (int i = 0; i < 5; i++) Run((code >> i & 1) == 1, spb);
            Run(true, key.StopBits * spb);
        }
        // The rest of the buffer after the last code stays mark, and that covers the tail.
        Run(true, n - pos);

        // Полоса линии: короткая FIR-свёртка бинарного keying с нормированным окном.
        int e = Math.Max(1, (int)Math.Round(key.EdgeMs * SampleRate / 1000.0)) | 1;
        var taps = new double[e]; double sum = 0;
        for (int i = 0; i < e; i++) { taps[i] = 0.5 - 0.5 * Math.Cos(2 * Math.PI * (i + 1) / (e + 1)); sum += taps[i]; }
        int half = e / 2;

        // Огибающая 5 мс по краям посылки.
        int rampN = Math.Max(1, (int)Math.Round(RampMs * SampleRate / 1000.0));
        var s = new short[n];
        double phase = 0;
        for (int p = 0; p < n; p++)
        {
            double m = 0;
            for (int i = 0; i < e; i++)
            {
                // Indices are clamped, so the edges repeat the first and last keying state rather
                // than reading zeros.
                int idx = Math.Clamp(p + i - half, 0, n - 1);
                if (mark[idx]) m += taps[i];
            }
            m /= sum;
            // m runs from 0 to 1, so the frequency glides from space to mark over the edge instead
            // of jumping.
            double freq = key.SpaceHz + (key.MarkHz - key.SpaceHz) * m;
            phase += 2 * Math.PI * freq / SampleRate;
            if (phase > Math.PI) phase -= 2 * Math.PI;   // angle wrap держит double прецизионным
            double env = p < rampN ? 0.5 - 0.5 * Math.Cos(Math.PI * p / rampN)
                : p >= n - rampN ? 0.5 - 0.5 * Math.Cos(Math.PI * (n - 1 - p) / rampN) : 1.0;
            s[p] = (short)Math.Round(Math.Clamp(key.Amp, 0, 32767) * env * Math.Sin(phase));
        }
        return s;
    }
}
