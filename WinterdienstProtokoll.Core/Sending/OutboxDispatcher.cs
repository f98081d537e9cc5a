using System;
using System.Threading;
using System.Threading.Tasks;
using WinterdienstProtokoll.Core.Recording;

namespace WinterdienstProtokoll.Core.Sending;

/// <summary>
/// Leert den Ausgang. Jeder Fall steht einmal im Ausgang und geht heraus, sobald der Server antwortet. Was beim Senden
/// scheitert, bleibt im Ausgang und versucht es beim nächsten Mal erneut.
/// </summary>
public sealed class OutboxDispatcher
{
    private readonly ProtocolStorage _storage;
    private readonly IProtocolSender _sender;

    /// <summary>
    /// Eine Leerung nach der anderen. Mehrere Aufrufer können dieselbe Leerung anfordern, ohne einander zu sehen; liefen sie
    /// parallel, könnte dasselbe Protokoll doppelt gesendet werden.
    /// </summary>
    private readonly SemaphoreSlim _gate;

    public OutboxDispatcher(ProtocolStorage storage, IProtocolSender sender)
    {
        _storage = storage;
        _sender = sender;
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Sendet, was im Ausgang liegt, in der Reihenfolge des Eingangs. Der erste Fehler beendet den Lauf; das nicht gesendete
    /// Protokoll bleibt für den nächsten Durchlauf liegen.
    /// </summary>
    public async Task<DispatchReport> FlushAsync(MailSettings settings, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);

        // Waiting honours cancellation; if cancelled here, the semaphore was never taken and the
        // finally is not reached.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var sent = 0;
            var skipped = 0;
            string? error = null;

            // The listing is read once at the start; files added during the run wait for the next
            // flush.
            foreach (var path in _storage.PendingProtocols())
            {
                // Cancellation between items throws out of the loop. The already sent files stay
                // marked, and no report is returned.
                cancellationToken.ThrowIfCancellationRequested();

                ProtocolSummary protocol;
                try
                {
                    // A file that cannot be read is counted as skipped and left in place, so it is
                    // listed again on every run.
                    protocol = ProtocolSummary.Read(path);
                }
                catch (Exception)
                {
                    // Eine beschädigte Ablage blockiert nicht den Rest des Ausgangs und verschwindet nicht still.
                    skipped++;
                    continue;
                }

                try
                {
                    await _sender.SendAsync(settings, protocol, cancellationToken).ConfigureAwait(false);
                    // Erst nach dem Erfolg wird die Datei als gesendet markiert. Scheitert schon das, bleibt ein gesendeter
                    // Vorgang im Ausgang und würde beim nächsten Durchlauf noch einmal rausgehen.
                    _storage.MarkAsSent(path);
                    sent++;
                }
                catch (Exception exception)
                {
                    // Only the first error is kept; stopping here preserves the order, so later
                    // protocols never overtake a failed one.
                    error = exception.Message;
                    break;
                }
            }

            // Remaining is counted afresh and includes unreadable files and anything not reached
            // after the break.
            return new DispatchReport(sent, _storage.PendingProtocols().Count, error, skipped);
        }
        finally
        {
            _gate.Release();
        }
    }
}

/// <summary>
/// Ergebnis einer Leerung: gesendete und verbliebene Protokolle sowie die Meldung des ersten Fehlers.
/// </summary>
/// <param name="Skipped">
/// Im Ausgang liegende Vorgangsdateien, die sich nicht lesen lassen: die Anzahl, ohne die der Durchlauf so gewirkt hätte, als wäre
/// der Ausgang leer.
/// </param>
public sealed record DispatchReport(int Sent, int Remaining, string? Error, int Skipped)
{
    public bool Succeeded => Error is null;
}
