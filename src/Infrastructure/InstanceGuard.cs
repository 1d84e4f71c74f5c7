using System.Diagnostics.CodeAnalysis;

namespace dotnet_codex_bootstrapper.Infrastructure;

/// <summary>Holds a named mutex so that only one bootstrapper runs at a time.</summary>
public sealed class InstanceGuard : IDisposable
{
    private readonly Mutex Held;
    private bool Disposed;

    private InstanceGuard(Mutex Held) => this.Held = Held;

    /// <summary>A mutex abandoned by a process that died counts as acquired.</summary>
    public static bool TryAcquire(string Name, TimeSpan Wait, [NotNullWhen(true)] out InstanceGuard? Guard)
    {
        Mutex Candidate = new(false, Name);
        bool Owned;
        try
        {
            Owned = Candidate.WaitOne(Wait);
        }
        catch (AbandonedMutexException)
        {
            Owned = true;
        }

        if (!Owned)
        {
            Candidate.Dispose();
            Guard = null;
            return false;
        }

        Guard = new InstanceGuard(Candidate);
        return true;
    }

    /// <summary>Releases the mutex; call it on the thread that acquired it.</summary>
    public void Dispose()
    {
        if (Disposed)
            return;

        Disposed = true;
        Held.ReleaseMutex();
        Held.Dispose();
    }
}
