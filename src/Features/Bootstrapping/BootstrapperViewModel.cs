/*
 * Drives one bootstrapping flow at a time and publishes its snapshots through the bindable
 * Snapshot property. Start makes a cancellation source, resets to the initial snapshot and
 * launches RunAsync without awaiting it. The flow reports through a Progress callback, and an
 * unexpected exception becomes a failed snapshot. _run marks the current run, so Restart and
 * Dispose cancel it, and a finished run clears the running flag only if it is still current.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using dotnet_codex_bootstrapper.Services;

namespace dotnet_codex_bootstrapper.Features.Bootstrapping;

/// <summary>
/// Runs one simulated bootstrapping flow and exposes immutable states to XAML.
/// </summary>
public sealed class BootstrapperViewModel : INotifyPropertyChanged, IDisposable
{
    private readonly Func<IBootstrapperFlow> _createFlow;
    private CancellationTokenSource? _run;
    private BootstrapperSnapshot _snapshot = BootstrapperSnapshot.Initial;
    private bool _isRunning;
    private bool _disposed;

    public BootstrapperViewModel(Func<IBootstrapperFlow> CreateFlow) => _createFlow = CreateFlow;

    public event PropertyChangedEventHandler? PropertyChanged;

    public BootstrapperSnapshot Snapshot { get => _snapshot; private set { _snapshot = value; Raise(); } }
    /// <summary>
    /// Raises only on a real change, while Snapshot raises on every assignment.
    /// </summary>
    public bool IsRunning { get => _isRunning; private set { if (_isRunning == value) return; _isRunning = value; Raise(); } }

    /// <summary>
    /// After disposal, late reports are dropped.
    /// </summary>
    public void Apply(BootstrapperSnapshot Next)
    {
        if (!_disposed)
            Snapshot = Next;
    }

    public bool Start()
    {
        if (_disposed || IsRunning)
            return false;

        var run = _run = new CancellationTokenSource();
        IsRunning = true;
        Snapshot = BootstrapperSnapshot.Initial;
        // Not awaited, so Start returns while the flow runs; RunAsync resets IsRunning itself when
        // done.
        _ = RunAsync(run);
        return true;
    }

    public void Cancel() => _run?.Cancel();

    public bool Restart()
    {
        // Clearing _run before Start means the old run's finally block sees a different source and
        // leaves the new run's state alone.
        _run?.Cancel();
        _run = null;
        IsRunning = false;
        return Start();
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        _run?.Cancel();
    }

    private async Task RunAsync(CancellationTokenSource Source)
    {
        var token = Source.Token;
        try
        {
            var progress = new Progress<BootstrapperSnapshot>(Next =>
            {
                // Reports arriving after cancellation are dropped, so a cancelled run cannot
                // overwrite its successor's snapshot.
                if (!token.IsCancellationRequested) Apply(Next);
            });

            await _createFlow().RunAsync(progress, token);
        }
        catch (OperationCanceledException)
        {
            DemoLog.Write("Run cancelled");
        }
        catch (Exception Ex)
        {
            DemoLog.Write("Run failed: " + Ex.Message);
            // A failure after cancellation is only logged, not shown.
            if (!token.IsCancellationRequested)
            {
                Apply(BootstrapperSnapshot.Initial with
                {
                    Title = "Something went wrong",
                    Description = "The simulation stopped unexpectedly.",
                    Outcome = BootstrapperOutcome.Failed,
                    Operation = "Stopped",
                    Footer = "Simulated run ended"
                });
            }
        }
        finally
        {
            // Only the current run may clear IsRunning; a run replaced by Restart skips this.
            if (ReferenceEquals(_run, Source))
            {
                _run = null;
                IsRunning = false;
            }

            Source.Dispose();
        }
    }

    private void Raise([CallerMemberName] string? Name = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(Name));
}
