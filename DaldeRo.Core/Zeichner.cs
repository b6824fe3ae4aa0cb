/*
 * Draws a Swiss QR bill with the Codecrete SwissQRBill generator and, for A4MitBrief, a cover
 * letter on the same canvas above it. It also supplies the text helpers that the layout relies on.
 * Positions are millimetres measured up from the bottom edge of an A4 page, so each printed line
 * lowers a running y. Every printed string passes through Druckbar, and long text is broken to
 * width by Umbrechen. Text that overflows is cut off, and the drawing still completes; the boolean
 * result only reports the overflow.
 */
using System.Globalization;
using System.Text;
using Codecrete.SwissQRBill.Generator;
using Codecrete.SwissQRBill.Generator.Canvas;

namespace DaldeRo.Core;

/// <summary>
/// Zeichnet eine Swiss-QR-Rechnung und, im Format A4 mit Brief, den zugehörigen Begleitbrief.
/// </summary>
public static class Zeichner
{
    /// <summary>
    /// Left margin; with Textbreite at 170 the text ends 20 mm before the right edge of the 210 mm
    /// page.
    /// </summary>
    private const double Rand = 20;
    private const double Textbreite = 170;
    private const double AdressfeldLinks = 118;
    /// <summary>
    /// Lowest baseline allowed for body text, which keeps it above the 105 mm payment part at the
    /// foot of the page.
    /// </summary>
    private const double BriefUnten = 117;
    private const double AdressfeldBreite = 78;
    /// <summary>
    /// Address window lines stop once their baseline would fall more than 81 mm below the top edge,
    /// that is below y = 216.
    /// </summary>
    private const double AdressfeldUnten = 81;

    /// <summary>Zeichnet Rechnung und Brief in dasselbe Blatt. Gibt false zurück, wenn der Text zu lang war.</summary>
    public static bool Zeichne(ICanvas c, Rechnung r, Ausgabeformat format, Brief? brief, IReadOnlyDictionary<string, string>? werte = null)
    {
        Bill bill = QrRechnung.Bereinigt(QrRechnung.AlsBill(r, format));
        var passt = true;
        if (format == Ausgabeformat.A4MitBrief)
        {
            // A missing Brief is replaced by a default one. The letter is drawn before the bill,
            // and the bill is drawn even when the letter overflowed.
            passt = BriefZeichnen(c, r, brief ?? new Brief(), werte);
        }
        QRBill.Draw(bill, c);
        return passt;
    }

    private static bool BriefZeichnen(ICanvas c, Rechnung r, Brief brief, IReadOnlyDictionary<string, string>? werte)
    {
        const double hoehe = 297;
        bool passt = true;

        // Empfängeradresse oben links.
        Adresse e = r.Empfaenger;
        // The sender block starts 18 mm below the top at 9 pt. The name is printed first, which is
        // why AdressZeilen is called without it.
        double y = hoehe - 18;
        c.PutText(Zeile(e.Name), Rand, y, 9, false);
        foreach (string zeile in AdressZeilen(e, false))
        {
            y -= c.LineHeight(9);
            c.PutText(Zeile(zeile), Rand, y, 9, false);
        }

        // Zahleradresse im Adressfeld.
        Adresse? z = r.Zahler;
        if (z is not null && !z.IstLeer)
        {
            y = hoehe - 52;
            foreach (string raw in AdressZeilen(z, true))
            {
                foreach (string zeile in Umbrechen(c, Zeile(raw), AdressfeldBreite, 10, false))
                {
                    // The check comes before drawing. The break only leaves the inner loop, but y
                    // no longer moves, so every later address line fails the same check and the
                    // rest of the address is dropped.
                    if (y < hoehe - AdressfeldUnten)
                    {
                        passt = false;
                        break;
                    }
                    c.PutText(zeile, AdressfeldLinks, y, 10, false);
                    y -= c.LineHeight(10);
                }
            }
        }

        // Ort und Datum, Betreff, Text.
        CultureInfo kult = Kultur(r.Sprache);
        DateOnly datum = brief.Datum ?? DateOnly.FromDateTime(DateTime.Today);
        // German and Romansh put a dot after the day number; the other languages leave it out.
        // Month names come from the chosen culture.
        string datumText = datum.ToString(r.Sprache == Sprache.Deutsch || r.Sprache == Sprache.Raetoromanisch ? "d. MMMM yyyy" : "d MMMM yyyy", kult);
        string kopf = string.IsNullOrWhiteSpace(brief.Ort) ? datumText : brief.Ort.Trim() + ", " + datumText;
        y = hoehe - 95;
        c.PutText(Zeile(kopf), Rand, y, 10, false);

        y = hoehe - 107;
        string betreff = Zeile(Platzhalter.Ersetze(brief.Betreff, r, werte));
        if (betreff.Length > 0)
        {
            List<string> zeilen = Umbrechen(c, betreff, Textbreite, 13, false);
            // The 13 pt subject is cut to its first two lines, and the letter is flagged as too
            // long.
            if (zeilen.Count > 2)
            {
                passt = false;
                zeilen = zeilen.Take(2).ToList();
            }
            foreach (string zeile in zeilen)
            {
                c.PutText(zeile, Rand, y, 13, false);
                y -= c.LineHeight(13) * 1.15;
            }
            y -= 3;
        }

        const int schrift = 10;
        double zeilenhoehe = c.LineHeight(schrift) * 1.3;
        // Druckbar runs before the split, so vertical tabs, form feeds and Unicode separators also
        // end paragraphs. Zeile is not used here because it would join the lines.
        foreach (string absatz in Druckbar(Platzhalter.Ersetze(brief.Text, r, werte)).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (absatz.Trim().Length == 0)
            {
                y -= zeilenhoehe * 0.6;
                continue;
            }
            foreach (string zeile in Umbrechen(c, absatz.TrimEnd(), Textbreite, schrift, false))
            {
                // Unlike the subject and address, body overflow stops drawing at once and drops
                // all remaining text.
                if (y < BriefUnten)
                {
                    return false;
                }
                c.PutText(zeile, Rand, y, schrift, false);
                y -= zeilenhoehe;
            }
        }
        return passt;
    }

    /// <summary>Adresszeilen, wie sie auch auf dem Brief stehen – aber ohne Koordinaten.</summary>
    public static IEnumerable<string> AdressZeilen(Adresse a, bool mitName)
    {
        if (mitName && !string.IsNullOrWhiteSpace(a.Name))
        {
            yield return a.Name.Trim();
        }
        // Street and house number share one line. Either may be null, and an empty result is
        // skipped.
        string strasse = (a.Strasse?.Trim() + " " + a.Hausnummer?.Trim()).Trim();
        if (strasse.Length > 0)
        {
            yield return strasse;
        }
        string land = Laender.Normalisiert(a.Land);
        string ortzeile = (Texte.PlzBereinigt(a.Plz) + " " + a.Ort?.Trim()).Trim();
        if (ortzeile.Length > 0)
        {
            yield return ortzeile;
        }
        // A Swiss address gets no country line; any other code is printed through Laender.Name.
        if (land.Length > 0 && land != "CH")
        {
            yield return Laender.Name(land);
        }
    }

    /// <summary>Bricht an Wortgrenzen um, notfalls in die Breite passende Stücke eines überlangen Worts.</summary>
    public static List<string> Umbrechen(ICanvas c, string text, double breite, int schrift, bool fett)
    {
        var zeilen = new List<string>();
        var zeile = new StringBuilder();
        // Splitting on single spaces turns runs of spaces into empty words, which put their spaces
        // back through probe. Empty text gives an empty list.
        foreach (string wort in text.Split(' '))
        {
            string probe = zeile.Length == 0 ? wort : zeile + " " + wort;
            if (c.TextWidth(probe, schrift, fett) <= breite)
            {
                zeile.Clear().Append(probe);
                continue;
            }
            // An overlong word first flushes the current line and is then cut into the longest
            // prefixes that fit. A prefix never shrinks below one character, so a single too-wide
            // character is still placed.
            if (zeile.Length > 0)
            {
                zeilen.Add(zeile.ToString());
                zeile.Clear();
            }
            var rest = wort;
            while (rest.Length > 1 && c.TextWidth(rest, schrift, fett) > breite)
            {
                int n = rest.Length - 1;
                while (n > 1 && c.TextWidth(rest[..n], schrift, fett) > breite)
                {
                    n--;
                }
                zeilen.Add(rest[..n]);
                rest = rest[n..];
            }
            // The last fragment stays open, so following words may join it. For example, if
            // exactly ten characters fit, a 25-character word gives two full lines and starts the
            // next line with its last five characters.
            zeile.Append(rest);
        }
        if (zeile.Length > 0)
        {
            zeilen.Add(zeile.ToString());
        }
        return zeilen;
    }

    private static CultureInfo Kultur(Sprache s)
    {
        try
        {
            return CultureInfo.GetCultureInfo(s switch
            {
                Sprache.Franzoesisch => "fr-CH",
                Sprache.Italienisch => "it-CH",
                Sprache.Raetoromanisch => "rm-CH",
                Sprache.Englisch => "en-GB",
                _ => "de-CH",
            });
        }
        catch (CultureNotFoundException)
        {
            // If the runtime lacks the culture, dates fall back to invariant month names.
            return CultureInfo.InvariantCulture;
        }
    }

    /// <summary>Macht einen Text für den PDF-Schriftsatz druckbar und fasst ihn in eine Zeile.</summary>
    public static string Zeile(string text) => Texte.EineZeile(Druckbar(text));

    /// <summary>Im Text vorkommende, nicht für den Schriftsatz taugliche Zeichen – ohne Duplikate, Zeilenumbruch bleibt unberührt.</summary>
    public static IReadOnlyList<string> NichtDruckbar(string text)
    {
        var gefunden = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return gefunden;
        }
        // FormC normalisation and rune enumeration match Druckbar. A character is reported only
        // when Druckbar turns it into "?"; a "?" in the text itself is printable.
        foreach (Rune r in text.Normalize(NormalizationForm.FormC).EnumerateRunes())
        {
            string zeichen = r.ToString();
            if (zeichen != "?" && Druckbar(zeichen) == "?" && !gefunden.Contains(zeichen))
            {
                gefunden.Add(zeichen);
            }
        }
        return gefunden;
    }

    public static string Druckbar(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return "";
        }
        var sb = new StringBuilder(text.Length);
        // FormC joins a letter and its combining mark into one code point before the check. Runes
        // keep surrogate pairs together, so an emoji yields a single question mark.
        foreach (Rune r in text.Normalize(NormalizationForm.FormC).EnumerateRunes())
        {
            switch (r.Value)
            {
                case '\n':
                case '\r':
                    sb.Append((char)r.Value);
                    break;
                // Vertikaler Tabulator, Seitenvorschub, NEL sowie Zeilen- und Absatztrenner werden zu Zeilenumbrüchen.
                case 0x0B or 0x0C or 0x85 or 0x2028 or 0x2029:
                    sb.Append('\n');
                    break;
                case '‹' or '›':
                    sb.Append('\'');
                    break;
                case 'ÿ':
                    sb.Append('y');
                    break;
                // Tabs and figure, thin and narrow no-break spaces become plain spaces.
                case '\t' or '\u2007' or '\u2009' or '\u202F':
                    sb.Append(' ');
                    break;
                // Typographische Anführungszeichen, Striche und Auslassungspunkte werden durch ASCII ersetzt.
                case '‘' or '’' or '‚' or '′':
                    sb.Append('\'');
                    break;
                case '“' or '”' or '„' or '″':
                    sb.Append('"');
                    break;
                case '‐' or '‑' or '–' or '—' or '•' or '−':
                    sb.Append('-');
                    break;
                case '…':
                    sb.Append("...");
                    break;
                case '\u00AD':
                    break;
                // Zero-width spaces, joiners and the byte order mark are dropped.
                case 0x200B or 0x200C or 0x200D or 0xFEFF:
                    break;
                default:
                    // Any other character is kept only if Texte.IstErlaubt accepts it; otherwise
                    // it becomes a question mark.
                    sb.Append(Texte.IstErlaubt(r) ? r.ToString() : "?");
                    break;
            }
        }
        return sb.ToString();
    }
}
