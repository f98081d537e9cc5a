/*
 * Holds named contact lists and the roster of all lists, which cleans them, finds one by name and
 * stores them as line-based text. The roster constructor is the one gate for every list: Parse
 * collects raw lists and passes them through it, so stored text gets the same cleaning as lists
 * built in code.
 */
namespace WinterdienstProtokoll.Core.Alerting;

public sealed record AlertList
{
    public required string Name { get; init; }
    public IReadOnlyList<AlertContact> Contacts { get; init; } = [];

    /// Nur was wirklich erreichbar ist — inaktive und lückenhafte fallen heraus.
    public IReadOnlyList<AlertContact> Callable => [.. Contacts.Where(c => c.IsActive && c.IsUsable)];
}

/// Alle Räumkommandos des Betriebs. Mehrere, weil verschiedene Hilfsmittel
/// verschiedene Leute brauchen; dazu etwa die Rufbereitschaft.
public sealed class AlertRoster
{
    public const string DefaultListName = "Räumkommando";

    public AlertRoster(IEnumerable<AlertList> lists)
    {
        ArgumentNullException.ThrowIfNull(lists);

        var bereinigt = new List<AlertList>();
        var gesehen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var liste in lists)
        {
            var name = AlertContact.Clean(liste.Name);
            // A list whose cleaned name is empty is dropped. For names that match
            // case-insensitively after cleaning, only the first is kept: "Streuer" followed by
            // "streuer " keeps the first.
            if (name.Length == 0 || !gesehen.Add(name)) continue;
            // Normalizing strips '|' and line breaks from every contact field. Contacts with an
            // empty name are removed here, while a short phone number is kept and only filtered
            // out by Callable.
            bereinigt.Add(liste with
            {
                Name = name,
                Contacts = [.. liste.Contacts.Select(c => c.Normalized()).Where(c => c.Name.Length > 0)],
            });
        }
        Lists = bereinigt;
    }

    public IReadOnlyList<AlertList> Lists { get; }
    public bool IsEmpty => Lists.Count == 0;

    /// <summary>
    /// The query is cleaned like the stored names, so " räumkommando " finds "Räumkommando".
    /// </summary>
    public AlertList? Find(string name)
        => Lists.FirstOrDefault(l => string.Equals(l.Name, AlertContact.Clean(name), StringComparison.OrdinalIgnoreCase));

    /// «L|Name\nK|Name|Rolle|Rufnummer|aktiv»
    public string Serialize()
    {
        var builder = new System.Text.StringBuilder();
        foreach (var liste in Lists)
        {
            // Values are written without escaping, because the constructor has already removed '|'
            // and line breaks.
            builder.Append("L|").Append(liste.Name).Append('\n');
            foreach (var c in liste.Contacts)
                builder.Append("K|").Append(c.Name).Append('|').Append(c.Role)
                    .Append('|').Append(c.PhoneNumber).Append('|').Append(c.IsActive ? '1' : '0').Append('\n');
        }
        return builder.ToString();
    }

    public static AlertRoster Parse(string? stored)
    {
        if (string.IsNullOrWhiteSpace(stored)) return Empty;
        var lists = new List<AlertList>();
        var name = string.Empty;
        var contacts = new List<AlertContact>();
        // A pending list is added only if it has a name. After an "L|" line without a name, the
        // following contacts are dropped, because the "K" case requires a name.
        void Close() { if (name.Length > 0) lists.Add(new AlertList { Name = name, Contacts = contacts }); }

        foreach (var line in stored.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = line.Split('|');
            // Unknown tags and "K" lines with fewer than four fields are skipped silently.
            switch (parts[0])
            {
                case "L":
                    Close();
                    name = parts.Length > 1 ? parts[1] : string.Empty;
                    contacts = [];
                    break;
                case "K" when parts.Length >= 4 && name.Length > 0:
                    contacts.Add(new AlertContact
                    {
                        Name = parts[1],
                        Role = parts[2],
                        PhoneNumber = parts[3],
                        IsActive = parts.Length < 5 || parts[4].Trim() != "0",
                    });
                    break;
            }
        }
        // Closes the last list, since no further "L" line triggers it.
        Close();
        // The constructor then normalizes the parsed values and removes duplicate names.
        return new AlertRoster(lists);
    }

    public static AlertRoster Empty { get; } = new([]);
}
