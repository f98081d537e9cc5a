/*
 * Tests emptying the outbox and the mail settings it depends on. OutboxDispatcher reads files
 * deposited through a signing ProtocolStorage and hands them to a sender defined here. That sender
 * records what it got and throws for one chosen file. Sending order follows each file's last write
 * time. The remaining tests check MailSettings validation per transport, how the login name is
 * built, provider lookup by host and the wording of the stop question.
 */
using WinterdienstProtokoll.Core.Recording;
using WinterdienstProtokoll.Core.Sending;

namespace WinterdienstProtokoll.Tests;

/// <summary>C10: emptying the outbox, and the mail settings it runs on.</summary>
public sealed class OutboxTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly ProtocolStorage _storage;

    public OutboxTests() => _storage = new ProtocolStorage(_folder.Path, new TestSigner());

    public void Dispose() => _folder.Dispose();

    /// <summary>A sender of the test's own: notes what it was given and fails for one file.</summary>
    private sealed class Sender(string? failsFor = null) : IProtocolSender
    {
        public List<string> Sent { get; } = [];

        /// <summary>
        /// Throws before recording, so a file that fails never shows up in Sent.
        /// </summary>
        public Task SendAsync(MailSettings settings, ProtocolSummary protocol, CancellationToken cancellationToken = default)
        {
            if (protocol.FileName == failsFor)
            {
                throw new IOException("Server antwortet nicht");
            }

            Sent.Add(protocol.FileName);
            return Task.CompletedTask;
        }

        public Task TestConnectionAsync(MailSettings settings, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }

    /// <summary>
    /// Writes a header-only protocol and sets its write time to the given day of one fixed month,
    /// so the day alone decides the sending order.
    /// </summary>
    private string Deposit(string name, int day)
    {
        var path = _storage.Deposit(name, CsvProtocol.Header + "\r\n");
        File.SetLastWriteTimeUtc(path, new DateTime(2026, 1, day, 0, 0, 0, DateTimeKind.Utc));
        return path;
    }

    [Fact]
    public async Task Flush_SendsOldestFirst_StopsAtTheFirstFailure_AndSkipsWhatCannotBeRead()
    {
        Deposit("a.csv", 3);
        Deposit("b.csv", 4);
        var c = Deposit("c.csv", 2);
        // Sealed by the vault, and no cipher on this device: it cannot be read.
        var broken = Path.Combine(_storage.OutboxDirectory, "kaputt.csv");
        File.WriteAllText(broken, "ZENVETEC-WD-VERSCHLUESSELT-1\n\u0001\u0002");
        // Day one makes this unreadable file the oldest, so it is met first. It must be skipped
        // rather than treated as a failure that stops the run.
        File.SetLastWriteTimeUtc(broken, new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var failing = new Sender(failsFor: "a.csv");

        // Trace: kaputt.csv is skipped, c.csv (day 2) is sent, and a.csv (day 3) throws, which
        // stops the run. That gives 1 sent, 3 remaining (a, b and the broken file), the
        // exception's message and 1 skipped.
        var report = await new OutboxDispatcher(_storage, failing).FlushAsync(new MailSettings());

        Assert.Equal(new DispatchReport(1, 3, "Server antwortet nicht", 1), report);
        Assert.Equal(["c.csv"], failing.Sent);
        // Once a protocol is sent, its signature companion is no longer found either.
        Assert.Null(ProtocolStorage.SignatureFor(c));

        var working = new Sender();
        // A second run with a working sender sends a and b. The unreadable file is skipped again
        // and stays as the only pending entry.
        report = await new OutboxDispatcher(_storage, working).FlushAsync(new MailSettings());

        Assert.True(report.Succeeded);
        Assert.Equal(["a.csv", "b.csv"], working.Sent);
        Assert.Equal([broken], _storage.PendingProtocols());
        Assert.Equal((2, 1, 1), (report.Sent, report.Remaining, report.Skipped));
    }

    [Theory]
    [InlineData(MailTransport.Smtp, "", null)]
    [InlineData(MailTransport.Smtp, "host", "Der Postausgangsserver fehlt.")]
    [InlineData(MailTransport.Smtp, "port", "Der Port muss zwischen 1 und 65535 liegen.")]
    [InlineData(MailTransport.Smtp, "from", "Die Absenderadresse fehlt oder ist ungültig.")]
    [InlineData(MailTransport.Smtp, "password", "Zum Benutzernamen fehlt das Kennwort.")]
    [InlineData(MailTransport.Smtp, "to", "Die Empfängeradresse fehlt oder ist ungültig.")]
    [InlineData(MailTransport.ExchangeWebServices, "", null)]
    [InlineData(MailTransport.ExchangeWebServices, "host", null)]
    [InlineData(MailTransport.ExchangeWebServices, "url", "Die Adresse des EWS-Endpunkts fehlt.")]
    [InlineData(MailTransport.ExchangeWebServices, "relative url", "Die EWS-Adresse muss vollständig sein, z. B. https://mail.ihre-gemeinde.de/ews/exchange.asmx")]
    [InlineData(MailTransport.ExchangeWebServices, "user", "Für EWS wird ein Benutzername benötigt.")]
    [InlineData(MailTransport.ExchangeWebServices, "from", "Die Absenderadresse ist ungültig.")]
    [InlineData(MailTransport.ExchangeWebServices, "to", "Die Empfängeradresse fehlt oder ist ungültig.")]
    [InlineData(MailTransport.Keiner, "to", null)]
    public void MailSettings_AskForWhatTheirTransportNeeds(MailTransport transport, string gap, string? problem)
    {
        var settings = new MailSettings
        {
            Transport = transport,
            Host = "mail.gemeinde.example",
            EwsUrl = "https://mail.gemeinde.example/EWS/Exchange.asmx",
            UserName = "mueller",
            Password = "Streugut!",
            FromAddress = "winterdienst@gemeinde.example",
            ToAddress = "bauhof@gemeinde.example",
        };
        // Each gap spoils one field. For EWS an empty Host passes because the endpoint comes from
        // EwsUrl, while a relative URL is refused. With Keiner nothing is validated, so even a
        // recipient containing a space passes.
        settings = gap switch
        {
            "host" => settings with { Host = "" },
            "port" => settings with { Port = 0 },
            "from" => settings with { FromAddress = "winterdienst" },
            "password" => settings with { Password = "" },
            "to" => settings with { ToAddress = "bauhof @gemeinde.example" },
            "url" => settings with { EwsUrl = " " },
            "relative url" => settings with { EwsUrl = "mail.gemeinde.example/EWS/Exchange.asmx" },
            "user" => settings with { UserName = "" },
            _ => settings,
        };

        Assert.Equal(problem, settings.Validate());
        // IsConfigured is expected to be true exactly when Validate finds no problem.
        Assert.Equal(problem is null, settings.IsConfigured);
    }

    /// <summary>
    /// The domain goes in front with a backslash only when the trimmed user name has neither a
    /// backslash nor an @. A blank domain leaves the name alone, and a blank name gives an empty
    /// login.
    /// </summary>
    [Theory]
    [InlineData("mueller", "RATHAUS", @"RATHAUS\mueller")]
    [InlineData(@" RATHAUS\mueller ", "AMT", @"RATHAUS\mueller")]
    [InlineData("mueller@gemeinde.example", "RATHAUS", "mueller@gemeinde.example")]
    [InlineData("mueller", " ", "mueller")]
    [InlineData(" ", "RATHAUS", "")]
    public void LoginName_PutsTheDomainInFrontOnlyWhereItIsMissing(string user, string domain, string login) =>
        Assert.Equal(login, new MailSettings { UserName = user, Domain = domain }.LoginName);

    /// <summary>
    /// Hosts are matched ignoring case and surrounding spaces. An unknown or null host falls back
    /// to the manual entry.
    /// </summary>
    [Theory]
    [InlineData(" MAIL.GMX.NET ", "GMX")]
    [InlineData("smtp.office365.com", "Microsoft 365")]
    [InlineData("smtp.gemeinde.example", "Eigener Server (von Hand eintragen)")]
    [InlineData(null, "Eigener Server (von Hand eintragen)")]
    public void MailProviders_AreFoundByTheirHost(string? host, string provider) =>
        Assert.Equal(provider, MailProviders.ForHost(host).Name);

    /// <summary>
    /// One waypoint takes the singular noun. Configured mail makes the question say the protocol is
    /// sent; otherwise it goes to the outbox.
    /// </summary>
    [Theory]
    [InlineData(1, true, "Streckenprotokoll F3 mit 1 Wegpunkt abschließen und versenden?")]
    [InlineData(0, false, "Streckenprotokoll F3 mit 0 Wegpunkten abschließen und in den Ausgang legen?")]
    public void StopQuestion_SaysWhereTheProtocolGoes(int waypoints, bool mailConfigured, string question) =>
        Assert.Equal(question, OutboxWording.StopQuestion("Streckenprotokoll F3", waypoints, mailConfigured));
}
