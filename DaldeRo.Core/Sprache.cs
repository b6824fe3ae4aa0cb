/*
 * Letter languages; Zeichner picks the date culture and date pattern from them.
 */
namespace DaldeRo.Core;

public enum Sprache
{
    Deutsch,
    Franzoesisch,
    Italienisch,
    Raetoromanisch,
    Englisch,
}
