/*
 * Renders an AlertRun in two forms: a semicolon CSV with one row per attempt for spreadsheets, and
 * a plain-text summary. Both walk Attempts in stored order, so later rounds follow the first. The
 * file name comes from the start time, with the prefix and extension taken from
 * Recording.ProtocolFileName.
 */
using System.Globalization;

namespace WinterdienstProtokoll.Core.Alerting;

/// CSV, weil jeder Betrieb den Nachweis in Excel sehen will.
public static class AlertProtocol
{
    /// <summary>
    /// The column order must match the order of the Feld calls in Build.
    /// </summary>
    public const string Header = "Zeitstempel;Leiter;Liste;Name;Rolle;Rufnummer_verkuerzt;Ergebnis;Dauer_s;Versuch";

    public static string FileName(DateTimeOffset startedAt) =>
        $"{Recording.ProtocolFileName.AlertPrefix}{startedAt:yyyyMMdd_HHmm}{Recording.ProtocolFileName.Extension}";

    public static string Build(AlertRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var builder = new System.Text.StringBuilder();
        builder.Append(Header).Append("\r\n");
        foreach (var attempt in run.Attempts)
        {
            // An attempt without CalledAt falls back to the run's start time. The duration is cut
            // to whole seconds, so 95.8 s becomes "95", and it stays empty when none was entered.
            // Only the shortened phone number is written.
            builder.Append(string.Join(';',
                Feld((attempt.CalledAt ?? run.StartedAt).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture)),
                Feld(run.Leader),
                Feld(run.List.Name),
                Feld(attempt.Contact.Name),
                Feld(attempt.Contact.Role),
                Feld(attempt.Contact.ShortenedNumber),
                Feld(AlertAttempt.Label(attempt.Outcome)),
                Feld(attempt.Duration is { } d ? ((int)d.TotalSeconds).ToString(CultureInfo.InvariantCulture) : string.Empty),
                Feld(attempt.Round.ToString(CultureInfo.InvariantCulture))));
            builder.Append("\r\n");
        }
        return builder.ToString();
    }

    /// Zusammenfassung im Klartext.
    public static string Describe(AlertRun run)
    {
        ArgumentNullException.ThrowIfNull(run);
        var builder = new System.Text.StringBuilder();
        builder.Append("Alarmierung ").Append(run.List.Name).Append(" am ")
            .Append(run.StartedAt.ToString("dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("de-DE")))
            .Append(" Uhr durch ").Append(run.Leader.Length > 0 ? run.Leader : "unbekannt").Append('.').Append("\r\n").Append("\r\n");
        builder.Append("Erreicht: ").Append(run.ReachedCount)
            .Append(" · Nicht erreicht: ").Append(run.NotReachedCount)
            .Append(" · Offen: ").Append(run.OpenCount).Append("\r\n").Append("\r\n");
        foreach (var attempt in run.Attempts)
        {
            // An attempt with no recorded time gets a blank "  :  " placeholder, which keeps the
            // rows aligned.
            builder.Append(attempt.CalledAt?.ToString("HH:mm") ?? "  :  ")
                .Append("  ").Append(attempt.Contact.Display)
                .Append(" — ").Append(AlertAttempt.Label(attempt.Outcome));
            // Only repeat calls are marked, so first-round rows stay short.
            if (attempt.Round > 1) builder.Append(" (Versuch ").Append(attempt.Round).Append(')');
            builder.Append("\r\n");
        }
        return builder.ToString();
    }

    /// <summary>
    /// A value is quoted only when it contains ';' or '"', and inner quotes are doubled: a"b;c
    /// becomes "a""b;c".
    /// </summary>
    private static string Feld(string value)
    {
        var sicher = Recording.CsvProtocol.GuardFormula(value);
        if (!sicher.Contains(';') && !sicher.Contains('"')) return sicher;
        return "\"" + sicher.Replace("\"", "\"\"") + "\"";
    }
}
