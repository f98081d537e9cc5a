using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace WinterdienstProtokoll.Core.Weather;

/// <summary>
/// Die Koordinaten des Ortes, auf drei Nachkommastellen gerundet: das sind rund
/// hundert Meter, und für den Wetterbericht genügt das mit viel Luft.
/// </summary>
public sealed record WeatherLocation
{
    /// <summary>
    /// Three decimals are about 111 m of latitude; east-west the step shrinks with latitude.
    /// </summary>
    public const int Stellen = 3;

    /// <summary>
    /// Positiv im Norden, negativ im Süden; positiv im Osten, negativ im Westen.
    /// </summary>
    public required double Latitude { get; init; }

    public required double Longitude { get; init; }

    /// <summary>
    /// Rundet Breite und Länge auf <see cref="Stellen"/> Nachkommastellen.
    /// </summary>
    public static WeatherLocation Round(double latitude, double longitude) =>
        new()
        {
            Latitude = Math.Round(latitude, Stellen),
            Longitude = Math.Round(longitude, Stellen),
        };

    /// <summary>
    /// Die dienstliche Fassung mit Dezimalkomma, fest in deutscher Schreibweise
    /// (<c>de-DE</c>) und mit drei Nachkommastellen.
    /// </summary>
    public string Display => Latitude.ToString("0.000", CultureInfo.GetCultureInfo("de-DE")) + " · "
        + Longitude.ToString("0.000", CultureInfo.GetCultureInfo("de-DE"));

    /// <summary>
    /// Die Abfrage: immer mit Dezimalpunkt, auch bei ausländischer Kultur.
    /// </summary>
    public string Query => "lat=" + Latitude.ToString("0.###", CultureInfo.InvariantCulture)
        + "&lon=" + Longitude.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Innerhalb der gültigen Bereiche und nicht der Nullpunkt im Atlantik — der ist
    /// die Zahl, die zustande kommt, wenn der Ort fehlend hinterlassen wird.
    /// </summary>
    public bool IsPlausible =>
        Latitude is >= -90 and <= 90 && Longitude is >= -180 and <= 180
        && (Math.Abs(Latitude) > 0.001 || Math.Abs(Longitude) > 0.001);
}
