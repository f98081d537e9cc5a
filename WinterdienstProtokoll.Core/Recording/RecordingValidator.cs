namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Pre-departure checks on an Erfassung. Runs before recording starts, so a
/// driver who has forgotten the vehicle or the road condition learns now, not
/// after an hour of tour.
/// </summary>
public static class RecordingValidator
{
    public const int MinimumDriverNameLength = 3;
    public const int MinimumVehicleLength = 2;
    public const double MinimumTemperature = -40;
    public const double MaximumTemperature = 40;

    /// <summary>
    /// Returns a German message naming what to fix, or <c>null</c> when the
    /// context is fit to record with.
    /// </summary>
    public static string? Validate(TourContext context, RouteCatalog? catalog = null, bool requireGritAmount = true)
    {
        if (context is null)
        {
            return "Bitte die Angaben zur Fahrt ausfüllen.";
        }

        // Trimmed length, so "  Al " with two letters fails the three-letter minimum.
        if (string.IsNullOrWhiteSpace(context.Driver) || context.Driver.Trim().Length < MinimumDriverNameLength)
        {
            return "Bitte eintragen, wer die Fahrt durchführt.";
        }

        if (string.IsNullOrWhiteSpace(context.Vehicle) || context.Vehicle.Trim().Length < MinimumVehicleLength)
        {
            return "Bitte das Fahrzeug eintragen — Kennzeichen oder Fahrzeugnummer.";
        }

        // Only Winterdienst demands the Aufbau; other kinds pass without it.
        if (context.Kind == ProtocolKind.Winterdienst && string.IsNullOrWhiteSpace(context.Equipment))
        {
            return "Bitte den Aufbau auswählen — Pflug, Streuer oder beides.";
        }

        // A Kontrollfahrt may run without a route code.
        if (!(context.Kind == ProtocolKind.Kontrollfahrt && string.IsNullOrWhiteSpace(context.Route))
            && !(catalog ?? RouteCatalog.Default).IsKnown(context.Route))
        {
            return "Bitte eine Strecke auswählen.";
        }

        if (string.IsNullOrWhiteSpace(context.Weather))
        {
            return "Bitte die Witterung auswählen.";
        }

        if (context.TemperatureCelsius is not { } temperature)
        {
            return "Bitte die Temperatur eintragen.";
        }

        // Bounds are inclusive: -40 and 40 are accepted.
        if (temperature < MinimumTemperature || temperature > MaximumTemperature)
        {
            return $"Die Temperatur muss zwischen {MinimumTemperature:0} und {MaximumTemperature:0} Grad liegen.";
        }

        if (string.IsNullOrWhiteSpace(context.RoadCondition))
        {
            return "Bitte den Fahrbahnzustand auswählen.";
        }

        if (Measures.Spreads(context.Measure))
        {
            // GritTypes.None is also the default grit RecordingSession starts with.
            if (string.IsNullOrWhiteSpace(context.GritType) || context.GritType == GritTypes.None)
            {
                return "Beim Streuen muss das Streugut angegeben werden.";
            }

            if (requireGritAmount
                && Measures.RequiresAmount(context.Measure)
                && context.GritAmountGramsPerSquareMeter is not > 0)
            {
                return "Beim Streuen muss die Ausbringmenge in Gramm je Quadratmeter angegeben werden.";
            }
        }

        return null;
    }
}
