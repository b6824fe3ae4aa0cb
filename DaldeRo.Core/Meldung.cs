/*
 * Checks a Rechnung for a QR bill and returns the problems it finds as a list of Hinweis records
 * with German text. Pruefe is the entry point. It passes one shared list through the helper
 * methods, which append to it in a fixed order: payee address, IBAN, payer, amount, currency,
 * reference, message text. The IBAN check decides whether the IBAN is treated as a QR-IBAN, and
 * the rules that depend on the IBAN type only fire once the IBAN itself is valid. Each Hinweis
 * names its field by a key such as "Zahler.Plz" and may carry a replacement text.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Codecrete.SwissQRBill.Generator;

namespace DaldeRo.Core;

/// <summary>
/// Eine Meldung: an welchem Feld der Fehler sitzt, was los ist, und (wenn es den
/// gibt) ein Vorschlag zum Ersetzen.
/// </summary>
/// <param name="Feld">das Feld, z. B. «Iban» oder «Empfaenger.Plz»</param>
/// <param name="Text">die Meldung auf Deutsch</param>
/// <param name="Vorschlag">der Text, den der Knopf "einsetzen" eingibt</param>
public sealed record Hinweis(string Feld, string Text, string? Vorschlag = null);

/// <summary>
/// Die ganze Kontrolle der Rechnung hier, in einem Durchgang, Meldung für Meldung
/// auf Deutsch.
/// </summary>
public static class Pruefung
{
    // Die Maximalzahlen der QR-Rechnung.
    // Betrag: 0.01 bis 999 999 999.99.
    public const int MaxName = 70;                 // Name:            bis zu 70 Zeichen
    /// <summary>
    /// The length limits are passed to TextPruefen, which puts the limit into its message, so
    /// changing a value here also changes the text shown to the user.
    /// </summary>
    public const int MaxStrasse = 70;              // Strasse:         bis zu 70 Zeichen
    public const int MaxHausnummer = 16;           // Hausnummer:      bis zu 16 Zeichen
    public const int MaxPlz = 16;                  // PLZ:             bis zu 16 Zeichen
    public const int MaxOrt = 35;                  // Ort:             bis zu 35 Zeichen
    public const int MaxMitteilung = 140;          // die Mitteilung:  bis zu 140 Zeichen
    /// <summary>
    /// The amount messages in Pruefe spell out these bounds literally, so the texts must be edited
    /// by hand if these values change.
    /// </summary>
    public static readonly decimal MinBetrag = 0.01m;
    public static readonly decimal MaxBetrag = 999_999_999.99m;

    /// <summary>
    /// Liefert alle Meldungen auf Deutsch. Leere Liste heisst: die Rechnung ist in Ordnung.
    /// </summary>
    public static IReadOnlyList<Hinweis> Pruefe(Rechnung r)
    {
        // The single list that every helper appends to. The order of the calls below is the order
        // the user sees the messages in.
        var m = new List<Hinweis>();

        // The payee address is always checked. The flag makes field keys start with "Empfaenger."
        // and texts say "des Empfängers".
        Empfaenger(m, r.Empfaenger, true);
        var iban = Pruefziffern.IbanKompakt(r.Iban);
        var qrIban = false;
        // IbanPruefen reports at most one IBAN problem and returns whether the compact IBAN passed
        // every step. QR-IBAN detection is only attempted on a valid IBAN.
        var ibanOk = IbanPruefen(m, iban);
        if (ibanOk)
            qrIban = Pruefziffern.IstQrIban(iban);

        // The pattern match skips a null payer, and an empty payer address is skipped as well, so
        // an invoice without a payer produces no payer messages.
        if (r.Zahler is { } zahler && !zahler.IstLeer)
            Empfaenger(m, zahler, false);

        // A null amount means an open amount and is not checked at all.
        if (r.Betrag is { } betrag)
        {
            if (betrag < MinBetrag)
                m.Add(new("Betrag", "Der Betrag muss mindestens 0.01 sein. Für einen offenen Betrag schreib «offen»."));
            else if (betrag > MaxBetrag)
                m.Add(new("Betrag", "Der Betrag darf höchstens 999 999 999.99 sein."));
            else if (decimal.Round(betrag, 2) != betrag)
                m.Add(new("Betrag", "Der Betrag hat höchstens zwei Stellen nach dem Punkt (Rappen oder Cent)."));
        }

        // This is the only place a valid QR-IBAN combined with EUR is reported. Referenz
        // deliberately leaves this case out so the message does not appear twice.
        if (ibanOk && qrIban && r.Waehrung == Waehrung.EUR)
            m.Add(new("Waehrung", "Mit einer QR-IBAN geht nur CHF. Für Rechnungen in EUR brauchst du die normale IBAN deines Kontos (seit November 2026)."));

        // Gets both IBAN flags so the reference rules can tell a QR-IBAN, a normal IBAN and an
        // invalid IBAN apart.
        Referenz(m, r, ibanOk, qrIban);

        TextPruefen(m, "Mitteilung", "Die Mitteilung", r.Mitteilung, MaxMitteilung);

        return m;
    }

    // Eine Adresse, Meldung für Meldung.
    private static void Empfaenger(List<Hinweis> h, Adresse a, bool empfaenger)
    {
        // Prefix for the field keys: Teil turns "Zahler." plus "Plz" into "Zahler.Plz".
        var wer = empfaenger ? "Empfaenger." : "Zahler.";
        var was = empfaenger ? "des Empfängers" : "des Zahlers";

        // Name ist Pflicht, Strasse und Hausnummer nicht.
        if (string.IsNullOrWhiteSpace(a.Name))
            h.Add(new(Teil(wer, "Name"), $"Der Name {was} fehlt."));
        else
            TextPruefen(h, Teil(wer, "Name"), "Der Name", a.Name, MaxName);

        // Street and house number are optional, so only their length and characters are checked.
        TextPruefen(h, Teil(wer, "Strasse"), "Die Strasse", a.Strasse, MaxStrasse);
        TextPruefen(h, Teil(wer, "Hausnummer"), "Die Hausnummer", a.Hausnummer, MaxHausnummer);

        // wer die Hausnummer in beiden Feldern hat, bekommt sie gedoppelt auf der Rechnung
        var strasse = Texte.Bereinigt(a.Strasse);
        var hausnummer = Texte.Bereinigt(a.Hausnummer);
        // Example: street "Bahnhofstrasse 12" and house number "12" gives a match on " 12",
        // case-insensitive, so "12a" and "12A" also count as doubled.
        if (hausnummer.Length > 0 &&
            strasse.EndsWith(" " + hausnummer, StringComparison.OrdinalIgnoreCase))
            h.Add(new(Teil(wer, "Hausnummer"), $"Die Hausnummer {hausnummer} steht schon bei der Strasse. Lösch sie dort oder hier, sonst steht sie doppelt."));

        // PLZ und Land müssen zusammenpassen.
        var land = Laender.Normalisiert(a.Land);
        var plz = Texte.PlzBereinigt(a.Plz);
        var plzAnzeige = Texte.Bereinigt(a.Plz);
        var landAusPlz = Texte.PlzLand(a.Plz);
        // A mismatch is only reported when the entered country is itself valid. An unknown or
        // empty country gets its own message further down instead.
        if (landAusPlz is not null && Laender.IstGueltig(land) && landAusPlz != land)
            h.Add(new(Teil(wer, "Land"), $"Die PLZ «{plzAnzeige}» gehört nach {Laender.Name(landAusPlz)} ({landAusPlz}), als Land steht aber {land}. Stell das Land auf {landAusPlz}."));

        // At most one PLZ message comes out of this chain: missing, town typed into the PLZ field,
        // wrong CH/LI format, or length and characters.
        if (plz.Length == 0)
            h.Add(new(Teil(wer, "Plz"), $"Die PLZ {was} fehlt."));
        else if (Regex.IsMatch(plzAnzeige, @"^\d{3,6}\s+\p{L}"))
            // PLZ und Ort zusammen im Feld PLZ: das Feld Plz ist nur für die Ziffern.
            h.Add(new(Teil(wer, "Plz"), "Ins Feld PLZ gehört nur die Zahl. Schreib den Ort ins Feld «Ort»."));
        else
        {
            // CH und LI haben eine 4-stellige PLZ.
            if (land is "CH" or "LI" && (plz.Length != 4 || !Pruefziffern.NurZiffern(plz)))
                h.Add(new(Teil(wer, "Plz"), $"«{a.Plz.Trim()}» ist keine PLZ aus der Schweiz oder Liechtenstein: Sie hat 4 Ziffern. Stimmt das Land?"));
            else
                TextPruefen(h, Teil(wer, "Plz"), "Die PLZ", plz, MaxPlz);
        }

        if (string.IsNullOrWhiteSpace(a.Ort))
            h.Add(new(Teil(wer, "Ort"), $"Der Ort {was} fehlt."));
        else
            TextPruefen(h, Teil(wer, "Ort"), "Der Ort", a.Ort, MaxOrt);

        // The empty check comes first, so an empty country never also gets the "unknown country"
        // message.
        if (land.Length == 0)
            h.Add(new(Teil(wer, "Land"), $"Das Land {was} fehlt (z. B. CH)."));
        else if (!Laender.IstGueltig(land))
            h.Add(new(Teil(wer, "Land"), $"«{a.Land.Trim()}» kennt die App nicht als Land. Schreib das Kürzel mit zwei Buchstaben, z. B. CH, LI, DE oder AT."));
    }

    private static bool IbanPruefen(List<Hinweis> h, string iban)
    {
        // The checks run from coarse to fine, and each failure returns immediately. That keeps the
        // user to a single IBAN message at a time.
        if (iban.Length == 0)
        {
            h.Add(new("Iban", "Die IBAN fehlt."));
            return false;
        }

        if (!Pruefziffern.NurBuchstabenUndZiffern(iban))
        {
            h.Add(new("Iban", "Die IBAN darf nur Buchstaben und Ziffern enthalten."));
            return false;
        }

        // Konto in CH oder LI, 21 Stellen, Prüfziffer an den Stellen 3 und 4.
        if (iban.Length < 2 || iban[..2] is not ("CH" or "LI"))
        {
            h.Add(new("Iban", "Für eine QR-Rechnung braucht es ein Konto in der Schweiz oder in Liechtenstein. Die IBAN beginnt dann mit CH oder LI."));
            return false;
        }
        if (iban.Length != 21)
        {
            h.Add(new("Iban", $"Eine IBAN aus {(iban[..2] == "CH" ? "der Schweiz" : "Liechtenstein")} hat 21 Zeichen, hier sind es {iban.Length}."));
            return false;
        }
        // The two characters after the country code must be digits before the check-digit
        // calculation is consulted.
        if (!Pruefziffern.NurZiffern(iban[2..4]) || !Pruefziffern.IbanPruefzifferStimmt(iban))
        {
            h.Add(new("Iban", "Die Prüfziffer der IBAN stimmt nicht. Wahrscheinlich ist ein Tippfehler drin: Vergleiche sie Zeichen für Zeichen mit deinem Kontoauszug."));
            return false;
        }
        return true;
    }

    private static void Referenz(List<Hinweis> h, Rechnung r, bool ibanOk, bool qrIban)
    {
        var referenz = Pruefziffern.Kompakt(r.Referenz);

        // There is no default branch: any other ReferenzArt value adds no reference messages.
        switch (r.ReferenzArt)
        {
            // Mit einer QR-IBAN braucht jede Rechnung eine QR-Referenz.
            case ReferenzArt.Ohne:
                if (ibanOk && qrIban)
                    h.Add(new("ReferenzArt", "Mit einer QR-IBAN braucht jede Rechnung eine QR-Referenz. Wähle «QR-Referenz» oder nimm die normale IBAN deines Kontos."));
                return;

            case ReferenzArt.QrReferenz:
                // A valid normal IBAN rules out a QR reference entirely, so the reference text
                // itself is not examined further.
                if (ibanOk && !qrIban)
                {
                    h.Add(new("ReferenzArt", "Eine QR-Referenz geht nur mit einer QR-IBAN (die gibt dir deine Bank). Mit deiner normalen IBAN wählst du «Ohne» oder «SCOR»."));
                    return;
                }
                // Reaching this line means either a valid QR-IBAN or an invalid IBAN. The negation
                // limits the message to the invalid-IBAN case, because valid QR-IBAN plus EUR is
                // already reported in Pruefe.
                if (r.Waehrung == Waehrung.EUR && !(ibanOk && qrIban))
                    h.Add(new("Waehrung", "Die QR-Referenz ist seit November 2026 nur noch für CHF erlaubt. Für EUR nimm «SCOR» oder «Ohne»."));

                if (referenz.Length == 0)
                {
                    h.Add(new("Referenz", "Die QR-Referenz fehlt. Gib z. B. deine Rechnungs- oder Mitgliedernummer ein, die App ergänzt den Rest."));
                    return;
                }
                if (!Pruefziffern.NurZiffern(referenz))
                {
                    h.Add(new("Referenz", "Die QR-Referenz besteht nur aus Ziffern. Hat deine Nummer Buchstaben (z. B. A-102), nimm eine Spalte nur mit Ziffern oder die normale IBAN mit «SCOR»."));
                    return;
                }

                // 21 bis 26 Ziffern sind wohl ein Tippfehler; kürzere ergänzt die App mit Nullen und Prüfziffer
                if (referenz.Length is > Pruefziffern.MaxEigeneNummer and < 27)
                {
                    h.Add(new("Referenz", $"Die QR-Referenz hat 27 Ziffern, hier sind es {referenz.Length}. Fehlt eine Ziffer? Vergleiche sie mit deiner Rechnung."));
                    return;
                }
                // Even a correct short number such as "4711" produces a Hinweis here. Its
                // Vorschlag carries the completed 27-digit reference, and a null result is
                // reported as an all-zero number.
                if (referenz.Length < 27)
                {
                    var voll = Pruefziffern.QrReferenzAus(referenz);
                    h.Add(voll is null
                        ? new("Referenz", "Die QR-Referenz darf nicht nur aus Nullen bestehen.")
                        : new("Referenz", $"Die QR-Referenz hat 27 Ziffern, hier sind es {referenz.Length}. Mit Nullen und Prüfziffer ergänzt: {Pruefziffern.QrReferenzFormatiert(voll)}", voll));
                    return;
                }
                if (referenz.Length > 27)
                {
                    h.Add(new("Referenz", $"Die QR-Referenz hat genau 27 Ziffern, hier sind es {referenz.Length}."));
                    return;
                }
                // Checked before the check digit, so "000…0" gets this clearer message instead of
                // a check-digit message.
                if (referenz.All(c => c == '0'))
                {
                    h.Add(new("Referenz", "Die QR-Referenz darf nicht nur aus Nullen bestehen."));
                    return;
                }
                if (!Pruefziffern.QrReferenzStimmt(referenz))
                {
                    // die letzte Ziffer ist die Prüfziffer
                    h.Add(new("Referenz", "Die Prüfziffer der QR-Referenz (die letzte Ziffer) stimmt nicht. Wahrscheinlich ist ein Tippfehler drin: Vergleiche sie Ziffer für Ziffer mit deiner Rechnung."));
                }
                break;

            case ReferenzArt.Scor:
                if (ibanOk && qrIban)
                {
                    h.Add(new("ReferenzArt", "Eine SCOR-Referenz geht nur mit einer normalen IBAN. Mit deiner QR-IBAN brauchst du eine QR-Referenz."));
                    return;
                }

                if (referenz.Length == 0)
                {
                    h.Add(new("Referenz", "Die SCOR-Referenz fehlt. Gib z. B. deine Rechnungsnummer ein, die App macht daraus eine Referenz mit RF."));
                    return;
                }
                if (!Pruefziffern.NurBuchstabenUndZiffern(referenz))
                {
                    h.Add(new("Referenz", "Die SCOR-Referenz darf nur Buchstaben von A bis Z (ohne ä, ö, ü) und Ziffern enthalten."));
                    return;
                }

                // Catches input that starts with RF but is not followed by two digits, for example
                // "RFAB123", before the length or check-digit steps.
                if (referenz.StartsWith("RF", StringComparison.Ordinal) &&
                    (referenz.Length < 4 || !Pruefziffern.NurZiffern(referenz.Substring(2, 2))))
                {
                    // nach RF stehen keine zwei Ziffern
                    h.Add(new("Referenz", "Nach RF folgen zwei Ziffern. Hast du vielleicht ein l oder O statt 1 oder 0 getippt? Vergleiche sie mit deiner Rechnung."));
                    return;
                }
                // Input without RF, such as an invoice number, is never accepted as is. It gets a
                // suggestion built by ScorAus, and a null result gets only the explanatory text.
                if (!referenz.StartsWith("RF", StringComparison.Ordinal))
                {
                    // SCOR folgt ISO 11649: die App schlägt RF mit Prüfziffern vor.
                    var voll = Pruefziffern.ScorAus(referenz);
                    h.Add(voll is null
                        ? new("Referenz", "Eine SCOR-Referenz beginnt mit RF und zwei Prüfziffern und hat höchstens 25 Zeichen.")
                        : new("Referenz", "Eine SCOR-Referenz beginnt mit RF und zwei Prüfziffern. Aus deiner Eingabe wird: " + Pruefziffern.ScorFormatiert(voll), voll));
                    return;
                }
                // Example: "RF1" fails here with length 3, while "RF18 5390…" in compact form
                // within 5 to 25 characters moves on to the check-digit test.
                if (referenz.Length is < 5 or > 25)
                {
                    h.Add(new("Referenz", $"Eine SCOR-Referenz hat 5 bis 25 Zeichen, hier sind es {referenz.Length}."));
                    return;
                }
                if (!Pruefziffern.ScorStimmt(referenz))
                {
                    h.Add(new("Referenz", "Die Prüfziffern der SCOR-Referenz (3. und 4. Zeichen) stimmen nicht. Wahrscheinlich ist ein Tippfehler drin: Vergleiche sie Zeichen für Zeichen mit deiner Rechnung."));
                }
                break;
        }
    }

    // TextPruefen prüft Längen und verbotene Zeichen.
    private static void TextPruefen(List<Hinweis> h, string feld, string was, string text, int max)
    {
        // Length and forbidden characters are both measured on the cleaned text, and both can
        // report on the same field, giving two messages.
        var bereinigt = Texte.Bereinigt(text);
        if (bereinigt.Length > max)
            h.Add(new(feld, $"{was} ist {bereinigt.Length} Zeichen lang, erlaubt sind {max}."));
        var unerlaubt = Texte.UnerlaubteZeichen(bereinigt);
        if (unerlaubt.Count > 0)
        {
            // Lists at most five offending characters, while the singular or plural wording uses
            // the full count: seven characters show five, in the plural form.
            var namen = string.Join(" ", unerlaubt.Take(5).Select(z => "«" + z + "»"));
            h.Add(new(feld, unerlaubt.Count == 1
                ? $"Das Zeichen {namen} ist in einer QR-Rechnung nicht erlaubt."
                : $"Die Zeichen {namen} sind in einer QR-Rechnung nicht erlaubt."));
        }
    }

    private static string Teil(string wer, string teil) => wer + teil;
}
