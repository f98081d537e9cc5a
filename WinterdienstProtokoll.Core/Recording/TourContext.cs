namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// The grit types of the protocol.
/// </summary>
public static class GritTypes
{
    /// <summary>The default grit type, used when nothing was spread.</summary>
    public const string None = "kein Streugut";

    /// <summary>
    /// Ordered grit-type list for the picker.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        None,
        "Salz (trocken)",
        "Feuchtsalz",
        "Sole",
        "Splitt",
        "Sand",
        "Granulat",
    ];
}

/// <summary>
/// The vehicle/equipment kinds of the protocol.
/// </summary>
public static class EquipmentKinds
{
    /// <summary>The default equipment, used when nothing was mounted.</summary>
    public const string None = "kein Aufbau";

    /// <summary>
    /// Ordered equipment list ("Art des Geräts/Aufbaus") for the picker.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        None,
        "Streuer",
        "Schneepflug",
        "Schneepflug und Streuer",
        "Seitenräumschild",
        "Kehrmaschine",
        "Handgerät",
    ];
}

/// <summary>
/// Weather conditions of the protocol.
/// </summary>
public static class WeatherConditions
{
    /// <summary>
    /// Ordered list of selectable weather conditions.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "trocken",
        "bewölkt",
        "Nebel",
        "Schneefall",
        "starker Schneefall",
        "Schneeverwehungen",
        "Schneeregen",
        "Regen",
        "gefrierender Regen (Blitzeis)",
        "Reifglätte",
    ];
}

/// <summary>
/// Road conditions of the protocol.
/// </summary>
public static class RoadConditions
{
    /// <summary>The unset road condition.</summary>
    public const string None = "";

    /// <summary>
    /// Ordered list of selectable road conditions.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "trocken",
        "feucht",
        "nass",
        "Schneematsch",
        "Schneedecke geschlossen",
        "festgefahrene Schneedecke",
        "überfrierende Nässe",
        "Eisglätte",
    ];
}

/// <summary>
/// Quick-select locations for "Handstreuung" recordings.
/// </summary>
public static class HandSpreadingLocations
{
    /// <summary>Catch-all location.</summary>
    public const string Other = "Sonstiges";

    /// <summary>
    /// Ordered quick-select locations for hand-spreading waypoints. <see cref="Other"/> is last.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "Bushaltestelle",
        "Treppe / Stufenanlage",
        "Fußgängerüberweg",
        "Straßeneinmündung",
        "Zugang öffentliches Gebäude",
        "Gehweg an Engstelle",
        "Brücke / Unterführung",
        Other,
    ];
}

/// <summary>
/// Quick-select reasons/comments for incidents ("Besonderheiten").
/// </summary>
public static class IncidentKinds
{
    /// <summary>
    /// Catch-all reason.
    /// </summary>
    public const string Other = "Sonstiges";

    /// <summary>
    /// Ordered quick-select reasons. <see cref="Other"/> is last.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        "Falsch geparktes Fahrzeug — Durchfahrt blockiert",
        "Baustelle — Abschnitt nicht befahrbar",
        "Straße gesperrt",
        "Abschnitt wegen Hindernis ausgelassen",
        "Fahrzeugstörung",
        "Streugut nachgefasst",
        Other,
    ];
}

/// <summary>
/// The tour metadata of an Arbeitsprotokoll.
/// </summary>
public sealed record TourContext
{
    /// <summary>Driver(s) of the service.</summary>
    public required string Driver { get; init; }

    /// <summary>Vehicle of the service.</summary>
    public required string Vehicle { get; init; }

    /// <summary>Equipment/buildup of the vehicle, one of <see cref="EquipmentKinds.All"/>.</summary>
    public string Equipment { get; init; } = string.Empty;

    /// <summary>Route identifier of the service area.</summary>
    public required string Route { get; init; }

    /// <summary>Route label.</summary>
    public string RouteLabel { get; init; } = string.Empty;

    /// <summary>Road class of the route.</summary>
    public string RouteClass { get; init; } = string.Empty;

    /// <summary>Measure of the service, one of <see cref="MeasureType"/>.</summary>
    public required MeasureType Measure { get; init; }

    /// <summary>Grit type of the service, one of <see cref="GritTypes.All"/>; <see cref="GritTypes.None"/> when nothing was spread.</summary>
    public string GritType { get; init; } = GritTypes.None;

    /// <summary>Grit amount in grams per square meter; null when unknown or not spread.</summary>
    public double? GritAmountGramsPerSquareMeter { get; init; }

    /// <summary>Weather during the service, one of <see cref="WeatherConditions.All"/>.</summary>
    public required string Weather { get; init; }

    /// <summary>Temperature in degrees Celsius; null when not checked.</summary>
    public double? TemperatureCelsius { get; init; }

    /// <summary>Snow depth in centimeters; null when not checked.</summary>
    public double? SnowDepthCm { get; init; }

    /// <summary>Road condition during the service, one of <see cref="RoadConditions.All"/>; <see cref="RoadConditions.None"/> when unset.</summary>
    public string RoadCondition { get; init; } = RoadConditions.None;

    /// <summary>
    /// Location of the current hand-spreading waypoint, one of
    /// <see cref="HandSpreadingLocations.All"/>; empty outside such a deployment.
    /// </summary>
    public string HandSpreadingLocation { get; init; } = string.Empty;

    /// <summary>Form kind of the protocol, see <see cref="ProtocolKinds"/>.</summary>
    public ProtocolKind Kind { get; init; }

    /// <summary>
    /// Returns the context as persisted: whitespace trimmed and measure-dependent fields
    /// cleared where they cannot apply (grit off a non-spreading measure, amount retained
    /// only for measures that require one).
    /// </summary>
    public TourContext Normalized()
    {
        // Every text field is trimmed except Weather, RoadCondition, GritType and
        // HandSpreadingLocation. A field that is only whitespace becomes empty, not null.
        TourContext normalized = this with
        {
            Driver = Driver.Trim(),
            Vehicle = Vehicle.Trim(),
            Route = Route.Trim(),
            RouteLabel = RouteLabel.Trim(),
            Equipment = Equipment.Trim(),
            RouteClass = RouteClass.Trim(),
        };

        // Any measure that does not spread grit has its grit type reset to GritTypes.None and its
        // amount cleared. This includes Wegstrecke, even though StatesGrit counts Wegstrecke as
        // gritted distance.
        if (!Measures.Spreads(Measure))
        {
            // Both Kontrollfahrt with "Sole" and 20 g/m² and Räumen with "Splitt" end up saved as
            // "kein Streugut" with no amount.
            normalized = normalized with { GritType = GritTypes.None, GritAmountGramsPerSquareMeter = null };
        }
        else if (!Measures.RequiresAmount(Measure))
        {
            // Handstreuung keeps its grit type but loses its amount, because only Streuen and
            // RaeumenUndStreuen require an amount.
            normalized = normalized with { GritAmountGramsPerSquareMeter = null };
        }

        // The hand-spreading location is kept only for Handstreuung. For every other measure it is
        // saved as empty.
        if (Measure != MeasureType.Handstreuung)
        {
            normalized = normalized with { HandSpreadingLocation = string.Empty };
        }
        // The returned copy leaves the original untouched, and calling Normalized again gives the
        // same result.
        return normalized;
    }
}
