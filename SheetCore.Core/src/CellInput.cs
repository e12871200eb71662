using System.Globalization;
using System.Text.RegularExpressions;

namespace SheetCore.Core;

/// <summary>Was der Benutzer in eine Zelle eingegeben hat, bereits fachlich interpretiert.</summary>
public enum InputKind
{
    Empty,
    /// <summary>Formel, intern immer als kanonische A1-Formel mit führendem '='.</summary>
    Formula,
    Number,
    Boolean,
    DateTime,
    TimeSpan,
    Text
}

/// <summary>
/// Strikte Benutzereingabe in die Zelle (Excel-Prinzip), samt Erkennung des Eingabetyps und
/// der passenden <c>numFmt</c> (z. B. Datum oder Währung).
/// </summary>
public sealed record ParsedInput(InputKind Kind, string Raw)
{
    /// <summary>Zahl (auch Prozent, bereits als Bruch, also 50% → 0,5).</summary>
    public double Number { get; init; }
    public bool Boolean { get; init; }
    /// <summary>Ganzer Zeitwert bei Datum, ggf. mit Uhrzeit.</summary>
    public DateTime DateTime { get; init; }
    public TimeSpan TimeSpan { get; init; }
    public string Text { get; init; } = "";
    /// <summary>Normalisierte, culture-unabhängige Formel ohne '=', z. B. SUM(A1:A3).</summary>
    public string Formula { get; init; } = "";
    /// <summary>
    /// Vorgeschlagenes Anzeigeformat. Vorrang: numFmtId dieses Typs selbst (Datum/Uhrzeit) vor
    /// einem reinen Zahlformat (Tausenderpunkt, Prozent, Währung).
    /// </summary>
    public string? SuggestedFormat { get; init; }
    public int? SuggestedFormatId { get; init; }
}

public static partial class CellInputParser
{
    /// <summary>
    /// Interpretiert eine Benutzereingabe. Reihenfolge ist abnehmend eindeutig, damit z. B.
    /// "2024-05-02" nicht als Zahl, "1.2.2024" in DE nicht zweideutig bleibt, ein führendes
    /// Minus in einer Formel aber nie das Vorzeichenzahl-Format kapert.
    /// </summary>
    public static ParsedInput Parse(string? input, CultureInfo culture, FormulaLanguage language)
    {
        // A null input is treated like an empty one, so Raw is never null and the result has kind
        // Empty.
        input ??= "";
        if (input.Length == 0) return new ParsedInput(InputKind.Empty, input);

        // Echte Formel: immer mit '='. Ein führendes '+' oder '-' zählt nur, wenn danach eine
        // Zell- oder Funktionsreferenz folgt - eine Zahl mit Vorzeichen bleibt eine Zahl
        // (z. B. eine Planungsrechnung "-1250,50"). "=A1" und "-A1" sind dagegen Formeln.
        if (input.Length > 1
            && (input[0] == '=' || ((input[0] == '+' || input[0] == '-') && LooksLikeFormula(input))))
        {
            // Only '=' is removed; a leading '+' or '-' stays in the body, so "-A1" is passed on
            // as "-A1".
            string body = input[0] == '=' ? input[1..] : input;
            return new ParsedInput(InputKind.Formula, input) { Formula = FormulaLocalizer.ToInvariant(body, language) };
        }

        // Führendes Hochkomma erzwingt Text (z. B. '=kein formel oder '01234). Nur vor einem
        // Nicht-Formelzeichen - ein erstes Zeichen '=' geht immer als Formel (siehe oben).
        if (input.Length > 1 && input[0] == '\'' )
            return new ParsedInput(InputKind.Text, input) { Text = input[1..] };

        // Trimming happens only after the formula and apostrophe checks, so " =A1" is not a
        // formula and ends up as Text.
        string t = input.Trim();
        // Input made only of whitespace becomes Text with the spaces kept, not Empty.
        if (t.Length == 0) return new ParsedInput(InputKind.Text, input) { Text = input };

        // Both the German and the English words are accepted in every culture, in any letter case.
        if (IsTrueWord(t)) return new ParsedInput(InputKind.Boolean, input) { Boolean = true };
        if (IsFalseWord(t)) return new ParsedInput(InputKind.Boolean, input) { Boolean = false };

        // Prozent vor Zahl: "50%" ist der Bruch 0,5 mit Excel-Prozentformat.
        if (t.EndsWith('%'))
        {
            // The number part is trimmed so that "50 %" works too. If it does not parse, the input
            // falls through to the later checks.
            string num = t[..^1].Trim();
            if (TryParseNumber(num, culture, out double p))
            {
                // The decimal places choose the format: "50%" gives id 9 and "12,5%" (de) gives id
                // 10. "12,345%" gives the custom "0.000%" with Number 0.12345.
                int decimals = DecimalPlaces(num, culture);
                return new ParsedInput(InputKind.Number, input)
                {
                    Number = p / 100.0,
                    SuggestedFormatId = decimals == 0 ? 9 : decimals <= 2 ? 10 : null,
                    SuggestedFormat = decimals > 2 ? "0." + new string('0', decimals) + "%" : null
                };
            }
        }

        // Währung: Betrag mit Symbol → Zahl mit Währungsformat.
        string stripped = StripCurrency(t, culture, out string symbol);
        // StripCurrency returns null when no symbol is found. A remainder that is not a number
        // also falls through.
        if (stripped is not null && TryParseNumber(stripped, culture, out double money))
        {
            // Only "$" is placed in front. Every other symbol goes after the amount, so "12,50 €"
            // gives #,##0.00 "€".
            string fmt = symbol == "$"
                ? "\"$\"#,##0.00"
                : "#,##0.00 \"" + symbol + "\"";
            return new ParsedInput(InputKind.Number, input) { Number = money, SuggestedFormat = fmt };
        }

        // Datum/Uhrzeit: für DAY/HOUR/… ist die Art des Werts entscheidend, nicht nur der Betrag.
        if (TryParseDate(t, culture, out DateTime dt, out bool hasTime))
            return new ParsedInput(InputKind.DateTime, input)
            {
                DateTime = dt,
                SuggestedFormatId = hasTime ? 22 : 14
            };

        // Dates come first, so a date followed by a time is read as DateTime. Here seconds pick
        // the format: "14:05:09" gives 21, while "14:05" and "14:05:00" give 20.
        if (TryParseTime(t, culture, out TimeSpan ts))
            return new ParsedInput(InputKind.TimeSpan, input)
            {
                TimeSpan = ts,
                SuggestedFormatId = ts.Seconds != 0 ? 21 : 20
            };

        // Numbers are checked last. In de-DE "1.2" is therefore already a date (1 February,
        // current year), while in en-US it is the number 1.2.
        if (TryParseNumber(t, culture, out double n))
        {
            // Tausenderpunkt als reines, culture-unabhängiges Zahlenformat.
            string? fmt = null;
            // An empty group separator never yields a format.
            if (t.Contains(culture.NumberFormat.NumberGroupSeparator) && culture.NumberFormat.NumberGroupSeparator.Length > 0)
                fmt = DecimalPlaces(t, culture) > 0 ? "#,##0.00" : "#,##0";
            return new ParsedInput(InputKind.Number, input) { Number = n, SuggestedFormat = fmt };
        }

        return new ParsedInput(InputKind.Text, input) { Text = input };
    }

    /// <summary>
    /// '+' oder '-' am Anfang zählt nur dann als Formelbeginn, wenn danach eine echte
    /// Zell- oder Funktionsreferenz steht (z. B. -A1, +B2, -SUM(A1:A3)). Vorzeichen vor
    /// reinem Zahlentext (-1250,50, +3,14) bleibt eine Zahl - das schützt Planungszahlen.
    /// </summary>
    private static bool LooksLikeFormula(string input)
    {
        if (input.Length < 2) return false;
        // The second character must be a letter or '$', so a signed number such as "-1250,50"
        // never matches. "-A1", "+AB12", "-$A$1" and "-SUMME(" match; "-ABCD1" does not.
        return (char.IsLetter(input[1]) || input[1] == '$') && System.Text.RegularExpressions.Regex.IsMatch(input, @"^[+-](\$?[A-Za-z]{1,3}\$?\d|\p{L}[\p{L}\d._]*\()");
    }

    public static bool IsTrueWord(string s) => s.Equals("WAHR", StringComparison.OrdinalIgnoreCase) || s.Equals("TRUE", StringComparison.OrdinalIgnoreCase);
    public static bool IsFalseWord(string s) => s.Equals("FALSCH", StringComparison.OrdinalIgnoreCase) || s.Equals("FALSE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Zahl in den üblichen Schreibweisen kultursensitiv lesen. Tausendertrenner werden nur
    /// akzeptiert, wenn sie korrekt in 3er-Blöcke gruppiert sind ("1.234" gilt, "1.500.5"
    /// fällt durch).
    /// </summary>
    public static bool TryParseNumber(string? s, CultureInfo culture, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(s)) return false;
        // No-break and narrow no-break spaces become plain spaces, so the next step can remove
        // them.
        s = s.Trim().Replace("\u00A0", " ").Replace("\u202F", " ");

        // Kulturen mit Leerzeichen als Tausendertrenner: Leerzeichen entfernen.
        if (culture.NumberFormat.NumberGroupSeparator.Trim().Length == 0)
            s = s.Replace(" ", "");

        // Nur Ziffern und typische Zeichen; keine Buchstaben außer e (Wissenschaftliche Notation).
        if (!ValidNumberChars().IsMatch(s)) return false;
        if (!IsValidGrouping(s, culture)) return false;

        // Parentheses mean a negative value, so "(12)" gives -12. An overflow such as "1e400"
        // comes back as infinity and is rejected.
        return double.TryParse(s,
                NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite |
                NumberStyles.AllowLeadingSign | NumberStyles.AllowParentheses |
                NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                culture, out value) && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// Letters other than e/E are refused, as are '%' and currency symbols, so callers strip those
    /// first. The apostrophe is allowed as a group separator.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[\d\s.,'+\-()eE]+$")]
    private static partial System.Text.RegularExpressions.Regex ValidNumberChars();

    /// <summary>Tausendertrenner müssen in 3er-Blöcken stehen ("1.234.567"); kein Trenner nach dem Dezimalzeichen.</summary>
    private static bool IsValidGrouping(string s, CultureInfo culture)
    {
        string group = culture.NumberFormat.NumberGroupSeparator;
        if (string.IsNullOrEmpty(group) || !s.Contains(group)) return true;

        string dec = culture.NumberFormat.NumberDecimalSeparator;
        string intPart = s;
        int di = s.IndexOf(dec, StringComparison.Ordinal);
        if (di >= 0)
        {
            // Example in de-DE: "1,234.5" fails because a '.' follows the ','.
            if (s.IndexOf(group, di, StringComparison.Ordinal) >= 0) return false; // Trenner nach dem Dezimalzeichen
            intPart = s[..di];
        }
        intPart = intPart.TrimStart('-', '+', '(', ' ');

        string[] blocks = intPart.Split(group);
        // "1.500.5" fails on its last block of length 1, and ".500" fails on its empty first
        // block. In en-US "1,5" fails as well.
        if (blocks[0].Length == 0 || blocks[0].Length > 3) return false;
        for (int i = 1; i < blocks.Length; i++)
            if (blocks[i].Length != 3 || !blocks[i].All(char.IsAsciiDigit)) return false;
        return true;
    }

    private static int DecimalPlaces(string s, CultureInfo culture)
    {
        string dec = culture.NumberFormat.NumberDecimalSeparator;
        int i = s.LastIndexOf(dec, StringComparison.Ordinal);
        if (i < 0) return 0;
        int n = 0;
        // Counting stops at the first non-digit: "12,50" gives 2 and "1,5e3" gives 1.
        for (int j = i + dec.Length; j < s.Length && char.IsAsciiDigit(s[j]); j++) n++;
        return n;
    }

    private static string? StripCurrency(string s, CultureInfo culture, out string symbol)
    {
        symbol = "";
        // The culture's own symbol is put first so it wins over the fixed list. For each symbol
        // the suffix, prefix and "-prefix" forms are tried in that order.
        var symbols = new List<string> { "€", "$", "£", "CHF", "EUR" };
        string cs = culture.NumberFormat.CurrencySymbol;
        if (!string.IsNullOrEmpty(cs) && !symbols.Contains(cs)) symbols.Insert(0, cs);

        foreach (string sym in symbols)
        {
            if (s.EndsWith(sym, StringComparison.Ordinal))
            {
                // "EUR" is shown as "€" in the suggested format.
                symbol = sym == "EUR" ? "€" : sym;
                return s[..^sym.Length].Trim();
            }
            if (s.StartsWith(sym, StringComparison.Ordinal))
            {
                symbol = sym == "EUR" ? "€" : sym;
                return s[sym.Length..].Trim();
            }
            if (s.StartsWith("-" + sym, StringComparison.Ordinal))
            {
                symbol = sym == "EUR" ? "€" : sym;
                return "-" + s[(sym.Length + 1)..].Trim();
            }
        }
        return null;
    }

    /// <summary>Datum. ISO (jjjj-mm-tt) kulturunabhängig, sonst kurzes Datum der Kultur + optionale Zeit.</summary>
    public static bool TryParseDate(string? s, CultureInfo culture, out DateTime date, out bool hasTime)
    {
        date = default; hasTime = false;
        // s must not be null; Parse only passes trimmed, non-empty text. The time part may follow
        // 'T' or whitespace, e.g. "2024-05-02T14:30".
        var iso = IsoDate().Match(s!);
        int y, m, d; string rest;
        if (iso.Success)
        {
            y = int.Parse(iso.Groups[1].Value, CultureInfo.InvariantCulture);
            m = int.Parse(iso.Groups[2].Value, CultureInfo.InvariantCulture);
            d = int.Parse(iso.Groups[3].Value, CultureInfo.InvariantCulture);
            rest = iso.Groups[4].Value;
        }
        else
        {
            // Trennzeichen der Kultur: . bei de-DE; Slash anderswo.
            string sep = culture.DateTimeFormat.DateSeparator;
            if (string.IsNullOrEmpty(sep)) sep = ".";
            // The third field may have 0 to 4 digits, so "1.2." is read like "1.2". Any time part
            // must be separated by whitespace.
            string pattern = @"^(\d{1,4})" + Regex.Escape(sep) + @"(\d{1,2})(?:" + Regex.Escape(sep) + @"(\d{0,4}))?(\s+.*)?$";
            var m2 = Regex.Match(s!, pattern);
            // The fallback accepts '/' but keeps the culture's field order, so "2/5" in de-DE is 2
            // May.
            if (!m2.Success && sep != "/")
            {
                // "/" wird zusätzlich als Trennzeichen akzeptiert.
                m2 = Regex.Match(s!, @"^(\d{1,4})/(\d{1,2})(?:/(\d{0,4}))?(\s+.*)?$");
            }
            if (!m2.Success) return false;

            int first = int.Parse(m2.Groups[1].Value, CultureInfo.InvariantCulture);
            int second = int.Parse(m2.Groups[2].Value, CultureInfo.InvariantCulture);
            string thirdText = m2.Groups[3].Success ? m2.Groups[3].Value : "";
            rest = m2.Groups[4].Value;

            string order = DateOrder(culture);
            // A ymd culture with a first field shorter than 4 digits falls through to the
            // day-first reading below.
            if (order == "ymd" && m2.Groups[1].Value.Length == 4)
            {
                // jjjj.mm.tt
                y = first; m = second;
                // NumberStyles.None refuses an empty third field, so "2024.05" is not a date here.
                if (!int.TryParse(thirdText, NumberStyles.None, CultureInfo.InvariantCulture, out d)) return false;
            }
            else if (order == "mdy")
            {
                m = first; d = second;
                if (thirdText.Length == 0)
                {
                    // The result depends on the current system date.
                    y = DateTime.Today.Year;    // 5/2 → laufendes Jahr (übliches Vorgehen in Tabellenkalkulation)
                }
                else
                {
                    y = int.Parse(thirdText, CultureInfo.InvariantCulture);
                    // Two-digit pivot: "29" gives 2029 and "30" gives 1930. A single "5" gives
                    // 2005, and "123" stays 123 and is rejected below.
                    if (thirdText.Length <= 2) y += y < 30 ? 2000 : 1900;
                }
            }
            else
            {
                // tt.mm.jjjj bzw. tt.mm
                d = first; m = second;
                if (thirdText.Length == 0)
                {
                    y = DateTime.Today.Year;
                }
                else
                {
                    y = int.Parse(thirdText, CultureInfo.InvariantCulture);
                    if (thirdText.Length <= 2) y += y < 30 ? 2000 : 1900;
                }
            }
        }

        // The month must be checked before DaysInMonth, which throws for a month outside 1 to 12.
        // "31.2.2024" is rejected on the next line.
        if (m is < 1 or > 12 || d is < 1 || y is < 1900 or > 9999) return false;
        if (d > DateTime.DaysInMonth(y, m)) return false;
        date = new DateTime(y, m, d);

        rest = rest.Trim();
        if (rest.Length > 0)
        {
            // Any trailing text must be a time under 24 hours. Otherwise the whole input is not a
            // date, and "1.2.2024 24:00" fails.
            if (!TryParseTime(rest, culture, out TimeSpan ts) || ts.TotalDays >= 1) return false;
            date = date.Add(ts);
            hasTime = true;
        }
        return true;
    }

    /// <summary>
    /// Uhrzeit "14:05", "2:05 AM", "14:05:09". Ohne Sekunden bleiben nur Stunde und Minute
    /// erhalten; "13:99" oder ein zweites AM/PM ist ungültig, nicht zu 14:39 normalisiert.
    /// </summary>
    public static bool TryParseTime(string? s, CultureInfo culture, out TimeSpan time)
    {
        time = default;
        // s must not be null. AM/PM must be all upper or all lower case, so "Am" fails.
        var m = TimeRegex().Match(s!.Trim());
        if (!m.Success) return false;

        // Without AM/PM the hours are unbounded up to three digits, so "25:30" becomes 1 day 1:30.
        int h = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        int mi = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
        int se = m.Groups[3].Success ? int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        string ampm = m.Groups[4].Value.ToUpperInvariant();

        if (mi > 59 || se > 59) return false;
        if (ampm.Length > 0)
        {
            if (h is < 1 or > 12) return false;
            if (ampm == "PM" && h != 12) h += 12;
            // This gives 12 AM as 0, 12 PM as 12 and 1 PM as 13.
            if (ampm == "AM" && h == 12) h = 0;
        }

        time = new TimeSpan(h, mi, se);
        return true;
    }

    private static string DateOrder(CultureInfo culture)
    {
        // Only the first position of each letter counts: "dd.MM.yyyy" gives dmy, "M/d/yyyy" gives
        // mdy and "yyyy-MM-dd" gives ymd.
        string pattern = culture.DateTimeFormat.ShortDatePattern.ToLowerInvariant();
        int iD = pattern.IndexOf('d'), iM = pattern.IndexOf('m'), iY = pattern.IndexOf('y');
        if (iY >= 0 && iY < iM && iY < iD) return "ymd";
        if (iM >= 0 && iM < iD) return "mdy";
        return "dmy";
    }

    [GeneratedRegex(@"^(\d{4})-(\d{1,2})-(\d{1,2})(?:[T\s](.*))?$")]
    private static partial Regex IsoDate();

    /// <summary>hh:mm[:ss] optional gefolgt von AM/PM oder am/pm.</summary>
    [GeneratedRegex(@"^(\d{1,3}):(\d{2})(?::(\d{2}))?\s*(AM|PM|am|pm)?$")]
    private static partial Regex TimeRegex();
}
