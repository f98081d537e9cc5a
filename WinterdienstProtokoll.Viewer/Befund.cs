namespace WinterdienstProtokoll.Viewer;

/// <summary>Eine Zeile der Prüfspalte: Kennzeichen, Aussage und ihre Farbe.</summary>
public sealed record Befund(string Symbol, string Text, string Farbe);
