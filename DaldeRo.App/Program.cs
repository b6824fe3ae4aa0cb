using Avalonia;
using DaldeRo.Core;
using System;
using System.IO;

namespace DaldeRo.App;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        string? daten = null;
        var selbsttest = false;
        for (var i = 0; i < args.Length; i++)
        {
            // A trailing "--daten" with no value is ignored, and the last value given wins.
            if (args[i] == "--daten" && i + 1 < args.Length) daten = args[++i];
            else if (args[i] == "--selbsttest") selbsttest = true;
        }
        // The self-test skips the lock, the error handlers and the UI, and its result becomes the
        // exit code.
        if (selbsttest) return Selbsttest.Laufen(daten);

        App.DatenPfad = daten;
        // This runs before the data folder is known, so early errors are logged to the temp
        // folder.
        Fehlerprotokoll.Anmelden();

        // Ein zweiter Start auf denselben Datenordner bekommt die Sperre nicht und zeigt nur
        // einen Hinweis statt des Hauptfensters. Die Sperre hält dieser Prozess bis zum Ende.
        App.SchonOffen = !SperreBelegen(daten, out var sperre);

        // Auf macOS erst weitermachen, wenn ein Bildschirm aktiv ist.
        Bildschirm.WarteAufAktiven();

        try
        {
            return BuildAvaloniaApp()
                .StartWithClassicDesktopLifetime(args);
        }
        finally
        {
            // The lock is held through the whole UI run and released only after the lifetime
            // returns.
            sperre?.Dispose();
        }
    }

    /// <summary>
    /// false, wenn schon ein Prozess auf diesem Datenordner den Zugriff hält.
    /// Lässt sich der Ordner nicht anlegen oder die Sperrdatei nicht öffnen, gilt das nicht als zweiter Start.
    /// </summary>
    public static bool SperreBelegen(string? daten, out FileStream? sperre)
    {
        sperre = null;
        Datenordner ordner;
        try { ordner = new Datenordner(daten); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return true; }
        // FileShare.None makes any second open fail with an IOException, and every IOException
        // counts as "already open".
        try { sperre = new FileStream(ordner.Datei(".laeuft"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); return true; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return true; }
    }

    // Avalonia initialization - don't remove; also used by visual designer.
    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace()
            .With(Schriften.Optionen());
}

/// <summary>
/// Schreibt Ausnahmen, die sonst verloren gingen, in <c>Fehler.log</c> im Datenordner
/// (vor <c>Festlegen</c> in den temporären Ordner). Ab 1 MB wird die Datei nach <c>.alt</c> verschoben.
/// </summary>
public static class Fehlerprotokoll
{
    /// <summary>
    /// Writes come from the UI thread, command errors and unobserved-task events, so they are
    /// serialized here.
    /// </summary>
    private static readonly object Sperre = new();
    private static string? _datei;
    /// <summary>
    /// The size is checked before appending, so the file can exceed this by one entry. Rotation
    /// keeps a single .alt, which is overwritten each time.
    /// </summary>
    private const long MaxBytes = 1_000_000;    // was kein Support mehr liest, darf nicht die Platte füllen

    /// <summary>Pfad des Protokolls im Datenordner, solange keiner festgelegt ist null.</summary>
    public static string? Datei => _datei;

    /// <summary>
    /// Legt das Protokoll in den gegebenen Ordner.
    /// </summary>
    public static void Festlegen(string ordner)
    {
        lock (Sperre) _datei = Path.Combine(ordner, "Fehler.log");
    }

    /// <summary>Meldet die Handler für unbehandelte Ausnahmen und unbeobachtete Fehler von Hintergrundaufgaben an.</summary>
    public static void Anmelden()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Schreibe("Unbehandelt", ex);
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Schreibe("Hintergrundaufgabe", e.Exception);
            // The exception is marked as observed only after it has been written.
            e.SetObserved();
        };
    }

    public static void Schreibe(string wo, Exception e)
    {
        lock (Sperre)
        {
            var pfad = _datei ?? Path.Combine(Path.GetTempPath(), "DaldeRo-Fehler.log");
            try
            {
                if (File.Exists(pfad) && new FileInfo(pfad).Length > MaxBytes)
                    File.Move(pfad, pfad + ".alt", overwrite: true);
                File.AppendAllText(pfad,
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{wo}] {e}\n\n",
                    new System.Text.UTF8Encoding(false));
            }
            catch (Exception log) when (log is IOException or UnauthorizedAccessException) { }
        }
    }
}

/// <summary>Fragt auf macOS ab, ob der Prozess übersetzt läuft.</summary>
public static class Prozessor
{
    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int sysctlbyname(
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.LPUTF8Str)] string name,
        out int wert, ref nuint laenge, nint neu, nuint neuLaenge);

    /// <summary>
    /// Läuft dieser Prozess als Intel-Programm unter Rosetta 2?
    /// </summary>
    public static bool LaeuftUeberRosetta()
    {
        if (!OperatingSystem.IsMacOS()) return false;
        try
        {
            // The length is both input and output; it is set to the size of the int buffer.
            var laenge = (nuint)System.Runtime.InteropServices.Marshal.SizeOf<int>();
            // Any nonzero return, such as an unknown key, counts as not translated.
            return sysctlbyname("sysctl.proc_translated", out var wert, ref laenge, 0, 0) == 0 && wert == 1;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            return false;
        }
    }
}

/// <summary>
/// Wartet auf macOS, bis mindestens ein Bildschirm aktiv ist, und prüft dazu alle zwei Sekunden.
/// </summary>
internal static class Bildschirm
{
    [System.Runtime.InteropServices.DllImport("/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics")]
    private static extern int CGGetActiveDisplayList(uint maximal, nint liste, out uint anzahl);

    public static void WarteAufAktiven()
    {
        if (!OperatingSystem.IsMacOS()) return;
        while (true)
        {
            // A zero count with a null list only queries the number of displays. On an error code
            // it returns at once instead of looping.
            if (CGGetActiveDisplayList(0, 0, out var anzahl) != 0 || anzahl != 0) return;
            // This blocks the main thread before Avalonia starts, for as long as no display is
            // active.
            System.Threading.Thread.Sleep(2000);
        }
    }
}
