/*
 * Uses a named mutex to hold the single-instance claim, and a named auto-reset event through which
 * a later launch signals the running one.
 */
namespace LanraVia.Infrastructure;

/// Istanza singola per utente: un secondo avvio consegna la richiesta al primo invece di aprire un'altra finestra.
public sealed class SingleInstance : IDisposable
{
    private static readonly string Name = @"LanraVia-AlveNix-" + Environment.UserName;
    private readonly Mutex mutex;
    private readonly EventWaitHandle showRequest;
    private RegisteredWaitHandle registration;

    private SingleInstance(Mutex mutex, EventWaitHandle showRequest)
    {
        this.mutex = mutex;
        this.showRequest = showRequest;
    }

    public static SingleInstance Acquire(TimeSpan wait)
    {
        // The Local\ prefix scopes both names to the current session.
        var mutex = new Mutex(false, @"Local\" + Name);
        var request = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + Name + "-mostra");

        bool acquired;
        try
        {
            acquired = mutex.WaitOne(wait);
        }
        catch (AbandonedMutexException)
        {
            // An abandoned mutex means its owner exited without releasing it; ownership passes to
            // this thread, so it counts as acquired.
            acquired = true;
        }

        if (acquired) return new SingleInstance(mutex, request);

        request.Set();
        request.Dispose();
        mutex.Dispose();
        return null;
    }

    public void OnShowRequest(Action action)
    {
        // The callback runs on a thread-pool thread, not the UI thread, and with no timeout it
        // fires on every Set until Dispose.
        registration = ThreadPool.RegisterWaitForSingleObject(showRequest, (_, _) => action(), null, -1, false);
    }

    public void Dispose()
    {
        registration?.Unregister(null);
        // ReleaseMutex throws ApplicationException when the calling thread does not own the mutex;
        // that case is ignored.
        try { mutex.ReleaseMutex(); }
        catch (ApplicationException) { }
        mutex.Dispose();
        showRequest.Dispose();
    }
}
