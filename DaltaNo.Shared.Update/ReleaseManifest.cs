using System.Text.Json.Serialization;

namespace DaltaNo.Shared.Update;

/// <summary>
/// Ein Posten des Manifests: Pfad, SHA-256 und Größe einer Datei.
/// </summary>
public sealed record UpdateFileEntry(string Path, string Sha256, long Size);

/// <summary>
/// Das signierte Manifest einer Auslieferung.
/// </summary>
/// <remarks>
/// <see cref="Components"/> ordnet jeder Paketkennung ihre Dateien zu.
/// <see cref="ManifestSigner.Sign"/> signiert das Manifest als Ganzes.
/// </remarks>
public sealed record ReleaseManifest(
    string Version,
    DateTimeOffset GeneratedAt,
    IReadOnlyDictionary<string, IReadOnlyList<UpdateFileEntry>> Components,
    string? MinimumVersion = null)
{
    /// <summary>
    /// Die unterste Fassung, die diese Auslieferung noch unterstützt; wird beim Schreiben
    /// weggelassen, wenn sie fehlt.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? MinimumVersion { get; init; } = MinimumVersion;
}
