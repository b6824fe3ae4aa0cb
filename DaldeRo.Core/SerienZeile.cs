namespace DaldeRo.Core;

/// <summary>Eine Zeile der Tabelle samt dem, was sich aus ihr ergibt.</summary>
/// <param name="Hinweise">Was der Mensch prüfen oder verbessern sollte. Leer, wenn die Zeile ohne jede Rückfrage auf eine Rechnung druckbar ist.</param>
/// <param name="Rechnung">Die aus der Zeile gebildete Rechnung.</param>
/// <param name="Werte">Die Werte der Zeile je Spalte.</param>
public sealed record SerienZeile(int Zeile, Rechnung Rechnung, IReadOnlyList<Hinweis> Hinweise, IReadOnlyDictionary<string, string> Werte)
{
    /// <summary>Wahr, wenn aus der Zeile keine Rechnung gedruckt wird.</summary>
    public bool OhneRechnung { get; init; }

    /// <summary>
    /// A row counts as ok only when it has no hints and still produces a bill, so a row marked
    /// OhneRechnung is never ok, even without hints.
    /// </summary>
    public bool IstOk => Hinweise.Count == 0 && !OhneRechnung;

    /// <summary>Zur Ausgabe in der Anzeige.</summary>
    public string Name => Rechnung.Zahler?.Name is { Length: > 0 } name ? name : $"Zeile {Zeile}";
}
