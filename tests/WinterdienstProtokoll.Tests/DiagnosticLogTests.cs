/*
 * Covers the diagnostic log file. Writes take effect only once Enabled is set. An exception is
 * logged as a "FEHLER" line followed by its indented chain, and a block is logged with its lines
 * indented and blank lines dropped. Expired entries are removed together with their continuation
 * lines, and an oversized file is cut to its newer half behind a marker line. Each test has its
 * own TempFolder holding logs/diagnose.log.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using WinterdienstProtokoll.Core.Diagnostics;

namespace WinterdienstProtokoll.Tests;

/// <summary>C16: the diagnostic log.</summary>
public sealed class DiagnosticLogTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly DiagnosticLog _log;

    public DiagnosticLogTests() => _log = new DiagnosticLog(_folder["logs/diagnose.log"]);

    public void Dispose() => _folder.Dispose();

    /// <summary>
    /// Mirrors the entry time stamp in invariant culture, so hand-written lines can be dated by
    /// RemoveExpired.
    /// </summary>
    private static string Stamp(DateTimeOffset at) => at.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);

    [Fact]
    public void Log_WritesOnlyWhenEnabled_EntriesExceptionChainsAndBlocks()
    {
        // The log starts disabled, so this write creates no file at all.
        _log.Write("SMTP", "nicht geschrieben");
        Assert.False(File.Exists(_log.FilePath));

        _log.Enabled = true;
        _log.Write("SMTP", "verbunden");
        try
        {
            throw new InvalidOperationException("außen", new IOException("innen"));
        }
        catch (Exception exception)
        {
            _log.WriteException("EWS", exception);
        }

        // The block mixes CRLF and LF and contains an empty line. The output below has two
        // indented lines and no blank one.
        _log.WriteBlock("SMTP-Dialog", "S: 220 bereit\r\n\r\nC: QUIT\n");

        // ReadAll ends with a newline, so the split leaves an empty last element.
        var lines = _log.ReadAll().Split(Environment.NewLine);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{3} \[SMTP\] verbunden$", lines[0]);
        Assert.EndsWith(" [EWS] FEHLER", lines[1]);
        // The outer exception sits at four spaces. The call-stack header and the inner exception
        // sit at six.
        Assert.Equal("    System.InvalidOperationException: außen", lines[2]);
        Assert.Equal("      Aufrufliste:", lines[3]);
        Assert.Equal("      System.IO.IOException: innen", lines.Single(l => l.Contains("innen")));
        Assert.Equal(["    S: 220 bereit", "    C: QUIT", ""], lines[^3..]);
        Assert.EndsWith(" [SMTP-Dialog]", lines[^4]);

        _log.Clear();
        Assert.Equal("", _log.ReadAll());
    }

    [Fact]
    public void RemoveExpired_DropsOldEntriesWithTheirFollowingLines()
    {
        var now = DateTimeOffset.Now;
        // This test writes the file directly, so it must create the logs directory itself.
        Directory.CreateDirectory(Path.GetDirectoryName(_log.FilePath)!);
        File.WriteAllLines(_log.FilePath,
        [
            "… ältere Einträge verworfen …",
            $"{Stamp(now.AddDays(-10))} [EWS] FEHLER",
            "    System.IO.IOException: alt",
            $"{Stamp(now.AddDays(-1))} [SMTP] neu",
            "    Fortsetzung",
        ]);

        // The 10-day-old entry goes together with its indented line. The count is 1, which counts
        // entries, not lines. The marker line and the 1-day-old entry with its continuation stay.
        Assert.Equal(1, _log.RemoveExpired(TimeSpan.FromDays(7), now));
        Assert.Equal(["… ältere Einträge verworfen …", $"{Stamp(now.AddDays(-1))} [SMTP] neu", "    Fortsetzung"],
            File.ReadAllLines(_log.FilePath));
        // A second pass finds nothing left to remove.
        Assert.Equal(0, _log.RemoveExpired(TimeSpan.FromDays(7), now));

        File.WriteAllLines(_log.FilePath, [$"{Stamp(now.AddDays(-30))} [SMTP] alt"]);
        // When no entry survives, the file itself is deleted.
        Assert.Equal(1, _log.RemoveExpired(TimeSpan.FromDays(7), now));
        Assert.False(File.Exists(_log.FilePath));
    }

    [Fact]
    public void AnOversizedLog_KeepsItsNewerHalf()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_log.FilePath)!);
        // 20,000 lines of 62 characters each make well over a megabyte.
        File.WriteAllLines(_log.FilePath, Enumerable.Range(0, 20_000).Select(i => $"Zeile {i:00000} " + new string('x', 50)));
        _log.Enabled = true;

        _log.Write("Versand", "nach dem Kürzen");

        var lines = File.ReadAllLines(_log.FilePath);
        // The cut keeps lines from index 10000 on, preceded by the marker. The new entry is
        // appended last.
        Assert.Equal(["… ältere Einträge verworfen …", "Zeile 10000 " + new string('x', 50)], lines[..2]);
        Assert.Matches(Regex.Escape("[Versand] nach dem Kürzen") + "$", lines[^1]);
        Assert.InRange(_log.SizeInBytes, 500_000, 1_000_000);
    }
}
