using System;
using System.Collections.Generic;
using System.Linq;

namespace WinterdienstProtokoll.Core.Sending;

/// <summary>
/// Ein bekannter Postausgangsanbieter. Sie bündelt Servername, Port und die passende Anmeldeform, damit der Bearbeiter nur
/// Adresse und Kennwort eintragen muss. Anbieter auswählen füllt die drei Felder vor.
/// </summary>
public sealed record MailProvider(string Name, string Host, int Port, SmtpSecurity Security, string Hinweis = "");

/// <summary>
/// Die bekannten Anbieter. Die Liste ist absichtlich kurz: wer
/// einen Anbieter wählt, der sie nicht nennt, muss ihn von Hand eintragen, denn eine längere Liste mit falschen Ports wäre
/// gefährlicher als eine ehrliche.
/// </summary>
public static class MailProviders
{
    /// <summary>Eigener Server wurde gewählt (der erste Eintrag der Liste). Die Felder bleiben offen.</summary>
    public static MailProvider Custom => All[0];

    /// <summary>Der Anbieter zu einem gespeicherten Servernamen, sonst „Eigener Server“.</summary>
    public static MailProvider ForHost(string? host)
    {
        // Null, empty or whitespace-only hosts map to the custom entry, so a fresh account opens
        // with the fields left free.
        if (string.IsNullOrWhiteSpace(host)) return Custom;
        // Stored hosts may carry surrounding spaces; trimming lets " smtp.gmx.net " still match,
        // and the comparison ignores case.
        var gesucht = host.Trim();
        // An unknown host falls back to the custom entry instead of failing, so hand-entered
        // servers keep their values. The custom entry's empty host never matches, because blank
        // input returned earlier.
        return All.FirstOrDefault(anbieter => string.Equals(anbieter.Host, gesucht, StringComparison.OrdinalIgnoreCase)) ?? Custom;
    }

    /// <summary>Eigener Server zuerst, dann die Anbieter. Die Startzeile ist der Eigene; Hosts und Ports sind Voreinträge zum
    /// Prüfen, keine Gewähr.</summary>
    public static IReadOnlyList<MailProvider> All { get; } =
    [
        new("Eigener Server (von Hand eintragen)", "", 587, SmtpSecurity.StartTls,
            "Bei einem Exchange vor Ort nennt die IT Servername und Port. Üblich sind 587 mit STARTTLS."),

        new("GMX", "mail.gmx.net", 587, SmtpSecurity.StartTls,
            "GMX verlangt, dass der Versand über fremde Programme im Postfach zuerst freigeschaltet wird."),

        new("Web.de", "smtp.web.de", 587, SmtpSecurity.StartTls,
            "Web.de verlangt, dass der Versand über fremde Programme im Postfach zuerst freigeschaltet wird."),

        new("Telekom / T-Online", "securesmtp.t-online.de", 587, SmtpSecurity.StartTls,
            "Anzumelden ist mit der vollständigen E-Mail-Adresse und dem Passwort für E-Mail-Programme, nicht mit dem Telekom-Kennwort."),

        new("IONOS / 1&1", "smtp.ionos.de", 587, SmtpSecurity.StartTls, ""),

        new("Gmail", "smtp.gmail.com", 587, SmtpSecurity.StartTls,
            "Gmail nimmt das Kontokennwort nicht an. Nötig ist ein App-Passwort, und das gibt es nur bei eingeschalteter Zwei-Faktor-Anmeldung."),

        new("Microsoft 365", "smtp.office365.com", 587, SmtpSecurity.StartTls,
            "Microsoft 365 hat den SMTP-Versand für Postfächer ab Werk abgeschaltet. Der Administrator muss ihn für dieses eine Postfach freigeben."),
    ];
}
