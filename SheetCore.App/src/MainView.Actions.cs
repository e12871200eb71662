/*
 * Implements the main view's ribbon and keyboard commands: cell styling, number formats, merging,
 * clipboard, format painter, undo/redo and row/column sizing. Most commands call Prepare to get
 * the document and current sheet, then pass a WorkbookDocument call on the sheet's selection to
 * Run. Toggle commands read the active cell's format through ActiveFormat and apply the opposite
 * value to the whole selection. Copy, paste and the format painter share state across calls: the
 * internal clipboard payload and its text, the painter payload with its sticky flag, and the copy
 * marquee on the grid.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ClosedXML.Excel;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using SheetCore.App.Controls;
using SheetCore.App.Dialogs;
using SheetCore.App.Services;
using SheetCore.Core;

namespace SheetCore.App;

public sealed partial class MainView : UserControl
{
    /// <summary>
    /// Internal copy/cut payload. PasteAsync prefers it over the system clipboard while it still
    /// matches.
    /// </summary>
    private ClipboardPayload? _clipboard;
    /// <summary>
    /// Text of the last internal copy, as also written to the system clipboard. PasteAsync compares
    /// it with the external text to tell whether another program copied something since.
    /// </summary>
    private string? _clipboardText;
    /// <summary>
    /// Payload captured by the format painter. While it is non-null the painter is armed and the
    /// toggle button shows checked.
    /// </summary>
    private ClipboardPayload? _formatPainter;
    /// <summary>
    /// When true, the painter stays armed after each application instead of cancelling after one.
    /// </summary>
    private bool _formatPainterSticky;
    /// <summary>
    /// Time of the previous painter click. OnFormatPainter uses it to detect a double click within
    /// 450 ms.
    /// </summary>
    private DateTime _lastPainterClick;
    /// <summary>
    /// Fill colour remembered from the palette. Choosing "no fill" leaves it unchanged.
    /// </summary>
    private Color _lastFillColor = Color.FromRgb(255, 194, 77);
    /// <summary>
    /// Last font colour picked. Null stands for the automatic colour, which ApplyFontColor maps to
    /// theme colour Text1.
    /// </summary>
    private Color? _lastFontColor;
    private readonly AppSettings _settings = SheetCoreApp.Settings;
    private readonly bool _mobile;
    private WorkbookDocument? _doc;
    private DocumentLocation? _location;
    private bool _updatingUi;
    private bool _compact;
    private readonly Grid _root;
    private readonly SpreadsheetView GridView;
    private readonly TextBox NameBox;
    private readonly TextBox FormulaBar;
    private readonly TextBlock TitleText;
    private readonly TextBlock StatusText;
    private readonly TextBlock AggregateText;
    private readonly TextBlock ModeText;
    private readonly TextBlock ZoomText;
    private readonly TextBlock LanguageBadge;
    private readonly Border ModeDot;
    private readonly Border DirtyMarker;
    private readonly StackPanel SheetTabsPanel;
    private readonly ScrollViewer TabScroller;
    private readonly ContentControl RibbonHost;
    private readonly StackPanel TabStrip;
    private readonly DialogHost Dialogs;
    private readonly FindPanel _find;
    private readonly Border _accessoryBar;
    private readonly Border _warningBar;
    private readonly TextBlock _warningText;
    private readonly Border _statusBar;
    private readonly Panel _backstageLayer;
    private Button? UndoButton;
    private Button? RedoButton;
    private Button? CancelEditButton;
    private Button? CommitEditButton;
    private string? _currentTab;
    private bool _started;
    private readonly TaskCompletionSource _startedTcs = new();
    private TextBlock? _brandText;
    private DispatcherTimer? _aggregateTimer;
    private static readonly FilePickerFileType XlsxType = new("Excel-Arbeitsmappe") { Patterns = new[] { "*.xlsx", "*.xlsm" } };
    private static readonly FilePickerFileType CsvType = new("CSV-Datei") { Patterns = new[] { "*.csv", "*.txt" } };
    private bool _updateRunning;
    private readonly Dictionary<string, Control> _tabs = new();
    private ToggleButton? BoldButton;
    private ToggleButton? ItalicButton;
    private ToggleButton? UnderlineButton;
    private ToggleButton? StrikeButton;
    private ToggleButton? WrapButton;
    private ToggleButton? AlignLeftButton;
    private ToggleButton? AlignCenterButton;
    private ToggleButton? AlignRightButton;
    private ToggleButton? AlignTopButton;
    private ToggleButton? AlignMiddleButton;
    private ToggleButton? AlignBottomButton;
    private ToggleButton? FormatPainterButton;
    private AutoCompleteBox? FontFamilyBox;
    private ComboBox? FontSizeBox;
    private ComboBox? NumberFormatBox;
    private Border? FillColorBar;
    private Border? FontColorBar;
    private ToggleButton? GridLinesToggle;
    private ToggleButton? ShowFormulasToggle;
    private ToggleButton? GridDarkToggle;
    private ToggleButton? GridPaperToggle;
    private ToggleButton? UiNeonToggle;
    private ToggleButton? UiDarkToggle;
    private ToggleButton? LangDeToggle;
    private ToggleButton? LangEnToggle;

    // ==================================================================
    // Aktionen
    // ==================================================================
    private void ApplyStyle(Action<IXLStyle> apply, string description)
    {
        // Stops when Prepare returns false. The style action runs through Run on every cell of the
        // current selection. Focus goes back to the grid only on desktop.
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.ApplyStyle(sheet, sheet.Selection, apply, description));
        if (!_mobile) GridView.Focus();
    }

    /// <summary>
    /// Uses the null-forgiving operator on both _doc and GridView.Sheet, so callers must have a
    /// document loaded; the toggle handlers check _doc first.
    /// </summary>
    private SheetCore.Core.CellFormat ActiveFormat() => _doc!.GetFormat(GridView.Sheet!, GridView.ActiveCell.Row, GridView.ActiveCell.Col);

    private void OnBold()
    {
        if (_doc == null) return;
        // The new value comes from the active cell only. If the active cell is bold and the rest
        // of the selection is not, the whole selection becomes not bold.
        bool v = !ActiveFormat().Bold;
        ApplyStyle(s => s.Font.Bold = v, "Fett");
    }
    private void OnItalic()
    {
        if (_doc == null) return;
        bool v = !ActiveFormat().Italic;
        ApplyStyle(s => s.Font.Italic = v, "Kursiv");
    }
    private void OnUnderline()
    {
        if (_doc == null) return;
        // Any underline other than None, for example Double, toggles to None; None toggles to
        // Single.
        var v = ActiveFormat().Underline == XLFontUnderlineValues.None
            ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None;
        ApplyStyle(s => s.Font.Underline = v, "Unterstrichen");
    }
    private void OnStrike()
    {
        if (_doc == null) return;
        bool v = !ActiveFormat().Strikethrough;
        ApplyStyle(s => s.Font.Strikethrough = v, "Durchgestrichen");
    }
    private void OnWrap()
    {
        if (_doc == null) return;
        bool v = !ActiveFormat().WrapText;
        ApplyStyle(s => s.Alignment.WrapText = v, "Zeilenumbruch");
    }

    private void OnHAlign(string tag)
    {
        if (_doc == null) return;
        // Any tag other than "Left" or "Center" maps to Right.
        var target = tag switch
        {
            "Left" => XLAlignmentHorizontalValues.Left,
            "Center" => XLAlignmentHorizontalValues.Center,
            _ => XLAlignmentHorizontalValues.Right
        };
        // Clicking the alignment the active cell already has resets it to General. Center on a
        // centered cell gives General; Center on a left-aligned cell gives Center.
        if (ActiveFormat().Horizontal == target) target = XLAlignmentHorizontalValues.General;
        ApplyStyle(s => s.Alignment.Horizontal = target, "Ausrichtung");
    }
    private void OnVAlign(string tag)
    {
        // Unlike the horizontal handler this does not toggle, so a repeated click keeps the same
        // value. Tags other than "Top" and "Center" map to Bottom.
        var target = tag switch
        {
            "Top" => XLAlignmentVerticalValues.Top,
            "Center" => XLAlignmentVerticalValues.Center,
            _ => XLAlignmentVerticalValues.Bottom
        };
        ApplyStyle(s => s.Alignment.Vertical = target, "Ausrichtung");
    }
    private void OnIndentIncrease()
    {
        if (_doc == null) return;
        // Capped at 15, so an active cell already at 15 stays at 15. The value is derived from the
        // active cell and written to every selected cell.
        int v = Math.Min(15, ActiveFormat().Indent + 1);
        ApplyStyle(s =>
        {
            // An indent needs a left or right alignment (ClosedXML refuses it with any other), so
            // General, Center and the like are switched to Left first, as Excel does.
            if (s.Alignment.Horizontal is not (XLAlignmentHorizontalValues.Left or XLAlignmentHorizontalValues.Right or XLAlignmentHorizontalValues.Distributed))
                s.Alignment.Horizontal = XLAlignmentHorizontalValues.Left;
            s.Alignment.Indent = v;
        }, "Einzug");
    }
    private void OnIndentDecrease()
    {
        if (_doc == null) return;
        // Floored at 0, so decreasing an unindented cell writes 0 again.
        int v = Math.Max(0, ActiveFormat().Indent - 1);
        ApplyStyle(s => s.Alignment.Indent = v, "Einzug");
    }

    /// <summary>
    /// Ascending ladder of sizes for grow/shrink. Sizes between steps snap to the next step in the
    /// chosen direction.
    /// </summary>
    private static readonly double[] FontSteps = { 8, 9, 10, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 };

    private void ApplyFontSize(double size)
    {
        // Sizes outside 1–409 are dropped silently, with no style change and no message.
        if (size is < 1 or > 409) return;
        ApplyStyle(s => s.Font.FontSize = size, "Schriftgrad");
    }

    private void OnGrowFont()
    {
        if (_doc == null) return;
        double cur = ActiveFormat().FontSize;
        // Picks the first step above the current size, with 0.01 tolerance: 11 gives 12, and 13
        // gives 14. Above the last step it adds 12, capped at 409: 72 gives 84, and 400 gives 409.
        ApplyFontSize(FontSteps.FirstOrDefault(s => s > cur + 0.01, Math.Min(409, cur + 12)));
    }

    private void OnShrinkFont()
    {
        if (_doc == null) return;
        double cur = ActiveFormat().FontSize;
        // Picks the last step below the current size: 12 gives 11, and 13 gives 12. Below the
        // first step it subtracts 1, floored at 1: 8 gives 7.
        ApplyFontSize(FontSteps.LastOrDefault(s => s < cur - 0.01, Math.Max(1, cur - 1)));
    }

    private void PickFill(Control target) =>
        ColorPalette.Show(target, "Keine Füllung", c =>
        {
            // A null choice ("no fill") clears the fill but keeps the remembered colour. The
            // colour bars update before the style is applied.
            if (c is { } cc) _lastFillColor = cc; // zuletzt gewählte Füllfarbe erinnern
            UpdateColorBars();
            ApplyFill(c);
        }, _mobile);

    private void ApplyFill(Color? c)
    {
        if (c is { } col)
            ApplyStyle(s =>
            {
                // The pattern is set to Solid together with the colour. Only R, G and B are
                // copied, so the picked colour's alpha is dropped.
                s.Fill.PatternType = XLFillPatternValues.Solid;
                s.Fill.BackgroundColor = XLColor.FromArgb(col.R, col.G, col.B);
            }, "Füllfarbe");
        else
            ApplyStyle(s => s.Fill.PatternType = XLFillPatternValues.None, "Füllung entfernen");
    }

    private void PickFontColor(Control target) =>
        ColorPalette.Show(target, "Automatisch", c => { _lastFontColor = c; UpdateColorBars(); ApplyFontColor(c); }, _mobile);

    private void ApplyFontColor(Color? c)
    {
        // Null, the palette's automatic entry, becomes theme colour Text1 instead of a fixed RGB
        // value.
        var color = c == null ? XLColor.FromTheme(XLThemeColor.Text1) : XLColor.FromArgb(c.Value.R, c.Value.G, c.Value.B);
        ApplyStyle(s => s.Font.FontColor = color, "Schriftfarbe");
    }

    private void SetBorders(BorderPreset preset)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.SetBorders(sheet, sheet.Selection, preset, null));
    }

    private void OnNumberFormatChanged()
    {
        // Ignores changes while _updatingUi is set, so code that syncs the box to the active cell
        // does not restyle cells. Items that are not a NumberFormatPreset are ignored too.
        if (_updatingUi || NumberFormatBox?.SelectedItem is not NumberFormatPreset p) return;
        if (p.Id == -2) // Zahlen formatieren…
        {
            // The dialog task is not awaited. UpdateFormatUi runs once the dialog is shown, before
            // it closes, so the box goes back to matching the active cell instead of keeping the
            // dialog entry.
            _ = FormatCellsAsync(0);
            UpdateFormatUi();
            return;
        }
        ApplyPreset(p);
    }

    private void ApplyPreset(NumberFormatPreset p)
    {
        // A preset with a non-empty code sets a custom format string. A preset with an empty code
        // sets a built-in number format id.
        if (p.Code.Length > 0) ApplyStyle(s => s.NumberFormat.Format = p.Code, "Zahlenformat");
        else ApplyStyle(s => s.NumberFormat.NumberFormatId = p.Id, "Zahlenformat");
    }

    private void ChangeDecimals(int delta)
    {
        if (_doc == null || GridView.Sheet == null) return;
        CellPos a = GridView.ActiveCell;
        CellFormat f = ActiveFormat();
        double? value = null;
        // Reads the active cell's value as a number for NumberFormats.ChangeDecimals. A failed
        // read or a non-numeric value leaves it null.
        try
        {
            XLCellValue v = GridView.Sheet.Worksheet.Cell(a.Row, a.Col).Value;
            if (v.IsUnifiedNumber) value = v.GetUnifiedNumber();
        }
        catch { }
        // The new code comes from the active cell's effective format and value, but is applied to
        // the whole selection.
        string code = NumberFormats.ChangeDecimals(f.EffectiveNumberFormat, delta, value);
        ApplyStyle(s => s.NumberFormat.Format = code, delta > 0 ? "Dezimalstelle hinzufügen" : "Dezimalstelle entfernen");
    }

    private async Task FormatCellsAsync(int tab)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var a = GridView.ActiveCell;
        XLCellValue value;
        // A cell whose value cannot be read opens the dialog as blank instead of failing.
        try { value = sheet.Worksheet.Cell(a.Row, a.Col).Value; }
        catch { value = Blank.Value; }
        var panel = new FormatCellsPanel(doc.GetFormat(sheet, a.Row, a.Col), value, doc.Culture, _mobile);
        // Preselects the requested tab; index 0 is used by the number-format box.
        if (panel.Content is TabControl tc) tc.SelectedIndex = tab;
        // Only the first button (OK, index 0) continues. Cancel or any other result leaves the
        // sheet unchanged.
        if (await Dialogs.ShowAsync("Zellen formatieren", panel, new[] { "OK", "Abbrechen" }, 0, 1, null, null, 620, true) != 0) return;
        var change = panel.BuildChange();
        // A null change from the panel means nothing is applied.
        if (change != null) Run(() => doc.ApplyStyle(sheet, sheet.Selection, change, "Zellen formatieren"));
        if (!_mobile) GridView.Focus();
    }

    // -------- Verbinden/Trennen ---------------------------------------
    private async Task MergeAsync(bool center)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // A single cell cannot be merged, so this returns silently.
        if (sel.IsSingleCell) return;
        if (sel.IsFullColumns || sel.IsFullRows)
        {
            await ShowError("Ganze Zeilen oder Spalten können nicht verbunden werden. Bitte einen Zellbereich markieren.");
            return;
        }
        // The confirmation appears only if data would be lost.
        if (doc.MergeWouldLoseData(sheet, sel)
            && !await Confirm("Zellen verbinden",
                "Beim Verbinden bleibt nur der Wert der Zelle links oben erhalten. Fortfahren?")) return;
        // Runs only after the data-loss check passed or the user confirmed.
        Run(() => doc.MergeCells(sheet, sel, center));
        // Widens the new selection with ExpandToMerges so it lines up with merged blocks.
        GridView.SelectRange(sheet.ExpandToMerges(sel));
    }

    private void OnUnmerge()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        Run(() => doc.UnmergeCells(sheet, sheet.Selection));
    }

    // -------- Zwischenablage ------------------------------------------
    private IClipboard? Clipboard => TopLevel.GetTopLevel(this)?.Clipboard;

    private async Task CopyOrCutAsync(bool cut)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        try
        {
            // The payload is stored internally and marked with the marquee before the system
            // clipboard is written. If that write fails, paste inside the app still works.
            var payload = doc.Copy(sheet, sheet.Selection, cut);
            _clipboard = payload;
            _clipboardText = payload.Text;
            GridView.SetCopyMarquee(sheet, payload.SourceRange);
            SetStatus(cut
                ? "Ausgeschnitten – Zielzelle wählen und einfügen."
                : "Kopiert – Zielzelle wählen und einfügen.");
            if (Clipboard is { } cb)
            {
                try { await cb.SetTextAsync(payload.Text); }
                catch { /* externe Zwischenablage nicht verfügbar – interne genügt */ }
            }
        }
        catch (Exception ex) { await ShowError(ex.Message); }
        if (!_mobile) GridView.Focus();
    }

    private async Task PasteAsync(PasteMode mode)
    {
        if (!Prepare(out var doc, out var sheet)) return;
        string? external = null;
        if (Clipboard is { } cb)
        {
            // Any failure reading the system clipboard counts as no external text.
            try { external = await cb.TryGetTextAsync(); }
            catch { external = null; }
        }
        try
        {
            CellRange target;
            // The internal payload is used only if its source sheet is still in the document and
            // the system clipboard has no text or the same text after Normalize. If another
            // program copied something since, its text is pasted instead.
            bool internalOk = _clipboard != null && doc.Sheets.Contains(_clipboard.SourceSheet)
                              && (external == null || Normalize(external) == Normalize(_clipboardText));
            if (internalOk)
            {
                var p = _clipboard;
                target = doc.Paste(sheet, sheet.Selection, p!, mode);
                // A cut payload is used up by one paste and the marquee is cleared; a copy payload
                // stays for repeated pastes.
                if (p!.IsCut)
                {
                    _clipboard = null;
                    GridView.SetCopyMarquee(null, null);
                }
            }
            else if (!string.IsNullOrEmpty(external))
            {
                // Formats-only paste has nothing to take from plain text, so it does nothing.
                if (mode == PasteMode.Formats) return;
                target = doc.PasteText(sheet, sheet.Selection, external);
            }
            else return;
            // Selects the pasted range with its top-left cell active.
            GridView.SelectRange(target, target.TopLeft);
            SetStatus($"Eingefügt in {target}.");
            if (!_mobile) GridView.Focus();
        }
        catch (Exception ex) { await ShowError(ex.Message); }
    }

    /// <summary>
    /// Makes clipboard text comparable: null becomes empty, CRLF becomes LF, and trailing line
    /// breaks are removed. "a\tb\r\n" and "a\tb" compare equal.
    /// </summary>
    private static string Normalize(string? s) => (s ?? "").Replace("\r\n", "\n").TrimEnd('\n', '\r');

    // -------- Format übertragen ---------------------------------------
    private void OnFormatPainter()
    {
        DateTime now = DateTime.Now;
        // The double-click check comes before the cancel branch. A quick second click after arming
        // makes the painter sticky instead of disarming it; a slower click cancels.
        bool doubleClick = (now - _lastPainterClick).TotalMilliseconds < 450;
        _lastPainterClick = now;
        if (doubleClick && _formatPainter != null)
        {
            _formatPainterSticky = true; // mehrfach anwenden
            UpdateFormatPainterUi();
            SetStatus("Format übertragen (mehrfach) – Esc oder erneuter Klick beendet.");
            return;
        }
        if (_formatPainter != null)
        {
            CancelFormatPainter();
            return;
        }
        // When Prepare fails the button is still refreshed, so a toggle that checked itself on
        // click shows unchecked again.
        if (!Prepare(out var doc, out var sheet)) { UpdateFormatPainterUi(); return; }
        try
        {
            // Captured as a normal copy (not cut); only its formats are used later, through
            // PasteMode.Formats.
            _formatPainter = doc.Copy(sheet, sheet.Selection, false);
            _formatPainterSticky = false;
            GridView.SetCopyMarquee(sheet, _formatPainter.SourceRange);
            SetStatus("Format übertragen – Zielbereich markieren.");
        }
        catch (Exception ex) { _ = ShowError(ex.Message); }
        UpdateFormatPainterUi();
        if (!_mobile) GridView.Focus();
    }

    private void UpdateFormatPainterUi()
    {
        if (FormatPainterButton != null) FormatPainterButton.IsChecked = _formatPainter != null;
    }

    /// <summary>Wendet den übertragenen Stil auf die markierte Auswahl an.</summary>
    private void ApplyFormatPainterIfActive()
    {
        if (_formatPainter == null || _doc == null || GridView.Sheet == null) return;
        var sheet = GridView.Sheet;
        // Applies to whatever selection is current when called. A non-sticky painter disarms after
        // this one application.
        Run(() => _doc.Paste(sheet, sheet.Selection, _formatPainter, PasteMode.Formats));
        if (!_formatPainterSticky) CancelFormatPainter();
    }

    private void CancelFormatPainter()
    {
        _formatPainter = null;
        _formatPainterSticky = false;
        UpdateFormatPainterUi();
        // Puts the marquee back on the internal clipboard's source, which the painter had
        // replaced, or clears it when there is none.
        GridView.SetCopyMarquee(_clipboard?.SourceSheet, _clipboard?.SourceRange);
        StatusText.Text = "";
    }

    // -------- Rückgängig / Wiederholen ---------------------------------
    private void OnUndo()
    {
        if (_doc == null) return;
        // While a cell is being edited, Undo cancels the edit and does not step back in the
        // history.
        if (GridView.IsEditing) { GridView.CancelEdit(); return; }
        try { AfterHistoryStep(_doc.Undo()); }
        catch (Exception ex) { _ = ShowError("Rückgängig fehlgeschlagen: " + ex.Message); }
    }

    private void OnRedo()
    {
        // Redo first commits an open edit. If the commit fails, the redo is not performed.
        if (_doc == null || (GridView.IsEditing && !GridView.CommitEdit())) return;
        try { AfterHistoryStep(_doc.Redo()); }
        catch (Exception ex) { _ = ShowError("Wiederholen fehlgeschlagen: " + ex.Message); }
    }

    private void AfterHistoryStep(UndoAction? a)
    {
        if (a == null || _doc == null) return;
        // The view switches sheet and selection only if the action's sheet is still in the
        // document; the description is shown in either case.
        if (a.Sheet != null && _doc.Sheets.Contains(a.Sheet))
        {
            if (!ReferenceEquals(a.Sheet, GridView.Sheet)) SwitchToSheet(a.Sheet);
            if (a.Range is { } r) GridView.SelectRange(r);
        }
        SetStatus(a.Description);
        if (!_mobile) GridView.Focus();
    }

    // -------- Zeilen/Spalten einfügen/löschen -------------------------
    private void OnInsertRows()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // Inserts as many rows as are selected, capped at 10000, at the first selected row; a
        // full-column selection inserts one. Selecting rows 5–7 inserts three rows and then
        // selects rows 5–7.
        int count = sel.IsFullColumns ? 1 : Math.Min(sel.RowCount, 10000);
        Run(() => doc.InsertRows(sheet, sel.Row1, count));
        GridView.SelectRange(CellRange.Rows(sel.Row1, sel.Row1 + count - 1));
    }

    private void OnInsertColumns()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // Same rule as rows, with a cap of 1000 columns; a full-row selection inserts one column.
        int count = sel.IsFullRows ? 1 : Math.Min(sel.ColCount, 1000);
        Run(() => doc.InsertColumns(sheet, sel.Col1, count));
        GridView.SelectRange(CellRange.Columns(sel.Col1, sel.Col1 + count - 1));
    }

    private void OnDeleteRows()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // A full-column selection is refused here. Any other selection deletes every row it spans.
        if (sel.IsFullColumns)
        {
            _ = ShowError("Bitte Zeilen oder Zellen markieren, deren Zeilen gelöscht werden sollen.");
            return;
        }
        Run(() => doc.DeleteRows(sheet, sel.Row1, sel.RowCount));
        // After deletion the cell at the old top-left corner becomes active.
        GridView.SelectCell(sel.Row1, sel.Col1);
    }

    private void OnDeleteColumns()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        if (sel.IsFullRows)
        {
            _ = ShowError("Bitte Spalten oder Zellen markieren, deren Spalten gelöscht werden sollen.");
            return;
        }
        Run(() => doc.DeleteColumns(sheet, sel.Col1, sel.ColCount));
        GridView.SelectCell(sel.Row1, sel.Col1);
    }

    private async Task OnRowHeightAsync()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // The row height is stored in pixels and shown in points. The dialog accepts 0–409, parsed
        // with the current culture.
        double current = SheetLayout.PixelsToPoints(sheet.Layout.GetRowHeight(sel.Row1));
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        string? raw = await Dialogs.InputAsync("Zeilenhöhe", "Zeilenhöhe in Punkt (0 – 409):",
            current.ToString("0.##", culture),
            s => double.TryParse(s, System.Globalization.NumberStyles.Float, culture, out double v) && v is >= 0 and <= 409
                ? null : "Bitte eine Zahl zwischen 0 und 409 eingeben.");
        if (raw == null) return;
        // The validator has already accepted this text with the same culture and number style, so
        // parsing again succeeds.
        double pt = double.Parse(raw, System.Globalization.NumberStyles.Float, culture);
        // A full-column selection sets only its first row. Otherwise the span is capped at 20000
        // rows past the first: rows 1–50000 set rows 1–20001.
        int r2 = sel.IsFullColumns ? sel.Row1 : Math.Min(sel.Row2, sel.Row1 + 20000);
        Run(() => doc.SetRowHeight(sheet, sel.Row1, r2, SheetLayout.PointsToPixels(pt)));
    }

    private async Task OnColumnWidthAsync()
    {
        if (!Prepare(out var doc, out var sheet)) return;
        var sel = sheet.Selection;
        // The column width is stored in pixels and shown in characters. The dialog accepts 0–255.
        double current = SheetLayout.PixelsToChars(sheet.Layout.GetColumnWidth(sel.Col1));
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        string? raw = await Dialogs.InputAsync("Spaltenbreite", "Spaltenbreite in Zeichen (0 – 255):",
            current.ToString("0.##", culture),
            s => double.TryParse(s, System.Globalization.NumberStyles.Float, culture, out double v) && v is >= 0 and <= 255
                ? null : "Bitte eine Zahl zwischen 0 und 255 eingeben.");
        if (raw == null) return;
        double chars = double.Parse(raw, System.Globalization.NumberStyles.Float, culture);
        // A full-row selection sets only its first column. Otherwise the span is capped at 2000
        // columns past the first.
        int c2 = sel.IsFullRows ? sel.Col1 : Math.Min(sel.Col2, sel.Col1 + 2000);
        Run(() => doc.SetColumnWidth(sheet, sel.Col1, c2, SheetLayout.CharsToPixels(chars)));
    }
}
