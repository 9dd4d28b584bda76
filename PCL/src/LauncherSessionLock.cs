/*
 * Wraps a startup session lease: TryAcquire returns null when the lease cannot be taken within
 * Timeout, and disposing the wrapper releases the lease.
 */
namespace PCL;
internal sealed class LauncherSessionLock : IDisposable
{
    private readonly PCLCS.Startup.LauncherSessionLease Native;
    private LauncherSessionLock(PCLCS.Startup.LauncherSessionLease Lease) => Native = Lease;
    internal static LauncherSessionLock TryAcquire(IEnumerable<string> Names, int Timeout) =>
        PCLCS.Startup.LauncherSessionLease.TryAcquire(Names, Timeout) is { } Lease ?
        new LauncherSessionLock(Lease) : null;
    public void Dispose() => Native.Dispose();
}
