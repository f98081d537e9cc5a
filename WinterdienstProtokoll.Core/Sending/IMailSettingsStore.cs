/*
 * Loads and saves mail settings asynchronously; a load may return null.
 */
namespace WinterdienstProtokoll.Core.Sending;

public interface IMailSettingsStore
{
    Task<MailSettings?> LoadAsync();
    Task SaveAsync(MailSettings settings);
}
