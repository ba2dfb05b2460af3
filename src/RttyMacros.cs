using System.Text.RegularExpressions;
namespace Hcc.Module.Rtty;

/// <summary>One macro button: what the key shows, what it sends.</summary>
/// <param name="Label">At most 8 characters displayed on the key.</param>
/// <param name="Text">Macro text; may reference operator fields.</param>
public sealed record RttyMacro(string Label, string Text);

/// <summary>A predefined key layout for one operating kind (QSO, DX, contest).</summary>
public sealed record RttyMacroSet(string Id, string Name, RttyMacro[] Keys);

/// <summary>Pure macro logic: eight-slot storage normalization, field expansion, and
/// send-time warnings.</summary>
public static partial class RttyMacros
{
    /// <summary>Keys per bank.</summary>
    public const int Count = 8;

    /// <summary>The key layouts the operator chooses from.</summary>
    public static IReadOnlyList<RttyMacroSet> Sets { get; } = new[]
    {
        new RttyMacroSet("qso", "QSO", new[]
        {
            new RttyMacro("CQ", "CQ CQ CQ DE {MYCALL} {MYCALL} {MYCALL} K"),
            new RttyMacro("CALL", "{CALL} DE {MYCALL} {MYCALL} K"),
            new RttyMacro("RST", "{CALL} DE {MYCALL} UR RST {RST} {RST} BK"),
            new RttyMacro("TU", "{CALL} TU 73 DE {MYCALL} SK"),
            new RttyMacro("MY", "{MYCALL} {MYCALL}"),
            new RttyMacro("AGN", "AGN AGN"),
            new RttyMacro("QRZ", "QRZ? DE {MYCALL} K"),
            new RttyMacro("RY", "RYRYRYRYRYRYRYRYRYRY DE {MYCALL}")
        }),
        new RttyMacroSet("dx", "DX", new[]
        {
            new RttyMacro("CQ", "CQ DX DE {MYCALL} {MYCALL} K"),
            new RttyMacro("599", "{CALL} {RST} {RST}"),
            new RttyMacro("TU", "TU {MYCALL} QRZ"),
            new RttyMacro("MY", "{MYCALL} {MYCALL}"),
            new RttyMacro("HIS", "{CALL}"),
            new RttyMacro("AGN", "AGN AGN"),
            new RttyMacro("QRZ", "QRZ? {MYCALL}"),
            new RttyMacro("UP", "UP UP")
        }),
        new RttyMacroSet("test", "TEST", new[]
        {
            new RttyMacro("CQ", "CQ TEST {MYCALL} {MYCALL} CQ"),
            new RttyMacro("EXCH", "{CALL} {RST} {EXCH} {EXCH}"),
            new RttyMacro("TU", "{CALL} TU {MYCALL} CQ"),
            new RttyMacro("MY", "{MYCALL} {MYCALL}"),
            new RttyMacro("HIS", "{CALL}"),
            new RttyMacro("AGN", "AGN AGN"),
            new RttyMacro("NR?", "NR? NR?"),
            new RttyMacro("S&P", "TU {RST} {EXCH} {EXCH}")
        })
    };

    /// <summary>A set by id; QSO when unknown.</summary>
    public static RttyMacroSet Set(string id)
        => Sets.FirstOrDefault(s => s.Id.Equals((id ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
            ?? Sets[0];
    /// <summary>Maximum label length; longer ones truncate on display and storage.</summary>
    public const int MaxLabel = 8;

    /// <summary>Maximum text length; the panel caps typing at this bound.</summary>
    public const int MaxText = 200;

    /// <summary>Normalizes stored macro JSON; format errors fall back to defaults for
    /// the whole read, while wrong keys keep their default.</summary>
    public static RttyMacro[] Load(string? json, IReadOnlyList<RttyMacro> defaults)
    {
        // Copying into a new array keeps the caller's defaults unmodified when slots are replaced.
        var keys = defaults.Take(Count).ToArray();              // at most eight
        if (string.IsNullOrWhiteSpace(json)) return keys;
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            // A valid document that is not an array, such as an object or string, yields the
            // defaults unchanged.
            if (doc.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array) return keys;
            var i = 0;
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                // Extra stored entries beyond the default count are ignored, so the result never
                // has more keys than the defaults supplied.
                if (i >= keys.Length) break;
                // A malformed entry keeps its default but still consumes its slot, so later
                // entries stay at their own positions.
                if (el.ValueKind == System.Text.Json.JsonValueKind.Object
                    && el.TryGetProperty("label", out var label)
                    && label.ValueKind == System.Text.Json.JsonValueKind.String
                    && el.TryGetProperty("text", out var text)
                    && text.ValueKind == System.Text.Json.JsonValueKind.String)
                    keys[i] = Clean(label.GetString() ?? "", text.GetString() ?? "", keys[i]);
                i++;
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // Corrupt setting: defaults, nothing else disturbed.
        }
        return keys;
    }

    /// <summary>Serializes at most eight keys for the settings file.</summary>
    public static string Save(IReadOnlyList<RttyMacro> keys)
        => System.Text.Json.JsonSerializer.Serialize(keys.Take(Count)
            .Select(k => new { label = k.Label, text = k.Text }));

    /// <summary>Trim/uppercase/length-bound one key; an empty label keeps the fallback's.</summary>
    public static RttyMacro Clean(string label, string text, RttyMacro fallback)
    {
        // Inner whitespace runs collapse to one space before the length cut, so "  ab   cd "
        // becomes "AB CD" and only then is bounded.
        label = Spaces().Replace((label ?? "").Trim(), " ").ToUpperInvariant();
        text = Spaces().Replace((text ?? "").Trim(), " ").ToUpperInvariant();
        if (label.Length > MaxLabel) label = label[..MaxLabel];
        if (text.Length > MaxText) text = text[..MaxText];
        // Text may end up empty; only the label falls back.
        return new RttyMacro(label.Length > 0 ? label : fallback.Label, text);
    }

    /// <summary>{NAME} → operator value, uppercased; the first blank or unknown field is
    /// named in <paramref name="missing"/> and the whole expansion is then empty.</summary>
    public static string Expand(string? text, IReadOnlyDictionary<string, string> values,
                                out string missing)
    {
        var miss = "";
        var expanded = Token().Replace(text ?? "", m =>
        {
            var name = m.Groups[1].Value.ToUpperInvariant();
            // An unknown name leaves v null, so it is treated exactly like a blank value.
            values.TryGetValue(name, out var v);
            v = (v ?? "").Trim().ToUpperInvariant();
            // Only the first missing field is kept, in text order; for "{CALL} {RST}" with both
            // blank, missing is "CALL".
            if (v.Length == 0 && miss.Length == 0) miss = name;
            return v;
        });
        missing = miss;
        // Any blank or unknown field empties the whole result, so a half-filled message is never
        // sent; whitespace is collapsed only after substitution, which also removes the gap left
        // by a value that trims to nothing.
        return miss.Length > 0 ? "" : Spaces().Replace(expanded, " ").Trim();
    }

    /// <summary>Send-time warnings: 5NN, a dash between digits or fields, and characters
    /// that cannot be sent. Empty when nothing applies.</summary>
    public static string[] Warnings(string? text)
    {
        var t = (text ?? "").ToUpperInvariant();
        var warnings = new List<string>();
        if (t.Contains("5NN", StringComparison.Ordinal)) warnings.Add("5nn");
        if (Dash().IsMatch(t)) warnings.Add("dash");
        // Fields are replaced by a plain letter before the check, so braces and field names are
        // never reported as unsendable characters.
        if (RttyTx.Unsendable(Token().Replace(t, "X")).Length > 0) warnings.Add("badChar");
        return warnings.ToArray();
    }

    /// <summary>A station call for {CALL}: 3–12 characters with at least one digit
    /// and at least one letter.</summary>
    public static bool LooksLikeCall(string? word)
    {
        word = (word ?? "").Trim().ToUpperInvariant();
        // The length bound is checked before the pattern, and the digit and letter tests reject
        // all-letter words like "CQ" or "TEST" and all-digit ones like "599".
        return word.Length is >= 3 and <= 12
            && Call().IsMatch(word)
            && word.Any(char.IsDigit) && word.Any(char.IsLetter);
    }

    /// <summary>
    /// Field names are 1 to 10 ASCII letters; "{MY_CALL}" or a longer name is left as literal text
    /// and never expanded.
    /// </summary>
    [GeneratedRegex(@"\{([A-Za-z]{1,10})\}")]
    private static partial Regex Token();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    /// <summary>
    /// Matches a dash with a digit or a closing brace before it and a digit or an opening brace
    /// after it, so "5-9", "{RST}-{EXCH}" and "1-{EXCH}" warn, while a plain "UP-DOWN" does not.
    /// </summary>
    [GeneratedRegex(@"[0-9}]-[0-9{]")]
    private static partial Regex Dash();

    /// <summary>
    /// Allows at most two slashes, each between alphanumeric parts, so "EA8/DL1ABC/P" passes but a
    /// leading, trailing or doubled slash fails.
    /// </summary>
    [GeneratedRegex(@"^[A-Z0-9]+(/[A-Z0-9]+){0,2}$")]
    private static partial Regex Call();
}
