/*
 * Runs an SmtpServer instance on a loopback port inside the test process and sends recorded
 * protocols to it through OutboxDispatcher and SmtpProtocolSender, then inspects what landed in an
 * in-memory message store. Each test instance gets its own temp folder, port, server and storage,
 * built in the constructor and stopped in Dispose by cancelling the token that StartAsync
 * received. A mailbox filter refuses one recipient, so the failure path is exercised without any
 * outside network. Further tests check the wording for an unreachable port, settings refused
 * before connecting, and the redaction of AUTH lines in a transcript.
 */
using System.Buffers;
using System.Net;
using MimeKit;
using SmtpServer;
using SmtpServer.Mail;
using SmtpServer.Protocol;
using SmtpServer.Storage;
using WinterdienstProtokoll.Core.Recording;
using WinterdienstProtokoll.Core.Sending;

namespace WinterdienstProtokoll.Tests;

/// <summary>C8 and C10: sending by SMTP through MailKit, against a real SMTP server in this process.</summary>
public sealed class SmtpTests : IDisposable
{
    /// <summary>
    /// The one recipient the server's mailbox filter rejects; passing it as the To address makes
    /// delivery fail after the connection succeeds.
    /// </summary>
    private const string Refused = "gesperrt@gemeinde.example";

    private readonly TempFolder _folder = new();
    /// <summary>
    /// Used both as the server's listening port and as the default port in Settings, so the sender
    /// reaches this instance's server.
    /// </summary>
    private readonly int _port = Network.FreePort();
    /// <summary>
    /// Cancelled in Dispose; StartAsync got its token, so cancelling it stops the server.
    /// </summary>
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Registered with the server as its message store and read by the assertions, so it is the
    /// only view of what was delivered.
    /// </summary>
    private readonly Mailbox _received = new();
    private readonly ProtocolStorage _storage;
    private readonly OutboxDispatcher _dispatcher;

    public SmtpTests()
    {
        var options = new SmtpServerOptionsBuilder()
            .ServerName("localhost")
            .Endpoint(endpoint => endpoint.Endpoint(new IPEndPoint(IPAddress.Loopback, _port)))
            .Build();
        var services = new SmtpServer.ComponentModel.ServiceProvider();
        services.Add(_received);
        // Compares the recipient as user@host against Refused; returning false makes the server
        // reject that recipient, which surfaces in MailKit as the SmtpCommandException expected in
        // RefusedRecipient.
        services.Add(new DelegatingMailboxFilter((ISessionContext _, IMailbox to, IMailbox _) => $"{to.User}@{to.Host}" != Refused));
        // The start task is discarded: the server keeps running until _stop is cancelled, and the
        // constructor returns without waiting for it.
        _ = new SmtpServer.SmtpServer(options, services).StartAsync(_stop.Token);

        _storage = new ProtocolStorage(_folder.Path, new TestSigner());
        _dispatcher = new OutboxDispatcher(_storage,
            new MailTransportSelector(new SmtpProtocolSender(), new EwsProtocolSender()));
    }

    public void Dispose()
    {
        // Stops the server before its storage folder is deleted.
        _stop.Cancel();
        _folder.Dispose();
    }

    /// <summary>
    /// Plain SMTP without encryption to loopback. The port override lets one test aim at a port
    /// with no listener, and to selects the refused recipient.
    /// </summary>
    private MailSettings Settings(string to = "bauhof@gemeinde.example", int? port = null) => new()
    {
        Transport = MailTransport.Smtp,
        Host = "127.0.0.1",
        Port = port ?? _port,
        Security = SmtpSecurity.None,
        FromAddress = "winterdienst@gemeinde.example",
        ToAddress = to,
    };

    [Fact]
    public async Task OutboxIsSentWithProtocolAndSignatureAttached()
    {
        // The CSV and signature bytes are read before flushing because a successful send removes
        // the protocol from the outbox and drops its signature, as the last two assertions check.
        var path = Tour.Record(_storage);
        var protocol = ProtocolSummary.Read(path);
        var csv = File.ReadAllBytes(path);
        var signature = File.ReadAllBytes(ProtocolStorage.SignatureFor(path)!);

        var report = await _dispatcher.FlushAsync(Settings());

        // Record equality compares every positional field, so any extra count or non-null value in
        // the report fails here.
        Assert.Equal(new DispatchReport(1, 0, null, 0), report);
        var message = Assert.Single(_received.Messages);
        Assert.Equal(SmtpProtocolSender.BuildSubject(protocol), message.Subject);
        var attachments = message.Attachments.OfType<MimePart>().ToList();
        // Two attachments in this order: the CSV under its own name, then the signature under that
        // name plus ProtocolSignature.Extension.
        Assert.Equal([protocol.FileName, protocol.FileName + ProtocolSignature.Extension],
            attachments.Select(a => a.FileName));
        // Compares decoded content, so the assertion holds whatever transfer encoding the sender
        // chose.
        Assert.Equal(csv, Decoded(attachments[0]));
        Assert.Equal(signature, Decoded(attachments[1]));
        Assert.Empty(_storage.PendingProtocols());
        Assert.Null(ProtocolStorage.SignatureFor(path));
    }

    [Fact]
    public async Task RefusedRecipient_LeavesTheProtocolInTheOutbox()
    {
        var path = Tour.Record(_storage);

        // The dispatcher reports the failure instead of throwing, so the outcome is read from the
        // report.
        var report = await _dispatcher.FlushAsync(Settings(to: Refused));

        Assert.False(report.Succeeded);
        Assert.Equal((0, 1), (report.Sent, report.Remaining));
        Assert.Equal([path], _storage.PendingProtocols());
        Assert.Empty(_received.Messages);

        // The sender is called directly to obtain the exception that the dispatcher swallows into
        // its report.
        var exception = await Assert.ThrowsAsync<MailKit.Net.Smtp.SmtpCommandException>(
            () => new SmtpProtocolSender().SendAsync(Settings(to: Refused), ProtocolSummary.Read(path)));
        Assert.Contains("Der Empfänger wurde abgelehnt", SmtpProtocolSender.Diagnose(exception));
    }

    [Fact]
    public async Task NothingListening_IsWordedAsUnreachable()
    {
        // A second free port on which nothing listens, so the connection attempt itself fails.
        var settings = Settings(port: Network.FreePort());

        // ThrowsAnyAsync accepts any exception subtype, because the test pins only the diagnosis
        // text and not the exception type.
        var exception = await Assert.ThrowsAnyAsync<Exception>(
            () => new MailTransportSelector(new SmtpProtocolSender(), new EwsProtocolSender()).TestConnectionAsync(settings));

        Assert.Contains("Erreichbarkeit", MailTransportSelector.Diagnose(settings, exception));
    }

    [Fact]
    public async Task InvalidSettings_AreRefusedBeforeConnecting()
    {
        var exception = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new SmtpProtocolSender().TestConnectionAsync(Settings() with { Host = " " }));

        Assert.Equal("Der Postausgangsserver fehlt.", exception.Message);
    }

    [Fact]
    public void RedactSecrets_RemovesAuthAndItsContinuationLines_KeepsServerPrompts()
    {
        // Client lines carry credentials in two places: after AUTH LOGIN and on the line answering
        // the server's 334 prompt.
        const string transcript =
            "S: 220 localhost ESMTP\r\nC: EHLO [127.0.0.1]\r\nS: 250 AUTH LOGIN PLAIN\r\n" +
            "C: AUTH LOGIN bXVlbGxlcg==\r\nS: 334 UGFzc3dvcmQ6\r\nC: U3RyZXVndXQh\r\n" +
            "S: 235 2.7.0 Authentication successful\r\nC: MAIL FROM:<winterdienst@gemeinde.example>\r\n";

        var redacted = SmtpProtocolSender.RedactSecrets(transcript);

        Assert.DoesNotContain("bXVlbGxlcg==", redacted);
        Assert.DoesNotContain("U3RyZXVndXQh", redacted);
        // The AUTH verb and mechanism stay readable; only the argument is replaced by the marker.
        Assert.Contains("C: AUTH LOGIN «geschwärzt»", redacted);
        // Server prompts are kept unchanged, including the 334 line.
        Assert.Contains("S: 334 UGFzc3dvcmQ6", redacted);
        // The client's answer to the prompt is blanked completely, while later commands such as
        // MAIL FROM pass through untouched.
        Assert.Contains("C: «geschwärzt»", redacted);
        Assert.Contains("C: MAIL FROM:<winterdienst@gemeinde.example>", redacted);
    }

    /// <summary>
    /// Undoes the part's content transfer encoding into memory so raw bytes can be compared with
    /// the files on disk.
    /// </summary>
    private static byte[] Decoded(MimePart part)
    {
        using var stream = new MemoryStream();
        part.Content.DecodeTo(stream);
        return stream.ToArray();
    }

    /// <summary>Keeps what the server received.</summary>
    private sealed class Mailbox : MessageStore
    {
        public List<MimeMessage> Messages { get; } = [];

        public override async Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction,
            ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // Parses the raw DATA bytes into a MimeMessage and answers Ok, so the client treats
            // the message as delivered.
            Messages.Add(await MimeMessage.LoadAsync(new MemoryStream(buffer.ToArray()), cancellationToken));
            return SmtpResponse.Ok;
        }
    }
}
