/*
 * Builds a route line from a recorded protocol and checks guidance along it. RecordedRows records
 * fixes through RecordingSession into the test's TempFolder and reads the rows back.
 * RouteGeometry.FromProtocol turns them into a simplified point line that can be serialized and
 * parsed. RouteGuidance.For places a position against a line and describes the turn ahead, the
 * remaining distance, or how far the position is off the line.
 */
using WinterdienstProtokoll.Core.Guidance;
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Tests;

/// <summary>C12: the route line gained from a recorded protocol, and guidance along it.</summary>
public sealed class GuidanceTests : IDisposable
{
    /// <summary>
    /// At this latitude 0.001° of latitude is about 111 m, and 0.0015° of longitude is about 111 m
    /// too.
    /// </summary>
    private const double Lat = Tour.Latitude;
    private const double Lon = Tour.Longitude;

    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Drives 334 m north and 334 m east, with one inaccurate fix and one jump in between, then
    /// adds a Wegstrecke row far away.
    /// </summary>
    private IReadOnlyList<ProtocolRow> RecordedRows()
    {
        // This storage has no signer, since only the protocol rows are needed.
        var session = new RecordingSession(new ProtocolStorage(_folder.Path));
        var at = Tour.Start;
        session.Begin(Tour.Context(), at);
        (double, double, double)[] fixes =
        [
            (Lat, Lon, 5), (Lat + 0.001, Lon, 5), (Lat + 0.002, Lon, 5), (Lat + 0.003, Lon, 5),
            (Lat + 0.0035, Lon + 0.0005, 40), (Lat + 0.003, Lon + 0.01, 5),
            (Lat + 0.003, Lon + 0.0015, 5), (Lat + 0.003, Lon + 0.003, 5), (Lat + 0.003, Lon + 0.0045, 8),
        ];
        // The fifth fix reports 40 m accuracy. The sixth jumps about 0.01° of longitude (roughly
        // 740 m) east. The line expected below contains neither.
        foreach (var (latitude, longitude, accuracy) in fixes)
        {
            at = at.AddSeconds(10);
            session.ReportFix(latitude, longitude, accuracy, at);
            session.Tick(at);
        }

        var rows = ProtocolReader.ReadAll(session.Complete(at.AddMinutes(1))!);
        // The Wegstrecke row is added after reading, beyond the line's east end, and must be
        // ignored.
        return [.. rows, new ProtocolRow { Latitude = Lat + 0.003, Longitude = Lon + 0.006, Measure = "Wegstrecke" }];
    }

    [Fact]
    public void LineFromProtocol_LeavesOutInaccuratePointsJumpsAndWegstrecke_AndIsSimplified()
    {
        var line = RouteGeometry.FromProtocol("F3", "Grundterrain", RecordedRows());

        // Collinear points on the north leg and on the east leg collapse, leaving start, corner
        // and end.
        Assert.Equal([(48.1, 11.5), (48.103, 11.5), (48.103, 11.5045)],
            line.Points.Select(p => (Math.Round(p.Latitude, 6), Math.Round(p.Longitude, 6))));
        // 0.003° north (about 334 m) plus 0.0045° east (about 334 m) gives 668 m.
        Assert.Equal(668, line.LengthMeters, 0);

        // The line is serialized with LF and parsed back with CRLF, so Parse accepts both line
        // endings.
        var stored = RouteGeometry.Parse(line.Serialize().Replace("\n", "\r\n"))!;
        Assert.Equal(("F3", "Grundterrain", "aus Protokoll erfasst"), (stored.Code, stored.Label, stored.Source));
        Assert.Equal(line.Points, stored.Points);
        // The slash is dropped from the route code.
        Assert.Equal("B17F14.strecke", RouteGeometry.FileNameFor("B17/F14"));
        // A bare point line without the leading fields does not parse.
        Assert.Null(RouteGeometry.Parse("48.1|11.5\n"));

        // After a gap of more than 300 m the line goes on from the next reading that fits.
        ProtocolRow[] gap = [new() { Latitude = Lat, Longitude = Lon }, new() { Latitude = Lat + 0.004, Longitude = Lon },
            new() { Latitude = Lat + 0.005, Longitude = Lon }];
        // From the first to the last reading is 0.005° of latitude, about 556 m.
        Assert.Equal(556, RouteGeometry.FromProtocol("F3", "", gap).LengthMeters, 0);
    }

    [Fact]
    public void Guidance_NamesTheTurnAhead_TheRestOfTheLine_AndWhenOffIt()
    {
        var line = RouteGeometry.FromProtocol("F3", "", RecordedRows());

        // Just north of the first point the next turn is the corner, where the line turns from
        // north to east, which is right.
        var atStart = RouteGuidance.For(line, new GeoPoint(Lat + 0.0001, Lon));
        Assert.Equal((0, true, TurnDirection.Right), (atStart.NearestIndex, atStart.IsOnRoute, atStart.NextTurn));
        Assert.Equal("In 334 m rechts · noch 668 m", atStart.Describe());

        var atCorner = RouteGuidance.For(line, new GeoPoint(Lat + 0.003, Lon + 0.0002));
        // At the corner half the length is behind, and with no turn left only the remaining
        // distance is named.
        Assert.Equal(0.5, atCorner.Progress, 2);
        Assert.Equal("Auf der Strecke · noch 334 m", atCorner.Describe());

        // This position is 0.001° south of the line's east end, about 111 m off the line.
        var beside = RouteGuidance.For(line, new GeoPoint(Lat + 0.002, Lon + 0.0045));
        Assert.False(beside.IsOnRoute);
        Assert.Equal("111 m neben der Strecke", beside.Describe());

        // A missing position and a missing line both fall back to the waiting text.
        Assert.Equal("Warte auf Ortung", RouteGuidance.For(line, null).Describe());
        Assert.Equal("Warte auf Ortung", RouteGuidance.For(null, new GeoPoint(Lat, Lon)).Describe());
    }

    [Fact]
    public void Guidance_MeasuresTheDistanceToTheLine_NotToItsPoints()
    {
        var line = RouteGeometry.FromProtocol("F3", "", RecordedRows());

        // Midway along the north leg there is no line point, yet the distance comes out as 0: it
        // is measured to the segment.
        var midway = RouteGuidance.For(line, new GeoPoint(Lat + 0.0015, Lon));
        Assert.True(midway.IsOnRoute);
        Assert.Equal(0, midway.OffRouteMeters, 1);

        // 0.001344° of longitude west is about 100 m here, which already counts as off the route.
        var beside = RouteGuidance.For(line, new GeoPoint(Lat + 0.0015, Lon - 0.001344));
        Assert.False(beside.IsOnRoute);
        Assert.Equal("100 m neben der Strecke", beside.Describe());
    }

    [Fact]
    public void Guidance_TellsALeftTurnFromARightOne()
    {
        // This line goes north and then west, which is a left turn.
        var line = new RouteGeometry
        {
            Code = "F4",
            Points = [new GeoPoint(Lat, Lon), new GeoPoint(Lat + 0.003, Lon), new GeoPoint(Lat + 0.003, Lon - 0.0045)],
        };

        var state = RouteGuidance.For(line, new GeoPoint(Lat, Lon));

        Assert.Equal(TurnDirection.Left, state.NextTurn);
        Assert.StartsWith("In 334 m links", state.Describe());
    }
}
