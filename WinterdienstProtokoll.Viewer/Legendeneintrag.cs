namespace WinterdienstProtokoll.Viewer;

/// <summary>Ein Eintrag der Kartenlegende: das Zeichen auf der Karte und was es bedeutet.</summary>
public sealed record Legendeneintrag(string Symbol, string Text);
