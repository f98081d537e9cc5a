using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DaltaNo.Shared.Update;

/// <summary>
/// Signiert und prüft das Manifest einer Auslieferung.
/// </summary>
/// <remarks>
/// Das Token hat die Form <c>Kopf.Nutzlast.Signatur</c>, jeweils base64url; signiert wird mit ES256
/// im P1363-Format über <c>Kopf.Nutzlast</c>.
/// </remarks>
public static class ManifestSigner
{
    /// <summary>ES256 — ECDSA über P-256 mit SHA-256.</summary>
    private const string Algorithm = "ES256";

    /// <summary>
    /// Signiert ein Manifest und liefert das Token.
    /// </summary>
    public static string Sign(ReleaseManifest manifest, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        var kopf = Base64UrlEncode(
            JsonSerializer.SerializeToUtf8Bytes(new Header(Algorithm, 1), JsonOptions));
        // The payload uses the same camelCase options that TryVerify uses to read it back.
        // Changing JsonOptions affects both sides.
        var nutzlast = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(manifest, JsonOptions));

        var eingabe = kopf + "." + nutzlast;
        // P1363 gives a fixed 64-byte r‖s signature for P-256. Verification must use the same
        // format.
        var signatur = privateKey.SignData(
            Encoding.ASCII.GetBytes(eingabe),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return eingabe + "." + Base64UrlEncode(signatur);
    }

    /// <summary>
    /// Prüft eine Signatur und liefert das Manifest bei Gelingen — ein
    /// <see langword="false"/> bedeutet <i>nicht vertrauen</i>, gleich ob ungültige Zeichen,
    /// falscher Aufbau oder falsche Unterschrift vorliegen.
    /// </summary>
    public static bool TryVerify(string token, ECDsa publicKey, out ReleaseManifest? manifest)
    {
        manifest = null;
        ArgumentNullException.ThrowIfNull(publicKey);

        // Exactly three dot-separated parts are required. Extra or missing segments fail here
        // without throwing.
        var teile = token.Split('.');
        if (teile.Length != 3)
        {
            return false;
        }

        try
        {
            // The signed text is the two base64url parts exactly as received, not re-encoded JSON.
            // Any change to those characters fails verification.
            var eingabe = teile[0] + "." + teile[1];
            var signatur = Base64UrlDecode(teile[2]);

            // The signature is checked before the payload is decoded, so unsigned JSON is never
            // parsed.
            if (!publicKey.VerifyData(
                    Encoding.ASCII.GetBytes(eingabe),
                    signatur,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
            {
                return false;
            }

            manifest = JsonSerializer.Deserialize<ReleaseManifest>(Base64UrlDecode(teile[1]), JsonOptions);
            return manifest is not null;
        }
        catch (Exception ex) when (
            ex is FormatException or JsonException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Prüft eine Signatur mit einem öffentlichen Schlüssel im PEM-Format.
    /// </summary>
    public static bool TryVerify(string token, string publicKeyPem, out ReleaseManifest? manifest)
    {
        using var key = ECDsa.Create();
        // ImportFromPem throws on an unreadable PEM. That exception is not turned into false.
        key.ImportFromPem(publicKeyPem);
        return TryVerify(token, key, out manifest);
    }

    /// <summary>
    /// SHA-256 über die Datei auf der Platte, als Hex in Kleinbuchstaben.
    /// </summary>
    public static string HashFile(string path)
    {
        using var datei = File.OpenRead(path);
        // The hex is lowercase so it matches the lowercased Sha256 in the offer.
        return Convert.ToHexString(SHA256.HashData(datei)).ToLowerInvariant();
    }

    /// <summary>
    /// base64url ohne Auffüllung (RFC 7515).
    /// </summary>
    private static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        var base64 = value.Replace('-', '+').Replace('_', '/');
        var rest = base64.Length % 4;
        // Padding is restored to a multiple of four. For example, a length of 10 gets two "=". A
        // remainder of 1 cannot be valid base64 and throws FormatException.
        return Convert.FromBase64String(rest == 0 ? base64 : base64.PadRight(base64.Length + (4 - rest), '='));
    }

    /// <summary>Kompakt und in camelCase.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    };

    /// <summary>
    /// Der Kopf des Tokens: Algorithmus und Formatfassung.
    /// </summary>
    private sealed record Header(string alg, int ver);
}
