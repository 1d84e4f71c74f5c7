namespace dotnet_codex_bootstrapper.Infrastructure;

/// <summary>Passes each report on at once, on the reporting thread.</summary>
internal sealed class Relay<T>(Action<T> Handler) : IProgress<T>
{
    public void Report(T Value) => Handler(Value);
}
