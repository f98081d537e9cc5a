namespace WinterdienstProtokoll.Core.Weather;

/// <summary>
/// Eine amtliche Wetterwarnung.
/// </summary>
public sealed record WeatherAlert
{
    /// <summary>
    /// Die bezeichnende Ereignisart, möglichst deutsch (<c>event_de</c>); fehlt sie,
    /// dann die englische.
    /// </summary>
    public string Event { get; init; } = string.Empty;

    public string Headline { get; init; } = string.Empty;

    /// <summary>
    /// <c>minor</c> · <c>moderate</c> · <c>severe</c> · <c>extreme</c>.
    /// </summary>
    public string Severity { get; init; } = string.Empty;

    public DateTimeOffset? Start { get; init; }

    public DateTimeOffset? End { get; init; }

    /// <summary>
    /// Winterliche Ereignisse, erkannt an Wortstämmen in Ereignisart oder Überschrift.
    /// </summary>
    public bool IsWinterRelevant =>
        Contains("glätte") || Contains("glatt") || Contains("schnee")
        || Contains("frost") || Contains("eis") || Contains("blitzeis");

    /// <summary>
    /// OrdinalIgnoreCase compares per character without culture rules, so "Glätte" matches
    /// "glätte"; the ä is not equated with ae.
    /// </summary>
    private bool Contains(string needle) =>
        Event.Contains(needle, StringComparison.OrdinalIgnoreCase)
        || Headline.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
