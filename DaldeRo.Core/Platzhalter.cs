/*
 * Fills {key} markers in letter subject and body text, and reports markers that would stay
 * unfilled. Ersetze tries three sources in order: a Name column from the imported row, then the
 * built-in values that Standardwert takes from the invoice, then any column whose trimmed header
 * equals the key ignoring case. A marker that none of these resolves is left exactly as written.
 * Unbekannte runs the same lookup without an invoice and also flags opening braces that are never
 * closed.
 */
using System.Text.RegularExpressions;

namespace DaldeRo.Core;

/// <summary>
/// Ersetzt Platzhalter der Form {Spaltenname} im Betreff und im Text.
/// Gültig sind die Standardnamen und die Spaltenköpfe der importierten Datei.
/// </summary>
public static partial class Platzhalter
{
    public static readonly string[] Standard = ["Name", "Betrag", "Währung", "Referenz", "Mitteilung"];

    public static string Ersetze(string text, Rechnung r, IReadOnlyDictionary<string, string>? werte)
    {
        if (string.IsNullOrEmpty(text) || !text.Contains('{'))
        {
            // Text without a brace skips the regex pass, and a null text comes back as an empty
            // string.
            return text ?? "";
        }
        return Muster().Replace(text, m =>
        {
            string schluessel = m.Groups[1].Value.Trim();
            // Hat die Datei eine Namensspalte, gilt deren Wert.
            if (Spalten.Normalisiert(schluessel) == "name" && werte is not null && werte.TryGetValue("Name", out string? zeile))
            {
                return zeile;
            }
            // Built-in keys never yield null here: a missing amount or payer gives an empty
            // string, so {Betrag} vanishes and a column named Betrag is never consulted.
            string? aus = Standardwert(Spalten.Normalisiert(schluessel), r);
            if (aus is not null)
            {
                return aus;
            }
            if (werte is not null)
            {
                foreach ((string k, string v) in werte)
                {
                    if (string.Equals(k.Trim(), schluessel, StringComparison.OrdinalIgnoreCase))
                    {
                        return v;
                    }
                }
            }
            return m.Value;
        });
    }

    /// <summary>Platzhalter im Text, die sich weder aus der Rechnung noch aus einer Spalte der Datei auflösen.</summary>
    public static IReadOnlyList<string> Unbekannte(string text, IReadOnlyDictionary<string, string>? werte)
    {
        var gefunden = new List<string>();
        if (string.IsNullOrEmpty(text))
        {
            return gefunden;
        }
        foreach (Match m in Muster().Matches(text))
        {
            string schluessel = m.Groups[1].Value.Trim();
            // An empty Rechnung is enough, because only whether Standardwert returns null matters,
            // not the value it returns.
            bool bekannt = Standardwert(Spalten.Normalisiert(schluessel), new Rechnung()) is not null
                           || (werte is not null && werte.Keys.Any(k => string.Equals(k.Trim(), schluessel, StringComparison.OrdinalIgnoreCase)));
            if (!bekannt && !gefunden.Contains(m.Value))
            {
                gefunden.Add(m.Value);
            }
        }
        // Nicht geschlossene Klammern gelten ebenfalls als unbekannt.
        foreach (Match m in Regex.Matches(text, @"\{[^{}\r\n]{0,40}(?=$|\s{2}|\r|\n)"))
        {
            if (!gefunden.Contains(m.Value.Trim()))
            {
                gefunden.Add(m.Value.Trim());
            }
        }
        return gefunden;
    }

    private static string? Standardwert(string schluessel, Rechnung r) => schluessel switch
    {
        "name" => r.Zahler?.Name ?? "",
        "betrag" => r.Betrag is decimal b ? Texte.BetragFormatiert(b) : "",
        "wahrung" or "waehrung" => r.Waehrung.ToString(),
        "referenz" => r.ReferenzArt switch
        {
            ReferenzArt.QrReferenz => Pruefziffern.QrReferenzFormatiert(Pruefziffern.Kompakt(r.Referenz)),
            ReferenzArt.Scor => Pruefziffern.ScorFormatiert(Pruefziffern.Kompakt(r.Referenz)),
            _ => "",
        },
        "mitteilung" => r.Mitteilung ?? "",
        _ => null,
    };

    /// <summary>
    /// Captures 1 to 40 characters between braces with no brace or line break inside, so "{Betrag}"
    /// captures Betrag and "{}" is not a marker.
    /// </summary>
    [GeneratedRegex(@"\{([^{}\r\n]{1,40})\}")]
    private static partial Regex Muster();
}
