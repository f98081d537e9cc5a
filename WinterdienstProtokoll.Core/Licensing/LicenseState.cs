namespace WinterdienstProtokoll.Core.Licensing;

/// Lizenzzustand fürs Lizenzband und die Sperrlogik.
public enum LicenseState
{
    /// Kein Token.
    Missing,
    Trial,
    TrialExpired,
    Invalid,
    Grace,
    Expired,
    /// <summary>
    /// Order of values is not a ranking; compare states by name.
    /// </summary>
    Valid,
}
