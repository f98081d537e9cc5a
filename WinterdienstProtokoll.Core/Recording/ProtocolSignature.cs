using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Manipulationsnachweis für ein aufgezeichnetes Protokoll: eine ECDSA-Signatur über die Datei,
/// zusammen mit dem öffentlichen Schlüssel in einer Begleitdatei.
/// <para>
/// Die Signatur ist eine gesonderte Datei neben dem Protokoll, nicht Teil der CSV.
/// </para>
/// <para>
/// Geprüft werden genau die Bytes der Datei, wie sie auf dem Datenträger liegt.
/// </para>
/// <para>
/// Was dieser Nachweis belegt: die Datei ist unverändert, seit sie mit dem genannten Schlüssel
/// signiert wurde.
/// </para>
/// <para>
/// Was er <b>nicht</b> belegt: <em>wer</em> die Aufzeichnung gemacht hat.
/// </para>
/// </summary>
public static class ProtocolSignature
{
    /// <summary>Dateiendung der Begleitdatei.</summary>
    public const string Extension = ".sig";

    /// <summary>
    /// Wird geschrieben und beim Prüfen verlangt: ein anderes Verfahren ist eine andere
    /// Signatur und ein anderer Beweis.
    /// </summary>
    public const string Method = "SHA256withECDSA-P256";

    /// <summary>
    /// Written into the companion file as the format version; Verify does not read it back, so it
    /// only labels files.
    /// </summary>
    private const string CurrentVersion = "1";

    /// <summary>Die Signatur gehört zu genau einem Protokoll; der Name trägt die Verbindung.</summary>
    public static string PathFor(string protocolPath)
        => protocolPath + Extension;

    /// <summary>
    /// Die zu diesem Protokoll gehörende Signaturdatei, auch mit angehängtem „.txt“;
    /// <c>null</c>, wenn keine vorliegt.
    /// </summary>
    public static string? FindFor(string protocolPath)
    {
        // The exact name is tried first; the ".txt" variant covers a companion file whose name got
        // that ending appended, and the first hit wins.
        foreach (string candidate in new[] { PathFor(protocolPath), PathFor(protocolPath) + ".txt" })
            if (File.Exists(candidate))
                return candidate;
        return null;
    }

    /// <summary>
    /// Schreibt die Begleitdatei als einfachen <c>Schlüssel=Wert</c>-Text, damit sie ohne die App
    /// lesbar bleibt.
    /// </summary>
    public static void Write(
        string protocolPath, string publicKeySpkiBase64, string signatureDerBase64,
        string device, DateTimeOffset createdAt)
    {
        var content = new StringBuilder();
        // Lines end in '\n' alone; ReadAllLines splits on it and Trim removes a stray '\r', so
        // files that pass through CRLF tools still parse.
        content.Append(Field.Version).Append('=').Append(CurrentVersion).Append('\n');
        content.Append(Field.Method).Append('=').Append(Method).Append('\n');
        content.Append(Field.File).Append('=')
               .Append(Path.GetFileName(protocolPath)).Append('\n');
        // Only the device name is cleaned: a newline in it would start a new field, and since
        // ReadFields keeps the first occurrence of a name, an injected "Schluessel=" line could
        // otherwise come first.
        content.Append(Field.Device).Append('=').Append(Sauber(device)).Append('\n');
        content.Append(Field.Key).Append('=').Append(publicKeySpkiBase64).Append('\n');
        content.Append(Field.Signature).Append('=').Append(signatureDerBase64).Append('\n');
        content.Append(Field.CreatedAt).Append('=')
               .Append(createdAt.ToString("O", CultureInfo.InvariantCulture)).Append('\n');

        // UTF-8 ohne Byte-Order-Mark.
        File.WriteAllText(PathFor(protocolPath), content.ToString(), new UTF8Encoding(false));
    }

    /// <summary>
    /// Prüft eine Aufzeichnung: unverändert, verändert, unsigniert oder nicht zu lesen.
    /// </summary>
    public static SignatureCheck Verify(string protocolPath)
    {
        string? signaturePath = FindFor(protocolPath);
        if (signaturePath is null)
            return new SignatureCheck
            {
                Verdict = SignatureVerdict.Missing,
                Message = "Zu dieser Datei liegt keine Signatur vor. Sie stammt aus einer älteren "
                        + "Fassung der App oder wurde ohne ihre Begleitdatei weitergegeben.",
            };

        Dictionary<string, string> fields;
        byte[] protocolBytes;
        try
        {
            // The companion file is read before the protocol, so an I/O failure on either one is
            // reported as Unreadable, never as Tampered. A protected file is read through the vault,
            // since the signature was made over its plain bytes before protection.
            fields = ReadFields(signaturePath);
            protocolBytes = ProtocolVault.ReadAllBytes(protocolPath);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            return new SignatureCheck
            {
                Verdict = SignatureVerdict.Unreadable,
                Message = "Die Signatur ließ sich nicht lesen: " + exception.Message,
            };
        }

        string publicKey = Feld(fields, Field.Key);
        string signature = Feld(fields, Field.Signature);
        string device = Feld(fields, Field.Device);
        // A missing or unparsable timestamp becomes null and does not fail the check.
        DateTimeOffset? createdAt = ReadTimestamp(Feld(fields, Field.CreatedAt));

        // Checked before any Base64 decoding so that an empty field gets a clear message instead
        // of a crypto error.
        if (publicKey.Length is 0 || signature.Length is 0)
            return new SignatureCheck
            {
                Verdict = SignatureVerdict.Unreadable,
                Device = device,
                CreatedAt = createdAt,
                Message = "Die Begleitdatei nennt keinen Schlüssel oder keine Signatur.",
            };

        string method = Feld(fields, Field.Method);
        // An empty or absent method is accepted as the current one; only a named, different method
        // is refused.
        if (method.Length > 0 && !string.Equals(method, Method, StringComparison.Ordinal))
            return new SignatureCheck
            {
                Verdict = SignatureVerdict.Unreadable,
                PublicKey = publicKey,
                Device = device,
                CreatedAt = createdAt,
                Message = $"Die Signatur wurde mit dem Verfahren „{method}“ erzeugt. "
                        + "Diese Fassung kennt es nicht — eine neuere Fassung des Programms wird gebraucht.",
            };

        try
        {
            using ECDsa ecdsa = ECDsa.Create();
            // The key is taken from the companion file itself, so Valid only shows that the bytes
            // match that key, not whose key it is.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);

            // The signature is expected as DER (SEQUENCE of r and s), not the fixed-width IEEE
            // P1363 form that VerifyData uses by default.
            bool valid = ecdsa.VerifyData(
                protocolBytes, Convert.FromBase64String(signature),
                HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);

            return new SignatureCheck
            {
                Verdict = valid ? SignatureVerdict.Valid : SignatureVerdict.Tampered,
                PublicKey = publicKey,
                Device = device,
                CreatedAt = createdAt,
                Message = valid
                    ? "Die Datei ist seit der Aufzeichnung unverändert."
                    : "Die Signatur passt nicht zum Inhalt. Die Datei wurde nach der Aufzeichnung verändert.",
            };
        }
        catch (Exception exception) when (exception is FormatException or CryptographicException)
        {
            // FormatException comes from bad Base64, CryptographicException from a malformed key
            // or signature encoding; both count as damaged, not as Tampered.
            return new SignatureCheck
            {
                Verdict = SignatureVerdict.Unreadable,
                Device = device,
                CreatedAt = createdAt,
                Message = "Schlüssel oder Signatur sind beschädigt: " + exception.Message,
            };
        }
    }

    /// <summary>
    /// Der öffentliche Schlüssel in der Form, in der er auf Papier gehört.
    /// </summary>
    public static string GroupedKey(string publicKeySpkiBase64)
        => ProtocolChecksum.Grouped(publicKeySpkiBase64);

    /// <summary>Alle Zeilen <c>Schlüssel=Wert</c>; Zeilen ohne Schlüssel werden übersprungen.</summary>
    private static Dictionary<string, string> ReadFields(string path)
    {
        var fields = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
        {
            int equals = line.IndexOf('=');
            // Zero excludes lines that begin with '=' (empty key); -1 excludes lines without '='.
            if (equals <= 0)
                continue;
            // TryAdd keeps the first value of a repeated name, so later duplicate lines cannot
            // override it.
            fields.TryAdd(line[..equals].Trim(), line[(equals + 1)..].Trim());
        }
        return fields;
    }

    private static string Feld(Dictionary<string, string> fields, string name)
        => fields.TryGetValue(name, out string? value) ? value : string.Empty;

    private static DateTimeOffset? ReadTimestamp(string value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
                                   DateTimeStyles.RoundtripKind, out DateTimeOffset parsed)
            ? parsed : null;

    /// <summary>
    /// Gerätebezeichnungen können Zeilenumbrüche oder Gleichheitszeichen enthalten — ein Umbruch
    /// wäre ein neues Feld und verschöbe jede Zeile danach.
    /// </summary>
    private static string Sauber(string value)
        => value.Replace('\r', ' ').Replace('\n', ' ').Replace('=', '-').Trim();

    /// <summary>
    /// Die Feldnamen der Begleitdatei — von <see cref="Write"/> erzeugt und von
    /// <see cref="Verify"/> gelesen, an genau einer Stelle.
    /// </summary>
    private static class Field
    {
        public const string Version = "Fassung";
        public const string Method = "Verfahren";
        public const string File = "Datei";
        public const string Device = "Geraet";
        public const string Key = "Schluessel";
        public const string Signature = "Signatur";
        public const string CreatedAt = "Erzeugt";
    }
}
