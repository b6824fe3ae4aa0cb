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
        var zellen = Zeilen[index].Werte;
        for (int i = 0; i < Kopf.Count; i++)
            if (Kopf[i].Length > 0)
                werte.TryAdd(Kopf[i], i < zellen.Count ? zellen[i] : "");
        return werte;
    }

    public IReadOnlyList<string> Hinweise { get; init; } = [];
}

public sealed class TabellenFehler(string text) : Exception(text);

/// <summary>
/// Listen lesen (Excel und CSV) und schreiben (Excel), dazu die Vorlage für die Serie.
/// </summary>
public static class Tabellen
{
    /// <summary>Die Spalten der Vorlage, so benannt, dass Spalten.Zuordnen sie erkennt.</summary>
    public static readonly IReadOnlyList<string> VorlageKopf =
        ["Vorname", "Nachname", "Strasse", "Hausnummer", "PLZ", "Ort", "Land", "Betrag", "Mitteilung"];

    /// <summary>Drei Beispielzeilen, die Serie.Aufbereiten ohne Hinweis annimmt.</summary>
    public static readonly IReadOnlyList<IReadOnlyList<string>> VorlageZeilen =
    [
        ["Anna", "Beispiel", "Bahnhofstrasse", "12", "8001", "Zürich", "CH", "120", "Jahresbeitrag"],
        ["Marc", "Exemple", "Rue du Lac", "5a", "1003", "Lausanne", "CH", "80.50", "Jahresbeitrag"],
        ["Lara", "Esempio", "Via Nassa", "3", "6900", "Lugano", "CH", "60", "Jahresbeitrag"],
    ];

    static Tabellen() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>Liest eine Liste nach ihrer Endung: .xlsx und .xls als Excel, .csv und .txt als CSV.</summary>
    public static Tabelle Lesen(string pfad)
    {
        var endung = Path.GetExtension(pfad).ToLowerInvariant();
        if (endung is not (".xlsx" or ".xls" or ".csv" or ".txt"))
            throw new TabellenFehler($"«{Path.GetFileName(pfad)}» ist keine Excel- oder CSV-Liste. Speichere die Liste als .xlsx oder .csv und wähle sie noch einmal.");
        byte[] daten;
        try { daten = File.ReadAllBytes(pfad); }
        catch (FileNotFoundException) { throw new TabellenFehler($"«{Path.GetFileName(pfad)}» gibt es nicht mehr. Wähle die Liste noch einmal."); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            throw new TabellenFehler($"«{Path.GetFileName(pfad)}» lässt sich nicht öffnen. Ist sie in Excel oder einem anderen Programm offen? Schliess sie dort und versuch es noch einmal.");
        }
        return endung is ".xlsx" or ".xls" ? ExcelLesen(daten) : CsvLesen(daten);
    }

    /// <summary>Das erste Blatt einer Excel-Datei (.xlsx oder .xls).</summary>
    public static Tabelle ExcelLesen(byte[] daten) =>
        Lesen(() => ExcelReaderFactory.CreateReader(new MemoryStream(daten)));

    /// <summary>Eine CSV-Datei, getrennt mit ; , oder Tabulator, in UTF-8 oder Windows-1252.</summary>
    public static Tabelle CsvLesen(byte[] daten) =>
        Lesen(() => ExcelReaderFactory.CreateCsvReader(new MemoryStream(daten), new ExcelReaderConfiguration
        {
            FallbackEncoding = Encoding.GetEncoding(1252),
            AutodetectSeparators = [';', ',', '\t'],
        }));

    private static Tabelle Lesen(Func<IExcelDataReader> oeffnen)
    {
        List<string>? kopf = null;
        var zeilen = new List<(int, IReadOnlyList<string>)>();
        var hinweise = new List<string>();
        try
        {
            using var leser = oeffnen();
            var nummer = 0;
            while (leser.Read())
            {
                nummer++;
                var werte = Enumerable.Range(0, leser.FieldCount).Select(i => Zelle(leser.GetValue(i))).ToList();
                // Empty cells at the end of a row are dropped, and empty rows are skipped.
                while (werte.Count > 0 && werte[^1].Length == 0) werte.RemoveAt(werte.Count - 1);
                if (werte.Count == 0) continue;
                if (kopf is null) kopf = werte;
                else zeilen.Add((nummer, werte));
            }
            if (leser.ResultsCount > 1)
                hinweise.Add($"Die Datei hat {leser.ResultsCount} Blätter. Gelesen wurde nur das erste, «{leser.Name}».");
        }
        catch (Exception e) when (e is not TabellenFehler and not OutOfMemoryException)
        {
            throw new TabellenFehler("Die Datei lässt sich nicht als Liste lesen. Ist sie beschädigt oder keine Excel- oder CSV-Datei? Öffne sie in Excel und speichere sie noch einmal als .xlsx oder .csv.");
        }
        if (kopf is null || zeilen.Count == 0)
            throw new TabellenFehler("Die Liste hat keine Zeilen. In die erste Zeile gehören die Spaltennamen (z. B. Vorname, Nachname, Strasse, PLZ, Ort, Betrag), darunter eine Zeile je Person.");
        return new Tabelle { Kopf = kopf, Zeilen = zeilen, Hinweise = hinweise };
    }

    /// <summary>Eine Zelle als Text, Zahlen in der Schreibweise mit Punkt (12.5).</summary>
    private static string Zelle(object? wert) => wert switch
    {
        null => "",
        double d => d.ToString(CultureInfo.InvariantCulture),
        DateTime d => d.ToString(d.TimeOfDay == TimeSpan.Zero ? "dd.MM.yyyy" : "dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => wert.ToString()?.Trim() ?? "",
    };

    /// <summary>
    /// Eine Excel-Datei mit einem Blatt: Kopfzeile, dann die Zeilen, alles als Text. Die Köpfe der
    /// Spalten in <paramref name="markiert"/> sind fett und hinterlegt.
    /// </summary>
    public static byte[] XlsxSchreiben(IReadOnlyList<string> kopf, IEnumerable<IReadOnlyList<string>> zeilen, string blatt = "Liste", IReadOnlyCollection<int>? markiert = null)
    {
        using var mappe = new ClosedXML.Excel.XLWorkbook();
        var b = mappe.AddWorksheet(blatt);
        for (var i = 0; i < kopf.Count; i++)
        {
            var zelle = b.Cell(1, i + 1);
            zelle.Value = kopf[i];
            if (markiert?.Contains(i) == true)
            {
                zelle.Style.Font.Bold = true;
                zelle.Style.Fill.BackgroundColor = ClosedXML.Excel.XLColor.FromHtml("#EEF8F1");
            }
        }
        var z = 2;
        foreach (var zeile in zeilen)
        {
            for (var i = 0; i < zeile.Count; i++) b.Cell(z, i + 1).Value = zeile[i];
            z++;
        }
        using var strom = new MemoryStream();
        mappe.SaveAs(strom);
        return strom.ToArray();
    }

    /// <summary>Die Vorlage als CSV mit Strichpunkten, in UTF-8 mit BOM, damit Excel die Umlaute erkennt.</summary>
    public static byte[] VorlageCsv()
    {
        var text = string.Join("\r\n", VorlageZeilen.Prepend(VorlageKopf).Select(z => string.Join(";", z))) + "\r\n";
        return [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(text)];
    }
}
