namespace WinterdienstProtokoll.Core.Guidance;

/// <summary>
/// Geodätischer Punkt in WGS84-Grad.
/// </summary>
public readonly record struct GeoPoint(double Latitude, double Longitude)
{
    /// <summary>Großkreisdistanz in Metern (Haversine) — genau genug für Einsatzabstände.</summary>
    public double DistanceTo(GeoPoint other)
    {
        double deltaLatitude = (other.Latitude - this.Latitude) * Math.PI / 180.0;
        double deltaLongitude = (other.Longitude - this.Longitude) * Math.PI / 180.0;
        // h is the haversine of the central angle, in the range 0 to 1; atan2 stays numerically
        // stable for both very short and nearly antipodal distances.
        double h = (Math.Sin(deltaLatitude / 2) * Math.Sin(deltaLatitude / 2))
            + (Math.Cos(this.Latitude * Math.PI / 180.0)
                * Math.Cos(other.Latitude * Math.PI / 180.0)
                * Math.Sin(deltaLongitude / 2) * Math.Sin(deltaLongitude / 2));
        const double EarthRadiusMeters = 6_371_000.0;
        return EarthRadiusMeters * 2.0 * Math.Atan2(Math.Sqrt(h), Math.Sqrt(1.0 - h));
    }
}

/// <summary>
/// Achsparallele Ausdehnung auf EPSG:3857-Meterebene — Grundlage für den
/// WMS-<c>BBOX</c> (<see cref="BasemapService"/>).
/// </summary>
public readonly record struct MapExtent(double MinX, double MinY, double MaxX, double MaxY)
{
    public double Width => this.MaxX - this.MinX;

    public double Height => this.MaxY - this.MinY;

    /// <summary>
    /// WGS84-Grad → EPSG:3857-Meter (sphärische Mercator-Formel). Den zulässigen
    /// Breitenbereich stellt der Aufrufer sicher.
    /// </summary>
    public static (double X, double Y) ToMercator(GeoPoint punkt)
    {
        // 20037508.34 is half the Mercator world width in metres, so longitude 180 maps to that x
        // and longitude 0 to x 0.
        double mx = punkt.Longitude * 20037508.34 / 180.0;
        // Latitude 0 gives tan(45°)=1, so y is 0. At ±90 the tangent goes to infinity or zero and
        // y has no finite value, which is why callers must keep latitude in range.
        double my = Math.Log(Math.Tan((90.0 + punkt.Latitude) * Math.PI / 360.0))
            / (Math.PI / 180.0) * 20037508.34 / 180.0;
        return (mx, my);
    }

    /// <summary>
    /// Cache-Schlüssel: Ausdehnung auf Meter gerundet; die Pixelgröße gehört zum
    /// <see cref="IBasemapService"/>-Vertrag, nicht zur Ausdehnung.
    /// </summary>
    public string CacheKey => string.Format(
        System.Globalization.CultureInfo.InvariantCulture,
        "{0:0}_{1:0}_{2:0}_{3:0}",
        this.MinX, this.MinY, this.MaxX, this.MaxY);
}
