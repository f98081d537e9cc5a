using System.Globalization;
using System.Text;

namespace WinterdienstProtokoll.Core.Recording;

/// <summary>
/// Die Excel-taugliche Abrechnungstabelle.
///
/// Eine CSV-Datei ist kein Bericht, sondern eine Tabelle: eine Zeile je Messpunkt, fuer jede
/// Frage eine eigene Spalte.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item>Das Trennzeichen ist <c>;</c>, weil im deutschen Excel das Komma das
///         Dezimaltrennzeichen ist.</item>
///   <item>Dezimalzahlen werden mit Komma geschrieben (<c>4,2</c>). <see cref="ParseNumber"/>
///         liest Komma und Punkt.</item>
/// </list>
/// <para>
/// <c>Zeitstempel</c> traegt Sekunden und Zeitzone.
/// </para>
/// </remarks>
public static class CsvProtocol
{
  /// <summary>
  /// Semicolon-separated, so a field needs quoting only when it contains this character, a quote or
  /// a line break.
  /// </summary>
  public const char Separator = ';';

  /// <summary>
  /// Die Kopfzeile.
  /// </summary>
  public const string Header =
    "Zeitstempel;Fahrer;Fahrzeug;Strecke;Breitengrad;Laengengrad;Genauigkeit_m;Massnahme;" +
    "Streugut;Menge_g_m2;Witterung;Temperatur_C;Ereignis;Schneehoehe_cm;Fahrbahnzustand;" +
    "Handstreuung_Ort;Streckenbezeichnung;Protokollart;Geraet;Streckenklasse;Standzeit_Takte";

  /// <summary>
  /// Windows-Zeilenende.
  /// </summary>
  public const string NewLine = "\r\n";

  /// <summary>
  /// Die Spaltenindizes der Kopfzeile.
  /// </summary>
  public static class Column
  {
    /// <summary>
    /// These indices must match the position of each name in Header and the field order in
    /// FormatLine. Count is the number of fields in every data row.
    /// </summary>
    public const int Timestamp = 0;
    public const int Driver = 1;
    public const int Vehicle = 2;
    public const int Route = 3;
    public const int Latitude = 4;
    public const int Longitude = 5;
    public const int Accuracy = 6;
    public const int Measure = 7;
    public const int GritType = 8;
    public const int GritAmount = 9;
    public const int Weather = 10;
    public const int Temperature = 11;
    public const int Incident = 12;
    public const int SnowDepth = 13;
    public const int RoadCondition = 14;
    public const int HandSpreadingLocation = 15;
    public const int RouteLabel = 16;
    public const int Kind = 17;
    public const int Equipment = 18;
    public const int RouteClass = 19;
    public const int StandstillTicks = 20;

    public const int Count = 21;
  }

  /// <summary>
  /// These names must be spelled exactly as they appear in Header.
  /// </summary>
  public static class ColumnName
  {
    public const string Timestamp = "Zeitstempel";
    public const string Driver = "Fahrer";
    public const string Vehicle = "Fahrzeug";
    public const string Route = "Strecke";
    public const string Latitude = "Breitengrad";
    public const string Longitude = "Laengengrad";
    public const string Accuracy = "Genauigkeit_m";
    public const string Measure = "Massnahme";
    public const string GritType = "Streugut";
    public const string GritAmount = "Menge_g_m2";
    public const string Weather = "Witterung";
    public const string Temperature = "Temperatur_C";
    public const string Incident = "Ereignis";
    public const string SnowDepth = "Schneehoehe_cm";
    public const string RoadCondition = "Fahrbahnzustand";
    public const string HandSpreadingLocation = "Handstreuung_Ort";
    public const string RouteLabel = "Streckenbezeichnung";
    public const string Kind = "Protokollart";
    public const string Equipment = "Geraet";
    public const string RouteClass = "Streckenklasse";
    public const string StandstillTicks = "Standzeit_Takte";
  }

  /// <summary>
  /// Komma als Dezimaltrennzeichen, ohne Tausendertrennung.
  /// </summary>
  public static NumberFormatInfo NumberFormat { get; } = new()
  {
    NumberDecimalSeparator = ",",
    NumberGroupSeparator = string.Empty,
    NegativeSign = "-",
  };

  /// <summary>
  /// UTF-8 mit Byte-Order-Mark.
  /// </summary>
  public static Encoding FileEncoding { get; } = new UTF8Encoding(true);

  /// <summary>
  /// Formelzeichen am Zellanfang: <c>= + - @</c>. Ein Feld, das damit beginnt, bekommt einen
  /// Apostroph vorangestellt, damit ein Tabellenprogramm es als Text und nicht als Formel liest.
  /// </summary>
  private const string FormelZeichen = "=+-@";

  /// <summary>Neutralisiert ein mit Formelzeichen beginnendes Feld vor der Zelle.</summary>
  internal static string GuardFormula(string field)
  {
    // Example: "=SUM(A1)" becomes "'=SUM(A1)". An empty field or one starting with any other
    // character is returned unchanged.
    return field.Length > 0 && FormelZeichen.Contains(field[0]) ? "'" + field : field;
  }

  /// <summary>Hebt GuardFormula wieder auf.</summary>
  internal static string UnguardFormula(string field)
  {
    // This only strips the apostrophe when a formula character follows it. A lone "'" or "'abc"
    // stays as it is.
    return field.Length > 1 && field[0] == '\'' && FormelZeichen.Contains(field[1])
      ? field[1..]
      : field;
  }

  /// <summary>
  /// Eine Tour als Datei: Kopfzeile, dann eine Zeile je Messpunkt.
  /// </summary>
  public static string Build(IEnumerable<GpsRecord> records)
  {
    // The header is always written, so an empty sequence gives a file with just the header and its
    // line end.
    ArgumentNullException.ThrowIfNull(records);

    var builder = new StringBuilder();
    // Every line, including the last one, ends with CRLF.
    builder.Append(Header).Append(NewLine);

    foreach (var record in records)
      builder.Append(FormatLine(record)).Append(NewLine);

    return builder.ToString();
  }

  /// <summary>Formatiert einen einzelnen Messpunkt.</summary>
  public static string FormatLine(GpsRecord record)
  {
    ArgumentNullException.ThrowIfNull(record);

    // All context fields except the incident are repeated on every row, so each row can be read on
    // its own.
    var context = record.Context;

    // The order here must follow Column and Header. The free-text fields are guarded before
    // quoting, so the apostrophe ends up inside the quotes.
    string[] fields =
    [
      Quote(record.Timestamp.ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)),
      Quote(GuardFormula(context.Driver)),
      Quote(GuardFormula(context.Vehicle)),
      Quote(GuardFormula(context.Route)),
      Quote(Coordinate(record.Latitude)),
      Quote(Coordinate(record.Longitude)),
      Quote(Number(record.AccuracyMeters, "0.0")),
      Quote(Measures.Label(context.Measure)),
      Quote(context.GritType),
      Quote(Number(context.GritAmountGramsPerSquareMeter, "0.#")),
      Quote(context.Weather),
      Quote(Number(context.TemperatureCelsius, "0.#")),
      Quote(GuardFormula(record.Incident ?? string.Empty)),
      Quote(Number(context.SnowDepthCm, "0.#")),
      Quote(context.RoadCondition),
      Quote(GuardFormula(context.HandSpreadingLocation)),
      Quote(GuardFormula(context.RouteLabel)),
      Quote(ProtocolKinds.Label(context.Kind)),
      Quote(context.Equipment),
      Quote(GuardFormula(context.RouteClass)),
      Quote(Whole(record.StandstillTicks))
    ];

    // The separator is placed only between fields, so 21 fields give 20 semicolons and no trailing
    // one.
    return string.Join(Separator, fields);
  }

  /// <summary>
  /// Liest eine CSV-Zeile in Felder. Kleine RFC-4180-Teilmenge: Felder mit Trennzeichen oder
  /// Anfuehrungszeichen stehen in Anfuehrungszeichen, verdoppelte Anfuehrungszeichen stehen fuer eines.
  /// </summary>
  public static string[] ParseLine(string line)
  {
    ArgumentNullException.ThrowIfNull(line);

    var fields = new List<string>();
    var current = new StringBuilder();
    var inQuotes = false;

    // This parser handles one physical line. A quoted field that contains CR/LF must be passed in
    // as a whole, without being split at the line break.
    for (var i = 0; i < line.Length; i++)
    {
      char c = line[i];

      if (inQuotes)
      {
        if (c == '"')
        {
          // A doubled quote inside quotes stands for one literal quote. Skipping the second
          // character keeps it from closing the field.
          if (i + 1 < line.Length && line[i + 1] == '"')
          {
            current.Append('"');
            i++;
          }
          else
          {
            inQuotes = false;
          }
        }
        else
        {
          current.Append(c);
        }
      }
      else if (c == '"' && current.Length == 0)
      {
        inQuotes = true;
      }
      else if (c == Separator)
      {
        fields.Add(current.ToString());
        current.Clear();
      }
      else
      {
        current.Append(c);
      }
    }

    // The last field has no separator after it, so it is added here. An empty line therefore gives
    // one empty field, and "a;" gives two fields.
    fields.Add(current.ToString());
    return [.. fields];
  }

  /// <summary>
  /// Five decimal places with a comma, for example 48.1234567 becomes "48,12346".
  /// </summary>
  private static string Coordinate(double? value) => Number(value, "0.00000");

  private static string Whole(int? value) =>
    value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : string.Empty;

  /// <summary>
  /// A null value gives an empty field. The empty group separator means 1234.5 is written as
  /// "1234,5" with no dot.
  /// </summary>
  private static string Number(double? value, string format) =>
    value.HasValue ? value.Value.ToString(format, NumberFormat) : string.Empty;

  /// <summary>
  /// Liest eine Dezimalzahl in beiden Schreibweisen: erst mit Komma, dann mit Punkt.
  /// </summary>
  public static double? ParseNumber(string value)
  {
    // The comma format is tried first. Because it has no group separator, "4.2" fails here and is
    // then read by the invariant culture as 4.2. A value that neither can read gives null.
    return double.TryParse(value, NumberStyles.Float, NumberFormat, out var d) ||
           double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
      ? d
      : default(double?);
  }

  private static string Quote(string field)
  {
    // An empty field is left without quotes, so a missing value stays an empty cell.
    if (field.Length == 0)
      return field;

    // A line break inside a field also needs quoting, or the row would split into several lines.
    var needsQuoting = field.Contains(Separator) || field.Contains('"') || field.Contains('\r') || field.Contains('\n');

    return needsQuoting ? "\"" + field.Replace("\"", "\"\"") + "\"" : field;
  }
}
