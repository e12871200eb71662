/*
 * Builds the main spreadsheet screen in code. The constructor creates the shared controls, wires
 * the grid's events to the status and editing logic, stacks ten layout rows plus two full-height
 * overlay layers, and then either opens a document or waits for licence activation first. Start
 * runs the first load once, deferred to background dispatcher priority, so the view is laid out
 * before a file is opened. Size changes switch a compact layout on or off only when the width
 * crosses 760 pixels. The Build helpers each return one row, wiring its buttons to the view's
 * commands.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Material.Icons;
using Material.Icons.Avalonia;
using Peldevio.Ui;
using SheetCore.App.Controls;
using SheetCore.App.Dialogs;
using SheetCore.App.Services;
using SheetCore.Core;

namespace SheetCore.App;

/// <summary>Die Hauptansicht von SheetCore: Ribbon, Formelleiste, Raster, Blattreiter, Statusleiste
/// und Datei-Menü — in Peldevio UI (Palette + UiKit + DialogHost).</summary>
public sealed partial class MainView : UserControl
{
    /// <summary>Erstellt die Hauptansicht. `startupFile` ist eine optional per CLI/„Öffnen mit“ mitgegebene Datei.</summary>
    public MainView(string? startupFile = null)
    {
        // The mobile flag is read once here; it drives both the touch style class and the grid's
        // touch mode further down.
        _mobile = Services.Platform.Current.IsMobile;

        // Controls are created before any Build method runs, because those methods and the event
        // handlers below reach them through fields.
        GridView = new SpreadsheetView();

        NameBox = new TextBox { Width = 96, Classes = { "bare" }, VerticalContentAlignment = VerticalAlignment.Center, FontSize = 13 };
        FormulaBar = new TextBox
        {
            Classes = { "bare" },
            VerticalContentAlignment = VerticalAlignment.Center,
            AcceptsReturn = false,
            FontSize = 13.5
        };
        TitleText = new TextBlock { FontSize = 14, FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        StatusText = new TextBlock { Classes = { "dim" }, FontSize = 12, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
        AggregateText = new TextBlock { Classes = { "dim" }, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, TextTrimming = Avalonia.Media.TextTrimming.CharacterEllipsis };
        ModeText = new TextBlock { FontSize = 11, FontWeight = Avalonia.Media.FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center, LetterSpacing = 1.2 };
        ZoomText = new TextBlock { Classes = { "dim" }, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, MinWidth = 44, TextAlignment = Avalonia.Media.TextAlignment.Right };
        LanguageBadge = new TextBlock { Classes = { "mute" }, FontSize = 11.5, VerticalAlignment = VerticalAlignment.Center };
        ModeDot = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center };
        DirtyMarker = new Border { Width = 8, Height = 8, CornerRadius = new CornerRadius(4), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0), IsVisible = false };
        SheetTabsPanel = new StackPanel { Orientation = Orientation.Horizontal };
         RibbonHost = new ContentControl();
         TabStrip = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
         Dialogs = new DialogHost();
         _accessoryBar = new Border { BorderThickness = new Thickness(0, 1, 0, 0), IsVisible = false };
         _warningBar = new Border { Padding = new Thickness(12, 6), IsVisible = false, BorderThickness = new Thickness(0, 0, 0, 1) };
         _warningText = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, FontSize = 12.5 };
         _statusBar = new Border { BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(10, 3), MinHeight = 26 };
         _backstageLayer = new Panel { IsVisible = false };

         Focusable = true;
        if (_mobile) Classes.Add("touch");
        // Binding to resource observables rather than fixed brushes lets foreground and background
        // follow a later palette change.
        Bind(ForegroundProperty, this.GetResourceObservable("Text"));
        Bind(BackgroundProperty, this.GetResourceObservable("Bg0"));
        FontSize = 13;

        GridView.TouchMode = _mobile;
        GridView.AttachFormulaBar(FormulaBar);
        GridView.SelectionChanged += (_, _) => OnSelectionChanged();
        // Raised when a selection gesture finishes, so the format painter applies once to the
        // final range, not on every intermediate selection change.
        GridView.SelectionCompleted += (_, _) => RunOnUi("Wertvorschau", ApplyFormatPainterIfActive);
        GridView.EditStateChanged += (_, _) => UpdateEditState();
        // The zoom factor is truncated, not rounded: 1.25 shows "125 %", while 0.999 shows "99 %".
        GridView.ZoomChanged += (_, _) => RunOnUi("Zoom", () => ZoomText.Text = $"{(int)(GridView.Zoom * 100)} %");
        GridView.ErrorRaised += (_, text) => RunOnUi("Zwischenablage", () => SetStatus(text));
        GridView.ContextMenuRequested += OnGridContextMenu;
        // Only the exact setting "Paper" picks the paper theme; any other value falls back to the
        // dark or neon theme chosen by the palette.
        GridView.Scheme = _settings.GridTheme == "Paper" ? GridTheme.Paper : DarkGridTheme;
        GridView.GridLinesVisible = _settings.ShowGridLines;

        // The panel receives a function rather than the document itself, so a search always runs
        // against whichever workbook is open at that moment.
        _find = new FindPanel(() => _doc, GridView, NavigateTo) { IsVisible = false };
        // Closing hides the panel and hands keyboard focus back to the grid.
        _find.Closed += (_, _) => { _find.IsVisible = false; GridView.Focus(); };

        TabScroller = UiKit.HScroll(SheetTabsPanel);

        // Ten rows in all; only row 6, which holds the grid, is star-sized, so the grid takes
        // whatever height the bars leave.
        _root = new Grid { RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,*,Auto,Auto,Auto") };
        _root.Children.Add(Row(BuildHeader(), 0));
        _root.Children.Add(Row(BuildTabStrip(), 1));
        _root.Children.Add(Row(BuildRibbonHost(), 2));
        _root.Children.Add(Row(BuildWarningBar(), 3));
        _root.Children.Add(Row(_find, 4));
        _root.Children.Add(Row(BuildFormulaBar(), 5));
        _root.Children.Add(Row(GridView, 6));
        _root.Children.Add(Row(BuildAccessoryBar(), 7));
        _root.Children.Add(Row(BuildSheetBar(), 8));
        _root.Children.Add(Row(BuildStatusBar(), 9));

        // The backstage layer and dialog host span all ten rows and are added after the rows, so
        // they draw over everything; the dialog host is added last and therefore sits above the
        // backstage.
        _backstageLayer.SetValue(Grid.RowSpanProperty, 10);
        _root.Children.Add(_backstageLayer);
        Dialogs.SetValue(Grid.RowSpanProperty, 10);
        _root.Children.Add(Dialogs);

        Content = _root;
        // Selecting the "Start" tab first gives the ribbon content before any document is loaded.
        SelectTab("Start");
        UpdateLanguageUi();
        UpdateEditState();

        // Tunneling, nicht Bubbling: die wenigen globalen Kuerzel muessen auch greifen, waehrend der Fokus
        // im Raster oder im Editor steht; das Raster behandelt seine NORMALEN Schluessel im eigenen Bubbling.
        AddHandler(KeyDownEvent, OnPreviewKeyDown, RoutingStrategies.Tunnel);
        // Dropped files reach OnDrop only because dropping is enabled on the view itself on the
        // next line.
        AddHandler(DragDrop.DropEvent, OnDrop);
        DragDrop.SetAllowDrop(this, true);

        AttachedToVisualTree += (_, _) =>
        {
            // The window is only reachable once the view is in the visual tree, so the hooks are
            // attached here rather than in the constructor.
            Window? window = TopLevel.GetTopLevel(this) as Window;
            if (window is not null)
            {
                // The same key handler is attached to the window as well, so it also receives key
                // events raised at window level.
                window.KeyDown += OnPreviewKeyDown;
                window.Closing += OnWindowClosing;
            }
        };

        // A null licence is treated like a valid one: only an existing, invalid licence blocks
        // startup.
        if (Platform.Current.RequiresLicense)
        {
            LicenseInfo? license = License.Current();
            if (license is not null && !license.Valid)
            {
                ActivationPanel activation = new("SheetCore", license.Error);
                activation.SetValue(Grid.RowSpanProperty, 10);
                // The activation panel is inserted just below the dialog host, so it covers the
                // workspace while dialogs still appear above it.
                _root.Children.Insert(_root.Children.IndexOf(Dialogs), activation);
                activation.Activated += (_, info) =>
                {
                    _root.Children.Remove(activation);
                    // Success is announced only for a non-trial activation; the document load runs
                    // in either case.
                    if (info is not null && !info.Trial) NotificationService.Success("SheetCore aktiviert");
                    Start(startupFile);
                };
                // Returning here defers Start until activation succeeds, so no file is opened
                // behind the activation panel.
                return;
            }
        }

        Start(startupFile);
    }

    private void Start(string? startupFile)
    {
        // Guards against a second start, since both the activation callback and the constructor
        // lead here.
        if (_started) return;
        _started = true;
        // Background priority lets the first layout pass finish before the initial document is
        // opened.
        Dispatcher.UIThread.Post(async () =>
        {
            // The completion source is set first, so anything awaiting startup continues even when
            // no document is loaded below.
            _startedTcs.TrySetResult();
            // If a document is already open by the time this runs, the startup file and the empty
            // workbook are both skipped.
            if (_doc is not null) return;
            if (startupFile is not null)
                await OpenLocalPathAsync(startupFile, fallbackToNew: true);
            else if (_doc is null)
                LoadDocument(WorkbookDocument.CreateNew(), null);
            GridView.Focus();
            // The update check runs only after the document is loaded; the false argument is
            // passed to CheckUpdatesAsync.
            if (_settings.CheckUpdatesOnStartup) await CheckUpdatesAsync(false);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Sets the grid row on the control and returns it, so a row can be built and placed in a
    /// single Add call.
    /// </summary>
    private static Control Row(Control c, int row)
    {
        Grid.SetRow(c, row);
        return c;
    }

    /// <summary>Das offene Arbeitsbuch.</summary>
    public WorkbookDocument? Document => _doc;

    /// <summary>Das Raster.</summary>
    public SpreadsheetView View => GridView;

    /// <summary>
    /// Used as the non-paper grid theme: Dark when the palette is dark, otherwise Neon.
    /// </summary>
    private static GridTheme DarkGridTheme => Palette.IsDark ? GridTheme.Dark : GridTheme.Neon;

    // ----------------------------------------------------------------- ui

    /// <inheritdoc />
    protected override void OnSizeChanged(SizeChangedEventArgs e)
    {
        base.OnSizeChanged(e);
        // The layout is reapplied only when the width crosses the threshold: going from 800 to 700
        // switches to compact, but 700 to 650 does nothing.
        bool compact = e.NewSize.Width < 760;
        if (compact != _compact)
        {
            _compact = compact;
            ApplyCompact();
        }
    }

    private void ApplyCompact()
    {
        // Compact mode hides the status bar and brand text, narrows the name box from 96 to 70,
        // and rebuilds the ribbon and aggregates for the smaller width.
        _statusBar.IsVisible = !_compact;
        NameBox.Width = _compact ? 70 : 96;
        _brandText.IsVisible = !_compact;
        RebuildRibbon();
        UpdateAggregates();
    }

    // ----------------------------------------------------------------- layout

    private Control BuildHeader()
    {
        Border bar = new()
        {
            Padding = new Thickness(10, 6, 6, 6),
            BorderThickness = new Thickness(0, 0, 0, 1)
        };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("Bg1"));
        bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("Line"));
        // Docking order matters: brand on the left, actions on the right, and the title block,
        // added last, fills the remaining width.
        DockPanel shell = new();

        StackPanel brand = new() { Orientation = Orientation.Horizontal, Spacing = 8, VerticalAlignment = VerticalAlignment.Center };
        // If the logo asset cannot be loaded, the exception is swallowed and the header simply
        // shows the brand text without an image.
        try
        {
            using Stream logoStream = Avalonia.Platform.AssetLoader.Open(new Uri("avares://SheetCore.App/Assets/logo.png"));
            brand.Children.Add(new Image { Source = new Avalonia.Media.Imaging.Bitmap(logoStream), Width = 24, Height = 24 });
        }
        catch { }
        _brandText = new TextBlock { VerticalAlignment = VerticalAlignment.Center, FontSize = 13, LetterSpacing = 1.5 };
        _brandText.Inlines!.Add(new Avalonia.Controls.Documents.Run("PELDEVIO") { FontWeight = Avalonia.Media.FontWeight.Bold, Foreground = Palette.Brush("Accent") });
        _brandText.Inlines.Add(new Avalonia.Controls.Documents.Run("SHEET") { FontWeight = Avalonia.Media.FontWeight.Light });
        brand.Children.Add(_brandText);
        DockPanel.SetDock(brand, Dock.Left);
        shell.Children.Add(brand);

        StackPanel actions = new() { Orientation = Orientation.Horizontal, Spacing = 2 };
        // The undo and redo buttons are kept in fields, unlike the other header buttons, so later
        // code can reach them.
        UndoButton = UiKit.Tool(MaterialIconKind.Undo, "Rückgängig (Strg+Z)", OnUndo);
        RedoButton = UiKit.Tool(MaterialIconKind.Redo, "Wiederholen (Strg+Y)", OnRedo);
        actions.Children.Add(UndoButton);
        actions.Children.Add(RedoButton);
        // The save task is discarded on purpose; the button does not wait for it to finish.
        actions.Children.Add(UiKit.Tool(MaterialIconKind.ContentSave, "Speichern (Strg+S)", () => _ = SaveDocumentAsync(false)));
        actions.Children.Add(UiKit.Tool(MaterialIconKind.Magnify, "Suchen (Strg+F)", () => ShowFind(false)));
        actions.Children.Add(UiKit.Tool(MaterialIconKind.Menu, "Datei-Menü", ShowBackstage));
        DockPanel.SetDock(actions, Dock.Right);
        shell.Children.Add(actions);

        DockPanel titleBlock = new() { Margin = new Thickness(14, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        DirtyMarker.Bind(Border.BackgroundProperty, DirtyMarker.GetResourceObservable("Accent3"));
        // This replaces the left margin set in the constructor, because the dot now sits in front
        // of the title rather than after it.
        DirtyMarker.Margin = new Thickness(0, 0, 8, 0);
        DockPanel.SetDock(DirtyMarker, Dock.Left);
        titleBlock.Children.Add(DirtyMarker);
        titleBlock.Children.Add(TitleText);
        shell.Children.Add(titleBlock);

        bar.Child = shell;
        return bar;
    }

    private Control BuildTabStrip()
    {
        Border bar = new() { Padding = new Thickness(6, 2, 6, 0) };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("Bg1"));
        (string Key, string Label)[] tabs =
        {
            ("Datei", "DATEI"),
            ("Start", "START"),
            ("Einfügen", "EINFÜGEN"),
            ("Daten", "DATEN"),
            ("Ansicht", "ANSICHT")
        };
        foreach ((string key, string label) in tabs)
        {
            // A shared group name makes the tab buttons mutually exclusive, like radio buttons.
            RadioButton button = new() { Content = label, GroupName = "RibbonTabs", Tag = key };
            button.Classes.Add("tab");
            button.Click += (_, _) =>
            {
                // Clicking a radio button checks it, so the file tab clears itself and re-checks
                // the button whose Tag matches the current tab before opening the backstage.
                if (key == "Datei")
                {
                    // Das Datei-Menü ist kein Reiter: der aktuelle Reiter bleibt markiert.
                    button.IsChecked = false;
                    foreach (RadioButton other in TabStrip.Children.OfType<RadioButton>())
                        other.IsChecked = (string?)other.Tag == _currentTab;
                    ShowBackstage();
                    return;
                }
                SelectTab(key);
            };
            TabStrip.Children.Add(button);
        }
        // The tab strip scrolls horizontally, so all tabs stay reachable when the window is
        // narrow.
        bar.Child = UiKit.HScroll(TabStrip);
        return bar;
    }

    private Control BuildRibbonHost()
    {
        Border bar = new()
        {
            Padding = new Thickness(6, 4),
            BorderThickness = new Thickness(0, 1, 0, 1)
        };
        bar.Bind(Border.BackgroundProperty, bar.GetResourceObservable("Bg1"));
        bar.Bind(Border.BorderBrushProperty, bar.GetResourceObservable("Line"));
        bar.Child = RibbonHost;
        return bar;
    }

    private Control BuildWarningBar()
    {
        _warningBar.Bind(Border.BackgroundProperty, _warningBar.GetResourceObservable("Bg2"));
        _warningBar.Bind(Border.BorderBrushProperty, _warningBar.GetResourceObservable("Warning"));

        DockPanel content = new();
        // Closing only hides the bar; its text stays until the next warning replaces it.
        Button close = UiKit.Tool(MaterialIconKind.Close, "Hinweis schließen", () => _warningBar.IsVisible = false);
        // Close docks right and the icon left, so the warning text, added last, fills the width
        // between them and wraps there.
        DockPanel.SetDock(close, Dock.Right);
        content.Children.Add(close);
        MaterialIcon warningIcon = UiKit.Icon(MaterialIconKind.AlertOutline, 18);
        warningIcon.Bind(Avalonia.Controls.Primitives.TemplatedControl.ForegroundProperty, warningIcon.GetResourceObservable("Warning"));
        warningIcon.Margin = new Thickness(0, 0, 10, 0);
        DockPanel.SetDock(warningIcon, Dock.Left);
        content.Children.Add(warningIcon);
        content.Children.Add(_warningText);
        _warningBar.Child = content;
        return _warningBar;
    }
}
