/*
 * Exercises ProtocolStorage, ProtocolReader, CsvProtocol, ProtocolSummary and ProtocolChecksum
 * against a fresh temp folder with a TestSigner that records which paths it signed. A tour
 * recorded through Tour.Record is written to the outbox and signed, and the summary read back must
 * reproduce its context, measures, weather, temperature and snow ranges, waypoints, distance,
 * events and a SHA-256 checksum of the file. Other tests cover name collisions on Deposit,
 * discarding an open writer, outbox order by last write time, and the CSV rules: semicolon
 * separation, quoting, the leading apostrophe that guards formulas, and decimal commas.
 */
using System.Security.Cryptography;
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Tests;

/// <summary>C4 and C6: protocol storage and outbox, reading and summarising a protocol.</summary>
public sealed class StorageTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly TestSigner _signer = new();
    private readonly ProtocolStorage _storage;

    public StorageTests() => _storage = new ProtocolStorage(_folder.Path, _signer);

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void RecordedTour_ReadsBackAsItWentIn_SignedInTheOutbox()
    {
        var path = Tour.Record(_storage);

        // The file name is built from the route and the tour start, and the file lands directly in
        // OutboxDirectory.
        Assert.Equal(Path.Combine(_storage.OutboxDirectory, "Strecke_F3_20260115_0500.csv"), path);
        // The signer is called exactly once, for the recorded file.
        Assert.Equal([path], _signer.Signed);
        Assert.Equal(SignatureVerdict.Valid, ProtocolSignature.Verify(path).Verdict);

        var summary = ProtocolSummary.Read(path);
        Assert.Equal(("FK-104", "HOL-WD 3", "Schneepflug und Streuer", "F3 — Grundterrain", "II", "Winterdienst"),
            (summary.Driver, summary.Vehicle, summary.Equipment, summary.DescribeRoute(), summary.RouteClass, summary.Kind));
        Assert.Equal(["Räumen und Streuen"], summary.Measures);
        Assert.Equal(["Feuchtsalz, 15 g/m²"], summary.Grit);
        Assert.Equal(["Schneefall"], summary.WeatherConditions);
        Assert.Equal(["Schneematsch"], summary.RoadConditions);
        Assert.Equal((-3d, -3d, 4d, 4d), (summary.MinimumTemperature!.Value, summary.MaximumTemperature!.Value,
            summary.MinimumSnowDepthCm!.Value, summary.MaximumSnowDepthCm!.Value));
        // Distance is compared to zero decimal places, so any value that rounds to 556 metres
        // passes.
        Assert.Equal(6, summary.WaypointCount);
        Assert.Equal(556, summary.DistanceMeters, 0);
        // Six minutes, the same span as between the first and last events below.
        Assert.Equal(TimeSpan.FromMinutes(6), summary.Duration);
        Assert.Equal(
            [
                new ProtocolEvent(Tour.Start, "Aufzeichnung begonnen — Räumen und Streuen"),
                new ProtocolEvent(Tour.Start.AddSeconds(41), "Straße gesperrt"),
                new ProtocolEvent(Tour.Start.AddMinutes(6), "Aufzeichnung beendet — Räumen und Streuen"),
            ], summary.Events);
        // The checksum is the uppercase hex SHA-256 of the file's bytes as stored.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))), summary.Checksum);
    }

    [Fact]
    public void Deposit_TakesAFreeName_AndDiscardLeavesNothing()
    {
        // Depositing the same name twice must not overwrite: the second call gets a free name with
        // _2 before the extension.
        var first = _storage.Deposit("Alarmierung_20260115_0500.csv", "Zeitstempel\r\n");
        var second = _storage.Deposit("Alarmierung_20260115_0500.csv", "Zeitstempel\r\n");
        // Begin opens a writer on a new file and Discard deletes it; the signer list below shows
        // discarding signs nothing.
        var writer = _storage.Begin("F1", Tour.Start);
        _storage.Discard(writer);

        Assert.Equal("Alarmierung_20260115_0500_2.csv", Path.GetFileName(second));
        Assert.Equal([first, second], _signer.Signed);
        Assert.Equal(SignatureVerdict.Valid, ProtocolSignature.Verify(second).Verdict);
        Assert.False(File.Exists(writer.FilePath));
    }

    [Fact]
    public void Outbox_ListsOldestFirst_AndMarkAsSentRemovesTheSignatureToo()
    {
        // Each deposited file gets its own signature next to it.
        var paths = new[] { "a.csv", "b.csv", "c.csv" }.Select(name => _storage.Deposit(name, "x\r\n")).ToList();
        // Write times are set out of name order: c oldest, then a, then b, so the listing order
        // must come from the timestamps, not the names.
        File.SetLastWriteTimeUtc(paths[2], new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        File.SetLastWriteTimeUtc(paths[0], new DateTime(2026, 1, 2, 0, 0, 0, DateTimeKind.Utc));
        File.SetLastWriteTimeUtc(paths[1], new DateTime(2026, 1, 3, 0, 0, 0, DateTimeKind.Utc));

        Assert.Equal([paths[2], paths[0], paths[1]], _storage.PendingProtocols());

        // MarkAsSent removes the protocol and its .sig file; the other files and signatures stay.
        _storage.MarkAsSent(paths[2]);

        Assert.Equal([paths[0], paths[1]], _storage.PendingProtocols());
        Assert.Null(ProtocolStorage.SignatureFor(paths[2]));
        Assert.Equal(["a.csv.sig", "b.csv.sig"],
            Directory.GetFiles(_storage.OutboxDirectory, "*.sig").Select(Path.GetFileName).Order());
    }

    [Fact]
    public void Reader_MapsColumnsByTheHeader_AndUndoesTheFormulaGuardOnTypedFieldsOnly()
    {
        var path = _folder["fremd.csv"];
        // A leading blank line, a header with only some columns in their own order, a blank line
        // between rows, and a short last row with a quoted semicolon.
        File.WriteAllText(path,
            "\r\nStreugut;Fahrer;Zeitstempel;Breitengrad;Laengengrad;Temperatur_C;Standzeit_Takte\r\n" +
            "'=Salz;'=SUMME(A1);2026-01-15T05:00:10+01:00;48.1;11,5;-2,5;3\r\n" +
            "\r\n" +
            "Splitt;\"FK;104\"\r\n",
            CsvProtocol.FileEncoding);

        // Columns are matched by header name and blank lines are skipped, which leaves two rows.
        var rows = ProtocolReader.ReadAll(path);

        Assert.Equal(2, rows.Count);
        // The apostrophe is stripped from the driver field but kept on the grit type. Latitude
        // with a point and longitude with a comma both parse as numbers.
        Assert.Equal(("'=Salz", "=SUMME(A1)", 48.1, 11.5, -2.5, 3), (rows[0].GritType, rows[0].Driver,
            rows[0].Latitude!.Value, rows[0].Longitude!.Value, rows[0].TemperatureCelsius!.Value, rows[0].StandstillTicks!.Value));
        Assert.Equal(new DateTimeOffset(2026, 1, 15, 5, 0, 10, TimeSpan.FromHours(1)), rows[0].Timestamp);
        // The short row keeps the quoted driver whole; missing columns read as empty text or null
        // values.
        Assert.Equal(("FK;104", "", null, null), (rows[1].Driver, rows[1].Vehicle, rows[1].Timestamp, rows[1].Latitude));
        // A blank path is rejected with ArgumentException before any file access.
        Assert.Throws<ArgumentException>(() => ProtocolReader.ReadAll(" "));
    }

    [Fact]
    public void FormatLine_QuotesAndGuardsFields_AndParseLineReadsThemBack()
    {
        // The driver starts with a plus sign and the incident holds a quote, a semicolon and a
        // newline, all of which need escaping.
        var record = new GpsRecord
        {
            Timestamp = Tour.Start,
            Context = Tour.Context() with { Driver = "+49 FK" },
            Latitude = 48.1234567,
            Longitude = 11.5,
            AccuracyMeters = 4.2,
            Incident = "Ast \"quer\"; Spur\nfrei",
        };

        var line = CsvProtocol.FormatLine(record);
        var fields = CsvProtocol.ParseLine(line);

        // Every column is written even when the record leaves it unset.
        Assert.Equal(CsvProtocol.Column.Count, fields.Length);
        Assert.Equal("2026-01-15T05:00:00+01:00", fields[CsvProtocol.Column.Timestamp]);
        // A leading plus sign gets the guarding apostrophe.
        Assert.Equal("'+49 FK", fields[CsvProtocol.Column.Driver]);
        // Latitude is rounded to five decimals with a comma, so 48.1234567 becomes 48,12346;
        // accuracy 4.2 becomes 4,2.
        Assert.Equal(("48,12346", "4,2"), (fields[CsvProtocol.Column.Latitude], fields[CsvProtocol.Column.Accuracy]));
        // Quotes, semicolon and newline survive the round trip through FormatLine and ParseLine.
        Assert.Equal("Ast \"quer\"; Spur\nfrei", fields[CsvProtocol.Column.Incident]);
        Assert.Equal("", fields[CsvProtocol.Column.StandstillTicks]);
        // Build puts the header and CRLF before the record lines.
        Assert.StartsWith(CsvProtocol.Header + "\r\n", CsvProtocol.Build([record]));
    }

    [Theory]
    [InlineData("4,2", 4.2)]
    [InlineData("4.2", 4.2)]
    [InlineData("-1,5", -1.5)]
    [InlineData("vier", null)]
    [InlineData("", null)]
    public void ParseNumber_ReadsCommaAndPoint(string text, double? value) =>
        Assert.Equal(value, CsvProtocol.ParseNumber(text));

    [Fact]
    public void Summary_KeepsGritWithItsAmount_AndNeverTheBareKindBeside()
    {
        // Rows carrying only grit type and amount, with no timestamps and no file behind them.
        ProtocolRow Row(string grit, double? amount) => new() { GritType = grit, GritAmountGramsPerSquareMeter = amount };

        var summary = ProtocolSummary.From("x.csv",
            [Row("Salz (trocken)", null), Row("Salz (trocken)", 20), Row("Salz (trocken)", null), Row("kein Streugut", 5), Row("Sole", 12)]);

        // The bare Salz rows are dropped because the same kind appears with an amount, the 20 g/m²
        // entry appears once, and kein Streugut is left out despite its amount of 5.
        Assert.Equal(["Salz (trocken), 20 g/m²", "Sole, 12 g/m²"], summary.Grit);
        // Without timestamps there is no duration, and a file name that does not exist gives an
        // empty checksum.
        Assert.Null(summary.Duration);
        Assert.Equal("", summary.Checksum);
    }

    [Fact]
    public void Checksum_IsEmptyForAMissingFile_AndGroupedInFours()
    {
        Assert.Equal("", ProtocolChecksum.Of(_folder["fehlt.csv"]));
        // Splits into groups of four with spaces; a shorter tail stays, so ten characters become
        // 4, 4 and 2.
        Assert.Equal("ABCD EF01 23", ProtocolChecksum.Grouped("ABCDEF0123"));
    }
}
