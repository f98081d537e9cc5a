using System.Globalization;
using Zenvetec.Licensing;

namespace WinterdienstProtokoll.Core.Licensing;

/// <summary>
/// Bewertet den lokalen Lizenz-/Testzustand — frei von <c>Preferences</c> und Kontrollen und
/// dadurch testbar. Der Host übergibt Token und Zeitstempel; die Entscheidung trifft diese Klasse.
/// </summary>
/// <remarks>
/// Eine Lizenzdatei ohne gültige Signatur gegen den festen Satz mitgelieferter Schlüssel bleibt
/// ohne Wirkung.
/// </remarks>
public static class LicenseCheck
{
    /// <summary>Nachfrist nach <em>Ablauf</em> der Lizenz.</summary>
    public static readonly TimeSpan GraceWindow = TimeSpan.FromDays(30);

    /// <summary>Vorwarnzeit vor dem Ablauf der <em>Lizenz</em>.</summary>
    public static readonly TimeSpan WarningWindow = TimeSpan.FromDays(30);

    /// <summary>Vorwarnzeit vor dem Ablauf des <em>Testzeitraums</em>.</summary>
    public static readonly TimeSpan TrialWarningWindow = TimeSpan.FromDays(3);

    /// <summary>Kultur für die Datumsangaben in den Meldungen.</summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");

    /// <summary>
    /// Bewertet den Lizenzzustand zum Zeitpunkt <paramref name="now"/>. Ohne Lizenz entscheidet
    /// der hinterlegte Testzeitraum.
    /// </summary>
    /// <param name="token">Zenvetec-Lizenztoken; leer oder <c>null</c> = keine Lizenz vorhanden.</param>
    /// <param name="now">Aktuelle Zeit (im Aufrufer gesetzt; Tests setzen sie selbst).</param>
    /// <param name="trial">Lokal hinterlegter, geprüfter Testzeitraum — wird nur ohne Lizenz ausgewertet.</param>
    /// <param name="keys">
    /// Vertrauenswürdige Schlüssel. <c>null</c> = die mitgelieferten Produktionsschlüssel.
    /// </param>
    public static LicenseStatus Evaluate(
        string? token, DateTimeOffset now, TrialGrant? trial = null, ITrustedSigningKeys? keys = null)
    {
        // Blank or whitespace-only tokens count as no licence at all, so the stored trial period
        // decides instead of an Invalid state.
        if (string.IsNullOrWhiteSpace(token))
        {
            return OhneLizenz(now, trial);
        }

        // The token is trimmed before verification, so stray whitespace or a trailing newline from
        // a pasted key or file does not break the signature check.
        LicenseValidationResult result = new LicenseTokenVerifier(
            keys ?? new ZenvetecSigningKeys(),
            "winterdienst").Verify(token.Trim());

        // A valid result without a payload is also treated as invalid; only a verified payload
        // ever yields customer or expiry data.
        if (!result.IsValid || result.Payload is not { } payload)
        {
            // Fail-safe: was nicht verifiziert ist, gilt nicht.
            return new LicenseStatus
            {
                State = LicenseState.Invalid,
                Message = $"Die hinterlegte Lizenz ist nicht gültig: {result.FailureReason}",
            };
        }

        // Any non-blank fingerprint rejects the licence even when its signature is valid, and the
        // status still carries customer and expiry for display.
        if (!string.IsNullOrWhiteSpace(payload.HardwareFingerprint))
        {
            // Diese App kennt keine Hardwarebindung — eine gebundene Lizenz gilt hier nicht.
            return new LicenseStatus
            {
                State = LicenseState.Invalid,
                CustomerName = payload.CustomerName,
                LicenseId = payload.LicenseId,
                ExpiresAt = payload.ExpirationDate,
                Message = "Diese Lizenz ist an bestimmte Hardware gebunden. Zenvetec Winterdienst kennt "
                          + "keine Hardwarebindung — bitte eine gerätefreie Lizenz anfordern.",
            };
        }

        string customer = payload.CustomerName;
        DateTimeOffset expiresAt = payload.ExpirationDate;

        // The comparison is inclusive: at exactly the expiry instant the licence is still Valid,
        // not Grace.
        if (now <= expiresAt)
        {
            return new LicenseStatus
            {
                State = LicenseState.Valid,
                CustomerName = customer,
                LicenseId = payload.LicenseId,
                ExpiresAt = expiresAt,
                Message = $"Lizenziert für {customer}, gültig bis {Datum(expiresAt)}.",
            };
        }

        // Grace runs through expiry plus 30 days inclusive; for example, expiry on 01.03. gives
        // Grace until 31.03. at the same time of day, then Expired.
        if (now <= expiresAt + GraceWindow)
        {
            return new LicenseStatus
            {
                State = LicenseState.Grace,
                CustomerName = customer,
                LicenseId = payload.LicenseId,
                ExpiresAt = expiresAt,
                Message = $"Die Lizenz ist am {Datum(expiresAt)} abgelaufen. Die App arbeitet noch bis "
                          + $"{Datum(expiresAt + GraceWindow)} weiter — bitte jetzt verlängern.",
            };
        }

        return new LicenseStatus
        {
            State = LicenseState.Expired,
            CustomerName = customer,
            LicenseId = payload.LicenseId,
            ExpiresAt = expiresAt,
            Message = $"Die Lizenz ist am {Datum(expiresAt)} abgelaufen und auch die Nachfrist ist vorbei. Eine "
                      + "neue Aufzeichnung lässt sich erst nach der Verlängerung starten.",
        };
    }

    /// <summary>
    /// Bewertung ohne Lizenz, ggf. mit hinterlegtem Testzeitraum.
    /// </summary>
    private static LicenseStatus OhneLizenz(DateTimeOffset now, TrialGrant? trial)
    {
        // Without a verified trial the state is Missing, not TrialExpired; the host passes null
        // whenever TrialCheck rejected the token.
        if (trial is null)
        {
            return new LicenseStatus
            {
                State = LicenseState.Missing,
                Message = "Diese App ist noch nicht lizenziert. Für einen Testzeitraum braucht das Gerät einmalig "
                          + "Netz — danach läuft er auch ohne. Eine Lizenz lässt sich jederzeit ohne Netz eintragen, "
                          + "als Datei oder über den Aktivierungsschlüssel.",
            };
        }

        DateTimeOffset expiresAt = trial.ExpiresAt;

        // Inclusive like the licence check, but a trial gets no grace period: one moment past
        // ExpiresAt it is TrialExpired.
        if (now <= expiresAt)
        {
            return new LicenseStatus
            {
                State = LicenseState.Trial,
                ExpiresAt = expiresAt,
                Message = $"Testzeitraum bis {Datum(expiresAt)} — bis dahin steht der volle Umfang offen. Danach "
                          + "lässt sich ohne Lizenz keine neue Fahrt mehr starten.",
            };
        }

        return new LicenseStatus
        {
            State = LicenseState.TrialExpired,
            ExpiresAt = expiresAt,
            Message = $"Der Testzeitraum ist am {Datum(expiresAt)} abgelaufen. Eine neue Aufzeichnung lässt sich erst "
                      + "starten, wenn eine Lizenz eingetragen ist — als Datei oder über den Aktivierungsschlüssel.",
        };
    }

    /// <summary>
    /// Formatting uses the offset stored in the value, so an expiry shortly after midnight UTC can
    /// show a different date than local time would.
    /// </summary>
    private static string Datum(DateTimeOffset moment) => moment.ToString("dd.MM.yyyy", German);
}
