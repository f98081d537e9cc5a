namespace WinterdienstProtokoll.Core.Sending;

/// <summary>
/// Die Wörter der Verzweigung am Abschluss. Der Dialog muss sagen, was als Nächstes mit dem Protokoll geschieht.
/// </summary>
public static class OutboxWording
{
    /// <summary>
    /// Wohin das Protokoll nach dem Abschluss geht.
    /// </summary>
    /// <param name="mailConfigured">
    /// Ob der Versand von der Maschine aus stattfindet.
    /// </param>
    public static string Destination(bool mailConfigured) => mailConfigured ? "versenden" : "in den Ausgang legen";

    /// <summary>
    /// Die Rückfrage beim Abschluss mit Vorgang, Wegpunktzahl und Ziel des Protokolls.
    /// </summary>
    public static string StopQuestion(string subject, int waypoints, bool mailConfigured)
        => $"{subject} mit {Zaehlwort.WegpunkteDativ(waypoints)} abschließen und {Destination(mailConfigured)}?";
}
