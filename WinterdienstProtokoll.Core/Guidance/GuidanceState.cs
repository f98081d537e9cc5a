namespace WinterdienstProtokoll.Core.Guidance;

/// <summary>Left or right, for a turn indicator.</summary>
public enum TurnDirection
{
    Straight,
    Left,
    Right,
}

/// <summary>Where a position stands relative to a route line.</summary>
public sealed record GuidanceState
{
    /// <summary>Index of the nearest line point; negative while there is no route or position.</summary>
    public int NearestIndex { get; init; } = -1;

    /// <summary>Distance from the nearest line point (m); NaN while there is no route or position.</summary>
    public double OffRouteMeters { get; init; } = double.NaN;

    /// <summary>True if the position is close enough to the line to count as on it.</summary>
    public bool IsOnRoute { get; init; }

    /// <summary>Distance driven so far — measured to the nearest point (m).</summary>
    public double DoneMeters { get; init; }

    /// <summary>Distance still to go (m), to the nearest point.</summary>
    public double RemainingMeters { get; init; }

    /// <summary>Progress from 0 to 1.</summary>
    public double Progress { get; init; }

    /// <summary>Distance to the next marked turn (m); null if there is none in sight.</summary>
    public double? NextTurnInMeters { get; init; }

    public TurnDirection NextTurn { get; init; } = TurnDirection.Straight;

    /// <summary>A short German line for the display.</summary>
    public string Describe()
    {
        // The order matters: waiting for a fix comes before off-route, and off-route before turn
        // hints.
        if (NearestIndex < 0)
            return "Warte auf Ortung";

        if (!IsOnRoute)
            return $"{OffRouteMeters:0} m neben der Strecke";

        // Example: 1,250 m reads "noch 1.3 km" and 950 m reads "noch 950 m". The decimal mark
        // follows the current culture.
        string remaining = RemainingMeters >= 1000
            ? $"noch {RemainingMeters / 1000:0.0} km"
            : $"noch {RemainingMeters:0} m";

        // A turn distance with Straight is never shown; the plain on-route line is used instead.
        if (NextTurnInMeters is { } turn && NextTurn != TurnDirection.Straight)
        {
            string side = NextTurn == TurnDirection.Left ? "links" : "rechts";
            return $"In {turn:0} m {side} · {remaining}";
        }

        return "Auf der Strecke · " + remaining;
    }
}
