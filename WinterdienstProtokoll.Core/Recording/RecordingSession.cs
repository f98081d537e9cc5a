using WinterdienstProtokoll.Core.Guidance;

namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// The recording of one live tour. A waypoint is written on every tick,
/// carrying the condition of that moment. The context — who, which vehicle,
/// which weather, which grit — is fixed at the start: the driver fills the
/// Erfassung in before departing.
/// </summary>
/// <remarks>
/// Every entry point takes the instant explicitly: these rows end up in the
/// audit, so they must not hang on a ticking clock. Only <see cref="LastFix"/>
/// reads <see cref="DateTimeOffset.Now"/>.
/// </remarks>
public sealed class RecordingSession(ProtocolStorage storage)
{
    /// <summary>
    /// Positions farther apart than this are treated as different places.
    /// </summary>
    public const double StandstillRadiusMeters = 25;

    /// <summary>A fix older than this counts as unavailable — better none than one from two blocks ago.</summary>
    public static readonly TimeSpan MaxFixAge = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A recording shorter than this is discarded if it holds no waypoints and
    /// no incidents. A fumbled tap on the start button must not leave an
    /// empty file cluttering the Protokollliste.
    /// </summary>
    public static readonly TimeSpan MisTapThreshold = TimeSpan.FromMinutes(2);

    /// <summary>
    /// How long the position must stay within <see cref="StandstillRadiusMeters"/>
    /// before the recording folds what happens next into a Standzeit row.
    /// </summary>
    public static readonly TimeSpan StandstillAfter = TimeSpan.FromMinutes(3);

    /// <summary>During Handstreuung, the Fußweg is sampled at most this often.</summary>
    public static readonly TimeSpan HandSpreadingInterval = TimeSpan.FromSeconds(30);

    private readonly Lock _gate = new();
    private DateTimeOffset? _lastFootPathAt;
    private double? _standstillLatitude;
    private double? _standstillLongitude;
    private DateTimeOffset? _standstillSince;
    private int _standstillTicks;
    private ProtocolWriter? _writer;

    private TourContext? _context;
    private double? _fixLatitude;
    private double? _fixLongitude;
    private double? _fixAccuracy;
    private DateTimeOffset? _fixReceivedAt;
    private bool _handSpreadingTracksPath;
    private MeasureType _measureBeforeHandSpreading;
    private string _gritType = GritTypes.None;
    private double? _gritAmount;
    private DateTimeOffset? _handSpreadingStartedAt;

    public bool IsRecording { get; private set; }
    public TourContext? Context => _context;
    public DateTimeOffset StartedAt { get; private set; }
    public int WaypointCount { get; private set; }
    public int IncidentCount { get; private set; }

    public DateTimeOffset? LastFixAt { get; private set; }

    /// <summary>
    /// The newest fix as latitude and longitude, or <c>null</c> when none is
    /// fresh.
    /// </summary>
    public (double Latitude, double Longitude)? LastFix
    {
        get
        {
            lock (_gate)
            {
                // Measured against the wall clock, unlike Tick, which judges freshness against the
                // instant it is given.
                if (_fixLatitude is not { } latitude || _fixLongitude is not { } longitude
                    || _fixReceivedAt is not { } receivedAt
                    || DateTimeOffset.Now - receivedAt > MaxFixAge)
                {
                    return null;
                }

                return (latitude, longitude);
            }
        }
    }

    public double? LastAccuracyMeters { get; private set; }

    /// <summary>Ticks skipped because no fresh fix was available.</summary>
    public int SkippedTicks { get; private set; }

    /// <summary>Start of the current uninterrupted stretch at the present Massnahme.</summary>
    public DateTimeOffset MeasureSince { get; private set; }

    /// <summary>
    /// Whether the driver has treated the surface during this drive.
    /// </summary>
    public bool HasTreated { get; private set; }

    /// <summary>True while the current Maßnahme is Handstreuung — shortcut for the UI.</summary>
    public bool IsHandSpreading => _context?.Measure == MeasureType.Handstreuung;

    /// <summary>
    /// Whether ticks write waypoints under the current Maßnahme. During
    /// Handstreuung that depends on whether the Fußweg is tracked.
    /// </summary>
    public bool IsCollectingWaypoints
    {
        get
        {
            if (_context is null)
            {
                return false;
            }

            if (_context.Measure != MeasureType.Handstreuung)
            {
                return Measures.RecordsWaypoints(_context.Measure);
            }

            return _handSpreadingTracksPath;
        }
    }

    /// <summary>
    /// Raised when the recording's state changes. Raised on the calling
    /// thread: a subscriber that touches the UI marshals itself.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// The context the recording would carry, with <paramref name="measure"/> as
    /// the Maßnahme, or <c>null</c> when nothing is being recorded.
    /// </summary>
    public TourContext? Preview(MeasureType measure)
    {
        lock (_gate)
        {
            // The grit filed by EquipGrit is shown as it would apply, without being committed to
            // the context.
            return !IsRecording || _context is null
                ? null
                : (_context with
                {
                    Measure = measure,
                    GritType = _gritType,
                    GritAmountGramsPerSquareMeter = _gritAmount,
                }).Normalized();
        }
    }

    public void Begin(TourContext context, DateTimeOffset startedAt)
    {
        ArgumentNullException.ThrowIfNull(context);

        lock (_gate)
        {
            if (IsRecording)
            {
                // A second Begin while recording is ignored rather than opening a second file.
                return;
            }

            // Finish anything a crash or a power cut left open before a new one
            // gets its own file.
            storage.RecoverAbandonedSessions();

            // The raw grit is kept apart from the normalized context, so a later switch reapplies
            // what the driver entered.
            _gritType = context.GritType;
            _gritAmount = context.GritAmountGramsPerSquareMeter;
            _context = context.Normalized();
            StartedAt = startedAt;
            MeasureSince = startedAt;
            HasTreated = Measures.Treats(_context.Measure);
            WaypointCount = 0;
            IncidentCount = 0;
            SkippedTicks = 0;
            LastFixAt = null;
            LastAccuracyMeters = null;
            _fixLatitude = null;
            _fixLongitude = null;
            _fixAccuracy = null;
            _fixReceivedAt = null;
            _handSpreadingTracksPath = false;
            _handSpreadingStartedAt = null;
            // Starts equal to the opening Maßnahme, so leaving a Handstreuung always has somewhere
            // to return to.
            _measureBeforeHandSpreading = _context.Measure;
            _standstillLatitude = null;
            _standstillLongitude = null;
            _standstillSince = null;
            _standstillTicks = 0;

            _writer = storage.Begin(_context.Route, startedAt, _context.Kind);
            // Set before the first row, although WriteRow checks only the writer and context.
            IsRecording = true;

            WriteRow(startedAt, $"Aufzeichnung begonnen — {Measures.Label(_context.Measure)}");
        }

        Raise();
    }

    /// <summary>
    /// Ends the recording and seals the file. Returns the path of the completed
    /// protocol, or <c>null</c> if the recording was a mis-tap and discarded.
    /// </summary>
    public string? Complete(DateTimeOffset endedAt)
    {
        string? path;

        lock (_gate)
        {
            if (_writer is null || _context is null)
            {
                return null;
            }

            var writer = _writer;
            // Example: started 08:00, ended 08:01:30, no waypoints, no incidents: 90 s is under
            // two minutes, so the file is discarded.
            var discard = WaypointCount == 0 && IncidentCount == 0
                && (endedAt - StartedAt) < MisTapThreshold;

            // A mis-tap gets no closing row; its file is discarded.
            if (!discard)
            {
                WriteRow(endedAt, $"Aufzeichnung beendet — {Measures.Label(_context.Measure)}");
            }

            // Cleared under the gate, so a racing Tick or LogIncident sees no writer and writes
            // nothing into the sealed file.
            _writer = null;
            IsRecording = false;

            if (discard)
            {
                storage.Discard(writer);
                path = null;
            }
            else
            {
                path = storage.Complete(writer);
            }
        }

        // Raised outside the gate, so a subscriber that calls back into the session cannot
        // deadlock.
        Raise();
        return path;
    }

    /// <summary>
    /// Seals any tour a previous run left open, unless a recording is running.
    /// </summary>
    public void RecoverIfIdle()
    {
        lock (_gate)
        {
            if (IsRecording)
            {
                return;
            }

            storage.RecoverAbandonedSessions();
        }
    }

    /// <summary>Reports a GPS fix. Only the newest fix matters — the tick reads it.</summary>
    public void ReportFix(
        double latitude,
        double longitude,
        double? accuracyMeters,
        DateTimeOffset at)
    {
        lock (_gate)
        {
            _fixLatitude = latitude;
            _fixLongitude = longitude;
            _fixAccuracy = accuracyMeters;
            _fixReceivedAt = at;
        }

        // No Raise here: GPS fixes carry no displayed state of their own; the very
        // next waypoint tick raises the one event that matters.
    }

    /// <summary>
    /// Called on every waypoint tick. Writes one row — or skips the tick if the
    /// current Maßnahme collects no waypoints, or no fresh fix is available.
    /// </summary>
    public void Tick(DateTimeOffset now)
    {
        lock (_gate)
        {
            // Checked under the gate, so a tick racing Complete() writes nothing.
            if (_writer is null)
            {
                return;
            }

            // Not tracked: still a tick on the clock, not a waypoint.
            if (!IsCollectingWaypoints)
            {
                return;
            }

            if (!HasFreshFix(now))
            {
                // A skipped tick still raises Changed, so the UI can show the growing count.
                SkippedTicks++;
            }
            else
            {
                LastFixAt = now;
                LastAccuracyMeters = _fixAccuracy;

                // During Handstreuung the Fußweg is sampled only every
                // HandSpreadingInterval.
                if (!IsHandSpreading || IsFootPathDue(now))
                {
                    // Set even for a stationary tick, so the foot-path interval runs from the last
                    // sample, not the last row written.
                    _lastFootPathAt = now;
                    if (StaysInPlace(now))
                    {
                        // Counted, not written; CloseStandstill later folds these into one row.
                        _standstillTicks++;
                    }
                    else
                    {
                        WriteRow(now, incident: null);
                        WaypointCount++;
                    }
                }
            }
        }

        Raise();
    }

    /// <summary>
    /// Null means the first tick after BeginHandSpreading is always due.
    /// </summary>
    private bool IsFootPathDue(DateTimeOffset now) =>
        _lastFootPathAt is not { } last || now - last >= HandSpreadingInterval;

    /// <summary>
    /// Whether the current position is still within
    /// <see cref="StandstillRadiusMeters"/> of where the stationary stretch
    /// began. A first stationary fix only starts the stretch; a tick becomes a
    /// Standzeit row once the stretch has lasted
    /// <see cref="StandstillAfter"/> — short hops keep writing waypoints.
    /// Caller holds the gate.
    /// </summary>
    private bool StaysInPlace(DateTimeOffset now)
    {
        // Safe to dereference: Tick calls this only after HasFreshFix confirmed both coordinates.
        var latitude = _fixLatitude!.Value;
        var longitude = _fixLongitude!.Value;

        // The distance is measured to where the stretch began, not to the previous fix, so a slow
        // creep of 5 m per tick eventually leaves the 25 m radius.
        var moved = _standstillLatitude is not { } refLatitude
            || _standstillLongitude is not { } refLongitude
            || new GeoPoint(refLatitude, refLongitude).DistanceTo(new GeoPoint(latitude, longitude))
            > StandstillRadiusMeters;

        if (moved)
        {
            // Any stationary ticks already counted are written before the new anchor replaces the
            // old one.
            CloseStandstill(now);
            _standstillLatitude = latitude;
            _standstillLongitude = longitude;
            _standstillSince = now;
            return false;
        }

        // Example: stretch anchored at 10:00; ticks at 10:01 and 10:02 still write waypoints, and
        // from 10:03 on they are folded.
        return _standstillSince is { } since && now - since >= StandstillAfter;
    }

    /// <summary>
    /// Folds the suppressed stationary ticks into one Standzeit row, so a
    /// 40-minute stop with no Maßnahmewechsel still documents itself. Caller
    /// holds the gate.
    /// </summary>
    private void CloseStandstill(DateTimeOffset at)
    {
        if (_standstillTicks == 0)
        {
            return;
        }

        var ticks = _standstillTicks;
        // Example: stretch began 10:00, closed at 10:43:50, 20 folded ticks give "43 min, 20
        // Takte"; minutes are truncated, not rounded.
        var duration = _standstillSince is { } since ? at - since : TimeSpan.Zero;
        // Reset before Append, so the write cannot fold the same ticks twice.
        _standstillTicks = 0;
        // Goes straight to Append: WriteRow would call CloseStandstill again.
        Append(at, $"Standzeit — {(int)duration.TotalMinutes} min, {ticks} Takte zusammengefasst", ticks);
    }

    private void Raise()
    {
        // Copied to a local so a subscriber removed on another thread between the check and the
        // call does no harm.
        var changed = Changed;
        changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Switches the Maßnahme mid-drive. The switch row itself carries the new
    /// Maßnahme, so the protocol records which surface the treatment applied to.
    /// </summary>
    public void ChangeMeasure(MeasureType measure, DateTimeOffset at)
    {
        lock (_gate)
        {
            if (_writer is null || _context is null || _context.Measure == measure)
            {
                return;
            }

            // Hand spreading is entered and left, never chosen directly.
            if (measure == MeasureType.Handstreuung)
            {
                // Only BeginHandSpreading enters it, since that also records the place, the path
                // flag and the measure to return to.
                return;
            }

            if (_context.Measure == MeasureType.Handstreuung)
            {
                // Writes the end row and returns to the remembered Maßnahme; if that equals the
                // request, no second switch row follows.
                CloseHandSpreading(at);
            }

            // CloseHandSpreading may already have switched to the remembered Maßnahme.
            if (_context.Measure != measure)
            {
                SwitchMeasure(measure, at, $"Maßnahme gewechselt: {Measures.Label(_context.Measure)} → {Measures.Label(measure)}");
            }
        }

        Raise();
    }

    /// <summary>
    /// Documents spreading done by hand. Switches the Maßnahme rather than
    /// flagging it, so start and end each get a row and the duration follows
    /// from the two timestamps.
    /// </summary>
    /// <param name="location">Where the treatment happens — the row and the report name the place; empty means unnamed.</param>
    public void BeginHandSpreading(string location, bool trackPath, DateTimeOffset at)
    {
        lock (_gate)
        {
            // Inert for the same reason as ChangeMeasure: nothing may switch a
            // Maßnahme after the drive ended, and while a Handstreuung is
            // already open there is nothing to re-enter.
            if (_writer is null || _context is null || _context.Measure == MeasureType.Handstreuung)
            {
                return;
            }

            _measureBeforeHandSpreading = _context.Measure;
            _handSpreadingTracksPath = trackPath;
            _handSpreadingStartedAt = at;
            // Null makes the first Tick during hand spreading due at once.
            _lastFootPathAt = null; // the first Fußweg interval is measured from here

            // Null is tolerated and becomes an unnamed place.
            var place = (location ?? string.Empty).Trim();
            _context = _context with { HandSpreadingLocation = place };

            var placeText = place.Length > 0 ? $" — {place}" : string.Empty;
            var pathText = trackPath ? ", Fußweg wird aufgezeichnet" : string.Empty;
            SwitchMeasure(MeasureType.Handstreuung, at, $"Handstreuung begonnen{placeText}{pathText}");
        }

        Raise();
    }

    public void EndHandSpreading(DateTimeOffset at)
    {
        lock (_gate)
        {
            // Inert once the drive is sealed or outside a Handstreuung.
            if (_writer is null || _context is null || _context.Measure != MeasureType.Handstreuung)
            {
                return;
            }

            CloseHandSpreading(at);
        }

        Raise();
    }

    private void CloseHandSpreading(DateTimeOffset at)
    {
        if (_context is null)
        {
            return;
        }

        var place = _context.HandSpreadingLocation;
        var placeText = place.Length > 0 ? $" — {place}" : string.Empty;
        // Minutes are rounded here by the "0" format, unlike the truncated Standzeit minutes.
        var durationText = _handSpreadingStartedAt is { } s
            ? $", Dauer {(at - s).TotalMinutes:0} min"
            : string.Empty;

        _handSpreadingTracksPath = false;
        _handSpreadingStartedAt = null;
        SwitchMeasure(_measureBeforeHandSpreading, at, $"Handstreuung beendet{placeText}{durationText}");
    }

    private void SwitchMeasure(MeasureType measure, DateTimeOffset at, string incident)
    {
        if (_context is null)
        {
            return;
        }

        // The pending Standzeit row is written with the old Maßnahme before the context changes.
        CloseStandstill(at);
        _context = (_context with
        {
            Measure = measure,
            GritType = _gritType,
            GritAmountGramsPerSquareMeter = _gritAmount,
        }).Normalized();
        MeasureSince = at;
        // Or-assigned: once treated, a later switch to a non-treating Maßnahme does not clear it.
        HasTreated |= Measures.Treats(measure);

        WriteRow(at, incident);
    }

    /// <summary>
    /// Updates the Witterung for the remainder of the drive — the driver knows
    /// what the road out front looks like, and the protocol follows it.
    /// </summary>
    public void ChangeConditions(string? weather, double? temperatureCelsius, DateTimeOffset at)
    {
        lock (_gate)
        {
            if (_writer is null || _context is null)
            {
                return;
            }

            CloseStandstill(at);
            // No Normalized() here, unlike the grit and measure paths; the weather values go in as
            // given, except that no weather is kept as "" (nicht erklärt), as ChangeRoadState does.
            _context = _context with { Weather = weather ?? string.Empty, TemperatureCelsius = temperatureCelsius };
            WriteRow(at, "Witterung aktualisiert");
        }

        Raise();
    }

    /// <summary>
    /// Updates the snow depth and the live Fahrbahnzustand. Same shape as
    /// <see cref="ChangeConditions"/>: the driver knows what the road looks like.
    /// </summary>
    public void ChangeRoadState(double? snowDepthCm, string? roadCondition, DateTimeOffset at)
    {
        lock (_gate)
        {
            if (_writer is null || _context is null)
            {
                return;
            }

            CloseStandstill(at);
            _context = _context with
            {
                SnowDepthCm = snowDepthCm,
                RoadCondition = (roadCondition ?? string.Empty).Trim(),
            };
            WriteRow(at, "Fahrbahnzustand aktualisiert");
        }

        Raise();
    }

    /// <summary>
    /// Files the grit for the next Maßnahme switch without writing a row.
    /// </summary>
    public void EquipGrit(string gritType, double? gramsPerSquareMeter)
    {
        lock (_gate)
        {
            // Checks only the writer: grit may be filed even if the context is missing, and it
            // reaches the context only at the next switch.
            if (_writer is null)
            {
                return;
            }

            _gritType = gritType;
            _gritAmount = gramsPerSquareMeter;
        }
    }

    /// <summary>
    /// Reloads the spreader mid-drive. Unlike <see cref="EquipGrit"/> this applies
    /// the grit at once and writes a row, so the protocol records when the
    /// hopper was refilled.
    /// </summary>
    public void ChangeGrit(string gritType, double? gramsPerSquareMeter, DateTimeOffset at)
    {
        lock (_gate)
        {
            if (_writer is null || _context is null)
            {
                return;
            }

            CloseStandstill(at);
            _gritType = gritType;
            _gritAmount = gramsPerSquareMeter;
            _context = (_context with
            {
                GritType = gritType,
                GritAmountGramsPerSquareMeter = gramsPerSquareMeter,
            }).Normalized();

            WriteRow(at, "Streugut aktualisiert");
        }

        Raise();
    }

    /// <summary>
    /// Logs a notable event — blade glide, spreader jam or empty, customer
    /// complaint — as a row with its text in the Ereignis column.
    /// </summary>
    public void LogIncident(string incident, DateTimeOffset at)
    {
        // Throws even when nothing is recording; the not-recording case is only checked
        // afterwards.
        ArgumentException.ThrowIfNullOrWhiteSpace(incident);

        lock (_gate)
        {
            if (_writer is null)
            {
                return;
            }

            WriteRow(at, incident.Trim());
            // Counted only after the row is written, and it keeps Complete from discarding a short
            // recording.
            IncidentCount++;
        }

        Raise();
    }

    private bool HasFreshFix(DateTimeOffset now) =>
        _fixLatitude is not null && _fixLongitude is not null
        && _fixReceivedAt is { } receivedAt
        && now - receivedAt <= MaxFixAge;

    private void WriteRow(DateTimeOffset at, string? incident)
    {
        // A pending Standzeit row goes before the row that interrupts it.
        CloseStandstill(at);
        Append(at, incident, standstillTicks: null);
    }

    private void Append(DateTimeOffset at, string? incident, int? standstillTicks)
    {
        if (_writer is null || _context is null)
        {
            return;
        }

        // A row at an instant without a fresh fix carries empty coordinates rather than a stale
        // position.
        var fresh = HasFreshFix(at);
        _writer.Append(new GpsRecord
        {
            Timestamp = at,
            Context = _context,
            Latitude = fresh ? _fixLatitude : null,
            Longitude = fresh ? _fixLongitude : null,
            AccuracyMeters = fresh ? _fixAccuracy : null,
            Incident = incident,
            StandstillTicks = standstillTicks,
        });
    }
}
