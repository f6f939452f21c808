namespace ElvaVik.Console.Wpf;

/// <summary>Der Weg, auf dem Eingaben zum Host gehen.</summary>
public enum Eingabeweg { Keiner, Datenkanal, Vermittlung }

/// <summary>Wählt den Weg für Eingaben: der Datenkanal, wenn er offen ist, sonst der Vermittlungsdienst.</summary>
public static class Eingabewahl
{
    public static Eingabeweg Waehle(bool datenkanalOffen, bool vermittlungVerbunden) =>
        datenkanalOffen ? Eingabeweg.Datenkanal
        : vermittlungVerbunden ? Eingabeweg.Vermittlung : Eingabeweg.Keiner;

    /// <summary>Gibt es überhaupt einen Weg?</summary>
    public static bool Steuerbar(bool datenkanalOffen, bool vermittlungVerbunden) =>
        Waehle(datenkanalOffen, vermittlungVerbunden) != Eingabeweg.Keiner;
}
