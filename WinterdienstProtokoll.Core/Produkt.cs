namespace WinterdienstProtokoll.Core;

/// Einheitlicher Produktname für Titel und App-Fenster.
public static class Produkt
{
    /// <summary>
    /// Shown in titles and app windows; changing it changes every place that reads it.
    /// </summary>
    public const string Name = "Zenvetec Winterdienst";
}
