using System.Text;

namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Der Dateiname einer Tour: <c>{Praefix}_{Strecke}_{Startzeit}.csv</c>.
/// </summary>
public static class ProtocolFileName
{
  /// <summary>
  /// Every name this class builds ends with this extension.
  /// </summary>
  public const string Extension = ".csv";

  /// <summary>Praefix der Alarmierungsprotokolle.</summary>
  public const string AlertPrefix = "Alarmierung_";

  /// <summary>Praefix je Protokollart.</summary>
  public static string PrefixFor(ProtocolKind kind) =>
    kind == ProtocolKind.Kontrollfahrt ? "Kontrollfahrt" : "Strecke";

  /// <summary>Ob der Dateiname mit dem Alarmierungs-Praefix beginnt.</summary>
  public static bool IsAlertProtocol(string path)
  {
    string name = Path.GetFileName(path);
    // Only the file name is checked, not the directory part. The comparison is ordinal, so it is
    // case-sensitive.
    return name.StartsWith(AlertPrefix, StringComparison.Ordinal);
  }

  /// <summary>
  /// Die Startzeit wird mit ihrem eigenen Offset als <c>yyyyMMdd_HHmm</c> geschrieben.
  /// Ohne verwertbaren Streckennamen entfaellt dieser Teil.
  /// </summary>
  public static string For(string route, DateTimeOffset startedAt,
    ProtocolKind kind = ProtocolKind.Winterdienst)
  {
    string name = Sanitize(route);
    // The time is written in the offset it was given, not converted to UTC. For example,
    // 06:30+01:00 becomes "20240105_0630".
    string time = startedAt.ToString("yyyyMMdd_HHmm", System.Globalization.CultureInfo.InvariantCulture);

    // Without a usable route name there is no double underscore, for example
    // "Strecke_20240105_0630.csv".
    return name.Length > 0
      ? $"{PrefixFor(kind)}_{name}_{time}{Extension}"
      : $"{PrefixFor(kind)}_{time}{Extension}";
  }

  /// <summary>
  /// Laesst nur ASCII-Buchstaben und -Ziffern stehen. Umlaute und ß werden umschrieben,
  /// andere Buchstaben mit Akzent auf ihren Grundbuchstaben reduziert.
  /// </summary>
  internal static string Sanitize(string value)
  {
    // Everything is removed, spaces and punctuation included. For example, "Straße Nord" becomes
    // "StrasseNord".
    if (string.IsNullOrWhiteSpace(value))
      return string.Empty;

    var sb = new StringBuilder(value.Length);
    string trimmed = value.Trim();

    for (int i = 0; i < trimmed.Length; i++)
    {
      char c = trimmed[i];
      // Umlauts and ß are mapped before the general rule, which would otherwise reduce them to a
      // single base letter.
      if (c == 'ä')
      {
        sb.Append("ae");
        continue;
      }

      if (c == 'ö')
      {
        sb.Append("oe");
        continue;
      }

      if (c == 'ü')
      {
        sb.Append("ue");
        continue;
      }

      if (c == 'Ä')
      {
        sb.Append("Ae");
        continue;
      }

      if (c == 'Ö')
      {
        sb.Append("Oe");
        continue;
      }

      if (c == 'Ü')
      {
        sb.Append("Ue");
        continue;
      }

      if (c == 'ß')
      {
        sb.Append("ss");
        continue;
      }

      if (char.IsLetterOrDigit(c) && c < 128)
      {
        sb.Append(c);
        continue;
      }

      // Decomposition keeps the ASCII base letter and drops the accent, so "é" becomes "e".
      // Non-Latin letters leave nothing behind.
      if (char.IsLetterOrDigit(c))
      {
        string decomposed = c.ToString().Normalize(NormalizationForm.FormD);
        for (int j = 0; j < decomposed.Length; j++)
        {
          char part = decomposed[j];
          if (part < 128 && char.IsLetterOrDigit(part))
            sb.Append(part);
        }
      }
    }

    return sb.ToString();
  }
}
