/*
 * Converts formulas between the German display form and the invariant storage form in one
 * left-to-right pass. The pass copies string literals, quoted sheet names and bracketed workbook
 * references verbatim, and it swaps error literals, decimal separators and argument and
 * array-column separators. It renames called functions through two dictionaries: the
 * German-to-invariant one is written out by hand, and the reverse is derived from it once. For any
 * language other than German, ToInvariant and ToLocal return the input unchanged. The error,
 * boolean and completion helpers read the same tables as the translator.
 */
using System.Text;

namespace SheetCore.Core;

/// <summary>
/// Translates formulas between the OOXML-invariant form (stored on disk) and
/// the locale the UI displays/edits (German: <c>WENN(A1=1;"Ja";"Nein")</c> ↔
/// <c>IF(A1=1,"Ja","Nein")</c>, <c>1,5</c> ↔ <c>1.5</c>), including localized
/// error literals. Token-aware: string literals, quoted sheet names and
/// external workbook references are left untouched.
/// </summary>
public static class FormulaLocalizer
{
    /// <summary>Localized function name → invariant name.</summary>
    private static readonly Dictionary<string, string> DeToEn =
        new(StringComparer.OrdinalIgnoreCase)
        {
["ABRUNDEN"] = "ROUNDDOWN",
["ABS"] = "ABS",
["ADRESSE"] = "ADDRESS",
["ANZAHL"] = "COUNT",
["ANZAHL2"] = "COUNTA",
["ANZAHLLEEREZELLEN"] = "COUNTBLANK",
["ARBEITSTAG"] = "WORKDAY",
["ARCCOS"] = "ACOS",
["ARCSIN"] = "ASIN",
["ARCTAN"] = "ATAN",
["ARCTAN2"] = "ATAN2",
["AUFRUNDEN"] = "ROUNDUP",
["BEREICH.VERSCHIEBEN"] = "OFFSET",
["BW"] = "PV",
["DATUM"] = "DATE",
["DATWERT"] = "DATEVALUE",
["DM"] = "DOLLAR",
["EDATUM"] = "EDATE",
["ERSETZEN"] = "REPLACE",
["FALSCH"] = "FALSE",
["FEST"] = "FIXED",
["FINDEN"] = "FIND",
["GANZZAHL"] = "INT",
["GERADE"] = "EVEN",
["GLÄTTEN"] = "TRIM",
["GROSS"] = "UPPER",
["GROSS2"] = "PROPER",
["HEUTE"] = "TODAY",
["IDENTISCH"] = "EXACT",
["INDIREKT"] = "INDIRECT",
["ISTFEHL"] = "ISERR",
["ISTFEHLER"] = "ISERROR",
["ISTGERADE"] = "ISEVEN",
["ISTKTEXT"] = "ISNONTEXT",
["ISTLEER"] = "ISBLANK",
["ISTLOG"] = "ISLOGICAL",
["ISTNV"] = "ISNA",
["ISTBEZUG"] = "ISREF",
["ISTTEXT"] = "ISTEXT",
["ISTUNGERADE"] = "ISODD",
["ISTZAHL"] = "ISNUMBER",
["JAHR"] = "YEAR",
["JETZT"] = "NOW",
["KALENDERWOCHE"] = "WEEKNUM",
["KGRÖSSTE"] = "LARGE",
["KKLEINSTE"] = "SMALL",
["KLEIN"] = "LOWER",
["KÜRZEN"] = "TRUNC",
["LÄNGE"] = "LEN",
["LINKS"] = "LEFT",
["MAX"] = "MAX",
["MAXWENNS"] = "MAXIFS",
["MEDIAN"] = "MEDIAN",
["MIN"] = "MIN",
["MINWENNS"] = "MINIFS",
["MINUTE"] = "MINUTE",
["MITTELWERT"] = "AVERAGE",
["MITTELWERTA"] = "AVERAGEA",
["MITTELWERTWENN"] = "AVERAGEIF",
["MITTELWERTWENNS"] = "AVERAGEIFS",
["MODALWERT"] = "MODE",
["MONAT"] = "MONTH",
["MONATSENDE"] = "EOMONTH",
["NETTOARBEITSTAGE"] = "NETWORKDAYS",
["NICHT"] = "NOT",
["NV"] = "NA",
["OBERGRENZE"] = "CEILING",
["ODER"] = "OR",
["PI"] = "PI",
["POTENZ"] = "POWER",
["PRODUKT"] = "PRODUCT",
["RANG"] = "RANK",
["RECHTS"] = "RIGHT",
["REST"] = "MOD",
["RMZ"] = "PMT",
["RUNDEN"] = "ROUND",
["SÄUBERN"] = "CLEAN",
["SEKUNDE"] = "SECOND",
["SPALTE"] = "COLUMN",
["SPALTEN"] = "COLUMNS",
["STABW"] = "STDEV",
["STABWN"] = "STDEVP",
["STUNDE"] = "HOUR",
["SUCHEN"] = "SEARCH",
["SUMME"] = "SUM",
["SUMMENPRODUKT"] = "SUMPRODUCT",
["SUMMEWENN"] = "SUMIF",
["SUMMEWENNS"] = "SUMIFS",
["SVERWEIS"] = "VLOOKUP",
["TAG"] = "DAY",
["TAGE"] = "DAYS",
["TEIL"] = "MID",
["TEILERGEBNIS"] = "SUBTOTAL",
["TEXT"] = "TEXT",
["TEXTVERKETTEN"] = "TEXTJOIN",
["UND"] = "AND",
["UNGERADE"] = "ODD",
["UNTERGRENZE"] = "FLOOR",
["VARIANZ"] = "VAR",
["VARIANZEN"] = "VARP",
["VERGLEICH"] = "MATCH",
["VERKETTEN"] = "CONCATENATE",
["VERKETTEN2"] = "CONCAT",
["VORZEICHEN"] = "SIGN",
["WAHL"] = "CHOOSE",
["WAHR"] = "TRUE",
["WECHSELN"] = "SUBSTITUTE",
["WENN"] = "IF",
["WENNFEHLER"] = "IFERROR",
["WENNNV"] = "IFNA",
["WENNS"] = "IFS",
["WERT"] = "VALUE",
["WIEDERHOLEN"] = "REPT",
["WOCHENTAG"] = "WEEKDAY",
["WURZEL"] = "SQRT",
["WVERWEIS"] = "HLOOKUP",
["XODER"] = "XOR",
["XVERWEIS"] = "XLOOKUP",
["ZÄHLENWENN"] = "COUNTIF",
["ZÄHLENWENNS"] = "COUNTIFS",
["ZEICHEN"] = "CHAR",
["ZEILE"] = "ROW",
["ZEILEN"] = "ROWS",
["ZEIT"] = "TIME",
["ZEITWERT"] = "TIMEVALUE",
["ZUFALLSBEREICH"] = "RANDBETWEEN",
["ZUFALLSZAHL"] = "RAND",
["ZW"] = "FV",
["ZINS"] = "RATE",
["ZZR"] = "NPER",
["NBW"] = "NPV",
["IKV"] = "IRR",
["LN"] = "LN",
["LOG"] = "LOG",
["LOG10"] = "LOG10",
["EXP"] = "EXP",
["COS"] = "COS",
["SIN"] = "SIN",
["TAN"] = "TAN",
["GRAD"] = "DEGREES",
["BOGENMASS"] = "RADIANS",
["FAKULTÄT"] = "FACT",
["GGT"] = "GCD",
["KGV"] = "LCM",
["KOMBINATIONEN"] = "COMBIN",
["QUOTIENT"] = "QUOTIENT",
["VRUNDEN"] = "MROUND",
["CODE"] = "CODE",
["T"] = "T",
["N"] = "N",
["INDEX"] = "INDEX",
["VERWEIS"] = "LOOKUP",
["HYPERLINK"] = "HYPERLINK",
["ISTFORMEL"] = "ISFORMULA",
["FORMELTEXT"] = "FORMULATEXT",
["ZELLE"] = "CELL",
["TYP"] = "TYPE",
["DATEDIF"] = "DATEDIF",
["JAHRE"] = "YEARFRAC",
["BRTEILJAHRE"] = "YEARFRAC",
["ISOKALENDERWOCHE"] = "ISOWEEKNUM",
["STABW.S"] = "STDEV.S",
["STABW.N"] = "STDEV.P",
["VAR.S"] = "VAR.S",
["VAR.P"] = "VAR.P",
["RANG.GLEICH"] = "RANK.EQ",
["OBERGRENZE.MATHEMATIK"] = "CEILING.MATH",
["UNTERGRENZE.MATHEMATIK"] = "FLOOR.MATH",
["EINDEUTIG"] = "UNIQUE",
["SORTIEREN"] = "SORT",
["FILTER"] = "FILTER",
["SEQUENZ"] = "SEQUENCE",
["KORREL"] = "CORREL",
["SUMMEX2PY2"] = "SUMX2PY2",
["QUADRATESUMME"] = "SUMSQ",
["ZÄHLENWENN2"] = "COUNTIF",
        };

    /// <summary>English name → German name (reverse of <see cref="DeToEn"/>;
    /// aliases like ZÄHLENWENN2 never shadow the primary name here).</summary>
    private static readonly Dictionary<string, string> EnToDe = BuildReverse();

    /// <summary>
    /// TryAdd keeps whichever German name is enumerated first for an English value and ignores
    /// later ones. The two assignments then fix the choice for the only English values listed
    /// twice: YEARFRAC (JAHRE, BRTEILJAHRE) and COUNTIF (ZÄHLENWENN, ZÄHLENWENN2). A new alias that
    /// shares an English value leaves the German output depending on enumeration order unless it
    /// gets a similar line.
    /// </summary>
    private static Dictionary<string, string> BuildReverse()
    {
        var r = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var kv in DeToEn) r.TryAdd(kv.Value, kv.Key);
        // Deterministic on ties: the primary functions win over aliases.
        r["YEARFRAC"] = "BRTEILJAHRE";
        r["COUNTIF"] = "ZÄHLENWENN";
        return r;
    }

    /// <summary>
    /// LocalizeError and Translate both scan this table in order and take the first
    /// case-insensitive match. Translate matches by prefix, so a literal that begins another
    /// literal would hide the longer one if it came first. Pairs with identical text, such as
    /// #NAME?, come out unchanged in both directions.
    /// </summary>
    private static readonly (string En, string De)[] Errors =
    {
        ("#N/A", "#NV"), ("#VALUE!", "#WERT!"), ("#REF!", "#BEZUG!"), ("#NAME?", "#NAME?"),
        ("#NUM!", "#ZAHL!"), ("#DIV/0!", "#DIV/0!"), ("#NULL!", "#NULL!"),
        ("#SPILL!", "#ÜBERLAUF!"), ("#CALC!", "#KALK!"), ("#GETTING_DATA", "#DATEN_ABRUFEN"),
    };

    /// <summary>Display formula (no leading "=") → invariant storage form.</summary>
    public static string ToInvariant(string formula, FormulaLanguage language) =>
        language == FormulaLanguage.German ? Translate(formula, toGerman: false) : formula;

    /// <summary>Invariant storage formula → display formula (no leading "=").</summary>
    public static string ToLocal(string formula, FormulaLanguage language) =>
        language == FormulaLanguage.German ? Translate(formula, toGerman: true) : formula;

    /// <summary>Invariant error literal → display error literal of the
    /// language; unknown literals pass through unchanged.</summary>
    public static string LocalizeError(string error, FormulaLanguage language)
    {
        if (language != FormulaLanguage.German) return error;
        // The comparison ignores case, so "#n/a" also yields "#NV"; the result always uses the
        // table's spelling.
        foreach (var (en, de) in Errors)
            if (string.Equals(en, error, StringComparison.OrdinalIgnoreCase)) return de;
        return error;
    }

    /// <summary>
    /// These are the same words Translate uses for TRUE and FALSE, so displayed boolean values
    /// match boolean literals in localized formulas.
    /// </summary>
    public static string LocalizeBoolean(bool value, FormulaLanguage language) => language == FormulaLanguage.German
        ? value ? "WAHR" : "FALSCH"
        : value ? "TRUE" : "FALSE";

    /// <summary>Function names to offer for completion, in the display language
    /// (without the boolean constants TRUE/FALSE).</summary>
    public static IReadOnlyList<string> FunctionNames(FormulaLanguage language)
    {
        // German lists the hand-written keys, aliases such as ZÄHLENWENN2 and JAHRE included.
        // English lists the reverse map's keys, one per English name. Both lists are sorted
        // ignoring case.
        return (language == FormulaLanguage.German
                ? DeToEn.Keys.Where(k => k != "WAHR" && k != "FALSCH")
                : EnToDe.Keys.Where(k => k != "TRUE" && k != "FALSE"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Each branch recognizes the token that starts at i, appends its translated text, moves i past
    /// it and continues. braceDepth tracks open array braces so separators inside {…} are read as
    /// column separators. Trace to German: IF(A1=1.5,{1,2},TRUE) becomes WENN(A1=1,5;{1.2};WAHR).
    /// </summary>
    private static string Translate(string f, bool toGerman)
    {
        var sb = new StringBuilder(f.Length + 8);
        int braceDepth = 0;
        int i = 0;
        char fromDec = toGerman ? '.' : ',';
        char toDec = toGerman ? ',' : '.';

        while (i < f.Length)
        {
            char ch = f[i];

            // The whole literal, quotes included, is copied, so text such as "1.5, TRUE" is never
            // converted.
            if (ch == '"')    // string literal, "" escapes inside
            {
                int q = SkipQuoted(f, i, '"');
                sb.Append(f, i, q - i);
                i = q;
                continue;
            }
            // Sheet names may contain commas, dots or words that look like functions; copying them
            // verbatim keeps 'Q1, 2.0'!A1 intact.
            if (ch == '\'')   // quoted sheet
            {
                int q = SkipQuoted(f, i, '\'');
                sb.Append(f, i, q - i);
                i = q;
                continue;
            }
            if (ch == '[')    // external workbook reference
            {
                // Nested brackets are counted, and copying stops just past the bracket that
                // returns the depth to zero. If none does, the rest of the formula is copied
                // unchanged.
                int depth = 0;
                int q = i;
                for (; q < f.Length; q++)
                {
                    if (f[q] == '[') depth++;
                    else if (f[q] == ']') { depth--; if (depth == 0) { q++; break; } }
                }
                sb.Append(f, i, q - i);
                i = q;
                continue;
            }
            if (ch == '{') { braceDepth++; sb.Append(ch); i++; continue; }
            // A stray closing brace is clamped at zero, so later commas and semicolons are still
            // treated as argument separators.
            if (ch == '}') { braceDepth = Math.Max(0, braceDepth - 1); sb.Append(ch); i++; continue; }

            if (ch == '#')    // error literal
            {
                bool replaced = false;
                foreach (var (en, de) in Errors)
                {
                    string from = toGerman ? en : de;
                    string to = toGerman ? de : en;
                    // Passing a length makes this a case-insensitive prefix test of from.Length
                    // characters starting at i.
                    if (string.Compare(f, i, from, 0, from.Length, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        sb.Append(to);
                        i += from.Length;
                        replaced = true;
                        break;
                    }
                }
                if (replaced) continue;
                // An unmatched '#' is copied alone, and whatever follows it goes through the
                // normal branches.
                sb.Append(ch);
                i++;
                continue;
            }

            // Numbers: the decimal separator of the source language is
            // replaced by the one of the target language.
            if (char.IsAsciiDigit(ch) || (ch == fromDec && i + 1 < f.Length
                                          && char.IsAsciiDigit(f[i + 1]) && !PrevIsIdentChar(f, i)))
            {
                // A digit whose preceding run ends in a letter, '_' or '$' is part of a reference
                // or name. It is copied singly, so no separator next to it is converted.
                if (PrevIsIdentChar(f, i))
                {
                    sb.Append(ch);
                    i++;
                    continue;
                }
                // Digits from i to q form the integer part. A source separator followed by a digit
                // starts the fraction, which is written with the target separator: going to
                // German, 1.25 becomes 1,25. The integer run may be empty, so .5 becomes ,5. A
                // separator with no digit after it, as in 3., is left to later branches.
                int q = i;
                while (q < f.Length && char.IsAsciiDigit(f[q])) q++;
                if (q + 1 < f.Length && f[q] == fromDec && char.IsAsciiDigit(f[q + 1]))
                {
                    int r = q + 1;
                    while (r < f.Length && char.IsAsciiDigit(f[r])) r++;
                    sb.Append(f, i, q - i).Append(toDec).Append(f, q + 1, r - q - 1);
                    q = r;
                }
                else
                {
                    sb.Append(f, i, q - i);
                }
                // An exponent (E or e, an optional sign, at least one digit) is copied unchanged
                // with the mantissa, so 1.5E-3 becomes 1,5E-3.
                if (q < f.Length && (f[q] == 'E' || f[q] == 'e') && q + 1 < f.Length
                    && (char.IsAsciiDigit(f[q + 1])
                        || ((f[q + 1] == '+' || f[q + 1] == '-') && q + 2 < f.Length && char.IsAsciiDigit(f[q + 2]))))
                {
                    int r = q + 1;
                    if (f[r] == '+' || f[r] == '-') r++;
                    while (r < f.Length && char.IsAsciiDigit(f[r])) r++;
                    sb.Append(f, q, r - q);
                    q = r;
                }
                i = q;
                continue;
            }

            // Identifiers: function names / booleans.
            if (IsIdentStart(ch))
            {
                int q = i;
                // Inside array braces '.' is the German column separator, so it ends the word.
                while (q < f.Length && IsIdentChar(f[q]) && !(braceDepth > 0 && f[q] == '.')) q++;
                string ident = f[i..q];

                // Spaces before '(' are skipped only for this look-ahead. They are still copied
                // afterwards, because i moves only to q.
                int k = q;
                while (k < f.Length && f[k] == ' ') k++;
                bool isCall = k < f.Length && f[k] == '(';
                // A word directly before or after '!' is a sheet name or a qualified name, so it
                // is not treated as a boolean: a sheet called TRUE stays TRUE in TRUE!A1.
                bool isSheet = (q < f.Length && f[q] == '!') || (i > 0 && f[i - 1] == '!');

                string? mapped = null;
                if (isCall)
                {
                    string? prefix = null;
                    string bare = ident;
                    // The _xlfn. prefix is split off for the lookup and put back in its original
                    // casing, so _xlfn.XLOOKUP( becomes _xlfn.XVERWEIS( and back again.
                    if (bare.StartsWith("_xlfn.", StringComparison.OrdinalIgnoreCase))
                    {
                        prefix = bare[..6];
                        bare = bare[6..];
                    }
                    // Names missing from the map leave mapped null and are copied as written.
                    if ((toGerman ? EnToDe : DeToEn).TryGetValue(bare, out var t))
                        mapped = prefix + t;
                }
                else if (!isSheet)
                {
                    // Outside calls only the two boolean words are translated; references and
                    // defined names are copied as written.
                    if (toGerman)
                    {
                        if (ident.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) mapped = "WAHR";
                        else if (ident.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) mapped = "FALSCH";
                    }
                    else
                    {
                        if (ident.Equals("WAHR", StringComparison.OrdinalIgnoreCase)) mapped = "TRUE";
                        else if (ident.Equals("FALSCH", StringComparison.OrdinalIgnoreCase)) mapped = "FALSE";
                    }
                }

                sb.Append(mapped ?? ident);
                i = q;
                continue;
            }

            // Separators: inside array literals the column separator is ',' in
            // invariant form and '.' in German; outside, the argument separator
            // is ',' in invariant form and ';' in German.
            if (toGerman)
            {
                // A ';' inside braces is a row separator in both forms and falls through to the
                // plain copy.
                if (braceDepth > 0 && ch == ',') { sb.Append('.'); i++; continue; }
                if (braceDepth == 0 && ch == ',') { sb.Append(';'); i++; continue; }
            }
            else
            {
                // Going back, a '.' inside braces is always a column separator and a ';' outside
                // braces is always an argument separator. German decimal commas between digits
                // were already consumed by the number branch.
                if (braceDepth > 0 && ch == '.') { sb.Append(','); i++; continue; }
                if (braceDepth == 0 && ch == ';') { sb.Append(','); i++; continue; }
            }

            sb.Append(ch);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>
    /// Starts after the opening quote and returns the index just past the matching closing quote. A
    /// doubled quote is an escape and does not end the span, so 'It''s'!A1 is skipped as one sheet
    /// name. An unterminated quote returns f.Length, so the caller copies the rest verbatim.
    /// </summary>
    private static int SkipQuoted(string f, int start, char quote)
    {
        int i = start + 1;
        while (i < f.Length)
        {
            if (f[i] == quote)
            {
                if (i + 1 < f.Length && f[i + 1] == quote) { i += 2; continue; }
                return i + 1;
            }
            i++;
        }
        return f.Length;
    }

    /// <summary>
    /// Because '$' and '_' can start a word, absolute references such as $A$1 and the _xlfn. prefix
    /// are read whole by the identifier branch.
    /// </summary>
    private static bool IsIdentStart(char ch) => char.IsLetter(ch) || ch == '_' || ch == '\\' || ch == '$';
    /// <summary>
    /// '.' counts as part of a word outside array braces, so dotted names like STABW.S and the
    /// "_xlfn." prefix are read whole.
    /// </summary>
    private static bool IsIdentChar(char ch) => char.IsLetterOrDigit(ch) || ch == '_' || ch == '.' || ch == '\\' || ch == '$';

    /// <summary>
    /// True when the character before i is a letter, '_' or '$', or a digit that is itself preceded
    /// by such a character. For A12, checked at the 2, it recurses once past the 1 and finds A. For
    /// 12.5, checked at the dot, the digits lead back to the start, so it returns false and the
    /// number is converted.
    /// </summary>
    private static bool PrevIsIdentChar(string f, int i) =>
        i > 0 && (char.IsLetter(f[i - 1]) || f[i - 1] == '_' || f[i - 1] == '$' || (char.IsAsciiDigit(f[i - 1]) && PrevIsIdentChar(f, i - 1)));
}
