using EwsServer;
using WinterdienstProtokoll.Core.Recording;
using WinterdienstProtokoll.Core.Sending;

namespace WinterdienstProtokoll.Tests;

/// <summary>C9: sending through Exchange Web Services, against the EWS stand-in in stubs/.</summary>
public sealed class EwsTests : IDisposable
{
    private readonly TempFolder _folder = new();
    private readonly EwsStandIn _server;
    /// <summary>
    /// The selector holds both senders, and the settings' Transport picks the EWS one.
    /// </summary>
    private readonly MailTransportSelector _selector = new(new SmtpProtocolSender(), new EwsProtocolSender());

    public EwsTests()
    {
        _server = new EwsStandIn(Network.FreePort(),
            new EwsAccount("mueller", "RATHAUS", "Streugut!", "winterdienst@gemeinde.example"), _folder["postfach"]);
        _server.Start();
    }

    public void Dispose()
    {
        _server.Dispose();
        _folder.Dispose();
    }

    private MailSettings Settings(string password = "Streugut!", string from = "winterdienst@gemeinde.example") => new()
    {
        Transport = MailTransport.ExchangeWebServices,
        EwsUrl = _server.Url,
        UserName = @"RATHAUS\mueller",
        Password = password,
        FromAddress = from,
        ToAddress = "bauhof@gemeinde.example",
    };

    /// <summary>
    /// Records the tour into a separate "geraet" folder with a TestSigner, so both a protocol and
    /// its signature file exist.
    /// </summary>
    private ProtocolSummary RecordedProtocol() =>
        ProtocolSummary.Read(Tour.Record(new ProtocolStorage(_folder["geraet"], new TestSigner())));

    [Fact]
    public async Task SignedProtocolArrivesInTheMailboxWithBothAttachments()
    {
        var protocol = RecordedProtocol();

        await _selector.TestConnectionAsync(Settings());
        await _selector.SendAsync(Settings(), protocol);

        // Exactly one message folder must appear, holding message.txt and the attachments under
        // their original file names.
        var delivered = Assert.Single(Directory.GetDirectories(_folder["postfach"]));
        var message = File.ReadAllText(Path.Combine(delivered, "message.txt"));
        Assert.Contains("To: bauhof@gemeinde.example", message);
        Assert.Contains("Subject: " + SmtpProtocolSender.BuildSubject(protocol), message);
        // Byte equality shows each attachment arrives unchanged.
        Assert.Equal(File.ReadAllBytes(protocol.FilePath),
            File.ReadAllBytes(Path.Combine(delivered, protocol.FileName)));
        var signature = ProtocolStorage.SignatureFor(protocol.FilePath)!;
        Assert.Equal(File.ReadAllBytes(signature),
            File.ReadAllBytes(Path.Combine(delivered, Path.GetFileName(signature))));
    }

    [Fact]
    public async Task WrongPassword_IsDiagnosedAsRefusedLogin()
    {
        var settings = Settings(password: "falsch");

        // A wrong password surfaces as HttpRequestException, not as EwsException.
        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => _selector.TestConnectionAsync(settings));

        Assert.StartsWith("Anmeldung abgelehnt", MailTransportSelector.Diagnose(settings, exception));
    }

    [Fact]
    public async Task ForeignSender_IsRefusedWithSendAsDenied()
    {
        var settings = Settings(from: "buergermeister@gemeinde.example");

        // The foreign sender is refused inside CreateItem with ErrorSendAsDenied, and nothing is
        // delivered.
        var exception = await Assert.ThrowsAsync<EwsException>(() => _selector.SendAsync(settings, RecordedProtocol()));

        Assert.Equal("CreateItem", exception.Operation);
        Assert.Equal("ErrorSendAsDenied", exception.ResponseCode);
        Assert.Contains("„Senden als“", MailTransportSelector.Diagnose(settings, exception));
        Assert.Empty(Directory.GetDirectories(_folder["postfach"]));
    }

    [Theory]
    [InlineData("nothing listening")]
    [InlineData("wrong path")]
    public async Task UnreachableEndpointOrWrongAddress_IsDiagnosedAsSuch(string fault)
    {
        // "wrong path" swaps /EWS/ for /OWA/ on the running server, and the other case uses a
        // fresh port with nothing listening. Both get the same diagnosis.
        var settings = Settings() with
        {
            EwsUrl = fault == "wrong path" ? _server.Url.Replace("/EWS/", "/OWA/") : $"http://127.0.0.1:{Network.FreePort()}/EWS/Exchange.asmx",
        };

        var exception = await Assert.ThrowsAsync<HttpRequestException>(() => _selector.TestConnectionAsync(settings));

        Assert.StartsWith("Der EWS-Endpunkt ist nicht erreichbar oder die Adresse stimmt nicht.",
            MailTransportSelector.Diagnose(settings, exception));
    }
}
