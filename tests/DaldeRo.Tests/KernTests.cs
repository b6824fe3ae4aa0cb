/*
 * Tests the core library without UI: checking a bill, the Swiss QR bill payload text, PDF and PNG
 * output with and without a letter, and merging PDFs. It also covers reading member lists from
 * Excel and CSV, turning them into a series of bills with a control list, storing payees and
 * settings, and the parsers for amounts, check digits, columns, placeholders and countries. Most
 * cases are derived from the shared Gueltig bill with with-expressions, so each differs from a
 * known valid bill only in the changed fields. Files go to fresh temporary folders, and everything
 * else stays in memory.
 */
using System.Text;
using DaldeRo.Core;
using PdfSharp.Pdf.IO;
using Xunit;

namespace DaldeRo.Tests;

public class KernTests
{
    /// <summary>
    /// QrIban is the QR-IBAN and Iban is an ordinary IBAN, as Pruefziffern_ReferenzenUndIban
    /// asserts; several tests swap one for the other to trigger the reference-type checks.
    /// </summary>
    private const string QrIban = "CH4431999123000889012";
    private const string Iban = "CH9300762011623852957";

    /// <summary>
    /// The baseline bill passes Pruefung with no hint at all; it is only ever copied with with,
    /// never changed.
    /// </summary>
    private static readonly Rechnung Gueltig = new()
    {
        Empfaenger = new Adresse { Name = "Verein Muster", Strasse = "Musterstrasse", Hausnummer = "12", Plz = "8000", Ort = "Zürich" },
        Iban = QrIban,
        Zahler = new Adresse { Name = "Simon Muster", Strasse = "Hauptgasse", Hausnummer = "1", Plz = "3000", Ort = "Bern" },
        Betrag = 1949.75m,
        ReferenzArt = ReferenzArt.QrReferenz,
        Referenz = "210000000003139471430009017",
        Mitteilung = "Jahresbeitrag",
    };

    private static string TempOrdner() => Directory.CreateTempSubdirectory("daldero-").FullName;

    [Fact]
    public void Pruefung_GueltigeRechnungOhneHinweis_FehlerMitFeldUndVorschlag()
    {
        Assert.Empty(Pruefung.Pruefe(Gueltig));

        // Each variant changes one field and expects a hint naming that field: the currency EUR,
        // or the IBAN with its last digit altered.
        Assert.Contains(Pruefung.Pruefe(Gueltig with { Waehrung = Waehrung.EUR }), h => h.Feld == "Waehrung");
        Assert.Contains(Pruefung.Pruefe(Gueltig with { Iban = "CH4431999123000889013" }), h => h.Feld == "Iban");
        // A short own number gets the completed QR reference as suggestion.
        var kurz = Pruefung.Pruefe(Gueltig with { Referenz = "123" });
        // The only hint for a short own number carries as its suggestion the same completed
        // reference that QrReferenzAus builds.
        Assert.Equal(Pruefziffern.QrReferenzAus("123"), Assert.Single(kurz).Vorschlag);
        // QR reference with a normal IBAN, and a PLZ that belongs to another country.
        Assert.Contains(Pruefung.Pruefe(Gueltig with { Iban = Iban }), h => h.Feld == "ReferenzArt");
        // A postal code with a D- prefix yields a hint on Zahler.Land whose text names the
        // country.
        var land = Pruefung.Pruefe(Gueltig with { Zahler = Gueltig.Zahler with { Plz = "D-78462", Ort = "Konstanz" } });
        Assert.Contains(land, h => h.Feld == "Zahler.Land" && h.Text.Contains("Deutschland"));
        // The payee is required, an empty payer is not.
        Assert.Contains(Pruefung.Pruefe(Gueltig with { Empfaenger = new Adresse() }), h => h.Feld == "Empfaenger.Name");
        Assert.Empty(Pruefung.Pruefe(Gueltig with { Zahler = new Adresse() }));
    }

    [Fact]
    public void QrText_FolgtDemStandard()
    {
        // The reference is passed with spaces but appears compact in the payload, which has 31
        // lines separated by newlines.
        var zeilen = QrRechnung.QrText(Gueltig with { Referenz = "21 00000 00003 13947 14300 09017" }).Split('\n');
        Assert.Equal(31, zeilen.Length);
        // Header, version and coding type come first, then the account and the payee as a
        // structured address (S): name, street, number, postal code, place, country.
        Assert.Equal(["SPC", "0200", "1", QrIban, "S", "Verein Muster", "Musterstrasse", "12", "8000", "Zürich", "CH"], zeilen[..11]);
        // After the empty ultimate-creditor block come the amount, the currency and the payer,
        // again as a structured address.
        Assert.Equal(["1949.75", "CHF", "S", "Simon Muster"], zeilen[18..22]);
        // The payload ends with the reference type, the reference, the message and the EPD
        // trailer.
        Assert.Equal(["QRR", "210000000003139471430009017", "Jahresbeitrag", "EPD"], zeilen[^4..]);
        // Without payer, amount and reference the fields stay empty.
        var offen = QrRechnung.QrText(Gueltig with { Iban = Iban, Zahler = new Adresse(), Betrag = null, ReferenzArt = ReferenzArt.Ohne }).Split('\n');
        Assert.Equal("", offen[18]);
        Assert.All(offen[20..27], z => Assert.Equal("", z));
        Assert.Equal(["NON", ""], offen[27..29]);
    }

    [Fact]
    public void QrText_UngueltigeRechnungWirftStattKaputterBeleg()
    {
        // A QR reference on an ordinary IBAN is invalid; the library's QRBillValidationException
        // escapes QrText, and its message mentions QR-IBAN.
        var ex = Assert.Throws<Codecrete.SwissQRBill.Generator.QRBillValidationException>(() => QrRechnung.QrText(Gueltig with { Iban = Iban }));
        Assert.Contains("QR-IBAN", ex.Message);
    }

    [Fact]
    public void Ausgabe_PdfUndPng_MitUndOhneBrief()
    {
        // The letter uses placeholders that are filled from the bill.
        var brief = new Brief { Ort = "Zürich", Betreff = "Rechnung {Name}", Text = "Guten Tag {Name}\n\nBitte bezahlen Sie {Währung} {Betrag}." };
        // For every output format, the first page must have the size QrRechnung.Seite reports,
        // compared in millimetres rounded to whole numbers.
        foreach (var format in Enum.GetValues<Ausgabeformat>())
        {
            var pdf = Ausgabe.Pdf(Gueltig, format, brief);
            Assert.Equal("%PDF-", Encoding.ASCII.GetString(pdf, 0, 5));
            using var dokument = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            var (w, h) = QrRechnung.Seite(format);
            Assert.Equal(w, dokument.Pages[0].Width.Millimeter, 0);
            Assert.Equal(h, dokument.Pages[0].Height.Millimeter, 0);
        }
        // The second value tells whether the letter fits; the bytes must start with the PNG
        // signature.
        var (png, passt) = Ausgabe.Png(Gueltig, Ausgabeformat.A4MitBrief, 50, brief);
        Assert.True(passt);
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], png[..4]);
        var (ohne, _) = Ausgabe.Png(Gueltig, Ausgabeformat.NurZahlteil, 50);
        // Different byte lengths are only a coarse sign that the letter page and the payment part
        // alone render differently.
        Assert.NotEqual(png.Length, ohne.Length);
    }

    [Fact]
    public void Brief_ZuLangUndHinweise()
    {
        // Forty lines overflow the letter, so BriefPasst is false, while a single word fits.
        var lang = new Brief { Text = string.Join("\n", Enumerable.Repeat("Eine Zeile, die den Brief füllt.", 40)) };
        Assert.False(Ausgabe.BriefPasst(Gueltig, lang, null));
        Assert.True(Ausgabe.BriefPasst(Gueltig, new Brief { Text = "Kurz." }, null));

        // Known placeholders, whether built in or keys of the extra values, give no hint; an
        // unknown placeholder and a rejected character in Ort each give one hint, in that order.
        Assert.Empty(Ausgabe.BriefHinweise(Gueltig, new Brief { Betreff = "{Name}", Text = "{Spalte}" }, new Dictionary<string, string> { ["Spalte"] = "x" }));
        var hinweise = Ausgabe.BriefHinweise(Gueltig, new Brief { Ort = "Zürich ☺", Text = "Hallo {Unbekannt}" }, null);
        Assert.Equal(2, hinweise.Count);
        Assert.Contains("{Unbekannt}", hinweise[0]);
        Assert.Contains("☺", hinweise[1]);
    }

    [Fact]
    public void Zusammenfuegen_AlleSeitenMitTitel()
    {
        // Pages keep their input order, so the second page is the A4 page with letter, 297 mm
        // high; the title is set on the merged document.
        var einzeln = Ausgabe.Pdf(Gueltig, Ausgabeformat.NurZahlteil);
        var zusammen = Ausgabe.Zusammenfuegen([einzeln, Ausgabe.Pdf(Gueltig, Ausgabeformat.A4MitBrief), einzeln], "Serie");
        using var dokument = PdfReader.Open(new MemoryStream(zusammen), PdfDocumentOpenMode.Import);
        Assert.Equal(3, dokument.PageCount);
        Assert.Equal("Serie", dokument.Info.Title);
        Assert.Equal(297, dokument.Pages[1].Height.Millimeter, 0);
    }

    [Fact]
    public void Liste_ExcelUndCsv_WirdZurSerie()
    {
        // The template is read back both from an xlsx made by XlsxSchreiben and from its CSV form.
        // Both must give the same header, data rows numbered 2 to 4 after the header row, and no
        // hints.
        var excel = Tabellen.ExcelLesen(Tabellen.XlsxSchreiben(Tabellen.VorlageKopf, Tabellen.VorlageZeilen));
        var csv = Tabellen.CsvLesen(Tabellen.VorlageCsv());
        foreach (var t in new[] { excel, csv })
        {
            Assert.Equal(Tabellen.VorlageKopf, t.Kopf);
            Assert.Equal([2, 3, 4], t.Zeilen.Select(z => z.Zeile));
            Assert.Empty(t.Hinweise);
        }
        // Column 5 of the first row keeps its umlaut through the CSV bytes.
        Assert.Equal("Zürich", csv.Zeilen[0].Werte[5]);

        // The base bill loses its payer and amount, so each row has to supply them.
        var serie = Serie.Aufbereiten(excel, Gueltig with { Zahler = new Adresse(), Betrag = null });
        Assert.All(serie, z => Assert.True(z.IstOk, string.Join(" ", z.Hinweise.Select(h => h.Text))));
        Assert.Equal(120m, serie[0].Rechnung.Betrag);
        Assert.Equal("Anna Beispiel", serie[0].Rechnung.Zahler.Name);
        // References are built from the table's content and the running number, each unique and valid.
        Assert.Equal(3, serie.Select(z => z.Rechnung.Referenz).Distinct().Count());
        Assert.All(serie, z => Assert.True(Pruefziffern.QrReferenzStimmt(z.Rechnung.Referenz)));
        // Serie.Hinweise finds nothing to report for this list against the base bill.
        Assert.Empty(Serie.Hinweise(excel, Gueltig));
    }

    [Fact]
    public void Liste_CsvMitKommaInWindows1252_UndExcelZahlen()
    {
        // Comma-separated with CRLF, an empty line between header and data, and a quoted amount
        // using an apostrophe as thousands separator, encoded as Latin-1.
        var text = "Name,Strasse,PLZ Ort,Betrag\r\n\r\nJürg Müller,Seeweg 3,8001 Zürich,\"1'250.50\"\r\n";
        var t = Tabellen.CsvLesen(Encoding.Latin1.GetBytes(text));
        Assert.Equal(["Name", "Strasse", "PLZ Ort", "Betrag"], t.Kopf);
        var (zeile, werte) = Assert.Single(t.Zeilen);
        Assert.Equal(3, zeile);
        Assert.Equal("Jürg Müller", werte[0]);

        // With an ordinary IBAN and no reference the row passes; PLZ Ort is split into postal code
        // and place, and the street column into street and house number.
        var z = Assert.Single(Serie.Aufbereiten(t, Gueltig with { Iban = Iban, ReferenzArt = ReferenzArt.Ohne, Referenz = "" }));
        Assert.True(z.IstOk);
        Assert.Equal(new Adresse { Name = "Jürg Müller", Strasse = "Seeweg", Hausnummer = "3", Plz = "8001", Ort = "Zürich" }, z.Rechnung.Zahler);
        Assert.Equal(1250.50m, z.Rechnung.Betrag);

        // Numbers written by Excel come back in invariant form.
        var excel = Tabellen.ExcelLesen(ExcelMitZahlen());
        // A whole and a fractional cell number come back as the invariant strings 150 and 12.5.
        Assert.Equal(["150", "12.5"], excel.Zeilen[0].Werte);
    }

    /// <summary>
    /// Two sheets: the first holds a header and one row of numbers, and the second exists only to
    /// trigger the several-sheets hint.
    /// </summary>
    private static byte[] ExcelMitZahlen()
    {
        using var mappe = new ClosedXML.Excel.XLWorkbook();
        var blatt = mappe.AddWorksheet("A");
        blatt.Cell(1, 1).Value = "Betrag";
        blatt.Cell(1, 2).Value = "Beitrag";
        blatt.Cell(2, 1).Value = 150;
        blatt.Cell(2, 2).Value = 12.5;
        mappe.AddWorksheet("B").Cell(1, 1).Value = "x";
        using var strom = new MemoryStream();
        mappe.SaveAs(strom);
        return strom.ToArray();
    }

    [Fact]
    public void Liste_MehrereBlaetter_GibtHinweis()
    {
        var t = Tabellen.ExcelLesen(ExcelMitZahlen());
        // Only the first sheet is read, and the single hint says so.
        Assert.Contains("nur das erste", Assert.Single(t.Hinweise));
    }

    [Fact]
    public void Liste_NichtLesbar_GibtTabellenFehler()
    {
        var ordner = TempOrdner();
        var kaputt = Path.Combine(ordner, "kaputt.xlsx");
        File.WriteAllText(kaputt, "keine Excel-Datei");
        // Four kinds of failure all surface as TabellenFehler: content that isn't a workbook, a
        // CSV with only a header, an unsupported extension, and a missing file.
        Assert.Contains("beschädigt", Assert.Throws<TabellenFehler>(() => Tabellen.Lesen(kaputt)).Message);
        var leer = Path.Combine(ordner, "leer.csv");
        File.WriteAllText(leer, "Name;Ort\r\n");
        Assert.Contains("keine Zeilen", Assert.Throws<TabellenFehler>(() => Tabellen.Lesen(leer)).Message);
        Assert.Throws<TabellenFehler>(() => Tabellen.Lesen(Path.Combine(ordner, "liste.pdf")));
        Assert.Throws<TabellenFehler>(() => Tabellen.Lesen(Path.Combine(ordner, "fehlt.csv")));
    }

    [Fact]
    public void Serie_DoppelteZeilenUndBetragNull()
    {
        // Rows 2 and 3 are the same person and address with different numbers, row 4 reuses number
        // 7 with amount 0, and row 5 has no amount.
        var t = new Tabelle
        {
            Kopf = ["Name", "Strasse", "PLZ", "Ort", "Betrag", "Nummer"],
            Zeilen =
            [
                (2, ["Anna Muster", "Weg 1", "8000", "Zürich", "50", "7"]),
                (3, ["Anna Muster", "Weg 1", "8000", "Zürich", "50", "8"]),
                (4, ["Beat Muster", "Weg 2", "8000", "Zürich", "0", "7"]),
                (5, ["Carla Muster", "Weg 3", "8000", "Zürich", "", "9"]),
            ],
        };
        var serie = Serie.Aufbereiten(t, Gueltig);
        // Both duplicate rows get a hint naming the two row numbers.
        Assert.Contains(serie[0].Hinweise, h => h.Text.Contains("Zeilen 2, 3"));
        Assert.Contains(serie[1].Hinweise, h => h.Text.Contains("Zeilen 2, 3"));
        // Row 4 shares the number 7 with row 2, but a row without a bill takes no part.
        Assert.True(serie[2].OhneRechnung);
        Assert.Empty(serie[2].Hinweise);
        Assert.DoesNotContain(serie[0].Hinweise, h => h.Text.Contains("Referenz"));
        // An empty amount, unlike 0, yields a hint on Betrag instead of a row without a bill.
        Assert.Contains(serie[3].Hinweise, h => h.Feld == "Betrag");
    }

    [Fact]
    public void Kontrollliste_ZeigtBetragReferenzUndGrund()
    {
        var t = Tabellen.ExcelLesen(Tabellen.XlsxSchreiben(["Name", "Strasse", "PLZ", "Ort", "Betrag"],
            [["Anna Muster", "Weg 1", "8000", "Zürich", "50"], ["Beat Muster", "Weg 2", "8000", "Zürich", "0"]]));
        var serie = Serie.Aufbereiten(t, Gueltig);
        // The set passed here holds row number 2; the checks below cover only the added columns
        // and the reason in the last column.
        var liste = Tabellen.ExcelLesen(Serie.Kontrollliste(t, serie, new HashSet<int> { 2 }));
        // The list's own columns stay first, followed by amount, reference, a paid-on column and a
        // hint column.
        Assert.Equal(["Name", "Strasse", "PLZ", "Ort", "Betrag", "Rechnungsbetrag CHF", "Zahlteil-Referenz", "Bezahlt am", "Hinweis"], liste.Kopf);
        Assert.Equal("50.00", liste.Zeilen[0].Werte[5]);
        Assert.Equal(serie[0].Rechnung.Referenz, liste.Zeilen[0].Werte[6]);
        Assert.Equal("Keine Rechnung: Betrag 0.", liste.Zeilen[1].Werte[^1]);
    }

    [Fact]
    public void Speicher_EmpfaengerUndEinstellungen_KommenGleichZurueck()
    {
        // A fresh folder yields no payees and the default settings.
        var speicher = new Speicher(new Datenordner(TempOrdner()));
        Assert.Empty(speicher.EmpfaengerLaden());
        Assert.Equal(new Einstellungen().Brief, speicher.EinstellungenLaden().Brief);

        var empfaenger = new Empfaenger { Bezeichnung = "Verein", Adresse = Gueltig.Empfaenger, Iban = QrIban };
        speicher.EmpfaengerSpeichern([empfaenger, new Empfaenger()]);
        // A new Empfaenger gets its own Id, so the expected blank payee copies the stored Id
        // before the lists are compared by value.
        Assert.Equal([empfaenger, new Empfaenger { Id = speicher.EmpfaengerLaden()[1].Id }], speicher.EmpfaengerLaden());
        // A payee without Bezeichnung shows the default display name.
        Assert.Equal("Neuer Empfänger", speicher.EmpfaengerLaden()[1].Anzeigename);

        var einstellungen = new Einstellungen { LetzterEmpfaenger = empfaenger.Id, Waehrung = Waehrung.EUR, Format = Ausgabeformat.A4MitBrief, Brief = new Brief { Ort = "Bern" } };
        speicher.EinstellungenSpeichern(einstellungen);
        Assert.Equal(einstellungen, speicher.EinstellungenLaden());
        // A clean round trip sets nothing aside.
        Assert.Empty(speicher.Beiseitegelegt);
    }

    [Fact]
    public void Speicher_DefekteDatei_WirdBeiseitegelegt()
    {
        var ordner = new Datenordner(TempOrdner());
        // Settings that aren't JSON are moved aside and replaced by defaults. An empfaenger.json
        // holding null just gives an empty list and is not moved, so exactly one file name is set
        // aside.
        File.WriteAllText(ordner.Datei("einstellungen.json"), "{ kaputt");
        File.WriteAllText(ordner.Datei("empfaenger.json"), "null");
        var speicher = new Speicher(ordner);
        Assert.Equal(new Einstellungen().Format, speicher.EinstellungenLaden().Format);
        Assert.Empty(speicher.EmpfaengerLaden());
        var name = Assert.Single(speicher.Beiseitegelegt);
        Assert.StartsWith("einstellungen.json.defekt-", name);
        Assert.True(File.Exists(ordner.Datei(name)));
        Assert.False(File.Exists(ordner.Datei("einstellungen.json")));
    }

    /// <summary>
    /// Accepted forms are apostrophe thousands, dot thousands with a decimal comma, a currency
    /// prefix with a dash for no cents, and negatives. The expected values pass through double
    /// because attribute arguments can't be decimal.
    /// </summary>
    [Theory]
    [InlineData("150", 150)]
    [InlineData("1'234.50", 1234.50)]
    [InlineData("1.234,5", 1234.5)]
    [InlineData("CHF 150.–", 150)]
    [InlineData("-20", -20)]
    public void BetragLesen_Gueltig(string eingabe, double erwartet) => Assert.Equal((decimal)erwartet, Texte.BetragLesen(eingabe));

    /// <summary>
    /// Rejected forms: a dot followed by exactly three digits is ambiguous, a date is recognised as
    /// such, more than two decimals are too many, and wrong apostrophe grouping or words are no
    /// amount. The reason has to appear in the exception message.
    /// </summary>
    [Theory]
    [InlineData("1.234", "nicht eindeutig")]
    [InlineData("12.03.2024", "Datum")]
    [InlineData("1.505", "nicht eindeutig")]
    [InlineData("12.345", "nicht eindeutig")]
    [InlineData("1.2345", "zu viele Stellen")]
    [InlineData("12'34", "kein Betrag")]
    [InlineData("zehn", "kein Betrag")]
    public void BetragLesen_Abgewiesen(string eingabe, string grund) =>
        Assert.Contains(grund, Assert.Throws<FormatException>(() => Texte.BetragLesen(eingabe)).Message);

    /// <summary>
    /// Blank input and the words for an open amount give null, meaning no amount, not an error.
    /// </summary>
    [Fact]
    public void BetragLesen_LeerUndOffen() => Assert.All(new[] { "", "  ", "offen", "Ouvert" }, e => Assert.Null(Texte.BetragLesen(e)));

    [Fact]
    public void Pruefziffern_ReferenzenUndIban()
    {
        Assert.True(Pruefziffern.IbanPruefzifferStimmt(Iban));
        Assert.False(Pruefziffern.IbanPruefzifferStimmt("CH9300762011623852958"));
        // IbanKompakt drops the label, the spaces and lower case.
        Assert.Equal(Iban, Pruefziffern.IbanKompakt("IBAN: ch93 0076 2011 6238 5295 7"));
        Assert.True(Pruefziffern.IstQrIban(QrIban));
        Assert.False(Pruefziffern.IstQrIban(Iban));

        // A short own number is padded with zeros to 27 digits, the last being the check digit;
        // "000" gives null.
        Assert.Equal("000000000000000000000001236", Pruefziffern.QrReferenzAus("123"));
        Assert.True(Pruefziffern.QrReferenzStimmt("210000000003139471430009017"));
        Assert.False(Pruefziffern.QrReferenzStimmt("210000000003139471430009018"));
        Assert.Null(Pruefziffern.QrReferenzAus("000"));
        // ScorAus puts RF and two check digits in front, and changing them makes ScorStimmt fail.
        Assert.Equal("RF18539007547034", Pruefziffern.ScorAus("539007547034"));
        Assert.True(Pruefziffern.ScorStimmt("RF18539007547034"));
        Assert.False(Pruefziffern.ScorStimmt("RF19539007547034"));
        // Only own numbers up to 20 digits are completed; a full reference stays.
        Assert.Equal("210000000003139471430009017", Pruefziffern.ReferenzVervollstaendigt("21 00000 00003 13947 14300 09017", ReferenzArt.QrReferenz));
        Assert.Equal("RF18539007547034", Pruefziffern.ReferenzVervollstaendigt("5390 0754 7034", ReferenzArt.Scor));
    }

    [Fact]
    public void Spalten_Zuordnen()
    {
        // Headers are matched by meaning. Of the two amount-like columns, index 7 is taken, not 6,
        // and the Nr right after Strasse becomes the house number.
        var sp = Spalten.Zuordnen(["Mitglied-Nr", "Vorname", "Name", "Strasse", "Nr", "PLZ/Ort", "Beitrag 2025", "Beitrag 2026 CHF", "Tierhalternummer", "Tier"]);
        Assert.Equal(1, sp[Spaltenart.Vorname]);
        Assert.Equal(2, sp[Spaltenart.Name]);
        Assert.Equal(4, sp[Spaltenart.Hausnummer]);
        Assert.Equal(5, sp[Spaltenart.PlzOrt]);
        Assert.Equal(7, sp[Spaltenart.Betrag]);
        Assert.Equal(8, sp[Spaltenart.Tierhalternummer]);
        Assert.Equal(9, sp[Spaltenart.Tier]);
        // A short "Nr" that does not follow the street is the number, not the house number.
        var nr = Spalten.Zuordnen(["Nr", "Name", "Strasse", "Ort"]);
        Assert.Equal(0, nr[Spaltenart.Nummer]);
        Assert.False(nr.ContainsKey(Spaltenart.Hausnummer));
        // PlzOrtTrennen splits a postal code with a country prefix into code, place and country
        // code.
        Assert.Equal(("78462", "Konstanz", "DE"), Spalten.PlzOrtTrennen("D-78462 Konstanz"));
    }

    [Fact]
    public void Platzhalter_ErsetzenUndUnbekannte()
    {
        var werte = new Dictionary<string, string> { ["Name"] = "Aus Liste", ["Mitglied"] = "M-7", ["Betrag"] = "999" };
        // The list value replaces {Name}, but {Betrag} still comes from the bill, with a space as
        // thousands separator. Names match regardless of case and surrounding spaces, and an
        // unknown placeholder stays as written.
        Assert.Equal("Aus Liste, CHF 1 949.75, M-7 {Fehlt}", Platzhalter.Ersetze("{Name}, {Währung} {Betrag}, { mitglied } {Fehlt}", Gueltig, werte));
        // {Referenz} is written in blocks of five counted from the right.
        Assert.Equal("21 00000 00003 13947 14300 09017", Platzhalter.Ersetze("{Referenz}", Gueltig, null));
        // Unbekannte lists unknown and unclosed placeholders in the order they appear.
        Assert.Equal(["{Fehlt}", "{offen"], Platzhalter.Unbekannte("{Name} {Fehlt} {Mitglied}\n{offen", werte));
    }

    [Fact]
    public void Laender_NormalisiertUndName()
    {
        // Normalisiert trims, uppercases and maps FL to LI, and null gives an empty string.
        Assert.Equal("LI", Laender.Normalisiert(" fl "));
        Assert.Equal("", Laender.Normalisiert(null));
        Assert.True(Laender.IstGueltig("AT"));
        Assert.False(Laender.IstGueltig("XX"));
        Assert.Equal("Österreich", Laender.Name("AT"));
        Assert.Equal("DE", Texte.PlzLand("D-78462"));
    }
}
