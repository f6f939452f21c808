namespace ElvaVik.Console.Wpf;

/// <summary>Die eigenen Werte des Betrachters für den Empfangsbericht.</summary>
public sealed class Betrachterwerte
{
    private long _gezeigt, _zuletztTick;

    /// <summary>Der Betrachter zählt jedes Bild, das er zeigt.</summary>
    public void BildGezeigt()
    {
        Interlocked.Increment(ref _gezeigt);
        Interlocked.Exchange(ref _zuletztTick, Environment.TickCount64);
    }

    /// <summary>Weitere JSON-Felder, jedes mit einem Komma davor: gezeigte Bilder und ms seit dem letzten.</summary>
    public string Felder(long jetztTick)
    {
        var zuletzt = Interlocked.Read(ref _zuletztTick);
        return $",\"gezeigt\":{Interlocked.Read(ref _gezeigt)}" + (zuletzt == 0 ? "" : $",\"seitGezeigtMs\":{jetztTick - zuletzt}");
    }
}
