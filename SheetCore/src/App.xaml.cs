/*
 * Runs the application's startup and shutdown. On start it cleans up update leftovers, sets the UI
 * language from the current culture, hooks the handler for unhandled dispatcher exceptions,
 * initializes branding, applies the saved theme and registers a click handler for all tabs. It
 * then opens the main window with the first command-line argument that names an existing file.
 * Unhandled exceptions are logged and reported without ending the process, and on exit a pending
 * update restart runs before base shutdown.
 */
namespace SheetCore {
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Threading;
    using SheetCore.Dialogs;
    using SheetCore.Services;
    
    public partial class App : System.Windows.Application {
        
        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            UpdateService.CleanupLeftovers();
            try
            {
                // Overriding the default language makes WPF bindings format numbers and dates in
                // the user's culture rather than en-US.
                FrameworkElement.LanguageProperty.OverrideMetadata(
                    typeof(FrameworkElement),
                    new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag)));
            }
            catch (InvalidOperationException) { /* nur wirksam, bevor WPF-Elemente erzeugt werden */ }
            DispatcherUnhandledException += OnUnhandledException;
            CompanyBranding.Initialize();
            // The theme is applied before the main window is built, so the window's resource
            // lookups resolve against it.
            LoadTheme(AppSettings.Load().Theme);
            EventManager.RegisterClassHandler(typeof(TabItem), UIElement.PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(OnTabItemMouseDown));
            // Arguments that are not existing files are skipped, and null is passed when none
            // match; with args "-x" and "a.csv", and only a.csv on disk, the window gets "a.csv".
            var win = new MainWindow(e.Args.FirstOrDefault(File.Exists));
            MainWindow = win;
            win.Show();
        }
        
        public static void LoadTheme(string? theme)
        {
            // Any value other than "Dark" in any casing, including null, selects the Neon theme.
            IsDark = string.Equals(theme, "Dark", StringComparison.OrdinalIgnoreCase);
            // Clearing first leaves the theme dictionary as the only merged dictionary, so no
            // resources from a previous theme remain.
            Current.Resources.MergedDictionaries.Clear();
            Current.Resources.MergedDictionaries.Add(CompanyBranding.LoadTheme(ThemeUri(IsDark)));
        }

        public static Uri ThemeUri(bool dark) => new($"pack://application:,,,/SheetCore;component/Themes/{(dark ? "Dark" : "Neon")}.xaml");
        
        public static bool IsDark { get; private set; }
        
        static void OnTabItemMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Tabs ohne Tastaturfokus (Haupt-/Bereichsreiter) holen einen Klick nach,
            // wenn das Fenster zuvor inaktiv war – so schaltet der erste Klick um.
            if (sender is TabItem { Focusable: false, IsSelected: false, IsEnabled: true } tab)
                tab.IsSelected = true;
        }

        /// <summary>Fängt unerwartete Ausnahmen ab, damit das Programm nicht abstürzt; Daten bleiben geöffnet.</summary>
        void OnUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the dispatcher and the open data alive instead
            // of terminating.
            e.Handled = true;
            try { File.AppendAllText(System.IO.Path.Combine(AppPaths.Root, "fehler.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {e.Exception}\n\n"); }
            catch { /* Log nicht schreibbar – Meldung trotzdem anzeigen */ }
            try { MessageDialog.Show(MainWindow, "Unerwarteter Fehler", "Es ist ein unerwarteter Fehler aufgetreten. Ihre Daten sind noch geöffnet – speichern Sie am besten unter einem neuen Namen.\n\n" + e.Exception.Message, MessageBoxButton.OK, DialogIcon.Error); }
            catch { System.Windows.MessageBox.Show(e.Exception.ToString(), "SheetCore – Fehler"); }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Runs before base shutdown so a pending update can trigger its restart.
            UpdateService.RestartIfPending();
            base.OnExit(e);
        }
    }
}
