using System.Text;
using System.Text.RegularExpressions;

namespace DaldeRo.Core;

/// <summary>
/// Prüfziffern und Schreibweisen für IBAN, QR‑Referenz und SCOR.
/// </summary>
public static class Pruefziffern
{
    /// <summary>So lang darf eine eigene Nummer höchstens sein, damit daraus eine QR‑Referenz ergänzt wird.</summary>
    public const int MaxEigeneNummer = 20;

    private static readonly int[] Mod10Tabelle = [0, 9, 4, 6, 8, 2, 7, 1, 3, 5];

    /// <summary>Aus dem, was die Person hinschreibt, die Kompaktform machen: Leerzeichen, Punkte, Bindestriche und Apostrophe raus, alles in Grossbuchstaben.</summary>
    public static string Kompakt(string? text)
    {
        // Null and empty both give "". Example: "ch93 0076.2011-6238 5295 7" becomes
        // "CH9300762011623852957".
        if (string.IsNullOrEmpty(text)) return "";
        var sb = new StringBuilder(text.Length);
        foreach (char ch in text)
        {
            if (char.IsWhiteSpace(ch) || ch is '.' or '-' or '\'' or '\u00A0' or '\u2009' or '\u202F') continue;
            sb.Append(char.ToUpperInvariant(ch));
        }
        return sb.ToString();
    }

    /// <summary>IBAN in Kompaktform, ohne Vorsilben wie „IBAN", „Konto" oder „Account" davor.</summary>
    public static string IbanKompakt(string? text)
    {
        // Colons are dropped so that "IBAN: CH93…" also works.
        var k = Kompakt(text).Replace(":", "");
        // The prefix is cut only when two letters and two digits follow. Text with no such prefix
        // is returned unchanged.
        var m = Regex.Match(k, @"^(?:IBAN|KONTONUMMER|KONTONR|KONTO|KTO|ACCOUNT|COMPTE|CONTO)(?:NUMMER|NR|NO|N°)?(?=[A-Z]{2}[0-9]{2})");
        return m.Success ? k[m.Length..] : k;
    }

    public static bool NurBuchstabenUndZiffern(string s)
    {
        // Lower case also passes, because Mod97 upper-cases. An empty string returns true.
        foreach (var c in s) if (!(c is (>= 'A' and <= 'Z') or (>= '0' and <= '9') or (>= 'a' and <= 'z'))) return false;
        return true;
    }

    public static bool NurZiffern(string s)
    {
        // Unlike NurBuchstabenUndZiffern, an empty string returns false.
        foreach (var c in s) if (c is < '0' or > '9') return false;
        return s.Length > 0;
    }

    /// <summary>Rest von (Ziffernfolge) mod 97 — für die IBAN.</summary>
    public static int Mod97(string s)
    {
        int r = 0;
        foreach (var c in s)
        {
            // Letters count as two digits (A=10 … Z=35), so they shift the remainder by 100
            // instead of 10. Since r stays below 97, any length works without overflow. Input must
            // be alphanumeric.
            int v = c is >= '0' and <= '9' ? c - '0' : char.ToUpperInvariant(c) - 'A' + 10;
            r = v >= 10 ? (r * 100 + v) % 97 : (r * 10 + v) % 97;
        }
        return r;
    }

    /// <summary>Stimmt die IBAN? (mindestens fünf Zeichen, Mod‑97 = 1)</summary>
    public static bool IbanPruefzifferStimmt(string kompakt)
    {
        if (kompakt.Length < 5) return false;
        if (!NurBuchstabenUndZiffern(kompakt)) return false;
        // The first four characters move to the end: "CH93…2957" is checked as "…2957CH93".
        var umgestellt = kompakt[4..] + kompakt[..4];
        return Mod97(umgestellt) == 1;
    }

    /// <summary>Eine QR‑IBAN: CH oder LI, 21 Zeichen, IID zwischen 30000 und 31999.</summary>
    public static bool IstQrIban(string kompakt) =>
        kompakt.Length == 21
        && (kompakt.StartsWith("CH", StringComparison.Ordinal) || kompakt.StartsWith("LI", StringComparison.Ordinal))
        && int.TryParse(kompakt.AsSpan(4, 5), out int iid) && iid >= 30000 && iid <= 31999;

    /// <summary>Die IBAN, wie sie auf den Schein gehört: in Blöcken zu vier.</summary>
    public static string IbanFormatiert(string kompakt) => InBloecken(kompakt, 4);

    /// <summary>Modulo‑10‑Prüfzahl (rekursiv) — für die QR‑Referenz.</summary>
    public static int Mod10Rekursiv(string ziffern)
    {
        int u = 0;
        // Each step looks up the carry in Mod10Tabelle. Input must be digits only.
        foreach (var c in ziffern) u = Mod10Tabelle[(u + (c - '0')) % 10];
        // The % 10 turns a carry of 0 into check digit 0 instead of 10.
        return (10 - u) % 10;
    }

    /// <summary>Stimmt die QR‑Referenz? (27 Ziffern, nicht nur Nullen, letzte ist die Prüfzahl)</summary>
    public static bool QrReferenzStimmt(string kompakt) =>
        kompakt.Length == 27 && NurZiffern(kompakt)
        && kompakt.Any(c => c != '0')
        && Mod10Rekursiv(kompakt[..26]) == kompakt[26] - '0';

    /// <summary>Aus einer eigenen Nummer (nur Ziffern, höchstens 26, nicht nur Nullen) die QR‑Referenz machen: links mit Nullen bis 26, hinten die Prüfzahl dran.</summary>
    public static string? QrReferenzAus(string nummer)
    {
        var ziffern = Kompakt(nummer);
        // All zeros are refused so that the result still passes QrReferenzStimmt.
        if (!NurZiffern(ziffern) || ziffern.Length > 26 || ziffern.All(c => c == '0')) return null;
        // Example: "123" becomes 23 zeros, "123" and the check digit, 27 digits in all.
        ziffern = ziffern.PadLeft(26, '0');
        var pruef = Mod10Rekursiv(ziffern);
        return ziffern + pruef;
    }

    /// <summary>Die QR‑Referenz, wie sie auf den Schein gehört: zwei Ziffern, dann Blöcke zu fünf.</summary>
    public static string QrReferenzFormatiert(string kompakt) =>
        kompakt.Length != 27 ? kompakt : kompakt[..2] + " " + InBloecken(kompakt[2..], 5);

    /// <summary>Stimmt der SCOR/Creditor Reference? Alphanum hinter „RF", Mod‑97 = 1.</summary>
    public static bool ScorStimmt(string kompakt)
    {
        // The bounds are RF, two digits, then 1–21 characters, which matches the limit in ScorAus.
        if (kompakt.Length is < 5 or > 25) return false;
        if (!kompakt.StartsWith("RF", StringComparison.Ordinal)) return false;
        if (!char.IsAsciiDigit(kompakt[2]) || !char.IsAsciiDigit(kompakt[3])) return false;
        if (!NurBuchstabenUndZiffern(kompakt)) return false;
        return Mod97(kompakt[4..] + kompakt[..4]) == 1;
    }

    /// <summary>Aus einer eigenen Nummer (Buchstaben/Ziffern) die SCOR/Creditor Reference (ISO 11649) machen.</summary>
    public static string? ScorAus(string nummer)
    {
        var k = Kompakt(nummer);
        if (k.Length is 0 or > 21 || !NurBuchstabenUndZiffern(k)) return null;
        // The check is computed with "RF00" appended. 98 minus the remainder gives 2–98, and :00
        // pads single digits, so "RF05…" keeps its width.
        int pruef = 98 - Mod97(k + "RF00");
        return $"RF{pruef:00}{k}";
    }

    /// <summary>Den SCOR in Blöcken zu vier.</summary>
    public static string ScorFormatiert(string kompakt) => InBloecken(kompakt, 4);

    /// <summary>Die Referenz so, wie sie ins Feld gehört. Eine kürzere eigene Nummer wird
    /// zur vollen Referenz mit Prüfziffer ergänzt; eine längere oder vollständige lassen wir in Ruhe.</summary>
    public static string ReferenzVervollstaendigt(string? eingabe, ReferenzArt art)
    {
        var k = Kompakt(eingabe);
        if (k.Length == 0 || art == ReferenzArt.Ohne) return k;
        if (art == ReferenzArt.QrReferenz)
        {
            // Only own numbers up to 20 digits are completed. Longer ones, including a full
            // 27-digit reference, are left as typed so that no second check digit is added.
            if (k.Length > MaxEigeneNummer || !NurZiffern(k)) return k;
            return QrReferenzAus(k) ?? k;
        }
        // SCOR: mit RF bleibt sie, sonst wird die Prüfziffer ergänzt.
        if (k.StartsWith("RF", StringComparison.Ordinal)) return k;
        // Anything not completable is returned in compact form and left for validation to reject.
        return ScorAus(k) ?? k;
    }

    private static string InBloecken(string s, int laenge)
    {
        var sb = new StringBuilder(s.Length + s.Length / laenge);
        for (int i = 0; i < s.Length; i++)
        {
            // A space goes before every block except the first: "CH9300762011623852957" becomes
            // "CH93 0076 2011 6238 5295 7".
            if (i > 0 && i % laenge == 0) sb.Append(' ');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }
}
