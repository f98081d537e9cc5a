using System.Text;

namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// One Streckenbezeichnung — the road or route the protocol belongs to.
/// The code (F1–F6) is what a driver picks; the label names the road, and the
/// class is the route's Streckenklasse. Kept separate from the code so the
/// report reads "F3 — Grundterrain" instead of just the code.
/// </summary>
public sealed record Route
{
    public required string Code { get; init; }

    /// <summary>Free-text name, optional. Empty means "the code is all there is".</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// The Streckenklassifizierung class the road has been set to, as free text.
    /// </summary>
    public string RouteClass { get; init; } = string.Empty;

    /// <summary>
    /// Inactive routes stay in the catalog but are no longer offered to the driver.
    /// </summary>
    public bool IsActive { get; init; } = true;

    /// <summary>"F3 — Grundterrain", just the code when there is no label, or just the label when there is no code.</summary>
    public string Display => Code.Length == 0
        ? Label
        : Label.Length > 0
            ? $"{Code} — {Label}"
            : Code;

    public Route Normalized() => this with
    {
        Code = Clean(Code),
        Label = Clean(Label),
        RouteClass = Clean(RouteClass),
    };

    /// <summary>
    /// The pipe and line breaks are stripped because Serialize uses them as field and entry
    /// separators; any of them left in would split an entry on reload.
    /// </summary>
    internal static string Clean(string? value) => (value ?? string.Empty)
        .Replace('|', ' ')
        .Replace('\r', ' ')
        .Replace('\n', ' ')
        .Trim();
}

/// <summary>
/// The winter-service routes the Erfassung offers. Defaults to
/// <see cref="DefaultCodes"/>; an organization may replace that with its own
/// numbering, served from a stored file — not from code here.
/// </summary>
public sealed class RouteCatalog
{
    /// <summary>The default route codes, F1–F6.</summary>
    public static readonly IReadOnlyList<string> DefaultCodes =
    [
        "F1", "F2", "F3", "F4", "F5", "F6",
    ];

    public static RouteCatalog Default { get; } =
        new(DefaultCodes.Select(code => new Route { Code = code }));

    public RouteCatalog(IEnumerable<Route> routes)
    {
        ArgumentNullException.ThrowIfNull(routes);

        // Duplicates are compared ignoring case, so "f3" after "F3" is dropped and the first entry
        // wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<Route>();
        foreach (var route in routes.Select(r => r.Normalized()))
        {
            // An entry whose code cleans to empty is dropped.
            if (route.Code.Length > 0 && seen.Add(route.Code))
            {
                list.Add(route);
            }
        }

        All = list;
    }

    /// <summary>Every catalog entry, active or not — what the settings page edits.</summary>
    public IReadOnlyList<Route> All { get; }

    /// <summary>The entries the Erfassung offers.</summary>
    public IReadOnlyList<Route> Active =>
        [.. All.Where(r => r.IsActive)];

    /// <summary>True when the file held no usable entries.</summary>
    public bool IsEmpty => All.Count == 0;

    public Route? Find(string? code)
    {
        var wanted = Route.Clean(code);
        // A blank or null code never matches, even if an entry had an empty code.
        return wanted.Length == 0
            ? null
            : All.FirstOrDefault(r => string.Equals(r.Code, wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Whether <paramref name="code"/> names a route in this catalog, active or not.</summary>
    public bool IsKnown(string? code) => Find(code) is not null;

    /// <summary>The road name behind a code, or empty when the code is not in the catalog.</summary>
    public string LabelFor(string? code) => Find(code)?.Label ?? string.Empty;

    /// <summary>The winter-service class behind a code, or empty when not set.</summary>
    public string ClassFor(string? code) => Find(code)?.RouteClass ?? string.Empty;

    /// <summary>
    /// One entry per line, <c>code|label|1|class</c> — the flag is <c>1</c> for
    /// active, <c>0</c> for inactive. Plain text, readable by anyone.
    /// </summary>
    public string Serialize()
    {
        var sb = new StringBuilder();
        foreach (var route in All)
        {
            sb.Append(route.Code).Append('|')
              .Append(route.Label).Append('|')
              .Append(route.IsActive ? '1' : '0').Append('|')
              .Append(route.RouteClass).Append('\n');
        }

        return sb.ToString();
    }

    public static RouteCatalog Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored))
        {
            return Default;
        }

        var routes = new List<Route>();
        // A CRLF file leaves a trailing \r on the last field, which Clean later turns into a space
        // and trims.
        foreach (var line in stored.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var fields = line.Split('|');
            if (fields.Length == 0 || fields[0].Trim().Length == 0)
            {
                continue;
            }

            routes.Add(new Route
            {
                Code = fields[0],
                Label = fields.Length > 1 ? fields[1] : string.Empty,
                IsActive = fields.Length < 3 || fields[2].Trim() != "0",
                RouteClass = fields.Length > 3 ? fields[3] : string.Empty,
            });
        }

        var catalog = new RouteCatalog(routes);
        // A file with only blank or duplicate codes falls back to the defaults, so the Erfassung
        // never offers an empty list.
        return catalog.IsEmpty ? Default : catalog;
    }
}
