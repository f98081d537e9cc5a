namespace Zenvetec.Licensing;

/// <summary>
/// Kennung, für welches Produkt eine Lizenz ausgestellt ist — Gegenstück der
/// in jeder signierten Lizenz mitgeführten <c>Product</c>-Zeichenkette
/// (payload.Product). Genau wie die Lizenzdaten selbst gehört diese Kennung
/// zum signierten Token: nachträglich im Klartext ändern geht nicht
/// unbemerkt, der Signaturtest würde es merken. Jedes Produkt-Paket
/// verweigert Lizenzen mit einer fremden Produktkennung.
/// </summary>
public static class ProductIdentity
{
    /// <summary>Die gemeinsame Basis-Plattform — als <c>Product</c> in einer
    /// Plattform-Lizenz.</summary>
    public const string Platform = "platform";
    /// <summary>Winterdienst-Produkt.</summary>
    public const string Winterdienst = "winterdienst";
    /// <summary>Postmappe-Produkt.</summary>
    public const string Postmappe = "postmappe";
    /// <summary>Belegung-Produkt.</summary>
    public const string Belegung = "belegung";
    /// <summary>Bauhof-Produkt.</summary>
    public const string Bauhof = "bauhof";

    /// <summary>Alle bekannten Produkt-Kennungen.</summary>
    public static readonly IReadOnlySet<string> Alle = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        Platform, Winterdienst, Postmappe, Belegung, Bauhof,
    };

    /// <summary>True, wenn die Kennung zu einem zuordenbaren Produkt-Paket gehört.
    /// Rein informativ — für einfache UI-/Konsistenzprüfungen,
    /// jede eigentliche Entscheidung tragen die ES256-Signatur-Prüfungen.</summary>
    public static bool IstBekannt(string? kennung) =>
        !string.IsNullOrWhiteSpace(kennung) && Alle.Contains(kennung.Trim());
}
