/*
 * Kinds of payment reference; Ohne leaves the reference placeholder empty.
 */
namespace DaldeRo.Core;

public enum ReferenzArt
{
    Ohne,
    QrReferenz,
    Scor,
}
