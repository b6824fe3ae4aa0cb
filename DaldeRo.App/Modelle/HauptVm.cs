/*
 * Holds the state and runs the workflow of the main window, for either one QR invoice typed into
 * the form or a series built from a loaded spreadsheet. Every field edit and setting change calls
 * Anstossen, which restarts a 160 ms timer, so Neuberechnen runs once after input settles.
 * Neuberechnen stores dirty recipients and settings, validates the form, spreads the hints onto
 * the fields and starts a background preview render. Dirty flags decide what Speichern writes:
 * recipient edits, committed recipient entries and settings. The render counter makes late preview
 * results from older renders get dropped. Hauptaktion writes one PDF, or a whole series on a
 * worker thread with progress and a control list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using DaldeRo.Core;

namespace DaldeRo.App.Modelle;

/// <summary>
/// Zustand und Abläufe des Hauptfensters: eine einzelne Rechnung oder eine Serie aus einer Liste, mit Vorschau.
/// </summary>
public sealed class HauptVm : Beobachtbar, IDisposable
{
  private readonly Speicher _speicher;
  private readonly IDateiDienst _dateien;
  private readonly Avalonia.Threading.DispatcherTimer _takt;
  /// <summary>
  /// True while stored data is being loaded into the fields; Anstossen does nothing then, so
  /// loading does not schedule a recalculation or mark anything as changed by the user.
  /// </summary>
  private bool _laedt;
  /// <summary>
  /// Set when a recipient address field or the IBAN is edited; EmpfaengerUebernehmen copies the
  /// form into the selected list entry only while this is set.
  /// </summary>
  private bool _empfaengerGeaendert;
  /// <summary>
  /// Set by changes to currency, language, format, reference type, series mode or letter fields;
  /// Speichern writes the settings only then and clears the flag.
  /// </summary>
  private bool _einstellungenGeaendert;
  /// <summary>
  /// Set once edits have been copied into a list entry, so the recipient list is still written even
  /// after _empfaengerGeaendert is cleared by switching recipients.
  /// </summary>
  private bool _empfaengerSpeichern;
  /// <summary>
  /// Increases with every render started and every discarded preview; a background result is shown
  /// only if its captured number still equals this value.
  /// </summary>
  private int _bildNummer;
  /// <summary>
  /// True while SerienZeilen is being cleared and refilled, so selection changes pushed back by the
  /// bound list are ignored.
  /// </summary>
  private bool _baueListe;
  /// <summary>
  /// Key of the last preview requested by Zeichnen; equal keys skip a redraw, and null forces the
  /// next one.
  /// </summary>
  private string _gezeichnet;

  public int AnzahlZeichnungen => _bildNummer;

  /// <summary>
  /// Läuft macOS-App unter Rosetta 2 auf einem Mac mit M-Chip: dann sagt die App das statt still zu nerven.
  /// </summary>
  public bool FalscheVersion { get; } = Prozessor.LaeuftUeberRosetta();

  public HauptVm(Speicher speicher, IDateiDienst dateien)
  {
    _speicher = speicher;
    _dateien = dateien;
    // Debounce timer: each Anstossen stops and restarts it, so three keystrokes 100 ms apart
    // produce a single Neuberechnen 160 ms after the last one.
    _takt = new Avalonia.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(160) };
    _takt.Tick += (_, _) =>
    {
      // Stopped first so the tick fires only once per burst of edits instead of repeating every
      // 160 ms.
      _takt.Stop();
      Neuberechnen();
    };

    Empfaenger = new AdresseVm("Empfaenger");
    Zahler = new AdresseVm("Zahler");
    Iban = new FeldVm("Iban");
    Betrag = new FeldVm("Betrag");
    Referenz = new FeldVm("Referenz");
    Mitteilung = new FeldVm("Mitteilung");
    BriefOrt = new FeldVm("Brief.Ort");
    BriefBetreff = new FeldVm("Brief.Betreff");
    BriefText = new FeldVm("Brief.Text");

    // Recipient address fields and the IBAN belong to the stored recipient entry, so their edits
    // mark the recipient as dirty besides scheduling a recalculation.
    foreach (var feld in Empfaenger.Felder.Append(Iban))
      feld.WertGeaendert += () =>
      {
        _empfaengerGeaendert = true;
        Anstossen();
      };
    // Payer, amount, reference and message are not stored, so they only schedule a recalculation.
    foreach (var feld in Zahler.Felder.Concat([Betrag, Referenz, Mitteilung]))
      feld.WertGeaendert += Anstossen;
    // The letter fields are part of the saved settings, so edits mark the settings as dirty.
    foreach (var feld in new[] { BriefOrt, BriefBetreff, BriefText })
      feld.WertGeaendert += () =>
      {
        _einstellungenGeaendert = true;
        Anstossen();
      };
    // The character counter depends on the message text and is refreshed right away, without
    // waiting for the timer.
    Mitteilung.WertGeaendert += () => Geaendert(nameof(MitteilungZaehler));

    NeuerEmpfaenger = new Befehl(EmpfaengerHinzufuegen);
    EmpfaengerLoeschen = new Befehl(EmpfaengerLoeschenFragen);
    // Replaces the typed reference with the suggestion from the last validation, formatted in the
    // groups of the current reference type.
    VorschlagUebernehmen = new Befehl(() =>
    {
      if (_referenzVorschlag is { } kompakt)
        Referenz.Wert = ReferenzArt == ReferenzArt.Scor
          ? Pruefziffern.ScorFormatiert(kompakt)
          : Pruefziffern.QrReferenzFormatiert(kompakt);
    });
    ZuEinzeln = new Befehl(() => IstSerie = false);
    ZuSerie = new Befehl(() => IstSerie = true);
    // The main button saves a single PDF or builds the series depending on mode, and stays
    // disabled while a series is running.
    Hauptaktion = new Befehl(() => IstSerie ? SerieErstellenAsync() : EinzelnSpeichernAsync(), () => !Arbeitet);
    ListeWaehlen = new Befehl(ListeWaehlenAsync);
    VorlageSpeichern = new Befehl(VorlageSpeichernAsync);
    ZeileZurueck = new Befehl(() => ZeileWaehlen(-1));
    ZeileWeiter = new Befehl(() => ZeileWaehlen(1));
    DateiOeffnen = new Befehl(() =>
    {
      if (LetzteDatei is { } pfad) _dateien.Oeffnen(pfad);
    });
    DateiZeigen = new Befehl(() =>
    {
      if (LetzteDatei is { } pfad) _dateien.ImSystemZeigen(pfad);
    });
    MeldungSchliessen = new Befehl(() =>
    {
      Meldung = null;
      LetzteDatei = null;
    });
    Ueber = new Befehl(UeberZeigen);

    // Loading comes first so the first calculation already sees the stored recipient and settings.
    Laden();
    Neuberechnen();
  }

  private void Laden()
  {
    // Blocks Anstossen and keeps GewaehlterEmpfaenger from marking settings as changed while
    // stored values are applied.
    _laedt = true;
    var empfaenger = _speicher.EmpfaengerLaden();
    // An empty store still yields one blank recipient, so EmpfaengerListe[0] below always exists.
    if (empfaenger.Count == 0) empfaenger.Add(new Empfaenger());
    foreach (var e in empfaenger) EmpfaengerListe.Add(new EmpfaengerEintrag(e));
    var einst = _speicher.EinstellungenLaden();
    _waehrung = einst.Waehrung;
    // A stored NurZahlteil format is replaced by ZahlteilMitEmpfangsschein when loading, so that
    // value is not restored.
    _format = einst.Format == Ausgabeformat.NurZahlteil ? Ausgabeformat.ZahlteilMitEmpfangsschein : einst.Format;
    // An unknown stored language falls back to the first entry, German.
    _sprache = Sprachen.FirstOrDefault(s => s.Wert == einst.Sprache) ?? Sprachen[0];
    _serieEinPdf = einst.SerieEinPdf;
    _referenzArt = einst.ReferenzArt;
    BriefOrt.Laden(einst.Brief.Ort);
    BriefBetreff.Laden(einst.Brief.Betreff);
    BriefText.Laden(einst.Brief.Text);
    // Reselects the recipient used last by its Id, falling back to the first entry when that Id is
    // missing.
    GewaehlterEmpfaenger = EmpfaengerListe.FirstOrDefault(e => e.Daten.Id == einst.LetzterEmpfaenger)
      ?? EmpfaengerListe[0];
    _laedt = false;
    // If the store had to set aside an unreadable file, the first such file name is shown as an
    // error message.
    if (_speicher.Beiseitegelegt.Count > 0)
      Melden("Eine gespeicherte Datei liess sich nicht lesen und liegt jetzt als «" +
        _speicher.Beiseitegelegt[0] + "» im Datenordner. Die App startet mit leeren Angaben.", fehler: true);
  }

  private void Speichern()
  {
    // The list is written if fields were edited or an entry already took over edits; both flags
    // are then cleared together.
    if (_empfaengerGeaendert || _empfaengerSpeichern)
    {
      // Entries with an empty address and no IBAN are left out, so blank recipients added and
      // never filled are not stored.
      _speicher.EmpfaengerSpeichern(
        EmpfaengerListe.Select(e => e.Daten).Where(e => !e.Adresse.IstLeer || e.Iban.Length > 0));
      _empfaengerGeaendert = false;
      _empfaengerSpeichern = false;
    }
    if (_einstellungenGeaendert)
    {
      // The whole settings object is rebuilt from current values each time, including the
      // recipient selected last.
      _speicher.EinstellungenSpeichern(new Einstellungen
      {
        LetzterEmpfaenger = GewaehlterEmpfaenger?.Daten.Id,
        Waehrung = Waehrung,
        Sprache = GewaehlteSprache.Wert,
        Format = Format,
        Brief = AktuellerBrief(),
        SerieEinPdf = SerieEinPdf,
        ReferenzArt = ReferenzArt,
      });
      _einstellungenGeaendert = false;
    }
  }

  public void Dispose()
  {
    // Stops a pending tick so no recalculation runs during shutdown.
    _takt.Stop();
    try
    {
      // Commits pending recipient edits and forces a settings write, so the last state is saved on
      // exit even without a recent recalculation.
      EmpfaengerUebernehmen();
      _einstellungenGeaendert = true;
      Speichern();
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      // File errors on exit are only logged; the window is closing and cannot show a message
      // anymore.
      Fehlerprotokoll.Schreibe("Speichern beim Beenden", e);
    }
  }

  // Einzelne Rechnung oder mehrere aus einer Liste.
  private bool _istSerie;
  public bool IstSerie
  {
    get => _istSerie;
    set
    {
      // Besides the mode, labels, field visibility and the button text all depend on it, so each
      // is announced before recalculating.
      if (!Setze(ref _istSerie, value)) return;
      Geaendert(nameof(IstEinzeln)); Geaendert(nameof(HauptaktionText)); Geaendert(nameof(BetragLabel));
      Geaendert(nameof(BetragAktiv)); Geaendert(nameof(BetragPlatzhalter));
      Geaendert(nameof(MitteilungLabel));
      Geaendert(nameof(ReferenzErklaerung)); Geaendert(nameof(ZeigtReferenzFeld));
      Geaendert(nameof(ZeigtZeilenwahl));
      Anstossen();
    }
  }

  public bool IstEinzeln { get => !IstSerie; set => IstSerie = !value; }
  public Befehl ZuEinzeln { get; }
  public Befehl ZuSerie { get; }

  // Auftraggeber: eine Liste, mit Anzeigenamen, zuletzt gewählt startet.
  public ObservableCollection<EmpfaengerEintrag> EmpfaengerListe { get; } = [];

  private EmpfaengerEintrag _gewaehlt;
  public EmpfaengerEintrag GewaehlterEmpfaenger
  {
    get => _gewaehlt;
    set
    {
      // Null and reselecting the same entry are ignored, so the form is not reloaded and unsaved
      // edits are not reset.
      if (value is null || ReferenceEquals(value, _gewaehlt)) return;
      // Edits of the previously selected recipient are written into its entry before the selection
      // moves away.
      EmpfaengerUebernehmen();
      Setze(ref _gewaehlt, value);
      // Keeps the outer flag, so a selection made during Laden stays in loading mode afterwards.
      var alt = _laedt;
      _laedt = true;
      Empfaenger.Laden(value.Daten.Adresse);
      // Stored IBANs are compact; the field shows them formatted, and an empty IBAN stays empty.
      Iban.Laden(value.Daten.Iban.Length > 0
        ? Pruefziffern.IbanFormatiert(Pruefziffern.IbanKompakt(value.Daten.Iban))
        : "");
      _laedt = alt;
      // Loading the fields is not an edit of the recipient, so the flag set by the field handlers
      // is cleared.
      _empfaengerGeaendert = false;
      // A selection made by the user changes the stored last recipient, while one made while
      // loading does not.
      _einstellungenGeaendert = !_laedt;
      Geaendert(nameof(KannLoeschen));
      Anstossen();
    }
  }

  public AdresseVm Empfaenger { get; }
  public FeldVm Iban { get; }
  public Befehl NeuerEmpfaenger { get; }
  public Befehl EmpfaengerLoeschen { get; }
  /// <summary>
  /// Deleting is possible with more than one entry, or for a single entry that still has an
  /// address.
  /// </summary>
  public bool KannLoeschen => EmpfaengerListe.Count > 1 || !Empfaenger.IstLeer;

  private string _ibanInfo;
  public string IbanInfo { get => _ibanInfo; private set => Setze(ref _ibanInfo, value); }

  private void EmpfaengerHinzufuegen()
  {
    // The new blank entry becomes selected at once, which also commits any edits of the previous
    // one.
    var neu = new EmpfaengerEintrag(new Empfaenger());
    EmpfaengerListe.Add(neu);
    GewaehlterEmpfaenger = neu;
    Geaendert(nameof(KannLoeschen));
  }

  private void EmpfaengerLoeschenFragen()
  {
    var eintrag = GewaehlterEmpfaenger;
    if (eintrag is null) return;
    // Deleting waits for a confirmation dialog; the entry is captured now, so the dialog still
    // deletes the one shown in its text.
    Dialog = new DialogVm(
      "Empfänger löschen?",
      $"«{eintrag.Anzeigename}» wird aus der Liste gelöscht. Bereits erstellte PDFs bleiben.",
      "Löschen",
      () =>
      {
        Dialog = null;
        // The index is read before removal, so the next entry at the same position gets selected,
        // or the new last one: deleting index 2 of three leaves two, and Math.Clamp(2, 0, 1)
        // selects index 1.
        var index = EmpfaengerListe.IndexOf(eintrag);
        EmpfaengerListe.Remove(eintrag);
        // The list is never left empty; a blank recipient replaces the last one deleted.
        if (EmpfaengerListe.Count == 0) EmpfaengerListe.Add(new EmpfaengerEintrag(new Empfaenger()));
        GewaehlterEmpfaenger = EmpfaengerListe[Math.Clamp(index, 0, EmpfaengerListe.Count - 1)];
        _empfaengerGeaendert = true;
        // Saved right away instead of through the timer, so the deletion is on disk even if no
        // further edit follows.
        Speichern();
        Geaendert(nameof(KannLoeschen));
      },
      "Abbrechen",
      () => Dialog = null,
      istGefaehrlich: true);
  }

  public AdresseVm Zahler { get; }
  public FeldVm Betrag { get; }
  public FeldVm Referenz { get; }
  public FeldVm Mitteilung { get; }
  /// <summary>
  /// Length after Texte.Bereinigt, measured against the limit shown.
  /// </summary>
  public string MitteilungZaehler => $"{Texte.Bereinigt(Mitteilung.Wert).Length} / {Pruefung.MaxMitteilung}";
  /// <summary>
  /// In a series the label names the amount column of the list when one exists; otherwise this
  /// field's value applies to all rows.
  /// </summary>
  public string BetragLabel => IstSerie
    ? BetragSpalte is null ? "Betrag für alle Zeilen (leer = offen)" : $"Betrag: aus der Spalte «{BetragSpalte}» der Liste"
    : "Betrag (leer = offen, z. B. für Spenden)";

  /// <summary>Name der Betrag-Spalte in der gewählten Liste, falls eine vorhanden ist.</summary>
  private string BetragSpalte
  {
    get
    {
      // Copied to a local so the check and the header lookup use the same table.
      var t = _tabelle;
      // Spalten.Zuordnen maps column types to header positions; the header text at that position
      // is returned as shown in the file.
      return t is not null && Spalten.Zuordnen(t.Kopf).TryGetValue(Spaltenart.Betrag, out var i)
        ? t.Kopf[i]
        : null;
    }
  }

  // In der Serie steuert der Betrag die Liste selbst: Stehen dort Beiträge, darf dieses Feld
  // nicht mit einem Wert überschreiben. Es bleibt für den Fall, dass die Liste keine Spalte trägt.
  public bool BetragAktiv => !IstSerie || BetragSpalte is null;
  /// <summary>
  /// No placeholder is shown when the field is disabled because the list provides the amounts.
  /// </summary>
  public string BetragPlatzhalter => BetragAktiv ? "offen" : "";
  public string MitteilungLabel => IstSerie
    ? "Mitteilung, falls die Liste keine hat"
    : "Mitteilung (freiwillig)";

  private Waehrung _waehrung;
  public Waehrung Waehrung
  {
    get => _waehrung;
    set
    {
      // Unchanged values return early, so the radio-button pair does not set the dirty flag twice.
      if (!Setze(ref _waehrung, value)) return;
      Geaendert(nameof(IstChf));
      Geaendert(nameof(IstEur));
      _einstellungenGeaendert = true;
      Anstossen();
    }
  }
  /// <summary>
  /// Only a checked radio button sets the currency; unchecking the other one is ignored.
  /// </summary>
  public bool IstChf { get => Waehrung == Waehrung.CHF; set { if (value) Waehrung = Waehrung.CHF; } }
  public bool IstEur { get => Waehrung == Waehrung.EUR; set { if (value) Waehrung = Waehrung.EUR; } }

  private string _waehrungFehler;
  public string WaehrungFehler { get => _waehrungFehler; private set { if (Setze(ref _waehrungFehler, value)) Geaendert(nameof(HatWaehrungFehler)); } }
  public bool HatWaehrungFehler => WaehrungFehler is not null;

  private ReferenzArt _referenzArt;
  public ReferenzArt ReferenzArt
  {
    get => _referenzArt;
    set
    {
      if (!Setze(ref _referenzArt, value)) return;
      Geaendert(nameof(IstOhneReferenz));
      Geaendert(nameof(IstQrReferenz));
      Geaendert(nameof(IstScor));
      Geaendert(nameof(ReferenzErklaerung));
      Geaendert(nameof(ZeigtReferenzFeld));
      Geaendert(nameof(ReferenzPlatzhalter));
      _einstellungenGeaendert = true;
      Anstossen();
    }
  }
  public bool IstOhneReferenz { get => ReferenzArt == ReferenzArt.Ohne; set { if (value) ReferenzArt = ReferenzArt.Ohne; } }
  public bool IstQrReferenz { get => ReferenzArt == ReferenzArt.QrReferenz; set { if (value) ReferenzArt = ReferenzArt.QrReferenz; } }
  public bool IstScor { get => ReferenzArt == ReferenzArt.Scor; set { if (value) ReferenzArt = ReferenzArt.Scor; } }
  /// <summary>
  /// In a series the reference comes from each row, so the field is hidden there as well as for no
  /// reference.
  /// </summary>
  public bool ZeigtReferenzFeld => ReferenzArt != ReferenzArt.Ohne && IstEinzeln;
  public string ReferenzPlatzhalter => ReferenzArt == ReferenzArt.Scor
    ? "z. B. 2027-104 oder RF18 5390 0754 7034"
    : "z. B. Rechnungsnummer 104";
  /// <summary>
  /// In series mode the QR and SCOR cases fall through to the last arm, which explains where row
  /// references come from.
  /// </summary>
  public string ReferenzErklaerung => (ReferenzArt, IstSerie) switch
  {
    (ReferenzArt.QrReferenz, false) => "Nur mit QR-IBAN und CHF. Gib eine Nummer ein, die App ergänzt Nullen und Prüfziffer.",
    (ReferenzArt.Scor, false) => "Internationale Referenz (beginnt mit RF), mit normaler IBAN in CHF oder EUR. Für Zahlungen aus dem Euroraum die übliche Wahl.",
    (ReferenzArt.Ohne, _) => "Ohne Referenz: Die Mitteilung zeigt, wofür die Zahlung ist. Geht mit der normalen IBAN.",
    _ => "Die Referenz kommt aus der Spalte «Referenz» oder «Nummer» der Liste, sonst aus Datum und Zeile. Prüfziffern rechnet die App.",
  };

  private string _referenzFehler;
  private string _referenzVorschlag;
  public string ReferenzFehler { get => _referenzFehler; private set { if (Setze(ref _referenzFehler, value)) Geaendert(nameof(HatReferenzFehler)); } }
  public bool HatReferenzFehler => ReferenzFehler is not null;
  /// <summary>
  /// The suggestion is offered only in single mode and only after the reference field has been
  /// touched.
  /// </summary>
  public bool HatReferenzVorschlag => _referenzVorschlag is not null && IstEinzeln && Referenz.Beruehrt;
  public Befehl VorschlagUebernehmen { get; }

  private Ausgabeformat _format;
  public Ausgabeformat Format
  {
    get => _format;
    set
    {
      if (!Setze(ref _format, value)) return;
      Geaendert(nameof(IstA4));
      Geaendert(nameof(IstA4NurZahlteil));
      Geaendert(nameof(IstZahlteil));
      Geaendert(nameof(FormatErklaerung));
      Geaendert(nameof(PapierBreite));
      Geaendert(nameof(PapierHoehe));
      _einstellungenGeaendert = true;
      Anstossen();
    }
  }

  public bool IstA4 { get => Format == Ausgabeformat.A4MitBrief; set { if (value) Format = Ausgabeformat.A4MitBrief; } }
  public bool IstZahlteil { get => Format == Ausgabeformat.ZahlteilMitEmpfangsschein; set { if (value) Format = Ausgabeformat.ZahlteilMitEmpfangsschein; } }
  public bool IstA4NurZahlteil { get => Format == Ausgabeformat.A4NurZahlteil; set { if (value) Format = Ausgabeformat.A4NurZahlteil; } }
  public string FormatErklaerung => Format switch
  {
    Ausgabeformat.A4MitBrief => "Oben ein kurzer Brief, unten Zahlteil und Empfangsschein. Für die Post auf A4 mit Perforation drucken. Die Adresse passt in ein Couvert C5 oder C6/5 mit Fenster rechts.",
    Ausgabeformat.A4NurZahlteil => "A4 ohne Brief: unten Zahlteil und Empfangsschein. Zum Drucken auf A4 mit Perforation oder als letzte Seite zu einer eigenen Rechnung.",
    Ausgabeformat.ZahlteilMitEmpfangsschein => "Ohne A4-Seite: nur Empfangsschein und Zahlteil mit der Trennlinie darüber (210 × 110 mm). Zum Einfügen in ein eigenes Dokument.",
    _ => "Nur der Zahlteil ohne Empfangsschein.",
  };
  /// <summary>
  /// Paper size comes from the renderer's page size for the format, so the preview area matches the
  /// output.
  /// </summary>
  public double PapierBreite => QrRechnung.Seite(Format).W;
  public double PapierHoehe => QrRechnung.Seite(Format).H;

  private Wahl<Sprache> _sprache;
  public Wahl<Sprache> GewaehlteSprache
  {
    get => _sprache;
    set
    {
      // Null is ignored, so a combo box clearing its selection cannot leave the language unset.
      if (value is not null && Setze(ref _sprache, value)) { _einstellungenGeaendert = true; Anstossen(); }
    }
  }

  public IReadOnlyList<Wahl<Sprache>> Sprachen { get; } =
  [
    new Wahl<Sprache>(Sprache.Deutsch, "Deutsch"),
    new Wahl<Sprache>(Sprache.Franzoesisch, "Français"),
    new Wahl<Sprache>(Sprache.Italienisch, "Italiano"),
    new Wahl<Sprache>(Sprache.Raetoromanisch, "Rumantsch"),
    new Wahl<Sprache>(Sprache.Englisch, "English"),
  ];

  // Freiwilliger Brief auf A4: der Platzhalter-Hinweis sagt, welche Spalten der Liste es gibt.
  public FeldVm BriefOrt { get; }
  public FeldVm BriefBetreff { get; }
  public FeldVm BriefText { get; }
  /// <summary>
  /// Outside a series, or without a list, only the standard placeholders are listed.
  /// </summary>
  public string PlatzhalterHinweis
  {
    get
    {
      var tabelle = _tabelle;
      if (!IstSerie || tabelle is null)
        return "Platzhalter: {Name} {Betrag} {Währung} {Referenz} {Mitteilung}";
      // Header names of the list are added to the standard placeholders; empty headers are dropped
      // and duplicates are removed ignoring case, so a header like "betrag" does not add a second
      // {Betrag}.
      var kopf = Platzhalter.Standard
        .Concat(tabelle.Kopf.Where(k => k.Length > 0))
        .Distinct(StringComparer.OrdinalIgnoreCase).Select(k => "{" + k + "}");
      return "Platzhalter: " + string.Join(" ", kopf);
    }
  }

  private string _briefWarnung;
  public string BriefWarnung { get => _briefWarnung; private set { if (Setze(ref _briefWarnung, value)) Geaendert(nameof(HatBriefWarnung)); } }
  public bool HatBriefWarnung => BriefWarnung is not null;

  private string _briefInfo;
  public string BriefInfo { get => _briefInfo; private set { if (Setze(ref _briefInfo, value)) Geaendert(nameof(HatBriefInfo)); } }
  public bool HatBriefInfo => BriefInfo is not null;

  private Brief AktuellerBrief() => new()
  {
    Ort = BriefOrt.Wert.Trim(),
    Betreff = BriefBetreff.Wert,
    Text = BriefText.Wert,
  };

  // ---------------- Liste (Rechnungsserie) ----------------

  public Befehl ListeWaehlen { get; }
  public Befehl VorlageSpeichern { get; }
  public Befehl ZeileZurueck { get; }
  public Befehl ZeileWeiter { get; }

  private Tabelle _tabelle;
  private string _listePfad;
  public bool HatListe => _tabelle is not null;
  public bool ZeigtZeilenwahl => IstSerie && SerienZeilen.Count > 0;
  public bool HatKeineListe => _tabelle is null;
  public string ListeName => _listePfad is null ? "" : Path.GetFileName(_listePfad);

  private string _serieZusammenfassung = "";
  public string SerieZusammenfassung { get => _serieZusammenfassung; private set => Setze(ref _serieZusammenfassung, value); }
  private string _erkannteSpalten = "";
  public string ErkannteSpalten { get => _erkannteSpalten; private set => Setze(ref _erkannteSpalten, value); }
  private string _listenHinweise;
  public string ListenHinweise { get => _listenHinweise; private set { if (Setze(ref _listenHinweise, value)) Geaendert(nameof(HatListenHinweise)); } }
  public bool HatListenHinweise => ListenHinweise is not null;

  public ObservableCollection<SerienZeileVm> SerienZeilen { get; } = [];
  private List<SerienZeile> _serie = [];

  private SerienZeileVm _gewaehlteZeile;
  public SerienZeileVm GewaehlteZeile
  {
    get => _gewaehlteZeile;
    set
    {
      if (_baueListe) return;
      // Changing rows only affects the preview, which is scheduled through the debounce timer like
      // other edits.
      if (Setze(ref _gewaehlteZeile, value)) { Geaendert(nameof(ZeilenPosition)); VorschauAnstossen(); }
    }
  }
  /// <summary>
  /// Shown one-based: Index 0 of 12 rows reads "1 von 12".
  /// </summary>
  public string ZeilenPosition => GewaehlteZeile is null ? "" : $"{GewaehlteZeile.Index + 1} von {SerienZeilen.Count}";

  /// <summary>Ein PDF mit allen Rechnungen oder eines je Zeile, diese Wahl gilt für die nächsten Läufe.</summary>
  private bool _serieEinPdf = true;
  public bool SerieEinPdf
  {
    get => _serieEinPdf;
    // Changes the button text and the saved settings together.
    set { if (Setze(ref _serieEinPdf, value)) { Geaendert(nameof(SerieProZeile)); Geaendert(nameof(HauptaktionText)); _einstellungenGeaendert = true; Anstossen(); } }
  }
  public bool SerieProZeile { get => !SerieEinPdf; set => SerieEinPdf = !value; }

  private void ZeileWaehlen(int richtung)
  {
    if (SerienZeilen.Count == 0) return;
    // Wraps around at both ends: with 5 rows at index 0, going back gives (0 - 1 + 5) % 5 = 4;
    // with no row selected the first is taken.
    var index = GewaehlteZeile is null ? 0 : (GewaehlteZeile.Index + richtung + SerienZeilen.Count) % SerienZeilen.Count;
    GewaehlteZeile = SerienZeilen[index];
  }

  private async Task ListeWaehlenAsync()
  {
    var pfad = await _dateien.ListeWaehlenAsync();
    // A cancelled file dialog returns null and leaves the current list in place.
    if (pfad is not null) ListeLaden(pfad);
  }

  /// <summary>
  /// Lädt eine Excel- oder CSV-Liste für die Serie.
  /// </summary>
  public void ListeLaden(string pfad)
  {
    // The list may not be replaced while a series is being written or a dialog is waiting, since
    // both work with the loaded list.
    if (Arbeitet || HatDialog)
    {
      Melden("Die Liste lässt sich erst wechseln, wenn die Rechnungen fertig sind.", fehler: true);
      return;
    }
    try
    {
      // A TabellenFehler leaves table and path cleared below; other exceptions are not caught
      // here.
      _tabelle = Tabellen.Lesen(pfad);
      _listePfad = pfad;
      var zuordnung = Spalten.Zuordnen(_tabelle.Kopf);
      // Anzeigename und eigentliche Spalte, wenn die Liste anders heisst als die Vorlage.
      ErkannteSpalten = zuordnung.Count == 0
        ? "Keine bekannten Spalten gefunden. Die erste Zeile braucht Namen wie Vorname, Nachname, Strasse, PLZ, Ort, Betrag."
        : "Erkannt: " + string.Join(", ", zuordnung.OrderBy(x => x.Value).Select(x =>
            Spalten.Normalisiert(_tabelle.Kopf[x.Value]) == Spalten.Normalisiert(Spalten.Beschreibung(x.Key))
              ? _tabelle.Kopf[x.Value]
              : $"{_tabelle.Kopf[x.Value]} (als {Spalten.Beschreibung(x.Key)})"));
      // Eine Liste nach Tierhalter-Schema zeigt, dass hier eine QR-Referenz gemeint ist,
      // sofern die eingetragene IBAN eine QR-IBAN ist.
      if ((zuordnung.ContainsKey(Spaltenart.Tierhalternummer) || zuordnung.ContainsKey(Spaltenart.Tier))
        && ReferenzArt == ReferenzArt.Ohne
        && Pruefziffern.IstQrIban(Pruefziffern.IbanKompakt(Iban.Wert)))
        ReferenzArt = ReferenzArt.QrReferenz;
      // A successful load removes any message left from before, including an earlier list error.
      Meldung = null;
    }
    catch (TabellenFehler e)
    {
      _tabelle = null;
      _listePfad = null;
      Melden(e.Message, fehler: true);
    }
    // The list changes several derived values, so they are all announced whether loading worked or
    // failed.
    Geaendert(nameof(HatListe)); Geaendert(nameof(HatKeineListe)); Geaendert(nameof(ListeName)); Geaendert(nameof(PlatzhalterHinweis));
    Geaendert(nameof(BetragLabel)); Geaendert(nameof(BetragAktiv)); Geaendert(nameof(BetragPlatzhalter));
    // Clears the row choice so the new list starts with its first row; Neuberechnen right below
    // also stops the timer this restart triggered.
    GewaehlteZeile = null;
    Neuberechnen();
  }

  private async Task VorlageSpeichernAsync()
  {
    var pfad = await _dateien.VorlageSpeichernUnterAsync("Mitgliederliste Vorlage.xlsx");
    if (pfad is null) return;
    // The extension chosen in the save dialog picks the format: ".csv" in any case writes CSV,
    // anything else XLSX.
    var daten = Path.GetExtension(pfad).Equals(".csv", StringComparison.OrdinalIgnoreCase)
      ? Tabellen.VorlageCsv()
      : Tabellen.XlsxSchreiben(Tabellen.VorlageKopf, Tabellen.VorlageZeilen, "Liste");
    try { await File.WriteAllBytesAsync(pfad, daten); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      Fehlerprotokoll.Schreibe("Vorlage speichern", e);
      Melden(SpeicherFehler(e), fehler: true);
      return;
    }
    // Set before the message so the message card can offer to open or reveal the template.
    LetzteDatei = pfad;
    Melden($"Vorlage gespeichert: {Path.GetFileName(pfad)}. Fülle sie aus und wähle sie dann mit «Liste wählen».");
  }

  // ---------------- Vorschau ----------------

  private Avalonia.Media.Imaging.Bitmap _vorschau;
  public Avalonia.Media.Imaging.Bitmap Vorschau
  {
    get => _vorschau;
    private set
    {
      // The old bitmap is held so it can be disposed only after the new one is in place and the
      // binding was notified.
      var alt = _vorschau;
      if (!Setze(ref _vorschau, value)) return;
      alt?.Dispose();
      Geaendert(nameof(HatVorschau)); Geaendert(nameof(HatKeineVorschau));
    }
  }
  public bool HatVorschau => _vorschau is not null;
  public bool HatKeineVorschau => _vorschau is null;

  private bool _vorschauGueltig;
  public bool VorschauGueltig { get => _vorschauGueltig; private set { if (Setze(ref _vorschauGueltig, value)) Geaendert(nameof(VorschauDeckkraft)); } }
  /// <summary>
  /// An outdated or failed preview stays visible but is dimmed to 28 percent opacity.
  /// </summary>
  public double VorschauDeckkraft => VorschauGueltig ? 1 : 0.28;

  private string _vorschauHinweis;
  public string VorschauHinweis { get => _vorschauHinweis; private set { if (Setze(ref _vorschauHinweis, value)) Geaendert(nameof(HatVorschauHinweis)); } }
  public bool HatVorschauHinweis => VorschauHinweis is not null;

  private string _vorschauTitel = "";
  public string VorschauTitel { get => _vorschauTitel; private set => Setze(ref _vorschauTitel, value); }

  // ---------------- Erstellen ----------------

  public Befehl Hauptaktion { get; }
  public string HauptaktionText => !IstSerie ? "PDF speichern …" : SerieEinPdf ? "Ein PDF erstellen …" : "PDFs erstellen …";

  private bool _arbeitet;
  /// <summary>
  /// Refreshes the main button's enabled state, whose condition is !Arbeitet.
  /// </summary>
  public bool Arbeitet { get => _arbeitet; private set { if (Setze(ref _arbeitet, value)) Hauptaktion.NeuPruefen(); } }
  private double _fortschritt;
  public double Fortschritt { get => _fortschritt; private set => Setze(ref _fortschritt, value); }

  // ---------------- Meldung ----------------

  private string _meldung;
  public string Meldung { get => _meldung; private set { if (Setze(ref _meldung, value)) Geaendert(nameof(HatMeldung)); } }
  public bool HatMeldung => Meldung is not null;
  private bool _meldungIstFehler;
  public bool MeldungIstFehler { get => _meldungIstFehler; private set => Setze(ref _meldungIstFehler, value); }
  private string _letzteDatei;
  public string LetzteDatei { get => _letzteDatei; private set { if (Setze(ref _letzteDatei, value)) Geaendert(nameof(HatLetzteDatei)); } }
  public bool HatLetzteDatei => LetzteDatei is not null;

  public Befehl DateiOeffnen { get; }
  public Befehl DateiZeigen { get; }
  public Befehl MeldungSchliessen { get; }

  public void Melden(string text, bool fehler = false)
  {
    MeldungIstFehler = fehler;
    // Ohne LetzteDatei zeigt der Hinweis keine Karte mit Dateinamen und Schaltflächen.
    if (fehler) LetzteDatei = null;
    // The text is set last so the message appears with its kind and file already set.
    Meldung = text;
  }

  private DialogVm _dialog;
  public const string Webseite = "https://bellato.example/qr-rechnung";
  public DialogVm Dialog { get => _dialog; set { if (Setze(ref _dialog, value)) Geaendert(nameof(HatDialog)); } }
  public bool HatDialog => _dialog is not null;

  public Befehl Ueber { get; }
  /// <summary>
  /// Only the part before the first plus sign of the informational version is shown; without that
  /// attribute the version is empty.
  /// </summary>
  public static string Version =>
    typeof(HauptVm).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
      ?.InformationalVersion.Split('+')[0] ?? "";

  public static string Lizenzen()
  {
    // Reads the embedded license text; a missing resource gives an empty string rather than an
    // error.
    using var stream = typeof(HauptVm).Assembly.GetManifestResourceStream("THIRD-PARTY-NOTICES.txt");
    return stream is null ? "" : new StreamReader(stream).ReadToEnd();
  }

  /// <summary>
  /// The dialog shows version, the local data folder and the license texts, with buttons to close,
  /// open the data folder and open the website.
  /// </summary>
  public void UeberZeigen() => Dialog = new DialogVm(
    "eifach gäbig - QR Rechnung",
    $"Version {Version}\n\nErstellt QR-Rechnungen nach den Implementation Guidelines von SIX, Version 2.4. "
    + "Gratis, ein Werkzeug von eifach gäbig (bellato.example). Kein Produkt von SIX und nicht von SIX geprüft. "
    + "Mach vor dem ersten Versand eine kleine Testzahlung an dich selbst.\n\n"
    + "Alles bleibt auf diesem Computer: kein Konto, kein Server, nichts geht ins Internet.\n\n"
    + $"Deine Daten liegen in:\n{_speicher.Ordner.Pfad}\n\n"
    + $"Lizenzen der verwendeten Bibliotheken und Schriften:\n\n{Lizenzen()}",
    "Schliessen", () => Dialog = null,
    "Datenordner zeigen", () => _dateien.Oeffnen(_speicher.Ordner.Pfad),
    "bellato.example", () => _dateien.Oeffnen(Webseite), neinIstAbbruch: false);

  // ---------------- Zustand und Berechnung ----------------

  private Rechnung AusFormular(out Hinweis betragFehler)
  {
    // The amount is parsed separately: on a FormatException the invoice gets no amount and the
    // parse message is returned as a Betrag hint.
    betragFehler = null;
    decimal? betrag = null;
    try { betrag = Texte.BetragLesen(Betrag.Wert); }
    catch (FormatException e) { betragFehler = new Hinweis("Betrag", e.Message); }
    // In a series the payer and reference are empty because each row provides them; in single mode
    // a payer is only set when some payer field is filled.
    return new Rechnung
    {
      Empfaenger = Empfaenger.AlsAdresse(),
      Iban = Iban.Wert,
      Zahler = IstSerie || Zahler.IstLeer ? null : Zahler.AlsAdresse(),
      Betrag = betrag,
      Waehrung = Waehrung,
      ReferenzArt = ReferenzArt,
      Referenz = IstSerie ? "" : Pruefziffern.ReferenzVervollstaendigt(Referenz.Wert, ReferenzArt),
      Mitteilung = Mitteilung.Wert,
      Sprache = GewaehlteSprache.Wert,
    };
  }
  /// <summary>
  /// Does nothing while loading; otherwise restarts the debounce timer, so only the last of many
  /// quick changes triggers Neuberechnen.
  /// </summary>
  private void Anstossen() { if (!_laedt) { _takt.Stop(); _takt.Start(); } }

  // Zeitversetzt, damit die Vorschau beim Tippen nicht flackert.
  private void VorschauAnstossen() => Anstossen();

  /// <summary>
  /// Rechnet alles durch: Prüfung, Serie und Vorschau.
  /// </summary>
  public void Neuberechnen()
  {
    // Also called directly, so a pending tick is cancelled to avoid a second recalculation.
    _takt.Stop();
    // Recipient edits are copied into the list entry before saving, so Speichern writes the
    // current form values.
    EmpfaengerUebernehmen();
    // File errors while saving are only logged, so the preview still updates when the data folder
    // cannot be written.
    try { Speichern(); }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      Fehlerprotokoll.Schreibe("Speichern", e);
    }
    var iban = Pruefziffern.IbanKompakt(Iban.Wert);
    // Only a 21-character compact IBAN with a matching check digit gets an info line, which then
    // says whether it is a QR-IBAN.
    IbanInfo = iban.Length == 21 && Pruefziffern.IbanPruefzifferStimmt(iban)
      ? Pruefziffern.IstQrIban(iban)
        ? "QR-IBAN: Jede Rechnung braucht eine QR-Referenz, nur in CHF."
        : "IBAN stimmt."
      : null;
    // A QR-IBAN with no reference type is switched to QR reference; the field is set directly to
    // avoid a second timer restart, so the notifications are raised by hand.
    if (IbanInfo is not null && Pruefziffern.IstQrIban(iban) && ReferenzArt == ReferenzArt.Ohne)
    {
      _referenzArt = ReferenzArt.QrReferenz;
      _einstellungenGeaendert = true;
      AlleReferenzGeaendert();
    }

    // In der Serie prüft eine Rechnung ohne Zahler und mit einer Testreferenz die gemeinsamen Angaben.
    var rechnung = AusFormular(out var betragFehler);

    Rechnung angezeigt;
    List<Hinweis> hinweise;
    if (IstSerie)
    {
      SerieAufbereiten(rechnung);
      angezeigt = GewaehlteZeile?.Zeile.Rechnung;
      // Shared data is checked with fixed sample references in place of the empty series
      // reference, so validation reports only errors in the form, not missing row references.
      var pseudo = rechnung with
      {
        Zahler = null,
        Referenz = ReferenzArt switch
        {
          ReferenzArt.QrReferenz => "210000000003139471430009017",
          ReferenzArt.Scor => "RF18539007547034",
          _ => "",
        },
      };
      hinweise = Pruefung.Pruefe(pseudo).ToList();
    }
    else
    {
      angezeigt = rechnung;
      hinweise = Pruefung.Pruefe(rechnung).ToList();
    }
    // A failed amount parse replaces the validation hints for Betrag, so the field shows the parse
    // message instead of a follow-up error.
    if (betragFehler is not null)
    {
      hinweise.RemoveAll(h => h.Feld == "Betrag");
      hinweise.Add(betragFehler);
    }
    HinweiseVerteilen(hinweise);

    // A series without a selected row, or without any list, has nothing to draw, and the hint says
    // which case applies.
    if (IstSerie && angezeigt is null)
    {
      BildVerwerfen();
      VorschauTitel = "";
      VorschauSetzen(null, false, HatListe ? "Keine Zeile gewählt." : "Wähle eine Excel- oder CSV-Liste. Hier siehst du dann jede Rechnung, bevor du die PDFs erstellst.");
      return;
    }
    // In der Serie zeigt die Vorschau die gewählte Zeile, mit deren Feldern und eigenen Fehlern.
    var titel = IstSerie ? ZeilenTitel(GewaehlteZeile) : "";
    var werte = IstSerie ? GewaehlteZeile.Zeile.Werte : null;
    // Letter hints are computed only for the A4 format with letter; an empty joined result becomes
    // null so no empty box appears.
    BriefInfo = Format == Ausgabeformat.A4MitBrief && angezeigt is not null
      ? string.Join("\n", Ausgabe.BriefHinweise(angezeigt, AktuellerBrief(), werte)) is { Length: > 0 } bh ? bh : null
      : null;
    // Rows with amount 0 get no invoice, so the preview explains that instead of drawing.
    if (IstSerie && GewaehlteZeile.IstOhneRechnung)
    {
      BildVerwerfen();
      VorschauTitel = titel;
      VorschauSetzen(null, false, "Betrag 0: Für diese Zeile gibt es keine Rechnung. Sie steht in der Kontrollliste mit diesem Hinweis.");
      return;
    }
    // In a series, the shared form errors come before the errors of the selected row.
    var fehler = IstSerie ? hinweise.Concat(GewaehlteZeile.Zeile.Hinweise).ToList() : hinweise;
    if (fehler.Count > 0)
    {
      BildVerwerfen();
      VorschauTitel = titel;
      var leer = !IstSerie && Empfaenger.IstLeer && Pruefziffern.IbanKompakt(Iban.Wert).Length == 0;
      // In single mode the last image stays, dimmed as invalid, while typing; in a series it is
      // removed because it would belong to another row.
      VorschauSetzen(IstSerie ? null : Vorschau, false,
        leer ? "Fülle links Empfänger und IBAN aus. Die Vorschau zeigt dann laufend, wie der Zahlteil aussieht."
        : "Noch nicht vollständig: " + fehler[0].Text);
      // The letter length warning comes only from a finished render, so it is cleared while no
      // render happens.
      BriefWarnung = null;
      return;
    }
    Zeichnen(angezeigt, werte, titel);
  }

  private void BildVerwerfen()
  {
    // Raising the counter makes any render still running drop its result, and clearing the key
    // forces a fresh render next time.
    _bildNummer++;
    _gezeichnet = null;
    // Counts as current, since no render is pending after a discard.
    VorschauAktuell = true;
  }
  private static string ZeilenTitel(SerienZeileVm z)
    => z.Name.Length == 0 || z.Name == $"Zeile {z.Nummer}" ? $"Zeile {z.Nummer}" : $"Zeile {z.Nummer}: {z.Name}";
  private bool _vorschauAktuell = true;
  public bool VorschauAktuell { get => _vorschauAktuell; private set => Setze(ref _vorschauAktuell, value); }

  private void AlleReferenzGeaendert()
  {
    Geaendert(nameof(ReferenzArt));
    Geaendert(nameof(IstOhneReferenz));
    Geaendert(nameof(IstQrReferenz));
    Geaendert(nameof(IstScor));
    Geaendert(nameof(ReferenzErklaerung));
    Geaendert(nameof(ZeigtReferenzFeld));
    Geaendert(nameof(ReferenzPlatzhalter));
  }

  // Änderungen des gewählten Empfängers landen im Eintrag in der Liste. Beim Umschalten
  // wird der bisher gewählte erst übernommen.
  private void EmpfaengerUebernehmen()
  {
    // Without field edits since the last commit, the entry stays unchanged.
    if (!_empfaengerGeaendert) return;
    if (GewaehlterEmpfaenger is not { } eintrag) return;
    // The entry is replaced by a modified copy that stores the IBAN compact, and the list is then
    // marked to be written.
    eintrag.Daten = eintrag.Daten with
    {
      Adresse = Empfaenger.AlsAdresse(),
      Iban = Pruefziffern.IbanKompakt(Iban.Wert),
    };
    _empfaengerSpeichern = true;
    Geaendert(nameof(KannLoeschen));
  }
  private void HinweiseVerteilen(List<Hinweis> hinweise)
  {
    // Each field gets the text of the first hint with its key, or null when validation found
    // nothing for it.
    foreach (var feld in Empfaenger.Felder.Concat(Zahler.Felder).Concat([Iban, Betrag, Referenz, Mitteilung]))
      feld.Hinweis = Finde(hinweise, feld.Schluessel);
    WaehrungFehler = Finde(hinweise, "Waehrung");
    ReferenzFehler = Finde(hinweise, "ReferenzArt");
    // Only the first Referenz hint can carry a suggestion; without one, both suggestion properties
    // reset.
    _referenzVorschlag = hinweise.FirstOrDefault(h => h.Feld == "Referenz")?.Vorschlag;
    Geaendert(nameof(HatReferenzVorschlag));
    Geaendert(nameof(ReferenzVorschlagText));
    var kompakt = Pruefziffern.Kompakt(Referenz.Wert);
    var voll = Pruefziffern.ReferenzVervollstaendigt(Referenz.Wert, ReferenzArt);
    // Shows the final reference only when the field is visible, has content and no error, and
    // completing it changed the compact input.
    ReferenzInfo = ZeigtReferenzFeld
      && kompakt.Length > 0 && voll != kompakt && Referenz.Hinweis is null
      ? "Auf dem Zahlteil: " + (ReferenzArt == ReferenzArt.Scor
        ? Pruefziffern.ScorFormatiert(voll)
        : Pruefziffern.QrReferenzFormatiert(voll))
      : null;
  }

  // Hinweis unter dem Referenzfeld, sobald der eingegebene Rohwert von der fertigen
  // Referenz abweicht.
  public string ReferenzInfo { get => _referenzInfo; private set { if (Setze(ref _referenzInfo, value)) Geaendert(nameof(HatReferenzInfo)); } }
  public bool HatReferenzInfo => ReferenzInfo is not null;
  private string _referenzInfo;
  /// <summary>
  /// The suggestion is formatted for the current type, so it matches how the field would show it
  /// after taking it over.
  /// </summary>
  public string ReferenzVorschlagText => _referenzVorschlag is null ? ""
    : "Übernehmen: " + (ReferenzArt == ReferenzArt.Scor
      ? Pruefziffern.ScorFormatiert(_referenzVorschlag)
      : Pruefziffern.QrReferenzFormatiert(_referenzVorschlag));

  // ---------- Serie: Liste aufbereiten ----------

  /// <summary>
  /// Baut die Vorschau-Liste neu aus der geladenen Tabelle. Die Vorlage ist die Einzel-Rechnung
  /// von oben: Empfänger, Währung und Zahlungsangaben kommen von da auch in der Serie.
  /// </summary>
  private void SerieAufbereiten(Rechnung vorlage)
  {
    // Without a table the series, row list, summary and hints are cleared and the method ends.
    if (_tabelle is null)
    {
      _serie = [];
      SerienZeilen.Clear();
      Geaendert(nameof(ZeigtZeilenwahl));
      SerieZusammenfassung = "";
      ListenHinweise = null; Geaendert(nameof(ZeilenPosition));
      return;
    }
    // The row index is kept, so a recalculation after an edit stays on the same row of the rebuilt
    // list.
    var index = GewaehlteZeile?.Index ?? 0;
    _serie = Serie.Aufbereiten(_tabelle, vorlage);
    // Rebuilding raises selection changes from the bound list; the flag makes the GewaehlteZeile
    // setter ignore them.
    _baueListe = true;
    try
    {
      SerienZeilen.Clear();
      for (var i = 0; i < _serie.Count; i++) SerienZeilen.Add(new SerienZeileVm(_serie[i], i));
    }
    finally { _baueListe = false; }

    // Rows without an invoice count as such only when they have no hints; all remaining non-ready
    // rows count as faulty. Example: 10 rows, 7 ready, 1 such zero row gives 2 faulty rows.
    var fertig = _serie.Count(z => z.IstOk);
    var ohne = _serie.Count(z => z.OhneRechnung && z.Hinweise.Count == 0);
    var fehlerhaft = _serie.Count - fertig - ohne;
    var teile = new List<string>();
    if (ohne > 0) teile.Add($"{ohne} ohne Rechnung (Betrag 0)");
    if (fehlerhaft > 0) teile.Add(Anzahl(fehlerhaft, "Zeile", "Zeilen") + " mit Fehlern (werden weggelassen)");
    // Without zero or faulty rows the summary is short; otherwise it lists totals, such as "10
    // Einträge: 7 bereit, …".
    SerieZusammenfassung = teile.Count == 0
      ? (_serie.Count == 1 ? "1 Eintrag, bereit." : $"{_serie.Count} Einträge, alle bereit.")
      : $"{Anzahl(_serie.Count, "Eintrag", "Einträge")}: {fertig} bereit, {string.Join(", ", teile)}.";
    // Hints from reading the table and from building the series are merged, and repeated texts are
    // shown once.
    var listenHinweise = _tabelle.Hinweise.Concat(Serie.Hinweise(_tabelle, vorlage)).Distinct().ToList();
    ListenHinweise = listenHinweise.Count == 0 ? null : string.Join("\n", listenHinweise);
    // The backing field is set directly, avoiding the setter's preview trigger, and the index is
    // clamped for a shorter list: index 9 with 6 rows selects index 5.
    _gewaehlteZeile = SerienZeilen.Count > 0 ? SerienZeilen[Math.Clamp(index, 0, SerienZeilen.Count - 1)] : null;
    Geaendert(nameof(ZeigtZeilenwahl));
    Geaendert(nameof(GewaehlteZeile)); Geaendert(nameof(ZeilenPosition));
  }

  private void VorschauSetzen(Avalonia.Media.Imaging.Bitmap bild, bool gueltig, string hinweis)
  {
    // Assigned only when it is another bitmap, because the setter disposes the old one and would
    // dispose an image still shown.
    if (bild != Vorschau) Vorschau = bild;
    // A missing image is never valid, whatever is passed.
    VorschauGueltig = gueltig && bild is not null;
    VorschauHinweis = hinweis;
  }

  /// <summary>
  /// Zeichnet die Vorschau im Hintergrund; ein gleiches Bild wie zuletzt wird nicht neu gezeichnet.
  /// </summary>
  private void Zeichnen(Rechnung r, IReadOnlyDictionary<string, string> werte, string titel)
  {
    // Control characters separate the parts of the cache key, so values of neighbouring parts
    // cannot run together into the same key.
    const string t = "\u001F";
    // The key joins invoice, format, letter, title and row values, so any change in these causes a
    // new render.
    var schluessel = $"{r}{t}{Format}{t}{AktuellerBrief()}{t}{titel}{t}"
      + (werte is null ? "" : string.Join("\u001E", werte.Select(w => w.Key + "=" + w.Value)));
    // Gleiches Bild wie zuletzt angezeigt: nichts zeichnen, keine Warnung doppelt, bild-Eigenschaft unverändert (alte Referenz würde sonst freigegeben).
    if (schluessel == _gezeichnet && Vorschau is not null && VorschauAktuell)
    {
      VorschauSetzen(Vorschau, true, null);
      return;
    }
    _gezeichnet = schluessel;
    // The counter value taken here lets the result tell later whether a newer render or discard
    // followed.
    var nummer = ++_bildNummer;
    VorschauAktuell = false;
    var format = Format;
    // A4 pages render at 150 dpi, the smaller payment-slip formats at 220 dpi, so both show enough
    // detail in the preview.
    var dpi = format is Ausgabeformat.A4MitBrief or Ausgabeformat.A4NurZahlteil ? 150 : 220;
    // Format and letter are captured on the UI thread, since the worker must not read view-model
    // properties.
    var brief = AktuellerBrief();
    Task.Run(() =>
    {
      try
      {
        // Rendering to PNG and decoding the bitmap run on a worker thread; only the result is
        // posted back.
        var (png, passt) = Ausgabe.Png(r, format, dpi, brief, werte);
        var bild = new Avalonia.Media.Imaging.Bitmap(new MemoryStream(png));
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
          // A result overtaken by a newer render is disposed rather than shown, so an older
          // invoice cannot replace a newer preview.
          if (nummer != _bildNummer) { bild.Dispose(); return; }
          VorschauSetzen(bild, true, null);
          VorschauTitel = titel;
          VorschauAktuell = true;
          // The renderer reports whether the letter fits; only then is the warning cleared.
          BriefWarnung = passt ? null : "Der Brieftext ist zu lang für die Seite und wird abgeschnitten. Kürze ihn etwas.";
        });
      }
      catch (Exception e) when (e is not OutOfMemoryException)
      {
        Fehlerprotokoll.Schreibe("Vorschau", e);
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
          if (nummer != _bildNummer) return;
          // Clearing the key makes the next recalculation try again even with unchanged input.
          _gezeichnet = null;
          // The last good image stays, dimmed, under the error hint.
          VorschauSetzen(Vorschau, false, "Die Vorschau lässt sich nicht zeichnen. Prüfe die Angaben auf ungewöhnliche Zeichen.");
          VorschauAktuell = true;
        });
      }
    });
  }

  // ---------------- Erstellen ----------------

  private async Task EinzelnSpeichernAsync()
  {
    // Validates again at click time, because the last recalculation may be up to 160 ms old.
    var r = AusFormular(out var betragFehler);
    var hinweise = Pruefung.Pruefe(r).ToList();
    // Any parse error blocks saving, and the first hint found is shown.
    if (betragFehler is not null) hinweise.Add(betragFehler);
    if (hinweise.Count > 0)
    {
      Melden("Noch nicht vollständig: " + hinweise[0].Text, fehler: true);
      return;
    }
    var format = Format;
    var brief = AktuellerBrief();
    string pfad;
    try
    {
      // A cancelled save dialog returns null and ends quietly without a message.
      pfad = await _dateien.PdfSpeichernUnterAsync("QR-Rechnung.pdf");
      if (pfad is null) return;
      // Rendering runs on the thread pool, so the window stays responsive for larger pages.
      var pdf = await Task.Run(() => Ausgabe.Pdf(r, format, brief, null));
      await File.WriteAllBytesAsync(pfad, pdf);
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      Fehlerprotokoll.Schreibe("PDF speichern", e);
      Melden(SpeicherFehler(e), fehler: true);
      return;
    }
    // The saved file is offered in the message card for opening or revealing.
    LetzteDatei = pfad;
    Melden($"Gespeichert: {Path.GetFileName(pfad)}");
  }

  private Task<bool> Fragen(string titel, string text, string ja)
  {
    // Turns the confirmation dialog into an awaitable result: the confirm button gives true,
    // cancel gives false, and TrySetResult ignores a second click.
    var fertig = new TaskCompletionSource<bool>();
    Dialog = new DialogVm(titel, text, ja, () => { Dialog = null; fertig.TrySetResult(true); },
      "Abbrechen", () => { Dialog = null; fertig.TrySetResult(false); }, istGefaehrlich: true);
    return fertig.Task;
  }

  private static string SpeicherFehler(Exception e) => e is UnauthorizedAccessException
    ? "Die App darf in diesen Ordner nicht schreiben. Wähle einen anderen Ordner."
    : "Speichern hat nicht geklappt. Ist die Datei in einem anderen Programm offen, oder ist der Speicher voll? Wähle sonst einen anderen Ordner.";

  private async Task SerieErstellenAsync()
  {
    // Fields are copied before the first await, so edits while dialogs are open do not change the
    // running series.
    var tabelle = _tabelle;
    var serie = _serie;
    var format = Format;
    var brief = AktuellerBrief();
    // Only ready rows are rendered. With A4MitBrief, the only format that prints the letter, it is
    // checked for every one of them before asking.
    var bereit = serie.Where(z => z.IstOk).ToList();
    // Letter overflow only matters for A4MitBrief; for other formats the list stays empty and no
    // question is asked.
    var zuLang = bereit.Where(z => format == Ausgabeformat.A4MitBrief && !Ausgabe.BriefPasst(z.Rechnung, brief, z.Werte)).ToList();
    if (zuLang.Count > 0 &&
        !await Fragen(
          "Brieftext zu lang bei " + Anzahl(zuLang.Count, "Zeile", "Zeilen"),
          "Bei diesen Zeilen passt der Brieftext nicht auf die Seite und wird abgeschnitten.",
          "Trotzdem erstellen"))
      return;
    // Checked after the question, so with no ready rows or no table the method ends without a file
    // dialog.
    if (tabelle is null || bereit.Count == 0) return;
    var listenname = Path.GetFileNameWithoutExtension(_listePfad);
    var einPdf = SerieEinPdf;
    string ziel;
    try
    {
      // One PDF needs a file name; per-row PDFs need a folder, in which a new subfolder is
      // created.
      ziel = einPdf
        ? await _dateien.PdfSpeichernUnterAsync($"{listenname} QR-Rechnungen.pdf")
        : await _dateien.OrdnerWaehlenAsync("Ordner für die PDFs wählen");
      // Je Zeile ein PDF: alle Rechnungen und die Kontrollliste kommen in einen eigenen Ordner.
      if (ziel is not null && !einPdf) ziel = NeuerUnterordner(ziel, $"{listenname} QR-Rechnungen");
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException)
    {
      Fehlerprotokoll.Schreibe("Ziel", e);
      Melden(SpeicherFehler(e), fehler: true);
      return;
    }
    // Null means the user cancelled a dialog.
    if (ziel is null) return;

    // Disables the main action and blocks list changes until the finally block.
    Arbeitet = true;
    Fortschritt = 0;
    var erstellt = 0;
    var erstellteZeilen = new HashSet<int>();
    var nichtErstellt = new List<string>();
    try
    {
      await Task.Run(() =>
      {
        var pdfs = new List<byte[]>();
        for (var i = 0; i < bereit.Count; i++)
        {
          var z = bereit[i];
          // A failing row is logged and listed, and the other rows continue.
          try
          {
            var pdf = Ausgabe.Pdf(z.Rechnung, format, brief, z.Werte);
            if (einPdf) pdfs.Add(pdf);
            else File.WriteAllBytes(
              Path.Combine(ziel, Serie.Dateiname(i + 1, z.Name, bereit.Count.ToString().Length)), pdf);
            erstellt++;
            erstellteZeilen.Add(z.Zeile);
          }
          catch (Exception e) when (e is not OutOfMemoryException)
          {
            Fehlerprotokoll.Schreibe($"Serie Zeile {z.Zeile}", e);
            nichtErstellt.Add($"Zeile {z.Zeile} ({z.Name})");
          }
          // Progress is posted to the UI thread as a percentage: row 3 of 12 gives 25.
          var p = (i + 1d) / bereit.Count;
          Avalonia.Threading.Dispatcher.UIThread.Post(() => Fortschritt = p * 100);
        }
        // The merged file is written only if at least one row rendered; its title holds today's
        // date.
        if (einPdf && pdfs.Count > 0)
          File.WriteAllBytes(ziel, Ausgabe.Zusammenfuegen(pdfs, $"QR-Rechnungen {DateTime.Today:dd.MM.yyyy}"));
        // The control list is written only after at least one invoice, next to the single PDF or
        // inside the new folder.
        if (erstellt > 0)
          try
          {
            var ordner = einPdf ? Path.GetDirectoryName(ziel) : ziel;
            // An existing control list is not overwritten; a number is added to the name instead.
            var pfad = NeueDatei(ordner, $"{listenname} Kontrollliste", ".xlsx");
            // The control list gets all rows plus the line numbers written, so it can mark what
            // was created.
            File.WriteAllBytes(pfad, Serie.Kontrollliste(tabelle, serie, erstellteZeilen));
          }
          catch (Exception e) when (e is IOException or UnauthorizedAccessException)
          {
            Fehlerprotokoll.Schreibe("Kontrollliste", e);
            nichtErstellt.Add("die Kontrollliste");
          }
      });

      // Counters filled on the worker thread are read only after the await, once the loop has
      // finished.
      if (erstellt == 0)
        Melden("Es konnte keine Rechnung erstellt werden.", fehler: true);
      else
      {
        LetzteDatei = ziel;
        // Rows with hints were never attempted; they are reported apart from rows that failed
        // while writing.
        var fehlt = serie.Count(z => z.Hinweise.Count > 0);
        Melden(
          (einPdf
            ? $"{Anzahl(erstellt, "Rechnung", "Rechnungen")} im PDF gespeichert."
            : $"{Anzahl(erstellt, "PDF", "PDFs")} im Ordner gespeichert.")
          + (fehlt > 0 ? $" {Anzahl(fehlt, "Zeile wurde", "Zeilen wurden")} nicht erstellt und stehen in der Kontrollliste." : "")
          + (nichtErstellt.Count > 0 ? $" Nicht erstellt: {string.Join(", ", nichtErstellt)}." : ""));
      }
    }
    catch (Exception e) when (e is not OutOfMemoryException)
    {
      Fehlerprotokoll.Schreibe("Serie", e);
      Melden(e is IOException or UnauthorizedAccessException
        ? SpeicherFehler(e)
        : "Die Rechnungen liessen sich nicht erstellen.", fehler: true);
    }
    finally { Arbeitet = false; Fortschritt = 0; }
  }

  /// <summary>
  /// Picks singular only for exactly 1: Anzahl(1, "PDF", "PDFs") gives "1 PDF", 0 gives "0 PDFs".
  /// </summary>
  private static string Anzahl(int n, string einzahl, string mehrzahl) => n == 1 ? $"1 {einzahl}" : $"{n} {mehrzahl}";
  private static string NeueDatei(string ordner, string name, string endung)
  {
    var pfad = Path.Combine(ordner, name + endung);
    // Numbering starts at 2, so "Liste Kontrollliste.xlsx" becomes "Liste Kontrollliste (2).xlsx"
    // and then "(3)".
    var i = 2;
    while (File.Exists(pfad))
    {
      pfad = Path.Combine(ordner, $"{name} ({i}){endung}");
      i++;
    }
    return pfad;
  }
  private static string NeuerUnterordner(string basis, string name)
  {
    var ordner = Path.Combine(basis, name);
    var i = 2;
    // A file with the same name also counts as taken, so a folder can still be created under that
    // name.
    while (Directory.Exists(ordner) || File.Exists(ordner))
    {
      ordner = Path.Combine(basis, $"{name} ({i})");
      i++;
    }
    Directory.CreateDirectory(ordner);
    return ordner;
  }

  /// <summary>
  /// Returns the first matching hint text, or null when the field has none.
  /// </summary>
  private static string Finde(List<Hinweis> hinweise, string feld) => hinweise.FirstOrDefault(h => h.Feld == feld)?.Text;
}
