namespace WinterdienstProtokoll.Core.Alerting;

/// Ein Mensch aus dem Räumkommando. <see cref="Role"/> ist bewusst frei —
/// nicht jeder Betrieb nennt einen Fahrer «Fahrzeugführer».
public sealed record AlertContact
{
    public required string Name { get; init; }
    public string Role { get; init; } = string.Empty;
    public required string PhoneNumber { get; init; }
    public bool IsActive { get; init; } = true;

    /// Nur die letzten drei Ziffern — mehr braucht es nicht.
    public string ShortenedNumber
    {
        get
        {
            // Digits only, so "+49 170 123-4567" gives "…567"; three or fewer digits show just "…"
            // three times, never a full short number.
            var ziffern = new string(PhoneNumber.Where(char.IsDigit).ToArray());
            return ziffern.Length > 3 ? "…" + ziffern[^3..] : new('…', 3);
        }
    }

    public string Display
        => Role.Length > 0 ? $"{Name} ({Role})" : Name;

    public AlertContact Normalized() => this with
    {
        Name = Clean(Name),
        Role = Clean(Role),
        PhoneNumber = Clean(PhoneNumber),
    };

    /// <summary>
    /// Needs at least three digits, the same count ShortenedNumber shows.
    /// </summary>
    public bool IsUsable => Name.Trim().Length > 0 && PhoneNumber.Count(char.IsDigit) >= 3;

    /// <summary>
    /// Pipes and line breaks become spaces because the roster store uses '|' between fields and
    /// '\n' between records; null becomes empty.
    /// </summary>
    internal static string Clean(string value) => (value ?? string.Empty)
        .Replace('|', ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();
}
