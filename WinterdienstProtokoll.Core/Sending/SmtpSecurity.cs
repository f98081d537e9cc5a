namespace WinterdienstProtokoll.Core.Sending;

/// <summary>SMTP-Verschluesselung: automatisch, keine, STARTTLS oder SSL bei Verbindungsaufbau.</summary>
public enum SmtpSecurity { Automatic, None, StartTls, SslOnConnect }
