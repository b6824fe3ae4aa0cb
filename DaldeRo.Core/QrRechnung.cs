using Codecrete.SwissQRBill.Generator;

namespace DaldeRo.Core;

/// <summary>
/// Übersetzt unsere Rechnung in eine geprüfte SwissQRBill‑Rechnung.
/// Was die Prüfung der Library nicht besteht, schlägt
/// als QRBillValidationException auf — nie ein kaputter Beleg.
/// </summary>
public static class QrRechnung
{
    /// <summary>
    /// Any value not listed falls back to German.
    /// </summary>
    public static Language AlsSprache(Sprache s) => s switch
    {
        Sprache.Franzoesisch => Language.FR,
        Sprache.Italienisch => Language.IT,
        Sprache.Raetoromanisch => Language.RM,
        Sprache.Englisch => Language.EN,
        _ => Language.DE,
    };

    public static OutputSize AlsGroesse(Ausgabeformat f) => f switch
    {
        Ausgabeformat.A4MitBrief or Ausgabeformat.A4NurZahlteil => OutputSize.QrBillOnly,
        Ausgabeformat.NurZahlteil => OutputSize.PaymentPartOnly,
        _ => OutputSize.QrBillExtraSpace,
    };

    /// <summary>Die Seitengrösse in Millimetern je Ausgabeformat.</summary>
    public static (double W, double H) Seite(Ausgabeformat f) => f switch
    {
        Ausgabeformat.A4MitBrief or Ausgabeformat.A4NurZahlteil => (210, 297),
        Ausgabeformat.NurZahlteil => (148, 105),
        _ => (210, 110),
    };

    /// <summary>
    /// No validation happens here; Bereinigt does that. A reference is passed only for QR or SCOR,
    /// so text typed under "Ohne" is dropped, and an empty payer is left out.
    /// </summary>
    public static Bill AlsBill(Rechnung r, Ausgabeformat format = Ausgabeformat.ZahlteilMitEmpfangsschein) => new()
    {
        Version = Bill.QrBillStandardVersion.V2_0,
        // Erweitertes Latin, wie es Texte.IstErlaubt prüft.
        CharacterSet = SpsCharacterSet.ExtendedLatin,
        Separator = Bill.QrDataSeparator.Lf,
        Account = Pruefziffern.IbanKompakt(r.Iban),
        Amount = r.Betrag,
        Currency = r.Waehrung.ToString(),
        Creditor = AlsAdresse(r.Empfaenger),
        Debtor = r.Zahler is { IstLeer: false } z ? AlsAdresse(z) : null,
        UnstructuredMessage = Leer(Texte.Bereinigt(r.Mitteilung)),
        ReferenceType = r.ReferenzArt switch
        {
            ReferenzArt.QrReferenz => Bill.ReferenceTypeQrRef,
            ReferenzArt.Scor => Bill.ReferenceTypeCredRef,
            _ => Bill.ReferenceTypeNoRef,
        },
        Reference = r.ReferenzArt is ReferenzArt.QrReferenz or ReferenzArt.Scor ? Pruefziffern.Kompakt(r.Referenz) : null,
        Format =
        {
            Language = AlsSprache(r.Sprache),
            OutputSize = AlsGroesse(format),
            // Ohne Trennlinie, wenn nur der Zahlteil gedruckt wird.
            SeparatorType = format == Ausgabeformat.NurZahlteil ? SeparatorType.None
                : SeparatorType.DashedLineWithScissors,
            FontFamily = "Liberation Sans",
            GraphicsFormat = GraphicsFormat.PNG,
        },
    };

    /// <summary>Der Inhalt des QR Codes, aus der geprüften und bereinigten Rechnung.</summary>
    public static string QrText(Rechnung r) =>
        QRBill.EncodeQrCodeText(Bereinigt(AlsBill(r, Ausgabeformat.ZahlteilMitEmpfangsschein)));

    /// <summary>Prüft die Rechnung mit der Library und gibt die von ihr bereinigte Fassung mit dem ursprünglichen Format zurück.</summary>
    public static Bill Bereinigt(Bill bill)
    {
        // Any validation error stops the process here, so no unchecked bill is passed on.
        var v = QRBill.Validate(bill);
        if (v.HasErrors) throw new QRBillValidationException(v);
        var b = v.CleanedBill!;
        // Format is taken from the input so that the chosen language, output size and separator
        // apply to the returned bill.
        b.Format = bill.Format;
        return b;
    }

    /// <summary>
    /// Street and house number become null when empty. Name and town stay as strings, and
    /// validation reports them if blank.
    /// </summary>
    private static Address AlsAdresse(Adresse a) => new()
    {
        Name = Texte.Bereinigt(a.Name),
        Street = Leer(Texte.Bereinigt(a.Strasse)),
        HouseNo = Leer(Texte.Bereinigt(a.Hausnummer)),
        PostalCode = Texte.PlzBereinigt(a.Plz),
        Town = Texte.Bereinigt(a.Ort),
        CountryCode = Laender.Normalisiert(a.Land),
    };

    /// <summary>
    /// Optional fields are given as absent rather than as empty strings.
    /// </summary>
    private static string? Leer(string s) => s.Length == 0 ? null : s;
}
