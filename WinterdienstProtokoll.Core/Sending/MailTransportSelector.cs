using System;
using System.Threading;
using System.Threading.Tasks;
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Core.Sending;

/// <summary>
/// Fan-out nach dem Transportflag am Konto: SMTP gehört zum SMTP-Sender, EWS zum EWS-Sender.
/// Dieser Typ ist die einzige Stelle, die beides kennt, damit die Wahl des Weges an genau einer Stelle stattfindet.
/// </summary>
public sealed class MailTransportSelector : IProtocolSender
{
    public Task SendAsync(MailSettings settings, ProtocolSummary protocol, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The choice is made per call from the settings, so changing the transport takes effect on
        // the next send without rebuilding this object.
        return Pick(settings).SendAsync(settings, protocol, cancellationToken);
    }

    public Task TestConnectionAsync(MailSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        return Pick(settings).TestConnectionAsync(settings, cancellationToken);
    }

    /// <summary>Ordnet die eigene Fehlerwortwahl je Transport zu.</summary>
    public static string Diagnose(MailSettings settings, Exception exception)
        => settings.Transport == MailTransport.ExchangeWebServices ? EwsProtocolSender.Diagnose(exception) : SmtpProtocolSender.Diagnose(exception);

    /// <summary>
    /// Every transport other than EWS goes to SMTP, including Keiner; callers decide beforehand
    /// whether to send at all.
    /// </summary>
    private IProtocolSender Pick(MailSettings settings)
        => settings.Transport == MailTransport.ExchangeWebServices ? _ews : _smtp;

    private readonly SmtpProtocolSender _smtp;
    private readonly EwsProtocolSender _ews;

    public MailTransportSelector(SmtpProtocolSender smtp, EwsProtocolSender ews)
    {
        _smtp = smtp;
        _ews = ews;
    }
}
