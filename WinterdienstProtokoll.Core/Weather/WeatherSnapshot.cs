using System;
using System.Collections.Generic;
using System.Linq;

namespace WinterdienstProtokoll.Core.Weather;

/// <summary>
/// Eine Wetterlage am Einsatzort, gemeldet vom DWD.
/// </summary>
public sealed record WeatherSnapshot
{
    public DateTimeOffset? Timestamp { get; init; }

    public double? TemperatureCelsius { get; init; }

    public double? DewPointCelsius { get; init; }

    public double? PrecipitationMm { get; init; }

    public double? WindGustKmh { get; init; }

    public double? VisibilityMeters { get; init; }

    public int? RelativeHumidityPercent { get; init; }

    /// <summary>
    /// Kondition als der DWD sie nennt: rain, sleet, snow, hail,
    /// thunderstorm, fog, dry.
    /// </summary>
    public string RawCondition { get; init; } = string.Empty;

    public string LocationName { get; init; } = string.Empty;

    public IReadOnlyList<WeatherAlert> Alerts { get; init; }
        = Array.Empty<WeatherAlert>();

    public IReadOnlyList<WeatherAlert> WinterAlerts
        => Alerts.Where(a => a.IsWinterRelevant).ToList();

    /// <summary>
    /// Reifglätte: kein fallender Niederschlag, aber ein klarer Frostwert —
    /// der DWD meldet dann oft „dry", obwohl die Fahrbahn glatt ist.
    /// </summary>
    public bool SuggestsHoarFrost
    {
        get
        {
            // Without both temperature and dew point no frost judgement is made, so missing
            // readings never suggest hoar frost.
            if (TemperatureCelsius is not { } temp
                || DewPointCelsius is not { } dew)
            {
                return false;
            }

            // Example: 1.0 °C with dew point -0.5 °C is a spread of 1.5, so with no precipitation
            // or at most 0.05 mm hoar frost is suggested. Above 3.0 °C it never is.
            return temp <= 3.0 && dew <= 0.5 && (temp - dew) <= 2.0
                && PrecipitationMm is null or <= 0.05;
        }
    }

    /// <summary>Verwehungen: kräftiger Wind bei Frost.</summary>
    public bool SuggestsDrifting
        => WindGustKmh is >= 30
           && TemperatureCelsius is { } temp && temp <= 1.0;

    /// <summary>Nebel: die Sichtweite drückt's durch.</summary>
    public bool SuggestsFog
        => VisibilityMeters is > 0 and < 1000;

    /// <summary>
    /// Das Wort fürs Einsatzprotokoll, wenn der DWD die Lage erkennt.
    /// </summary>
    public string? SuggestedWeather
    {
        get
        {
            // Missing precipitation counts as not heavy, and exactly 1.0 mm of snow already gives
            // "starker Schneefall".
            bool starkerNiederschlag = PrecipitationMm is >= 1.0;

            // The condition is matched case-insensitively, and an unknown or empty condition falls
            // through just like "dry".
            string? direkt = RawCondition.ToLowerInvariant() switch
            {
                "snow" => starkerNiederschlag ? "starker Schneefall" : "Schneefall",
                "sleet" => "Schneeregen",
                "rain" => TemperatureCelsius is <= 1.0
                        ? "gefrierender Regen (Blitzeis)"
                        : "Regen",
                // Hagel ist auf der Straße ein Wintergriff: als Schneeregen.
                "hail" => "Schneeregen",
                "thunderstorm" => "Regen",
                "fog" => "Nebel",
                "dry" => null, // kein Protokollbefund
                _ => null,
            };

            // A recognised condition always wins over the derived checks below.
            if (direkt is not null) return direkt;

            // The order sets the priority (hoar frost, then fog, then drifting), and only the
            // first match is returned.
            if (SuggestsHoarFrost) return "Reifglätte";
            if (SuggestsFog) return "Nebel";
            if (SuggestsDrifting) return "Schneeverwehungen";

            // Über „trocken" hinaus sagen wir nichts — das Protokoll nennt die
            // Fahrbahn, nicht die Sonne.
            return RawCondition.Equals("dry", StringComparison.OrdinalIgnoreCase)
                ? "trocken"
                : null;
        }
    }

    /// <summary>
    /// Hinweise zur Lage, soweit die Kondition sie noch nicht nennt.
    /// </summary>
    public IReadOnlyList<string> Hints
    {
        get
        {
            // Unlike SuggestedWeather, every matching check adds its own hint, so several can
            // appear together.
            var hints = new List<string>();
            if (SuggestsHoarFrost)
            {
                hints.Add("Reifglätte möglich — Taupunkt dicht an der Lufttemperatur, "
                          + "auch ohne Niederschlag.");
            }
            if (SuggestsDrifting)
            {
                hints.Add($"Verwehungen möglich — Böen bis {WindGustKmh:0} km/h bei Frost.");
            }
            if (SuggestsFog)
            {
                // SuggestsFog needs a visibility strictly between 0 and 1000 m, so a reading of 0
                // gives no hint.
                hints.Add($"Sichtweite nur {VisibilityMeters:0} m.");
            }
            return hints;
        }
    }
}
