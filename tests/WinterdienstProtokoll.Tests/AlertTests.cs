/*
 * Covers the alert workflow from the stored roster to the mailed protocol. It parses the
 * pipe-separated roster text into lists and contacts. It drives an AlertRun through recorded
 * outcomes, an abort and a retry round, then builds the CSV protocol and a readable description.
 * It deposits the CSV through ProtocolStorage with a TestSigner and checks the mail subject and
 * body built from the deposited file. Each test instance owns a TempFolder, deleted in Dispose.
 */
using WinterdienstProtokoll.Core.Alerting;
using WinterdienstProtokoll.Core.Recording;
using WinterdienstProtokoll.Core.Sending;

namespace WinterdienstProtokoll.Tests;

/// <summary>C11: alerting the snow crew and its protocol.</summary>
public sealed class AlertTests : IDisposable
{
    /// <summary>
    /// "L|" lines open a list and "K|" lines add a contact with name, role, number and an optional
    /// trailing flag. The second "L|" line differs from the first only in case and surrounding
    /// spaces, so the test expects it to be dropped together with its contact "Doppelt". The
    /// contact with a blank name is dropped too.
    /// </summary>
    private const string Stored =
        "L|Räumkommando\n" +
        "K|Anna Berg|Fahrerin|+49 170 123-4567|1\n" +
        "K|Ben Ott|-Vertretung|0761 44 55 66\n" +
        "K|Carla Sieg||07 61/98 76|1\n" +
        "K|Dora Lenz|Fahrerin|11|1\n" +
        "K|Emil Hahn|Fahrer|0761 22 33|0\n" +
        "K|  |Fahrer|0761 22 33|1\n" +
        "L| räumkommando \n" +
        "K|Doppelt|Fahrer|0761 22 33|1\n" +
        "L|Rufbereitschaft\n" +
        "K|Ute Kern|Leitung|0761 98 76 54|1\n";

    private static readonly DateTimeOffset Start = new(2026, 1, 15, 4, 5, 0, TimeSpan.FromHours(1));

    private readonly TempFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void Roster_ParsesItsStoredText_DroppingDuplicatesAndNamelessContacts()
    {
        var roster = AlertRoster.Parse(Stored);

        Assert.Equal(["Räumkommando", "Rufbereitschaft"], roster.Lists.Select(l => l.Name));
        // The lookup finds the list despite the lower case and the padding, so matching on list
        // names is trimmed and case-blind.
        var crew = roster.Find(" räumkommando ")!;
        // Five contacts remain: Anna, Ben, Carla, Dora and Emil. Dora (number "11") and Emil (flag
        // 0) are not callable.
        Assert.Equal(5, crew.Contacts.Count);
        Assert.Equal(["Anna Berg", "Ben Ott", "Carla Sieg"], crew.Callable.Select(c => c.Name));
        // Only the last three digits of "+49 170 123-4567" survive, after an ellipsis.
        Assert.Equal("…567", crew.Contacts[0].ShortenedNumber);
        // The round trip writes Ben's missing flag as "|1" and leaves out the nameless contact and
        // the duplicate list with its contact. Everything else comes back unchanged.
        Assert.Equal(Stored.Replace("K|Ben Ott|-Vertretung|0761 44 55 66\n", "K|Ben Ott|-Vertretung|0761 44 55 66|1\n")
                .Replace("K|  |Fahrer|0761 22 33|1\n", "").Replace("L| räumkommando \nK|Doppelt|Fahrer|0761 22 33|1\n", ""),
            roster.Serialize());
        // Text with only whitespace gives an empty roster.
        Assert.True(AlertRoster.Parse(" ").IsEmpty);
    }

    [Fact]
    public void AlertRun_IsRecordedRetriedAndAborted_ThenDepositedAndSentAsAnAlertProtocol()
    {
        var run = new AlertRun(AlertRoster.Parse(Stored).Find("Räumkommando")!, " Kern; Ute ", Start);
        run.Record(AlertOutcome.Reached, Start.AddMinutes(1), TimeSpan.FromSeconds(45.7));
        run.Record(AlertOutcome.NotReached, Start.AddMinutes(2));
        // Aborting at 04:08 leaves Carla, still open, recorded as "übersprungen" in round 1.
        run.Abort(Start.AddMinutes(3));
        Assert.True(run.CanRetry);
        // Ben (not reached) and Carla (skipped) are queued again as round 2, so 2 is returned and
        // Ben comes first.
        Assert.Equal(2, run.RetryNotReached());
        Assert.Equal(("Ben Ott", 2), (run.Next!.Contact.Name, run.Next.Round));
        run.Record(AlertOutcome.Reached, Start.AddMinutes(10), TimeSpan.FromSeconds(30));
        run.Record(AlertOutcome.NotReached, Start.AddMinutes(11));

        Assert.True(run.IsFinished);
        // The counts are per attempt, not per contact. Reached: Anna in round 1 and Ben in round
        // 2. Not reached: Ben in round 1 and Carla in round 2. That makes 4 for only 3 contacts.
        Assert.Equal((2, 2, 0), (run.ReachedCount, run.NotReachedCount, run.OpenCount));
        // A retry stays possible because Carla was not reached in round 2.
        Assert.True(run.CanRetry);

        var csv = AlertProtocol.Build(run);
        // Rows end in CRLF, so splitting leaves a trailing empty element. The caller is trimmed
        // and quoted because it holds the separator. 45.7 s is written as 45, so seconds are cut,
        // not rounded. "-Vertretung" gets a leading apostrophe. The skipped row carries the abort
        // time.
        Assert.Equal(
        [
            AlertProtocol.Header,
            "2026-01-15T04:06:00+01:00;\"Kern; Ute\";Räumkommando;Anna Berg;Fahrerin;…567;erreicht;45;1",
            "2026-01-15T04:07:00+01:00;\"Kern; Ute\";Räumkommando;Ben Ott;'-Vertretung;…566;nicht erreicht;;1",
            "2026-01-15T04:08:00+01:00;\"Kern; Ute\";Räumkommando;Carla Sieg;;…876;übersprungen;;1",
            "2026-01-15T04:15:00+01:00;\"Kern; Ute\";Räumkommando;Ben Ott;'-Vertretung;…566;erreicht;30;2",
            "2026-01-15T04:16:00+01:00;\"Kern; Ute\";Räumkommando;Carla Sieg;;…876;nicht erreicht;;2",
            "",
        ], csv.Split("\r\n"));
        // The description uses the run's start time (04:05) and the trimmed caller.
        Assert.StartsWith("Alarmierung Räumkommando am 15.01.2026 04:05 Uhr durch Kern; Ute.\r\n\r\n" +
                          "Erreicht: 2 · Nicht erreicht: 2 · Offen: 0", AlertProtocol.Describe(run));
        Assert.Contains("Carla Sieg — nicht erreicht (Versuch 2)", AlertProtocol.Describe(run));

        var storage = new ProtocolStorage(_folder.Path, new TestSigner());
        // The file name comes from the start time as Alarmierung_yyyyMMdd_HHmm.csv.
        var path = storage.Deposit(AlertProtocol.FileName(run.StartedAt), csv);
        var protocol = ProtocolSummary.Read(path);

        Assert.Equal("Alarmierung_20260115_0405.csv", protocol.FileName);
        Assert.Equal("Alarmierung Winterdienst – 15.01.2026", SmtpProtocolSender.BuildSubject(protocol));
        var body = SmtpProtocolSender.BuildBody(protocol);
        Assert.StartsWith("Automatisch erzeugtes Protokoll einer Alarmierung des Räumkommandos.", body);
        Assert.Contains("Die angehängte Datei Alarmierung_20260115_0405.csv enthält zu jedem Anruf", body);
        Assert.Contains("Die zweite angehängte Datei ist die Signatur des Fahrzeuggeräts.", body);
    }

    [Fact]
    public void AnEmptyList_GivesAFinishedRunWithNothingToRetry()
    {
        // An empty list with an empty caller.
        var run = new AlertRun(new AlertList { Name = "Leer" }, "", Start);

        Assert.True(run.IsFinished);
        Assert.False(run.CanRetry);
        Assert.Equal(0, run.RetryNotReached());
        // A blank caller is described as "unbekannt".
        Assert.Contains("durch unbekannt.", AlertProtocol.Describe(run));
    }
}
