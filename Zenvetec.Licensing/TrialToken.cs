using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace Zenvetec.Licensing;

/// <summary>Nutzlast eines vom Hersteller signierten Test-Tokens.</summary>
public sealed record TrialPayload
{
    [JsonPropertyName("product")]
    public string Product { get; init; } = "";

    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; init; } = "";

    [JsonPropertyName("startedAt")]
    public DateTimeOffset StartedAt { get; init; }

    [JsonPropertyName("expiresAt")]
    public DateTimeOffset ExpiresAt { get; init; }

    [JsonPropertyName("claims")]
    public int Claims { get; init; }
}

/// <summary>
/// Prüft den vom Hersteller signierten Test-Token-Anteil einer Pre-Demo-Lizenz —
/// selbstständig prüfbar gegen den in der App hinterlegten öffentlichen
/// Herstellerschlüssel. Ein Kunde kann die Test-Laufzeit nicht verlängern,
/// weil das Token vom Hersteller signiert ist.
/// </summary>
public sealed class TrialVerifier
{
    private ITrustedSigningKeys _keys;

    /// <param name="trustedKeys">öffentliche Schlüssel (Herausgeber- und Vendor-Schlüssel)</param>
    public TrialVerifier(ITrustedSigningKeys trustedKeys) => _keys = trustedKeys;

    /// <summary>Prüft ein Test-Token; bei jedem Fehler (kaputtes Format, unbekannter
    /// Schlüssel, gefälschte Signatur) wird <c>null</c> zurückgegeben — ein ungültiges
    /// Token gilt wie kein Token.</summary>
    public TrialPayload? Verify(string trialToken)
    {
        // Every failure path returns null, so callers cannot tell a malformed token from a forged
        // one. Either way they treat it as having no trial.
        if (string.IsNullOrWhiteSpace(trialToken))
            return null;

        if (!LicenseTokenCodec.TryReadHeader(trialToken, out var header) || header == null)
            return null;
        // This uses the same ES256-only rule as licence tokens, checked before the key lookup.
        if (!string.Equals(header.alg, "ES256", StringComparison.Ordinal))
            return null;

        var spki = _keys.GetPublicKeySpkiBase64(header.kid);
        if (spki == null)
            return null;

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(spki), out _);
            // The payload is returned as signed. Its product, fingerprint and expiry dates are not
            // compared with anything in this method.
            return LicenseTokenCodec.TryVerify<TrialPayload>(trialToken, ecdsa, out var payload)
                ? payload
                : null;
        }
        catch (CryptographicException)
        {
            return null;
        }
        catch (FormatException)
        {
            // A trusted key that is not valid Base64 also counts as no trial, rather than
            // surfacing as an error.
            return null;
        }
    }
}
