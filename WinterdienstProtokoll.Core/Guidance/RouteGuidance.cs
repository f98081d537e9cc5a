namespace WinterdienstProtokoll.Core.Guidance;

/// <summary>
/// Guidance computed while driving: where does the position stand relative to the standing route,
/// how much of it is done, and where is the next marked turn.
///
/// Pure geometry over the line of a <see cref="RouteGeometry"/>. The distance to its nearest segment
/// answers "how far off the line", not "which way to go"; this adds the second dimension: along the
/// route or across it.
/// </summary>
public static class RouteGuidance
{
    /// <summary>
    /// Distance (m) beyond which the position counts as off the line — well above the routine noise
    /// of a line's 8 m tolerance.
    /// </summary>
    public const double OffRouteThresholdMeters = 40;

    /// <summary>
    /// A bend sharper than this (change of bearing in degrees between two segments) counts as a
    /// turn to be named.
    /// </summary>
    public const double TurnThresholdDegrees = 35;

    /// <summary>Look-ahead (m) for the next marked turn.</summary>
    public const double LookAheadMeters = 400;

    /// <summary>Guidance for a position along a route line; position-less or without a line gives the null state.</summary>
    public static GuidanceState For(RouteGeometry? route, GeoPoint? position)
    {
        if (route is null || route.IsEmpty || position is null)
            return new GuidanceState();

        var points = route.Points;
        int nearest = route.NearestTo(position.Value).Index;
        // Kept as a guard even though IsEmpty already ensures at least two points.
        if (nearest < 0)
            return new GuidanceState();
        // Off the line is measured to its nearest segment: a simplified line keeps only the ends
        // of a straight stretch, so the nearest point can be far away on the road itself.
        double offRoute = Enumerable.Range(1, points.Count - 1)
            .Min(i => RouteGeometry.AbstandZurLinie(position.Value, points[i - 1], points[i]));

        // Distance travelled so far: up to the nearest point, everything else is left.
        double done = 0;
        // Progress follows the nearest vertex, so it advances in steps of whole segments.
        for (int i = 1; i <= nearest; i++)
            done += points[i - 1].DistanceTo(points[i]);

        double total = route.LengthMeters;
        // Turns are only looked for while on the line; off it, a turn hint would be misleading.
        var onRoute = offRoute <= OffRouteThresholdMeters;

        (double? ahead, TurnDirection direction) = onRoute ? FindNextTurn(points, nearest) : (null, TurnDirection.Straight);

        return new GuidanceState
        {
            NearestIndex = nearest,
            OffRouteMeters = offRoute,
            IsOnRoute = onRoute,
            DoneMeters = done,
            RemainingMeters = Math.Max(total - done, 0),
            Progress = total > 0 ? Math.Clamp(done / total, 0, 1) : 0,
            NextTurnInMeters = ahead,
            NextTurn = direction,
        };
    }

    /// <summary>First bend of at least the threshold, looking ahead from the given index.</summary>
    private static (double? Metres, TurnDirection Direction) FindNextTurn(
        IReadOnlyList<GeoPoint> points, int from)
    {
        double ahead = 0;
        // The loop needs i + 1 for the outgoing segment, so the last vertex cannot be a turn. The
        // search stops once more than 400 m have been summed, and the segment that crosses 400 m
        // is still checked.
        for (int i = from + 1; i < points.Count - 1 && ahead <= LookAheadMeters; i++)
        {
            ahead += points[i - 1].DistanceTo(points[i]);
            double inBearing = Bearing(points[i - 1], points[i]);
            double outBearing = Bearing(points[i], points[i + 1]);
            // Example: bearing 350° in and 20° out gives +30°, not -330°. A positive change is a
            // clockwise bend, so it is reported as right.
            double change = Normalize(outBearing - inBearing);
            if (Math.Abs(change) >= TurnThresholdDegrees)
                return (ahead, change > 0 ? TurnDirection.Right : TurnDirection.Left);
        }

        return (null, TurnDirection.Straight);
    }

    /// <summary>Initial bearing in degrees from north (0–359).</summary>
    internal static double Bearing(GeoPoint von, GeoPoint bis)
    {
        double phi1 = von.Latitude * Math.PI / 180;
        double phi2 = bis.Latitude * Math.PI / 180;
        double dLambda = (bis.Longitude - von.Longitude) * Math.PI / 180;
        double x = Math.Sin(dLambda) * Math.Cos(phi2);
        double y = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLambda);
        // Atan2 returns -180..180; adding 360 and taking the modulus gives 0..360.
        return (Math.Atan2(x, y) * 180 / Math.PI + 360) % 360;
    }

    /// <summary>Maps an angle into −180…180.</summary>
    internal static double Normalize(double degrees) => (degrees + 540) % 360 - 180;
}
