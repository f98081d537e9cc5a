namespace WinterdienstProtokoll.Viewer;

/// <summary>Eine berechnete Tageswertzeile.</summary>
public sealed record Eintrag(string Bezeichnung, string Wert, string Farbe = "#111111");
