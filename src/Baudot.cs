/*
 * Converts between text and 5-bit teleprinter codes, whose meaning depends on a letters/figures
 * shift. Encode inserts FIGS or LTRS only when the next character needs the other row.
 * BaudotDecoder keeps the same shift across Push calls, and both unshift to letters on space when
 * usos is set.
 */
using System.Text;

namespace Hcc.Module.Rtty;

public static class Baudot
{
    public const int Null = 0b00000, Lf = 0b00010, Space = 0b00100;
    public const int Cr = 0b01000, Figs = 0b11011, Ltrs = 0b11111;

    const string LetterRow = "\0E\nA SIU\rDRJNFCKTZLWHYPQOBG\0MXV\0";
    const string FigureRow = "\03\n- \u0007" + "87\r$4',!:(5\")2#6019?&\0./;\0";

    /// <summary>
    /// The code indexes the chosen row directly; anything outside 0..31 yields '\0'.
    /// </summary>
    public static char Char(int code, bool figures) =>
        code is >= 0 and <= Ltrs ? (figures ? FigureRow : LetterRow)[code] : '\0';

    /// <param name="usos">Unshift on space: every space returns the shift to letters.</param>
    public static List<int> Encode(string text, bool usos = true)
    {
        var o = new List<int>();
        // With usos, "1 A" encodes as 27, 23, 4, 3, with no LTRS before A because the space
        // already unshifted.
        bool fig = false;                         // after LTRS
        foreach (char c in text ?? "")
        {
            char up = char.ToUpperInvariant(c);
            if (up == ' ') { o.Add(Space); if (usos) fig = false; continue; }
            if (up == '\r') { o.Add(Cr); continue; }
            if (up == '\n') { o.Add(Lf); continue; }
            int i = Find(LetterRow, up);
            if (i > 0)
            {
                if (fig) { o.Add(Ltrs); fig = false; }
                o.Add(i);
                continue;
            }
            int j = Find(FigureRow, up);
            if (j > 0)
            {
                if (!fig) { o.Add(Figs); fig = true; }
                o.Add(j);
            }
            // else unsupported: dropped
        }
        return o;
    }

    /// <summary>True if the character can be sent in the 5-bit code.</summary>
    public static bool CanSend(char raw)
    {
        char c = char.ToUpperInvariant(raw);
        return c is '\n' or '\r' or ' ' || Find(LetterRow, c) > 0 || Find(FigureRow, c) > 0;
    }

    static int Find(string row, char ch)
    {
        if (ch is '\0' or '\a' or '\n' or '\r' or ' ') return -1;
        // Scans codes 1 to 30 and skips FIGS, so shift and null codes are never returned as
        // characters; control characters and space are rejected first because they sit in both
        // rows.
        for (int i = 1; i < Ltrs; i++)
            if (i != Figs && row[i] == ch) return i;
        return -1;
    }

    /// <summary>Spell a word with the shift toggled.</summary>
    public static string OtherCase(string word)
    {
        var sb = new StringBuilder(word.Length);
        foreach (char c in word)
        {
            char up = char.ToUpperInvariant(c);
            int l = Find(LetterRow, up);
            int f = Find(FigureRow, up);
            // Each character keeps its code and swaps rows, trying the letters row first, so "E1"
            // becomes "3Q"; characters in neither row pass through uppercased.
            char o = l > 0 ? FigureRow[l] : f > 0 ? LetterRow[f] : up;
            sb.Append(o is '\0' or '\a' ? '?' : o);
        }
        return sb.ToString();
    }
}

/// <summary>Streaming 5-bit decoder with ITA2 shift state.</summary>
public sealed class BaudotDecoder
{
    readonly bool usos;
    public bool Figures { get; private set; }

    public BaudotDecoder(bool usos = true) => this.usos = usos;

    public void Reset() => Figures = false;

    /// <summary>
    /// Returns '\0' for shifts, null, BEL and out-of-range codes, so callers must skip '\0'; the
    /// shift persists until Reset.
    /// </summary>
    public char Push(int code)
    {
        switch (code)
        {
            case Baudot.Ltrs: Figures = false; return '\0';
            case Baudot.Figs: Figures = true;  return '\0';
            case Baudot.Null: return '\0';
            case Baudot.Space:
                // Unshift on space: a space returns to letters.
                if (usos) Figures = false;
                return ' ';
            default:
                char c = Baudot.Char(code, Figures);
                return c == '\a' ? '\0' : c;        // BEL isn't printable
        }
    }
}
