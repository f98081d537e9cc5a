namespace WinterdienstProtokoll.Core.Weather;

/// <summary>
/// Abrufen der Wetterlage für den aktuellen Protokollstandort.
/// </summary>
public interface IWeatherService
{
    /// <summary>Gibt es überhaupt einen Standort zum Abfragen?</summary>
    bool HasLocation { get; }

    /// <summary>
    /// Fetches the weather for the current protocol site; HasLocation tells whether there is a site
    /// to query.
    /// </summary>
    Task<WeatherSnapshot?> GetAsync(CancellationToken cancellationToken = default);
}
