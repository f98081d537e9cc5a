using Zenvetec.Licensing;

namespace WinterdienstProtokoll.Core.Licensing;

/// <summary>
/// Geprüfter Testzeitraum aus einem hinterlegten Zenvetec-Testzeitraum-Token
/// (Prüfung: <see cref="TrialVerifier"/>). Der Host entscheidet, woher das Token stammt.
/// </summary>
public sealed record TrialGrant
{
    /// <summary>Bestätigter Beginn.</summary>
    public required DateTimeOffset StartedAt { get; init; }

    /// <summary>Bestätigtes Ende.</summary>
    public required DateTimeOffset ExpiresAt { get; init; }

    /// <summary>Anzahl aus dem Token.</summary>
    public int Claims { get; init; }
}

/// <summary>
/// Turns a stored trial token into a TrialGrant only when every check passes, and the result is
/// what LicenseCheck.Evaluate takes as its trial.
/// </summary>
public static class TrialCheck
{
    /// <summary>
    /// Prüft Signatur, Fingerprint und Produkt des Tokens. <c>null</c> bei Fehlschlag — fail-safe:
    /// was nicht verifiziert ist, gilt nicht.
    /// </summary>
    public static TrialGrant? Verify(string? trialToken, string? fingerprint, string product, ITrustedSigningKeys? keys = null)
    {
        // Without a fingerprint the device binding cannot be checked, so the token is rejected
        // before any signature work.
        if (string.IsNullOrWhiteSpace(trialToken) || string.IsNullOrWhiteSpace(fingerprint))
        {
            return null;
        }

        TrialPayload? payload = new TrialVerifier(keys ?? new ZenvetecLeaseKeys())
            .Verify(trialToken.Trim());
        // The fingerprint is compared case-insensitively and the product exactly; a payload whose
        // end is not after its start is rejected, so zero-length or reversed periods never become
        // a grant.
        if (payload is null
            || !string.Equals(payload.Fingerprint, fingerprint, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(payload.Product, product, StringComparison.Ordinal)
            || payload.ExpiresAt <= payload.StartedAt)
        {
            return null;
        }

        return new TrialGrant
        {
            StartedAt = payload.StartedAt,
            ExpiresAt = payload.ExpiresAt,
            Claims = payload.Claims,
        };
    }
}
