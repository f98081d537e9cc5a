namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// German display labels for protocol kinds.
/// </summary>
public static class ProtocolKinds
{
    /// <summary>
    /// Returns an empty label for any kind not listed, rather than throwing.
    /// </summary>
    public static string Label(ProtocolKind kind) => kind switch
    {
        ProtocolKind.Winterdienst => nameof(ProtocolKind.Winterdienst),
        ProtocolKind.Kontrollfahrt => nameof(ProtocolKind.Kontrollfahrt),
        _ => string.Empty,
    };
}

/// <summary>
/// The route/measure scheme of the Winterdienst protocol.
/// </summary>
public static class Measures
{
    /// <summary>Ordered selection list for the activity picker.</summary>
    public static readonly IReadOnlyList<MeasureType> All =
    [
        MeasureType.Kontrollfahrt,
        MeasureType.Raeumen,
        MeasureType.Streuen,
        MeasureType.RaeumenUndStreuen,
        MeasureType.Wegstrecke,
        MeasureType.Handstreuung,
    ];

    /// <summary>Measures offered for a Winterdienst protocol.</summary>
    public static readonly IReadOnlyList<MeasureType> Winterdienst =
    [
        MeasureType.Wegstrecke,
        MeasureType.Raeumen,
        MeasureType.Streuen,
        MeasureType.RaeumenUndStreuen,
        MeasureType.Handstreuung,
    ];

    /// <summary>Measures offered for a control drive.</summary>
    public static readonly IReadOnlyList<MeasureType> Leitung =
    [
        MeasureType.Wegstrecke,
        MeasureType.Kontrollfahrt,
    ];

    /// <summary>German label of a measure.</summary>
    public static string Label(MeasureType measure) => measure switch
    {
        MeasureType.Kontrollfahrt => nameof(MeasureType.Kontrollfahrt),
        MeasureType.Raeumen => "Räumen",
        MeasureType.Streuen => "Streuen",
        MeasureType.RaeumenUndStreuen => "Räumen und Streuen",
        MeasureType.Wegstrecke => nameof(MeasureType.Wegstrecke),
        MeasureType.Handstreuung => "Handstreuung",
        _ => "unbekannt",
    };

    /// <summary>Whether the measure spreads grit, i.e. a grit type and amount apply.</summary>
    public static bool Spreads(MeasureType measure) => measure is
        MeasureType.Streuen or MeasureType.RaeumenUndStreuen or MeasureType.Handstreuung;

    /// <summary>Whether a route section counts as "gestreute Wegstrecke" in the driver's time record.</summary>
    /// <remarks>
    /// Spreading measures plus explicit Wegstrecke segments; Kontrollfahrt and Räumen do not
    /// count.
    /// </remarks>
    public static bool StatesGrit(MeasureType measure) => measure is
        MeasureType.Streuen or MeasureType.RaeumenUndStreuen
        or MeasureType.Handstreuung or MeasureType.Wegstrecke;

    /// <summary>Whether the measure carries a grit amount.</summary>
    public static bool RequiresAmount(MeasureType measure) => measure is
        MeasureType.Streuen or MeasureType.RaeumenUndStreuen;

    /// <summary>Whether the measure records waypoints.</summary>
    public static bool RecordsWaypoints(MeasureType measure) => measure != MeasureType.Wegstrecke;

    /// <summary>Finds the measure whose label matches, ignoring case; null when none does.</summary>
    public static MeasureType? FromLabel(string label)
    {
        // Searches only the measures in All, so a measure left out of that list can never be found
        // by its label.
        foreach (MeasureType measure in All)
        {
            // The match is ordinal and ignores case, so "räumen und streuen" finds
            // RaeumenUndStreuen. Umlauts must still match, so "Raeumen" finds nothing. A null
            // label never matches.
            if (string.Equals(Label(measure), label, StringComparison.OrdinalIgnoreCase))
            {
                return measure;
            }
        }
        // Returns null both for a label that is unknown and for "unbekannt", the label Label gives
        // to values outside the enum.
        return null;
    }

    /// <summary>Whether waypoint recording may be paused during the measure.</summary>
    public static bool MayPauseWaypoints(MeasureType measure) => measure is
        MeasureType.Wegstrecke or MeasureType.Handstreuung;

    /// <summary>Whether the measure treats the road surface.</summary>
    public static bool Treats(MeasureType measure) => measure is
        MeasureType.Raeumen or MeasureType.Streuen
        or MeasureType.RaeumenUndStreuen or MeasureType.Handstreuung;
}
