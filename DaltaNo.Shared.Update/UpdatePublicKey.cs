namespace DaltaNo.Shared.Update;

/// <summary>
/// Der eingebettete öffentliche Schlüssel (P-256) zur Prüfung der Manifeste.
/// </summary>
public static class UpdatePublicKey
{
    /// <summary>
    /// Der Schlüssel, auf den <see cref="Paketpruefung.Beurteile"/> ohne Schlüsselvorgabe fällt.
    /// </summary>
    public const string Pem = """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEktMnxrjPIAFHazb+m24rlw6fCKP1
        MuqE6jQjXVCDHaHsWQrybTIzW07h3vPWd0Zl4cxG73TK79i53bwYWH+E8A==
        -----END PUBLIC KEY-----
        """;
}
