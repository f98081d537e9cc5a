using System;

namespace WinterdienstProtokoll.Core.Sending;

/// <summary>
/// Das E-Mail-Postausgangskonto der Maschine. Der Abschluss
/// schickt das Protokoll von hier, und nirgends sonst: kein fester Empfänger, kein eingebetteter Server, kein Versand von einem
/// vermuteten Windows-Mailprofil. Es gibt bewusst keine Voreinstellung für Servername, Benutzer, Kennwort und Empfängeradresse.
/// </summary>
public sealed record MailSettings
{
    /// <summary>Kein Vorgabewert: der Empfänger wird im Postausgang eingetragen.</summary>
    public const string DefaultRecipient = "";

    /// <summary>
    /// Der Weg des Protokolls ins Postfach: SMTP spricht mit dem Postausgang des Absenders, EWS gibt das Protokoll in dessen
    /// Postfach auf dem Exchange-Server ab.
    /// </summary>
    public MailTransport Transport { get; init; }

    /// <summary>Servername des Postausgangsservers.</summary>
    public string Host { get; init; } = string.Empty;

    /// <summary>
    /// Default 587 pairs with STARTTLS below; validation accepts 1 to 65535 only.
    /// </summary>
    public int Port { get; init; } = 587;

    public SmtpSecurity Security { get; init; } = SmtpSecurity.StartTls;

    /// <summary>Posteingangsserver. Leer: es wird keine Kopie des gesendeten Protokolls abgelegt.</summary>
    public string ImapHost { get; init; } = string.Empty;

    /// <summary>Posteingangsanschluss, üblich 993 bei verschlüsseltem IMAP (IMAPS) statt der älteren einfachen 143.</summary>
    public int ImapPort { get; init; } = 993;

    /// <summary>
    /// IMAP defaults to TLS from the first byte, matching port 993, unlike the SMTP default of
    /// STARTTLS.
    /// </summary>
    public SmtpSecurity ImapSecurity { get; init; } = SmtpSecurity.SslOnConnect;

    /// <summary>
    /// Ob das Protokoll nach dem Senden in „Gesendete Elemente" abgelegt wird. Gilt nur beim SMTP-Transport und nur mit
    /// eingetragenem Posteingangsserver.
    /// </summary>
    public bool FileSentCopy => Transport == MailTransport.Smtp && !string.IsNullOrWhiteSpace(ImapHost);

    /// <summary>
    /// Adresse des Exchange-Web-Services-Endpunkts, an den der EWS-Postausgang
    /// das Protokoll einschreibt.
    /// </summary>
    public string EwsUrl { get; init; } = string.Empty;

    public string UserName { get; init; } = string.Empty;

    public string Domain { get; init; } = string.Empty;

    public string Password { get; init; } = string.Empty;

    /// <summary>Absender. Ohne eigene Adresse im Postausgang wird der Versand blockiert.</summary>
    public string FromAddress { get; init; } = string.Empty;

    public string FromName { get; init; } = "Zenvetec Winterdienst";

    /// <summary>Empfängeradresse; ab Werk leer.</summary>
    public string ToAddress { get; init; } = DefaultRecipient;

    /// <summary>
    /// Zertifikatsprüfung nicht validieren. Nur zum Einrichten gegen einen selbstsignierten Postausgang; im Betrieb bleibt sie aus.
    /// </summary>
    public bool AcceptAnyCertificate { get; init; }

    /// <summary>
    /// Anmeldename, wie er an den Server gesendet wird: DOMAIN\user, wenn eine Domäne eingetragen ist und der Benutzername weder
    /// einen Backslash noch ein @ enthält. Sonst wird der Name unverändert gesendet.
    /// </summary>
    public string LoginName
    {
        get
        {
            var user = UserName.Trim();
            var domain = Domain.Trim();
            // An empty user returns empty rather than "DOMAIN\" alone; a name already qualified
            // must not get a second prefix.
            if (user.Length == 0 || domain.Length == 0 || user.Contains('\\') || user.Contains('@')) return user;
            return domain + "\\" + user;
        }
    }

    /// <summary>
    /// Benutzername ohne Domänenanteil: der Teil hinter dem ersten Backslash, sonst der ganze Name.
    /// </summary>
    public string BareUserName
    {
        get
        {
            var user = UserName.Trim();
            var backslash = user.IndexOf('\\');
            // Example: "RATHAUS\mueller" gives "mueller". Only the first backslash splits, so
            // "A\B\c" gives "B\c". A leading backslash yields the rest.
            return backslash < 0 ? user : user[(backslash + 1)..];
        }
    }

    /// <summary>
    /// Domäne, in der das Konto angemeldet wird: das eigene Feld Domäne, sonst der Anteil aus einem Benutzernamen wie
    /// DOMAIN\user.
    /// </summary>
    public string EffectiveDomain
    {
        get
        {
            var domain = Domain.Trim();
            // The explicit Domain field takes precedence over any prefix inside UserName.
            if (domain.Length > 0) return domain;
            var user = UserName.Trim();
            var backslash = user.IndexOf('\\');
            // The check is "> 0", so a name starting with a backslash yields no domain rather than
            // an empty prefix.
            return backslash > 0 ? user[..backslash] : string.Empty;
        }
    }

    /// <summary>Eingerichtet, wenn die Prüfung keinen Fehler meldet.</summary>
    public bool IsConfigured => Validate() is null;

    /// <summary>Ob ein Sendeweg gewählt ist.</summary>
    public bool SendsItself => Transport != MailTransport.Keiner;

    /// <summary>
    /// Prüft das Konto für den gewählten Transportweg. Die Prüfung ist getrennt, weil SMTP und EWS verschiedene Felder brauchen
    /// und das eine nicht vom anderen Rest stehenlassen darf: ein EWS-Konto, das noch Postausgangsfelder gespeichert hat, fordert
    /// weder SMTP-Host noch SMTP-Kennwort.
    /// </summary>
    public string? Validate()
    {
        // With no transport chosen nothing is sent, so no field is required and the account counts
        // as configured.
        if (Transport == MailTransport.Keiner) return null;

        var fehler = Transport == MailTransport.ExchangeWebServices ? ValidateEws() : ValidateSmtp();
        if (fehler is not null) return fehler;

        // The recipient is checked last and for both transports, so a transport-specific error is
        // reported first.
        return LooksLikeAddress(ToAddress) ? null : "Die Empfängeradresse fehlt oder ist ungültig.";
    }

    private string? ValidateSmtp()
    {
        if (string.IsNullOrWhiteSpace(Host)) return "Der Postausgangsserver fehlt.";
        if (Port is < 1 or > 65535) return "Der Port muss zwischen 1 und 65535 liegen.";
        if (!LooksLikeAddress(FromAddress)) return "Die Absenderadresse fehlt oder ist ungültig.";
        // A blank user name means sending without login, so a password is only demanded when a
        // name is given.
        if (!string.IsNullOrWhiteSpace(UserName) && string.IsNullOrEmpty(Password)) return "Zum Benutzernamen fehlt das Kennwort.";
        return null;
    }

    private string? ValidateEws()
    {
        if (string.IsNullOrWhiteSpace(EwsUrl)) return "Die Adresse des EWS-Endpunkts fehlt.";
        // Only absolute http or https addresses pass; a bare host name fails TryCreate as
        // absolute.
        if (!Uri.TryCreate(EwsUrl.Trim(), UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp))
            return "Die EWS-Adresse muss vollständig sein, z. B. https://mail.ihre-gemeinde.de/ews/exchange.asmx";
        if (string.IsNullOrWhiteSpace(UserName)) return "Für EWS wird ein Benutzername benötigt.";
        if (string.IsNullOrEmpty(Password)) return "Zum Benutzernamen fehlt das Kennwort.";
        // For EWS the sender address is optional; it is only checked when something was entered.
        if (FromAddress.Length > 0 && !LooksLikeAddress(FromAddress)) return "Die Absenderadresse ist ungültig.";
        return null;
    }

    private static bool LooksLikeAddress(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        var at = value.IndexOf('@');
        // Minimal shape check: an @ that is neither first nor last, and no space. "a@b" passes; a
        // second @ is not rejected.
        return at > 0 && at < value.Length - 1 && !value.Contains(' ');
    }
}
