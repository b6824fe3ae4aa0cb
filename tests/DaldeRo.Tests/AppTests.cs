/*
 * Drives the desktop app's view model headlessly through Avalonia, with real Skia rendering, and
 * checks single bills, series built from a member list, the list template, stored payees, broken
 * settings, dialogs, the platform file service and the single-instance lock. Each test builds its
 * own HauptVm over two fresh temporary folders. One holds the app's data files. The other receives
 * the files from the save and folder dialogs, because TestDateien answers those with paths inside
 * it. Asynchronous work is awaited by pumping the UI dispatcher until a condition holds, and
 * commands are judged by the message they leave in the view model.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using DaldeRo.App;
using DaldeRo.App.Ansichten;
using DaldeRo.App.Modelle;
using DaldeRo.Core;
using PdfSharp.Pdf.IO;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(DaldeRo.Tests.TestApp))]

namespace DaldeRo.Tests;

/// <summary>Die App im Headless-Betrieb, mit Skia, damit die Vorschau gezeichnet wird.</summary>
public static class TestApp
{
    /// <summary>
    /// Avalonia.Headless looks up this static method by name on the type named in the assembly
    /// attribute above; the app's own font options from Schriften are added as well.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App.App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .With(Schriften.Optionen());
}

/// <summary>Beantwortet jeden Dialog mit einem Pfad im temporären Ordner.</summary>
public sealed class TestDateien(string ordner) : IDateiDienst
{
    /// <summary>
    /// Choosing a list behaves like a cancelled dialog, so tests load lists directly through
    /// ListeLaden instead.
    /// </summary>
    public Task<string?> ListeWaehlenAsync() => Task.FromResult<string?>(null);
    /// <summary>
    /// Save dialogs accept the suggested file name unchanged inside the drop folder, which lets
    /// tests predict paths such as QR-Rechnung.pdf.
    /// </summary>
    public Task<string?> PdfSpeichernUnterAsync(string vorschlag) => Task.FromResult<string?>(Path.Combine(ordner, vorschlag));
    public Task<string?> VorlageSpeichernUnterAsync(string vorschlag) => Task.FromResult<string?>(Path.Combine(ordner, vorschlag));
    public Task<string?> OrdnerWaehlenAsync(string titel) => Task.FromResult<string?>(ordner);
    public void ImSystemZeigen(string pfad) { }
    /// <summary>
    /// Records every path the app asks to open, so a test can check that nothing was opened.
    /// </summary>
    public List<string> Geoeffnet { get; } = [];
    public void Oeffnen(string pfad) => Geoeffnet.Add(pfad);
}

public class AppTests
{
    /// <summary>
    /// xUnit creates a new instance of the class for every test, so each test gets its own data and
    /// drop folders and shares no files with the others.
    /// </summary>
    private readonly string _daten = Directory.CreateTempSubdirectory("daldero-daten-").FullName;
    private readonly string _ablage = Directory.CreateTempSubdirectory("daldero-ablage-").FullName;

    /// <summary>
    /// A second view model over the same _daten acts like a restart, because it reads the payees
    /// and settings written by an earlier instance.
    /// </summary>
    private HauptVm NeuesVm(TestDateien? dateien = null) => new(new Speicher(new Datenordner(_daten)), dateien ?? new TestDateien(_ablage));

    /// <summary>
    /// Polls the condition while running queued UI jobs, so work posted to the dispatcher can
    /// finish on this thread; after 60 seconds it gives up with a TimeoutException.
    /// </summary>
    private static void Warte(Func<bool> fertig)
    {
        var bis = DateTime.Now.AddSeconds(60);
        while (!fertig())
        {
            if (DateTime.Now > bis) throw new TimeoutException();
            Dispatcher.UIThread.RunJobs();
            Thread.Sleep(10);
        }
    }

    /// <summary>Führt den Befehl aus und wartet auf seine Meldung.</summary>
    private static string Ausfuehren(HauptVm vm, Befehl befehl)
    {
        // Clears the previous message first; otherwise the wait below would return at once on a
        // stale message.
        vm.MeldungSchliessen.Execute(null);
        befehl.Execute(null);
        Warte(() => vm.Meldung is not null);
        return vm.Meldung!;
    }

    /// <summary>
    /// Fills in a complete payee with an ordinary, valid IBAN by setting each field's Wert, the
    /// same property the form edits.
    /// </summary>
    private static void EmpfaengerAusfuellen(HauptVm vm)
    {
        vm.Empfaenger.Name.Wert = "Verein Muster";
        vm.Empfaenger.Strasse.Wert = "Bahnhofstrasse";
        vm.Empfaenger.Hausnummer.Wert = "5";
        vm.Empfaenger.Plz.Wert = "8000";
        vm.Empfaenger.Ort.Wert = "Zürich";
        vm.Iban.Wert = "CH93 0076 2011 6238 5295 7";
    }

    [AvaloniaFact]
    public void EineRechnung_ZeigtVorschauUndSpeichertPdf()
    {
        var vm = NeuesVm();
        EmpfaengerAusfuellen(vm);
        vm.Betrag.Wert = "150.50";
        // Neuberechnen is called explicitly after editing so that the validation and the preview
        // reflect the new values.
        vm.Neuberechnen();
        Warte(() => vm.VorschauGueltig);
        Assert.NotNull(vm.Vorschau);
        Assert.Equal("IBAN stimmt.", vm.IbanInfo);

        // Hauptaktion saves through the save dialog, which TestDateien answers with the suggested
        // name inside _ablage.
        Assert.Equal("Gespeichert: QR-Rechnung.pdf", Ausfuehren(vm, vm.Hauptaktion));
        var pfad = Path.Combine(_ablage, "QR-Rechnung.pdf");
        Assert.Equal(pfad, vm.LetzteDatei);
        // Import mode is enough to count pages, and a single bill must give exactly one page.
        Assert.Equal(1, PdfReader.Open(pfad, PdfDocumentOpenMode.Import).PageCount);
    }

    [AvaloniaFact]
    public void EineRechnung_Unvollstaendig_WirdNichtGespeichert()
    {
        var vm = NeuesVm();
        EmpfaengerAusfuellen(vm);
        // "1.234" could mean either thousands or three decimals, so the amount field gets an error
        // (see BetragLesen_Abgewiesen) and saving is refused with an error message.
        vm.Betrag.Wert = "1.234";
        vm.Neuberechnen();
        Assert.NotNull(vm.Betrag.Fehler);
        Assert.StartsWith("Noch nicht vollständig", Ausfuehren(vm, vm.Hauptaktion));
        Assert.True(vm.MeldungIstFehler);
        Assert.Empty(Directory.GetFiles(_ablage));
    }

    [AvaloniaFact]
    public void Serie_EinPdfUndEinPdfJeZeile_MitKontrollliste()
    {
        var liste = Path.Combine(_ablage, "Mitglieder.xlsx");
        // Writes the built-in member-list template, which has three rows, as the list file.
        File.WriteAllBytes(liste, Tabellen.XlsxSchreiben(Tabellen.VorlageKopf, Tabellen.VorlageZeilen));
        var vm = NeuesVm();
        EmpfaengerAusfuellen(vm);
        // Das Bild der einzelnen Rechnung, das beim Wechsel zur Serie ohne Liste noch gezeichnet
        // wird, erscheint nicht mehr.
        vm.Neuberechnen();
        vm.IstSerie = true;
        vm.Neuberechnen();
        // Waits up to five seconds for a preview that must not appear; here a timeout is the
        // passing case, so Warte, which throws on timeout, can't be used.
        var bis = DateTime.Now.AddSeconds(5);
        while (vm.Vorschau is null && DateTime.Now < bis) { Dispatcher.UIThread.RunJobs(); Thread.Sleep(10); }
        Assert.Null(vm.Vorschau);
        vm.ListeLaden(liste);
        Assert.Equal(3, vm.SerienZeilen.Count);
        Assert.Equal("3 Einträge, alle bereit.", vm.SerieZusammenfassung);
        Assert.Equal("1 von 3", vm.ZeilenPosition);

        vm.SerieEinPdf = true;
        // Ohne Brief im Format fragt die App nicht nach einem zu langen Brieftext.
        vm.BriefText.Wert = string.Join("\n", Enumerable.Repeat("Eine Zeile, die den Brief füllt.", 40));
        Assert.Equal("3 Rechnungen im PDF gespeichert.", Ausfuehren(vm, vm.Hauptaktion));
        Assert.Equal(3, PdfReader.Open(Path.Combine(_ablage, "Mitglieder QR-Rechnungen.pdf"), PdfDocumentOpenMode.Import).PageCount);
        var kontrolle = Tabellen.Lesen(Path.Combine(_ablage, "Mitglieder Kontrollliste.xlsx"));
        // The control list appends its columns after the template header, so index
        // VorlageKopf.Count is the first added column: each row's bill amount with two decimals.
        Assert.Equal(["120.00", "80.50", "60.00"], kontrolle.Zeilen.Select(z => z.Werte[Tabellen.VorlageKopf.Count]));

        // With one PDF per row, the output goes into a folder named after the list, and
        // LetzteDatei then points to that folder instead of to a file.
        vm.SerieProZeile = true;
        Assert.Equal("3 PDFs im Ordner gespeichert.", Ausfuehren(vm, vm.Hauptaktion));
        var ordner = Path.Combine(_ablage, "Mitglieder QR-Rechnungen");
        Assert.Equal(ordner, vm.LetzteDatei);
        // Each file name starts with a zero-padded running number, and the control list is written
        // into the same folder; Order makes the comparison independent of directory listing order.
        Assert.Equal(["001 Anna Beispiel.pdf", "002 Marc Exemple.pdf", "003 Lara Esempio.pdf", "Mitglieder Kontrollliste.xlsx"],
            Directory.GetFiles(ordner).Select(Path.GetFileName).Order());
    }

    [AvaloniaFact]
    public void Serie_ListeNichtLesbar_GibtMeldung()
    {
        var kaputt = Path.Combine(_ablage, "kaputt.xlsx");
        // Plain text under an .xlsx name must end as an error message about a damaged file, with
        // no list loaded.
        File.WriteAllText(kaputt, "kein Excel");
        var vm = NeuesVm();
        vm.IstSerie = true;
        vm.ListeLaden(kaputt);
        Assert.True(vm.MeldungIstFehler);
        Assert.False(vm.HatListe);
        Assert.Contains("beschädigt", vm.Meldung);
    }

    [AvaloniaFact]
    public void Vorlage_WirdGespeichert()
    {
        var vm = NeuesVm();
        // The template is saved under its suggested name and reads back with its three sample
        // rows.
        Assert.StartsWith("Vorlage gespeichert", Ausfuehren(vm, vm.VorlageSpeichern));
        Assert.Equal(3, Tabellen.Lesen(Path.Combine(_ablage, "Mitgliederliste Vorlage.xlsx")).Zeilen.Count);
    }

    [AvaloniaFact]
    public void Empfaenger_HinzufuegenAendernLoeschen_BleibtUeberNeustart()
    {
        var vm = NeuesVm();
        vm.NeuerEmpfaenger.Execute(null);
        EmpfaengerAusfuellen(vm);
        vm.Neuberechnen();
        // The payee file is read only after Dispose, so the new payee and its edits must be on
        // disk by then.
        vm.Dispose();
        Assert.Contains("Verein Muster", File.ReadAllText(Path.Combine(_daten, "empfaenger.json")));

        vm = NeuesVm();
        Assert.Equal("Verein Muster", vm.GewaehlterEmpfaenger.Anzeigename);
        Assert.Equal("CH93 0076 2011 6238 5295 7", vm.Iban.Wert);
        vm.Empfaenger.Ort.Wert = "Winterthur";
        vm.Dispose();

        vm = NeuesVm();
        Assert.Equal("Winterthur", vm.Empfaenger.Ort.Wert);
        // Deleting goes through a dialog marked as dangerous; the payee leaves the file only after
        // Ja is confirmed.
        vm.EmpfaengerLoeschen.Execute(null);
        Assert.True(vm.Dialog!.IstGefaehrlich);
        vm.Dialog.Ja.Execute(null);
        Assert.Null(vm.Dialog);
        Assert.DoesNotContain("Verein Muster", File.ReadAllText(Path.Combine(_daten, "empfaenger.json")));

        vm = NeuesVm();
        // With every stored payee deleted, the next start shows exactly one blank payee under the
        // default display name.
        Assert.Equal("Neuer Empfänger", Assert.Single(vm.EmpfaengerListe).Anzeigename);
    }

    [AvaloniaFact]
    public void Einstellungen_Defekt_WerdenBeiseitegelegtMitMeldung()
    {
        // Settings that aren't valid JSON are moved aside under a name with a defekt- suffix, and
        // the start reports this as an error message.
        File.WriteAllText(Path.Combine(_daten, "einstellungen.json"), "{ kaputt");
        var vm = NeuesVm();
        Assert.True(vm.MeldungIstFehler);
        Assert.Contains("einstellungen.json.defekt-", vm.Meldung);
        Assert.Single(Directory.GetFiles(_daten, "einstellungen.json.defekt-*"));
    }

    [AvaloniaFact]
    public void HauptFenster_LaedtMitSeinemViewModel()
    {
        var vm = NeuesVm();
        // Builds the real window to check that the shared dialog is bound: for the About dialog,
        // the button named DialogJa is visible and reads Schliessen.
        var fenster = new HauptFenster { DataContext = vm };
        fenster.Show();
        vm.UeberZeigen();
        // Running the queued jobs lets bindings and layout settle before the button's visibility
        // is read.
        Dispatcher.UIThread.RunJobs();
        var ja = fenster.FindControl<Button>("DialogJa")!;
        Assert.True(ja.IsEffectivelyVisible);
        Assert.Equal("Schliessen", ja.Content);
        ja.Command!.Execute(null);
        Assert.False(vm.HatDialog);
        fenster.Close();
    }

    [AvaloniaFact]
    public void Ueber_Escape_SchliesstOhneEtwasZuOeffnen()
    {
        var dateien = new TestDateien(_ablage);
        var vm = NeuesVm(dateien);
        vm.UeberZeigen();
        // Escape closes the About dialog through the dialog's own command and must not call
        // Oeffnen.
        vm.Dialog!.Escape.Execute(null);
        Assert.False(vm.HatDialog);
        Assert.Empty(dateien.Geoeffnet);
    }

    [AvaloniaFact]
    public void DateiDienst_OeffnetUndZeigtAufLinuxMitXdgOpen()
    {
        // Ein xdg-open vorne im PATH schreibt auf, was es öffnen soll.
        var programme = Directory.CreateTempSubdirectory("daldero-bin-").FullName;
        var protokoll = Path.Combine(programme, "geoeffnet.txt");
        var skript = Path.Combine(programme, "xdg-open");
        File.WriteAllText(skript, $"#!/bin/sh\necho \"$1\" >> '{protokoll}'\n");
        // Without the execute bit the script couldn't be started as a program.
        File.SetUnixFileMode(skript, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        // Prepending puts the fake xdg-open first in lookup order; PATH is process-wide, so the
        // finally block restores it for the other tests.
        Environment.SetEnvironmentVariable("PATH", programme + ":" + path);
        try
        {
            var dienst = new DateiDienst(new Window());
            var datei = Path.Combine(_ablage, "QR-Rechnung.pdf");
            dienst.Oeffnen(datei);
            // The log file is polled because the started script runs on its own.
            Warte(() => File.Exists(protokoll) && File.ReadAllLines(protokoll).Length == 1);
            // Showing a file in the system opens the folder that contains it, so the second logged
            // line is _ablage.
            dienst.ImSystemZeigen(datei);
            Warte(() => File.ReadAllLines(protokoll).Length == 2);
            Assert.Equal([datei, _ablage], File.ReadAllLines(protokoll));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void SperreBelegen_ZweiterStartBekommtSieNicht()
    {
        // Takes the lock on the data folder; a second attempt fails and yields null while the
        // first is held, and disposing the first frees it again. No UI is involved, so a plain
        // Fact is enough.
        Assert.True(Program.SperreBelegen(_daten, out var sperre));
        Assert.NotNull(sperre);
        Assert.False(Program.SperreBelegen(_daten, out var zweite));
        Assert.Null(zweite);
        sperre.Dispose();
        Assert.True(Program.SperreBelegen(_daten, out var dritte));
        dritte!.Dispose();
    }
}
