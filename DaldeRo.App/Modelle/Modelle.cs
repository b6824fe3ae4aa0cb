/*
 * View-model building blocks for the interface. There is a base class that raises property-change
 * notifications and a command that logs exceptions and passes them on. Input fields show their
 * hint only once touched, and address field groups convert to and from the core Adresse. Small
 * wrappers present saved recipients, batch rows and dialogs. FeldVm separates typing from loading:
 * the Wert setter clears the hint, marks the field touched and fires WertGeaendert, while Laden
 * does none of that. Dialog buttons are Befehl instances, so errors in their actions go through
 * the same logging path.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;
using DaldeRo.Core;

namespace DaldeRo.App.Modelle;

/// <summary>Basis für alles, was die Oberfläche anzeigt und was sich ändern kann.</summary>
public abstract class Beobachtbar : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Assigns only when the default comparer sees a difference, and only then notifies. The return
    /// value lets callers raise dependent notifications only on a real change. name defaults to the
    /// calling property's name.
    /// </summary>
    protected bool Setze<T>(ref T feld, T wert, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(feld, wert)) return false;
        feld = wert;
        Geaendert(name);
        return true;
    }

    protected void Geaendert([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}

/// <summary>Ein Schaltknopf, der Fehler weiterreicht statt verschluckt.</summary>
public sealed class Befehl : ICommand
{
    /// <summary>
    /// All three constructors end up in this one delegate, and the two shorter ones ignore the
    /// parameter.
    /// </summary>
    private readonly Func<object?, Task> _ausfuehren;
    private readonly Func<bool>? _erlaubt;

    /// <summary>
    /// The synchronous action runs inside the delegate invocation in Execute's try, so its
    /// exceptions are caught as well.
    /// </summary>
    public Befehl(Action ausfuehren, Func<bool>? erlaubt = null)
        : this(_ => { ausfuehren(); return Task.CompletedTask; }, erlaubt) { }

    public Befehl(Func<Task> ausfuehren, Func<bool>? erlaubt = null)
        : this(_ => ausfuehren(), erlaubt) { }

    public Befehl(Func<object?, Task> ausfuehren, Func<bool>? erlaubt = null)
    {
        _ausfuehren = ausfuehren;
        _erlaubt = erlaubt;
    }

    /// <summary>Was passiert, wenn ein Knopf etwas verbockt.</summary>
    public static Action<Exception>? UnerwarteterFehler;

    public event EventHandler? CanExecuteChanged;
    /// <summary>
    /// Without a predicate the command is always enabled.
    /// </summary>
    public bool CanExecute(object? parameter) => _erlaubt?.Invoke() ?? true;
    /// <summary>
    /// ICommand.Execute must return void, so this is async void, and an exception that left it
    /// would escape to the caller's context. Every exception except OutOfMemoryException is
    /// therefore caught here.
    /// </summary>
    public async void Execute(object? parameter)
    {
        try { await _ausfuehren(parameter); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // The exception is logged first, then handed to UnerwarteterFehler if one is set.
            // Otherwise it is only logged.
            Fehlerprotokoll.Schreibe("Knopf", ex);
            UnerwarteterFehler?.Invoke(ex);
        }
    }

    /// <summary>
    /// CanExecute is not re-checked by itself; call this whenever state read by the predicate
    /// changes.
    /// </summary>
    public void NeuPruefen() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>Ein Feld, das zeigt, was falsch ist – aber nur, wenn schon hineingeschrieben wurde.</summary>
public sealed class FeldVm : Beobachtbar
{
    private string _wert;
    private string? _hinweis;
    private bool _beruehrt;

    public FeldVm(string schluessel, string wert = "")
    {
        _wert = wert;
        Schluessel = schluessel;
    }

    public string Schluessel { get; }

    /// <summary>Meldet jede Eingabe, die den Wert ändert.</summary>
    public event Action? WertGeaendert;

    public string Wert
    {
        get => _wert;
        set
        {
            // A null value becomes "", and an unchanged value returns early with no hint reset or
            // event. The hint is cleared through the field, not the Hinweis setter. Fehler and
            // HatFehler are then refreshed once through Sichtbar.
            if (!Setze(ref _wert, value ?? "", nameof(Wert))) return;
            _hinweis = null;
            Beruehrt = true;
            Sichtbar();
            WertGeaendert?.Invoke();
        }
    }

    /// <summary>Setzt den Wert von aussen, ohne dass das nach einer Eingabe aussieht.</summary>
    public void Laden(string wert)
    {
        // This bypasses Setze, so Wert is announced even when equal, the hint stays, and
        // WertGeaendert does not fire. The field counts as touched only when non-empty, so a
        // loaded empty field shows no error until typed into.
        _wert = wert ?? "";
        Geaendert(nameof(Wert));
        Beruehrt = !string.IsNullOrEmpty(_wert);
    }

    /// <summary>Erst wenn das Feld berührt ist, wird ein Fehler angezeigt.</summary>
    public bool Beruehrt { get => _beruehrt; set { if (Setze(ref _beruehrt, value)) Sichtbar(); } }
    public string? Hinweis { get => _hinweis; set { if (Setze(ref _hinweis, value)) Sichtbar(); } }

    /// <summary>
    /// A hint set on an untouched field stays stored but hidden. Example: Hinweis "Pflicht" with
    /// Beruehrt false gives Fehler null.
    /// </summary>
    public string? Fehler => Beruehrt ? _hinweis : null;
    public bool HatFehler => Fehler is not null;

    private void Sichtbar()
    {
        Geaendert(nameof(Fehler));
        Geaendert(nameof(HatFehler));
    }
}

/// <summary>Die Felder einer Adresse, einmal für den Empfänger und einmal für den Zahler.</summary>
public sealed class AdresseVm
{
    public FeldVm Name { get; }
    public FeldVm Strasse { get; }
    public FeldVm Hausnummer { get; }
    public FeldVm Plz { get; }
    public FeldVm Ort { get; }
    public FeldVm Land { get; }

    public AdresseVm(string praefix)
    {
        // Keys are prefix plus field name. For example, praefix "Zahler" gives "Zahler.Name".
        Name = new FeldVm($"{praefix}.Name");
        Strasse = new FeldVm($"{praefix}.Strasse");
        Hausnummer = new FeldVm($"{praefix}.Hausnummer");
        Plz = new FeldVm($"{praefix}.Plz");
        Ort = new FeldVm($"{praefix}.Ort");
        // Land starts as "CH", and Laden below also falls back to it.
        Land = new FeldVm($"{praefix}.Land", "CH");
    }

    public IEnumerable<FeldVm> Felder => [Name, Strasse, Hausnummer, Plz, Ort, Land];

    /// <summary>
    /// Every field is trimmed, except Land, which goes through Laender.Normalisiert instead.
    /// </summary>
    public Adresse AlsAdresse() => new()
    {
        Name = Name.Wert.Trim(),
        Strasse = Strasse.Wert.Trim(),
        Hausnummer = Hausnummer.Wert.Trim(),
        Plz = Plz.Wert.Trim(),
        Ort = Ort.Wert.Trim(),
        Land = Laender.Normalisiert(Land.Wert),
    };

    public void Laden(Adresse a)
    {
        Name.Laden(a.Name);
        Strasse.Laden(a.Strasse);
        Hausnummer.Laden(a.Hausnummer);
        Plz.Laden(a.Plz);
        Ort.Laden(a.Ort);
        Land.Laden(string.IsNullOrWhiteSpace(a.Land) ? "CH" : a.Land);
    }

    /// <summary>
    /// Builds a complete Adresse on each read.
    /// </summary>
    public bool IstLeer => AlsAdresse().IstLeer;
}

/// <summary>Ein Wert aus einem Drop-down-Menü mit einer Erklärung daneben.</summary>
public sealed record Wahl<T>(T Wert, string Text, string? Erklaerung = null)
{
    /// <summary>
    /// Returns only the label, so list controls show Text.
    /// </summary>
    public override string ToString() => Text;
}

/// <summary>Ein gespeicherter Empfänger in der Liste am Rand.</summary>
public sealed class EmpfaengerEintrag : Beobachtbar
{
    private Empfaenger _daten;
    public EmpfaengerEintrag(Empfaenger daten) => _daten = daten;
    /// <summary>
    /// Anzeigename derives from Daten, so a real replacement announces both.
    /// </summary>
    public Empfaenger Daten { get => _daten; set { if (Setze(ref _daten, value)) Geaendert(nameof(Anzeigename)); } }
    public string Anzeigename => Daten.Anzeigename;
    public override string ToString() => Anzeigename;
}

/// <summary>Eine Zeile der Serie in der Vorschau.</summary>
public sealed class SerienZeileVm : Beobachtbar
{
    public SerienZeileVm(SerienZeile zeile, int index)
    {
        Zeile = zeile;
        Index = index;
    }

    public SerienZeile Zeile { get; }
    public int Index { get; }

    public string Nummer => Zeile.Zeile.ToString();
    public string Name => Zeile.Name;
    /// <summary>
    /// "keine Rechnung" appears only for a row without an invoice and without hints. Otherwise the
    /// amount is shown, or "offen" when Betrag is null.
    /// </summary>
    public string Betrag => Zeile.OhneRechnung && Zeile.Hinweise.Count == 0
        ? "keine Rechnung"
        : Zeile.Rechnung.Betrag is { } b ? $"{Zeile.Rechnung.Waehrung} {Texte.BetragFormatiert(b)}" : "offen";
    public bool IstOk => Zeile.IstOk;
    public bool HatFehler => Zeile.Hinweise.Count > 0;
    public bool IstOhneRechnung => Zeile.OhneRechnung && Zeile.Hinweise.Count == 0;
    /// <summary>
    /// Rows without an invoice are drawn dimmed.
    /// </summary>
    public double Deckkraft => IstOhneRechnung ? 0.55 : 1;
    /// <summary>
    /// Shows the first hint plus a count of the rest. For example, 3 hints give "&lt;first&gt; (und
    /// 2 weitere Hinweise)".
    /// </summary>
    public string? Fehler => Zeile.Hinweise.Count == 0
        ? null
        : Zeile.Hinweise[0].Text + (Zeile.Hinweise.Count switch { 1 => "", 2 => " (und 1 weiterer Hinweis)", _ => $" (und {Zeile.Hinweise.Count - 1} weitere Hinweise)" });

    public override string ToString() => $"Zeile {Nummer}: {Name}, {Betrag}" + (HatFehler ? ". Fehler: " + Fehler : "");
}

/// <summary>Ein Dialog für Bestätigungen, Hinweise und Fehler.</summary>
public sealed class DialogVm
{
    private readonly bool _neinIstAbbruch;

    public DialogVm(
        string titel, string text, string jaText, Action ja,
        string? neinText = null, Action? nein = null, string? extraText = null, Action? extra = null, bool neinIstAbbruch = true, bool istGefaehrlich = false)
    {
        // Escape uses Nein only when a Nein text exists and neinIstAbbruch is true. Otherwise it
        // triggers Ja.
        _neinIstAbbruch = neinIstAbbruch;
        IstGefaehrlich = istGefaehrlich;
        ExtraText = extraText;
        // Missing actions become no-op commands, so Extra and Nein are never null.
        Extra = new Befehl(extra ?? (() => { }));
        Titel = titel;
        Text = text;
        JaText = jaText;
        NeinText = neinText;
        Ja = new Befehl(ja);
        Nein = new Befehl(nein ?? (() => { }));
    }

    /// <summary>Was Escape tut: Abbrechen, wo es das gibt, sonst das Einzige, das der Dialog kann.</summary>
    public Befehl Escape => _neinIstAbbruch && HatNein ? Nein : Ja;

    /// <summary>Ja löscht oder überschreibt etwas: Die Ansicht zeigt den Knopf rot.</summary>
    public bool IstGefaehrlich { get; }

    /// <summary>Eine dritte, optionale Schaltfläche.</summary>
    public string? ExtraText { get; }
    public bool HatExtra => ExtraText is not null;
    public Befehl Extra { get; }

    public string Titel { get; }
    public string Text { get; }
    public string JaText { get; }
    public string? NeinText { get; }
    /// <summary>
    /// Whether Nein is shown depends on its text, not on whether an action was given.
    /// </summary>
    public bool HatNein => NeinText is not null;
    public Befehl Ja { get; }
    public Befehl Nein { get; }
}
