using System.Globalization;
using System.Text;
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Core.Guidance;

/// <summary>
/// The mapped line of a standing route (<c>.strecke</c>) — the track a field staff member's GPS is
/// guided along.
///
/// <para>How it comes into being: every driven route's protocol already records the coordinates of
/// its waypoints. <see cref="FromProtocol" /> turns exactly that into a line.</para>
///
/// <para>One file per route code.</para>
/// </summary>
public sealed record RouteGeometry
{
    /// <summary>File extension of a mapped route.</summary>
    public const string Extension = ".strecke";

    /// <summary>Readings less accurate than this are not mapped — they would bulge the line outward.</summary>
    public const double MaxAccuracyMeters = 25;

    /// <summary>The route code this line belongs to ("1001", "B17_F14", …).</summary>
    public required string Code { get; init; }

    public string Label { get; init; } = string.Empty;

    /// <summary>The line itself, in driving order.</summary>
    public IReadOnlyList<GeoPoint> Points { get; init; } = Array.Empty<GeoPoint>();

    /// <summary>Where the line came from ("aus Protokoll erfasst", …).</summary>
    public string Source { get; init; } = string.Empty;

    /// <summary>A line needs at least two points.</summary>
    public bool IsEmpty => Points.Count < 2;

    /// <summary>Length of the whole line in metres.</summary>
    public double LengthMeters
    {
        get
        {
            double metres = 0;
            for (int i = 1; i < Points.Count; i++)
                metres += Points[i - 1].DistanceTo(Points[i]);
            return metres;
        }
    }

    /// <summary>The bounding box: south-west and north-east corner.</summary>
    public (GeoPoint Southwest, GeoPoint Northeast) Bounds()
    {
        // With no points there is no box; callers get two default points rather than an exception.
        if (Points.Count == 0)
            return (default, default);
        double south = Points.Min(p => p.Latitude), north = Points.Max(p => p.Latitude);
        double west = Points.Min(p => p.Longitude), east = Points.Max(p => p.Longitude);
        return (new GeoPoint(south, west), new GeoPoint(north, east));
    }

    /// <summary>Index and distance (m) of the line point closest to the given position.</summary>
    public (int Index, double DistanceMeters) NearestTo(GeoPoint position)
    {
        // -1 and NaN together mark "no points", so callers can tell an empty line from a real
        // distance.
        int index = -1;
        double best = double.MaxValue;
        for (int i = 0; i < Points.Count; i++)
        {
            double distance = Points[i].DistanceTo(position);
            if (distance < best)
            {
                best = distance;
                index = i;
            }
        }
        // The NaN keeps an empty line from reporting double.MaxValue as a distance.
        return (index, index < 0 ? double.NaN : best);
    }

    /// <summary>
    /// Builds a line from the recordings of a route's protocols.
    ///
    /// Every waypoint row with coordinates contributes, in order. Inaccurate readings are skipped, and
    /// a <b>sequence guard</b> accepts a vertex only if it lies within <see cref="PlausibleJumpMeters" />
    /// of the reading before. The result is then simplified.
    /// </summary>
    public static RouteGeometry FromProtocol(string code, string label,
        IEnumerable<ProtocolRow> rows, double toleranceMeters = 8)
    {
        ArgumentNullException.ThrowIfNull(rows);

        List<GeoPoint> points = [];
        GeoPoint? previous = null;
        foreach (ProtocolRow row in rows)
        {
            // Only waypoint rows that carry both coordinates can place a vertex; anything else is
            // skipped silently.
            if (!row.IsWaypoint ||
                row.Latitude is not { } latitude || row.Longitude is not { } longitude)
                continue;

            // Rows booked as a route-distance measure do not mark where the line runs.
            if (string.Equals(row.Measure, Measures.Label(MeasureType.Wegstrecke), StringComparison.OrdinalIgnoreCase))
                continue;

            // A row without an accuracy value is accepted; only a reported value above 25 m
            // rejects it.
            if (row.AccuracyMeters is { } accuracy && accuracy > MaxAccuracyMeters)
                continue;

            var point = new GeoPoint(latitude, longitude);
            // A driving line has no single coordinate more than PlausibleJumpMeters from the one
            // before — accepting one would pull the line straight across to a distant measurement.
            var jump = previous is { } last && last.DistanceTo(point) > PlausibleJumpMeters;
            // Every reading moves the guard's reference, so after a gap the line goes on with the
            // next reading that fits instead of rejecting all that follow.
            previous = point;
            if (jump)
                continue;

            points.Add(point);
        }

        // The result can still have fewer than two points; check IsEmpty before guiding along it.
        return new RouteGeometry
        {
            Code = code,
            Label = label,
            Points = Simplify(points, toleranceMeters),
            Source = "aus Protokoll erfasst",
        };
    }

    /// <summary>Largest jump between two accepted measurements (m).</summary>
    private const double PlausibleJumpMeters = 300;

    /// <summary>
    /// Reduces redundant points with the Ramer–Douglas–Peucker algorithm: a point stays only where the
    /// line genuinely changes direction, so runs of measurements along a straight are reduced to their
    /// two ends. Endpoints are always kept.
    /// </summary>
    public static IReadOnlyList<GeoPoint> Simplify(IReadOnlyList<GeoPoint> points, double toleranceMeters)
    {
        ArgumentNullException.ThrowIfNull(points);
        // Two points cannot be reduced, and a tolerance of zero or less turns simplification off;
        // the input list itself is returned.
        if (points.Count < 3 || toleranceMeters <= 0)
            return points;

        bool[] keep = new bool[points.Count];
        // Both endpoints are kept before the recursion, so it only ever decides about interior
        // points.
        keep[0] = true;
        keep[^1] = true;
        Simplify(0, points.Count - 1);

        // The filter keeps the original order, so the line still runs in driving order.
        return [.. points.Where((_, i) => keep[i])];

        void Simplify(int first, int last)
        {
            // With no point strictly between first and last there is nothing to test.
            if (last <= first + 1)
                return;

            double worst = 0;
            int worstIndex = -1;
            for (int i = first + 1; i < last; i++)
            {
                double dist = AbstandZurLinie(points[i], points[first], points[last]);
                if (dist > worst)
                {
                    worst = dist;
                    worstIndex = i;
                }
            }

            // worstIndex stays -1 when every interior point lies exactly on the chord, so the
            // whole span collapses. Example: with tolerance 8, a point 5 m off the chord is
            // dropped and one 12 m off is kept.
            if (worstIndex < 0 || worst <= toleranceMeters)
                return;

            keep[worstIndex] = true;
            // The kept point is the shared end of both halves, so each half is measured against
            // its own chord.
            Simplify(first, worstIndex);
            Simplify(worstIndex, last);
        }
    }

    /// <summary>Distance in metres from a point to a segment, in a local flat-earth approximation.</summary>
    internal static double AbstandZurLinie(GeoPoint punkt, GeoPoint von, GeoPoint bis)
    {
        // Local metric coordinates in metres, centred on the segment start.
        const double metersPerDegreeLatitude = 111_320;
        // The cosine at the segment start shrinks longitude degrees. At 48° latitude, cos is about
        // 0.669, so one degree of longitude is about 74,500 m. This only holds for short segments.
        double cosRef = Math.Cos(von.Latitude * Math.PI / 180);

        double x = (punkt.Longitude - von.Longitude) * metersPerDegreeLatitude * cosRef;
        double y = (punkt.Latitude - von.Latitude) * metersPerDegreeLatitude;
        double x2 = (bis.Longitude - von.Longitude) * metersPerDegreeLatitude * cosRef;
        double y2 = (bis.Latitude - von.Latitude) * metersPerDegreeLatitude;

        double lengthSquared = x2 * x2 + y2 * y2;
        // A zero-length segment is a single point, so the plain distance is returned and division
        // by zero is avoided.
        if (lengthSquared <= 0)
            return Math.Sqrt(x * x + y * y);

        // Clamping t to 0..1 measures to the nearer endpoint when the foot of the perpendicular
        // falls outside the segment.
        double t = Math.Clamp((x * x2 + y * y2) / lengthSquared, 0, 1);
        double dx = x - t * x2, dy = y - t * y2;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    // ---------------------------------------------------------------------------------------------
    // Persistence — a small, tolerant text format
    // ---------------------------------------------------------------------------------------------

    public string Serialize()
    {
        var sb = new StringBuilder();
        // '|' separates fields and '\n' separates records. A code or label containing either
        // cannot be read back as written.
        sb.Append("Strecke|").Append(Code).Append('|').Append(Label).Append('\n');
        if (Source.Length > 0)
            sb.Append("Quelle|").Append(Source).Append('\n');
        // Six decimal places are about 0.1 m of latitude. The invariant culture keeps '.' as the
        // decimal mark, so Parse reads it back on any locale.
        foreach (GeoPoint point in Points)
            sb.Append(point.Latitude.ToString("0.000000", CultureInfo.InvariantCulture)).Append('|')
              .Append(point.Longitude.ToString("0.000000", CultureInfo.InvariantCulture)).Append('\n');
        return sb.ToString();
    }

    /// <summary>Parses a file's text; returns null for empty or hopeless input.</summary>
    public static RouteGeometry? Parse(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return null;

        string code = string.Empty, label = string.Empty, source = string.Empty;
        List<GeoPoint> points = [];
        // Split on '\n' only; the Trim calls and the tolerant double parse absorb a trailing '\r'
        // from CRLF files.
        foreach (string raw in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = raw.Split('|');
            if (parts[0] == "Strecke" && parts.Length >= 2)
            {
                code = parts[1].Trim();
                label = parts.Length > 2 ? parts[2].Trim() : string.Empty;
            }
            else if (parts[0] == "Quelle" && parts.Length >= 2)
            {
                source = parts[1].Trim();
            }
            else if (parts.Length >= 2 &&
                     double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                     double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
            {
                points.Add(new GeoPoint(lat, lon));
            }
        }

        // Without a code the file cannot be matched to a route, so it counts as unreadable even if
        // it has points.
        return code.Length == 0
            ? null
            : new RouteGeometry { Code = code, Label = label, Points = points, Source = source };
    }

    public static string FileNameFor(string code) => ProtocolFileName.Sanitize(code) + Extension;
}
