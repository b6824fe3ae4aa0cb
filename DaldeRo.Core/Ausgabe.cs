using Codecrete.SwissQRBill.Generator.Canvas;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace DaldeRo.Core;

/// <summary>
/// Macht aus einer Rechnung das PDF oder das Vorschaubild und fügt die PDFs einer Serie zusammen.
/// </summary>
public static class Ausgabe
{
    private const string Schrift = "Liberation Sans";

    /// <summary>Eine Seite in der Grösse von QrRechnung.Seite(format).</summary>
    public static byte[] Pdf(Rechnung r, Ausgabeformat format, Brief? brief = null, IReadOnlyDictionary<string, string>? werte = null)
    {
        var (w, h) = QrRechnung.Seite(format);
        using var c = new PDFCanvas(w, h, Schrift);
        Zeichner.Zeichne(c, r, format, brief, werte);
        return c.ToByteArray();
    }

    /// <summary>Dasselbe als PNG; Passt sagt, ob der Brief ganz auf die Seite ging.</summary>
    public static (byte[] Png, bool Passt) Png(Rechnung r, Ausgabeformat format, int dpi, Brief? brief = null, IReadOnlyDictionary<string, string>? werte = null)
    {
        var (w, h) = QrRechnung.Seite(format);
        using var c = new PNGCanvas(w, h, dpi, Schrift);
        var passt = Zeichner.Zeichne(c, r, format, brief, werte);
        return (c.ToByteArray(), passt);
    }

    /// <summary>Alle Seiten der PDFs in ihrer Reihenfolge in einem PDF mit diesem Titel.</summary>
    public static byte[] Zusammenfuegen(IEnumerable<byte[]> pdfs, string titel)
    {
        using var ziel = new PdfDocument();
        ziel.Info.Title = titel;
        foreach (var pdf in pdfs)
        {
            using var quelle = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            foreach (var seite in quelle.Pages) ziel.AddPage(seite);
        }
        using var strom = new MemoryStream();
        ziel.Save(strom);
        return strom.ToArray();
    }

    /// <summary>Ob der Brief im Format A4 mit Brief ganz auf die Seite passt.</summary>
    public static bool BriefPasst(Rechnung r, Brief brief, IReadOnlyDictionary<string, string>? werte)
    {
        // Low resolution: only the text measurement counts, not the picture.
        using var c = new PNGCanvas(210, 297, 10, Schrift);
        return Zeichner.Zeichne(c, r, Ausgabeformat.A4MitBrief, brief, werte);
    }

    /// <summary>Was am Brief nicht aufgeht: unbekannte Platzhalter und Zeichen, die nicht gedruckt werden können.</summary>
    public static IReadOnlyList<string> BriefHinweise(Rechnung r, Brief brief, IReadOnlyDictionary<string, string>? werte)
    {
        var hinweise = new List<string>();
        var unbekannt = Platzhalter.Unbekannte(brief.Betreff, werte).Concat(Platzhalter.Unbekannte(brief.Text, werte)).Distinct().ToList();
        if (unbekannt.Count > 0)
            hinweise.Add($"{(unbekannt.Count == 1 ? "Diesen Platzhalter" : "Diese Platzhalter")} kennt die App nicht: {string.Join(" ", unbekannt)}. Er bleibt so im Brief stehen.");
        var zeichen = Zeichner.NichtDruckbar(brief.Ort)
            .Concat(Zeichner.NichtDruckbar(Platzhalter.Ersetze(brief.Betreff, r, werte)))
            .Concat(Zeichner.NichtDruckbar(Platzhalter.Ersetze(brief.Text, r, werte)))
            .Distinct().ToList();
        if (zeichen.Count > 0)
            hinweise.Add($"Diese Zeichen lassen sich im Brief nicht drucken und erscheinen als «?»: {string.Join(" ", zeichen.Select(z => "«" + z + "»"))}.");
        return hinweise;
    }
}
