using Zenvetec.Licensing;

namespace WinterdienstProtokoll.Core.Licensing;

/// <summary>
/// Festes Schlüsselset für die Prüfung von Lizenzen: genau ein vertrauenswürdiger
/// Produktions-Signierschlüssel.
/// </summary>
/// <remarks>
/// Leases werden mit einem eigenen Satz geprüft (<see cref="ZenvetecLeaseKeys"/>). Unbekannte
/// Kennungen liefern keinen Schlüssel, die Prüfung schlägt dann fehl.
/// </remarks>
public sealed class ZenvetecSigningKeys : ITrustedSigningKeys
{
    /// <summary>
    /// Kennung des vertrauenswürdigen Produktions-Signierschlüssels.
    /// </summary>
    public const string ProductionKeyId = "prod-1";

    /// <summary>Produktions-Public Key (SubjectPublicKeyInfo, Base64).</summary>
    private const string ProductionPublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEVZjJ1SG7ftY7vhcYie9jpDrTX+Koh/B8k6WY7x421in9xuNuabJaAcl4k4BuUgLTxQZyrb7OdT/Lb18CNLvW9Q==";

    /// <summary>
    /// Ordinal, case-sensitive match: only exactly "prod-1" resolves, and every other id returns
    /// null so verification fails.
    /// </summary>
    public string? GetPublicKeySpkiBase64(string keyId) => string.Equals(keyId, ProductionKeyId, StringComparison.Ordinal)
        ? ProductionPublicKeySpki
        : null;
}
