/*
 * Kinds of column content, covering name and address parts, amount, currency and reference.
 */
namespace DaldeRo.Core;

public enum Spaltenart
{
    Name,
    Vorname,
    Nachname,
    Firma,
    Zusatz,
    Strasse,
    Hausnummer,
    Plz,
    Ort,
    PlzOrt,
    Land,
    Betrag,
    Waehrung,
    Mitteilung,
    Referenz,
    Nummer,
    Tierhalternummer,
    Tier,
}
