namespace WinterdienstProtokoll.Core.Licensing;

/// <summary>
/// Snapshot of a license check.
/// </summary>
public sealed record LicenseStatus
{
    /// <summary>
    /// AllowsRecording is true only for Trial, Grace and Valid. Any other state blocks recording.
    /// </summary>
    public required LicenseState State { get; init; }

    /// <summary>Customer the license was issued to; empty until a key is applied.</summary>
    public string CustomerName { get; init; } = string.Empty;

    /// <summary>License identifier stated in the key; empty until a key is applied.</summary>
    public string LicenseId { get; init; } = string.Empty;

    /// <summary>End of the license or trial; null when unknown.</summary>
    public DateTimeOffset? ExpiresAt { get; init; }

    /// <summary>One displayable sentence describing the state.</summary>
    public required string Message { get; init; }

    /// <summary>True while recording is permitted: in trial, grace or with a valid license.</summary>
    public bool AllowsRecording => State is LicenseState.Trial or LicenseState.Grace or LicenseState.Valid;

    /// <summary>True when the license or trial is about to run out.</summary>
    public bool IsRunningOut(DateTimeOffset now) =>
        State == LicenseState.Grace ||
        (State == LicenseState.Valid && ExpiresAt is { } expiresAt && expiresAt - now <= LicenseCheck.WarningWindow) ||
        (State == LicenseState.Trial && ExpiresAt is { } trialEndsAt && trialEndsAt - now <= LicenseCheck.TrialWarningWindow);
}
