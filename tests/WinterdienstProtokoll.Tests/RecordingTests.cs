/*
 * Tests what happens before and during a recorded tour. RecordingValidator checks a tour context,
 * optionally against a RouteCatalog parsed from stored text. RecordingSession turns fixes, ticks
 * and operator actions into protocol rows written through ProtocolStorage, which the tests read
 * back with ProtocolReader after Complete. The last test covers DriverIdCatalog and its stored
 * form.
 */
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Tests;

/// <summary>C2, C3 and C17: the pre-departure check, recording a tour, driver ids.</summary>
public sealed class RecordingTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly ProtocolStorage _storage;
    private readonly RecordingSession _session;
    /// <summary>
    /// Every test times its steps as offsets from this one start instant.
    /// </summary>
    private readonly DateTimeOffset _t = Tour.Start;

    public RecordingTests()
    {
        _storage = new ProtocolStorage(_folder.Path);
        _session = new RecordingSession(_storage);
    }

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Reports a fix and ticks at the same instant, so the tick sees a fix that is zero seconds
    /// old.
    /// </summary>
    private void Drive(DateTimeOffset at, double latitude, double? accuracy = 5)
    {
        _session.ReportFix(latitude, Tour.Longitude, accuracy, at);
        _session.Tick(at);
    }

    private IReadOnlyList<ProtocolRow> Complete(DateTimeOffset at) => ProtocolReader.ReadAll(_session.Complete(at)!);

    // ---------------------------------------------------------------- C2

    [Fact]
    public void CompleteContext_PassesThePreDepartureCheck() =>
        Assert.Null(RecordingValidator.Validate(Tour.Context()));

    [Theory]
    [InlineData("driver", "Bitte eintragen, wer die Fahrt durchführt.")]
    [InlineData("vehicle", "Bitte das Fahrzeug eintragen — Kennzeichen oder Fahrzeugnummer.")]
    [InlineData("equipment", "Bitte den Aufbau auswählen — Pflug, Streuer oder beides.")]
    [InlineData("route", "Bitte eine Strecke auswählen.")]
    [InlineData("weather", "Bitte die Witterung auswählen.")]
    [InlineData("temperature", "Bitte die Temperatur eintragen.")]
    [InlineData("cold", "Die Temperatur muss zwischen -40 und 40 Grad liegen.")]
    [InlineData("road", "Bitte den Fahrbahnzustand auswählen.")]
    [InlineData("grit", "Beim Streuen muss das Streugut angegeben werden.")]
    [InlineData("amount", "Beim Streuen muss die Ausbringmenge in Gramm je Quadratmeter angegeben werden.")]
    public void IncompleteContext_NamesWhatToFix(string gap, string message)
    {
        var context = Tour.Context();
        // Each gap spoils one field: a two-letter driver after trimming, a one-character vehicle,
        // route F7, which the default check refuses, -40.5 °C just below the allowed range, and no
        // grit or a zero amount while spreading.
        context = gap switch
        {
            "driver" => context with { Driver = " Al " },
            "vehicle" => context with { Vehicle = "3" },
            "equipment" => context with { Equipment = "" },
            "route" => context with { Route = "F7" },
            "weather" => context with { Weather = " " },
            "temperature" => context with { TemperatureCelsius = null },
            "cold" => context with { TemperatureCelsius = -40.5 },
            "road" => context with { RoadCondition = "" },
            "grit" => context with { GritType = GritTypes.None },
            _ => context with { GritAmountGramsPerSquareMeter = 0 },
        };

        Assert.Equal(message, RecordingValidator.Validate(context));
    }

    [Fact]
    public void ControlDrive_NeedsNeitherRouteNorEquipment_AndHandSpreadingNoAmount()
    {
        // A control drive may leave route and equipment blank, and hand spreading needs no amount
        // per square metre.
        Assert.Null(RecordingValidator.Validate(Tour.Context(MeasureType.Kontrollfahrt) with
        {
            Kind = ProtocolKind.Kontrollfahrt, Route = "", Equipment = "",
        }));
        Assert.Null(RecordingValidator.Validate(Tour.Context(MeasureType.Handstreuung) with
        {
            GritAmountGramsPerSquareMeter = null,
        }));
    }

    [Fact]
    public void RouteCatalog_ParsesItsStoredText_AndTheCheckUsesIt()
    {
        // Fields are code, label, active flag and class, separated by pipes. The second F1 line
        // repeats a code in other case and is dropped. B17_F14 is inactive because of its 0, and
        // the line without a code is ignored. Both CRLF and LF line ends are read.
        var catalog = RouteCatalog.Parse("F1|Nordring|1|A\r\nf1|doppelt|1|B\nB17_F14|Bergstraße|0|C\n|ohne Code\n");

        Assert.Equal(["F1", "B17_F14"], catalog.All.Select(r => r.Code));
        Assert.Equal(["F1"], catalog.Active.Select(r => r.Code));
        // Lookups trim the code and ignore its case.
        Assert.Equal("Bergstraße", catalog.LabelFor(" b17_f14 "));
        Assert.Equal("A", catalog.ClassFor("F1"));
        Assert.Equal("F1 — Nordring", catalog.Find("f1")!.Display);
        Assert.Equal(catalog.Serialize(), RouteCatalog.Parse(catalog.Serialize()).Serialize());
        Assert.Null(RecordingValidator.Validate(Tour.Context() with { Route = "B17_F14" }, catalog));
        // Passing the catalog replaces the default check, so the standard context's route fails
        // against this catalog.
        Assert.NotNull(RecordingValidator.Validate(Tour.Context(), catalog));
    }

    /// <summary>
    /// Nothing stored, only blanks, or only lines without a code all give the default routes.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("  \n")]
    [InlineData("|nur Bezeichnung|1|\n")]
    public void RouteCatalog_WithoutUsableEntries_FallsBackToTheDefaults(string? stored) =>
        Assert.Equal(RouteCatalog.DefaultCodes, RouteCatalog.Parse(stored).All.Select(r => r.Code));

    // ---------------------------------------------------------------- C3

    [Fact]
    public void OnlyAFreshFixMakesAWaypoint_AndRowsWithoutOneCarryNoPosition()
    {
        _session.Begin(Tour.Context(), _t);
        _session.Tick(_t.AddSeconds(10));
        _session.ReportFix(Tour.Latitude, Tour.Longitude, 4, _t.AddSeconds(15));
        // The fix came at 15 s. At 46 s it is 31 s old, so the tick is skipped; at 45 s it is 30 s
        // old and still makes the waypoint, which is why the waypoint row carries the 45 s time.
        // The tick at 10 s, before any fix, is the second skipped tick.
        _session.Tick(_t.AddSeconds(46));
        _session.Tick(_t.AddSeconds(45));
        // The incident text is trimmed. Because it is logged long after the fix, its row carries
        // no position.
        _session.LogIncident("  Fahrzeugstörung ", _t.AddMinutes(3));

        Assert.Equal((1, 2, 1), (_session.WaypointCount, _session.SkippedTicks, _session.IncidentCount));
        Assert.Equal(4, _session.LastAccuracyMeters);
        var rows = Complete(_t.AddMinutes(4));
        Assert.Equal(["Aufzeichnung begonnen — Räumen und Streuen", "", "Fahrzeugstörung", "Aufzeichnung beendet — Räumen und Streuen"],
            rows.Select(r => r.Incident));
        // Only the waypoint row has coordinates; the begin, incident and end rows do not.
        Assert.Equal([false, true, false, false], rows.Select(r => r.Latitude is not null));
        Assert.Equal(_t.AddSeconds(45), rows[1].Timestamp);
    }

    [Fact]
    public void StandingStill_IsFoldedIntoOneStandstillRow()
    {
        _session.Begin(Tour.Context(), _t);
        for (var minute = 1; minute <= 5; minute++)
        {
            // Within 25 m of the first fix for four minutes.
            Drive(_t.AddMinutes(minute), Tour.Latitude + minute * 0.00002);
        }

        // Moving 0.001 degrees of latitude, about 110 m, ends the standstill. Of the six ticks,
        // four become waypoints and two are folded into one standstill row stamped at minute six.
        // Its 5 minutes match the span from the first fix at minute one, and the move-off waypoint
        // follows it directly.
        Drive(_t.AddMinutes(6), Tour.Latitude + 0.001);

        Assert.Equal(4, _session.WaypointCount);
        var rows = Complete(_t.AddMinutes(7));
        var standstill = Assert.Single(rows, r => r.ClosesStandstill);
        Assert.Equal("Standzeit — 5 min, 2 Takte zusammengefasst", standstill.Incident);
        Assert.Equal(2, standstill.StandstillTicks);
        Assert.Equal(_t.AddMinutes(6), standstill.Timestamp);
        Assert.True(rows[rows.ToList().IndexOf(standstill) + 1].IsWaypoint);
    }

    [Fact]
    public void MeasureGritWeatherAndRoadChanges_EachWriteTheirRow()
    {
        _session.Begin(Tour.Context(), _t);
        _session.ChangeMeasure(MeasureType.Raeumen, _t.AddMinutes(1));
        // Equipping grit while only ploughing writes no row. Sole and 20 g/m² appear with the
        // later switch back to spreading.
        _session.EquipGrit("Sole", 20);
        _session.ChangeMeasure(MeasureType.Streuen, _t.AddMinutes(2));
        // Switching to hand spreading writes no row of its own. BeginHandSpreading writes the
        // begin row and trims the location.
        _session.ChangeMeasure(MeasureType.Handstreuung, _t.AddMinutes(3));
        _session.BeginHandSpreading(" Bushaltestelle ", trackPath: false, _t.AddMinutes(4));
        Assert.True(_session.IsHandSpreading);
        Assert.False(_session.IsCollectingWaypoints);
        // While hand spreading without trackPath the session collects no waypoints, so this drive
        // adds no row.
        Drive(_t.AddMinutes(5), Tour.Latitude);
        // Ending returns to Streuen with its amount, and the four minutes run from minute four to
        // minute eight.
        _session.EndHandSpreading(_t.AddMinutes(8));
        _session.ChangeConditions("Schneeregen", 1.5, _t.AddMinutes(9));
        _session.ChangeRoadState(6, " Eisglätte ", _t.AddMinutes(10));
        _session.ChangeGrit("Splitt", 40, _t.AddMinutes(11));

        // Previewing hand spreading takes the current grit but no amount.
        var preview = _session.Preview(MeasureType.Handstreuung)!;
        Assert.Equal(("Splitt", null), (preview.GritType, preview.GritAmountGramsPerSquareMeter));
        Assert.True(_session.HasTreated);

        var rows = Complete(_t.AddMinutes(12));
        Assert.Equal(
        [
            ("Aufzeichnung begonnen — Räumen und Streuen", "Räumen und Streuen", "Feuchtsalz", 15d),
            ("Maßnahme gewechselt: Räumen und Streuen → Räumen", "Räumen", "kein Streugut", (double?)null),
            ("Maßnahme gewechselt: Räumen → Streuen", "Streuen", "Sole", 20),
            ("Handstreuung begonnen — Bushaltestelle", "Handstreuung", "Sole", null),
            ("Handstreuung beendet — Bushaltestelle, Dauer 4 min", "Streuen", "Sole", 20),
            ("Witterung aktualisiert", "Streuen", "Sole", 20),
            ("Fahrbahnzustand aktualisiert", "Streuen", "Sole", 20),
            ("Streugut aktualisiert", "Streuen", "Splitt", 40),
            ("Aufzeichnung beendet — Streuen", "Streuen", "Splitt", 40),
        ], rows.Select(r => (r.Incident, r.Measure, r.GritType, r.GritAmountGramsPerSquareMeter)));
        // Only the begin row names the hand-spreading location; the end row leaves it empty.
        Assert.Equal("Bushaltestelle", rows[3].HandSpreadingLocation);
        Assert.Equal("", rows[4].HandSpreadingLocation);
        Assert.Equal(("Schneeregen", 1.5), (rows[5].Weather, rows[5].TemperatureCelsius));
        // The number passed to ChangeRoadState arrives as SnowDepthCm, and the road text is
        // trimmed.
        Assert.Equal(("Eisglätte", 6d), (rows[6].RoadCondition, rows[6].SnowDepthCm!.Value));
    }

    [Fact]
    public void ConditionsWithoutWeather_WriteAnEmptyWitterung_AndTheTourStillCompletes()
    {
        _session.Begin(Tour.Context(), _t);
        // A null weather is allowed and is written as an empty Witterung field.
        _session.ChangeConditions(null, 0.5, _t.AddMinutes(1));
        var path = _session.Complete(_t.AddMinutes(3))!;

        Assert.Equal(_storage.OutboxDirectory, Path.GetDirectoryName(path));
        var row = ProtocolReader.ReadAll(path).Single(r => r.Incident == "Witterung aktualisiert");
        Assert.Equal(("", 0.5), (row.Weather, row.TemperatureCelsius));
    }

    [Fact]
    public void AMisTap_IsDiscarded_ALongerEmptyRecordingIsKept()
    {
        _session.Begin(Tour.Context(), _t);
        // Stopped after 90 seconds, the recording counts as a mis-tap: Complete returns null and
        // no CSV remains anywhere. The three-minute recording below is kept with just its begin
        // and end rows.
        Assert.Null(_session.Complete(_t.AddSeconds(90)));
        Assert.Empty(Directory.GetFiles(_folder.Path, "*.csv", SearchOption.AllDirectories));
        Assert.Null(_session.Preview(MeasureType.Streuen));

        _session.Begin(Tour.Context(), _t.AddMinutes(10));
        Assert.Equal(["Aufzeichnung begonnen — Räumen und Streuen", "Aufzeichnung beendet — Räumen und Streuen"],
            Complete(_t.AddMinutes(13)).Select(r => r.Incident));
    }

    [Fact]
    public void AnAbandonedRecording_IsRecoveredWhenIdle_ButNotWhileRecording()
    {
        var abandoned = _storage.Begin("F5", _t);
        abandoned.Append(new GpsRecord { Timestamp = _t, Context = Tour.Context() with { Route = "F5" } });
        abandoned.Dispose();
        // F5 gets one record and F6 none. Both are disposed without being completed.
        _storage.Begin("F6", _t).Dispose();

        _session.Begin(Tour.Context(), _t.AddHours(1));
        _storage.Begin("F4", _t).Dispose();
        // F4 is opened while the session records, and the call made now leaves exactly one pending
        // protocol.
        _session.RecoverIfIdle();
        Assert.Single(_storage.PendingProtocols());

        _session.Complete(_t.AddHours(2));
        // After completion the outbox holds the completed F3 tour and the F5 recording that had a
        // record. The empty F6 and F4 recordings leave no file, and the recording folder ends up
        // empty.
        _session.RecoverIfIdle();

        Assert.Equal(["Strecke_F3_20260115_0600.csv", "Strecke_F5_20260115_0500.csv"],
            _storage.PendingProtocols().Select(Path.GetFileName).Order());
        Assert.Empty(Directory.GetFiles(Path.Combine(_folder.Path, "aufzeichnung")));
    }

    // ---------------------------------------------------------------- C17

    [Fact]
    public void DriverIds_AreKeptOnceInOrder_AndSurviveTheirStoredForm()
    {
        // Ids are trimmed, and duplicates differing only in case are dropped, keeping the first.
        // The id ab is refused, and the control character becomes a space.
        var catalog = DriverIdCatalog.Empty.With(" VW-DR-1 ").With("fk-104").With("vw-dr-1").With("ab").With("FK\u001F7");

        Assert.Equal(["VW-DR-1", "fk-104", "FK 7"], catalog.All);
        // Contains ignores case and rejects blank input; Without also trims and ignores case.
        Assert.True(catalog.Contains("FK-104"));
        Assert.False(catalog.Contains("  "));
        Assert.Equal(["fk-104", "FK 7"], catalog.Without(" vw-dr-1 ").All);
        Assert.Equal(catalog.All, DriverIdCatalog.Parse(catalog.Serialize()).All);
        Assert.True(DriverIdCatalog.Parse(" ").IsEmpty);
    }
}
