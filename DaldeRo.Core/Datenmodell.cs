using System.Text.Json;
using System.Text.Json.Serialization;

namespace DaldeRo.Core;

/// <summary>
/// Die Einstellungen, die zwischen den Läufen bleiben. Die Empfänger liegen getrennt davon
/// in <c>empfaenger.json</c>.
/// </summary>
public sealed record Einstellungen
{
    /// <summary>Der Empfänger, der am Ende vorausgewählt wird — sofern er noch da ist.</summary>
    public Guid? LetzterEmpfaenger { get; init; }

    /// <summary>Die zuletzt gewählte Währung.</summary>
    public Waehrung Waehrung { get; init; } = Waehrung.CHF;

    /// <summary>Die Sprache des Zahlteils.</summary>
    public Sprache Sprache { get; init; } = Sprache.Deutsch;

    /// <summary>Das Papierformat des Zahlteils.</summary>
    public Ausgabeformat Format { get; init; } = Ausgabeformat.NurZahlteil;

    /// <summary>Das Begleitschreiben, das vorausgefüllt erscheint.</summary>
    public Brief Brief { get; init; } = new()
    {
        Betreff = "Rechnung",
        Text = "Guten Tag\n\nVielen Dank für Ihr Vertrauen. Bitte bezahlen Sie den Betrag innert 30 Tagen mit dem Zahlteil unten.\n\nFreundliche Grüsse",
    };

    /// <summary>Ob die ganze Serie in <b>ein</b> PDF kommt oder in eines je Empfänger.</summary>
    public bool SerieEinPdf { get; init; } = true;

    /// <summary>Wie die Referenznummer beschaffen ist.</summary>
    public ReferenzArt ReferenzArt { get; init; } = ReferenzArt.Ohne;
}

/// <summary>
/// Lesen und Schreiben der kleinen JSON-Dateien im Nutzerordner.
/// </summary>
public sealed class Speicher(Datenordner ordner)
{
    private static readonly JsonSerializerOptions Optionen = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    /// <summary>Der Nutzerordner, den dieser Speicher bedient.</summary>
    public Datenordner Ordner { get; } = ordner;

    private string EmpfaengerDatei => Ordner.Datei("empfaenger.json");
    private string EinstellungenDatei => Ordner.Datei("einstellungen.json");

    /// <summary>
    /// Die Namen der Dateien, die nicht zu lesen waren und beiseitegelegt wurden.
    /// </summary>
    public List<string> Beiseitegelegt { get; } = [];

    /// <summary>Lädt die Empfängerliste. Eine fehlende Datei ist die leere Liste.</summary>
    public List<Empfaenger> EmpfaengerLaden() =>
        (Laden<List<Empfaenger>>(EmpfaengerDatei) ?? [])
            .OfType<Empfaenger>()
            .Select(e => e with { Bezeichnung = e.Bezeichnung ?? "", Adresse = Sauber(e.Adresse), Iban = e.Iban ?? "" })
            .ToList();

    /// <summary>Füllt das Fehlende einer Adresse mit leeren Wörtern auf.</summary>
    private static Adresse Sauber(Adresse? a) => a is null ? new() : a with
    {
        Name = a.Name ?? "", Strasse = a.Strasse ?? "", Hausnummer = a.Hausnummer ?? "",
        Plz = a.Plz ?? "", Ort = a.Ort ?? "", Land = a.Land ?? "CH",
    };

    /// <summary>Schreibt die Empfängerliste.</summary>
    public void EmpfaengerSpeichern(IEnumerable<Empfaenger> liste) =>
        Speichern(EmpfaengerDatei, liste.ToList());

    /// <summary>
    /// Lädt die Einstellungen. Eine fehlende Datei gibt Standardwerte — beim ersten Start
    /// kommt niemand mit leeren Feldern.
    /// </summary>
    public Einstellungen EinstellungenLaden()
    {
        var e = Laden<Einstellungen>(EinstellungenDatei) ?? new Einstellungen();

        // Ein fehlender Brief oder fehlende Texte darin werden aufgefüllt, damit sich
        // der Brief danach immer bauen lässt.
        var b = e.Brief ?? new Einstellungen().Brief;
        // The file can set Brief or its texts to null explicitly, which overrides the
        // initializers, so every text is filled here.
        return e with { Brief = b with { Ort = b.Ort ?? "", Betreff = b.Betreff ?? "", Text = b.Text ?? "" } };
    }

    /// <summary>Schreibt die Einstellungen.</summary>
    public void EinstellungenSpeichern(Einstellungen e) => Speichern(EinstellungenDatei, e);

    // Defekte Datei → beiseitelegen und Defaults verwenden; niemals beim Start crashen.
    private T? Laden<T>(string datei) where T : class
    {
        // A missing file is not an error. It is not listed in Beiseitegelegt.
        if (!File.Exists(datei)) return null;
        try
        {
            // A file holding only the JSON literal null deserializes to null. It is treated like a
            // missing file and is not set aside.
            return JsonSerializer.Deserialize<T>(File.ReadAllText(datei, System.Text.Encoding.UTF8), Optionen);
        }
        catch (Exception ex) when (ex is JsonException or NotSupportedException or ArgumentException)
        {
            // The name has one-second resolution. A second damaged file in the same second
            // overwrites the earlier copy because of overwrite: true.
            var name = datei + $".defekt-{DateTime.Now:yyyyMMdd-HHmmss}";
            try
            {
                File.Move(datei, name, overwrite: true);
                Beiseitegelegt.Add(Path.GetFileName(name));
            }
            catch (Exception m) when (m is IOException or UnauthorizedAccessException) { }
            return null;
        }
    }

    // Über eine Datei daneben und ein Verschieben: fällt der Strom im Schreiben aus, ist die
    // alte Datei noch ganz.
    private void Speichern<T>(string datei, T wert)
    {
        // If the process stops between write and move, the .neu file is left behind. The next save
        // overwrites it.
        var temp = datei + ".neu";
        // UTF-8 without a byte order mark. Unlike loading, write errors are not caught and reach
        // the caller.
        File.WriteAllText(temp, JsonSerializer.Serialize(wert, Optionen), new System.Text.UTF8Encoding(false));
        File.Move(temp, datei, overwrite: true);
    }
}
