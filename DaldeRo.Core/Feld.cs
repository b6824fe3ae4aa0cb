/*
 * Defines fixed text keys for invoice fields as constants, so every place that names a field uses
 * one spelling. Keys for address parts carry a party prefix, Empfaenger or Zahler, followed by a
 * dot and the part name. Amount, currency, reference and message keys are bare names without a
 * prefix.
 */
namespace DaldeRo.Core;

public static class Feld
{
    public const string EmpfaengerName = "Empfaenger.Name";
    public const string EmpfaengerStrasse = "Empfaenger.Strasse";
    public const string EmpfaengerHausnummer = "Empfaenger.Hausnummer";
    public const string EmpfaengerPlz = "Empfaenger.Plz";
    public const string EmpfaengerOrt = "Empfaenger.Ort";
    public const string EmpfaengerLand = "Empfaenger.Land";
    public const string Iban = "Iban";
    public const string ZahlerName = "Zahler.Name";
    public const string ZahlerStrasse = "Zahler.Strasse";
    public const string ZahlerHausnummer = "Zahler.Hausnummer";
    public const string ZahlerPlz = "Zahler.Plz";
    public const string ZahlerOrt = "Zahler.Ort";
    public const string ZahlerLand = "Zahler.Land";
    public const string Betrag = "Betrag";
    public const string Waehrung = "Waehrung";
    public const string ReferenzArt = "ReferenzArt";
    public const string Referenz = "Referenz";
    public const string Mitteilung = "Mitteilung";
    public const string Allgemein = "Allgemein";
}
