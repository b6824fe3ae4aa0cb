namespace DaldeRo.App.Modelle;

/// <summary>Dateidialoge und das Öffnen von Dateien; im Fenster ist das der DateiDienst.</summary>
public interface IDateiDienst
{
    /// <summary>Der Pfad der gewählten Excel- oder CSV-Liste; null, wenn abgebrochen.</summary>
    Task<string?> ListeWaehlenAsync();

    Task<string?> PdfSpeichernUnterAsync(string vorschlag);

    Task<string?> VorlageSpeichernUnterAsync(string vorschlag);

    Task<string?> OrdnerWaehlenAsync(string titel);

    /// <summary>Zeigt die Datei in ihrem Ordner.</summary>
    void ImSystemZeigen(string pfad);

    /// <summary>Öffnet Datei, Ordner oder Webseite mit dem Standardprogramm.</summary>
    void Oeffnen(string pfad);
}
