namespace WinterdienstProtokoll.Core.Sending;

/// <summary>SMTP-Verschluesselung: automatisch, keine, STARTTLS oder SSL bei Verbindungsaufbau.</summary>
public enum SmtpSecurity { Automatic, None, StartTls, SslOnConnect }

/// <summary>Wie das Protokoll aus diesem Programm herausgeht: per SMTP, per
/// Exchange Web Services oder gar nicht.</summary>
public enum MailTransport { Smtp, ExchangeWebServices, Keiner }
