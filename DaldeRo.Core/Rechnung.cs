namespace DaldeRo.Core;

/// <summary>
/// Und das ist die ganze Rechnung, nach der die App fragt. Nicht mehr, nicht weniger.
///
/// Was Hinweis ist und warum Pruefung.Pruefe(Rechnung) die Meldungen als Liste
/// statt mit exceptions liefert: Meldung.cs.
/// </summary>
public sealed record Rechnung
{
    /// <summary>
    /// Wer das Geld bekommt -- auf deiner Rechnung bist das du.
    /// </summary>
    public Adresse Empfaenger { get; init; } = new Adresse();

    /// <summary>
    /// Wohin die Bank das Geld tragen soll.
    /// Bei einer QR-Referenz muss es die QR-IBAN sein, sonst lehnt die Bank ab.
    /// Kompakt oder mit Leerzeichen geht beides; die App staucht es zusammen.
    /// </summary>
    public string Iban { get; init; } = "";

    /// <summary>
    /// Wer zahlen soll. Leer (<see cref="Adresse.IstLeer"/>) heisst: kein Zahler
    /// auf der Rechnung, die Adresse wird dann nicht geprüft.
    /// </summary>
    public Adresse Zahler { get; init; } = new Adresse();

    /// <summary>
    /// Der Betrag in der Waehrung unten; null heisst offen. Höchstens zwei
    /// Stellen nach dem Punkt.
    /// </summary>
    public decimal? Betrag { get; init; }

    /// <summary>
    /// CHF oder EUR. Ohne QR-IBAN geht auch EUR; mit einer QR-IBAN nur CHF.
    /// Die App prueft das, bevor sie den Code macht.
    /// </summary>
    public Waehrung Waehrung { get; init; } = Waehrung.CHF;

    /// <summary>
    /// Die Art der Referenz: ohne, QR-Referenz oder SCOR.
    /// </summary>
    public ReferenzArt ReferenzArt { get; init; } = ReferenzArt.Ohne;

    /// <summary>
    /// Die Referenz selbst. Hat eine QR-Referenz weniger Ziffern, schlägt die
    /// Prüfung eine mit Nullen und Prüfziffer ergänzte vor.
    /// </summary>
    public string Referenz { get; init; } = "";

    /// <summary>
    /// Der kurze Text zur Zahlung, höchstens 140 Zeichen.
    /// </summary>
    public string Mitteilung { get; init; } = "";

    /// <summary>
    /// Defaults to Deutsch. Like every property here it is init-only, so a changed bill is a new
    /// record made with a with-expression, and record equality compares this value too.
    /// </summary>
    public Sprache Sprache { get; init; } = Sprache.Deutsch;
}
