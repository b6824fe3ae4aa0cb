/*
 * Builds one fixed, valid sample invoice with its recipient, payer and cover letter for the
 * self-test. The fields are static readonly and refer to each other, and static initializers run
 * in textual order. That is why Empfaenger comes before Rechnung.
 */
using DaldeRo.Core;

namespace DaldeRo.App;

/// <summary>Die Beispielrechnung für den Selbsttest.</summary>
public static class Beispiel
{
    /// <summary>
    /// The self-test also checks this value at the start of the QR text.
    /// </summary>
    public const string QrIban = "CH4431999123000889012";

    /// <summary>
    /// Rechnung below reuses this address, and the self-test saves and reloads it as a recipient.
    /// </summary>
    public static readonly Adresse Empfaenger = new()
    {
        Name = "Max Muster & Söhne", Strasse = "Musterstrasse", Hausnummer = "123", Plz = "8000", Ort = "Seldwyla", Land = "CH",
    };

    /// <summary>
    /// Pays to the QR-IBAN with a QR reference. The self-test also checks this invoice again with
    /// EUR, and validation must reject that.
    /// </summary>
    public static readonly Rechnung Rechnung = new()
    {
        Empfaenger = Empfaenger,
        Iban = QrIban,
        Zahler = new Adresse { Name = "Simon Muster", Strasse = "Musterstrasse", Hausnummer = "1", Plz = "8000", Ort = "Seldwyla", Land = "CH" },
        Betrag = 1949.75m,
        Waehrung = Waehrung.CHF,
        ReferenzArt = ReferenzArt.QrReferenz,
        Referenz = "210000000003139471430009017",
        Mitteilung = "Auftrag vom 15.10.2020",
    };

    /// <summary>
    /// The text has the placeholders {Name}, {Währung} and {Betrag}. The self-test's preview step
    /// fails if the rendered letter does not fit.
    /// </summary>
    public static readonly Brief Brief = new()
    {
        Ort = "Seldwyla",
        Betreff = "Rechnung",
        Text = "Guten Tag {Name}\n\nBitte bezahlen Sie {Währung} {Betrag} innert 30 Tagen.\n\nFreundliche Grüsse",
    };
}
