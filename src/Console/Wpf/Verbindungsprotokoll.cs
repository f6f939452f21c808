namespace ElvaVik.Console.Wpf;

/// <summary>Das Verbindungsprotokoll: eine Datei im temporären Ordner, eine Zeile je Ereignis.</summary>
public static class Verbindungsprotokoll
{
    private static readonly object Schloss = new();

    /// <summary>Für den Empfänger: schreibt über <see cref="Schreibe"/>.</summary>
    public static Action<string> Logger => Schreibe;

    /// <summary>Hängt die Zeile mit Uhrzeit an.</summary>
    public static void Schreibe(string zeile)
    {
        try
        {
            lock (Schloss)
                File.AppendAllText(Path.Combine(Path.GetTempPath(), "elvavik-verbindung.log"),
                    $"{DateTime.Now:HH:mm:ss.fff}  {zeile}{Environment.NewLine}");
        }
        catch (IOException) { /* Das Protokoll ist nebensächlich. */ }
    }
}
