/*
 * Grants ownership per suffix through a named mutex, and lets later instances wake the owner
 * through a named auto-reset event that a thread-pool wait forwards to the activate callback.
 */
using System;
using System.Threading;

namespace SuperMiner.Desktop;

sealed class DesktopInstance : IDisposable
{
    readonly Mutex mutex;
    readonly EventWaitHandle activation;
    readonly RegisteredWaitHandle listener;
    internal bool IsOwner { get; }

    internal DesktopInstance(string suffix, Action activate)
    {
        activation = new EventWaitHandle(false, EventResetMode.AutoReset,
            @"Local\SuperMiner.Show." + suffix);
        // The mutex is requested as initially owned, so the out flag is true only for the creator.
        // Only the owner registers the listener.
        mutex = new Mutex(true, @"Local\SuperMiner.Desktop." + suffix, out var owner);
        IsOwner = owner;
        if (IsOwner)
            listener = ThreadPool.RegisterWaitForSingleObject(activation,
                (_, _) => activate(), null, Timeout.Infinite, false);
    }

    internal void Activate() => activation.Set();
    public void Dispose()
    {
        listener?.Unregister(null);
        activation.Dispose();
        // ReleaseMutex must run on the acquiring thread, so Dispose belongs on the constructing
        // thread.
        if (IsOwner) mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
