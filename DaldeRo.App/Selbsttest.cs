/*
 * Runs the core functions without a window and builds a text log. Each check runs through Schritt,
 * which records OK or FEHLER with the exception and counts failures, so one failing check does not
 * stop the later ones. The checks cover a recipient save/load round trip, validation, QR text, one
 * PDF per output format, a PNG preview, spreadsheet import into a batch, licence text and the
 * processor. The log goes to the console and to a UTF-8 file without BOM. The exit code is 0 on
 * success and 1 on failures, or 2 if the log file cannot be written, regardless of the checks.
 */
using System.Text;
using DaldeRo.App.Modelle;
using DaldeRo.Core;

namespace DaldeRo.App;

/// <summary>Prüft Rechnen, Archiv, Speichern und Ausgabe – ohne ein Fenster zu öffnen.</summary>
public static class Selbsttest
{
    /// <summary>Schreibt das Protokoll auf die Konsole und als UTF-8 in eine Datei; gibt 0 zurück, wenn alles stimmt.</summary>
    public static int Laufen(string? daten)
    {
        var protokoll = new StringBuilder();
        var fehler = 0;
        protokoll.AppendLine($"eifach gäbig - QR Rechnung {HauptVm.Version}, Selbsttest {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        protokoll.AppendLine($"{Environment.OSVersion}, {System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}, .NET {Environment.Version}");

        // A local function, so it can update protokoll and the failure counter directly.
        void Schritt(string name, Func<string> pruefung)
        {
            try { var d = pruefung(); protokoll.AppendLine($"OK      {name}: {d}"); }
            catch (Exception ex) { fehler++; protokoll.AppendLine($"FEHLER  {name}: {ex.GetType().Name}: {ex.Message}"); }
        }

        // Der Ordner mit den Beispieldaten; auch bei einem Fehlschlag vorhanden, damit die Datei am Ende landet.
        Datenordner? ordner = null;
        // ordner is assigned before the round trip, so only a throwing Datenordner constructor
        // leaves it null. In that case the PDF is not saved and the log goes to the temp folder.
        Schritt("Datenordner", () =>
        {
            ordner = new Datenordner(daten);
            // The round trip uses a "Selbsttest" subfolder so it does not touch the real saved
            // recipients.
            var probe = new Datenordner(Path.Combine(ordner.Pfad, "Selbsttest"));
            var speicher = new Speicher(probe);
            var empfaenger = new Empfaenger { Adresse = Beispiel.Empfaenger, Iban = Beispiel.QrIban };
            speicher.EmpfaengerSpeichern([empfaenger]);
            List<Empfaenger> geladen = speicher.EmpfaengerLaden();
            if (geladen.Count != 1 || geladen[0] != empfaenger) throw new InvalidOperationException("Empfänger kam nicht gleich zurück.");
            // If the cleanup fails with an IOException, the step still passes.
            try { Directory.Delete(probe.Pfad, true); }
            catch (IOException) { }
            return ordner.Pfad;
        });

        Schritt("Prüfung nach SIX 2.4", () =>
        {
            IReadOnlyList<Hinweis> hinweise = Pruefung.Pruefe(Beispiel.Rechnung);
            if (hinweise.Count > 0) throw new InvalidOperationException(hinweise[0].Text);
            // The EUR variant must produce at least one hint on the field "Waehrung".
            IReadOnlyList<Hinweis> eurQrIban = Pruefung.Pruefe(Beispiel.Rechnung with { Waehrung = Waehrung.EUR });
            if (!eurQrIban.Any(x => x.Feld == "Waehrung")) throw new InvalidOperationException("QR-IBAN mit EUR wurde nicht abgelehnt.");
            return "Beispiel gültig, QR-IBAN mit EUR abgelehnt";
        });

        Schritt("QR-Code-Inhalt", () =>
        {
            string text = QrRechnung.QrText(Beispiel.Rechnung);
            // The text must start with these fixed lines followed by the IBAN and end with "EPD".
            // The comparisons are ordinal.
            if (!text.StartsWith($"SPC\n0200\n1\n{Beispiel.QrIban}\n", StringComparison.Ordinal) || !text.EndsWith("EPD", StringComparison.Ordinal))
                throw new InvalidOperationException("Unerwarteter Inhalt.");
            return $"{text.Length} Zeichen";
        });

        // Runs one step per enum value; each lambda gets its own format variable.
        foreach (var format in Enum.GetValues<Ausgabeformat>())
            Schritt($"PDF {format}", () =>
            {
                var pdf = Ausgabe.Pdf(Beispiel.Rechnung, format, Beispiel.Brief);
                // Requires at least 1000 bytes and the "%PDF-" header. Only the format with
                // receipt is kept as Selbsttest.pdf.
                if (pdf.Length < 1000 || Encoding.ASCII.GetString(pdf, 0, 5) != "%PDF-") throw new InvalidOperationException("Kein PDF.");
                if (format == Ausgabeformat.ZahlteilMitEmpfangsschein && ordner != null) File.WriteAllBytes(ordner.Datei("Selbsttest.pdf"), pdf);
                return $"{pdf.Length / 1024} KB";
            });

        Schritt("Vorschau mit SkiaSharp", () =>
        {
            var (png, passt) = Ausgabe.Png(Beispiel.Rechnung, Ausgabeformat.ZahlteilMitEmpfangsschein, 96, Beispiel.Brief);
            // Checks the size and the PNG signature letters at bytes 1–3. passt must also be true,
            // meaning the letter text fits.
            if (png.Length < 5000 || png[1] != 0x50 || png[2] != 0x4E || png[3] != 0x47) throw new InvalidOperationException("Kein PNG.");
            if (!passt) throw new InvalidOperationException("Brieftext passt nicht.");
            return $"{png.Length / 1024} KB";
        });

        Schritt("Liste aus Excel und CSV", () =>
        {
            // Aus der mitgegebenen Vorlage.
            var xlsx = Tabellen.XlsxSchreiben(Tabellen.VorlageKopf, Tabellen.VorlageZeilen);
            Tabelle excel = Tabellen.ExcelLesen(xlsx);
            Tabelle csv = Tabellen.CsvLesen(Tabellen.VorlageCsv());

            // Without a payer, the template must give exactly 3 rows, all valid. The message is
            // the first failing row's first hint, or "Anzahl Zeilen falsch" if only the count is
            // off.
            var zeilen = Serie.Aufbereiten(excel, Beispiel.Rechnung with { Zahler = null });
            if (zeilen.Count != 3 || zeilen.Any(z => !z.IstOk))
                throw new InvalidOperationException(zeilen.FirstOrDefault(z => !z.IstOk)?.Hinweise[0].Text ?? "Anzahl Zeilen falsch.");
            if (csv.Zeilen.Count != 3) throw new InvalidOperationException("CSV hat nicht drei Zeilen.");

            // Merges the per-row PDFs into one document to test merging.
            byte[] zusammen = Ausgabe.Zusammenfuegen(zeilen.Select(z => Ausgabe.Pdf(z.Rechnung, Ausgabeformat.ZahlteilMitEmpfangsschein)), "Selbsttest");
            return $"3 Zeilen, ein PDF mit {zusammen.Length / 1024} KB";
        });

        Schritt("Lizenzen", () =>
        {
            string? lizenzen = HauptVm.Lizenzen();
            // The licence text must exist, exceed 1000 characters and mention SwissQRBill.
            if (lizenzen == null || lizenzen.Length <= 1000 || !lizenzen.Contains("SwissQRBill")) throw new InvalidOperationException("THIRD-PARTY-NOTICES fehlt.");
            return $"{lizenzen.Length} Zeichen";
        });

        // Only reports; this step fails only if the architecture query itself throws.
        Schritt("Prozessor", () => $"{System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}"
            + (Prozessor.LaeuftUeberRosetta() ? ", Intel-Version über Rosetta (die App zeigt den Hinweis auf die Version für Apple-Chip)" : ""));

        protokoll.AppendLine(fehler == 0 ? "Ergebnis: alles in Ordnung" : $"Ergebnis: {fehler} Fehler");
        var text = protokoll.ToString();
        Console.Out.Write(text);

        // Die Datei neben den Beispieldaten; falls die nicht angelegt wird, im Temp-Ordner.
        try { File.WriteAllText(ordner?.Datei("Selbsttest.txt") ?? Path.Combine(Path.GetTempPath(), "DaldeRo-Selbsttest.txt"), text, new UTF8Encoding(false)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return 2; }
        return fehler == 0 ? 0 : 1;
    }
}
