/*
 * Builds an email from a recorded protocol summary and delivers it through MailKit over SMTP, then
 * optionally appends the same message to a sent-mail folder over IMAP. SendAsync validates the
 * settings with Ensure and builds the message: subject, plain-text body, the CSV file and an
 * optional signature file. RunAsync then connects, authenticates and runs the send delegate. The
 * IMAP copy is attempted only after a successful send, and its failures are only logged.
 * TestConnectionAsync follows the same connect path with empty work and wraps IMAP failures in
 * PosteingangException so Diagnose can report them separately. All instance methods share the
 * optional log; when it is enabled, the SMTP dialogue is captured in memory and written out
 * redacted.
 */
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using WinterdienstProtokoll.Core.Diagnostics;
using WinterdienstProtokoll.Core.Recording;

using MailKit;
using MailKit.Net.Imap;
using MailKit.Net.Smtp;
using MailKit.Security;

using MimeKit;
using MimeKit.Utils;

namespace WinterdienstProtokoll.Core.Sending;

/// <remarks>
/// Versendet eine Protokolldatei an einen einzelnen Empfänger über einen beliebigen
/// SMTP-Server. MailKit spricht STARTTLS und implizites TLS, so dass die gebräuchlichen
/// Anbieter bedient werden, ohne dass in der App Absprachen zu treffen wären.
/// </remarks>
public sealed class SmtpProtocolSender : IProtocolSender
{
    /// <summary>
    /// Optional sink for every diagnostic line; null turns logging off, and its Enabled flag
    /// decides whether RunAsync records the raw SMTP dialogue.
    /// </summary>
    private DiagnosticLog? log;

    public SmtpProtocolSender(DiagnosticLog? log = null) => this.log = log;

    public async Task SendAsync(
        MailSettings settings,
        ProtocolSummary protocol,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(protocol);
        // Validation runs before the message is built, so bad settings throw
        // InvalidOperationException before any file is read or any connection is opened.
        Ensure(settings);

        // The message is built once and reused for the IMAP copy, so the stored copy is the exact
        // message that was sent; errors reading the protocol file surface here, before connecting.
        var message = BuildMessage(settings, protocol);
        // With a null log the null-conditional call skips evaluating its arguments, so the file
        // size is only read from disk when logging is on.
        log?.Write("Versand", $"Protokoll {protocol.FileName} an {settings.ToAddress}, " +
                   $"{Zaehlwort.Wegpunkte(protocol.WaypointCount)}, {new FileInfo(protocol.FilePath).Length} Byte Anhang");
        // Any failure inside RunAsync is rethrown, so the copy below is only attempted after the
        // server accepted the message.
        await RunAsync(settings, "Versand von " + protocol.FileName,
                client => client.SendAsync(message, cancellationToken),
                cancellationToken).ConfigureAwait(false);

        if (settings.FileSentCopy)
        {
            await LegeInGesendetAbAsync(settings, message, cancellationToken)
                .ConfigureAwait(false);
        }
    }

    /// <remarks>
    /// Legt die versendete Nachricht über den Posteingangsserver im Ordner für gesendete
    /// Nachrichten ab. Vorrang hat der Ordner, den der Server per SPECIAL-USE ausweist;
    /// fehlt die Markierung, wird im persönlichen Namensbereich ein Ordner mit einem
    /// gebräuchlichen Namen gesucht. Findet sich keiner, unterbleibt die Kopie. Scheitert
    /// das Ablegen, ist die Nachricht trotzdem draußen — der Versand gilt dann als geglückt.
    /// </remarks>
    private async Task LegeInGesendetAbAsync(
        MailSettings settings, MimeMessage message, CancellationToken cancellationToken)
    {
        // Every exception, cancellation included, is caught and only logged, so a failed copy
        // never turns a completed send into an error for the caller.
        try
        {
            // The using disposes the connection on every exit; on the early return without a
            // folder, the client is disposed without a DisconnectAsync.
            using var client =
                await VerbindeImapAsync(settings, "Kopie ablegen", cancellationToken)
                    .ConfigureAwait(false);

            var ziel = await FindeGesendetAsync(client, cancellationToken).ConfigureAwait(false);

            if (ziel is null)
            {
                log?.Write("IMAP", "Kein Ordner für gesendete Nachrichten gefunden — keine Kopie.");
                return;
            }

            // The folder is opened read-write before appending, and the copy is flagged Seen so it
            // does not show up as unread.
            await ziel.OpenAsync(FolderAccess.ReadWrite, cancellationToken).ConfigureAwait(false);
            await ziel.AppendAsync(message, MessageFlags.Seen, cancellationToken)
                .ConfigureAwait(false);
            await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
            log?.Write("IMAP", $"Kopie in „{ziel.FullName}“ abgelegt");
        }
        catch (Exception exception)
        {
            log?.Write("IMAP", $"Die Kopie in „Gesendet“ schlug fehl — die Nachricht ist trotzdem raus. " +
                                 $"Ursache: {exception.Message}");
        }
    }

    /// <summary>
    /// Die Anmeldung am Posteingangsserver, für das Ablegen der Kopie und für die
    /// Verbindungsprüfung. Zeitlimit und Zertifikatsregel werden ebenso gesetzt wie beim
    /// Versand in RunAsync.
    /// </summary>
    private async Task<ImapClient> VerbindeImapAsync(
        MailSettings settings, string was, CancellationToken cancellationToken)
    {
        // The client is created outside the try so the catch can dispose it; on success, ownership
        // and disposal pass to the caller.
        var client = new ImapClient();

        try
        {
            // Twenty seconds expressed in milliseconds (20000), the same limit RunAsync uses for
            // SMTP.
            client.Timeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds;
            client.CheckCertificateRevocation = false;

            // Without this setting MailKit's default certificate validation applies; revocation
            // checking is off in both cases.
            if (settings.AcceptAnyCertificate)
            {
                client.ServerCertificateValidationCallback = (_, _, _, _) => true;
            }

            log?.Write("IMAP", $"{was}: verbinde mit {settings.ImapHost}:{settings.ImapPort} " +
                                 $"({settings.ImapSecurity})");
            // ImapSecurity goes through the same ToSocketOptions mapping as the SMTP settings.
            await client.ConnectAsync(settings.ImapHost, settings.ImapPort,
                ToSocketOptions(settings.ImapSecurity), cancellationToken).ConfigureAwait(false);

            var kennung = settings.LoginName;

            // An empty login name skips authentication, so later folder operations depend on the
            // server allowing anonymous access.
            if (kennung.Length > 0)
            {
                await client.AuthenticateAsync(kennung, settings.Password, cancellationToken)
                    .ConfigureAwait(false);
            }

            return client;
        }
        catch
        {
            // A connection or login failure releases the half-built client before rethrowing, so
            // callers never receive an unusable client.
            client.Dispose();
            throw;
        }
    }

    private static async Task<IMailFolder?> FindeGesendetAsync(
        ImapClient client, CancellationToken cancellationToken)
    {
        // The server-marked sent folder is asked for only when SPECIAL-USE or XLIST is advertised;
        // even then it can be null if no folder carries the mark.
        var ausgezeichnet = (client.Capabilities & (ImapCapabilities.SpecialUse | ImapCapabilities.XList)) != 0
            ? client.GetFolder(SpecialFolder.Sent)
            : null;

        if (ausgezeichnet is not null)
        {
            return ausgezeichnet;
        }

        string[] namen = ["Gesendet", "Gesendete Elemente", "Gesendete Objekte",
                          "Sent", "Sent Items", "Sent Messages"];
        // Only the direct children of the first personal namespace are listed, so a matching
        // folder nested deeper is not found.
        var unterordner = await client.GetFolder(client.PersonalNamespaces[0]).GetSubfoldersAsync(false, cancellationToken)
            .ConfigureAwait(false);

        // Returns the first match in the server's listing order, not in the order of namen;
        // matching ignores case, so "SENT" or "gesendet" also qualify.
        return unterordner.FirstOrDefault(ordner => namen.Contains(ordner.Name, StringComparer.OrdinalIgnoreCase));
    }

    /// <remarks>Prüft alles außer dem Versand: die Anmeldung am Server.</remarks>
    public async Task TestConnectionAsync(
        MailSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        Ensure(settings);

        // The empty delegate makes RunAsync connect, authenticate when a login name is set, and
        // disconnect without sending anything.
        await RunAsync(settings, "Verbindungsprüfung", _ => Task.CompletedTask, cancellationToken)
            .ConfigureAwait(false);

        if (settings.FileSentCopy)
        {
            // Die Kopie entscheidet sich am Posteingangsserver; ohne diese Prüfung stünde
            // man vor einem Versand, der ankommt, und einer Kopie, die still ausbleibt.
            try
            {
                // Only connection and login are checked here; whether a sent folder can be found
                // is not tested.
                using var client =
                    await VerbindeImapAsync(settings, "Verbindungsprüfung", cancellationToken)
                        .ConfigureAwait(false);

                await client.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
                log?.Write("IMAP", "Verbindungsprüfung: erfolgreich abgeschlossen");
            }
            catch (Exception exception)
            {
                // PosteingangUrsache maps the exception type to a user hint, for example a
                // timeout, socket error or cancellation to "no IMAP server on this port".
                log?.Write("IMAP", $"Verbindungsprüfung: FEHLGESCHLAGEN — {PosteingangUrsache(exception)}");
                log?.WriteException("IMAP", exception);
                // Wrapping lets Diagnose tell an IMAP failure from an SMTP one; the original
                // exception stays available as InnerException.
                throw new PosteingangException($"Posteingangsserver {settings.ImapHost}:" +
                    $"{settings.ImapPort} — {exception.Message}", exception);
            }
        }
    }

    /// <remarks>
    /// Verbindet mit dem Postausgangsserver, meldet sich an und führt die übergebene Arbeit
    /// aus. Bei eingeschalteter Diagnose wird der Dialog mitgeschnitten und geschwärzt
    /// protokolliert.
    /// </remarks>
    private async Task RunAsync(
        MailSettings settings,
        string what,
        Func<SmtpClient, Task> work,
        CancellationToken cancellationToken)
    {
        // The buffer exists only when the log is enabled; otherwise the client gets no protocol
        // logger and no dialogue is recorded.
        using var dialogue = log is { Enabled: true } ? new MemoryStream() : null;
        // leaveOpen keeps the memory stream usable after the client, and with it the logger, is
        // disposed in finally, where the buffer is read.
        using var smtp = dialogue is null
            ? new SmtpClient()
            : new SmtpClient(new ProtocolLogger(dialogue, leaveOpen: true));

        try
        {
            // Ohne Zeitlimit könnte ein Server, der nicht antwortet, den Versand beliebig
            // lange aufhalten. Die Zertifikatsprüfung entfällt nur, wenn sie in den
            // Einstellungen ausdrücklich abgeschaltet ist; die Verbindung bleibt auch dann
            // verschlüsselt.
            smtp.Timeout = (int)TimeSpan.FromSeconds(20).TotalMilliseconds;
            // Revocation lookups are skipped even when the certificate is otherwise validated.
            smtp.CheckCertificateRevocation = false;

            if (settings.AcceptAnyCertificate)
            {
                smtp.ServerCertificateValidationCallback = (_, _, _, _) => true;
                log?.Write("SMTP", "Zertifikatsprüfung ist laut Einstellung abgeschaltet.");
            }

            log?.Write("SMTP", $"{what}: verbinde mit {settings.Host}:{settings.Port} " +
                               $"({settings.Security}, Zeitlimit {smtp.Timeout} ms)");
            await smtp.ConnectAsync(
                    settings.Host,
                    settings.Port,
                    ToSocketOptions(settings.Security),
                    cancellationToken)
                .ConfigureAwait(false);
            // The mechanism list is read after ConnectAsync, when the server's capabilities,
            // including those announced after STARTTLS, are known.
            log?.Write("SMTP", $"verbunden, TLS={smtp.IsSecure}. " +
                               $"Angebotene Anmeldeverfahren: {Describe(smtp.AuthenticationMechanisms)}");

            // Leer lassen heißt offenes internes Relay ohne Anmeldung; dann wird — sofern
            // der Server es zulässt — ohne AUTH gesendet.
            var kennung = settings.LoginName;
            if (kennung.Length > 0)
            {
                // Only the password length is logged, never the password itself.
                log?.Write("SMTP", $"melde an als „{kennung}“ (Kennwortlänge {settings.Password.Length})");
                await smtp.AuthenticateAsync(kennung, settings.Password, cancellationToken)
                    .ConfigureAwait(false);
                log?.Write("SMTP", "Anmeldung erfolgreich");
            }
            else
            {
                log?.Write("SMTP", "ohne Anmeldung — offenes internes Relay");
            }

            // The delegate runs only after connection and optional login have succeeded; for a
            // send, this is where the message goes out.
            await work(smtp).ConfigureAwait(false);
            // Passing true sends QUIT, so the server closes the session in an orderly way.
            await smtp.DisconnectAsync(true, cancellationToken).ConfigureAwait(false);
            log?.Write("SMTP", what + ": erfolgreich abgeschlossen");
        }
        catch (Exception exception)
        {
            // The user-facing hint and the full exception are both logged; the bare throw then
            // keeps the original exception and stack for the caller.
            log?.Write("SMTP", what + ": FEHLGESCHLAGEN — " + Diagnose(exception));
            log?.WriteException("SMTP", exception);
            throw;
        }
        finally
        {
            // Das Dialogprotokoll enthält die Anmeldedaten; es wandert nur geschwärzt
            // in die Diagnose.
            smtp.Dispose();

            // The finally block writes the dialogue even after a failure, and that failure case is
            // exactly when it is most useful; the client is disposed first so the logger has
            // written everything.
            if (dialogue is not null && log is not null)
            {
                log.WriteBlock("SMTP-Dialog",
                    RedactSecrets(Encoding.UTF8.GetString(dialogue.ToArray())));
            }
        }
    }

    internal static void Ensure(MailSettings settings)
    {
        // Validate returns null when the settings are usable, and otherwise a message that becomes
        // the exception text.
        var problem = settings.Validate();

        if (problem is not null)
        {
            throw new InvalidOperationException(problem);
        }
    }

    /// <remarks>
    /// Übersetzt das Fehlerbild des Versands in einen Hinweis, nach dem der Nutzer handeln
    /// kann; die technische Meldung steht im Protokoll. Bei Anmeldefehlern wird die ganze
    /// Kette der inneren Ausnahmen nach bekannten Kennzeichen durchsucht.
    /// </remarks>
    public static string Diagnose(Exception exception)
    {
        // Bei einem gescheiterten Posteingang steckt die Ursache in der inneren Ausnahme;
        // der Versand selbst ist dann erledigt, und gemeldet werden soll genau das.
        if (exception is PosteingangException kopie)
        {
            // This check comes before the switch; otherwise a wrapped IMAP failure would fall to
            // the default branch and show only its message.
            return "Der Versand selbst ist in Ordnung — bis hierher hat der Postausgangsserver alles " +
                   "angenommen. Gescheitert ist der Posteingangsserver, über den die App nach dem " +
                   "Versand die Kopie in „Gesendet“ ablegt. Bleibt sein Feld leer, versendet die App wie " +
                   $"bisher, nur ohne Kopie. {PosteingangUrsache(kopie.InnerException)}";
        }

        // Order matters: the two guarded AuthenticationException arms must precede the plain one.
        // For example, an AuthenticationException whose inner exception mentions "5.7.139" takes
        // the second arm, and one naming neither marker takes the third.
        return exception switch
        {
            AuthenticationException when Nennt(exception, "BadCredentials",
                    "Username and Password not accepted") =>
                "Google nimmt das Kontokennwort hier nicht an. Gebraucht wird ein " +
                "App-Passwort: im Google-Konto unter Sicherheit anzulegen, und nur möglich, " +
                "wenn die Zwei-Faktor-Anmeldung eingeschaltet ist. Es kommt dann in das Feld " +
                "„Kennwort“.",

            AuthenticationException when Nennt(exception, "5.7.139",
                    "SmtpClientAuthentication is disabled") =>
                "Microsoft 365 hat den SMTP-Versand für dieses Postfach abgeschaltet — ab Werk ist er das " +
                "für alle. Das ist keine falsche Eingabe: Der Administrator muss „Authenticated SMTP“ für " +
                "genau dieses Postfach freigeben. Am Kennwort zu drehen hilft nicht.",

            AuthenticationException =>
                // Kennwörter stehen nie im Text und kommen damit auch nie ins Diagnoseprotokoll.
                "Anmeldung abgelehnt. Benutzername, Kennwort oder Domäne prüfen; bei Exchange " +
                "meist DOMÄNE\\Benutzer. Möglich ist auch, dass der Server SMTP-" +
                "Authentifizierung für dieses Postfach gar nicht erlaubt.",

            SmtpCommandException smtp =>
                $"Server hat abgelehnt: {smtp.ErrorCode}, Status {smtp.StatusCode}. " +
                (smtp.ErrorCode == SmtpErrorCode.SenderNotAccepted
                    ? "Die Absenderadresse darf über dieses Konto vermutlich nicht senden."
                    : smtp.ErrorCode == SmtpErrorCode.RecipientNotAccepted
                        ? "Der Empfänger wurde abgelehnt — Relay-Berechtigung im Exchange prüfen."
                        : "Meldung des Servers steht im Dialog unten."),

            SmtpProtocolException =>
                "Der Server hat unerwartet geantwortet. Häufigste Ursache: falsche " +
                "Verschlüsselungsart für diesen Port (587 = STARTTLS, 465 = SSL/TLS).",

            SslHandshakeException =>
                "TLS-Aushandlung gescheitert. Meist ein Zertifikat, dem das Gerät nicht " +
                "traut, oder ein Name, der nicht zum Zertifikat passt.",

            TimeoutException =>
                "Der Server hat auf diesem Port überhaupt nicht geantwortet. Das ist kein " +
                "Anmelde-, sondern ein Erreichbarkeitsproblem: Antwortet dort kein SMTP-Dienst, ist der " +
                "Port zu, oder das Gerät hängt im falschen Netz. Ein Exchange vor Ort nimmt Einlieferungen " +
                "meist auf 587 mit STARTTLS an, seltener auf 465; und ein interner Server ist aus dem " +
                "Mobilfunknetz nicht erreichbar.",

            SocketException socket =>
                $"Netzwerkfehler ({socket.SocketErrorCode}). Server, Port oder Erreichbarkeit im " +
                "Mobilfunknetz prüfen — interne Server sind von außen oft nicht erreichbar.",

            OperationCanceledException =>
                "Zeitlimit überschritten oder abgebrochen.",

            _ => exception.Message,
        };
    }

    /// <summary>
    /// Die Meldung eines gescheiterten Posteingangs, nach Fehlerklasse.
    /// </summary>
    private static string PosteingangUrsache(Exception? ursache) => ursache switch
    {
        AuthenticationException =>
            "Der Posteingangsserver hat die Anmeldung abgelehnt. Es sind dieselben Zugangsdaten wie beim " +
            "Versand — manche Anbieter geben IMAP für ein Postfach aber gesondert frei, und Google verlangt " +
            "auch hier das App-Passwort.",

        ImapCommandException command => "Der Posteingangsserver hat abgelehnt: " + command.ResponseText,

        SslHandshakeException =>
            "TLS-Aushandlung gescheitert. Meist ein Zertifikat, dem das Gerät nicht traut, oder ein Name, " +
            "der nicht zum Zertifikat passt.",

        ImapProtocolException =>
            "Der Posteingangsserver hat auf diesem Port unerwartet geantwortet. Die App verbindet sich " +
            "stets von Beginn an verschlüsselt; einzutragen ist deshalb der SSL-Port, üblicherweise 993. " +
            "Auf 143 antwortet ein Server im Klartext, und diese Betriebsart kennt die App nicht.",

        TimeoutException or OperationCanceledException or SocketException =>
            "Auf diesem Port antwortet kein Posteingangsserver. IMAP liegt fast immer auf 993; ein Server " +
            "im Rathausnetz ist aus dem Mobilfunknetz nicht erreichbar.",

        _ => ursache!.Message,
    };

    /// <summary>
    /// Walks the exception and its InnerException chain and returns true as soon as any message
    /// contains any marker, ignoring case; a generic outer message with "BadCredentials" in an
    /// inner one still matches.
    /// </summary>
    private static bool Nennt(Exception exception, params string[] kennzeichen)
    {
        // Die Kennzeichen können auch erst in einer inneren Ausnahme stehen.
        for (Exception? aktuell = exception; aktuell is not null; aktuell = aktuell.InnerException)
        {
            if (kennzeichen.Any(k => aktuell.Message.Contains(k, StringComparison.OrdinalIgnoreCase)))
            {
                return true;
            }
        }

        return false;
    }

    private static string Describe(IEnumerable<string> mechanisms)
    {
        // The sequence is materialized once so it is counted and joined from the same items; an
        // empty list reads "keine".
        var liste = mechanisms.ToList();

        return liste.Count == 0
            ? "keine"
            : string.Join(", ", liste);
    }

    /// <remarks>
    /// Das Dialogprotokoll enthält die Anmeldedaten: PLAIN und LOGIN schicken sie nur
    /// base64-kodiert über die Leitung, XOAUTH2 das Zugriffstoken. Die Schwärzung nimmt
    /// deshalb das ganze AUTH-Kommando heraus, einschließlich der Fortsetzungszeilen.
    /// </remarks>
    internal static string RedactSecrets(string transcript)
    {
        var result = new StringBuilder();
        var imAuth = false;

        // CRLF is normalized first so splitting on LF yields clean lines; TrimEnd below also
        // strips a lone trailing CR or spaces.
        foreach (var raw in transcript.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();

            // MailKit's ProtocolLogger prefixes client lines with "C: " and server lines with "S:
            // "; the command match ignores case, so "C: auth" is caught too.
            if (line.StartsWith("C: AUTH", StringComparison.OrdinalIgnoreCase))
            {
                imAuth = true;
                var woerter = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Word 0 is "C:", word 1 is "AUTH", word 2 is the mechanism. "C: AUTH PLAIN
                // <data>" becomes "C: AUTH PLAIN «geschwärzt»"; without a mechanism, the double
                // space left by the empty string is collapsed.
                var verfahren = woerter.Length > 2 ? woerter[2] : string.Empty;
                result.AppendLine(("C: AUTH " + verfahren + " «geschwärzt»").Replace("  ", " "));
                continue;
            }

            // Die Fortsetzungszeile gehört zum Kommando und steht zwischen „C:“ und
            // dem nächsten „S:“ — ausgenommen das „S: 334“ des Servers, das die
            // Aufforderung zur Fortsetzung ist, nicht ihr Inhalt.
            if (imAuth)
            {
                // While inside an AUTH exchange, every client line is a credential continuation
                // and is replaced completely.
                if (line.StartsWith("C: ", StringComparison.Ordinal))
                {
                    result.AppendLine("C: «geschwärzt»");
                    continue;
                }

                // A server reply other than 334 ends the exchange, for example "S: 235 …" on
                // success or "S: 535 …" on rejection; 334 challenge lines are kept as they are.
                if (line.StartsWith("S: ", StringComparison.Ordinal) &&
                    !line.StartsWith("S: 334", StringComparison.Ordinal))
                {
                    imAuth = false;
                }
            }

            result.AppendLine(line);
        }

        return result.ToString();
    }

    /// <summary>
    /// Any value outside the three known cases falls back to Auto, which lets MailKit choose by
    /// port.
    /// </summary>
    private static SecureSocketOptions ToSocketOptions(SmtpSecurity security) => security switch
    {
        SmtpSecurity.None => SecureSocketOptions.None,
        SmtpSecurity.StartTls => SecureSocketOptions.StartTls,
        SmtpSecurity.SslOnConnect => SecureSocketOptions.SslOnConnect,
        _ => SecureSocketOptions.Auto,
    };

    internal static MimeMessage BuildMessage(MailSettings settings, ProtocolSummary protocol)
    {
        var message = new MimeMessage();
        message.From.Add(new MailboxAddress(settings.FromName, settings.FromAddress));
        // MailboxAddress.Parse throws on a malformed recipient, so an invalid address fails here,
        // before any connection.
        message.To.Add(MailboxAddress.Parse(settings.ToAddress));
        message.Subject = BuildSubject(protocol);

        var body = new BodyBuilder { TextBody = BuildBody(protocol) };

        // Der Tresor stellt die Protokolldatei für den Anhang im Klartext bereit; nach dem
        // Hinzufügen wird diese Kopie wieder freigegeben. Beide Anhänge gehen base64-kodiert
        // hinaus, sonst würden Zeilenenden unterwegs zu CRLF und die Signatur passte nicht mehr.
        using (var anhang = ProtocolVault.Materialize(protocol.FilePath))
        {
            ((MimePart)body.Attachments.Add(anhang.Path, new ContentType("text", "csv")))
                .ContentTransferEncoding = ContentEncoding.Base64;
        }

        // BuildBody runs the same SignatureFor check, so the body text mentions the signature only
        // when the signature attachment is actually present.
        if (ProtocolStorage.SignatureFor(protocol.FilePath) is { } signature)
        {
            ((MimePart)body.Attachments.Add(signature, new ContentType("text", "plain")))
                .ContentTransferEncoding = ContentEncoding.Base64;
        }

        // With one or more attachments, BodyBuilder produces a multipart body with the text part
        // first.
        message.Body = body.ToMessageBody();
        return message;
    }

    /// <summary>
    /// Dates and decimals are formatted in German regardless of the device's culture, for example a
    /// comma as the decimal separator.
    /// </summary>
    private static readonly System.Globalization.CultureInfo German =
        System.Globalization.CultureInfo.GetCultureInfo("de-DE");

    public static string BuildSubject(ProtocolSummary protocol)
    {
        // The subject date is the day of the first entry as day.month.four-digit year; a protocol
        // with no entries gets "ohne Datum".
        var datum = protocol.FirstEntry?
            .ToString("dd.MM.yyyy", German) ?? "ohne Datum";

        // Alert protocols carry no route, so their subject omits it.
        if (ProtocolFileName.IsAlertProtocol(protocol.FilePath))
        {
            return $"Alarmierung Winterdienst – {datum}";
        }

        // A missing or whitespace-only route shows as "unbekannt" rather than an empty gap between
        // the dashes.
        var route = string.IsNullOrWhiteSpace(protocol.Route)
            ? "unbekannt"
            : protocol.Route;

        return $"Streckenprotokoll Winterdienst – {route} – {datum}";
    }

    public static string BuildBody(ProtocolSummary protocol)
    {
        // A missing time shows as a dash instead of an empty field.
        static string Moment(DateTimeOffset? value) =>
            value?.ToString("dd.MM.yyyy HH:mm 'Uhr'", German) ?? "—";

        // Blank values become a dash; others are trimmed before insertion.
        static string Text(string value) =>
            string.IsNullOrWhiteSpace(value) ? "—" : value.Trim();

        var temperatur = DescribeTemperature(protocol);
        var klasse = protocol.RouteClass.Length > 0
            ? $" (Klasse {protocol.RouteClass.Trim()})" : string.Empty;
        // An empty checksum drops the whole paragraph; otherwise the hash is printed in groups by
        // ProtocolChecksum.Grouped, after a blank line.
        var pruefsumme = protocol.Checksum.Length == 0
            ? string.Empty
            : Environment.NewLine + Environment.NewLine +
              "Prüfsumme der angehängten Datei (SHA-256):" + Environment.NewLine +
              ProtocolChecksum.Grouped(protocol.Checksum) + Environment.NewLine +
              "Stimmt sie mit der Datei überein, ist diese seit dem Versand unverändert.";

        // Die zweite Datei gehört zur ersten; ihre Bedeutung steht im Text, damit ein
        // Empfänger ohne das Windows-Programm weiß, was er da hat.
        var signatur = ProtocolStorage.SignatureFor(protocol.FilePath) is null
            ? string.Empty
            : Environment.NewLine + Environment.NewLine +
              "Die zweite angehängte Datei ist die Signatur des Fahrzeuggeräts. Sie belegt, dass " +
              "die Aufzeichnung von diesem Gerät stammt und seither nicht verändert wurde. Geprüft " +
              "wird sie im Windows-Programm „Streckenprotokoll ansehen“; beide Dateien gehören " +
              "dafür in denselben Ordner.";

        // Alert protocols get a short body without the route table, events or temperature.
        if (ProtocolFileName.IsAlertProtocol(protocol.FilePath))
        {
            // In a raw string literal, the column of the closing quotes sets how much leading
            // indentation is removed from every line.
            return $"""
                Automatisch erzeugtes Protokoll einer Alarmierung des Räumkommandos.

                Die angehängte Datei {protocol.FileName} enthält zu jedem Anruf den
                Zeitpunkt, den Leiter der Bereitschaft, die Alarmierungsliste, Name und
                Rolle der angerufenen Person, ihre verkürzte Rufnummer, das Ergebnis,
                die Dauer des Anrufs und die Nummer des Versuchs: Semikolon als
                Trennzeichen, Zeitstempel nach ISO 8601 mit Zeitzone.{pruefsumme}{signatur}

                Diese Nachricht wurde von Zenvetec Winterdienst erzeugt.
                """;
        }

        // Each event becomes its own indented line, for example an event at 6:05 reads "  06:05
        // Uhr  " followed by its text; with no events the section shows an indented dash.
        var verlauf = protocol.Events.Count == 0
            ? "  —"
            : string.Join(Environment.NewLine,
                protocol.Events.Select(entry =>
                    $"  {entry.At.ToString("HH:mm", German)} Uhr  {entry.Text}"));

        // Single-line values are inserted into the column layout; the multi-line verlauf carries
        // its own two-space indent on each line.
        return $"""
            Automatisch erzeugtes Streckenprotokoll des Winterdienstes.

            Strecke:      {Text(protocol.Route)}{klasse}
            Fahrer:       {Text(protocol.Driver)}
            Fahrzeug:     {Text(protocol.Vehicle)}
            Aufbau:       {Text(protocol.Equipment)}
            Beginn:       {Moment(protocol.FirstEntry)}
            Ende:         {Moment(protocol.LastEntry)}
            Maßnahme:     {Aufzaehlung(protocol.Measures)}
            Streugut:     {Aufzaehlung(protocol.Grit)}
            Witterung:    {Aufzaehlung(protocol.WeatherConditions)}
            Temperatur:   {temperatur}
            Wegpunkte:    {protocol.WaypointCount}

            Verlauf
            {verlauf}

            Die angehängte Datei {protocol.FileName} enthält jeden Wegpunkt im
            Zehn-Sekunden-Takt mit Zeitpunkt, Ort, Maßnahme, Streugut und Witterung:
            WGS 84 in Dezimalgrad, Semikolon als Trennzeichen, Zeitstempel nach
            ISO 8601 mit Zeitzone.{pruefsumme}{signatur}

            Diese Nachricht wurde von Zenvetec Winterdienst erzeugt.
            """;
    }

    /// <summary>
    /// An empty list shows as a dash; otherwise the items are joined with commas in their given
    /// order.
    /// </summary>
    internal static string Aufzaehlung(IReadOnlyList<string> values) =>
        values.Count == 0 ? "—" : string.Join(", ", values);

    private static string DescribeTemperature(ProtocolSummary protocol)
    {
        // Both bounds are needed; if either is missing, the temperature shows as a dash.
        if (protocol.MinimumTemperature is not { } minimum ||
            protocol.MaximumTemperature is not { } maximum)
        {
            return "—";
        }

        // Readings closer than 0.05 collapse to one value: min -2.0 and max -2.03 give "-2 °C",
        // while min -3.5 and max 1.2 give "-3,5 °C bis 1,2 °C".
        return Math.Abs(maximum - minimum) < 0.05
            ? minimum.ToString("0.#", German) + " °C"
            : $"{minimum.ToString("0.#", German)} °C bis {maximum.ToString("0.#", German)} °C";
    }
}
