namespace DaldeRo.Core;

/// <summary>
/// Das Begleitschreiben auf A4 über dem Zahlteil. Betreff und Text dürfen Platzhalter enthalten.
/// </summary>
public sealed record Brief
{
    public string Ort { get; init; } = "";
    public string Betreff { get; init; } = "";
    public string Text { get; init; } = "";

    /// <summary>Das Datum im Brief; null heisst heute.</summary>
    public DateOnly? Datum { get; init; }
}
