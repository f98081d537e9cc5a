using System.Text.Json.Serialization;

namespace Zenvetec.Licensing;

/// <summary>
/// Nutzlast eines Lease-Tokens — der periodisch erneuerten Laufzeitbestätigung
/// einer Installation.
///
/// Eigene Nutzlast-Oberfläche, bewusst <em>nicht</em> die der Lizenz.
/// </summary>
public sealed record LeasePayload
{
    /// <summary>Lizenznummer, für die der Lease gilt.</summary>
    [JsonPropertyName("licenseId")]
    public string LicenseId { get; init; } = "";

    /// <summary>Installations-Fingerabdruck, dem der Lease gehört.</summary>
    [JsonPropertyName("fingerprint")]
    public string Fingerprint { get; init; } = "";

    /// <summary>Zeitpunkt der Ausstellung.</summary>
    [JsonPropertyName("issuedAt")]
    public DateTimeOffset IssuedAt { get; init; }

    /// <summary>Fristende des Lease.</summary>
    [JsonPropertyName("expiresAt")]
    public DateTimeOffset ExpiresAt { get; init; }
}
