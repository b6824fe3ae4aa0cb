using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DaldeRo.Core;

public static partial class Spalten
{
    /// <summary>
    /// Order matters: types are tried top to bottom, and a column taken by an earlier type is
    /// skipped. So "numero" goes to Hausnummer before Nummer can claim it.
    /// </summary>
    private static readonly (Spaltenart Art, string[] Namen)[] Synonyme =
    [
        new(Spaltenart.Vorname, ["vorname", "prenom", "firstname", "givenname"]),
        new(Spaltenart.Nachname, ["nachname", "familienname", "cognome", "lastname", "surname", "nomdefamille"]),
        new(Spaltenart.Name, ["name", "vollername", "nom", "nome", "zahler", "mitglied", "empfanger", "kunde", "kundin", "fullname"]),
        new(Spaltenart.Firma, ["firma", "firmenname", "organisation", "unternehmen", "entreprise", "societe", "ditta", "company"]),
        new(Spaltenart.Zusatz, ["adresszeile2", "adresse2", "zusatz", "adresszusatz", "zusatzadresse", "co", "zhd", "address2", "addressline2", "complement"]),
        new(Spaltenart.Strasse, ["strasse", "str", "adresse", "adresszeile", "anschrift", "rue", "via", "street", "address", "strasseundnr", "strassenr", "strassehausnummer", "strasseundhausnummer"]),
        new(Spaltenart.Hausnummer, ["hausnummer", "hausnr", "hnr", "nr", "numero", "no", "civico", "housenumber", "buildingnumber"]),
        new(Spaltenart.PlzOrt, ["plzort", "plzundort", "plzortschaft", "npalocalite", "capluogo", "zipcity", "postleitzahlort"]),
        new(Spaltenart.Plz, ["plz", "postleitzahl", "npa", "cap", "zip", "zipcode", "postcode", "postalcode"]),
        new(Spaltenart.Ort, ["ort", "wohnort", "stadt", "gemeinde", "ortschaft", "localite", "lieu", "localita", "luogo", "citta", "city", "town"]),
        new(Spaltenart.Land, ["land", "pays", "paese", "country", "lkz", "landescode", "landercode"]),
        new(Spaltenart.Betrag, ["betrag", "beitrag", "mitgliederbeitrag", "jahresbeitrag", "rechnungsbetrag", "offenerbetrag", "beitragsbetrag", "preis", "summe", "total", "montant", "cotisation", "importo", "quota", "amount", "fee", "chf", "eur", "fr"]),
        new(Spaltenart.Waehrung, ["wahrung", "wahrg", "monnaie", "devise", "valuta", "currency"]),
        new(Spaltenart.Mitteilung, ["mitteilung", "zahlungszweck", "zweck", "verwendungszweck", "communication", "message", "comunicazione", "zusatzlicheinformationen"]),
        new(Spaltenart.Referenz, ["referenz", "reference", "riferimento", "qrreferenz", "scor", "scorreferenz", "referenznummer"]),
        new(Spaltenart.Tierhalternummer, ["tierhalternummer"]),
        new(Spaltenart.Tier, ["tier"]),
        new(Spaltenart.Nummer, ["nummer", "mitgliedernummer", "mitgliednr", "mitgliedsnummer", "kundennummer", "kundennr", "rechnungsnummer", "rechnungsnr", "id", "numero", "nrmitglied", "mitglnr", "mitgliedernr", "mitgliednummer", "membre", "nomembre"]),
    ];

    /// <summary>Macht aus einer Kopfzeile einen Vergleichsschlüssel: kleingeschrieben, ohne Sonderzeichen und ohne Akzente.</summary>
    public static string Normalisiert(string text)
    {
        // ß has no decomposed form, so it is replaced first. FormD then splits accents into marks
        // that the loop drops, so "Straße & Nr." becomes "strassenr".
        string normalisiert = text.Trim().ToLowerInvariant().Replace("ß", "ss").Normalize(NormalizationForm.FormD);
        var nurBuchstaben = new StringBuilder(normalisiert.Length);

        foreach (char zeichen in normalisiert)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(zeichen) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(zeichen))
            {
                nurBuchstaben.Append(zeichen);
            }
        }

        return nurBuchstaben.ToString();
    }

    /// <summary>
    /// Ordnet die Spalten einer Tabelle ihrem Inhalt zu. Zuerst wird jede Kopfzeile unverändert verglichen, danach ohne angehängte Ziffern und Währungscodes.
    /// </summary>
    public static Dictionary<Spaltenart, int> Zuordnen(IReadOnlyList<string> kopf)
    {
        var normal = kopf.Select(Normalisiert).ToList();
        var zuordnung = new Dictionary<Spaltenart, int>();

        // The shortened pass only fills types and columns that are still free, so an exact header
        // always wins over a shortened one.
        foreach (var varianten in new[] { normal, normal.Select(Gekuerzt).ToList() })
        {
            foreach (var (art, namen) in Synonyme)
            {
                for (int spalte = 0; spalte < varianten.Count; spalte++)
                {
                    // Each type keeps its first match from the left, and no column ever serves two
                    // types.
                    if (!zuordnung.ContainsKey(art) && !zuordnung.ContainsValue(spalte) && namen.Contains(varianten[spalte]))
                    {
                        zuordnung.Add(art, spalte);
                        break;
                    }
                }
            }
        }

        static bool KurzNr(string schluessel) => schluessel is "nr" or "no" or "numero";

        // Steht direkt hinter der Strasse eine kurz „Nr“ genannte Spalte, ist sie die Hausnummer
        if (zuordnung.TryGetValue(Spaltenart.Strasse, out int str)
            && str + 1 < normal.Count
            && KurzNr(normal[str + 1])
            && (!zuordnung.TryGetValue(Spaltenart.Hausnummer, out int hnr) || hnr != str + 1 && KurzNr(normal[hnr])))
        {
            // Was bisher der Spalte hinter der Strasse zugeordnet war, gibt sie frei
            foreach (var belegt in zuordnung.Where(e => e.Value == str + 1).Select(e => e.Key).ToList())
            {
                zuordnung.Remove(belegt);
            }

            // Die bisherige Hausnummer wird zur Nummer
            if (zuordnung.TryGetValue(Spaltenart.Hausnummer, out int alt))
            {
                zuordnung.Remove(Spaltenart.Hausnummer);
                // TryAdd keeps an existing Nummer, and the displaced column then stays unassigned.
                zuordnung.TryAdd(Spaltenart.Nummer, alt);
            }

            zuordnung[Spaltenart.Hausnummer] = str + 1;
        }

        // Ein kurzes „Nr“, das nicht direkt hinter der Strasse steht, ist die Nummer und nicht die Hausnummer
        if (zuordnung.TryGetValue(Spaltenart.Hausnummer, out int hausnr)
            && KurzNr(normal[hausnr])
            && (!zuordnung.TryGetValue(Spaltenart.Strasse, out int strasse) || hausnr != strasse + 1))
        {
            zuordnung.Remove(Spaltenart.Hausnummer);
            // If Nummer is already taken, this column ends up unassigned.
            zuordnung.TryAdd(Spaltenart.Nummer, hausnr);
        }

        if (zuordnung.ContainsKey(Spaltenart.Betrag))
        {
            string[] betragNamen = Synonyme.First(x => x.Art == Spaltenart.Betrag).Namen;
            // Candidates are matched on the shortened key and exclude columns already held by
            // another type.
            var kandidaten = Enumerable.Range(0, normal.Count).Where(i => betragNamen.Contains(Gekuerzt(normal[i])) && !zuordnung.Any(e => e.Key != Spaltenart.Betrag && e.Value == i)).ToList();

            // Die aktuellere von zwei gleich benannten Betragsspalten, also die höchste enthaltene Jahreszahl
            if (kandidaten.Count > 1)
            {
                // The year is read from the raw header because the normalised key glues digits to
                // letters, where \b would not match.
                int Jahreszahl(int i)
                {
                    // Eine Jahreszahl wie „2026“ in „Mitgliederbeitrag 2026 CHF“ zeigt, welche Spalte die neuere ist
                    Match treffer = Regex.Match(kopf[i], @"\b(19|20)\d{2}\b");
                    return treffer is { Success: true } ? int.Parse(treffer.Value, CultureInfo.InvariantCulture) : 0;
                }

                // The sort is stable, so among equal years the leftmost candidate wins. If no
                // candidate has a year, the first-pass choice stays.
                int referenz = kandidaten.OrderByDescending(Jahreszahl).First();
                if (Jahreszahl(referenz) > 0)
                {
                    zuordnung[Spaltenart.Betrag] = referenz;
                }
            }
        }

        return zuordnung;
    }

    /// <summary>Entfernt angehängte Ziffern und Währungscodes sowie einen vorangestellten Währungscode, damit etwa „Beitrag 2026 CHF“ als „beitrag“ erkannt wird.</summary>
    private static string Gekuerzt(string n)
    {
        // Suffixes can be stacked, so digits and codes are stripped in turn: "beitrag2026chf"
        // loses "chf", then "2026", giving "beitrag".
        for (int durchlauf = 0; durchlauf < 3; durchlauf++)
        {
            n = n.TrimEnd('0', '1', '2', '3', '4', '5', '6', '7', '8', '9');
            foreach (string code in new[] { "inchf", "ineur", "infr", "chf", "eur", "fr" })
            {
                // At least three characters must remain, so a header that is only "chf" or "fr"
                // keeps its name and still counts as Betrag. The "in" forms come first so
                // "betraginfr" becomes "betrag".
                if (n.Length > code.Length + 2 && n.EndsWith(code, StringComparison.Ordinal))
                {
                    n = n[..^code.Length];
                    break;
                }
            }
        }

        // Only one leading code is removed, so "chfbetrag" becomes "betrag".
        foreach (string code in new[] { "chf", "eur" })
        {
            if (n.Length > code.Length + 2 && n.StartsWith(code, StringComparison.Ordinal))
            {
                n = n[code.Length..];
                break;
            }
        }

        return n;
    }

    /// <summary>Liest die Währung aus einer Kopfzeile, etwa „Betrag (CHF)“ oder „Offener Betrag in EUR“.</summary>
    public static Waehrung? WaehrungAusKopf(string kopf) => Texte.WaehrungImBetrag(kopf);

    /// <summary>Schreibt einen Spaltenschlüssel als lesbare Bezeichnung für die Anzeige.</summary>
    public static string Beschreibung(Spaltenart art) => art switch
    {
        Spaltenart.PlzOrt => "PLZ und Ort",
        Spaltenart.Plz => "PLZ",
        Spaltenart.Waehrung => "Währung",
        Spaltenart.Zusatz => "Adresszusatz",
        _ => art.ToString(),
    };

    /// <summary>
    /// Trennt die Strasse von der Hausnummer. „Chemin du Mollards 21F“ wird zu Strasse „Chemin du Mollards“ und Nummer „21F“.
    /// Fehlt die Nummer, bleibt die Strasse unverändert und die Nummer leer.
    /// </summary>
    public static (string Strasse, string Nummer) StrasseTrennen(string text)
    {
        Match treffer = StrasseMitNummer().Match(text.Trim());
        if (!treffer.Success)
        {
            return (text.Trim(), "");
        }
        // A comma before the number, as in "Hauptstrasse, 5", is dropped from the street.
        return (treffer.Groups[1].Value.Trim().TrimEnd(','), treffer.Groups[2].Value.Trim());
    }

    /// <summary>Trennt PLZ, Ort und ein vorangestelltes Länderkürzel; „1630 Bulle“ wird zu PLZ „1630“, Ort „Bulle“ und ohne Landesteil.</summary>
    public static (string Plz, string Ort, string? Land) PlzOrtTrennen(string text)
    {
        Match treffer = PlzUndOrt().Match(text.Trim());
        if (!treffer.Success)
        {
            // Without a recognisable postcode, the whole text is taken as the town and the country
            // stays null.
            return ("", text.Trim(), null);
        }

        // Ein Kürzel wie „D-“ oder „FL-“ vor der PLZ wird zum Ländercode
        string? land = treffer.Groups[1].Success ? Laender.Normalisiert(treffer.Groups[1].Value) : null;
        return (treffer.Groups[2].Value, treffer.Groups[3].Value.Trim(), land);
    }

    /// <summary>
    /// The street part must contain a non-digit, and the number is the last token: "12", "12a", "12
    /// b", "12-14" or "3/5b".
    /// </summary>
    [GeneratedRegex(@"^(.*?[^\d\s].*?)\s+(\d+\s?[a-zA-Z]?(?:[-/]\d+[a-zA-Z]?)?)$")]
    private static partial Regex StrasseMitNummer();

    /// <summary>
    /// This takes an optional one- or two-letter prefix with a dash or space, then a four- or
    /// five-digit postcode. "D-78462 Konstanz" gives "78462", "Konstanz" and "DE".
    /// </summary>
    [GeneratedRegex(@"^(?:([A-Za-z]{1,2})[-\s])?(\d{4,5})\s+(.+)$")]
    private static partial Regex PlzUndOrt();
}
