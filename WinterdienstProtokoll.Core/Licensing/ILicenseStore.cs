namespace WinterdienstProtokoll.Core.Licensing;

/// Liest und schreibt das Lizenz-Token.
///
/// Daneben das Trial-Token und der Verfalls-Anker (der jüngste je beobachtete
/// Zeitpunkt — gegen das Zurückstellen der Systemuhr).
public interface ILicenseStore
{
    string? Read();
    void Write(string token);

    string? ReadTrialToken();
    void WriteTrialToken(string token);

    /// <summary>
    /// The latest time ever observed, so a clock set back cannot extend an expiry.
    /// </summary>
    DateTimeOffset? ReadHighestSeen();
    void WriteHighestSeen(DateTimeOffset moment);
}
