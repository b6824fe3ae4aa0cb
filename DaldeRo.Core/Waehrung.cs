/*
 * Invoice currencies; the currency placeholder prints the member name, such as CHF.
 */
namespace DaldeRo.Core;

public enum Waehrung
{
    CHF,
    EUR,
}
