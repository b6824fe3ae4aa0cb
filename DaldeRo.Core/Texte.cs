using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace DaldeRo.Core;

/// <summary>
/// Text so vorbereiten, dass er auf den Einzahlungsschein passt — und melden,
/// wo das nicht geht, statt Buchstaben stillschweigend wegzulassen.
///
/// Im Zahlteil ist nur erweiterter Latin‑Text erlaubt.
/// </summary>
public static class Texte
{
    /// <summary>Zeichen, die auf den Schein dürfen: Basic Latin, Latin‑1 bis U+00FE, Latin Extended‑A, U+0218–U+021B und das Euro‑Zeichen.</summary>
    public static bool IstErlaubt(Rune r)
    {
        // Values are whole code points, so a character outside the BMP is tested once rather than
        // as two surrogate halves. The second range stops at 0xFE, so U+00FF is refused.
        var c = r.Value;
        return (c is >= 0x20 and <= 0x7E)
            || (c is >= 0xA0 and <= 0xFE)
            || (c is >= 0x100 and <= 0x17F)
            || (c is >= 0x218 and <= 0x21B)
            || c == 0x20AC;
    }

    /// <summary>Die Zeichen, die drin stehen, aber nicht aufs Blatt gehören — in der Reihenfolge des Auftretens, ohne Wiederholungen.</summary>
    public static IReadOnlyList<string> UnerlaubteZeichen(string text)
    {
        // Duplicates are compared as rune strings. The list is searched linearly, which keeps the
        // order of first occurrence.
        var liste = new List<string>();
        foreach (var r in text.EnumerateRunes())
        {
            if (!IstErlaubt(r) && !liste.Contains(r.ToString()))
                liste.Add(r.ToString());
        }
        return liste;
    }

    /// <summary>
    /// Aufs Blatt übertragen: gekrümmte Anführungszeichen kommen als gerade raus, Striche
    /// werden Bindestriche, Auslassungszeichen drei Punkte, Tabulatoren, Zeilenumbrüche und
    /// schmale Leerzeichen ein Leerzeichen, unsichtbare Zeichen fallen weg. Doppelte
    /// Leerzeichen werden zu einem.
    /// </summary>
    public static string Bereinigt(string text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        // FormC runs first so that a letter plus a combining accent becomes one precomposed
        // character inside the allowed range. Without it, the combining mark alone would count as
        // forbidden.
        foreach (var r in text.Normalize(NormalizationForm.FormC).EnumerateRunes())
        {
            sb.Append(r.Value switch
            {
                '‘' or '’' or '‚' or '′' => "'",
                '“' or '”' or '„' or '″' => "\"",
                '‐' or '‑' or '–' or '—' or '−' => "-",
                '…' => "...",
                '\t' or '\r' or '\n' or '\u2007' or '\u2009' or '\u202F' => " ",
                '\u00AD' or '\u200B' or '\u200C' or '\u200D' or '\uFEFF' => "",
                _ => r.ToString(),
            });
        }
        // Tabs and breaks are already spaces here, so one collapse covers them. The loop repeats
        // until no pair remains: four spaces become two, then one.
        var s = sb.ToString();
        while (s.Contains("  ", StringComparison.Ordinal)) s = s.Replace("  ", " ", StringComparison.Ordinal);
        return s.Trim();
    }

    /// <summary>
    /// On‑screen‑Felder (Empfänger, Zahler) bleiben eine Zeile: Zeilenumbrüche,
    /// Zeilen‑ und Absatztrenner sowie Tabulatoren werden zu Leerzeichen.
    /// </summary>
    public static string EineZeile(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        var s = text
            .Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ')
            .Replace('\u2028', ' ').Replace('\u2029', ' ');
        while (s.Contains("  ", StringComparison.Ordinal)) s = s.Replace("  ", " ", StringComparison.Ordinal);
        return s.Trim();
    }

    /// <summary>„Offen" in den Sprachen des Scheins — steht der Betrag in der Datei so drin,
    /// wird der Schein ohne Betrag gedruckt.</summary>
    public static bool IstOffen(string? text) => EineZeile(text).ToLowerInvariant()
        is "offen" or "open" or "ouvert" or "aperto";

    /// <summary>
    /// Eine Währung, wie man sie schreibt — Abkürzung oder Langform. Null, wenn sie
    /// nicht erkannt wird.
    /// </summary>
    public static Waehrung? WaehrungLesen(string? text)
    {
        // The trailing dot is dropped so that "Fr." and "CHF." match. Empty or null input yields
        // null.
        var wort = EineZeile(text).ToLowerInvariant().TrimEnd('.');
        return wort switch
        {
            "chf" or "sfr" or "fr" or "franken" or "franken chf" => Waehrung.CHF,
            "eur" or "€" or "euro" or "euros" => Waehrung.EUR,
            _ => null
        };
    }

    /// <summary>Die Postleitzahl, wie sie aufs Blatt gehört — ohne vorangestellten Ländercode (CH-8004 wird 8004).</summary>
    public static string PlzBereinigt(string? plz)
    {
        var bereinigt = Bereinigt(plz);
        // Accepts 1–3 letters, an optional hyphen and 3–6 digits: "CH-8004" and "CH 8004" both
        // give "8004". Any other shape is returned cleaned but otherwise as typed.
        var m = Regex.Match(bereinigt, @"^[A-Za-z]{1,3}\s*-?\s*(\d{3,6})$");
        return m.Success ? m.Groups[1].Value : bereinigt;
    }

    /// <summary>Der Ländercode vor der Postleitzahl (CH-8004); null, wenn keiner dran ist
    /// oder er kein gültiges Land ergibt.</summary>
    public static string? PlzLand(string? plz)
    {
        // Same pattern as PlzBereinigt. An unknown letter code gives null rather than an invalid
        // country.
        var m = Regex.Match(Bereinigt(plz), @"^([A-Za-z]{1,3})\s*-?\s*\d{3,6}$");
        if (!m.Success) return null;
        var code = Laender.Normalisiert(m.Groups[1].Value);
        return Laender.IstGueltig(code) ? code : null;
    }

    /// <summary>
    /// Die Währung, wenn der Betrag selbst sie mitbringt („150 Franken", „440 Euro") — sonst null,
    /// dann gilt die Spalte darunter. Das Euro‑Zeichen allein genügt.
    /// </summary>
    public static Waehrung? WaehrungImBetrag(string? eingabe)
    {
        // Only the first match counts. "€" or a word starting with "eu" (any case) means EUR; chf,
        // sfr, fr and franken mean CHF.
        var m = WaehrungsWort.Match(EineZeile(eingabe));
        return !m.Success ? null
            : m.Value == "€" || m.Groups[1].Value.StartsWith("eu", StringComparison.OrdinalIgnoreCase) ? Waehrung.EUR
            : Waehrung.CHF;
    }

    /// <summary>Ein Währungswort (als ganzes Wort, Punkt dahinter erlaubt) oder das Euro‑Zeichen.</summary>
    private static readonly Regex WaehrungsWort = new(
        @"(?i)(?<![a-z])(chf|sfr|fr|franken|eur|euro|euros)(?![a-z])\.?|€",
        RegexOptions.Compiled);

    /// <summary>Einen Betrag lesen. Leer oder „offen" ergibt null. Alles, was sich nicht genau als Zahl mit höchstens zwei Nachkommastellen versteht, wird abgewiesen — ein mehrdeutiges 1.234 genauso wie eine Zahl mit drei Nachkommastellen.</summary>
    public static decimal? BetragLesen(string? eingabe)
    {
        var original = EineZeile(eingabe);
        // The message quotes the input after line joining, so the user sees what they typed.
        string Unsinn() => $"«{original}» ist kein Betrag. Schreib nur die Zahl, z. B. 150 oder 150.50.";
        if (original.Length == 0 || IstOffen(original)) return null;
        // Striche am Ende weg, z. B. 150.– oder 150.-
        var roh = WaehrungsWort.Replace(original, " ");
        // Removes a trailing dash run with an optional separator before it: "150.–" and "150,-"
        // become "150". Input that was only a currency or a dash ends up empty and is rejected.
        roh = Regex.Replace(roh, @"[.,]?\s*[-–—]+\s*$", "").Trim();
        if (roh.Length == 0) throw new FormatException(Unsinn());
        // Two dots with day/month/year shapes, like "12.03.2024", are rejected as a date. "1.50"
        // has a single dot and passes on.
        if (Regex.IsMatch(roh, @"^\d{1,2}\.\d{1,2}\.(\d{2}|\d{4})$"))
            throw new FormatException($"«{original}» ist ein Datum, kein Betrag. In Excel: Ist die Zelle als Datum formatiert? Stell sie auf «Zahl».");
        // The minus is taken off here and applied at the end, because the parse below allows no
        // sign.
        var negativ = roh.StartsWith('-');
        if (negativ) roh = roh[1..].TrimStart();
        // From here on, the text must start and end with a digit and may contain only digits,
        // dots, commas, apostrophes and the three kinds of space.
        if (!Regex.IsMatch(roh, @"^\d[\d.,'’ \u00A0\u202F]*$") || !char.IsAsciiDigit(roh[^1])) throw new FormatException(Unsinn());
        // 1.234 und 1,234 sind nicht eindeutig: tausend oder ein Betrag mit einer Stelle zu viel
        var tausend = Regex.Match(roh, @"^([1-9]\d{0,2})[.,](\d{3})$");
        if (tausend.Success)
            throw new FormatException($"«{original}» ist nicht eindeutig: {tausend.Groups[1].Value}{tausend.Groups[2].Value} oder {tausend.Groups[1].Value}.{tausend.Groups[2].Value[..2]}? Schreib tausend ohne Punkt, z. B. {tausend.Groups[1].Value}{tausend.Groups[2].Value}.");

        var nummer = roh;
        var nachkomma = "";
        // A final separator followed by 1–2 digits marks the decimals: "1'234.50" splits into
        // "1'234" and "50".
        var letzteTrennung = Regex.Match(roh, @"([.,])(\d{1,2})$");
        if (letzteTrennung.Success)
        {
            nummer = roh[..letzteTrennung.Index];
            nachkomma = letzteTrennung.Groups[2].Value;
            // The decimal sign must not also be used for grouping. "1.234.50" is rejected, while
            // "1,234.50" and "1.234,50" are accepted.
            if (nummer.Contains(letzteTrennung.Groups[1].Value[0])) throw new FormatException(Unsinn());
        }
        else if (Regex.IsMatch(roh, @"[.,]\d{3,}$") && !Regex.IsMatch(roh, @"^[1-9]\d{0,2}([.,'’ \u00A0\u202F]\d{3})+$"))
            throw new FormatException($"«{original}» hat zu viele Stellen nach dem Punkt. Ein Betrag hat höchstens zwei (Rappen oder Cent).");

        // Grouping must be 1–3 digits without a leading zero, then blocks of exactly three.
        // "12'34" and "0'500" fail.
        var teile = Regex.Split(nummer, @"[.,'’ \u00A0\u202F]");
        if (teile.Length > 1 && (!Regex.IsMatch(teile[0], @"^[1-9]\d{0,2}$") || teile.Skip(1).Any(g => !Regex.IsMatch(g, @"^\d{3}$"))))
            throw new FormatException(Unsinn());
        if (teile.Any(g => g.Length == 0)) throw new FormatException(Unsinn());

        // Rebuilt in invariant form, for example "1.234,5" gives "1234.5". A value too large for
        // decimal makes TryParse fail and ends in the same error.
        if (!decimal.TryParse(string.Concat(teile) + (nachkomma.Length > 0 ? "." + nachkomma : ""), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var wert))
            throw new FormatException(Unsinn());
        return negativ ? -wert : wert;
    }

    /// <summary>Den Betrag so, wie er gedruckt gehört: Leerzeichen als Tausendertrennzeichen, zwei Nachkommastellen.</summary>
    public static string BetragFormatiert(decimal b) =>
        b.ToString("#,##0.00", CultureInfo.InvariantCulture).Replace(',', ' ');
}
