namespace WinterdienstProtokoll.Core.Sending;

/// <summary>Wie das Protokoll aus diesem Programm herausgeht: per SMTP, per
/// Exchange Web Services oder gar nicht.</summary>
public enum MailTransport { Smtp, ExchangeWebServices, Keiner }
