namespace Zenvetec.Licensing;

/// <summary>Vertrauenswürdige öffentliche Signaturschlüssel, adressiert über einen Key-ID ("kid").</summary>
public interface ITrustedSigningKeys
{
    /// <returns>Base64-kodierter Subject-Public-Key-Info (SPKI), oder <c>null</c> bei unbekanntem/widerrufenem Schlüssel.</returns>
    string? GetPublicKeySpkiBase64(string keyId);
}
