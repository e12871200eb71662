using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using ClosedXML.Excel.CalcEngine;

namespace SheetCore.Core;

/// <summary>Bearbeitung auf Zellebene: Eingabe, Formate, Zwischenablage, Ausfüllen, Kommentare, Sortieren.</summary>
public sealed partial class WorkbookDocument
{
    /// <summary>Leere Mappe, in der <see cref="FormulaError"/> die Formelsyntax prüfen lässt.</summary>
    private static readonly Lazy<XLWorkbook> SyntaxBook = new(() => new XLWorkbook());
    /// <summary>Bereits eingefügte Ausschnitte: ein Ausschnitt wird nur einmal eingefügt.</summary>
    private readonly ConditionalWeakTable<ClipboardPayload, object> _pastedCuts = new();

    // MARK: - Eingabe

    public void SetCellInput(SheetModel sheet, int row, int col, string text) =>
        ChangeRange(sheet, CellRange.Single(row, col), $"Eingabe in {A1.Format(row, col)}",
            () => WriteInput(sheet.Worksheet.Cell(row, col), text));

    /// <summary>
    /// Schreibt eine Eingabe wie getippt in die Zelle (ohne Rückgängig-Schritt). Ein vorgeschlagenes
    /// Zahlenformat gilt nur für Zellen im Format Standard; in Textzellen ("@") bleibt die Eingabe Text.
    /// Eine ungültige Formel (siehe <see cref="ValidateFormulaInput"/>) wird als Text gespeichert.
    /// </summary>
    internal void WriteInput(IXLCell cell, string text)
    {
        // The cell's current number format decides the path. In a text-format cell the input is
        // stored verbatim, even if it looks like a number or a formula.
        string code = FormatCode(cell);
        if (NumberFormats.IsText(code))
        {
            // Empty input clears only the contents, so the cell's format stays.
            if (text.Length == 0) cell.Clear(XLClearOptions.Contents);
            else cell.Value = text;
            return;
        }
        var p = CellInputParser.Parse(text, Culture, Language);
        switch (p.Kind)
        {
            case InputKind.Empty: cell.Clear(XLClearOptions.Contents); return;
            case InputKind.Formula:
                // An invalid formula is kept as the raw typed text, so a broken formula is never
                // assigned.
                if (FormulaError(p.Formula) != null) { cell.Value = p.Raw; return; }
                cell.FormulaA1 = p.Formula;
                break;
            case InputKind.Number: cell.Value = p.Number; break;
            case InputKind.Boolean: cell.Value = p.Boolean; break;
            case InputKind.DateTime: cell.Value = p.DateTime; break;
            case InputKind.TimeSpan: cell.Value = p.TimeSpan; break;
            default: cell.Value = p.Text; break;
        }
        // ClosedXML gibt Datum und Zeit selbst ein Format; der Vorschlag des Parsers geht vor.
        if (!NumberFormats.IsGeneral(code)) return;
        // A built-in format id takes precedence over a custom format code.
        if (p.SuggestedFormatId is int id) cell.Style.NumberFormat.NumberFormatId = id;
        else if (p.SuggestedFormat is { } format) cell.Style.NumberFormat.Format = format;
    }

    /// <summary>Strg+Eingabe: dieselbe Eingabe in jede Zelle, relative Bezüge je Zelle verschoben.</summary>
    public void SetRangeInput(SheetModel sheet, CellRange range, string text)
    {
        // Whole rows or columns are reduced to the used area so the loop doesn't visit every cell
        // of the sheet. With nothing used, only the top-left cell gets the input.
        if (range.IsFullRows || range.IsFullColumns) range = sheet.ClampToUsed(range) ?? CellRange.Single(range.TopLeft);
        var ws = sheet.Worksheet;
        ChangeRange(sheet, range, $"Eingabe in {range}", () =>
        {
            var first = ws.Cell(range.Row1, range.Col1);
            WriteInput(first, text);
            // The R1C1 form holds relative offsets, so assigning it to each other cell shifts the
            // references per cell. For example, =A1 entered in B1 becomes =A2 in B2.
            string? r1c1 = first.HasFormula ? first.FormulaR1C1 : null;
            for (int r = range.Row1; r <= range.Row2; r++)
                for (int c = range.Col1; c <= range.Col2; c++)
                {
                    // The first cell is already written.
                    if (r == range.Row1 && c == range.Col1) continue;
                    // Verdeckte Zellen eines Verbunds bleiben leer.
                    if (sheet.GetMergeAt(r, c) is { } m && (m.Row1 != r || m.Col1 != c)) continue;
                    // Non-formula input is parsed again for each cell, because each cell's own
                    // number format decides how it is stored.
                    if (r1c1 != null) ws.Cell(r, c).FormulaR1C1 = r1c1;
                    else WriteInput(ws.Cell(r, c), text);
                }
        });
    }

    /// <summary>Fehlertext zu einer Formeleingabe ("=…"), sonst null.</summary>
    public string? ValidateFormulaInput(string text)
    {
        var p = CellInputParser.Parse(text, Culture, Language);
        return p.Kind == InputKind.Formula ? FormulaError(p.Formula) : null;
    }

    /// <summary>Prüft eine invariante Formel: Klammern, Anführungszeichen, Blattnamen, Syntax.</summary>
    private string? FormulaError(string formula)
    {
        // Brackets are counted only outside quoted text. A string literal or a quoted sheet name
        // is skipped as a whole.
        int depth = 0;
        for (int i = 0; i < formula.Length; i++)
        {
            char ch = formula[i];
            if (ch is '"' or '\'')
            {
                int end = formula.IndexOf(ch, i + 1);
                while (end >= 0 && end + 1 < formula.Length && formula[end + 1] == ch) end = formula.IndexOf(ch, end + 2);
                if (end < 0) return ch == '"' ? "Ein Anführungszeichen (\") ist nicht geschlossen." : "Ein Blattname in Hochkommas (') ist nicht geschlossen.";
                i = end;
            }
            else if (ch == '(') depth++;
            else if (ch == ')' && --depth < 0) return "Zu viele schließende Klammern \")\".";
        }
        if (depth > 0) return "Es fehlt eine schließende Klammer \")\".";
        // ClosedXML 0.105 kann eine Formel mit Bezug auf ein fehlendes Blatt nicht mehr entfernen.
        foreach (Match m in SheetReference().Matches(StringLiteral().Replace(formula, "\"\"")))
        {
            // Group 1 is a quoted name, with '' turned back into '. Group 2 is a bare name.
            string name = m.Groups[1].Success ? m.Groups[1].Value.Replace("''", "'") : m.Groups[2].Value;
            if (!Workbook.TryGetWorksheet(name, out _)) return $"Das Tabellenblatt „{name}“ gibt es nicht.";
        }
        // The shared workbook is used only under this lock. Only a parse exception marks the
        // formula as invalid.
        try { lock (SyntaxBook) SyntaxBook.Value.Evaluate(formula); }
        catch (ExpressionParseException ex) { return "Die Formel ist ungültig: " + ex.Message; }
        catch { /* gültige Syntax; Auswertung ohne Blatt nicht möglich */ }
        return null;
    }

    [GeneratedRegex("\"(?:[^\"]|\"\")*\"")]
    private static partial Regex StringLiteral();

    /// <summary>
    /// Group 1 matches a quoted name before '!'; group 2 matches a bare name. The lookbehind stops
    /// the tail of another token from being taken as a sheet name.
    /// </summary>
    [GeneratedRegex(@"'((?:[^']|'')+)'!|(?<![\p{L}\p{N}_.\]#])([\p{L}_][\p{L}\p{N}_.]*)!")]
    private static partial Regex SheetReference();

    /// <summary>Text für Editor und Bearbeitungsleiste: Formel in <see cref="Language"/>, sonst der Wert wie getippt.</summary>
    public string GetEditText(SheetModel sheet, int row, int col)
    {
        var cell = sheet.Worksheet.Cell(row, col);
        if (cell.HasFormula) return "=" + FormulaLocalizer.ToLocal(cell.FormulaA1, Language);
        var v = cell.Value;
        string code = FormatCode(cell);
        string text = v.Type switch
        {
            XLDataType.Blank => "",
            XLDataType.Boolean => FormulaLocalizer.LocalizeBoolean(v.GetBoolean(), Language),
            XLDataType.Number when NumberFormats.IsPercent(code) => NumberText(v.GetNumber() * 100) + "%",
            XLDataType.Number => NumberText(v.GetNumber()),
            XLDataType.DateTime => DateText(v.GetDateTime()),
            XLDataType.TimeSpan => TimeText(v.GetTimeSpan()),
            XLDataType.Error => FormulaLocalizer.LocalizeError(v.ToString(), Language),
            _ => v.GetText()
        };
        // Text, der erneut übernommen etwas anderes würde (Zahl, Formel …), behält sein Hochkomma.
        if (v.IsText && text.Length > 0 && !NumberFormats.IsText(code)
            && (text[0] == '\'' || CellInputParser.Parse(text, Culture, Language).Kind != InputKind.Text))
            text = "'" + text;
        return text;
    }

    /// <summary>
    /// G15 keeps at most 15 significant digits, so 0.1 + 0.2 shows as "0.3".
    /// </summary>
    private string NumberText(double n) => n.ToString("G15", Culture);

    /// <summary>
    /// A value at midnight shows only the date. Any other value adds the long time pattern.
    /// </summary>
    private string DateText(DateTime d) => d.TimeOfDay == TimeSpan.Zero
        ? d.ToString(Culture.DateTimeFormat.ShortDatePattern, Culture)
        : d.ToString(Culture.DateTimeFormat.ShortDatePattern + " " + Culture.DateTimeFormat.LongTimePattern, Culture);

    /// <summary>
    /// Hours are total hours, so a span longer than a day stays in hours: 27.5 h gives "27:30:00".
    /// </summary>
    private static string TimeText(TimeSpan t) =>
        $"{(int)t.TotalHours}:{Math.Abs(t.Minutes):00}:{Math.Abs(t.Seconds):00}";

    private static string FormatCode(IXLCell cell)
    {
        var nf = cell.Style.NumberFormat;
        // An empty format string means a built-in format, so its code is looked up by id.
        return string.IsNullOrEmpty(nf.Format) ? NumberFormats.BuiltInFormatCode(nf.NumberFormatId) : nf.Format;
    }

    public CellFormat GetFormat(SheetModel sheet, int row, int col) => CellFormat.From(sheet.Worksheet.Cell(row, col).Style);

    // MARK: - Formate

    /// <summary>
    /// Formatiert den Bereich; ganze Zeilen bzw. Spalten erhalten das Format als Zeilen-/Spaltenformat.
    /// Mehr ganze Zeilen/Spalten als <see cref="RangeSnapshot.MaxLineStyles"/> (oder das ganze Blatt)
    /// formatieren die benutzten Zellen, damit der Schritt rückgängig gemacht werden kann.
    /// </summary>
    public void ApplyStyle(SheetModel sheet, CellRange range, Action<IXLStyle> apply, string description)
    {
        var ws = sheet.Worksheet;
        // Formats on whole lines are set on the rows or columns themselves. Only then does
        // ChangeRange save the line styles for undo.
        bool lines = LineScoped(range);
        // Otherwise whole lines are reduced to the used cells, so the step can be undone cell by
        // cell.
        if (!lines && (range.IsFullRows || range.IsFullColumns)) range = sheet.ClampToUsed(range) ?? CellRange.Single(range.TopLeft);
        ChangeRange(sheet, range, description, () =>
        {
            if (lines && range.IsFullRows) apply(ws.Rows(range.Row1, range.Row2).Style);
            else if (lines) apply(ws.Columns(range.Col1, range.Col2).Style);
            else apply(XlRange(ws, range).Style);
        }, lineStyles: lines);
    }

    /// <summary>Ganze Zeilen oder ganze Spalten (nicht das ganze Blatt), deren Formate sich sichern lassen.</summary>
    private static bool LineScoped(CellRange range) =>
        range.IsFullRows != range.IsFullColumns
        && (range.IsFullRows ? range.RowCount : range.ColCount) <= RangeSnapshot.MaxLineStyles;

    private static IXLRange XlRange(IXLWorksheet ws, CellRange r) => ws.Range(r.Row1, r.Col1, r.Row2, r.Col2);

    /// <summary>Rahmenlinien nach Vorlage; <paramref name="color"/> null = Schwarz.</summary>
    public void SetBorders(SheetModel sheet, CellRange range, BorderPreset preset, XLColor? color)
    {
        // Borders are drawn only around the used part of whole rows or columns.
        if (range.IsFullRows || range.IsFullColumns) range = sheet.ClampToUsed(range) ?? CellRange.Single(range.TopLeft);
        var ws = sheet.Worksheet;
        var c = color ?? XLColor.Black;
        ChangeRange(sheet, range, "Rahmenlinien", () =>
        {
            var xr = XlRange(ws, range);
            var b = xr.Style.Border;
            switch (preset)
            {
                case BorderPreset.None:
                    b.OutsideBorder = XLBorderStyleValues.None;
                    b.InsideBorder = XLBorderStyleValues.None;
                    break;
                case BorderPreset.All:
                    b.SetOutsideBorder(XLBorderStyleValues.Thin).Border.SetOutsideBorderColor(c)
                     .Border.SetInsideBorder(XLBorderStyleValues.Thin).Border.SetInsideBorderColor(c);
                    break;
                case BorderPreset.Outside:
                case BorderPreset.ThickOutside:
                    // ThickOutside shares the colour handling and differs only in line weight.
                    b.OutsideBorder = preset == BorderPreset.Outside ? XLBorderStyleValues.Thin : XLBorderStyleValues.Thick;
                    b.OutsideBorderColor = c;
                    break;
                case BorderPreset.Inside:
                    b.InsideBorder = XLBorderStyleValues.Thin;
                    b.InsideBorderColor = c;
                    break;
                case BorderPreset.Top:
                    xr.FirstRow().Style.Border.SetTopBorder(XLBorderStyleValues.Thin).Border.SetTopBorderColor(c);
                    break;
                case BorderPreset.Bottom:
                case BorderPreset.DoubleBottom:
                    xr.LastRow().Style.Border
                        .SetBottomBorder(preset == BorderPreset.Bottom ? XLBorderStyleValues.Thin : XLBorderStyleValues.Double)
                        .Border.SetBottomBorderColor(c);
                    break;
                case BorderPreset.Left:
                    xr.FirstColumn().Style.Border.SetLeftBorder(XLBorderStyleValues.Thin).Border.SetLeftBorderColor(c);
                    break;
                case BorderPreset.Right:
                    xr.LastColumn().Style.Border.SetRightBorder(XLBorderStyleValues.Thin).Border.SetRightBorderColor(c);
                    break;
            }
        });
    }

    /// <summary>Löscht Inhalte, Formate (samt Verbünden), Kommentare oder alles.</summary>
    public void ClearRange(SheetModel sheet, CellRange range, ClearMode mode)
    {
        var ws = sheet.Worksheet;
        var (options, description) = mode switch
        {
            ClearMode.Contents => (XLClearOptions.Contents, "Inhalte löschen"),
            ClearMode.Formats => (XLClearOptions.NormalFormats | XLClearOptions.MergedRanges, "Formate löschen"),
            ClearMode.Comments => (XLClearOptions.Comments, "Kommentare löschen"),
            _ => (XLClearOptions.Contents | XLClearOptions.NormalFormats | XLClearOptions.MergedRanges | XLClearOptions.Comments, "Alles löschen")
        };
        // Line formats are reset only when the mode clears formats.
        bool formats = options.HasFlag(XLClearOptions.NormalFormats);
        bool lines = formats && LineScoped(range);
        // Comment modes pass comments: true, so the undo step also restores comments.
        ChangeRange(sheet, range, description, () =>
        {
            XlRange(ws, range).Clear(options);
            // Zeilen-/Spaltenformate bleiben beim Löschen der Zellen stehen.
            if (lines && range.IsFullRows) ws.Rows(range.Row1, range.Row2).Style = ws.Style;
            else if (lines) ws.Columns(range.Col1, range.Col2).Style = ws.Style;
        }, lineStyles: lines, comments: mode is ClearMode.Comments or ClearMode.All);
    }

    // MARK: - Zwischenablage

    /// <summary>Kopiert (bzw. schneidet aus): Zellzustände, Verbünde und den angezeigten Text (Tab/Zeilenumbruch).</summary>
    public ClipboardPayload Copy(SheetModel sheet, CellRange range, bool cut)
    {
        if (range.IsFullRows || range.IsFullColumns) range = sheet.ClampToUsed(range) ?? CellRange.Single(range.TopLeft);
        var text = new StringBuilder();
        for (int r = range.Row1; r <= range.Row2; r++)
        {
            if (r > range.Row1) text.Append('\n');
            for (int c = range.Col1; c <= range.Col2; c++)
            {
                if (c > range.Col1) text.Append('\t');
                string t = sheet.GetVisual(r, c).Text;
                // A field containing a tab or line break, or starting with a quote, is quoted with
                // inner quotes doubled. For example, "x" becomes """x""".
                text.Append(t.IndexOfAny(['\t', '\n', '\r']) >= 0 || t.StartsWith('"') ? "\"" + t.Replace("\"", "\"\"") + "\"" : t);
            }
        }
        // The array is indexed relative to the range. Cells without contents or formats stay null.
        var cells = new CellSnapshot[range.RowCount, range.ColCount];
        foreach (var cell in XlRange(sheet.Worksheet, range).CellsUsed(XLCellsUsedOptions.Contents | XLCellsUsedOptions.NormalFormats))
            cells[cell.Address.RowNumber - range.Row1, cell.Address.ColumnNumber - range.Col1] = Snap(cell)!;
        // Only merges that lie wholly inside the range are copied.
        var merges = sheet.Merges.Where(range.Contains).ToList();
        return new ClipboardPayload(sheet, range, cut, cells, merges, text.ToString());
    }

    /// <summary>
    /// Fügt ab der Auswahl ein und gibt den beschriebenen Bereich zurück. Ist die Auswahl ein Vielfaches
    /// der Quelle, wird diese wiederholt; Formeln werden um den Versatz verschoben (beim Transponieren
    /// auch ihre relativen Bezüge). Ein Ausschnitt wird verschoben: nur Bezüge in den Block ziehen mit,
    /// die Quelle wird geleert, und er lässt sich nur einmal einfügen.
    /// </summary>
    public CellRange Paste(SheetModel sheet, CellRange selection, ClipboardPayload payload, PasteMode mode)
    {
        bool cut = payload.IsCut;
        // A cut payload is recorded once pasted. The weak table drops the entry when the payload
        // itself is collected.
        if (cut && _pastedCuts.TryGetValue(payload, out _))
            throw new InvalidOperationException("Ausgeschnittene Zellen können nur einmal eingefügt werden.");
        bool transpose = mode == PasteMode.Transpose;
        // Transposing swaps the block's size, so a 2×3 source fills 3×2.
        int rows = transpose ? payload.Cols : payload.Rows, cols = transpose ? payload.Rows : payload.Cols;
        // A cut is never repeated over a larger selection.
        var (target, repRows, repCols) = PasteTarget(selection, rows, cols, !cut);
        var ws = sheet.Worksheet;
        var src = payload.SourceRange;
        // Merges are recreated only in modes that write formats.
        bool merges = mode is PasteMode.All or PasteMode.Transpose or PasteMode.Formats;

        void Write()
        {
            // The source is cleared before the target is written, so an overlapping target is not
            // wiped afterwards. Its cells are already held in the payload.
            if (cut) XlRange(payload.SourceSheet.Worksheet, src).Clear(XLClearOptions.Contents | XLClearOptions.NormalFormats | XLClearOptions.MergedRanges);
            // Existing merges in the target are dissolved before the payload's merges are applied.
            if (merges) XlRange(ws, target).Clear(XLClearOptions.MergedRanges);
            for (int i = 0; i < target.RowCount; i++)
                for (int j = 0; j < target.ColCount; j++)
                {
                    // Indices wrap around the source block, so repeats cycle through it. With 2
                    // source rows, target row index 4 takes source index 0.
                    int bi = i % rows, bj = j % cols;
                    // When transposing, the source is read with its indices swapped.
                    var s = transpose ? payload.Cells[bj, bi] : payload.Cells[bi, bj];
                    // Verschieben: Bezüge in den verschobenen Block ziehen mit, alle anderen bleiben.
                    if (cut && s?.FormulaA1 != null)
                        s = new CellSnapshot { Row = s.Row, Col = s.Col, Value = s.Value, Style = s.Style,
                                               FormulaA1 = MoveReferences(s.FormulaA1, src, target.Row1 - src.Row1, target.Col1 - src.Col1) };
                    // A cut writes its adjusted A1 formula as is. A copy shifts relative
                    // references through the R1C1 form.
                    WriteSnapshot(ws.Cell(target.Row1 + i, target.Col1 + j), s, mode, shift: !cut);
                }
            if (!merges) return;
            foreach (var m in payload.Merges)
            {
                // Merge corners are taken relative to the source, swapped when transposing, and
                // repeated for each tile of the target.
                int r1 = m.Row1 - src.Row1, c1 = m.Col1 - src.Col1, r2 = m.Row2 - src.Row1, c2 = m.Col2 - src.Col1;
                if (transpose) (r1, c1, r2, c2) = (c1, r1, c2, r2);
                for (int a = 0; a < repRows; a++)
                    for (int b = 0; b < repCols; b++)
                        ws.Range(target.Row1 + a * rows + r1, target.Col1 + b * cols + c1, target.Row1 + a * rows + r2, target.Col1 + b * cols + c2).Merge();
            }
        }

        if (cut)
        {
            // Target and source form one undo step, because the source is cleared.
            ChangeRanges(sheet, target, "Verschieben", [(sheet, target), (payload.SourceSheet, src)], Write);
            // The payload is marked only after the change succeeds, so a failed paste leaves it
            // usable.
            _pastedCuts.AddOrUpdate(payload, payload);
        }
        else
        {
            string description = mode switch
            {
                PasteMode.Values => "Werte einfügen",
                PasteMode.Formats => "Formate einfügen",
                PasteMode.Formulas => "Formeln einfügen",
                PasteMode.Transpose => "Transponiert einfügen",
                _ => "Einfügen"
            };
            ChangeRange(sheet, target, description, Write);
        }
        return target;
    }

    /// <summary>Fügt Text ein: jedes durch Tab/Zeilenumbruch getrennte Feld wird wie eine Eingabe gelesen.</summary>
    public CellRange PasteText(SheetModel sheet, CellRange selection, string text)
    {
        // Tab-separated like a CSV file: fields in quotes may hold tabs and line breaks.
        var rows = ParseCsv(text, '\t');
        // Width comes from the longest row. Shorter rows are padded with empty input.
        int cols = rows.Max(r => r.Count);
        var (target, _, _) = PasteTarget(selection, rows.Count, cols, true);
        var ws = sheet.Worksheet;
        ChangeRange(sheet, target, "Einfügen", () =>
        {
            for (int i = 0; i < target.RowCount; i++)
            {
                var fields = rows[i % rows.Count];
                for (int j = 0; j < target.ColCount; j++)
                    WriteInput(ws.Cell(target.Row1 + i, target.Col1 + j), j % cols < fields.Count ? fields[j % cols] : "");
            }
        });
        return target;
    }

    /// <summary>Zielbereich ab der Auswahl; eine Auswahl, die ein Vielfaches der Quelle ist, wiederholt sie (Excel-Regel).</summary>
    private static (CellRange Target, int RepRows, int RepCols) PasteTarget(CellRange selection, int rows, int cols, bool repeat)
    {
        int repRows = 1, repCols = 1;
        // The source repeats only when the selection is an exact multiple of it in both directions
        // and is not whole lines. Otherwise it is pasted once at the top-left. A 6×4 selection
        // with a 2×2 source gives 3×2 repeats.
        if (repeat && !selection.IsFullRows && !selection.IsFullColumns
            && selection.RowCount % rows == 0 && selection.ColCount % cols == 0)
        {
            repRows = selection.RowCount / rows;
            repCols = selection.ColCount / cols;
        }
        // For example, 2 rows repeated 3 times from row 5 end at row 10.
        int r2 = selection.Row1 + rows * repRows - 1, c2 = selection.Col1 + cols * repCols - 1;
        // The size is checked before anything is written, so an oversized paste changes nothing.
        if (r2 > A1.MaxRows || c2 > A1.MaxCols)
            throw new InvalidOperationException("Der Bereich passt an dieser Stelle nicht mehr auf das Tabellenblatt.");
        return (new CellRange(selection.Row1, selection.Col1, r2, c2), repRows, repCols);
    }

    /// <summary>Zustand einer Zelle mit R1C1-Formel (für verschobenes Einfügen); null bei leerer Zelle.</summary>
    private static CellSnapshot? Snap(IXLCell cell)
    {
        // Null stands for an empty cell. Writing it clears the target's contents or formats.
        if (cell.IsEmpty(XLCellsUsedOptions.Contents | XLCellsUsedOptions.NormalFormats)) return null;
        // Den zwischengespeicherten Wert einer Formel aktuell halten (Werte einfügen).
        if (cell.HasFormula) try { _ = cell.Value; } catch { /* Fehler bleibt beim alten Wert */ }
        // The R1C1 form is kept so the formula can be rewritten relative to any target cell.
        return CellSnapshot.Capture(cell, withR1C1: true);
    }

    /// <summary>Schreibt einen Zellzustand je Einfügemodus; <paramref name="shift"/> verschiebt relative Bezüge.</summary>
    private static void WriteSnapshot(IXLCell cell, CellSnapshot? s, PasteMode mode, bool shift)
    {
        if (mode != PasteMode.Formats)
        {
            if (s == null) cell.Clear(XLClearOptions.Contents);
            else if (s.FormulaA1 != null && mode != PasteMode.Values)
            {
                // Without shifting, or without an R1C1 form, the A1 text is written unchanged, so
                // references keep pointing at the same cells.
                if (shift && s.FormulaR1C1 != null)
                    cell.FormulaR1C1 = mode == PasteMode.Transpose ? TransposeR1C1(s.FormulaR1C1) : s.FormulaR1C1;
                else cell.FormulaA1 = s.FormulaA1;
            }
            else WriteValue(cell, s.Value);
        }
        // Values and Formulas modes leave the target's format untouched.
        if (mode is PasteMode.All or PasteMode.Transpose or PasteMode.Formats)
        {
            // A snapshot without a style clears the target's formats instead of keeping them.
            if (s?.Style != null) cell.Style = s.Style;
            else cell.Clear(XLClearOptions.NormalFormats);
        }
    }

    /// <summary>Vertauscht Zeilen- und Spaltenabstand relativer Bezüge (R[a]C[b] → R[b]C[a]) fürs Transponieren.</summary>
    private static string TransposeR1C1(string formula) => RelativeR1C1().Replace(formula, m =>
        m.Value[0] is '"' or '\'' ? m.Value : "R" + m.Groups[2].Value + "C" + m.Groups[1].Value);

    /// <summary>
    /// The lookarounds keep R and C inside names, functions and absolute parts from matching.
    /// </summary>
    [GeneratedRegex(@"""(?:[^""]|"""")*""|'(?:[^']|'')*'!|(?<![\p{L}\p{N}_.$])R(\[-?\d+\])?C(\[-?\d+\])?(?![\p{L}\p{N}_(\[])")]
    private static partial Regex RelativeR1C1();

    /// <summary>Verschiebt A1-Bezüge (ohne Blattnamen), die ganz in <paramref name="block"/> liegen, um dr/dc.</summary>
    private static string MoveReferences(string formula, CellRange block, int dr, int dc) => A1Reference().Replace(formula, m =>
    {
        // Literals and quoted sheet prefixes match without group 1 and stay as they are. A
        // reference after Sheet! is excluded by the lookbehind.
        if (!m.Groups[1].Success || !A1.TryParseCell(m.Groups[1].Value, out var a)) return m.Value;
        var b = a;
        if (m.Groups[2].Success && !A1.TryParseCell(m.Groups[2].Value, out b)) return m.Value;
        // A reference moves only if both ends lie in the block. A1:A10 stays unchanged when only
        // A1:A5 moves.
        if (!block.Contains(a) || !block.Contains(b)) return m.Value;
        // $ markers keep their places. $B3 moved by 2 rows and 1 column gives $C5.
        string Shift(string r, CellPos p) =>
            (r.StartsWith('$') ? "$" : "") + A1.ColumnName(p.Col + dc) + (r.IndexOf('$', 1) > 0 ? "$" : "") + (p.Row + dr).ToString(CultureInfo.InvariantCulture);
        return Shift(m.Groups[1].Value, a) + (m.Groups[2].Success ? ":" + Shift(m.Groups[2].Value, b) : "");
    });

    /// <summary>
    /// The lookahead excludes names followed by "(", so a function such as LOG10( is not taken as a
    /// cell.
    /// </summary>
    [GeneratedRegex(@"""(?:[^""]|"""")*""|'(?:[^']|'')*'!|(?<![\p{L}\p{N}_.!$:])(\$?[A-Z]{1,3}\$?\d+)(?::(\$?[A-Z]{1,3}\$?\d+))?(?![\p{L}\p{N}_(!:])")]
    private static partial Regex A1Reference();

    /// <summary>Ein Rückgängig-Schritt über mehrere Bereiche, auch auf verschiedenen Blättern.</summary>
    private void ChangeRanges(SheetModel sheet, CellRange range, string description,
                              IReadOnlyList<(SheetModel Sheet, CellRange Range)> parts, Action change)
    {
        // All parts are captured before the change, because the change may clear a source on
        // another sheet.
        var before = parts.Select(p => (p.Sheet, Snap: RangeSnapshot.Capture(p.Sheet.Worksheet, p.Range))).ToList();
        change();
        var after = parts.Select(p => (p.Sheet, Snap: RangeSnapshot.Capture(p.Sheet.Worksheet, p.Range))).ToList();
        void Restore(List<(SheetModel Sheet, RangeSnapshot Snap)> state)
        {
            // Each part restores its own sheet. The single notification goes to the main sheet.
            foreach (var (s, snap) in state) { snap.Restore(s.Worksheet); s.Invalidate(); }
            OnChanged(sheet, false);
        }
        foreach (var p in parts) p.Sheet.Invalidate();
        Record(new UndoAction(description, () => Restore(before), () => Restore(after), sheet, range), sheet, false);
    }

    // MARK: - Ausfüllen

    public void FillDown(SheetModel sheet, CellRange range) => Fill(sheet, range, down: true);
    public void FillRight(SheetModel sheet, CellRange range) => Fill(sheet, range, down: false);

    /// <summary>Kopiert die erste Zeile/Spalte in den Rest (bei nur einer die davor), Formeln verschoben.</summary>
    private void Fill(SheetModel sheet, CellRange range, bool down)
    {
        if (range.IsFullRows || range.IsFullColumns)
        {
            if (sheet.ClampToUsed(range) is not { } used) return;
            range = used;
        }
        int first = down ? range.Row1 : range.Col1, last = down ? range.Row2 : range.Col2;
        // A single row or column is filled from the one before it.
        int source = first == last ? first - 1 : first;
        // Row or column 1 has nothing before it, so the fill does nothing.
        if (source < 1) return;
        var ws = sheet.Worksheet;
        ChangeRange(sheet, range, down ? "Nach unten ausfüllen" : "Nach rechts ausfüllen", () =>
        {
            int lines = down ? range.ColCount : range.RowCount;
            for (int i = 0; i < lines; i++)
            {
                IXLCell At(int p) => down ? ws.Cell(p, range.Col1 + i) : ws.Cell(range.Row1 + i, p);
                var s = Snap(At(source));
                // One snapshot per line is written to every following cell, with relative
                // references shifted each time.
                for (int p = source + 1; p <= last; p++) WriteSnapshot(At(p), s, PasteMode.All, shift: true);
            }
        });
    }

    /// <summary>
    /// Ausfüllkästchen: <paramref name="target"/> enthält <paramref name="source"/>. Zahlen- und Datumsreihen
    /// werden fortgesetzt (Schritt aus den letzten bzw. ersten zwei Werten; ein einzelnes Datum +1 Tag),
    /// alles andere wiederholt, Formeln verschoben. Ein kleineres Ziel leert die herausgenommenen Zellen.
    /// </summary>
    public void AutoFill(SheetModel sheet, CellRange source, CellRange target)
    {
        if (target == source) return;
        var ws = sheet.Worksheet;
        // A target inside the source shrinks it. The cells left out lose their contents but keep
        // their formats.
        if (source.Contains(target))
        {
            ChangeRange(sheet, source, "Ausfüllen", () =>
            {
                if (target.Row2 < source.Row2) ws.Range(target.Row2 + 1, source.Col1, source.Row2, source.Col2).Clear(XLClearOptions.Contents);
                if (target.Col2 < source.Col2) ws.Range(source.Row1, target.Col2 + 1, source.Row2, source.Col2).Clear(XLClearOptions.Contents);
            });
            return;
        }
        // Direction follows the dimension that grew; the target contains the source in the other
        // one.
        bool vertical = target.RowCount != source.RowCount;
        int n = vertical ? source.RowCount : source.ColCount;
        int start = vertical ? source.Row1 : source.Col1;
        int from = vertical ? target.Row1 : target.Col1, to = vertical ? target.Row2 : target.Col2;
        ChangeRange(sheet, target, "Ausfüllen", () =>
        {
            for (int line = 0; line < (vertical ? source.ColCount : source.RowCount); line++)
            {
                IXLCell At(int p) => vertical ? ws.Cell(p, source.Col1 + line) : ws.Cell(source.Row1 + line, p);
                var cells = new CellSnapshot?[n];
                for (int i = 0; i < n; i++) cells[i] = Snap(At(start + i));
                var series = Series(cells);
                for (int p = from; p <= to; p++)
                {
                    // k is the offset from the source start and is negative when filling up or
                    // left.
                    int k = p - start;
                    // Source cells themselves are left as they are.
                    if (k >= 0 && k < n) continue;
                    // This maps k into the source cycle: with n = 3, k = -1 takes cells[2].
                    var s = cells[(k % n + n) % n];
                    if (series == null) { WriteSnapshot(At(p), s, PasteMode.All, shift: true); continue; }
                    WriteValue(At(p), series(k));
                    // s is never null here, because a series exists only when every source cell
                    // holds a value.
                    At(p).Style = s!.Style;
                }
            }
        });
    }

    /// <summary>Wert an Position k einer Zahlen- oder Datumsreihe, oder null, wenn die Zellen keine Reihe bilden.</summary>
    private static Func<int, XLCellValue>? Series(CellSnapshot?[] cells)
    {
        int n = cells.Length;
        // A series needs every cell to hold a plain value; formulas and empty cells are repeated
        // instead.
        if (cells.Any(s => s == null || s.FormulaA1 != null)) return null;
        var type = cells[0]!.Value.Type;
        if (type is not (XLDataType.Number or XLDataType.DateTime) || cells.Any(s => s!.Value.Type != type)) return null;
        // Excel kopiert eine einzelne Zahl, ein einzelnes Datum zählt tageweise weiter.
        if (n == 1 && type == XLDataType.Number) return null;
        double[] v = cells.Select(s => s!.Value.GetUnifiedNumber()).ToArray();
        // The forward step comes from the last two values and the backward step from the first
        // two. For example, 1, 2, 4 continues 6, 8 and runs back 0, -1.
        double forward = n == 1 ? 1 : v[n - 1] - v[n - 2], backward = n == 1 ? 1 : v[1] - v[0];
        return k =>
        {
            // Dates are stepped as OLE automation numbers, so a step of 1 is one day.
            double x = k >= n ? v[n - 1] + forward * (k - n + 1) : v[0] + backward * k;
            return type == XLDataType.DateTime ? DateTime.FromOADate(x) : x;
        };
    }

    // MARK: - Kommentare

    public string? GetComment(SheetModel sheet, int row, int col)
    {
        var cell = sheet.Worksheet.Cell(row, col);
        return cell.HasComment ? cell.GetComment().Text : null;
    }

    /// <summary>Setzt den Kommentar; leerer Text entfernt ihn.</summary>
    public void SetComment(SheetModel sheet, int row, int col, string text)
    {
        var cell = sheet.Worksheet.Cell(row, col);
        ChangeRange(sheet, CellRange.Single(row, col), text.Length == 0 ? "Kommentar löschen" : "Kommentar bearbeiten", () =>
        {
            // The old comment is removed first, so empty text leaves the cell without one.
            cell.Clear(XLClearOptions.Comments);
            if (text.Length > 0) cell.CreateComment().AddText(text);
        }, comments: true);
    }

    // MARK: - Sortieren und Bereiche

    /// <summary>
    /// Sortiert die Zeilen des Bereichs nach <paramref name="keyColumn"/>: Zahlen vor Text vor
    /// Wahrheitswerten vor Fehlern, Text ohne Groß-/Kleinschreibung nach <see cref="Culture"/>,
    /// leere Schlüssel immer zuletzt. Werte, Formeln (relativ) und Formate ziehen mit.
    /// </summary>
    public void Sort(SheetModel sheet, CellRange range, int keyColumn, bool ascending, bool hasHeader)
    {
        // With nothing used, the range stays as given and the row check below handles it.
        if (range.IsFullRows || range.IsFullColumns) range = sheet.ClampToUsed(range) ?? range;
        var data = new CellRange(hasHeader ? range.Row1 + 1 : range.Row1, range.Col1, range.Row2, range.Col2);
        // With fewer than two data rows there is nothing to sort.
        if (data.Row1 >= data.Row2) return;
        // Merges are checked before any change, so a refused sort leaves no undo step.
        if (sheet.Merges.Any(m => m.Intersects(data)))
            throw new InvalidOperationException("Bereiche mit verbundenen Zellen können nicht sortiert werden.");
        var ws = sheet.Worksheet;
        ChangeRange(sheet, data, "Sortieren", () =>
        {
            var rows = new List<(XLCellValue Key, CellSnapshot?[] Cells)>();
            for (int r = data.Row1; r <= data.Row2; r++)
            {
                var cells = new CellSnapshot?[data.ColCount];
                for (int c = data.Col1; c <= data.Col2; c++) cells[c - data.Col1] = Snap(ws.Cell(r, c));
                XLCellValue key;
                // A key whose value cannot be read sorts as blank.
                try { key = ws.Cell(r, keyColumn).Value; } catch { key = Blank.Value; }
                rows.Add((key, cells));
            }
            var comparer = Comparer<XLCellValue>.Create(CompareKeys);
            // Empty text counts as blank, so it also goes last.
            bool IsBlank(XLCellValue v) => v.IsBlank || (v.IsText && v.GetText().Length == 0);
            var filled = rows.Where(x => !IsBlank(x.Key));
            // Blank rows are appended after sorting in both directions. The sort is stable, so
            // equal keys keep their order.
            var sorted = (ascending ? filled.OrderBy(x => x.Key, comparer) : filled.OrderByDescending(x => x.Key, comparer))
                .Concat(rows.Where(x => IsBlank(x.Key))).ToList();
            // The data is cleared first, because null snapshots are skipped while writing back.
            XlRange(ws, data).Clear(XLClearOptions.Contents | XLClearOptions.NormalFormats);
            for (int i = 0; i < sorted.Count; i++)
                for (int c = 0; c < data.ColCount; c++)
                    if (sorted[i].Cells[c] is { } s) WriteSnapshot(ws.Cell(data.Row1 + i, data.Col1 + c), s, PasteMode.All, shift: true);
        });
    }

    /// <summary>
    /// Numbers, dates and durations share rank 0 and compare by numeric value. All error values
    /// compare as equal.
    /// </summary>
    private int CompareKeys(XLCellValue a, XLCellValue b)
    {
        static int Rank(XLCellValue v) => v.Type switch
        {
            XLDataType.Number or XLDataType.DateTime or XLDataType.TimeSpan => 0,
            XLDataType.Text => 1,
            XLDataType.Boolean => 2,
            _ => 3
        };
        int ra = Rank(a), rb = Rank(b);
        if (ra != rb) return ra.CompareTo(rb);
        return ra switch
        {
            0 => a.GetUnifiedNumber().CompareTo(b.GetUnifiedNumber()),
            1 => Culture.CompareInfo.Compare(a.GetText(), b.GetText(), CompareOptions.IgnoreCase),
            2 => a.GetBoolean().CompareTo(b.GetBoolean()),
            _ => 0
        };
    }

    /// <summary>
    /// Erste Zeile als Überschrift: alle ihre gefüllten Zellen sind Text, und darunter steht in einer
    /// dieser Spalten etwas anderes als Text – oder die erste Zeile ist fett, die zweite nicht.
    /// </summary>
    public bool GuessHasHeader(SheetModel sheet, CellRange range)
    {
        // A range with fewer than two used rows has no header.
        if (sheet.ClampToUsed(range) is not { } r || r.RowCount < 2) return false;
        var ws = sheet.Worksheet;
        var headerColumns = new List<int>();
        for (int c = r.Col1; c <= r.Col2; c++)
        {
            var v = ws.Cell(r.Row1, c).CachedValue;
            if (v.IsBlank) continue;
            if (!v.IsText) return false;
            headerColumns.Add(c);
        }
        if (headerColumns.Count == 0) return false;
        // At most 50 rows below the first one are checked.
        int lastRow = Math.Min(r.Row2, r.Row1 + 50);
        foreach (int c in headerColumns)
            for (int row = r.Row1 + 1; row <= lastRow; row++)
            {
                var v = ws.Cell(row, c).CachedValue;
                if (!v.IsBlank && !v.IsText) return true;
            }
        // Fallback when all the values look alike: a bold first cell above a non-bold second row.
        return ws.Cell(r.Row1, r.Col1).Style.Font.Bold && !ws.Cell(r.Row1 + 1, r.Col1).Style.Font.Bold;
    }

    /// <summary>Der Block gefüllter Zellen um <paramref name="pos"/> (Excel: Strg+A, Strg+*).</summary>
    public CellRange CurrentRegion(SheetModel sheet, CellPos pos)
    {
        var ws = sheet.Worksheet;
        // Eine Zeile/Spalte außerhalb des Blatts ist leer; Ecken außerhalb fallen weg.
        bool Filled(int r1, int c1, int r2, int c2)
        {
            // A line lying wholly off the sheet is empty. One that lies partly off is clipped to
            // the sheet.
            if (r1 < 1 && r2 < 1 || c1 < 1 && c2 < 1 || r1 > A1.MaxRows || c1 > A1.MaxCols) return false;
            return ws.Range(Math.Max(1, r1), Math.Max(1, c1), Math.Min(A1.MaxRows, r2), Math.Min(A1.MaxCols, c2))
                .CellsUsed(XLCellsUsedOptions.Contents).Any();
        }
        // Starting from the merge means a click inside a merged block counts its whole area.
        var r = sheet.ExpandToMerges(CellRange.Single(pos));
        while (true)
        {
            // Jede Seite wächst, solange die angrenzende Zeile/Spalte (samt Ecken) etwas enthält.
            var old = r;
            while (Filled(r.Row2 + 1, r.Col1 - 1, r.Row2 + 1, r.Col2 + 1)) r = new CellRange(r.Row1, r.Col1, r.Row2 + 1, r.Col2);
            while (Filled(r.Row1 - 1, r.Col1 - 1, r.Row1 - 1, r.Col2 + 1)) r = new CellRange(r.Row1 - 1, r.Col1, r.Row2, r.Col2);
            while (Filled(r.Row1 - 1, r.Col2 + 1, r.Row2 + 1, r.Col2 + 1)) r = new CellRange(r.Row1, r.Col1, r.Row2, r.Col2 + 1);
            while (Filled(r.Row1 - 1, r.Col1 - 1, r.Row2 + 1, r.Col1 - 1)) r = new CellRange(r.Row1, r.Col1 - 1, r.Row2, r.Col2);
            // Expanding to merges can grow the range again, so the loop repeats until nothing
            // changes.
            r = sheet.ExpandToMerges(r);
            if (r == old) return r;
        }
    }

    /// <summary>F9: alle Formeln neu berechnen und alle Blätter neu zeichnen lassen.</summary>
    public void InvalidateAll()
    {
        // All formulas are recalculated before the sheets are redrawn, so redrawn cells show the
        // new values.
        Workbook.RecalculateAllFormulas();
        foreach (var s in Sheets) s.Invalidate();
    }
}
