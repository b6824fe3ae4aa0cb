/*
 * Names the output layouts; A4MitBrief makes Zeichner add a cover letter.
 */
namespace DaldeRo.Core;

public enum Ausgabeformat
{
    A4MitBrief,
    ZahlteilMitEmpfangsschein,
    NurZahlteil,
    A4NurZahlteil,
}
