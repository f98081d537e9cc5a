using System;

namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Eine Zeile im CSV-Protokoll der mobilen Winterdienst-App.
///
/// <para>
/// Textfelder, deren Spalte eine Datei nicht kennt, kommen beim Leser als leerer Text;
/// Zahlenfelder ohne lesbaren Wert als <c>null</c>.
/// </para>
/// </summary>
public sealed record ProtocolRow
{
    /// <summary>Aufzeichnungszeitpunkt; null, wenn der Wert nicht lesbar war.</summary>
    public DateTimeOffset? Timestamp { get; init; }

    /// <summary>Fahrer; leer, wenn die Datei die Spalte nicht kennt.</summary>
    public string Driver { get; init; } = string.Empty;

    /// <summary>Fahrzeug; leer wie oben.</summary>
    public string Vehicle { get; init; } = string.Empty;

    /// <summary>Strecke; leer, wenn die Datei die Spalte nicht kennt.</summary>
    public string Route { get; init; } = string.Empty;

    /// <summary>Breitengrad in WGS84; null bei Zeile ohne Position.</summary>
    public double? Latitude { get; init; }

    /// <summary>Längengrad in WGS84; null bei Zeile ohne Position.</summary>
    public double? Longitude { get; init; }

    /// <summary>Positionsgenauigkeit in Metern; null ohne Position oder Messwert.</summary>
    public double? AccuracyMeters { get; init; }

    /// <summary>Maßnahme.</summary>
    public string Measure { get; init; } = string.Empty;

    /// <summary>
    /// Streugut, <c>"kein Streugut"</c> oder <c>""</c> (nicht erklärt).
    /// </summary>
    public string GritType { get; init; } = string.Empty;

    /// <summary>Ausgebrachte Menge in g/m²; null ohne Messwert.</summary>
    public double? GritAmountGramsPerSquareMeter { get; init; }

    /// <summary>Witterung oder <c>""</c> (nicht erklärt).</summary>
    public string Weather { get; init; } = string.Empty;

    /// <summary>Lufttemperatur in °C; null ohne Messwert.</summary>
    public double? TemperatureCelsius { get; init; }

    /// <summary>
    /// Ereignis oder leerer Text.
    /// </summary>
    public string Incident { get; init; } = string.Empty;

    /// <summary>Schneehöhe in cm; null ohne Messwert.</summary>
    public double? SnowDepthCm { get; init; }

    /// <summary>Fahrbahnzustand oder <c>""</c> (nicht erklärt).</summary>
    public string RoadCondition { get; init; } = string.Empty;

    /// <summary>Ort bei Handstreuung; leer wie bei <see cref="Driver"/>.</summary>
    public string HandSpreadingLocation { get; init; } = string.Empty;

    /// <summary>Bezeichnung der Strecke; leer wie bei <see cref="Driver"/>.</summary>
    public string RouteLabel { get; init; } = string.Empty;

    /// <summary>
    /// Protokollart oder <c>""</c> (nicht erklärt).
    /// </summary>
    public string Kind { get; init; } = string.Empty;

    /// <summary>Gerät oder <c>""</c> (nicht erklärt).</summary>
    public string Equipment { get; init; } = string.Empty;

    /// <summary>
    /// Streckenklasse; leer wie bei <see cref="Driver"/>.
    /// </summary>
    public string RouteClass { get; init; } = string.Empty;

    /// <summary>
    /// Standzeit in Takten – die Protokoll-Spalte „Standzeit_Takte“; null ohne lesbaren Wert.
    /// </summary>
    public int? StandstillTicks { get; init; }

    /// <summary>
    /// True, wenn eine Standzeit von mehr als null Takten erfasst ist.
    /// </summary>
    public bool ClosesStandstill => StandstillTicks is > 0;

    /// <summary>Strecke mit ihrer Bezeichnung – oder ohne, wenn keine erklärt wurde.</summary>
    public string DescribeRoute()
        => RouteLabel.Length > 0 ? $"{Route} — {RouteLabel}" : Route;

    /// <summary>
    /// Positionierter Eintrag ohne Ereignis.
    /// </summary>
    public bool IsWaypoint => Latitude is not null && Longitude is not null && Incident.Length == 0;

    /// <summary>
    /// Streuung als Text: „Streugut, 120 g/m²“ oder nur das Streugut ohne Mengenangabe –
    /// leer, wenn kein Streugut erklärt wurde.
    /// </summary>
    public string DescribeGrit()
    {
        // "kein Streugut" is matched exactly and case-sensitively; any other spelling is shown as
        // a grit type.
        if (GritType.Length == 0 || GritType == GritTypes.None)
        {
            return string.Empty;
        }

        // "0.#" drops trailing zeros and rounds to one decimal, so 120 shows as "120" and 12.34 as
        // "12.3".
        return GritAmountGramsPerSquareMeter is double g
            ? $"{GritType}, {g:0.#} g/m²"
            : GritType;
    }
}
