namespace WinterdienstProtokoll.Core.Recording;

/// Namen gehören nicht ins Protokoll. Freitext wird nicht gefiltert; die
/// Schreibstellen zeigen stattdessen den Hinweis am Feld, an dem man tippt.
public static class FreeText
{
    /// <summary>
    /// Free text is not filtered for names, so this hint must stand at each input field.
    /// </summary>
    public const string Hint = "Keine Namen eintragen — der Text geht unverändert ins Protokoll.";
}
