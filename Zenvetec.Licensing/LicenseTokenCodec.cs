using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Zenvetec.Licensing;

/// <summary>
/// Signier- und Prüfcodec für das selbstüberprüfende Lizenz-Token.
///
/// <para>Ausstellung (Signieren) und Prüfung liegen in derselben Bibliothek, damit beide
/// Seiten dieselbe Form verwenden.</para>
///
/// <para>Schlüsselart: <b>ES256</b> (ECDSA über P-256 mit SHA-256, rohe IEEE-P1363-Signatur R||S).</para>
///
/// <para>Die Schlüsselsuche: <see cref="TryReadHeader"/> liest <c>kid</c> und <c>ver</c>,
/// bevor die Signatur geprüft wird.</para>
///
/// <b>Token-Form</b>:
/// <code>B64u(Header-JSON) . B64u(Nutzlast-JSON) . B64u(es256-Signatur)</code>
/// Prüfung baut dieselbe Signier-Eingabe wieder auf, bei Erfolg wird die Nutzlast deserialisiert.
/// </summary>
public static class LicenseTokenCodec
{
    /// <summary>Signierverfahren des Token-Kopfs.</summary>
    public const string Algorithm = "ES256";

    /// <summary>
    /// Encoding and decoding share these options. Changing the property naming changes the token
    /// bytes and breaks existing tokens.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    // --- Erstellung -------------------------------------------------------------

    /// <summary>
    /// Erstellt ein Lizenz-Token aus Nutzlast, Schlüsselbezeichner und Version, signiert mit dem
    /// privaten <see cref="ECDsa"/>-Schlüssel (ES256).
    /// </summary>
    public static string Encode(LicensePayload payload, string keyId, int version, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        // The header is serialised from TokenHeader, so alg is always Algorithm. The kid and ver
        // given by the caller are written as they are.
        var header = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(
            new TokenHeader(Algorithm, keyId, version), JsonOptions));
        var body = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions));

        // Signiert und geprüft wird die Eingabe `<header>.<body>` (ASCII), nicht die rohen
        // JSON-Bytes.
        var signingInput = $"{header}.{body}";
        // The signature has a fixed R||S format, 64 bytes for P-256. TryVerify must use the same
        // format, or every signature fails.
        var sig = privateKey.SignData(
            Encoding.ASCII.GetBytes(signingInput),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        // The result has exactly three dot-separated parts. Base64url output contains no '.', so
        // the split in TryReadHeader and TryVerify is unambiguous.
        return $"{signingInput}.{Base64UrlEncode(sig)}";
    }

    /// <summary>
    /// Erstellt ein Token aus einer <em>beliebigen</em> Nutzlast (etwa Lizenz oder Lease)
    /// in derselben Form.
    /// </summary>
    public static string Encode<T>(T payload, string keyId, int version, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(privateKey);

        // This matches the non-generic Encode step for step. A token made here verifies with
        // either TryVerify overload, provided the payload type matches.
        var header = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(
            new TokenHeader(Algorithm, keyId, version), JsonOptions));
        var body = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(payload, JsonOptions));

        // Signiert wird die Eingabe `<header>.<body>` (ASCII), wie bei <see cref="Encode(LicensePayload, string, int, ECDsa)"/>.
        var signingInput = $"{header}.{body}";
        var sig = privateKey.SignData(
            Encoding.ASCII.GetBytes(signingInput),
            HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

        return $"{signingInput}.{Base64UrlEncode(sig)}";
    }

    // --- Kopflesung (<c>kid</c> vor der Prüfung bestimmen) ---

    /// <summary>
    /// Liest <em>nur</em> den Kopf (<c>kid</c>/<c>alg</c>/<c>ver</c>) eines Tokens und deserialisiert
    /// die Nutzlast <em>nicht</em> — so kann der passende Schlüssel vor der Prüfung bestimmt werden.
    /// Ist der Kopf nicht lesbar, ist das Ergebnis <see langword="false"/>.
    /// </summary>
    public static bool TryReadHeader(string token, out TokenHeader? header)
    {
        header = null;
        // A token with fewer or more than three parts is rejected before any decoding.
        var parts = token.Split('.');
        if (parts.Length != 3)
            return false;

        try
        {
            // The header is not signed at this point. Its fields only select the key, and trust
            // comes from the later signature check.
            header = JsonSerializer.Deserialize<TokenHeader>(Base64UrlDecode(parts[0]), JsonOptions);
            return header is not null;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    // --- Prüfung -----------------------------------------------------------------

    /// <summary>
    /// Prüft Token und Signatur mit dem öffentlichen Schlüssel und liefert bei Erfolg die Nutzlast.
    /// Die Signatur <em>muss</em> über die Signier-Eingabe exakt verifizieren. Bei jedem Teilfehler
    /// ist das Ergebnis <see langword="false"/>.
    /// </summary>
    public static bool TryVerify(string token, ECDsa publicKey, out LicensePayload? payload)
    {
        payload = null;

        // Ein Token hat drei Anteile: B64u(Header-JSON) . B64u(Nutzlast-JSON) . B64u(Signatur)
        var parts = token.Split('.');
        if (parts.Length != 3)
            return false;

        try
        {
            // Signier-Eingabe exakt wie bei der Erstellung.
            var signingInput = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
            var signature = Base64UrlDecode(parts[2]);

            var valid = publicKey.VerifyData(
                signingInput,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (!valid)
                return false;

            // Die Signatur ist gültig, also wird die Nutzlast deserialisiert.
            payload = JsonSerializer.Deserialize<LicensePayload>(Base64UrlDecode(parts[1]), JsonOptions);
            // A JSON literal "null" passes the signature check but still gives false.
            return payload is not null;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Prüft Token und Signatur mit dem öffentlichen Schlüssel und liefert bei Erfolg die Nutzlast
    /// in <em>beliebiger</em> Form.
    /// </summary>
    public static bool TryVerify<T>(string token, ECDsa publicKey, out T? payload) where T : class
    {
        payload = default;

        var parts = token.Split('.');
        if (parts.Length != 3)
            return false;

        try
        {
            var signingInput = Encoding.ASCII.GetBytes($"{parts[0]}.{parts[1]}");
            var signature = Base64UrlDecode(parts[2]);

            var valid = publicKey.VerifyData(
                signingInput,
                signature,
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            if (!valid)
                return false;

            // Deserialising into the wrong T can succeed with default property values. The caller
            // must pick the type that matches the token.
            payload = JsonSerializer.Deserialize<T>(Base64UrlDecode(parts[1]), JsonOptions);
            return payload is not null;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>URL-sichere Base64-Kodierung ohne Auffüllung (<c>=</c>).</summary>
    public static string Base64UrlEncode(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    /// <summary>URL-sichere Base64-Dekodierung mit Wiederherstellung der Auffüllung.</summary>
    public static byte[] Base64UrlDecode(string value)
    {
        // The input is the unpadded form from Base64UrlEncode. For example, a 22-character segment
        // (22 % 4 = 2) gets "==" appended.
        var s = value.Replace('-', '+').Replace('_', '/');
        switch (s.Length % 4)
        {
            case 2: s += "=="; break;
            case 3: s += "="; break;
        }
        // A length with remainder 1 cannot be valid Base64 and throws FormatException, which the
        // Try methods turn into false.
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Die Kopffelder eines Tokens, die vor der Signaturprüfung gebraucht werden:
    /// <c>alg</c> das Signierverfahren, <c>kid</c> der Schlüsselbezeichner, <c>ver</c> die Version.
    /// </summary>
    public sealed record TokenHeader(string alg, string kid, int ver);
}
