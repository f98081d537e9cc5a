using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Core.Sending;

/// <summary>
/// Versand eines fertigen Protokolls ueber die hinterlegten
/// Versand-Einstellungen (SMTP oder Exchange Web Services).
/// </summary>
public interface IProtocolSender
{
    /// <summary>
    /// Versendet das Protokoll mit den uebergebenen Versand-Einstellungen.
    /// </summary>
    Task SendAsync(MailSettings settings, ProtocolSummary protocol, CancellationToken cancellationToken = default);

    /// <summary>
    /// Verbindungstest aus dem Einrichtungsdialog: prueft den konfigurierten
    /// Transport, ohne ein Protokoll zu versenden.
    /// </summary>
    Task TestConnectionAsync(MailSettings settings, CancellationToken cancellationToken = default);
}
