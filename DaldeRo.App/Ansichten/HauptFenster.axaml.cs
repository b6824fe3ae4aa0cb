/*
 * Sets up the main window around a HauptVm data context: it fits the window to the primary screen,
 * loads a dropped Excel or CSV list in series mode, keeps the window open while the view model is
 * working, and routes keyboard input to the view model. The view model's Hauptaktion gets Ctrl+S
 * (Cmd+S on macOS), and each dialog's Escape command gets Esc.
 */
using Avalonia.Controls;
using Avalonia.Input;
using DaldeRo.App.Modelle;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;

namespace DaldeRo.App.Ansichten;

public partial class HauptFenster : Window
{
    public HauptFenster()
    {
        InitializeComponent();
        // Fenster an die Arbeitsflaeche des Bildschirms anpassen.
        var arbeitsflaeche = Screens?.Primary;
        // The working area is in physical pixels, and dividing by Scaling gives the window's
        // logical units, so 2880 at scaling 2 becomes 1440; without a primary screen the sizes
        // from the markup stay.
        if (arbeitsflaeche is not null)
        {
            AnArbeitsflaecheAnpassen(
                arbeitsflaeche.WorkingArea.Width / arbeitsflaeche.Scaling,
                arbeitsflaeche.WorkingArea.Height / arbeitsflaeche.Scaling);
        }

        // Excel- und CSV-Listen koennen ins Fenster gezogen werden.
        AddHandler(DragDrop.DragOverEvent, (_, e) => e.DragEffects = DragDropEffects.Copy);
        AddHandler(DragDrop.DropEvent, (_, e) =>
        {
            if (DataContext is not HauptVm vm)
            {
                return;
            }
            var files = e.DataTransfer.TryGetFiles();
            // Only the first dropped file with a local path and a listed extension is used,
            // compared in lower case, so "Liste.XLSX" matches.
            var pfad = files?.Select(f => f.TryGetLocalPath())
                .FirstOrDefault(p => p is not null && Listenendungen.Contains(
                    Path.GetExtension(p).ToLowerInvariant()));
            if (pfad is null)
            {
                vm.Melden("Ziehe eine Excel- oder CSV-Liste ins Fenster, um viele Rechnungen auf einmal zu erstellen.", fehler: true);
                return;
            }
            vm.IstSerie = true;
            vm.ListeLaden(pfad);
        });

        // Schliessen erst anbieten, wenn der Durchlauf abgeschlossen ist.
        Closing += (_, e) =>
        {
            if (DataContext is HauptVm { Arbeitet: true } vm)
            {
                // Cancelling keeps the window open for as long as Arbeitet is true.
                e.Cancel = true;
                vm.Melden("Die Rechnungen werden noch erstellt. Schliesse das Fenster, wenn das fertig ist.", fehler: true);
            }
        };

        // Tastaturkuerzel und Fokus bei Dialogen.
        DataContextChanged += (_, _) =>
        {
            // Clearing first leaves exactly one binding for the current view model when the data
            // context is replaced.
            KeyBindings.Clear();
            if (DataContext is HauptVm vm)
            {
                KeyBindings.Add(new KeyBinding
                {
                    Gesture = new KeyGesture(Key.S, OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control),
                    Command = vm.Hauptaktion
                });
                vm.PropertyChanged += (_, args) =>
                {
                    if (args.PropertyName == nameof(HauptVm.HatDialog) && vm.HatDialog)
                    {
                        // Nach dem Aufbau den Fokus auf den Ja-Knopf setzen.
                        Dispatcher.UIThread.Post(() => DialogJa.Focus(NavigationMethod.Tab));
                    }
                };
            }
        };

        // Esc schliesst den offenen Dialog verlässlich:
        // der Fokus steht meist im Text-Editor, dessen Key-Up Esc verschluckt.
        AddHandler(KeyDownEvent, (_, e) =>
        {
            // Tunnel routing lets the window see the key before the focused editor does, and
            // Handled stops it there.
            if (e.Key == Key.Escape && DataContext is HauptVm vm && vm.Dialog is { } dialog)
            {
                dialog.Escape.Execute(null);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
    }

    private static readonly string[] Listenendungen = { ".xlsx", ".xls", ".csv", ".txt" };

    /// <summary>
    /// Passt die Fenstergroesse der Arbeitsflaeche an, nie groesser als der Bildschirm.
    /// </summary>
    public void AnArbeitsflaecheAnpassen(double breite, double hoehe)
    {
        // The minimum shrinks only toward the screen and never below 800 by 520, so a 1000 minimum
        // width on a 900-wide area becomes 900; 40 units of height are held back.
        MinWidth = Math.Min(MinWidth, Math.Max(800, breite));
        MinHeight = Math.Min(MinHeight, Math.Max(520, hoehe - 40));
        Width = Math.Min(Width, breite);
        Height = Math.Min(Height, hoehe - 40);
    }
}
