/*
 * Starts the desktop app. If Main found the data folder already in use, only a small notice window
 * opens and nothing else is set up. Otherwise Starte opens the data folder, points the error log
 * there, and builds the main window with its view model. It then routes unexpected command and
 * UI-thread errors into that log and a visible message. If the data folder can't be created or
 * accessed, the error is logged and a window shows the default folder path instead.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Themes.Fluent;
using DaldeRo.App.Ansichten;
using DaldeRo.App.Modelle;
using DaldeRo.Core;

namespace DaldeRo.App;

public static class Schriften
{
    public const string Text = "avares://DaldeRo/Assets/Schriften#Montserrat 400";
    public const string Fett = "avares://DaldeRo/Assets/Schriften#Montserrat 610";

    /// <summary>
    /// Makes Text the default family, so controls without their own font use this regular weight.
    /// </summary>
    public static Avalonia.Media.FontManagerOptions Optionen()
        => new() { DefaultFamilyName = Text };
}

public partial class App : Avalonia.Application
{
    /// <summary>
    /// Datenordner aus der Befehlszeile (<c>--daten</c>).
    /// </summary>
    public static string? DatenPfad { get; set; }

    /// <summary>
    /// Ist schon eine andere Instanz aktiv? Wird im <c>Main</c> vor dem Start festgestellt,
    /// bevor irgendein Fenster existiert.
    /// </summary>
    public static bool SchonOffen { get; set; }

    public override void Initialize()
        => AvaloniaXamlLoader.Load(this);

    /// <summary>
    /// _vm is only set at the end of Starte, so in the notice windows or after a failed start this
    /// click does nothing.
    /// </summary>
    private void UeberGeklickt(object sender, System.EventArgs e) => _vm?.UeberZeigen();

    private HauptVm? _vm;

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
        {
            if (SchonOffen)
            {
                desktop.MainWindow = new Window
                {
                    Title = "eifach gäbig - QR Rechnung",
                    Width = 480,
                    Height = 140,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new TextBlock
                    {
                        Text = "Die App läuft schon. Bitte das offene Fenster verwenden.",
                        Margin = new Avalonia.Thickness(24),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                    },
                };
                // Needed here because the early return skips the base call at the end of the
                // method.
                base.OnFrameworkInitializationCompleted();
                return;
            }
            try
            {
                Starte(desktop);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException)
            {
                Fehlerprotokoll.Schreibe("Start", ex);
                desktop.MainWindow = new Window
                {
                    Title = "eifach gäbig - QR Rechnung",
                    Width = 520,
                    Height = 160,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Content = new TextBlock
                    {
                        Text = "Die App kann ihren Datenordner nicht anlegen. Prüfe, ob du in deinem Benutzerordner schreiben darfst. Ordner: " + Datenordner.Standardpfad(),
                        Margin = new Avalonia.Thickness(24),
                        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                    },
                };
            }
        }

        base.OnFrameworkInitializationCompleted();
    }

    private void Starte(Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime desktop)
    {
        var ordner = new Datenordner(DatenPfad);
        // Set before the window and view model are built, so later log entries go to the data
        // folder instead of the temporary folder.
        Fehlerprotokoll.Festlegen(ordner.Pfad);
        var fenster = new HauptFenster();
        // DateiDienst takes the window, so the window must be created first.
        var vm = new HauptVm(new Speicher(ordner), new DateiDienst(fenster));
        fenster.DataContext = vm;
        desktop.MainWindow = fenster;

        // Was keiner sonst meldet, steht im Protokoll: was nicht auffällt, kann nicht repariert werden.
        // Der Text sagt vorsichtig «nicht geklappt», weil der Zustand unsicher ist.
        Befehl.UnerwarteterFehler = e =>
        {
            Fehlerprotokoll.Schreibe("Befehl", e);
            vm.Melden("Das hat nicht geklappt. Details stehen im Fehlerprotokoll im Datenordner (unter «Über»).", fehler: true);
        };
        Avalonia.Threading.Dispatcher.UIThread.UnhandledException += (_, e) =>
        {
            Fehlerprotokoll.Schreibe("Oberfläche", e.Exception);
            // Bei Speichererschöpfung wird nicht weitergemacht.
            if (e.Exception is System.OutOfMemoryException) return;
            // Marks the exception as dealt with so the app keeps running after showing the
            // message.
            e.Handled = true;
            vm.Melden("Das hat nicht geklappt. Details stehen im Fehlerprotokoll im Datenordner (unter «Über»).", fehler: true);
        };
        // Beim Beenden wird das ViewModel freigegeben.
        desktop.Exit += (_, _) => vm.Dispose();

        // Assigned last, so a failure above leaves the About click with no view model to call.
        _vm = vm;
    }
}
