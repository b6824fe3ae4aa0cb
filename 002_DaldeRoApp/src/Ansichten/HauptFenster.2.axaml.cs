using System;
using System.IO;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using DaldeRo.App.Ansichtsmodelle;

namespace DaldeRo.App.Ansichten;

public partial class HauptFenster : Window
{
    public HauptFenster()
    {
        InitializeComponent();
    }

    private void Abschnitt_DragOver(object? sender, DragEventArgs e) => e.DragEffects = DragDropEffects.Copy;

    private async void Abschnitt_Drop(object? sender, DragEventArgs e)
    {
        // The section's Tag supplies the category. Drops onto controls without a string Tag are
        // ignored.
        if (sender is not Control control || control.Tag is not string kategorie) return;
        if (e.Data is null || !e.Data.Contains(DataFormats.Files)) return;

        // Items with no local path map to an empty string and are filtered out together with plain
        // files. Only existing directories remain.
        var pfade = e.Data.GetFiles()?
            .Select(f => f.TryGetLocalPath() ?? "")
            .Where(p => !string.IsNullOrEmpty(p) && Directory.Exists(p))
            .ToList();

        if (pfade is null || pfade.Count == 0) return;

        // Folders are awaited one at a time, so each new script is created in drop order before
        // the next begins.
        foreach (var pfad in pfade)
            await ((HauptFensterAnsichtsmodell)DataContext!).DrehbuchNeuAusOrdnerAsync(pfad, kategorie);
    }

    private void Anstoss_Klick(object? sender, RoutedEventArgs e)
    {
        if (sender is Control c && c.DataContext is string id)
            ((HauptFensterAnsichtsmodell)DataContext!).StarteAnstossCommand.Execute(null);
    }

    /// <summary>Dropdown-Button klicken öffnet das ContextMenu.</summary>
    private void WeitereFunktionen_Click(object? sender, RoutedEventArgs e)
    {
        if (sender is Button btn && btn.ContextMenu is { } menu)
            menu.Open(btn);
    }

    private void Fenster_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.F5 && DataContext is HauptFensterAnsichtsmodell a)
            a.SkriptAktualisierenCommand.Execute(null);
    }
}
