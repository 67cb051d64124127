/*
 * Serialises ledger saves onto one background chain of tasks and coalesces bursts, so only the
 * newest queued Save is written. After the write it commits that save's attachments and reports
 * failures to the UI thread through the caller's onError. Enqueue records the latest Save under
 * gate and queues work through Run, and that work compares against pending under the same lock.
 */
using Core = LanraVia.Core;

namespace LanraVia.Infrastructure;

public sealed class DiskWriter
{
    private readonly object gate = new();
    /// <summary>
    /// Last task in the chain; each Run appends after it, so work items run one at a time in queue
    /// order.
    /// </summary>
    private Task tail = Task.CompletedTask;
    /// <summary>
    /// Newest Save not yet written; the task that writes it clears it.
    /// </summary>
    private Save pending;

    public void Enqueue(Save save, Action<string> onError)
    {
        lock (gate)
        {
            pending = save;
        }

        Run(() =>
        {
            bool saved;

            try
            {
                lock (gate)
                {
                    // Coalescing: if saves A and B are both enqueued before A's task runs, A's
                    // task finds pending is B and skips the write as superseded, and B's task does
                    // the only write.
                    if (ReferenceEquals(pending, save))
                    {
                        pending = null;
                        // The write runs inside the lock, so a concurrent Enqueue or Run waits
                        // until it finishes.
                        saved = save.Store.SaveUnlessChangedElsewhere(save.Ledger, unsaved: save.UnsavedAttachments, reconcileWith: save.AttachmentStore, now: save.Date);
                    }
                    else
                    {
                        saved = true;
                    }
                }
            }
            catch (Exception exception)
            {
                var message = exception.InnerException?.Message ?? exception.Message;
                Core.Sentry.Log.Shared.Error(Core.SentryCategory.Storage, "La scrittura della ledger su disco non è riuscita: " + message, exception.ToString());
                // Invoke marshals onError to the UI thread and waits for it; with no running
                // application the callback is skipped.
                App.Current?.Dispatcher.Invoke(() => onError(message));
                return;
            }

            if (!saved)
            {
                const string message = "Il file dei movimenti è cambiato dall'esterno, quindi non è stato sovrascritto.";
                Core.Sentry.Log.Shared.Warning(Core.SentryCategory.Storage, message);
                App.Current?.Dispatcher.Invoke(() => onError(message));
                return;
            }

            // Attachments are committed only after the ledger write succeeds or is superseded, so
            // a rejected ledger never commits files it references. Without a store that may be
            // touched (see LedgerViewModel.AttachmentCleanup) they stay where they are.
            if (save.AttachmentStore is null) return;
            foreach (var attachment in save.Ledger.Transactions.SelectMany(item => item.Attachments))
            {
                // A file that cannot be moved is logged and left pending, reported below with the
                // other missing ones, and the rest are still committed.
                try
                {
                    save.AttachmentStore.Commit(attachment.Id);
                }
                catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
                {
                    Core.Sentry.Log.Shared.Warning(Core.SentryCategory.Storage, "Un file allegato non è stato confermato: " + exception.Message, exception.ToString());
                }
            }

            // Checked after all commit attempts, so every attachment the store does not report as
            // existing, whatever the cause, is listed in a single warning.
            var missing = save.Ledger.Transactions.SelectMany(item => item.Attachments)
                .Where(item => !save.AttachmentStore.Exists(item.Id)).Select(item => item.Id).ToArray();
            if (missing.Length > 0)
            {
                const string message = "Alcuni file allegati non sono stati confermati.";
                Core.Sentry.Log.Shared.Warning(Core.SentryCategory.Storage, message,
                    $"File POSIX mancanti dopo l'invio in background: {string.Join(", ", missing)}");
                App.Current?.Dispatcher.Invoke(() => onError(message));
            }
        });
    }

    public void Run(Action work)
    {
        lock (gate)
        {
            // ContinueWith with no options also runs after a faulted predecessor, so one failed
            // save does not stop the saves queued after it.
            tail = tail.ContinueWith(_ => work(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// Aspetta che tutte le operazioni accodate abbiano finito.
    public void WaitUntilDone()
    {
        Task remaining;
        lock (gate)
        {
            remaining = tail;
        }
        try
        {
            // A faulted task rethrows as AggregateException on Wait, which is swallowed so waiting
            // never throws.
            remaining.Wait();
        }
        catch (AggregateException) { }
    }

    public sealed record Save(Core.Ledger Ledger, Core.LedgerStore Store, Core.AttachmentStore? AttachmentStore, IReadOnlyList<Core.Attachment> UnsavedAttachments)
    {
        /// <summary>
        /// Captured when the Save is created, not when the write runs, so a save that waits in the
        /// queue still uses its enqueue time.
        /// </summary>
        public DateTime Date { get; } = DateTime.Now;
    }
}
