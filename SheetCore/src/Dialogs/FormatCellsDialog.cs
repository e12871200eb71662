/*
 * Shows a tabbed cell-format dialog whose controls are seeded from an initial CellFormat and a
 * sample value. Each control's change handler raises a per-field flag or stores a picked colour,
 * and the handlers ignore changes made while the dialog is still being built. After the dialog
 * closes, BuildChange turns only the touched fields into style steps and returns them as one
 * composite action, or null when none apply. The number tab re-renders the sample through
 * NumberFormatPreview on every code edit. Colour buttons open ColorPalette with a callback that
 * updates a nullable colour field and repaints the swatch beside the button.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using ClosedXML.Excel;
using SheetCore.Controls;
using SheetCore.Core;

namespace SheetCore.Dialogs;

/// <summary>
/// "Zellen formatieren": tabbed dialog — Zahl, Ausrichtung, Schrift,
/// Ausfüllen. The Zahl tab offers a category list, a live sample preview
/// and an editable format code with built-in presets.
/// </summary>
public sealed class FormatCellsDialog : NeonWindow
{
    /// <summary>
    /// Seeds every control and is also the baseline for font name and size, which are dropped in
    /// BuildChange when they equal these initial values.
    /// </summary>
    private readonly CellFormat _initial;
    /// <summary>
    /// Value rendered in the number preview; a blank cell is replaced in the constructor so the
    /// preview always has something to show.
    /// </summary>
    private readonly XLCellValue _sample;
    /// <summary>
    /// Used both to render the preview and to format and parse font sizes, so the size list and the
    /// typed size share one decimal separator.
    /// </summary>
    private readonly CultureInfo _culture;

    // ---- applied changes (read after the dialog closes). Track which
    //      fields the user actually touched, so applying does not flatten
    //      other formatting on the selection. ----
    private readonly List<Action<IXLStyle>> _changes = new();

    /// <summary>
    /// True while the tabs are built and seeded; text and selection handlers read it so
    /// programmatic seeding does not mark fields as changed.
    /// </summary>
    private bool _loading = true;

    // ---------------- Zahlen tab ----------------

    private readonly ListBox _categories = new() { Height = 250, Width = 170 };
    private readonly TextBox _code = new() { FontFamily = new FontFamily("Cascadia Mono, Consolas") };
    private readonly TextBlock _preview = new() { FontSize = 15, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Set by a category pick or by editing the code after loading; BuildChange only touches the
    /// number format when it is set.
    /// </summary>
    private bool _numberChanged;

    // ---------------- Ausrichtung tab ----------------

    private readonly ComboBox _hAlign = new() { Width = 220 };
    private readonly ComboBox _vAlign = new() { Width = 220 };
    private readonly TextBox _indent = new() { Width = 80 };
    private readonly TextBox _rotation = new() { Width = 80 };
    private readonly CheckBox _wrap = new() { Content = "Zeilenumbruch" };
    private readonly CheckBox _shrink = new() { Content = "An Zellgröße anpassen" };
    /// <summary>
    /// One flag per alignment control; a control whose flag stays false contributes no step, so the
    /// selection's existing value survives.
    /// </summary>
    private bool _hChanged, _vChanged, _indentChanged, _rotationChanged, _wrapChanged, _shrinkChanged;

    // ---------------- Schrift tab ----------------

    private readonly ComboBox _fontFamily = new() { Width = 240, IsEditable = true };
    private readonly ComboBox _fontSize = new() { Width = 80, IsEditable = true };
    private readonly CheckBox _bold = new() { Content = "Fett" };
    private readonly CheckBox _italic = new() { Content = "Kursiv" };
    private readonly CheckBox _strike = new() { Content = "Durchgestrichen" };
    private readonly ComboBox _underline = new() { Width = 160 };
    private readonly Border _fontColorSwatch = new()
    {
        Width = 46, Height = 22, CornerRadius = new CornerRadius(4),
        BorderThickness = new Thickness(1),
    };
    /// <summary>
    /// Once the palette has been used this is never null again, because a null pick stores the
    /// Text1 theme colour rather than null.
    /// </summary>
    private XLColor? _fontColor;       // null = unchanged
    private bool _familyChanged, _sizeChanged, _boldChanged, _italicChanged,
        _strikeChanged, _underlineChanged;

    // ---------------- Ausfüllen tab ----------------

    private readonly Border _fillSwatch = new()
    {
        Width = 46, Height = 22, CornerRadius = new CornerRadius(4),
        BorderThickness = new Thickness(1),
    };
    private XLColor? _fillColor;       // null + _fillChanged => "no fill"
    /// <summary>
    /// Needed in addition to _fillColor because a null colour alone cannot tell "untouched" from
    /// "user chose no fill".
    /// </summary>
    private bool _fillChanged;

    public FormatCellsDialog(Window owner, CellFormat initial, XLCellValue sample, CultureInfo culture)
    {
        Owner = owner;
        Title = "Zellen formatieren";
        _initial = initial;
        // Example: an empty cell previews as 1234.5678 formatted with the current code.
        _sample = sample.IsBlank ? 1234.5678 : sample;
        _culture = culture;

        var tabs = new TabControl { Width = 560, Height = 360 };
        tabs.SetResourceReference(StyleProperty, "RibbonTabControl");
        tabs.Items.Add(new TabItem { Header = "ZAHL", Content = BuildNumberTab() });
        tabs.Items.Add(new TabItem { Header = "AUSRICHTUNG", Content = BuildAlignmentTab() });
        tabs.Items.Add(new TabItem { Header = "SCHRIFT", Content = BuildFontTab() });
        tabs.Items.Add(new TabItem { Header = "AUSFÜLLEN", Content = BuildFillTab() });

        var ok = new Button { Content = "OK", IsDefault = true };
        ok.SetResourceReference(StyleProperty, "PrimaryButton");
        // Setting DialogResult closes the window; the cancel button closes it through IsCancel
        // with no handler.
        ok.Click += (_, _) => DialogResult = true;
        var cancel = new Button { Content = "Abbrechen", IsCancel = true, Margin = new Thickness(8, 0, 0, 0) };

        Content = new StackPanel
        {
            Children =
            {
                tabs,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Thickness(0, 16, 0, 0),
                    Children = { ok, cancel },
                },
            },
        };

        // Handlers start recording only from here; the preview is refreshed explicitly because the
        // TextChanged raised while seeding _code returned early.
        _loading = false;
        UpdatePreview();
    }

    /// <summary>The style mutation to apply, or null when nothing was changed.</summary>
    public Action<IXLStyle>? BuildChange()
    {
        // Cleared so that calling BuildChange twice does not stack the same steps twice.
        _changes.Clear();

        // ----- Number format -----
        if (_numberChanged)
        {
            var code = _code.Text.Trim();
            // Looked up up front so the third branch below can prefer a built-in id over a literal
            // format string.
            var builtIn = NumberFormats.FindBuiltInId(code);

            // Empty or General code resets the id to 0 instead of storing a format string.
            if (code.Length == 0 || NumberFormats.IsGeneral(code))
            {
                _changes.Add(s => s.NumberFormat.NumberFormatId = 0);
            }
            else if (_categories.SelectedItem is NumberFormatPreset p
                && p.Id >= 0 && p.Code.Length == 0
                && code == NumberFormats.BuiltInFormatCode(p.Id))
            {
                // user picked a named built-in preset
                _changes.Add(s => s.NumberFormat.NumberFormatId = p.Id);
            }
            else if (builtIn >= 0 && builtIn != 14 && builtIn != 22)
            {
                _changes.Add(s => s.NumberFormat.NumberFormatId = builtIn);
            }
            else
            {
                _changes.Add(s => s.NumberFormat.Format = code);
            }
        }

        // ----- Alignment -----
        if (_hChanged && _hAlign.SelectedItem is ComboBoxItem hi
            && hi.Tag is XLAlignmentHorizontalValues h)
        {
            _changes.Add(s => s.Alignment.Horizontal = h);
        }
        if (_vChanged && _vAlign.SelectedItem is ComboBoxItem vi
            && vi.Tag is XLAlignmentVerticalValues v)
        {
            _changes.Add(s => s.Alignment.Vertical = v);
        }
        // Text that does not parse as an integer produces no step even when the flag is set; e.g.
        // "20" is clamped to 15.
        if (_indentChanged && int.TryParse(_indent.Text, out var ind))
        {
            ind = Math.Clamp(ind, 0, 15);
            _changes.Add(s => s.Alignment.Indent = ind);
        }
        if (_rotationChanged && int.TryParse(_rotation.Text, out var rot))
        {
            rot = Math.Clamp(rot, -90, 90);
            // Example: -45 is stored as 135 and -90 as 180, the inverse of the decoding done in
            // BuildAlignmentTab; 0 to 90 is stored unchanged.
            var stored = rot >= 0 ? rot : 90 - rot;           // Excel's encoding
            _changes.Add(s => s.Alignment.TextRotation = stored);
        }
        if (_wrapChanged)
        {
            // The value is read into a local now, so the step uses the state at BuildChange time
            // and not the control's later state.
            var w = _wrap.IsChecked == true;
            _changes.Add(s => s.Alignment.WrapText = w);
        }
        if (_shrinkChanged)
        {
            var sh = _shrink.IsChecked == true;
            _changes.Add(s => s.Alignment.ShrinkToFit = sh);
        }

        // ----- Font -----
        if (_familyChanged && !string.IsNullOrWhiteSpace(_fontFamily.Text)
            && _fontFamily.Text.Trim() != _initial.FontName)
        {
            var f = _fontFamily.Text.Trim();
            _changes.Add(s => s.Font.FontName = f);
        }
        // Parsed with the dialog culture, e.g. "10,5" under a comma-decimal culture gives 10.5;
        // values outside 1 to 409 or equal to the initial size are ignored.
        if (_sizeChanged
            && double.TryParse(_fontSize.Text, NumberStyles.Float, _culture, out var size)
            && size >= 1 && size <= 409 && Math.Abs(size - _initial.FontSize) > 0.001)
        {
            _changes.Add(s => s.Font.FontSize = size);
        }
        if (_boldChanged)
        {
            var b = _bold.IsChecked == true;
            _changes.Add(s => s.Font.Bold = b);
        }
        if (_italicChanged)
        {
            var i = _italic.IsChecked == true;
            _changes.Add(s => s.Font.Italic = i);
        }
        if (_strikeChanged)
        {
            var st = _strike.IsChecked == true;
            _changes.Add(s => s.Font.Strikethrough = st);
        }
        if (_underlineChanged && _underline.SelectedItem is ComboBoxItem ui
            && ui.Tag is XLFontUnderlineValues u)
        {
            _changes.Add(s => s.Font.Underline = u);
        }
        // There is no separate flag here: any colour picked, including the Text1 fallback, is
        // applied.
        if (_fontColor is { } fc)
        {
            _changes.Add(s => s.Font.FontColor = fc);
        }

        // ----- Fill -----
        if (_fillChanged)
        {
            // A null colour clears the pattern to None; otherwise a solid pattern is set with the
            // picked background colour.
            var fill = _fillColor;
            _changes.Add(s =>
            {
                if (fill is null)
                {
                    s.Fill.PatternType = XLFillPatternValues.None;
                }
                else
                {
                    s.Fill.PatternType = XLFillPatternValues.Solid;
                    s.Fill.BackgroundColor = fill;
                }
            });
        }

        // Null tells the caller there is nothing to apply, rather than handing back an empty
        // action.
        if (_changes.Count == 0)
        {
            return null;
        }

        // Snapshot of the list so the returned delegate keeps its own steps even if BuildChange
        // runs again and clears _changes; steps run in the order added.
        var steps = _changes.ToList();
        return s =>
        {
            foreach (var step in steps)
            {
                step(s);
            }
        };
    }

    // ============================================================ tab builders

    private UIElement BuildNumberTab()
    {
        foreach (var p in NumberFormats.Presets)
        {
            _categories.Items.Add(p);
        }
        // Appended after the presets so Items[^1] below refers to it; its Id is -1 and its code is
        // empty.
        _categories.Items.Add(new NumberFormatPreset("Benutzerdefiniert", -1, ""));

        var current = _initial.EffectiveNumberFormat;
        // A general format is shown as the General constant rather than the raw stored text.
        _code.Text = NumberFormats.IsGeneral(current) ? NumberFormats.General : current;
        // Presets with code text match by text; presets without code text match by id, but only
        // when the cell has no custom format string. If nothing matches, the custom entry is
        // selected.
        var curPreset = NumberFormats.Presets.FirstOrDefault(p =>
            p.Code.Length > 0 ? p.Code == current
                              : p.Id == _initial.NumberFormatId && string.IsNullOrEmpty(_initial.NumberFormat));
        _categories.SelectedItem = curPreset ?? _categories.Items[^1];

        _categories.SelectionChanged += (_, _) =>
        {
            // Choosing the custom entry keeps the current code so the user can edit it; picks made
            // while loading are ignored.
            if (_loading || _categories.SelectedItem is not NumberFormatPreset p
                || p.Name == "Benutzerdefiniert")
            {
                return;
            }
            // Assigning the text also raises TextChanged, which refreshes the preview.
            _code.Text = p.Code.Length > 0 ? p.Code : NumberFormats.BuiltInFormatCode(p.Id);
            _numberChanged = true;
        };
        _code.TextChanged += (_, _) =>
        {
            if (_loading)
            {
                return;
            }
            _numberChanged = true;
            UpdatePreview();
        };

        var right = new StackPanel { Margin = new Thickness(16, 0, 0, 0) };
        right.Children.Add(Label("Beispiel"));
        var samplePanel = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 8),
            BorderThickness = new Thickness(1),
        };
        // Resource references keep the panel in step with the active theme brushes.
        samplePanel.SetResourceReference(Border.BackgroundProperty, "Bg0");
        samplePanel.SetResourceReference(Border.BorderBrushProperty, "Line");
        _preview.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
        samplePanel.Child = _preview;
        right.Children.Add(samplePanel);
        right.Children.Add(Label("Formatcode", 14));
        right.Children.Add(_code);

        var hint = new TextBlock
        {
            Text = "Beispiele: 0,00 → \"0.00\"   Tausender → \"#,##0\"   "
                 + "Datum → \"dd.mm.yyyy\"   Prozent → \"0%\"   Text → \"@\"",
            TextWrapping = TextWrapping.Wrap, FontSize = 11,
            Margin = new Thickness(0, 8, 0, 0), MaxWidth = 330,
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextMute");
        right.Children.Add(hint);

        // The categories list is docked left and the right panel, as the last child, fills the
        // remaining space.
        var panel = new DockPanel { Margin = new Thickness(6, 10, 6, 6) };
        DockPanel.SetDock(_categories, Dock.Left);
        panel.Children.Add(_categories);
        panel.Children.Add(right);
        return panel;
    }

    private void UpdatePreview()
    {
        var code = _code.Text.Trim();
        var isGeneral = NumberFormats.IsGeneral(code);
        // id is 0 or -1, so Math.Max below passes 0 in both cases; only the code argument differs
        // between general and custom.
        var id = isGeneral ? 0 : -1;
        _preview.Text = NumberFormatPreview.Format(_sample, isGeneral ? null : code,
            Math.Max(0, id), _culture);
    }

    private UIElement BuildAlignmentTab()
    {
        AddItems(_hAlign,
            (XLAlignmentHorizontalValues.General, "Standard"),
            (XLAlignmentHorizontalValues.Left, "Links"),
            (XLAlignmentHorizontalValues.Center, "Zentriert"),
            (XLAlignmentHorizontalValues.Right, "Rechts"),
            (XLAlignmentHorizontalValues.Fill, "Ausfüllen"),
            (XLAlignmentHorizontalValues.Justify, "Blocksatz"),
            (XLAlignmentHorizontalValues.CenterContinuous, "Über Auswahl zentrieren"));
        // Select falls back to the first item when the initial value is not among the listed ones.
        Select(_hAlign, _initial.Horizontal);

        AddItems(_vAlign,
            (XLAlignmentVerticalValues.Top, "Oben"),
            (XLAlignmentVerticalValues.Center, "Mitte"),
            (XLAlignmentVerticalValues.Bottom, "Unten"));
        Select(_vAlign, _initial.Vertical);

        _indent.Text = _initial.Indent.ToString(CultureInfo.InvariantCulture);
        var rot = _initial.TextRotation;
        // Decodes the stored rotation: 91 to 180 become negative degrees (e.g. 135 gives -45), 255
        // shows as 0, and anything else is shown as stored.
        var rotDeg = rot > 90 && rot <= 180 ? 90 - _initial.TextRotation
                   : _initial.TextRotation == 255 ? 0
                   : _initial.TextRotation;
        _rotation.Text = rotDeg.ToString(CultureInfo.InvariantCulture);
        _wrap.IsChecked = _initial.WrapText;
        _shrink.IsChecked = _initial.ShrinkToFit;

        // Check boxes use Click, which fires only on user interaction, so those handlers need no
        // _loading check; the others do.
        _hAlign.SelectionChanged += (_, _) => _hChanged = !_loading;
        _vAlign.SelectionChanged += (_, _) => _vChanged = !_loading;
        _indent.TextChanged += (_, _) => _indentChanged = !_loading;
        _rotation.TextChanged += (_, _) => _rotationChanged = !_loading;
        _wrap.Click += (_, _) => _wrapChanged = true;
        _shrink.Click += (_, _) => _shrinkChanged = true;

        var grid = FormGrid(
            ("Horizontal", _hAlign),
            ("Vertikal", _vAlign),
            ("Einzug (Stufen)", _indent),
            ("Drehung (Grad, −90 … 90)", _rotation));

        var right = new StackPanel { Margin = new Thickness(6, 12, 6, 6) };
        right.Children.Add(grid);
        _wrap.Margin = new Thickness(0, 14, 0, 6);
        right.Children.Add(_wrap);
        right.Children.Add(_shrink);
        return right;
    }

    private UIElement BuildFontTab()
    {
        // Family source names sorted alphabetically; the box is editable, so names not in this
        // list can still be typed.
        _fontFamily.ItemsSource = Fonts.SystemFontFamilies
            .Select(f => f.Source).OrderBy(s => s).ToList();
        _fontFamily.Text = _initial.FontName;
        // Formatted with the dialog culture, so 10.5 appears as "10,5" under a comma-decimal
        // culture and parses back the same way in BuildChange.
        foreach (var s in new double[] { 8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72 })
        {
            _fontSize.Items.Add(s.ToString(_culture));
        }
        _fontSize.Text = _initial.FontSize.ToString(_culture);
        _bold.IsChecked = _initial.Bold;
        _italic.IsChecked = _initial.Italic;
        _strike.IsChecked = _initial.Strikethrough;
        AddItems(_underline,
            (XLFontUnderlineValues.None, "Keine"),
            (XLFontUnderlineValues.Single, "Einfach"),
            (XLFontUnderlineValues.Double, "Doppelt"),
            (XLFontUnderlineValues.SingleAccounting, "Einfach (Buchhaltung)"),
            (XLFontUnderlineValues.DoubleAccounting, "Doppelt (Buchhaltung)"));
        Select(_underline, _initial.Underline);

        // Typing in an editable ComboBox raises TextChanged from its inner text box, so it is
        // caught as a routed event; picking from the list raises SelectionChanged instead.
        _fontFamily.AddHandler(TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler((_, _) => _familyChanged = !_loading));
        _fontFamily.SelectionChanged += (_, _) => _familyChanged = !_loading;
        _fontSize.AddHandler(TextBoxBase.TextChangedEvent,
            new TextChangedEventHandler((_, _) => _sizeChanged = !_loading));
        _fontSize.SelectionChanged += (_, _) => _sizeChanged = !_loading;
        _bold.Click += (_, _) => _boldChanged = true;
        _italic.Click += (_, _) => _italicChanged = true;
        _strike.Click += (_, _) => _strikeChanged = true;
        _underline.SelectionChanged += (_, _) => _underlineChanged = !_loading;
        // A font colour that ColorResolver cannot turn into ARGB is shown as opaque black.
        SetSwatch(_fontColorSwatch, ColorResolver.ToArgb(_initial.FontColor) ?? 0xFF000000u);

        var colorButton = new Button { Content = "Farbe wählen …", MinWidth = 120, Margin = new Thickness(10, 0, 0, 0) };
        // The callback gets a nullable colour: null stores the Text1 theme colour and paints the
        // swatch black; any other colour is stored as RGB.
        colorButton.Click += (_, _) => ColorPalette.Show(colorButton, "Automatisch", c =>
        {
            _fontColor = c is { } cc ? XLColor.FromArgb(cc.R, cc.G, cc.B) : XLColor.FromTheme(XLThemeColor.Text1);
            // Packs opaque ARGB, e.g. R=0x12, G=0x34, B=0x56 gives 0xFF123456.
            SetSwatch(_fontColorSwatch, c is { } col ? (0xFF000000u | ((uint)col.R << 16) | ((uint)col.G << 8) | col.B) : 0xFF000000u);
        });

        var colorRow = new StackPanel { Orientation = Orientation.Horizontal };
        colorRow.Children.Add(_fontColorSwatch);
        colorRow.Children.Add(colorButton);

        var style = new StackPanel { Orientation = Orientation.Horizontal };
        _bold.Margin = _italic.Margin = _strike.Margin = new Thickness(0, 0, 18, 0);
        style.Children.Add(_bold);
        style.Children.Add(_italic);
        style.Children.Add(_strike);

        var grid = FormGrid(
            ("Schriftart", _fontFamily),
            ("Schriftgrad", _fontSize),
            ("Schriftschnitt", style),
            ("Unterstreichung", _underline),
            ("Farbe", colorRow));
        grid.Margin = new Thickness(6, 12, 6, 6);
        return grid;
    }

    private UIElement BuildFillTab()
    {
        // Cells without a fill pass null, which draws the slashed "no colour" swatch.
        uint? fillInit = _initial.HasFill ? ColorResolver.ToArgb(_initial.BackgroundColor) : null;
        SetSwatch(_fillSwatch, fillInit);
        var pick = new Button { Content = "Füllfarbe wählen …", MinWidth = 140, Margin = new Thickness(10, 0, 0, 0) };
        pick.Click += (_, _) => ColorPalette.Show(pick, "Keine Füllung", c =>
        {
            _fillChanged = true;
            // A null pick records "no fill": _fillChanged is set, so BuildChange clears the
            // pattern instead of leaving the existing fill.
            _fillColor = c is { } col ? XLColor.FromArgb(col.R, col.G, col.B) : null;
            SetSwatch(_fillSwatch, c is { } c2 ? (0xFF000000u | ((uint)c2.R << 16) | ((uint)c2.G << 8) | c2.B) : null);
        });

        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(_fillSwatch);
        row.Children.Add(pick);
        var grid = FormGrid(("Hintergrundfarbe", row));
        grid.Margin = new Thickness(6, 12, 6, 6);
        return grid;
    }

    /// <summary>
    /// Paints a swatch from packed ARGB; the alpha byte is ignored, and null draws a slashed tile
    /// meaning "no colour".
    /// </summary>
    private static void SetSwatch(Border swatch, uint? argb)
    {
        swatch.SetResourceReference(Border.BorderBrushProperty, "LineBright");
        if (argb is { } v)
        {
            // Each byte cast keeps only the low 8 bits of the shifted value, extracting R, G and B
            // in turn.
            swatch.Background = new SolidColorBrush(Color.FromRgb(
                (byte)(v >> 16), (byte)(v >> 8), (byte)v));
        }
        else
        {
            // no colour: a red diagonal slash on a transparent tile.
            swatch.Background = new LinearGradientBrush(new GradientStopCollection
            {
                new GradientStop(Colors.Transparent, 0.46),
                new GradientStop(Color.FromRgb(0xFF, 0x4D, 0x6D), 0.50),
                new GradientStop(Colors.Transparent, 0.54),
            }, new Point(0, 0), new Point(1, 1));
        }
    }

    // ------------------------------------------------------------- helpers

    private static TextBlock Label(string text, double top = 0)
    {
        // top adds space above the label; the bottom gap of 6 separates it from the control below.
        var tb = new TextBlock { Text = text, Margin = new Thickness(0, top, 0, 6) };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextDim");
        return tb;
    }

    /// <summary>
    /// Builds a two-column form: captions in a fixed 190-wide column, controls in the star column,
    /// one auto-height row per pair.
    /// </summary>
    private static Grid FormGrid(params (string Caption, UIElement Row)[] rows)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        for (var i = 0; i < rows.Length; i++)
        {
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var caption = Label(rows[i].Caption);
            caption.VerticalAlignment = VerticalAlignment.Center;
            caption.Margin = new Thickness(0, 0, 0, 10);
            Grid.SetRow(caption, i);
            grid.Children.Add(caption);
            if (rows[i].Row is FrameworkElement fe)
            {
                // Overwrites any margin the row element already had; callers that need a different
                // margin must set it on the returned grid.
                fe.Margin = new Thickness(0, 0, 0, 10);
                fe.HorizontalAlignment = HorizontalAlignment.Left;
            }
            Grid.SetRow(rows[i].Row, i);
            Grid.SetColumn(rows[i].Row, 1);
            grid.Children.Add(rows[i].Row);
        }
        return grid;
    }

    /// <summary>
    /// The value is stored in Tag; BuildChange and Select read it back from there with a type
    /// pattern.
    /// </summary>
    private static void AddItems<T>(ComboBox box, params (T Value, string Label)[] items)
    {
        foreach (var (value, label) in items)
        {
            box.Items.Add(new ComboBoxItem { Content = label, Tag = value });
        }
    }

    /// <summary>
    /// Compares each Tag with Equals, so boxed enum values match by value; the first match wins.
    /// With no match the first item is selected, and an empty box is left without a selection.
    /// </summary>
    private static void Select<T>(ComboBox box, T value)
    {
        foreach (ComboBoxItem item in box.Items)
        {
            if (Equals(item.Tag, value))
            {
                box.SelectedItem = item;
                return;
            }
        }
        if (box.Items.Count > 0)
        {
            box.SelectedIndex = 0;
        }
    }
}
