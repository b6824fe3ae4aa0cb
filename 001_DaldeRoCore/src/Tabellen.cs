using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using ExcelDataReader;

namespace DaldeRo.Core;

/// <summary>
/// Eine gelesene Tabelle: die Kopfzeile und die Datenzeilen je mit ihrer Tabellenzeile
/// im Original.
/// </summary>
public sealed class Tabelle
{
    public DateTime Geladen { get; init; } = DateTime.Now;

    /// <summary>
    /// Eine Kennung dieses Blattes.
    /// </summary>
    public string Kennung { get; init; } = "";

    public required IReadOnlyList<string> Kopf { get; init; }
    public required IReadOnlyList<(int Zeile, IReadOnlyList<string> Werte)> Zeilen { get; init; }

    /// <summary>
    /// Ein achtstelliger Fingerabdruck von Kopfzeile und allen Datenzeilen. Er zeigt an,
    /// <em>aus welcher</em> eingeladenen Tabelle etwas stammt.
    /// </summary>
    public string InhaltKennung()
    {
        // Unit and record separators keep cell boundaries in the hash, so ["ab","c"] and
        // ["a","bc"] differ. The header row counts too.
        var inhalt = string.Join("\u001E", Zeilen.Select(z => string.Join("\u001F", z.Werte)).Prepend(string.Join("\u001F", Kopf)));
        // The first eight hash bytes modulo 10^8 give 0 to 99,999,999, so two different tables can
        // collide.
        var h = BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes(inhalt)), 0) % 100_000_000UL;
        // Zero-padded, for example 4711 becomes "00004711".
        return h.ToString("00000000", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Die Werte einer Datenzeile als Wörterbuch Kopfname → Eintrag. Mehrere gleich benannte
    /// Spalten → die erste gewinnt, die übrigen werden übergangen.
    /// </summary>
    public IReadOnlyDictionary<string, string> Werte(int index)
    {
        // Names differing only in case, such as "IBAN" and "Iban", count as one column. Empty
        // header names are skipped, missing cells become "", and cells beyond the header are
        // ignored.
        var werte = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var ins = Zeilen[index].Werte;
        for (int i = 0; i < Kopf.Count; i++)
            if (Kopf[i].Length > 0)
                werte.TryAdd(Kopf[i], i < ins.Count ? ins[i] : "");
        return werte;
    }

    public IReadOnlyList<string> Hinweise { get; init; } = [];
}

public sealed class TabellenFehler(string text) : Exception(text);
