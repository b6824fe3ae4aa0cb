/*
 * Wraps the window's Avalonia StorageProvider to show native open, save and folder dialogs, and
 * starts operating-system programs to reveal or open a file. Each dialog method returns a local
 * file-system path, or null when the user cancels or the picked item has no local path. The static
 * file-type filters at the bottom decide what each dialog offers. The process helpers pick a
 * command per platform and hand the path to it as a separate argument.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using DaldeRo.App.Modelle;

namespace DaldeRo.App.Ansichten;

/// <summary>Implementierung des Speicher- und Datei-Dienstes.</summary>
public sealed class DateiDienst : IDateiDienst
{
    /// <summary>Nur für den nativen Dateidialog gebraucht.</summary>
    private Window _fenster;

    /// <summary>
    /// The window is needed only for its StorageProvider, so the dialogs open as part of this
    /// window.
    /// </summary>
    public DateiDienst(Window fenster)
    {
        _fenster = fenster;
    }

    public async Task<string?> ListeWaehlenAsync()
    {
        var provider = _fenster.StorageProvider;
        // ConfigureAwait(true) lets the code after the dialog continue on the UI thread that
        // opened it.
        var datei = await provider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Liste wählen (Excel oder CSV)",
            AllowMultiple = false,
            FileTypeFilter = [Liste]
        }).ConfigureAwait(true);

        // A cancelled picker gives an empty list. TryGetLocalPath can also yield null for an item
        // that is not on the local file system, so callers must handle null either way.
        return datei.Count > 0 ? datei[0].TryGetLocalPath() : null;
    }

    public async Task<string?> PdfSpeichernUnterAsync(string vorschlag)
    {
        var provider = _fenster.StorageProvider;
        var datei = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "PDF speichern",
            SuggestedFileName = vorschlag,
            FileTypeChoices = [Pdf],
            DefaultExtension = "pdf",
            ShowOverwritePrompt = true
        }).ConfigureAwait(true);

        // The save picker returns null on cancel, so the null-conditional call passes that null
        // straight through.
        return datei?.TryGetLocalPath();
    }

    public async Task<string?> VorlageSpeichernUnterAsync(string vorschlag)
    {
        var provider = _fenster.StorageProvider;
        // Excel is the first choice and xlsx the default extension, so a name typed without an
        // extension is meant to become a workbook.
        var datei = await provider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Vorlage speichern",
            SuggestedFileName = vorschlag,
            FileTypeChoices = [Excel, Csv],
            DefaultExtension = "xlsx",
            ShowOverwritePrompt = true
        }).ConfigureAwait(true);

        return datei?.TryGetLocalPath();
    }

    public async Task<string?> OrdnerWaehlenAsync(string titel)
    {
        var provider = _fenster.StorageProvider;
        var ordner = await provider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = titel,
            AllowMultiple = false
        }).ConfigureAwait(true);

        return ordner.Count > 0 ? ordner[0].TryGetLocalPath() : null;
    }

    public void ImSystemZeigen(string pfad)
    {
        // Auf Windows „select:" — hebt die Datei im Explorer hervor statt den Ordner nur zu
        // öffnen.
        if (OperatingSystem.IsWindows())
            Starte("explorer.exe", "/select,", pfad);
        else if (OperatingSystem.IsMacOS())
            Starte("open", "-R", pfad);
        else
            // Linux hat kein gemeinsames Hervorheben: xdg-open öffnet den Ordner, in dem die Datei liegt.
            Starte("xdg-open", Path.GetDirectoryName(pfad)!);
    }

    public void Oeffnen(string pfad)
    {
        if (OperatingSystem.IsWindows())
        {
            // UseShellExecute ist der Weg, Windows das Standardprogramm für die Dateiart
            // nehmen zu lassen — der Aufrufer weiß nicht, ob .pdf auf xpdf, Edge oder
            // Acrobat zeigt.
            var info = new ProcessStartInfo(pfad) { UseShellExecute = true };
            // Dispose frees only this process handle; the launched viewer keeps running.
            Process.Start(info)?.Dispose();
        }
        else
        {
            // `open` gibt es nur auf macOS; Linux-Desktops öffnen mit xdg-open.
            Starte(OperatingSystem.IsMacOS() ? "open" : "xdg-open", pfad);
        }
    }

    /// <summary>
    /// With UseShellExecute off and each value added to ArgumentList, a path with spaces reaches
    /// the program as one argument and needs no manual quoting.
    /// </summary>
    private static void Starte(string programm, params string[] argumente)
    {
        var info = new ProcessStartInfo(programm) { UseShellExecute = false };
        foreach (var arg in argumente)
            info.ArgumentList.Add(arg);
        Process.Start(info)?.Dispose();
    }

    /// <summary>
    /// Patterns, Apple type identifiers and MIME types describe the same file type; each platform's
    /// dialog uses the form it supports.
    /// </summary>
    private static readonly FilePickerFileType Pdf = new("PDF")
    {
        Patterns = ["*.pdf"],
        AppleUniformTypeIdentifiers = ["com.adobe.pdf"],
        MimeTypes = ["application/pdf"]
    };

    /// <summary>
    /// The open filter also accepts .xls and .txt by pattern, so plain-text lists can be chosen
    /// alongside CSV.
    /// </summary>
    private static readonly FilePickerFileType Liste = new("Excel oder CSV")
    {
        Patterns = ["*.xlsx", "*.xls", "*.csv", "*.txt"],
        AppleUniformTypeIdentifiers = [
            "org.openxmlformats.spreadsheetml.sheet",
            "com.microsoft.excel.xls",
            "public.comma-separated-values-text",
            "public.plain-text"],
        MimeTypes = [
            "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
            "text/csv"]
    };

    /// <summary>
    /// Excel and Csv are used only as save choices for the template dialog.
    /// </summary>
    private static readonly FilePickerFileType Excel = new("Excel-Arbeitsmappe")
    {
        Patterns = ["*.xlsx"],
        AppleUniformTypeIdentifiers = ["org.openxmlformats.spreadsheetml.sheet"]
    };

    private static readonly FilePickerFileType Csv = new("CSV (Strichpunkt)")
    {
        Patterns = ["*.csv"],
        AppleUniformTypeIdentifiers = ["public.comma-separated-values-text"]
    };
}
