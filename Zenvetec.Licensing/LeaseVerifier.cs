using System.Security.Cryptography;

namespace Zenvetec.Licensing;

/// <summary>
/// Prüfung eines Lease-Tokens gegen den Satz vertrauenswürdiger Signierschlüssel.
///
/// Zunächst wird der Kopf gelesen (<c>kid</c>) und dazu der <i>öffentliche</i> Schlüssel
/// genau dieses Eintrags bestimmt. Fehlt das <c>kid</c> im Satz, ist das Token ungültig,
/// <b>ohne</b> einen anderen Schlüssel zu probieren.
/// </summary>
public sealed class LeaseVerifier
{
    private readonly ITrustedSigningKeys _trustedKeys;

    /// <summary>Konstruiert mit dem konfigurierten Schlüsselsatz — nicht mit einem einzelnen Schlüssel.</summary>
    public LeaseVerifier(ITrustedSigningKeys trustedKeys)
    {
        _trustedKeys = trustedKeys;
    }

    /// <summary>
    /// Prüft ein Lease-Token und liefert bei Erfolg die Lease-Nutzlast, sonst <see langword="null"/>.
    /// Fehlt das <c>kid</c> im Satz, ist das Token ungültig, ohne einen anderen Schlüssel zu probieren.
    /// </summary>
    public LeasePayload? Verify(string leaseToken)
    {
        // Checked before TryReadHeader, which would fail on a null token.
        if (string.IsNullOrWhiteSpace(leaseToken))
            return null;

        if (!LicenseTokenCodec.TryReadHeader(leaseToken, out var header) || header is null)
            return null;

        // The algorithm is checked before the key lookup, so a header naming another algorithm is
        // never verified.
        if (!string.Equals(header.alg, LicenseTokenCodec.Algorithm, StringComparison.Ordinal))
            return null;

        // Schlüssel pro kid eindeutig, unbekanntes kid erzwingt das Misslingen.
        var spki = _trustedKeys.GetPublicKeySpkiBase64(header.kid);
        if (spki is null)
            return null;

        // Bad Base64 in the configured key gives FormatException. A malformed key or signature
        // gives CryptographicException. Both count as an invalid token, not an error.
        try
        {
            using var publicKey = ECDsa.Create();
            publicKey.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
            // Exactly one key is tried, the one for this kid. Any failure here leads to null.
            return LicenseTokenCodec.TryVerify<LeasePayload>(leaseToken, publicKey, out var payload) ? payload : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
