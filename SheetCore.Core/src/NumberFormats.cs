/*
 * Maps built-in format ids to codes, lists the dialog presets, and edits or classifies format
 * codes. A preset carries either a built-in id with an empty code or -1 with a custom code, which
 * NumberFormatPreview.Format resolves by preferring a non-empty code. ChangeDecimals edits each
 * ';' section separately, after quoted text, escapes and bracketed parts are skipped.
 */
using System.Globalization;
using System.Text;

namespace SheetCore.Core;

/// <summary>Built-in number format presets + code/decimal manipulation.</summary>
public sealed record NumberFormatPreset(string Name, int Id, string Code)
{
    public override string ToString() => Name;
}

public static class NumberFormats
{
    public const string General = "General";

    /// <summary>Standard built-in format codes (cells store only the id).</summary>
    private static readonly Dictionary<int, string> BuiltIn = new()
    {
        [0] = "General",
        [1] = "0",
        [2] = "0.00",
        [3] = "#,##0",
        [4] = "#,##0.00",
        [9] = "0%",
        [10] = "0.00%",
        [11] = "0.00E+00",
        [12] = "# ?/?",
        [13] = "# ??/??",
        [14] = "dd.mm.yyyy",
        [15] = "d-mmm-yy",
        [16] = "d-mmm",
        [17] = "mmm-yy",
        [18] = "h:mm AM/PM",
        [19] = "h:mm:ss AM/PM",
        [20] = "h:mm",
        [21] = "h:mm:ss",
        [22] = "dd.mm.yyyy h:mm",
        [37] = "#,##0 ;(#,##0)",
        [38] = "#,##0 ;[Red](#,##0)",
        [39] = "#,##0.00;(#,##0.00)",
        [40] = "#,##0.00;[Red](#,##0.00)",
        [45] = "mm:ss",
        [46] = "[h]:mm:ss",
        [47] = "mmss.0",
        [48] = "##0.0E+0",
        [49] = "@",
    };

    /// <summary>Built-in code for a stored format id (unknown ids fall back to General).</summary>
    public static string BuiltInFormatCode(int id) =>
        BuiltIn.TryGetValue(id, out var code) ? code : General;

    /// <summary>Built-in id whose code equals <paramref name="code"/>, or -1.</summary>
    public static int FindBuiltInId(string code)
    {
        // All codes in the table are distinct, so at most one id matches; "general" in any case
        // gives 0.
        foreach (var kv in BuiltIn)
            if (string.Equals(kv.Value, code, StringComparison.OrdinalIgnoreCase)) return kv.Key;
        return -1;
    }

    /// <summary>The preset list of the format dialog, in display order.</summary>
    public static readonly NumberFormatPreset[] Presets =
    {
        new("Standard", 0, ""),
        new("Zahl", 4, ""),
        new("Ganzzahl", 3, ""),
        new("Währung (€)", -1, "#,##0.00 \"€\""),
        new("Buchhaltung", -1, "_-* #,##0.00 \"€\"_-;-* #,##0.00 \"€\"_-;_-* \"-\"?? \"€\"_-;_-@_-"),
        new("Datum (kurz)", 14, ""),
        new("Datum (lang)", -1, "dddd, d. mmmm yyyy"),
        new("Uhrzeit", 21, ""),
        new("Datum + Uhrzeit", 22, ""),
        new("Prozent", 10, ""),
        new("Bruch", 12, ""),
        new("Wissenschaftlich", 11, ""),
        new("Text", 49, ""),
    };

    /// <summary>Change the displayed decimal places of a format code by
    /// ±<paramref name="delta"/>.</summary>
    public static string ChangeDecimals(string code, int delta, double? sampleValue = null)
    {
        // General has no placeholders to edit, so it is replaced by a fixed code. Its decimal
        // count is the sample's decimals (at most ten) plus delta: sample 3.14159 with +1 gives
        // baseline 5 and 0.000000. With no sample, delta -1 or 0 gives "0".
        if (IsGeneral(code))
        {
            int baseline = 0;
            if (sampleValue is { } v)
            {
                string s = v.ToString("0.##########", CultureInfo.InvariantCulture);
                int dot = s.IndexOf('.');
                baseline = dot < 0 ? 0 : s.Length - dot - 1;
            }
            int d = Math.Max(0, baseline + delta);
            return d == 0 ? "0" : "0." + new string('0', d);
        }
        if (IsText(code) || IsDateTime(code)) return code;   // nothing sensible to change
        // Sections are edited independently and rejoined with ';': #,##0.00;(#,##0.00) with +1
        // becomes #,##0.000;(#,##0.000).
        var sections = SplitSections(code);
        for (int idx = 0; idx < sections.Count; idx++)
            sections[idx] = ChangeSectionDecimals(sections[idx], delta);
        return string.Join(";", sections);
    }

    /// <summary>
    /// Finds the last 0, # or ? placeholder and the first '.' after a placeholder, stopping at an
    /// exponent. Edits go right after lastDigit, so trailing literals survive: #,##0.00 "€" with +1
    /// becomes #,##0.000 "€". A section without placeholders is returned unchanged.
    /// </summary>
    private static string ChangeSectionDecimals(string section, int delta)
    {
        // Integer digit positions end at lastDigit; the decimal dot/digits follow.
        int lastDigit = -1;
        int dot = -1;
        bool inString = false;
        for (int i = 0; i < section.Length; i++)
        {
            char c = section[i];
            if (c == '"') { inString = !inString; continue; }
            if (inString) continue;
            // _ and * take the next character as an argument, so it is skipped as well, such as
            // the '-' in _-.
            if (c == '\\' || c == '_' || c == '*') { i++; continue; }
            if (c == '[') { int e = section.IndexOf(']', i); if (e > i) { i = e; continue; } }
            if (c is '0' or '#' or '?') lastDigit = i;
            else if (c == '.' && lastDigit >= 0 && dot < 0) dot = i;
            else if (c is 'E' or 'e') break;   // exponent part needs no change
        }
        if (lastDigit < 0) return section;

        if (delta > 0)
        {
            string zeros = new('0', delta);
            // With no dot before the last placeholder, a dot plus zeros is inserted (#,##0 with +2
            // gives #,##0.00); otherwise only zeros are added.
            if (dot < 0 || dot >= lastDigit)
                return section.Insert(lastDigit + 1, "." + zeros);
            return section.Insert(lastDigit + 1, zeros);
        }
        else
        {
            if (dot < 0 || dot > lastDigit) return section;     // already no decimals
            // For #,##0.00, -1 gives #,##0.0, while -2 or lower removes both zeros and then the
            // dot, giving #,##0. A delta of 0 removes nothing.
            int decimals = lastDigit - dot;
            int remove = Math.Min(-delta, decimals);
            var sb = new StringBuilder(section);
            sb.Remove(lastDigit - remove + 1, remove);
            if (remove == decimals) sb.Remove(dot, 1);           // remove the dot too
            return sb.ToString();
        }
    }

    /// <summary>
    /// A ';' inside quotes stays in its section. A trailing ';' yields an empty last entry, so Join
    /// restores the input unchanged.
    /// </summary>
    private static List<string> SplitSections(string code)
    {
        // ';' separators outside quotes.
        var list = new List<string>();
        var cur = new StringBuilder();
        bool inString = false;
        foreach (char c in code)
        {
            if (c == '"') inString = !inString;
            if (c == ';' && !inString) { list.Add(cur.ToString()); cur.Clear(); continue; }
            cur.Append(c);
        }
        list.Add(cur.ToString());
        return list;
    }

    /// <summary>Excel-style quick checks.</summary>
    public static bool IsGeneral(string code) =>
        string.IsNullOrEmpty(code) || code.Equals(General, StringComparison.OrdinalIgnoreCase);

    public static bool IsPercent(string code) => StripLiterals(code).Contains('%');
    public static bool IsText(string code) => code.Trim() == "@";
    public static bool IsDateTime(string code)
    {
        // Stripping first keeps [Red] and quoted words from matching. After that, h:mm counts as a
        // time code but 0.00E+00 does not.
        string c = StripLiterals(code).ToLowerInvariant();
        if (c.Length == 0 || c == "general") return false;
        foreach (char ch in c)
            if (ch is 'd' or 'h' or 'j' or 'm' or 's' or 't' or 'y') return true;
        return false;
    }

    /// <summary>Remove quoted literals/colors/escapes so the code can be inspected.</summary>
    private static string StripLiterals(string code)
    {
        // Example: [Red]#,##0 "Tage" becomes #,##0 followed by a space; an unclosed '[' is kept.
        if (string.IsNullOrEmpty(code)) return "";
        var sb = new StringBuilder();
        bool inString = false;
        for (int i = 0; i < code.Length; i++)
        {
            char c = code[i];
            if (c == '"') { inString = !inString; continue; }
            if (inString) continue;
            if (c == '\\' || c == '_' || c == '*') { i++; continue; }
            if (c == '[')
            {
                int end = code.IndexOf(']', i);
                if (end > i) { i = end; continue; }
            }
            sb.Append(c);
        }
        return sb.ToString();
    }
}
