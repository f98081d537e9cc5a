namespace WinterdienstProtokoll.Core.Alerting;

public enum AlertOutcome
{
    /// <summary>
    /// Open attempts are the ones still to be called; Next picks the first of them.
    /// </summary>
    Open = 0,
    Reached = 1,
    NotReached = 2,
    /// Der Leiter bricht ab — der Rest bleibt so im Protokoll stehen.
    Skipped = 3,
}

/// Ein einzelner Anruf. Das Ergebnis ist allein, was der Leiter eingetragen hat.
public sealed record AlertAttempt
{
    public required AlertContact Contact { get; init; }
    /// 1 = erste Runde, 2 = erste Nachforderung …
    public required int Round { get; init; }
    public AlertOutcome Outcome { get; init; } = AlertOutcome.Open;
    public DateTimeOffset? CalledAt { get; init; }
    public TimeSpan? Duration { get; init; }

    /// <summary>
    /// Any value not listed, including Open, reads as "offen".
    /// </summary>
    public static string Label(AlertOutcome outcome) => outcome switch
    {
        AlertOutcome.Reached => "erreicht",
        AlertOutcome.NotReached => "nicht erreicht",
        AlertOutcome.Skipped => "übersprungen",
        _ => "offen",
    };
}
