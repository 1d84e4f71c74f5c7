namespace dotnet_codex_bootstrapper.Services;

using System.Net.Http;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Infrastructure;

/// <summary>
/// Bounded, jittered retries for <b>transient</b> failures only (network, 5xx, 429).
/// Hash mismatches are transient because a re-download may heal a corrupted transfer.
/// Everything else — including permanent 4xx — fails immediately so that a genuinely
/// missing artifact is reported as an update failure instead of hanging the installer.
/// </summary>
public sealed class RetryPolicy
{
    private readonly TimeSpan Base;
    private readonly Func<TimeSpan, CancellationToken, Task> Wait;

    public RetryPolicy(int MaxAttempts = 4, TimeSpan? BaseDelay = null, Func<TimeSpan, CancellationToken, Task>? Delay = null)
    {
        // Values below 1 still allow one attempt, with no retry.
        this.MaxAttempts = Math.Max(1, MaxAttempts);
        Base = BaseDelay ?? TimeSpan.FromMilliseconds(600);
        Wait = Delay ?? (static (Span, Cancel) => Task.Delay(Span, Cancel));
    }

    public int MaxAttempts { get; }

    public static bool IsTransient(Exception Error) => Error switch
    {
        CdnException CdnError => CdnError.IsTransient,
        HashMismatchException => true,
        HttpRequestException => true,
        IOException => true,
        TimeoutException => true,
        OperationCanceledException => true,
        _ => false,
    };

    public async Task<T> RunAsync<T>(Func<int, Task<T>> Action, CancellationToken Cancel, string Operation)
    {
        int Attempt = 1;
        while (true)
        {
            Cancel.ThrowIfCancellationRequested();
            try
            {
                // The filter lets the caller's own cancellation, non-transient errors and the last
                // attempt's error propagate unchanged. An OperationCanceledException from another
                // source, such as a request timeout, is retried.
                return await Action(Attempt);
            }
            catch (Exception Error) when (!Cancel.IsCancellationRequested && IsTransient(Error) && Attempt < MaxAttempts)
            {
                // The base delay doubles per attempt, plus 0 to 249 ms of jitter. With the 600 ms
                // default that is about 600, 1200 and 2400 ms before attempts 2, 3 and 4.
                TimeSpan Pause = TimeSpan.FromMilliseconds(Base.TotalMilliseconds * Math.Pow(2, Attempt - 1) + Random.Shared.Next(0, 250));
                AppLog.Warning(Error, "{Operation} failed on attempt {Attempt} of {Max}; retrying in {Pause} ms", Operation, Attempt, MaxAttempts, (int)Pause.TotalMilliseconds);
                await Wait(Pause, Cancel);
            }
            Attempt++;
        }
    }
}
