namespace WinterdienstProtokoll.Viewer;

/// <summary>Ein Eintrag im Verlauf: Uhrzeit, Text und Akzentfarbe.</summary>
public sealed record Verlaufszeile(string Zeit, string Text, string Farbe);
