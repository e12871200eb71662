/*
 * Lays out and scrolls a spreadsheet grid hosted in an Avalonia Grid. A drawing surface and an
 * overlay canvas share the star cell, and the vertical and horizontal scroll bars take the Auto
 * column and row. UpdateLayoutCache turns the sheet's zoom, frozen panes, TopRow/LeftColumn and
 * the pixel offsets _offX/_offY into the _cols/_rows segment lists, which the scroll bar sizing,
 * ColX/RowY and the surface then read. The scroll bars, ScrollBy, ScrollPixels and EnsureVisible
 * move TopRow/LeftColumn and the offsets on the sheet model, then rebuild the segments before
 * repainting, and reposition the editor while a cell is being edited. The Document and Sheet
 * setters reset caches, offsets and selection state, and document change events keep the shown
 * sheet part of the document.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using SheetCore.Core;

namespace SheetCore.App.Controls;

/// <summary>
/// Tabellen-Editor: Spaltenköpfe, Zeilenköpfe, Gitter, Zellinhalt und Formeleingabe.
/// Eingebettete Grafiken und Excel-Kommentarbereiche.
///
/// Architektur: _cols/_rows SIND die Render-Liste – eingefrorene Segmente stehen immer am Anfang.
/// Scrollen geschieht pixelweise: _offX/_offY sind der Versatz des jeweils ersten sichtbaren
/// Segments, das Raster rückt ohne Sprünge nach.
/// </summary>
public sealed partial class SpreadsheetView : Grid
{
    private readonly SheetSurface _surface;
    private readonly Canvas _overlay;
    private readonly ScrollBar _vBar, _hBar;

    // Render-Segmente: beim letzten Layout berechnet; eingefroren am Anfang
    private readonly List<Seg> _cols = [];
    private readonly List<Seg> _rows = [];
    /// <summary>
    /// Number of leading entries in _cols/_rows that belong to frozen panes; loops over the
    /// scrollable part start at these indices. Zero-width frozen columns or rows get no segment, so
    /// a count can be lower than FrozenColumns/FrozenRows.
    /// </summary>
    private int _frozenColSegs, _frozenRowSegs;
    /// <summary>
    /// Both are measured from the view's left/top edge, so they include the row header width or the
    /// column header height.
    /// </summary>
    private double _frozenColsEnd, _frozenRowsEnd; // x-/y-Ende der eingefrorenen Segmente
    /// <summary>
    /// Start values only; UpdateLayoutCache recomputes both from zoom, touch mode and the digit
    /// count of the row numbers.
    /// </summary>
    private double _rowHeaderW = 46, _colHeaderH = 22;
    private GridTheme _theme = GridTheme.Neon;
    /// <summary>
    /// _updatingScrollBars is set while UpdateScrollBars writes bar values, so OnScrollBar ignores
    /// the ValueChanged events this triggers.
    /// </summary>
    private bool _showGridLines = true, _showFormulas, _touchMode, _updatingScrollBars;
    private SelectionKind _selectionKind;
    private readonly DispatcherTimer _autoScrollTimer, _marqueeTimer;
    /// <summary>
    /// ScrollPixels keeps each offset at least zero and below the height/width of the
    /// TopRow/LeftColumn segment, carrying any excess into TopRow/LeftColumn. The other paths that
    /// set TopRow or LeftColumn reset the offset to zero.
    /// </summary>
    private double _offX, _offY; // pixelweiser Versatz der scrollbaren Bereiche
    private double _marqueeOffset;
    private SheetModel? _marqueeSheet;
    private CellRange? _marqueeRange;
    private WorkbookDocument? _document;
    private SheetModel? _sheet;

    // Anker/Endpunkt der mehrzelligen Markierung (für Extend / Auto-Scroll)
    private CellPos _anchor = new(1, 1), _extendEnd = new(1, 1);

    // ---------- Formeleingabe ----------
    private TextBox _editor = null!;
    private Popup _acPopup = null!;
    private ListBox _acList = null!;
    private TextBox _formulaBar = null!;
    private bool _isEditing, _enterMode, _syncingText;
    private CellPos _editCell;
    private int _acTokenStart = -1, _acTokenLength;

    // Zeigemodus (Referenz-Pointing) während Formel-Eingabe
    private int _lastRefStart = -1, _lastRefLength;
    private string _lastRefText = "";
    private CellPos _pointAnchor, _pointCursor;
    private DragMode _dragMode;

    // Spaltenbreite/Zeilenhöhe per Maus ziehen (Index, Startposition, Startgröße)
    private int _resizeIndex;
    private double _resizeStartPos, _resizeStartSize;
    private double _resizeSegStart, _resizeEdge, _resizeNewSize;

    // Ausfüllkästchen: gezogener Bereich (Ziel) über der Quelle
    private CellRange _fillSource;
    private CellRange? _fillTarget;
    private Avalonia.Point _lastMouse;

    // Touch: Finger für Pinch-Zoom,
    // Tipp/Langdruck sowie Wischbewegung mit kinetischem Nachlauf
    private readonly Dictionary<long, Avalonia.Point> _touches = [];
    private GridHit _touchHit;
    private Avalonia.Point _touchStart, _touchLast;
    private DateTime _touchStartTime, _lastTapTime;
    private double _pinchStartDistance, _pinchStartZoom;
    private Avalonia.Vector _velocity;
    private DateTime _lastMoveTime;
    private DispatcherTimer _longPressTimer, _kineticTimer;
    private IPointer? _touchPointer;
    private CellPos _lastTapCell = new(-1, -1);

    // Kommentaranker, kumulatives Mausrad-Guthaben
    private CellPos? _commentCell;
    private double _wheelAccumulatorY, _wheelAccumulatorX;
    public const string FontFallback = "fonts:SheetCore#Carlito";

    // Caches
    private readonly Dictionary<CellVisual, CachedText> _textCache = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, FormattedText> _headerTextCache = [];
    private readonly Dictionary<(string FontName, bool Bold, bool Italic), Typeface> _typefaces = [];
    private IPen? _selPen, _selGlow1, _selGlow2;
    private GridTheme? _selPenTheme;
    private readonly Dictionary<(uint Color, BorderLine Style), IPen> _borderPens = [];
    private readonly Dictionary<string, Avalonia.Media.Imaging.Bitmap?> _pictureCache = [];


    // ---------- Referenzhervorhebung (Formel-Eingabe) ----------
    private readonly List<(CellRange Range, Color Color)> _refHighlights = [];

    private readonly Dictionary<(string FontName, double ScaledSizePt, bool Bold, bool Italic), double> _hashWidths = [];

    public SpreadsheetView()
    {
        Focusable = true;
        ClipToBounds = true;
        ColumnDefinitions = new ColumnDefinitions("*,Auto");
        RowDefinitions = new RowDefinitions("*,Auto");

        // The overlay is added after the surface and sits in the same grid cell, so it is drawn on
        // top of it.
        _surface = new SheetSurface(this);
        Children.Add(_surface);
        _overlay = new Canvas { ClipToBounds = true };
        Children.Add(_overlay);

        // Bar values are row and column numbers, not pixels, so a SmallChange of 1 moves by one
        // row or column.
        _vBar = new ScrollBar { Orientation = Orientation.Vertical, SmallChange = 1, Focusable = false, AllowAutoHide = false };
        Grid.SetColumn(_vBar, 1);
        _vBar.ValueChanged += (_, e) => OnScrollBar(true, e.NewValue);
        Children.Add(_vBar);

        _hBar = new ScrollBar { Orientation = Orientation.Horizontal, SmallChange = 1, Focusable = false, AllowAutoHide = false };
        Grid.SetRow(_hBar, 1);
        _hBar.ValueChanged += (_, e) => OnScrollBar(false, e.NewValue);
        Children.Add(_hBar);

        _autoScrollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(45) };
        _autoScrollTimer.Tick += (_, _) => OnAutoScrollTick();
        _marqueeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(60) };
        _marqueeTimer.Tick += (_, _) =>
        {
            // The offset cycles through 0 to 9, so 9 wraps to (9 + 1) % 10 = 0. Each tick repaints
            // the surface, which animates the copy marquee.
            _marqueeOffset = (_marqueeOffset + 1) % 10;
            _surface.InvalidateVisual();
        };

        InitEditor();
    }

    // ---------- Ereignisse ----------
    public event EventHandler? SelectionChanged;
    public event EventHandler? SelectionCompleted;
    public event EventHandler? ZoomChanged;
    public event EventHandler<GridContextMenuEventArgs>? ContextMenuRequested;
    public event EventHandler<string>? ErrorRaised;
    public event EventHandler? ActiveCellTapped;

    // ---------- Eigenschaften ----------
    public WorkbookDocument? Document
    {
        get => _document;
        set
        {
            // Reassigning the same document does nothing, so the Changed handler is never attached
            // twice.
            if (ReferenceEquals(_document, value)) return;
            // Any open edit is cancelled first. The Changed handler then moves from the old
            // document to the new one.
            CancelEdit();
            if (_document is not null) _document.Changed -= OnDocumentChanged;
            _document = value;
            if (_document is not null) _document.Changed += OnDocumentChanged;
            ClearTextCache();
            // A marquee from the previous document is dropped, and UpdateMarqueeTimer stops its
            // timer.
            _marqueeRange = null;
            UpdateMarqueeTimer();
            // Shows the first sheet, or null for a null document or an empty sheet list. The Sheet
            // setter performs the rest of the reset.
            Sheet = _document?.Sheets.FirstOrDefault();
        }
    }

    public SheetModel? Sheet
    {
        get => _sheet;
        set
        {
            if (ReferenceEquals(_sheet, value)) return;
            CancelEdit();
            _sheet = value;
            // The offsets describe the previous sheet's scroll position, so they restart at zero
            // while TopRow/LeftColumn come from the new sheet.
            _offX = _offY = 0;
            if (_sheet is not null)
            {
                // Auswahl auf verbundene Zellen ausdehnen
                var sel = _sheet.Selection;
                // Whole-row and whole-column selections stay as they are; any other selection is
                // widened by ExpandToMerges.
                if (!sel.IsFullColumns && !sel.IsFullRows) _sheet.Selection = _sheet.ExpandToMerges(sel);
                // Both branches yield a position equal to ActiveCell, so the anchor lands on the
                // active cell and the extend end on the selection's bottom-right corner.
                _anchor = _sheet.Selection.TopLeft == _sheet.ActiveCell
                    ? _sheet.Selection.TopLeft : _sheet.ActiveCell;
                _extendEnd = _sheet.Selection.BottomRight;
                // The full-sheet test comes first, so it wins over the column and row tests.
                _selectionKind = _sheet.Selection.IsFullSheet ? SelectionKind.All
                    : _sheet.Selection.IsFullColumns ? SelectionKind.Columns
                    : _sheet.Selection.IsFullRows ? SelectionKind.Rows : SelectionKind.Cells;
            }
            ClearTextCache();
            InvalidateAll();
            // Both events fire even when the new sheet is null, because Zoom then reports 1.
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            ZoomChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public GridTheme Scheme
    {
        get => _theme;
        set { _theme = value; ClearTextCache(); InvalidateAll(); }
    }

    public bool GridLinesVisible
    {
        get => _showGridLines;
        // Only a repaint is needed, because segment geometry does not depend on grid lines.
        set { _showGridLines = value; _surface.InvalidateVisual(); }
    }

    public bool ShowFormulas
    {
        get => _showFormulas;
        // Formula display changes the text shown in cells, so cached cell text is discarded.
        set { _showFormulas = value; ClearTextCache(); _surface.InvalidateVisual(); }
    }

    public bool TouchMode
    {
        get => _touchMode;
        // Hiding the bars also makes UpdateScrollBars return early. Headers grow, because
        // UpdateLayoutCache uses larger header sizes in touch mode.
        set { _touchMode = value; _vBar.IsVisible = !value; _hBar.IsVisible = !value; InvalidateAll(); }
    }

    public double Zoom => _sheet?.Zoom ?? 1;
    public CellPos ActiveCell => _sheet?.ActiveCell ?? new(1, 1);
    public CellRange Selection => _sheet?.Selection ?? CellRange.Single(1, 1);

    public void SetZoom(double zoom)
    {
        if (_sheet is null) return;
        // Rounds to two decimals, then clamps to 0.25..4; for example 1.234 becomes 1.23 and 5
        // becomes 4. A change smaller than 0.001 is ignored, so a repeated request keeps the
        // current scroll offsets.
        zoom = Math.Clamp(Math.Round(zoom, 2), 0.25, 4);
        if (Math.Abs(zoom - _sheet.Zoom) < 0.001) return;
        _sheet.Zoom = zoom;
        // Pixel offsets only fit the old zoom's row heights and column widths, so they are reset.
        _offX = _offY = 0;
        ClearTextCache();
        InvalidateAll();
        ZoomChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Rahmen eines verschobenen/kopierten Bereichs als gestrichelte Markierung anzeigen.</summary>
    public void SetCopyMarquee(SheetModel? sheet, CellRange? range)
    {
        _marqueeSheet = sheet; _marqueeRange = range;
        UpdateMarqueeTimer();
        _surface.InvalidateVisual();
    }

    private void UpdateMarqueeTimer()
    {
        // The timer only runs while a marquee exists for the sheet currently shown. Because
        // InvalidateAll calls this, switching sheets stops or resumes it.
        bool shouldRun = _marqueeRange is not null && ReferenceEquals(_marqueeSheet, _sheet);
        if (shouldRun && !_marqueeTimer.IsEnabled) _marqueeTimer.Start();
        else if (!shouldRun && _marqueeTimer.IsEnabled) _marqueeTimer.Stop();
    }

    public void InvalidateAll()
    {
        // Order matters: the segment lists are rebuilt before UpdateScrollBars counts visible rows
        // from them, and before the repaint and the editor placement.
        UpdateLayoutCache();
        UpdateScrollBars();
        UpdateMarqueeTimer();
        _surface.InvalidateVisual();
        if (_isEditing) PositionEditor();
    }

    /// <summary>
    /// Reagiert auf Dokumentänderungen: leert den Zelltext-Cache und wechselt auf das erste Blatt,
    /// wenn das aktuelle Blatt nicht mehr im Dokument ist.
    /// </summary>
    private void OnDocumentChanged(object? sender, DocumentChangedEventArgs e)
    {
        ClearTextCache();
        // If the shown sheet was removed, assigning Sheet runs its own reset and InvalidateAll,
        // hence the early return.
        if (_sheet is not null && _document is not null && !_document.Sheets.Contains(_sheet))
        {
            Sheet = _document.Sheets.FirstOrDefault();
            return;
        }
        if (_sheet is not null)
        {
            // Auswahl auf verbundene Zellen ausdehnen
            var sel = _sheet.Selection;
            if (!sel.IsFullColumns && !sel.IsFullRows) _sheet.Selection = _sheet.ExpandToMerges(sel);
        }
        InvalidateAll();
    }

    private double ViewWidth => _surface.Bounds.Width;
    private double ViewHeight => _surface.Bounds.Height;
    /// <summary>
    /// Sizes are zoomed, then rounded to whole pixels using Math.Round's round-half-to-even
    /// default; for example 64 × 1.25 = 80 and 15 × 1.1 = 16.5 → 16.
    /// </summary>
    private double ColWidthPx(int col) => Math.Round(_sheet!.Layout.GetColumnWidth(col) * _sheet.Zoom);
    private double RowHeightPx(int row) => Math.Round(_sheet!.Layout.GetRowHeight(row) * _sheet.Zoom);
    /// <summary>
    /// Headers follow the zoom within limits of 0.75–1.6, or 1–1.6 in touch mode. Zoom 0.5
    /// therefore gives a scale of 0.75, or 1 on touch.
    /// </summary>
    private double HeaderScale => _touchMode ? Math.Clamp(Zoom, 1, 1.6) : Math.Clamp(Zoom, 0.75, 1.6);

    /// <summary>Render-Segmente neu berechnen: eingefrorene zuerst, dann die scrollbaren.</summary>
    private void UpdateLayoutCache()
    {
        _cols.Clear(); _rows.Clear();
        if (_sheet is null) return;
        double z = _sheet.Zoom;
        SheetLayout layout = _sheet.Layout;
        // Header height is 22, or 26 in touch mode, times HeaderScale; at zoom 2 the scale is 1.6,
        // so 22 × 1.6 = 35.2 → 35.
        _colHeaderH = Math.Round((_touchMode ? 26 : 22) * HeaderScale);
        int maxRow = _sheet.TopRow + 200;
        // The row header is as wide as the largest row number up to 200 rows below TopRow, with at
        // least three digits. TopRow 995 gives 1195, which has four digits, so the width is (4·8 +
        // 16) = 48 at scale 1.
        int digits = Math.Max(3, maxRow.ToString(CultureInfo.InvariantCulture).Length);
        _rowHeaderW = Math.Round((digits * 8 + (_touchMode ? 20 : 16)) * HeaderScale);
        // A floor of 50 px still produces some segments before the surface has been measured.
        double vw = Math.Max(ViewWidth, 50), vh = Math.Max(ViewHeight, 50);

        double x = _rowHeaderW;
        // Frozen columns are laid out from the row header edge. A zero-width column gets no
        // segment and adds nothing to x.
        for (int c = 1; c <= _sheet.FrozenColumns && c <= A1.MaxCols; c++)
        {
            double w = Math.Round(layout.GetColumnWidth(c) * z);
            if (w > 0) _cols.Add(new Seg(c, x, w));
            x += w;
        }
        _frozenColSegs = _cols.Count;
        _frozenColsEnd = x;
        // TopRow/LeftColumn must lie past the frozen pane. Otherwise they are moved to the first
        // scrollable index and the offset is dropped, which writes back to the sheet model.
        if (_sheet.LeftColumn <= _sheet.FrozenColumns) { _sheet.LeftColumn = _sheet.FrozenColumns + 1; _offX = 0; }
        // The first scrollable column starts _offX pixels left of the frozen edge, so it may be
        // partly hidden under frozen columns. Columns are added while they start before the view
        // width, so the last one may be cut off.
        x -= _offX;
        for (int c = _sheet.LeftColumn; c <= A1.MaxCols && x < vw; c++)
        {
            double w = Math.Round(layout.GetColumnWidth(c) * z);
            if (w > 0) _cols.Add(new Seg(c, x, w));
            x += w;
        }

        double y = _colHeaderH;
        for (int r = 1; r <= _sheet.FrozenRows && r <= A1.MaxRows; r++)
        {
            double h = Math.Round(layout.GetRowHeight(r) * z);
            if (h > 0) _rows.Add(new Seg(r, y, h));
            y += h;
        }
        _frozenRowSegs = _rows.Count;
        _frozenRowsEnd = y;
        if (_sheet.TopRow <= _sheet.FrozenRows) { _sheet.TopRow = _sheet.FrozenRows + 1; _offY = 0; }
        y -= _offY;
        for (int r = _sheet.TopRow; r <= A1.MaxRows && y < vh; r++)
        {
            double h = Math.Round(layout.GetRowHeight(r) * z);
            if (h > 0) _rows.Add(new Seg(r, y, h));
            y += h;
        }
    }

    /// <summary>Vollständig sichtbare Zeilen/Spalten im scrollbaren Bereich (für die Bildlaufleisten).</summary>
    private int VisibleScrollRows()
    {
        int n = 0;
        for (int i = _frozenRowSegs; i < _rows.Count; i++)
            if (_rows[i].End <= ViewHeight) n++;
        return Math.Max(1, n);
    }
    private int VisibleScrollCols()
    {
        int n = 0;
        for (int i = _frozenColSegs; i < _cols.Count; i++)
            if (_cols[i].End <= ViewWidth) n++;
        return Math.Max(1, n);
    }

    private void UpdateScrollBars()
    {
        if (_sheet is null || _touchMode) return;
        _updatingScrollBars = true;
        try
        {
            var used = _sheet.UsedBounds;
            int vRows = VisibleScrollRows();
            // The range extends one viewport past the lower of the last used row and the active
            // cell, or past TopRow, capped at A1.MaxRows. Example: used rows end at 40, active row
            // 5, TopRow 1, 20 rows visible; topEnd = 60 and Maximum = 41.
            int maxRow = Math.Max(used?.Row2 ?? 1, _sheet.ActiveCell.Row);
            int topEnd = Math.Min(A1.MaxRows, Math.Max(maxRow + vRows, _sheet.TopRow + vRows));
            _vBar.Minimum = _sheet.FrozenRows + 1;
            _vBar.Maximum = Math.Max(_vBar.Minimum, topEnd - vRows + 1);
            _vBar.ViewportSize = vRows;
            // Paging keeps one row of overlap with the previous page.
            _vBar.LargeChange = Math.Max(1, vRows - 1);
            // Clamped so the bar accepts the value. Setting it fires ValueChanged, which the flag
            // above makes OnScrollBar ignore.
            _vBar.Value = Math.Clamp(_sheet.TopRow, _vBar.Minimum, _vBar.Maximum);

            int hCols = VisibleScrollCols();
            int maxCol = Math.Max(used?.Col2 ?? 1, _sheet.ActiveCell.Col);
            int leftEnd = Math.Min(A1.MaxCols, Math.Max(maxCol + hCols, _sheet.LeftColumn + hCols));
            _hBar.Minimum = _sheet.FrozenColumns + 1;
            _hBar.Maximum = Math.Max(_hBar.Minimum, leftEnd - hCols + 1);
            _hBar.ViewportSize = hCols;
            _hBar.LargeChange = Math.Max(1, hCols - 1);
            _hBar.Value = Math.Clamp(_sheet.LeftColumn, _hBar.Minimum, _hBar.Maximum);
        }
        finally { _updatingScrollBars = false; }
    }

    private void OnScrollBar(bool vertical, double value)
    {
        if (_updatingScrollBars || _sheet is null) return;
        // The value is rounded to a row or column number; jumping there always starts at pixel
        // offset zero.
        int v = (int)Math.Round(value);
        if (vertical)
        {
            if (v == _sheet.TopRow) return;
            _sheet.TopRow = Math.Clamp(v, _sheet.FrozenRows + 1, A1.MaxRows); _offY = 0;
        }
        else
        {
            if (v == _sheet.LeftColumn) return;
            _sheet.LeftColumn = Math.Clamp(v, _sheet.FrozenColumns + 1, A1.MaxCols); _offX = 0;
        }
        UpdateLayoutCache();
        _surface.InvalidateVisual();
        if (_isEditing) PositionEditor();
        // Near the end of the bar, the range is recomputed later at background priority. The new
        // TopRow plus one viewport then counts toward topEnd, so the bar grows and scrolling can
        // continue.
        if ((vertical && Math.Abs(value - _vBar.Maximum) < 1) || (!vertical && Math.Abs(value - _hBar.Maximum) < 1))
            Dispatcher.UIThread.Post(UpdateScrollBars, DispatcherPriority.Background); // Bereich erweitern
    }

    public void ScrollBy(int rows, int cols)
    {
        if (_sheet is null) return;
        if (rows != 0)
        {
            // Each step skips rows with IsRowHidden set and stops at the frozen edge or the sheet
            // limit. Example: FrozenRows 0, TopRow 3, rows −5, row 2 hidden; the first step
            // reaches 1, the next would reach 0, so TopRow stays 1.
            int r = _sheet.TopRow, step = Math.Sign(rows);
            for (int i = 0; i < Math.Abs(rows); i++)
            {
                int n = r + step;
                while (n > _sheet.FrozenRows && n <= A1.MaxRows && _sheet.Layout.IsRowHidden(n)) n += step;
                if (n <= _sheet.FrozenRows || n > A1.MaxRows) break;
                r = n;
            }
            _sheet.TopRow = r; _offY = 0;
        }
        if (cols != 0)
        {
            int c = _sheet.LeftColumn, step = Math.Sign(cols);
            for (int i = 0; i < Math.Abs(cols); i++)
            {
                int n = c + step;
                while (n > _sheet.FrozenColumns && n <= A1.MaxCols && _sheet.Layout.IsColumnHidden(n)) n += step;
                if (n <= _sheet.FrozenColumns || n > A1.MaxCols) break;
                c = n;
            }
            _sheet.LeftColumn = c; _offX = 0;
        }
        InvalidateAll();
    }

    /// <summary>
    /// Bildlaufversatz um dx/dy Pixel; gibt die tatsächlich zurückgelegte Bewegung zurück
    /// (am Kopfanschlag kleiner). Das Raster rückt pixelweise nach – ohne Quantisierung.
    /// </summary>
    public Vector ScrollPixels(double dx, double dy)
    {
        if (_sheet is null) return default;
        SheetModel s = _sheet; SheetLayout layout = s.Layout; double z = s.Zoom;
        double appliedX = 0, appliedY = 0;

        if (dy != 0)
        {
            double before = _offY; int startRow = s.TopRow;
            _offY += dy;
            // Vorwärts
            for (int guard = 0; _offY > 0 && guard < 100000; guard++)
            {
                double h2 = Math.Round(layout.GetRowHeight(s.TopRow) * z);
                if (_offY < h2) break;
                // At the last row the offset is held below that row's height, or at 0 for a
                // zero-height row.
                if (s.TopRow >= A1.MaxRows) { _offY = Math.Min(_offY, Math.Max(0, h2 - 1)); break; }
                _offY -= h2; s.TopRow++;
            }
            // Rückwärts
            for (int guard = 0; _offY < 0 && guard < 200000; guard++)
            {
                // Backward, TopRow steps back and its height is added until the offset is
                // non-negative. At the first scrollable row the offset is cut to zero, so less
                // than dy may be applied.
                if (s.TopRow <= s.FrozenRows + 1) { _offY = 0; break; }
                s.TopRow--;
                _offY += Math.Round(layout.GetRowHeight(s.TopRow) * z);
            }
            // The applied distance is the rows crossed plus the change in offset. Example: 20 px
            // rows, TopRow 5, offset 4, dy −34; TopRow becomes 3 with offset 10, so −40 + 10 − 4 =
            // −34.
            appliedY = RowsBetween(startRow, s.TopRow, z) + _offY - before;
        }
        if (dx != 0)
        {
            double before = _offX; int startCol = s.LeftColumn;
            _offX += dx;
            for (int guard = 0; _offX > 0 && guard < 100000; guard++)
            {
                double w2 = Math.Round(layout.GetColumnWidth(s.LeftColumn) * z);
                if (_offX < w2) break;
                if (s.LeftColumn >= A1.MaxCols) { _offX = Math.Min(_offX, Math.Max(0, w2 - 1)); break; }
                _offX -= w2; s.LeftColumn++;
            }
            for (int guard = 0; _offX < 0 && guard < 200000; guard++)
            {
                if (s.LeftColumn <= s.FrozenColumns + 1) { _offX = 0; break; }
                s.LeftColumn--;
                _offX += Math.Round(layout.GetColumnWidth(s.LeftColumn) * z);
            }
            // Same accounting for columns, so the caller can tell when a scroll edge stopped the
            // move.
            appliedX = ColsBetween(startCol, s.LeftColumn, z) + _offX - before;
        }

        UpdateLayoutCache();
        _surface.InvalidateVisual();
        if (_isEditing) PositionEditor();
        return new Vector(appliedX, appliedY);
    }

    private double RowsBetween(int from, int to, double z)
    {
        // Sums the zoomed, rounded heights from the lower index up to but excluding the higher
        // one, with the same rounding as the segments. The sum is negated when scrolling backward.
        if (from == to) return 0;
        double total = 0;
        int a = Math.Min(from, to), b = Math.Max(from, to);
        for (int r = a; r < b && r - a < 100000; r++) total += Math.Round(_sheet!.Layout.GetRowHeight(r) * z);
        return to > from ? total : -total;
    }
    private double ColsBetween(int from, int to, double z)
    {
        if (from == to) return 0;
        double total = 0;
        int a = Math.Min(from, to), b = Math.Max(from, to);
        for (int c = a; c < b && c - a < 20000; c++) total += Math.Round(_sheet!.Layout.GetColumnWidth(c) * z);
        return to > from ? total : -total;
    }

    /// <summary>Scrollt minimal, bis die Zelle sichtbar ist.</summary>
    public void EnsureVisible(int row, int col)
    {
        if (_sheet is null) return;
        bool changed = false;
        double z = _sheet.Zoom;
        SheetLayout layout = _sheet.Layout;

        if (row > _sheet.FrozenRows) // eingefrorene Zeilen unangetastet im Bild
        {
            // Room for scrollable rows is the view height below the frozen pane.
            double avail = ViewHeight - _frozenRowsEnd;
            // A row above TopRow, or TopRow itself while it is partly scrolled away, becomes the
            // new TopRow at offset zero.
            if (row < _sheet.TopRow || (row == _sheet.TopRow && _offY > 0))
            {
                _sheet.TopRow = row; _offY = 0; changed = true;
            }
            else
            {
                // After adding the heights from TopRow through the target row, off is the row's
                // bottom edge measured from the frozen edge.
                double off = -_offY; // untere Kante der Zeile
                bool rowFits;
                // A row more than 500 rows below TopRow counts as not fitting, without summing
                // heights.
                if (row - _sheet.TopRow > 500) rowFits = false;
                else
                {
                    for (int r = _sheet.TopRow; r <= row; r++) off += Math.Round(layout.GetRowHeight(r) * z);
                    rowFits = off <= avail;
                }
                if (!rowFits) // Zeile als unterste sichtbare Zeile einrücken
                {
                    // Walks up from the target row while the heights still fit, so the row becomes
                    // the lowest fully visible one. With avail 100 and 30 px rows, three rows fit
                    // (90), so TopRow = row − 2. A row taller than avail becomes TopRow itself.
                    double acc = 0; int topRow = row;
                    for (int r = row; r > _sheet.FrozenRows; r--)
                    {
                        acc += Math.Round(layout.GetRowHeight(r) * z);
                        if (acc > avail) break;
                        topRow = r;
                    }
                    _sheet.TopRow = Math.Max(_sheet.FrozenRows + 1, topRow);
                    _offY = 0; changed = true;
                }
            }
        }
        // Columns follow the same rules, with a 300-column cutoff.
        if (col > _sheet.FrozenColumns)
        {
            double avail = ViewWidth - _frozenColsEnd;
            if (col < _sheet.LeftColumn || (col == _sheet.LeftColumn && _offX > 0))
            {
                _sheet.LeftColumn = col; _offX = 0; changed = true;
            }
            else
            {
                double off = -_offX; // rechte Kante der Spalte
                bool colFits;
                if (col - _sheet.LeftColumn > 300) colFits = false;
                else
                {
                    for (int c = _sheet.LeftColumn; c <= col; c++) off += Math.Round(layout.GetColumnWidth(c) * z);
                    colFits = off <= avail;
                }
                if (!colFits)
                {
                    double acc = 0; int leftCol = col;
                    for (int c = col; c > _sheet.FrozenColumns; c--)
                    {
                        acc += Math.Round(layout.GetColumnWidth(c) * z);
                        if (acc > avail) break;
                        leftCol = c;
                    }
                    _sheet.LeftColumn = Math.Max(_sheet.FrozenColumns + 1, leftCol);
                    _offX = 0; changed = true;
                }
            }
        }
        if (changed) InvalidateAll();
    }

    /// <summary>Bildschirmkoordinate (Start in Pixeln) einer Spalte,
    /// auch für Spalten außerhalb der Render-Liste.</summary>
    private double ColX(int col, bool frozen)
    {
        // A frozen column with a segment returns its start. Otherwise the start is summed from
        // column 1 after the row header, which also covers zero-width frozen columns.
        if (frozen) { for (int i = 0; i < _frozenColSegs; i++) if (_cols[i].Index == col) return _cols[i].Start; var x = _rowHeaderW; for (int c = 1; c < col && c <= A1.MaxCols; c++) x += ColWidthPx(c); return x; }
        for (int i = _frozenColSegs; i < _cols.Count; i++) if (_cols[i].Index == col) return _cols[i].Start;
        // A scrollable column outside the render list is placed relative to LeftColumn: columns to
        // the right add widths, and columns to the left subtract them. Example: LeftColumn 10,
        // frozen edge 100, _offX 0, 80 px columns; column 8 gives 100 − 160 = −60.
        var leftCol = _sheet!.LeftColumn; var xp = _frozenColsEnd - _offX;
        if (col >= leftCol) { for (int c = leftCol; c < col && c <= A1.MaxCols; c++) xp += ColWidthPx(c); }
        else for (int c = col; c < leftCol; c++) xp -= ColWidthPx(c);
        return xp;
    }
    private double RowY(int row, bool frozen)
    {
        // For frozen rows the start is always summed from row 1 below the column header; the
        // segment list is not consulted.
        if (frozen) { var y = _colHeaderH; for (int r = 1; r < row && r <= A1.MaxRows; r++) y += RowHeightPx(r); return y; }
        for (int i = _frozenRowSegs; i < _rows.Count; i++) if (_rows[i].Index == row) return _rows[i].Start;
        // Scrollable rows use their segment start if present, otherwise the same extrapolation
        // from TopRow as ColX uses for columns.
        var topRow = _sheet!.TopRow; var yp = _frozenRowsEnd - _offY;
        if (row >= topRow) { for (int r = topRow; r < row && r <= A1.MaxRows; r++) yp += RowHeightPx(r); }
        else for (int r = row; r < topRow; r++) yp -= RowHeightPx(r);
        return yp;
    }
}
