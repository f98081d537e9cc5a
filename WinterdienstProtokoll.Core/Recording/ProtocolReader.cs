using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Globalization;

namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Liest die CSV-Protokolle der mobilen Winterdienst-App wieder ein.
///
/// Die Spalten werden über die <b>Kopfzeile der Datei</b> aufgelöst, nicht über feste
/// Positionen. Eine Spalte muss nicht jede Datei kennen – ihre Zeilen ergeben dann leere Texte.
///
/// Getippte Freitextfelder kommen mit einem <c>'</c> davor in die Datei (Schutz vor Formeln
/// beim Öffnen in der Tabellenkalkulation). Dieser Leser nimmt ihn bei diesen Feldern wieder heraus.
/// </summary>
public static class ProtocolReader
{
    /// <summary>
    /// Alle Zeilen eines CSV-Protokolls (die Tresor-<b>Hülle</b> wird dabei per
    /// <see cref="ProtocolVault.OpenRead"/> entpackt).
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="filePath"/> ist leer.</exception>
    public static IReadOnlyList<ProtocolRow> ReadAll(string filePath)
    {
        // Only the path is checked here; a missing or unreadable file surfaces from
        // ProtocolVault.OpenRead.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        var rows = new List<ProtocolRow>();
        Dictionary<string, int>? spalten = null;

        using Stream stream = ProtocolVault.OpenRead(filePath);
        // A byte order mark in the file overrides CsvProtocol.FileEncoding.
        using var reader = new StreamReader(stream, CsvProtocol.FileEncoding, detectEncodingFromByteOrderMarks: true);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // Blank lines are skipped before and after the header, so they never count as the
            // header or as an empty row.
            if (line.Length == 0)
            {
                continue;
            }
            string[] felder = CsvProtocol.ParseLine(line);

            // Die erste nicht leere Zeile ist die Kopfzeile und legt die Spaltenpositionen fest.
            if (spalten is null)
            {
                // A file holding only a header, or nothing but blank lines, yields an empty list.
                spalten = MapColumns(felder);
                continue;
            }

            // A column the header lacks, or a row shorter than the header, reads as an empty
            // string rather than throwing.
            string feld(string name) => spalten.TryGetValue(name, out int i) && i < felder.Length ? felder[i] : string.Empty;
            // Only free-text fields go through UnguardFormula; measured and coded fields keep a
            // leading apostrophe as written.
            string getipptesFeld(string name) => CsvProtocol.UnguardFormula(feld(name));

            rows.Add(new ProtocolRow
            {
                Timestamp = ParseTimestamp(feld(CsvProtocol.ColumnName.Timestamp)),
                Driver = getipptesFeld(CsvProtocol.ColumnName.Driver),
                Vehicle = getipptesFeld(CsvProtocol.ColumnName.Vehicle),
                Route = getipptesFeld(CsvProtocol.ColumnName.Route),
                Latitude = CsvProtocol.ParseNumber(feld(CsvProtocol.ColumnName.Latitude)),
                Longitude = CsvProtocol.ParseNumber(feld(CsvProtocol.ColumnName.Longitude)),
                AccuracyMeters = CsvProtocol.ParseNumber(feld(CsvProtocol.ColumnName.Accuracy)),
                Measure = feld(CsvProtocol.ColumnName.Measure),
                GritType = feld(CsvProtocol.ColumnName.GritType),
                GritAmountGramsPerSquareMeter = CsvProtocol.ParseNumber(feld(CsvProtocol.ColumnName.GritAmount)),
                Weather = feld(CsvProtocol.ColumnName.Weather),
                TemperatureCelsius = CsvProtocol.ParseNumber(feld(CsvProtocol.ColumnName.Temperature)),
                Incident = getipptesFeld(CsvProtocol.ColumnName.Incident),
                SnowDepthCm = CsvProtocol.ParseNumber(feld(CsvProtocol.ColumnName.SnowDepth)),
                RoadCondition = feld(CsvProtocol.ColumnName.RoadCondition),
                HandSpreadingLocation = getipptesFeld(CsvProtocol.ColumnName.HandSpreadingLocation),
                RouteLabel = getipptesFeld(CsvProtocol.ColumnName.RouteLabel),
                Kind = feld(CsvProtocol.ColumnName.Kind),
                Equipment = feld(CsvProtocol.ColumnName.Equipment),
                RouteClass = getipptesFeld(CsvProtocol.ColumnName.RouteClass),
                StandstillTicks = ParseCount(feld(CsvProtocol.ColumnName.StandstillTicks))
            });
        }
        return rows;
    }

    /// <summary>
    /// Gefahrene Strecke der Wegmarkierungen als Großkreis-Summe in Metern.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="rows"/> ist null.</exception>
    public static double TotalDistanceMeters(IEnumerable<ProtocolRow> rows)
    {
        ArgumentNullException.ThrowIfNull(rows);
        const double erdRadiusMeter = 6_371_000;
        double summe = 0;
        double? lastLat = null;
        double? lastLon = null;
        // Only waypoints count, so positioned rows with an incident neither add distance nor move
        // the last point.
        foreach (ProtocolRow zeile in rows.Where(z => z.IsWaypoint))
        {
            // The first waypoint only sets the starting point; fewer than two waypoints give 0.
            if (lastLat is double lat1 && lastLon is double lon1)
            {
                // IsWaypoint guarantees both coordinates, so the null-forgiving reads cannot fail.
                double lat2 = zeile.Latitude!.Value, lon2 = zeile.Longitude!.Value;
                double dLat = (lat2 - lat1) * Math.PI / 180;
                double dLon = (lon2 - lon1) * Math.PI / 180;
                // Haversine term: for 0.01° of latitude and no change in longitude, a ≈ 7.6e-9 and
                // the step adds about 1112 m.
                double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                    + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180)
                    * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
                summe += erdRadiusMeter * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            }
            lastLat = zeile.Latitude;
            lastLon = zeile.Longitude;
        }
        return summe;
    }

    internal static Dictionary<string, int> MapColumns(string[] header)
    {
        var map = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < header.Length; i++)
        {
            // Names are trimmed and matched case-insensitively; a duplicate header name keeps its
            // last position.
            map[header[i].Trim()] = i;
        }
        return map;
    }

    /// <summary>
    /// Invariant culture with integer style only, so "12.0" or "1,5" read as null.
    /// </summary>
    internal static int? ParseCount(string value)
        => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : null;

    /// <summary>
    /// Unreadable or empty timestamps give null; without an offset in the text, the local offset is
    /// assumed.
    /// </summary>
    internal static DateTimeOffset? ParseTimestamp(string value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset t) ? t : null;
}
