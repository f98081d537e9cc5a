namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Der Geraetespeicher der eingegebenen Fahrerkennungen.
///
/// Rein und ohne Platform-Abhaengigkeit.
/// </summary>
public sealed class DriverIdCatalog
{
  /// <summary>
  /// This control character is used as the stored list separator. Clean replaces it in every ID so
  /// that Serialize and Parse round-trip.
  /// </summary>
  private const char Separator = '\u001F';

  public DriverIdCatalog(IEnumerable<string> ids)
  {
    ArgumentNullException.ThrowIfNull(ids);

    // IDs are compared ignoring case, and the first spelling seen is kept. IDs shorter than three
    // characters after cleaning are dropped.
    var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    var kept = new List<string>();

    foreach (string id in ids.Select(Clean))
    {
      if (IsValid(id) && seen.Add(id))
        kept.Add(id);
    }

    All = kept;
  }

  /// <summary>In der Reihenfolge der Aufnahme, ohne Doppelte.</summary>
  public IReadOnlyList<string> All { get; }

  public bool IsEmpty => All.Count == 0;

  /// <summary>Gross-/Kleinschreibung egal: «vw-dr-1» ist dieselbe Kennung wie «VW-DR-1».</summary>
  public bool Contains(string id)
  {
    // An ID that is empty after cleaning is never found.
    string cleaned = Clean(id);

    return cleaned.Length > 0 && All.Contains(cleaned, StringComparer.OrdinalIgnoreCase);
  }

  /// <summary>Die Kennung hinten an; steht sie schon im Katalog, bleibt sie an ihrer Stelle.</summary>
  public DriverIdCatalog With(string id)
  {
    // The new ID goes last. The constructor then drops it if it is a duplicate or too short, so
    // the catalog can come back unchanged.
    var ids = new string[1 + All.Count];

    int n = 0;
    foreach (string kept in All)
    {
      ids[n] = kept;
      n++;
    }

    // n equals All.Count here, so this is the last slot.
    ids[n] = Clean(id);

    return new DriverIdCatalog(ids);
  }

  /// <summary>Ohne diese Kennung.</summary>
  public DriverIdCatalog Without(string id)
  {
    // Cleaning and case-insensitive comparison match how IDs are stored, so " vw-dr-1 " removes
    // "VW-DR-1".
    string weg = Clean(id);
    var kept = new List<string>();
    kept.AddRange(All.Where(k => !string.Equals(k, weg, StringComparison.OrdinalIgnoreCase)));

    return new DriverIdCatalog(kept);
  }

  /// <summary>
  /// Drei Zeichen sind mindestens noetig.
  /// </summary>
  public static bool IsValid(string id) => Clean(id).Length >= 3;

  /// <summary>
  /// Trennzeichen und Zeilenumbrueche werden zu Leerzeichen, vorn und hinten wird gekuerzt.
  /// </summary>
  public static string Clean(string? value) =>
    (value ?? string.Empty).Replace(Separator, ' ').Replace('\r', ' ').Replace('\n', ' ').Trim();

  /// <summary>
  /// Als ein Textfeld, getrennt durch ein Steuerzeichen, das in keiner Kennung vorkommt.
  /// </summary>
  public string Serialize()
  {
    var builder = new System.Text.StringBuilder();

    foreach (string id in All)
    {
      // The separator goes only between IDs, so an empty catalog gives an empty string.
      if (builder.Length > 0)
        builder.Append(Separator);

      builder.Append(id);
    }

    return builder.ToString();
  }

  /// <summary>Liest <see cref="Serialize"/> zurueck. Leer ergibt den leeren Katalog.</summary>
  public static DriverIdCatalog Parse(string? stored)
  {
    // RemoveEmptyEntries skips empty pieces, and the constructor cleans, deduplicates and
    // validates the stored IDs again.
    return string.IsNullOrWhiteSpace(stored)
      ? Empty
      : new DriverIdCatalog(stored.Split(Separator, StringSplitOptions.RemoveEmptyEntries));
  }

  public static DriverIdCatalog Empty { get; } = new([]);
}
