namespace WinterdienstProtokoll.Core.Alerting;

/// Der Ablauf einer Alarmierung — in sich, ohne Telefon.
///  • Ein Anruf pro Eintrag, nichts automatisch.
///  • Nicht Erreichte werden in einer neuen Runde neu gewählt. Die Versuche
///    stehen drin und landen im Protokoll.
public sealed class AlertRun
{
    public AlertRun(AlertList list, string leader, DateTimeOffset startedAt)
    {
        ArgumentNullException.ThrowIfNull(list);
        List = list;
        Leader = (leader ?? string.Empty).Trim();
        StartedAt = startedAt;
        // Only active, usable contacts get an attempt; an empty list makes the run finished from
        // the start.
        foreach (var c in list.Callable)
            _attempts.Add(new AlertAttempt { Contact = c, Round = 1 });
    }

    public AlertList List { get; }
    public string Leader { get; }
    public DateTimeOffset StartedAt { get; }

    private readonly List<AlertAttempt> _attempts = [];
    public IReadOnlyList<AlertAttempt> Attempts => _attempts;

    public AlertAttempt? Next => _attempts.FirstOrDefault(a => a.Outcome == AlertOutcome.Open);
    public bool IsFinished => Next is null;

    public int ReachedCount => _attempts.Count(a => a.Outcome == AlertOutcome.Reached);
    public int NotReachedCount => _attempts.Count(a => a.Outcome == AlertOutcome.NotReached);
    public int OpenCount => _attempts.Count(a => a.Outcome == AlertOutcome.Open);

    /// Etwas zum Nachfordern übrig — im letzten Versuch nicht erreicht oder übersprungen.
    public bool CanRetry => LetzteVersuche().Any(a => a.Outcome is AlertOutcome.NotReached or AlertOutcome.Skipped);

    /// <summary>
    /// Always writes to the first open attempt, in list order; does nothing once all are recorded.
    /// </summary>
    public void Record(AlertOutcome outcome, DateTimeOffset at, TimeSpan? duration = null)
    {
        var next = Next;
        if (next is null) return;
        var i = _attempts.IndexOf(next);
        _attempts[i] = next with { Outcome = outcome, CalledAt = at, Duration = duration };
    }

    /// Der Leiter gibt ab. Der Rest steht als «übersprungen» im Protokoll —
    /// nicht als erreicht, denn niemand ist aufgestanden.
    public void Abort(DateTimeOffset at)
    {
        for (var i = 0; i < _attempts.Count; i++)
            if (_attempts[i].Outcome == AlertOutcome.Open)
                _attempts[i] = _attempts[i] with { Outcome = AlertOutcome.Skipped, CalledAt = at };
    }

    /// Neu wählen, was nicht erreicht wurde. Eine neue Runde, nicht die alte
    /// überschrieben — so bleiben alle Versuche im Protokoll.
    public int RetryNotReached()
    {
        var erneut = LetzteVersuche()
            .Where(a => a.Outcome is AlertOutcome.NotReached or AlertOutcome.Skipped)
            .Select(a => a.Contact)
            .ToList();
        var runde = _attempts.Count == 0 ? 2 : _attempts.Max(a => a.Round) + 1;
        foreach (var c in erneut)
            _attempts.Add(new AlertAttempt { Contact = c, Round = runde });
        return erneut.Count;
    }

    /// Je Mensch nur der letzte Versuch — wer in Runde 1 nicht erreicht wurde
    /// und in Runde 2 erreicht, ist nicht mehr nachzufordern.
    private IEnumerable<AlertAttempt> LetzteVersuche()
        => _attempts.GroupBy(a => a.Contact).Select(gruppe => gruppe.Last());
}
