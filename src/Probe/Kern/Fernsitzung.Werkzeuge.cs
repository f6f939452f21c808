/*
 * Reads the other side's replies about session actions, tools and chat from JSON text and passes
 * them to whoever is waiting. Each receiver returns false for kinds it does not handle, so the
 * caller can offer the message to another receiver. A list reply replaces the stored list and
 * completes any open list request. A result reply completes only the order whose tag it carries.
 * Shared fields change only under _werkzeugSchloss.
 */
using System.Text.Json;

namespace ElvaVik.Probe.Kern;

/// <summary>Der Teil der Sitzung, der die Antworten zu Sitzungsaktionen, Werkzeugen und Chat annimmt.</summary>
public sealed partial class Fernsitzung
{
    /// <summary>Sitzungsaktionen und Chat; wahr für die Arten, die hierher gehören.</summary>
    private bool EmpfangeSitzungswerkzeug(string art, string nachricht, string? wert)
    {
        // Any kind not listed falls to default and returns false, leaving the message for another
        // receiver.
        switch (art)
        {
            case "sa-list":
                var aktionen = Liste(nachricht, "aktionen", w => new Sitzungsaktion(
                    Aktionsfeld(w, "id"), Aktionsfeld(w, "titel"), Aktionsfeld(w, "beschreibung"),
                    Aktionsschalter(w, "bestaetigen"), Aktionsschalter(w, "trennt"), Aktionsschalter(w, "kommtZurueck"),
                    Aktionsfeld(w, "danach")));
                // The list is stored and the waiting request is completed under one lock, so code
                // that reads under the same lock sees both together. A second list for an already
                // completed request is stored, but TrySetResult leaves that request's result
                // unchanged.
                lock (_werkzeugSchloss) { _aktionen = aktionen; _aktionsliste?.TrySetResult(aktionen); }
                return true;
            case "sa-result":
                using (var dokument = JsonDocument.Parse(nachricht))
                {
                    var w = dokument.RootElement;
                    // Only one action order is held at a time. A result whose tag differs from
                    // that order's tag, such as a late answer to an earlier order, is dropped.
                    lock (_werkzeugSchloss)
                        if (_aktionsauftrag is { } auftrag && auftrag.Tag == Aktionsfeld(w, "tag"))
                            auftrag.Antwort.TrySetResult(new Aktionantwort(Aktionsschalter(w, "ok"), Aktionsfeld(w, "text")));
                }
                return true;
            case "chat":
                // A chat line arriving here is recorded with false as its first argument, as
                // opposed to the program's own lines. A missing value records nothing.
                if (wert != null) MerkeChat(new Chatzeile(false, wert));
                return true;
            default:
                return false;
        }
    }

    /// <summary>Werkzeuge; wahr für die Arten, die hierher gehören.</summary>
    private bool EmpfangeWerkzeug(string art, string nachricht)
    {
        switch (art)
        {
            case "qf-list":
                var werkzeuge = Liste(nachricht, "werkzeuge", w => new Werkzeug(
                    Werkzeugfeld(w, "id", 1000), Werkzeugfeld(w, "titel", 1000), Werkzeugfeld(w, "kategorie", 1000),
                    Werkzeugschalter(w, "mitAusgabe")));
                lock (_werkzeugSchloss) { _werkzeuge = werkzeuge; _werkzeugliste?.TrySetResult(werkzeuge); }
                return true;
            case "qf-result":
                using (var dokument = JsonDocument.Parse(nachricht))
                {
                    var w = dokument.RootElement;
                    // Tool orders are kept in a dictionary by tag, so several can be open at once.
                    // A result for an unknown tag is ignored, and the stored result always has
                    // true as its first flag.
                    lock (_werkzeugSchloss)
                        if (_werkzeugauftraege.TryGetValue(Werkzeugfeld(w, "tag", 1000), out var auftrag))
                            auftrag.TrySetResult(new Werkzeugergebnis(true, Werkzeugschalter(w, "ok"), Werkzeugfeld(w, "ausgabe", int.MaxValue)));
                }
                return true;
            default:
                return false;
        }
    }

    /// <summary>Die Einträge der Liste <paramref name="name"/>; fehlt sie, ist das Ergebnis leer.</summary>
    private static IReadOnlyList<T> Liste<T>(string nachricht, string name, Func<JsonElement, T> eintrag)
    {
        using var dokument = JsonDocument.Parse(nachricht);
        // A missing property or one that is not an array gives an empty list, so {"aktionen":null}
        // yields no entries. ToArray runs every entry factory before the document is disposed,
        // which the JsonElement values need.
        return dokument.RootElement.TryGetProperty(name, out var liste) && liste.ValueKind == JsonValueKind.Array
            ? liste.EnumerateArray().Select(eintrag).ToArray() : Array.Empty<T>();
    }
}
