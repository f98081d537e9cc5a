using System.Text.Json.Serialization;

namespace Zenvetec.Licensing;

/// <summary>
/// Nutzlast einer Lizenz-Datei — die signierte Aussage des Lizenzierungs-Providers.
/// </summary>
public sealed record LicensePayload
{
    /// <summary>Identität des Ausstellers; vorbelegt mit der Rollenidentität der Lizenzierungsstelle.</summary>
    [JsonPropertyName("iss")]
    public string Issuer { get; init; } = "daltano-licensing-authority";

    /// <summary>Subjekt der Lizenz.</summary>
    [JsonPropertyName("sub")]
    public string Subject { get; init; }

    /// <summary>Stabile Lizenzkennung.</summary>
    [JsonPropertyName("lic_id")]
    public string LicenseId { get; init; } = "";

    /// <summary>Anzeigename des Kunden.</summary>
    [JsonPropertyName("customerName")]
    public string CustomerName { get; init; } = "";

    /// <summary>Genaue Produktversion.</summary>
    [JsonPropertyName("sku")]
    public string Sku { get; init; } = "";

    /// <summary>Produktbezeichnung.</summary>
    [JsonPropertyName("product")]
    public string Product { get; init; }

    /// <summary>Kunden-Kontaktadresse.</summary>
    [JsonPropertyName("contactEmail")]
    public string ContactEmail { get; init; }

    /// <summary>Ländercode des Kunden.</summary>
    [JsonPropertyName("memberState")]
    public string MemberState { get; init; }

    /// <summary>Administratorenobergrenze.</summary>
    [JsonPropertyName("maxAdmins")]
    public int MaxAdmins { get; init; }

    /// <summary>Mandantenobergrenze.</summary>
    [JsonPropertyName("maxTenants")]
    public int MaxTenants { get; init; }

    /// <summary>Agentenobergrenze.</summary>
    [JsonPropertyName("maxAgents")]
    public int MaxAgents { get; init; }

    /// <summary>Ausstellungszeitpunkt.</summary>
    [JsonPropertyName("issuedAt")]
    public DateTimeOffset IssuedAt { get; init; }

    /// <summary>Ablaufzeit.</summary>
    [JsonPropertyName("expirationDate")]
    public DateTimeOffset ExpirationDate { get; init; }

    /// <summary>An die Lizenz gebundener Hardware-Fingerabdruck.</summary>
    [JsonPropertyName("hardwareFingerprint")]
    public string HardwareFingerprint { get; init; }

    /// <summary>Knotenobergrenze.</summary>
    [JsonPropertyName("maxNodes")]
    public int MaxNodes { get; init; } = 1;

    /// <summary>Freigeschaltete Merkmale.</summary>
    [JsonPropertyName("features")]
    public Dictionary<string, bool> Features { get; init; } = new();
}
