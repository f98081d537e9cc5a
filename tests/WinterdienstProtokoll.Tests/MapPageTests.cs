/*
 * Records a short tour through a RecordingSession, reads the completed protocol back, and checks
 * the HTML that MapPage.Build renders from those rows and the legend that MapPage.Legende derives
 * from them. A second test covers rows that carry no position.
 */
using System.Text.RegularExpressions;
using WinterdienstProtokoll.Core.Recording;
using WinterdienstProtokoll.Viewer;

namespace WinterdienstProtokoll.Tests;

/// <summary>V1: the viewer's map page, compiled in from the viewer's source.</summary>
public sealed class MapPageTests : IDisposable
{
    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void MapPage_DrawsTrackPerMeasure_StartEndAndIncidentMarks_AndTheLegendNamesExactlyThose()
    {
        var session = new RecordingSession(new ProtocolStorage(_folder.Path));
        var at = Tour.Start;
        session.Begin(Tour.Context(), at);
        for (var i = 0; i < 5; i++)
        {
            // The tour has three fixes before the switch and two after it. Together with the
            // switch row's own position, they give the two three-point polylines asserted below,
            // one per measure.
            if (i == 3)
            {
                // With a fresh fix, so the switch row is an Ereignis with a position as well.
                session.ChangeMeasure(MeasureType.Raeumen, at);
            }

            at = at.AddSeconds(10);
            session.ReportFix(Tour.Latitude + i * 0.001, Tour.Longitude, 5, at);
            session.Tick(at);
        }

        session.LogIncident("Baustelle <Nord>", at.AddSeconds(1));
        var rows = ProtocolReader.ReadAll(session.Complete(at.AddMinutes(5))!);

        var page = MapPage.Build(rows);

        // Captures each polyline's stroke colour and its points list. Splitting the list on spaces
        // counts the points.
        var lines = Regex.Matches(page, "<polyline [^>]*stroke=\"(#[0-9A-F]{6})\"[^>]*points=\"([^\"]*)\"");
        Assert.Equal([("#00838F", 3), ("#1565C0", 3)],
            lines.Select(m => (m.Groups[1].Value, m.Groups[2].Value.Split(' ').Length)));
        // Expects one start mark, one end mark and two incident triangles, one for the measure
        // switch and one for the logged incident.
        Assert.Equal(["●", "■", "▲", "▲"], Regex.Matches(page, "class=\"marke\"[^>]*>(.)<").Select(m => m.Groups[1].Value));
        Assert.Contains("Baustelle &lt;Nord&gt;", page);
        // The page must load nothing from outside, so no http text may appear anywhere in it.
        Assert.DoesNotContain("http", page);
        Assert.Equal(
            [("━", "Räumen und Streuen"), ("━", "Räumen"), ("●", "Beginn"), ("■", "Ende"), ("▲", "Ereignis")],
            MapPage.Legende(rows));
    }

    [Fact]
    public void MapPage_WithoutPositions_SaysSo_AndHasNoLegend()
    {
        ProtocolRow[] rows = [new() { Incident = "Aufzeichnung begonnen — Streuen", Measure = "Streuen" }];

        Assert.Contains("keine Zeile mit Position", MapPage.Build(rows));
        Assert.Empty(MapPage.Legende(rows));
    }
}
