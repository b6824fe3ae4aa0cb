/*
 * Resolves the per-user data folder, either a given path or the platform default, creates it when
 * constructed, and builds file paths inside it.
 */
namespace DaldeRo.Core;

public sealed class Datenordner
{
    public const string OrdnerName = "DaldeRo";
    public string Pfad { get; }
    public Datenordner(string? pfad = null)
    {
        Pfad = pfad ?? Standardpfad();
        // CreateDirectory also succeeds when the folder already exists.
        Directory.CreateDirectory(Pfad);
    }

    public static string Standardpfad()
    {
        if (OperatingSystem.IsMacOS())
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support", OrdnerName);
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), OrdnerName);
    }

    public string Datei(string name) => Path.Combine(Pfad, name);
}
