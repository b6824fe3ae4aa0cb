using System.Text.Json.Serialization;

namespace DaldeRo.Core;

/// <summary>
/// Ein gespeicherter Empfänger: wer das Geld bekommt und auf welches Konto. Liegt in
/// <c>empfaenger.json</c>.
/// </summary>
public sealed record Empfaenger
{
    /// <summary>Bleibt über das Speichern hinweg gleich; Einstellungen.LetzterEmpfaenger zeigt darauf.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Bezeichnung { get; init; } = "";
    public Adresse Adresse { get; init; } = new();
    public string Iban { get; init; } = "";

    /// <summary>So heisst der Eintrag in der Liste.</summary>
    [JsonIgnore]
    public string Anzeigename =>
        !string.IsNullOrWhiteSpace(Bezeichnung) ? Bezeichnung.Trim()
        : !string.IsNullOrWhiteSpace(Adresse?.Name) ? Adresse.Name.Trim()
        : "Neuer Empfänger";
}
