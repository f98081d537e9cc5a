namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Ein Messpunkt der Aufzeichnung, so wie er in die Abrechnungstabelle geschrieben wird.
///
/// GPS darf fehlen: Breitengrad/Laengengrad sind optional und bleiben in der Datei dann leer.
/// </summary>
public sealed record GpsRecord
{
  /// <summary>Zeitpunkt mit Sekunden und Zeitzone.</summary>
  public required DateTimeOffset Timestamp { get; init; }

  /// <summary>
  /// Every row of a tour repeats this context.
  /// </summary>
  public required TourContext Context { get; init; }

  /// <summary>In der Datei mit fuenf Nachkommastellen.</summary>
  public double? Latitude { get; init; }

  /// <inheritdoc cref="Latitude" />
  public double? Longitude { get; init; }

  /// <summary>
  /// GPS-Genauigkeit in Metern.
  /// </summary>
  public double? AccuracyMeters { get; init; }

  /// <summary>Ereignis an diesem Punkt, sonst null.</summary>
  public string? Incident { get; init; }

  /// <summary>
  /// Standzeit in Takten.
  /// </summary>
  public int? StandstillTicks { get; init; }

  /// <summary>Ein Wegpunkt hat beide Koordinaten und kein Ereignis.</summary>
  public bool IsWaypoint => Latitude.HasValue && Longitude.HasValue && Incident is null;
}
