/*
 * Turns an imported table and a template invoice into one SerienZeile per row, reports column and
 * setting problems as sentences, writes an xlsx control list and builds PDF file names.
 * Aufbereiten maps the headers to column kinds once through Spalten.Zuordnen. It then fills each
 * row's payer, currency, amount and reference on a copy of the template and collects hints from
 * parsing and from Pruefung. Finally it marks duplicate references and addresses across the whole
 * list. Kontrollliste takes those rows plus the set of row numbers whose invoices were actually
 * created, and leaves the invoice columns empty for all others.
 */
using System.Globalization;

namespace DaldeRo.Core;

/// Die Liste in die Rechnungen verwandeln: Spalten zuordnen, Kennung für die Referenz,
/// doppelte Zeilen finden. Nichts landet auf der Platte, das kommt vom Aufrufer.
public static class Serie
{
    /// Eine Zeile pro Person. Referenzen, die nicht in der Liste stehen, werden aus der Kennung
    /// (Stichtag, Kennung der Tabelle oder deren Inhalt) und der laufenden Nummer gebildet.
    public static List<SerienZeile> Aufbereiten(Tabelle t, Rechnung vorlage, DateOnly? stichtag = null)
    {
        var sp = Spalten.Zuordnen(t.Kopf);
        // Order of precedence: a given cutoff day written as eight digits (year, month, day), else
        // the table's own Kennung, else one computed from its content.
        var kennung = stichtag is { } tag ? $"{tag:yyyyMMdd}" : t.Kennung.Length != 0 ? t.Kennung : t.InhaltKennung();
        var liste = new List<SerienZeile>();
        for (var index = 0; index < t.Zeilen.Count; index++)
        {
            var (nummer, werte) = t.Zeilen[index];
            // Returns the cell for a column kind flattened to one line, or "" when that kind has
            // no column or the row is shorter than the header.
            string W(Spaltenart a) => sp.TryGetValue(a, out var k) && k < werte.Count ? Texte.EineZeile(werte[k]) : "";
            var m = new List<Hinweis>();
            // Der Zahler: Vor- und Nachname (oder Name), dazu die Firma, soweit vorhanden.
            var person = $"{W(Spaltenart.Vorname)} {(W(Spaltenart.Nachname) is { Length: > 0 } nn ? nn : W(Spaltenart.Name))}".Trim();
            // A row with only a Name column and neither first nor last name still gets a person.
            if (person.Length == 0) person = W(Spaltenart.Name);
            var firma = W(Spaltenart.Firma);
            // Company is appended only when it adds something, e.g. person "Anna Muster" and
            // company "Muster AG" give "Anna Muster, Muster AG"; a row with only a company uses it
            // alone.
            var name = person == "" ? firma : firma.Length == 0 || firma == person ? person : person + ", " + firma;
            var strasse = W(Spaltenart.Strasse);
            var nr = W(Spaltenart.Hausnummer);
            // Zusatz: kommt zum Namen, ausser er enthält die Strasse mit Nummer.
            var zusatz = W(Spaltenart.Zusatz);
            if (zusatz.Length > 0)
            {
                // The swap happens only when neither the Hausnummer column nor the street holds a
                // number but the Zusatz does; the former street text then becomes the Zusatz and
                // is appended to the name on the next line.
                if (nr.Length == 0 && Spalten.StrasseTrennen(strasse).Nummer.Length == 0 && Spalten.StrasseTrennen(zusatz).Nummer.Length > 0)
                    (strasse, zusatz) = (zusatz, strasse);   // die Hausnummer steht im Zusatz
                if (zusatz.Length > 0) name = name.Length == 0 ? zusatz : name + ", " + zusatz;
            }
            // «Hauptstr. 9» in einer Spalte: die Hausnummer wird abgetrennt.
            if (nr.Length == 0 && strasse.Length > 0)
                (strasse, nr) = Spalten.StrasseTrennen(strasse);
            var plz = W(Spaltenart.Plz);
            var ort = W(Spaltenart.Ort);
            var land = W(Spaltenart.Land);
            // «PLZ Ort» in einer Spalte: so steht es in vielen Adress-Exporten.
            if (sp.ContainsKey(Spaltenart.PlzOrt) && (plz.Length == 0 || ort.Length == 0))
            {
                var (p, o, l) = Spalten.PlzOrtTrennen(W(Spaltenart.PlzOrt));
                if (plz.Length == 0) plz = p;
                if (ort.Length == 0) ort = o;
                if (land.Length == 0 && l is { }) land = l;
            }
            // Country is taken from the postcode when possible and otherwise defaults to "CH".
            if (land.Length == 0 && Texte.PlzLand(plz) is { } amtsLand) land = amtsLand;
            if (land.Length == 0) land = "CH";
            // A currency named in the amount column's header applies to every row, else the
            // template's currency is used.
            var waehrung = sp.TryGetValue(Spaltenart.Betrag, out var betragsSpalte) ? Spalten.WaehrungAusKopf(t.Kopf[betragsSpalte]) : null;
            var rechnungsWaehrung = waehrung ?? vorlage.Waehrung;
            // A currency column overrides per row; an unreadable value leaves the previous
            // currency in place and adds a hint.
            if (W(Spaltenart.Waehrung) is { Length: > 0 } ws)
            {
                if (Texte.WaehrungLesen(ws) is { } w) rechnungsWaehrung = w;
                else m.Add(new Hinweis("Waehrung", $"«{ws}» ist keine erlaubte Währung. Erlaubt sind CHF und EUR."));
            }
            var betrag = vorlage.Betrag;
            var ohneRechnung = false;
            // Without an amount column, every row keeps the template amount, which may itself be
            // null for an open amount.
            if (sp.ContainsKey(Spaltenart.Betrag))
            {
                var roh = W(Spaltenart.Betrag);
                // Text recognised by Texte.IstOffen means an open amount, so null with no hint.
                if (Texte.IstOffen(roh)) betrag = null;
                else if (roh.Length == 0) { betrag = null; m.Add(new Hinweis("Betrag", "Der Betrag fehlt. Schreib ihn in die Zelle, «0» für keine Rechnung oder «offen» für einen offenen Betrag.")); }
                else
                {
                    try
                    {
                        betrag = Texte.BetragLesen(roh);
                        // Zero is a valid entry meaning no invoice for this row, not an error.
                        if (betrag == 0) ohneRechnung = true;
                        if (Texte.WaehrungImBetrag(roh) is { } inTabelle && inTabelle != rechnungsWaehrung)
                            m.Add(new Hinweis("Betrag", $"In der Zelle steht {inTabelle}, die Rechnung wäre aber in {rechnungsWaehrung}. Nimm eine Spalte «Währung» oder lass {inTabelle} in der Zelle weg."));
                    }
                    catch (FormatException e) { betrag = null; m.Add(new Hinweis("Betrag", e.Message)); }
                }
            }
            var mitteilung = W(Spaltenart.Mitteilung) is { Length: > 0 } s ? s : vorlage.Mitteilung;
            var referenz = ReferenzFuer(vorlage.ReferenzArt, W(Spaltenart.Referenz), W(Spaltenart.Nummer), kennung, index + 1);
            var rechnung = vorlage with
            {
                Zahler = new Adresse { Name = name, Strasse = strasse, Hausnummer = nr, Plz = plz, Ort = ort, Land = land },
                Betrag = betrag,
                Waehrung = rechnungsWaehrung,
                Mitteilung = mitteilung,
                Referenz = referenz,
            };
            var werteZeile = t.Werte(index);
            // An empty payer yields only the address hint and skips Pruefung.
            if (rechnung.Zahler.IstLeer) m.Add(new Hinweis("Zahler.Name", "Die Zeile hat keine Adresse."));
            // Ist der Betrag schon bemängelt, wird ohne Betrag geprüft.
            else if (!m.Any(h => h.Feld == "Betrag"))
                m.AddRange(Pruefung.Pruefe(ohneRechnung ? rechnung with { Betrag = null } : rechnung));
            else
                m.AddRange(Pruefung.Pruefe(rechnung with { Betrag = null }));
            // Keeps the table's own row number, which the duplicate hints and Kontrollliste refer
            // to.
            liste.Add(new SerienZeile(nummer, rechnung, m, werteZeile) { OhneRechnung = ohneRechnung });
        }
        // Doppelte Referenzen und doppelte Adressen: jede betroffene Zeile bekommt einen Hinweis.
        void Doppelt(IEnumerable<IGrouping<string, SerienZeile>> gruppen, Func<string, string> text)
        {
            // Only groups with two or more rows matter; every member gets the same text listing
            // all of their row numbers, e.g. "Zeilen 4, 9".
            foreach (var g in gruppen.Where(g => g.Count() > 1))
            {
                var zeilen = string.Join(", ", g.Select(z => z.Zeile));
                foreach (var z in g)
                {
                    var i = liste.IndexOf(z);
                    // The row is replaced in the list by a copy made with `with`, adding one hint
                    // to its existing ones.
                    liste[i] = liste[i] with
                    {
                        Hinweise = [.. liste[i].Hinweise, new Hinweis("Allgemein", text(zeilen))],
                    };
                }
            }
        }
        // Rows without an invoice, without a reference kind or with an empty reference are left
        // out of the comparison.
        Doppelt(liste.Where(z => !z.OhneRechnung && z.Rechnung.ReferenzArt != ReferenzArt.Ohne && z.Rechnung.Referenz.Length > 0).GroupBy(z => z.Rechnung.Referenz),
            zeilen => $"Diese Referenz kommt in der Liste mehrmals vor (Zeilen {zeilen}). Jede Rechnung braucht eine eigene Nummer.");
        // Addresses are compared on a normalised key of name, street with number and postcode;
        // town and country do not count.
        Doppelt(liste.Where(z => !z.OhneRechnung && z.Rechnung.Zahler is { } a && !a.IstLeer)
                     .GroupBy(z => Spalten.Normalisiert($"{z.Rechnung.Zahler.Name}|{z.Rechnung.Zahler.Strasse}{z.Rechnung.Zahler.Hausnummer}|{z.Rechnung.Zahler.Plz}")),
            zeilen => $"Diese Person steht mit derselben Adresse mehrmals in der Liste (Zeilen {zeilen}). Lösch die doppelte Zeile, sonst bekommt sie zwei Rechnungen.");
        return liste;
    }

    /// Was bei den Spalten und Einstellungen nicht rund läuft, als kurze Sätze.
    public static IReadOnlyList<string> Hinweise(Tabelle t, Rechnung vorlage)
    {
        var sp = Spalten.Zuordnen(t.Kopf);
        // Starts from the table's own hints and adds the ones about columns and settings.
        var liste = new List<string>(t.Hinweise);
        if (!sp.ContainsKey(Spaltenart.Betrag)) liste.Add(vorlage.Betrag is { } b
            ? $"Keine Spalte für den Betrag erkannt: Alle bekommen {vorlage.Waehrung} {Texte.BetragFormatiert(b)} aus dem Feld Betrag."
            : "Keine Spalte für den Betrag erkannt und das Feld Betrag ist leer: Alle Rechnungen haben einen offenen Betrag.");
        if (vorlage.ReferenzArt == ReferenzArt.Ohne && sp.ContainsKey(Spaltenart.Referenz)) liste.Add($"Die Spalte «{t.Kopf[sp[Spaltenart.Referenz]]}» wird nicht verwendet, weil bei Referenz «Ohne» gewählt ist.");
        // Unused means a non-empty header whose column index no column kind was mapped to.
        var unbenutzt = t.Kopf.Select((k, i) => (k, i)).Where(x => x.k.Length > 0 && !sp.ContainsValue(x.i)).Select(x => $"«{x.k}»").ToList();
        // At most eight names are listed, with an ellipsis when there are more; the example
        // placeholder is the first unused header in braces, found again by matching its quoted
        // form.
        if (unbenutzt.Count > 0) liste.Add($"Nicht verwendet: {string.Join(", ", unbenutzt.Take(8))}{(unbenutzt.Count > 8 ? " …" : "")}. Sie bleiben in der Kontrollliste und lassen sich im Brief als Platzhalter einsetzen, z. B. {{{t.Kopf[t.Kopf.ToList().FindIndex(k => "«" + k + "»" == unbenutzt[0])]}}}.");
        return liste;
    }

    /// <summary>
    /// Precedence: none for kind Ohne, then the reference column, then the number column, then the
    /// table's identifier plus the running number padded to four digits (identifier "ABC" and row 7
    /// give "ABC0007"); each is completed for the chosen kind by
    /// Pruefziffern.ReferenzVervollstaendigt.
    /// </summary>
    private static string ReferenzFuer(ReferenzArt art, string ausListe, string nummer, string kennung, int laufnummer)
    {
        if (art == ReferenzArt.Ohne) return "";
        if (ausListe.Length > 0) return Pruefziffern.ReferenzVervollstaendigt(ausListe, art);
        if (nummer.Length > 0) return Pruefziffern.ReferenzVervollstaendigt(nummer, art);
        return Pruefziffern.ReferenzVervollstaendigt($"{kennung}{laufnummer:0000}", art);
    }

    /// Die Kontrollliste für die Serie: die Zeilen der Tabelle, dazu Rechnungsbetrag, Währung,
    /// Referenz, eine leere Spalte «Bezahlt am» und der Grund, wenn keine Rechnung erstellt wurde.
    public static byte[] Kontrollliste(Tabelle t, IReadOnlyList<SerienZeile> serie, IReadOnlySet<int> erstellt)
    {
        // Row numbers in serie must be unique, because ToDictionary throws on a repeated key.
        var nachNummer = serie.ToDictionary(z => z.Zeile);
        var mitReferenz = serie.Any(z => z.Rechnung.ReferenzArt != ReferenzArt.Ohne);
        var waehrungen = serie.Where(z => erstellt.Contains(z.Zeile)).Select(z => z.Rechnung.Waehrung).Distinct().ToList();
        // With exactly one currency among created invoices it goes into the header; with several
        // or none an extra currency column is added.
        var waehrung = waehrungen.Count == 1 ? waehrungen[0].ToString() : null;   // in der Überschrift, nicht bei jeder Rechnung
        // The hint column appears only when some table row has no created invoice.
        var mitHinweis = t.Zeilen.Any(z => !erstellt.Contains(z.Zeile));     // erst wenn es einen gibt
        var kopf = t.Kopf.ToList();
        // Header and rows are padded to the widest of the two, so the added columns line up.
        var anzahl = Math.Max(kopf.Count, t.Zeilen.Count == 0 ? 0 : t.Zeilen.Max(z => z.Werte.Count));
        while (kopf.Count < anzahl) kopf.Add("");
        // Index of the first added column, passed on to Tabellen.XlsxSchreiben.
        var vermerk = kopf.Count;
        kopf.Add(waehrung is { } ? $"Rechnungsbetrag {waehrung}" : "Rechnungsbetrag");
        if (waehrung is null) kopf.Add("Währung Rechnung");
        if (mitReferenz) kopf.Add("Zahlteil-Referenz");
        kopf.Add("Bezahlt am");
        if (mitHinweis) kopf.Add("Hinweis");
        var zeilen = new List<IReadOnlyList<string>>();
        foreach (var (nummer, werte) in t.Zeilen)
        {
            // Null cells become empty strings.
            var zeile = werte.Select(w => w ?? "").ToList();
            while (zeile.Count < anzahl) zeile.Add("");
            nachNummer.TryGetValue(nummer, out var sz);
            var wurde = sz is { } && erstellt.Contains(nummer);
            var r = sz?.Rechnung;
            // Amounts use two decimals with a dot regardless of culture, e.g. 12.5 becomes
            // "12.50"; an open amount shows "offen".
            zeile.Add(wurde ? r!.Betrag is { } b ? b.ToString("0.00", CultureInfo.InvariantCulture) : "offen" : "");   // leer, solange noch nicht erstellt
            if (waehrung is null) zeile.Add(wurde ? r!.Waehrung.ToString() : "");
            if (mitReferenz) zeile.Add(wurde && r!.ReferenzArt != ReferenzArt.Ohne ? r.Referenz : "");
            zeile.Add("");                                 // für die Hand
            // The reason is "Betrag 0." for a zero amount without hints, otherwise the first
            // hint's text, and the fallback text when the row has no entry or no hints.
            if (mitHinweis) zeile.Add(wurde ? "" : "Keine Rechnung: " + (sz is { OhneRechnung: true, Hinweise.Count: 0 } ? "Betrag 0." : sz?.Hinweise.FirstOrDefault()?.Text ?? "beim Erstellen gescheitert."));
            zeilen.Add(zeile);
        }
        return Tabellen.XlsxSchreiben(kopf, zeilen, "Kontrollliste", [vermerk]);
    }

    /// Dateiname für den Brief: «001 Name.pdf». Mindestens drei Stellen für die Nummer.
    public static string Dateiname(int lauf, string name, int stellen)
    {
        // Control characters, characters the platform forbids in file names and a fixed set of
        // further ones are replaced by spaces, so a name is accepted on any system.
        var sauber = new string(name.Select(c => char.IsControl(c) || Path.GetInvalidFileNameChars().Contains(c)
            || c is '/' or '\\' or ':' or '*' or '?' or '"' or '<' or '>' or '|' ? ' ' : c).ToArray()).Trim();
        while (sauber.Contains("  ")) sauber = sauber.Replace("  ", " ");
        // The name part is cut to 60 characters and trimmed again.
        if (sauber.Length > 60) sauber = sauber[..60].Trim();
        // The number gets at least three digits or as many as stellen asks for, e.g. lauf 7 with
        // stellen 2 gives "007 Name.pdf" and with stellen 4 gives "0007 Name.pdf".
        return $"{lauf.ToString(new string('0', Math.Max(3, stellen)), CultureInfo.InvariantCulture)} {sauber}.pdf".Replace("  ", " ");
    }
}
