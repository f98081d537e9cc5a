using Zenvetec.Licensing;

namespace WinterdienstProtokoll.Core.Licensing;

/// <summary>
/// Festes Schlüsselset der <b>Schlüssel-Leases</b> — getrennt vom Lizenz-Schlüsselsatz
/// (<see cref="ZenvetecSigningKeys"/>).
/// </summary>
public sealed class ZenvetecLeaseKeys : ITrustedSigningKeys
{
    /// <summary>
    /// Kennung des Lease-Signierschlüssels.
    /// </summary>
    public const string LeaseKeyId = "lease-1";

    /// <summary>Public Key des Lease-Schlüsselpaars (SubjectPublicKeyInfo, Base64).</summary>
    internal const string LeasePublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQXljDf2jHa0PIdpu7cLqiiD3j8bVNNDO9JkrhD7VnViRXlfai6P2WenC1KU6YK4kh6MDtyhlYF4zzmiASXitJQ==";

    /// <summary>
    /// Only exactly "lease-1" resolves; licence key ids return null here, so a licence token cannot
    /// pass as a trial token and the other way round.
    /// </summary>
    public string? GetPublicKeySpkiBase64(string keyId) => string.Equals(keyId, LeaseKeyId, StringComparison.Ordinal)
        ? LeasePublicKeySpki
        : null;
}
