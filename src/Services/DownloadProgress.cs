namespace dotnet_codex_bootstrapper.Services;

/// <summary>
/// A snapshot of a download while it runs.
/// </summary>
public readonly record struct DownloadProgress(
    long BytesDone,
    long BytesTotal,
    double BytesPerSecond);
