using System.Text.Json.Serialization;

namespace DaldeRo.Core;

/// <summary>
/// Eine Adresse, wie sie auf die Rechnung kommt. Land ist der Code mit zwei Buchstaben, ohne
/// Angabe CH.
/// </summary>
public sealed record Adresse
{
    public string Name { get; init; } = "";
    public string Strasse { get; init; } = "";
    public string Hausnummer { get; init; } = "";
    public string Plz { get; init; } = "";
    public string Ort { get; init; } = "";
    public string Land { get; init; } = "CH";

    /// <summary>
    /// Wahr, wenn nichts ausser dem Land drinsteht: ein leeres Formular hat Land CH.
    /// </summary>
    [JsonIgnore]
    public bool IstLeer =>
        string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Strasse) && string.IsNullOrWhiteSpace(Hausnummer)
        && string.IsNullOrWhiteSpace(Plz) && string.IsNullOrWhiteSpace(Ort);
}
