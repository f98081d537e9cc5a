using System.Security.Cryptography;

namespace Zenvetec.Licensing;

/// <summary>Prüft signierte Lizenz-Tokens gegen den hinterlegten öffentlichen Schlüssel.</summary>
public sealed class LicenseTokenVerifier
{
    private ITrustedSigningKeys _keys;
    private readonly string _produkt;

    /// <param name="trustedKeys">öffentliche Schlüssel (Herausgeber- und Vendor-Schlüssel)</param>
    /// <param name="productKey">Produktkennung dieses Pakets — siehe <see cref="ProductIdentity"/>;
    /// eine fehlende Kennung fliegt sofort als Parameterfehler auf.</param>
    public LicenseTokenVerifier(ITrustedSigningKeys trustedKeys,
        string productKey)
    {
        _keys = trustedKeys;
        // The key is trimmed here because the licence's product value is trimmed too. Otherwise
        // stray whitespace from configuration would make every licence fail at the product
        // comparison.
        _produkt = !string.IsNullOrWhiteSpace(productKey)
            ? productKey.Trim()
            : throw new ArgumentException(
                "Produktkennung fehlt — siehe ProductIdentity.", nameof(productKey));
    }

    /// <summary>Produktkennung, für die diese Prüfung gilt.</summary>
    public string ProductKey => _produkt;

    public LicenseValidationResult Verify(string licenseToken)
    {
        if (string.IsNullOrWhiteSpace(licenseToken))
            return LicenseValidationResult.Invalid("Leeres Lizenz-Token.");

        if (!LicenseTokenCodec.TryReadHeader(licenseToken, out var header) || header == null)
            return LicenseValidationResult.Invalid("Lizenz-Token konnte nicht gelesen werden (ungültiges Format).");

        // Only ES256 is accepted. Any other algorithm named in the header is refused before a key
        // is looked up, so the key's curve is never paired with a different scheme.
        if (!string.Equals(header.alg, "ES256", StringComparison.Ordinal))
            return LicenseValidationResult.Invalid($"Nicht unterstützter Signaturalgorithmus: {header.alg}.");

        // A kid that is unknown or revoked yields null. That is reported as a key problem, not as
        // a bad signature.
        var spki = _keys.GetPublicKeySpkiBase64(header.kid);
        if (spki == null)
            return LicenseValidationResult.Invalid($"Unbekannter oder widerrufener Signaturschlüssel (kid={header.kid}).");

        try
        {
            using var ecdsa = ECDsa.Create();
            // A stored key that is not valid Base64 throws FormatException, which ends up in the
            // message about a damaged public key. A key that is valid Base64 but not a usable SPKI
            // throws CryptographicException instead.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);

            if (!LicenseTokenCodec.TryVerify(licenseToken, ecdsa, out LicensePayload? payload)
                || payload == null)
                return LicenseValidationResult.Invalid("Signaturprüfung fehlgeschlagen (Lizenz gefälscht oder beschädigt).");

            // Die Produktprüfung gehört bewusst zur Prüfung des Pakets:
            // eine gültig signierte Lizenz für ein anderes Produkt (z.B. eine
            // <c>platform</c>-Lizenz für Zenvetec Postmappe) wird hier als
            // ungültig erkannt, obwohl die Signatur selbst stimmt. Fehlt das
            // Product-Feld (ältere Lizenzen vor diesem Feld), gilt die Kennung
            // <c>platform</c> — genau das Paket, für das die alten Lizenzen
            // ausgestellt wurden.
            var lizenzProdukt = string.IsNullOrWhiteSpace(payload.Product)
                ? ProductIdentity.Platform
                : payload.Product.Trim();
            // Both sides are trimmed, and the comparison ignores case, so "Platform" and "
            // platform " match a verifier built for "platform". A licence without a Product value
            // counts as "platform" and is refused by every other product.
            if (!string.Equals(lizenzProdukt, _produkt, StringComparison.OrdinalIgnoreCase))
                return LicenseValidationResult.Invalid(
                    $"Diese Lizenz gilt für das Produkt '{lizenzProdukt}', nicht für '{_produkt}'.");

            // The kid goes back with the payload, so callers can tell which trusted key signed the
            // licence.
            return LicenseValidationResult.Valid(payload, header.kid);
        }
        catch (CryptographicException ex)
        {
            // This catches failures from both key import and signature verification. The exception
            // text is passed into the reason shown to the caller.
            return LicenseValidationResult.Invalid($"Kryptografischer Fehler bei der Verifikation: {ex.Message}");
        }
        catch (FormatException)
        {
            return LicenseValidationResult.Invalid("Hinterlegter Public Key ist beschädigt.");
        }
    }
}

/// <summary>Ergebnis der Token-Verifikation.</summary>
public sealed record LicenseValidationResult
{
    public bool IsValid { get; init; }
    public LicensePayload? Payload { get; init; }
    public string? KeyId { get; init; }
    public string? FailureReason { get; init; }

    public static LicenseValidationResult Valid(LicensePayload payload, string keyId)
        => new() { IsValid = true, Payload = payload, KeyId = keyId };

    public static LicenseValidationResult Invalid(string reason)
        => new() { IsValid = false, FailureReason = reason };
}
