/*
 * Builds a four-tab cell formatting panel (number format, alignment, font, fill) whose controls
 * are seeded from a CellFormat snapshot and then watched for user edits. While the constructor
 * runs, _loading stays true, so events raised by the seeding do not count as edits. After that,
 * each control's event sets a flag for its own setting. BuildChange later turns only the edited
 * settings into ClosedXML style mutations, reading the control values at that moment, and combines
 * them into one action or returns null. The number tab also keeps a live preview of a sample value
 * rendered with the typed format code.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ClosedXML.Excel;
using SheetCore.App.Controls;
using SheetCore.Core;
using System.Globalization;
using System.Linq;

namespace SheetCore.App.Dialogs;

/// <summary>
/// Excel-style "Zellen formatieren" pages, styled via ClosedXML:
/// Zahl: category list + format code + live preview; Ausrichtung: horizontal/vertical
/// alignment (XLAlignmentHorizontalValues), indent, rotation, wrap, shrink-to-fit;
/// Schrift: family, size, bold/italic/strikethrough, underline, color; Füllung: background color.
/// </summary>
public sealed class FormatCellsPanel : UserControl
{
    /// <summary>
    /// Snapshot of the cell's current format. It seeds every control, and BuildChange compares the
    /// font name and size against it so that an unchanged value is not written back.
    /// </summary>
    private readonly CellFormat _initial;
    /// <summary>
    /// Value shown in the number preview; a blank cell is replaced by 1234.5678 in the constructor
    /// so the preview always has digits to format.
    /// </summary>
    private readonly XLCellValue _sample;
    private readonly CultureInfo _culture;
    /// <summary>
    /// Only forwarded to ColorPalette.Show by both color buttons.
    /// </summary>
    private readonly bool _large;
    /// <summary>
    /// True until the constructor has built every tab; the change handlers check it so that
    /// programmatic seeding is not recorded as a user edit.
    /// </summary>
    private bool _loading = true;

    // Zahl-Tab state
    private readonly ListBox _categories = new() { Height = 250, MinWidth = 170 };
    private readonly TextBox _code = new() { FontFamily = new FontFamily("monospace") };
    private readonly TextBlock _preview = new() { FontSize = 15, Classes = { "accent" } };
    /// <summary>
    /// Set by a preset click or any code edit after loading; BuildChange writes a number format
    /// only when this is true.
    /// </summary>
    private bool _numberChanged;

    // Ausrichtung-Tab state
    private readonly ComboBox _hAlign = new() { MinWidth = 220 };
    private readonly ComboBox _vAlign = new() { MinWidth = 220 };
    private readonly NumericUpDown _indent = new() { Minimum = 0, Maximum = 15, Increment = 1, FormatString = "0", Width = 130 };
    private readonly NumericUpDown _rotation = new() { Minimum = -90, Maximum = 90, Increment = 15, FormatString = "0", Width = 130 };
    private readonly CheckBox _wrap = new() { Content = "Zeilenumbruch" };
    private readonly CheckBox _shrink = new() { Content = "An Zellgröße anpassen" };
    /// <summary>
    /// One flag per alignment control, each set by that control's event once loading is over.
    /// </summary>
    private bool _hChanged, _vChanged, _indentChanged, _rotationChanged, _wrapChanged, _shrinkChanged;

    // Schrift-Tab state
    private readonly AutoCompleteBox _fontFamily = new() { MinWidth = 240, FilterMode = AutoCompleteFilterMode.Contains };
    private readonly ComboBox _fontSize = new() { Width = 100 };
    private readonly CheckBox _bold = new() { Content = "Fett" };
    private readonly CheckBox _italic = new() { Content = "Kursiv" };
    private readonly CheckBox _strike = new() { Content = "Durchgestrichen" };
    private readonly ComboBox _underline = new() { MinWidth = 180 };
    private readonly Border _fontColorSwatch = new() { Width = 46, Height = 24, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
    /// <summary>
    /// Stays null until a color is picked in the palette, so it acts as its own change flag; every
    /// palette callback sets it to a non-null color.
    /// </summary>
    private XLColor? _fontColor;
    private bool _familyChanged, _sizeChanged, _boldChanged, _italicChanged, _strikeChanged, _underlineChanged;

    // Füllung-Tab state
    private readonly Border _fillSwatch = new() { Width = 46, Height = 24, CornerRadius = new CornerRadius(4), BorderThickness = new Thickness(1) };
    /// <summary>
    /// Only meaningful once _fillChanged is true; a null value then clears the fill pattern.
    /// </summary>
    private XLColor? _fillColor; // null = none
    private bool _fillChanged;

    /// <summary>
    /// The tab builders must all run before _loading is cleared, and UpdatePreview runs last so the
    /// preview reflects the seeded code.
    /// </summary>
    public FormatCellsPanel(CellFormat initial, XLCellValue sample, CultureInfo culture, bool large)
    {
        _initial = initial;
        _sample = sample.IsBlank ? 1234.5678 : sample;
        _culture = culture;
        _large = large;

        var tabs = new TabControl { MinHeight = 330 };
        tabs.Items.Add(new TabItem
        {
            Header = "Zahl",
            Content = BuildNumberTab(),
            FontSize = 14,
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Ausrichtung",
            Content = BuildAlignmentTab(),
            FontSize = 14,
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Schrift",
            Content = BuildFontTab(),
            FontSize = 14,
        });
        tabs.Items.Add(new TabItem
        {
            Header = "Füllung",
            Content = BuildFillTab(),
            FontSize = 14,
        });
        Content = tabs;
        _loading = false;
        UpdatePreview();
    }

    /// <summary>
    /// One style mutation per changed Zahl/Ausrichtung/Schrift/Füllung control;
    /// null when nothing changed (so the dialog leaves the cell untouched).
    /// </summary>
    public Action<IXLStyle>? BuildChange()
    {
        // The actions are collected in section order and later applied in that same order by the
        // returned composite.
        var changes = new System.Collections.Generic.List<Action<IXLStyle>>();

        // ---- Zahlenformat ----
        if (_numberChanged)
        {
            // An empty code and a General code both reset the style to built-in id 0 instead of
            // storing a format string.
            var code = (_code.Text ?? "").Trim();
            // A negative result means the code text has no built-in id.
            int builtIn = NumberFormats.FindBuiltInId(code);
            if (code.Length == 0 || NumberFormats.IsGeneral(code))
                changes.Add(s => s.NumberFormat.NumberFormatId = 0);
            else
            {
                // Preferred = the built-in id the user clicked if its text still matches.
                // Falls back to canonical ids.
                var picked = _categories.SelectedItem as NumberFormatPreset;
                var pickedId = picked?.Id ?? -1;
                // The clicked preset's id wins when it is a built-in preset (empty Code) and the
                // box still shows its exact built-in text. Otherwise any matching built-in id is
                // used except 14 and 22. In every remaining case, including those two ids, the
                // code is stored as a literal format string. For example, a preset with id 3 whose
                // text is left unedited writes NumberFormatId = 3.
                if (pickedId >= 0 && picked!.Code.Length == 0 &&
                    code == NumberFormats.BuiltInFormatCode(pickedId))
                    changes.Add(s => s.NumberFormat.NumberFormatId = pickedId);
                else if (builtIn >= 0 && builtIn != 14 && builtIn != 22)
                    changes.Add(s => s.NumberFormat.NumberFormatId = builtIn);
                else
                    changes.Add(s => s.NumberFormat.Format = code);
            }
        }

        // ---- Ausrichtung ----
        if (_hChanged && _hAlign.SelectedItem is ComboBoxItem { Tag: XLAlignmentHorizontalValues h })
            changes.Add(s => s.Alignment.Horizontal = h);
        if (_vChanged && _vAlign.SelectedItem is ComboBoxItem { Tag: XLAlignmentVerticalValues v })
            changes.Add(s => s.Alignment.Vertical = v);
        // Value is a nullable decimal, so an emptied spinner adds no change; the level is clamped
        // to 0..15 before the int cast.
        if (_indentChanged && _indent.Value is decimal indent)
        {
            var level = (int)Math.Clamp(indent, 0, 15);
            changes.Add(s => s.Alignment.Indent = level);
        }
        if (_rotationChanged && _rotation.Value is decimal deg)
        {
            // ClosedXML takes −90..90 itself and writes negative degrees to the file as 91..180.
            int d = (int)Math.Clamp(deg, -90, 90);
            changes.Add(s => s.Alignment.TextRotation = d);
        }
        if (_wrapChanged)
        {
            // Each value is copied into a local before the lambda captures it, so the action
            // applies what the control showed when BuildChange ran, not whatever the control shows
            // later.
            bool w = _wrap.IsChecked == true;
            changes.Add(s => s.Alignment.WrapText = w);
        }
        if (_shrinkChanged)
        {
            bool sh = _shrink.IsChecked == true;
            changes.Add(s => s.Alignment.ShrinkToFit = sh);
        }

        // ---- Schriftart ----
        var family = (_fontFamily.Text ?? "").Trim();
        // The family is written only if the user typed a non-blank name that differs from the
        // initial font.
        if (_familyChanged && family.Length > 0 && family != _initial.FontName)
            changes.Add(s => s.Font.FontName = family);
        // SelectedItem is a boxed double; a tolerance of 0.001 treats re-selecting the same size
        // as no change.
        if (_sizeChanged && _fontSize.SelectedItem is double size
            && Math.Abs(size - _initial.FontSize) > 0.001)
            changes.Add(s => s.Font.FontSize = size);
        if (_boldChanged)
        {
            bool b = _bold.IsChecked == true;
            changes.Add(s => s.Font.Bold = b);
        }
        if (_italicChanged)
        {
            bool i = _italic.IsChecked == true;
            changes.Add(s => s.Font.Italic = i);
        }
        if (_strikeChanged)
        {
            bool st = _strike.IsChecked == true;
            changes.Add(s => s.Font.Strikethrough = st);
        }
        if (_underlineChanged && _underline.SelectedItem is ComboBoxItem
        {
            Tag: XLFontUnderlineValues u
        })
            changes.Add(s => s.Font.Underline = u);
        // The palette's automatic choice becomes the theme Text1 color rather than a fixed RGB
        // value.
        if (_fontColor is { } fc)
        {
            changes.Add(s => s.Font.FontColor = fc);
        }
        if (_fillChanged)
        {
            XLColor? fill = _fillColor;
            changes.Add(s =>
            {
                // A null fill removes the fill pattern. A color sets a solid pattern first and
                // then the background color.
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

        // Null tells the caller that nothing was edited, so the cell is not touched.
        if (changes.Count == 0) return null;
        return s => { foreach (var c in changes) c(s); };
    }

    // ------------------------------------------------------------------ Zahl tab

    private Control BuildNumberTab()
    {
        // One flat, ordered list: the presets in order, ending with the custom entry.
        var all = NumberFormats.Presets.ToList();
        // The custom entry is always last. Its id of -1 and empty code let BuildChange's preset
        // check skip it, and the constructor falls back to it by index.
        all.Add(new NumberFormatPreset("Benutzerdefiniert", -1, ""));
        _categories.ItemsSource = all;

        // Select the preset matching the cell's effective code (else the custom entry)
        // and load the cell's actual code.
        var current = _initial.EffectiveNumberFormat;
        // Any General spelling is normalized to NumberFormats.General so that the box shows one
        // canonical form.
        _code.Text = NumberFormats.IsGeneral(current) ? NumberFormats.General : current;
        // Presets that carry their own code match on exact text. Built-in presets (empty Code)
        // match on id, but only when the cell has no custom format string.
        var exact = NumberFormats.Presets
            .FirstOrDefault(p => p.Code.Length > 0
                ? p.Code == current
                : p.Id == _initial.NumberFormatId && string.IsNullOrEmpty(_initial.NumberFormat));
        _categories.SelectedItem = exact ?? all[all.Count - 1];

        // Picking the custom entry leaves the code box untouched. Any other preset writes its code
        // (or its built-in text) into the box, and that in turn raises TextChanged and refreshes
        // the preview.
        _categories.SelectionChanged += (_, _) =>
        {
            if (_loading || _categories.SelectedItem is not NumberFormatPreset p ||
                p.Name == "Benutzerdefiniert") return;
            _code.Text = p.Code.Length > 0 ? p.Code : NumberFormats.BuiltInFormatCode(p.Id);
            _numberChanged = true;
        };
        // The handler is attached after the initial text is set, and the _loading check covers any
        // event raised during construction.
        _code.TextChanged += (_, _) =>
        {
            if (_loading) return;
            _numberChanged = true;
            UpdatePreview();
        };

        // Live preview: sample sits right above the code box, always visible.
        var right = new StackPanel { Spacing = 6, MinWidth = 220 };
        right.Children.Add(Label("Beispiel"));
        var sampleBox = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(10, 6, 10, 8),
            BorderThickness = new Thickness(1),
            Child = _preview,
        };
        // Resource observables keep the border brushes tied to the theme resources Bg0 and Line,
        // so they follow resource changes.
        sampleBox.Bind(Border.BackgroundProperty, sampleBox.GetResourceObservable("Bg0"));
        sampleBox.Bind(Border.BorderBrushProperty, sampleBox.GetResourceObservable("Line"));
        right.Children.Add(sampleBox);
        right.Children.Add(Label("Formatcode", 8));
        right.Children.Add(_code);
        right.Children.Add(new TextBlock
        {
            Text = "Beispiele: 0,00 → \"0.00\"   Tausender → \"#,##0\"   Datum → \"dd.mm.yyyy\"   Prozent → \"0%\"   Text → \"@\"",
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5,
            Classes = { "mute" }, MaxWidth = 330, HorizontalAlignment = HorizontalAlignment.Left,
        });

        // A WrapPanel lets the code column drop below the category list when the panel is too
        // narrow for both side by side.
        var root = new WrapPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(2, 10, 2, 2) };
        _categories.Margin = new Thickness(0, 0, 16, 12);
        root.Children.Add(_categories);
        root.Children.Add(right);
        return root;
    }

    private void UpdatePreview()
    {
        var code = (_code.Text ?? "").Trim();
        // The id passed on is always 0. A General code is sent as a null code, and any other code
        // is sent as text; Math.Max turns -1 into 0. For example, code "0.00" calls Format(sample,
        // "0.00", 0, culture).
        int builtIn = NumberFormats.IsGeneral(code) ? 0 : -1;
        _preview.Text = NumberFormatPreview.Format(
            _sample, builtIn == 0 ? null : code, Math.Max(0, builtIn), _culture);
    }

    // -------------------------------------------------------- Ausrichtung tab

    private Control BuildAlignmentTab()
    {
        // Each item keeps its enum value in Tag; BuildChange pattern-matches that Tag to get the
        // value back.
        AddItems(_hAlign,
            (XLAlignmentHorizontalValues.General, "Standard"),
            (XLAlignmentHorizontalValues.Left, "Links"),
            (XLAlignmentHorizontalValues.Center, "Zentriert"),
            (XLAlignmentHorizontalValues.Right, "Rechts"),
            (XLAlignmentHorizontalValues.Fill, "Ausfüllen"),
            (XLAlignmentHorizontalValues.Justify, "Blocksatz"),
            (XLAlignmentHorizontalValues.CenterContinuous, "Über Auswahl zentrieren"));
        Select(_hAlign, _initial.Horizontal);
        AddItems(_vAlign,
            (XLAlignmentVerticalValues.Top, "Oben"),
            (XLAlignmentVerticalValues.Center, "Mitte"),
            (XLAlignmentVerticalValues.Bottom, "Unten"));
        // If the initial vertical value is not one of the three listed, Select falls back to the
        // first item. Since _vChanged stays false, that fallback is not written back unless the
        // user changes it.
        Select(_vAlign, _initial.Vertical);

        _indent.Value = _initial.Indent;
        // Stored rotations 91..180 map to negative degrees with 90 - value, so 135 becomes -45.
        // The value 255 maps to 0, and anything else is shown as it is.
        int deg = _initial.TextRotation > 90 && _initial.TextRotation <= 180
            ? 90 - _initial.TextRotation
            : (_initial.TextRotation == 255 ? 0 : _initial.TextRotation);
        _rotation.Value = deg;
        _wrap.IsChecked = _initial.WrapText;
        _shrink.IsChecked = _initial.ShrinkToFit;

        // The handlers are attached only after seeding. Assigning !_loading means an event counts
        // as an edit only once construction is over.
        _hAlign.SelectionChanged += (_, _) => _hChanged = !_loading;
        _vAlign.SelectionChanged += (_, _) => _vChanged = !_loading;
        _indent.ValueChanged += (_, _) => _indentChanged = !_loading;
        _rotation.ValueChanged += (_, _) => _rotationChanged = !_loading;
        // Click is a user-action event, so the seeding of IsChecked above does not mark the
        // checkboxes as changed.
        _wrap.Click += (_, _) => _wrapChanged = true;
        _shrink.Click += (_, _) => _shrinkChanged = true;

        _wrap.Margin = new Thickness(0, 10, 0, 4);
        return new StackPanel
        {
            Margin = new Thickness(2, 12, 2, 2),
            Children =
            {
                Form(
                    ("Horizontal", _hAlign),
                    ("Vertikal", _vAlign),
                    ("Einzug (Stufen)", _indent),
                    ("Drehung (Grad, −90 … 90)", _rotation)),
                _wrap,
                _shrink,
            },
        };
    }

    // -------------------------------------------------------------- Schrift tab

    private Control BuildFontTab()
    {
        // Every font the machine has, so this isn't limited to what the file references.
        try
        {
            // The system font names plus Calibri, with duplicates removed and sorted. If
            // enumerating the fonts throws, a fixed list of four names is used instead.
            _fontFamily.ItemsSource = FontManager.Current.SystemFonts
                .Select(f => f.Name)
                .Append("Calibri")
                .Distinct()
                .OrderBy(s => s)
                .ToList();
        }
        catch { _fontFamily.ItemsSource = new[] { "Calibri", "Arial", "Times New Roman", "Courier New" }; }
        _fontFamily.Text = _initial.FontName;
        // The initial size is added and the list re-sorted when it is missing, so that
        // SelectedItem below can match it; an initial size of 13, for example, lands between 12
        // and 14.
        var sizes = new System.Collections.Generic.List<double>(Sizes);
        if (!sizes.Contains(_initial.FontSize))
        {
            sizes.Add(_initial.FontSize);
            sizes.Sort();
        }
        _fontSize.ItemsSource = sizes;
        _fontSize.SelectedItem = _initial.FontSize;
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

        // When the initial font color does not resolve to an ARGB value, the swatch shows opaque
        // black.
        SetSwatch(_fontColorSwatch, ColorResolver.ToArgb(_initial.FontColor, null) ?? 0xFF000000);
        var colorButton = new Button
        {
            Content = "Farbe wählen …",
            Margin = new Thickness(10, 0, 0, 0),
        };
        colorButton.Classes.Add("ghost");
        colorButton.Click += (_, _) => ColorPalette.Show(colorButton, "Automatisch", c =>
        {
            // Any pick sets _fontColor to a non-null value, which on its own makes BuildChange
            // write a font color.
            _fontColor = c is { } rgb ? XLColor.FromArgb(rgb.R, rgb.G, rgb.B) : XLColor.FromTheme(XLThemeColor.Text1);
            // Packs the color as opaque ARGB: R=0x12, G=0x34, B=0x56 gives 0xFF123456. The
            // automatic choice shows black.
            SetSwatch(_fontColorSwatch, c is { } co ? (uint)(0xFF000000 | co.R << 16 | co.G << 8 | co.B) : 0xFF000000);
        }, _large);

        // The font-family text change and the size and underline selection changes are gated on
        // _loading like the alignment handlers, and the checkbox Click events count every click.
        _fontFamily.TextChanged += (_, _) => _familyChanged = !_loading;
        _fontSize.SelectionChanged += (_, _) => _sizeChanged = !_loading;
        _bold.Click += (_, _) => _boldChanged = true;
        _italic.Click += (_, _) => _italicChanged = true;
        _strike.Click += (_, _) => _strikeChanged = true;
        _underline.SelectionChanged += (_, _) => _underlineChanged = !_loading;

        var colorRow = new StackPanel { Orientation = Orientation.Horizontal, Children = { _fontColorSwatch, colorButton } };
        _bold.Margin = _italic.Margin = _strike.Margin = new Thickness(0, 0, 18, 0);
        var styles = new WrapPanel
        {
            Children = { _bold, _italic, _strike },
        };
        var form = Form(
            ("Schriftart", _fontFamily),
            ("Schriftgrad", _fontSize),
            ("Schriftschnitt", styles),
            ("Unterstreichung", _underline),
            ("Farbe", colorRow));
        form.Margin = new Thickness(2, 12, 2, 2);
        return form;
    }

    // -------------------------------------------------------------- Füllung tab

    private Control BuildFillTab()
    {
        // A cell without a fill passes a null color, so the swatch gets ColorPalette's null-color
        // brush.
        SetSwatch(_fillSwatch, _initial.HasFill ? ColorResolver.ToArgb(_initial.BackgroundColor, null) : null);
        var pick = new Button
        {
            Content = "Füllfarbe wählen …",
            Margin = new Thickness(10, 0, 0, 0),
        };
        pick.Classes.Add("ghost");
        pick.Click += (_, _) => ColorPalette.Show(pick, "Keine Füllung", c =>
        {
            _fillChanged = true;
            // Choosing "Keine Füllung" gives a null color, which BuildChange turns into a cleared
            // fill pattern.
            _fillColor = c is { } rgb ? XLColor.FromArgb(rgb.R, rgb.G, rgb.B) : null;
            SetSwatch(_fillSwatch, c is { } co ? (uint)(0xFF000000 | co.R << 16 | co.G << 8 | co.B) : null);
        }, _large);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Children = { _fillSwatch, pick } };
        var form = Form(("Hintergrundfarbe", row));
        form.Margin = new Thickness(2, 12, 2, 2);
        return form;
    }

    /// <summary>
    /// Rebinds the border to the LineBright resource on each call and sets the background from the
    /// palette's brush for the given ARGB value.
    /// </summary>
    private static void SetSwatch(Border swatch, uint? argb)
    {
        swatch.Bind(Border.BorderBrushProperty, swatch.GetResourceObservable("LineBright"));
        swatch.Background = ColorPalette.SwatchBrush(argb);
    }

    // --------------------------------------------------------------- helpers

    private static TextBlock Label(string text, double top = 0) => new()
    {
        Text = text,
        Margin = new Thickness(0, top, 0, 0),
        Classes = { "dim" },
    };

    /// <summary>
    /// Each row becomes a dim label with a top margin of 6, followed by its field aligned left.
    /// </summary>
    private static StackPanel Form(params (string label, Control field)[] rows)
    {
        var panel = new StackPanel { Spacing = 4 };
        foreach (var (label, field) in rows)
        {
            panel.Children.Add(Label(label, 6));
            field.HorizontalAlignment = HorizontalAlignment.Left;
            panel.Children.Add(field);
        }
        return panel;
    }

    /// <summary>
    /// Values travel in the item's Tag so that Select and BuildChange can find them again by type
    /// and equality.
    /// </summary>
    private static void AddItems<T>(ComboBox box, params (T Value, string Text)[] items)
    {
        foreach (var (value, text) in items)
            box.Items.Add(new ComboBoxItem { Content = text, Tag = value });
    }

    /// <summary>
    /// Compares the boxed Tag values with Equals and selects the first match. If nothing matches,
    /// the first item is selected, and an empty box is left alone.
    /// </summary>
    private static void Select<T>(ComboBox box, T value)
    {
        foreach (var item in box.Items)
        {
            if (item is ComboBoxItem ci && Equals(ci.Tag, value))
            {
                box.SelectedItem = ci;
                return;
            }
        }
        if (box.ItemCount > 0) box.SelectedIndex = 0;
    }

    /// <summary>
    /// Default size choices; BuildFontTab copies this array, so adding the cell's own size never
    /// changes it.
    /// </summary>
    private static readonly double[] Sizes =
        [8, 9, 10, 10.5, 11, 12, 14, 16, 18, 20, 22, 24, 26, 28, 36, 48, 72];
}
