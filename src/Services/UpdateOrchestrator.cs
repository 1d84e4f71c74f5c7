using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Infrastructure;

namespace dotnet_codex_bootstrapper.Services;

/// <summary>
/// The real update run: checks the channel's manifest, verifies the installed files, downloads
/// and installs what is missing or damaged, then launches the application. Each run is one
/// instance, so the fields below only describe this run.
/// </summary>
public sealed class UpdateOrchestrator(OrchestratorOptions Options) : IBootstrapperFlow
{
    private BootstrapperStage Stage = BootstrapperStage.Checking;
    private string? CurrentVersion;
    private string? TargetVersion;

    public async Task RunAsync(IProgress<BootstrapperSnapshot> Progress, CancellationToken Cancel)
    {
        try
        {
            await UpdateAsync(Progress, Cancel);
        }
        catch (UpdateException Error)
        {
            // Cancellation is not an UpdateException, so it propagates to the view model.
            AppLog.Error(Error, "The update failed with {Code}", Error.Code);
            Progress.Report(new(Stage, "Update failed", Error.Message, null, "Stopped", $"Support code {Error.Code}",
                BootstrapperOutcome.Failed, CurrentVersion: CurrentVersion, TargetVersion: TargetVersion));
        }
    }

    private async Task UpdateAsync(IProgress<BootstrapperSnapshot> Progress, CancellationToken Cancel)
    {
        var Channel = Channels.NameOf(Options.Channel);
        Report(Progress, BootstrapperStage.Checking, "Checking for updates", "Asking the update service which versions are current.",
            null, "Contacting the update service", $"Channel {Channel}");
        Options.Installer.RecoverInterrupted();
        InstallState? Previous = Options.State.Load();
        CurrentVersion = Previous?.AppVersion;

        FetchedManifest Fetched = await Options.Fetcher.FetchAsync(Options.Channel, Cancel);
        Options.State.SaveManifest(Fetched.Bytes);
        UpdateManifest Manifest = Fetched.Manifest;
        TargetVersion = Manifest.Version;
        Report(Progress, BootstrapperStage.Checking, "Checking for updates",
            CurrentVersion == Manifest.Version ? "The application is up to date." : $"Version {Manifest.Version} is available.",
            null, "Comparing versions", $"Channel {Channel}");

        IntegrityReport Integrity = await Options.Integrity.CheckAsync(Options.Paths.AppDirectory, Manifest.Files,
            (File0, Token) => Options.Fetcher.Cdn.HeadAsync(Options.Fetcher.Endpoints.AppFileUrl(Manifest.Version, File0.Path), Token),
            new Relay<(int Done, int Total, string Path)>(Step => Report(Progress, BootstrapperStage.Integrity, "Checking file integrity",
                "Comparing installed files with the expected hashes.", Step.Done * 100.0 / Step.Total, "Verifying file",
                $"Verified {Step.Done} of {Step.Total}", Step.Path)),
            Cancel);
        IReadOnlyList<FileEntry> Fetch = Integrity.NeedsFetch;
        Report(Progress, BootstrapperStage.Integrity, "Checking file integrity",
            Fetch.Count == 0 ? "All files are intact." : $"{Fetch.Count} files will be downloaded.",
            100, "Verification complete", $"Verified {Manifest.Files.Count} of {Manifest.Files.Count} · {Fetch.Count} need fetching");

        string Staging = Options.Paths.StagingDirectory;
        await DownloadAsync(Progress, Manifest, Fetch, Integrity, Staging, Cancel);

        // The operation id has SelfUpdater.IsValidOperation's form: 32 hex digits.
        string Operation = Guid.NewGuid().ToString("N");
        bool Applied = Fetch.Count > 0;
        if (Applied)
        {
            await WaitForAppToCloseAsync(Progress, Manifest, Cancel);
            Report(Progress, BootstrapperStage.Installing, "Installing updates", "Applying the downloaded files.", null,
                "Replacing files", $"{Fetch.Count} files");
            Options.Installer.Apply(Operation, Staging, Fetch, Manifest.Executable);
        }

        Report(Progress, BootstrapperStage.Launching, "Launching", "Starting Codex.", null,
            Options.LaunchApp ? "Starting Codex" : "Finishing up", Applied ? "Updates applied" : "Nothing needed updating");
        if (Options.LaunchApp)
        {
            try
            {
                await Task.Run(() => Options.Launcher.Launch(Options.Paths.AppDirectory, Manifest.Executable), Cancel);
            }
            catch (UpdateException) when (Applied)
            {
                AppLog.Warning("Codex did not start; restoring the previous files");
                Options.Installer.RollbackOperation(Operation);
                throw;
            }
        }

        List<string> Orphans = Previous is null ? [] : [.. Previous.Files.Keys
            .Where(Path0 => !Manifest.Files.Any(File0 => string.Equals(File0.Path, Path0, StringComparison.OrdinalIgnoreCase)))];
        Options.Installer.Commit(Operation, Orphans);

        Dictionary<string, FileRecord> Records = new(StringComparer.OrdinalIgnoreCase);
        foreach (FileEntry File0 in Manifest.Files)
        {
            // A file that was already valid is recorded as found; a fetched one as the CDN described it.
            RemoteInfo Expected = Integrity.Expected[File0.Path];
            Records[File0.Path] = Integrity.Local.TryGetValue(File0.Path, out LocalFile? Found) && !Fetch.Contains(File0)
                ? new FileRecord(Found.Md5, Found.Length)
                : new FileRecord(Expected.Md5 ?? string.Empty, Expected.Length);
        }

        InstallState State = new(Manifest.Version, Manifest.Executable, Options.CurrentVersionText, Channel, Records, DateTimeOffset.UtcNow);
        Options.State.Save(State);
        DeleteStaging(Staging);
        Options.Shortcuts?.Ensure(Options.Paths, Manifest.Executable, State);

        CurrentVersion = Manifest.Version;
        Progress.Report(new(BootstrapperStage.Launching, Options.LaunchApp ? "Codex is running" : "Codex is up to date",
            $"Version {Manifest.Version} is installed.", 100, "Finished",
            Applied ? $"{Fetch.Count} files updated" : "Nothing needed updating",
            BootstrapperOutcome.Completed, CurrentVersion: CurrentVersion, TargetVersion: TargetVersion, ExitRequested: true));
    }

    private async Task DownloadAsync(IProgress<BootstrapperSnapshot> Progress, UpdateManifest Manifest, IReadOnlyList<FileEntry> Fetch,
        IntegrityReport Integrity, string Staging, CancellationToken Cancel)
    {
        long Total = Fetch.Sum(File0 => Math.Max(0, Integrity.Expected[File0.Path].Length));
        long Done = 0;
        for (int Index = 0; Index < Fetch.Count; Index++)
        {
            FileEntry File0 = Fetch[Index];
            RemoteInfo Expected = Integrity.Expected[File0.Path];
            int Number = Index + 1;
            long Before = Done;
            await Options.Downloader.DownloadAsync(Options.Fetcher.Endpoints.AppFileUrl(Manifest.Version, File0.Path),
                Installer.StageFile(Staging, File0.Path), Expected.Length, Expected.Md5, null,
                new Relay<DownloadProgress>(Step => Report(Progress, BootstrapperStage.Downloading, "Downloading updates",
                    "Fetching changed application files.", Percent(Before + Step.BytesDone, Total), "Downloading file",
                    $"File {Number} of {Fetch.Count} · {BootstrapperSnapshot.FormatBytes(Before + Step.BytesDone)} of {BootstrapperSnapshot.FormatBytes(Total)}",
                    File0.Path, Step.BytesPerSecond)),
                Cancel);
            Done += Math.Max(0, Expected.Length);
        }
    }

    /// <summary>Waits up to CloseWaitAttempts seconds; Installer.Apply refuses if the app still runs.</summary>
    private async Task WaitForAppToCloseAsync(IProgress<BootstrapperSnapshot> Progress, UpdateManifest Manifest, CancellationToken Cancel)
    {
        Func<TimeSpan, CancellationToken, Task> Delay = Options.Delay ?? ((Span, Token) => Task.Delay(Span, Token));
        for (int Attempt = 1; Attempt <= Options.CloseWaitAttempts && Options.Installer.IsAppRunning(Manifest.Executable); Attempt++)
        {
            Report(Progress, BootstrapperStage.Installing, "Waiting for Codex to close", "Close Codex so the update can be installed.",
                null, "Waiting", $"Waiting {Attempt} of {Options.CloseWaitAttempts} seconds");
            await Delay(TimeSpan.FromSeconds(1), Cancel);
        }
    }

    private static double Percent(long Done, long Total) => Total > 0 ? Math.Min(100, Done * 100.0 / Total) : 100;

    private static void DeleteStaging(string Staging)
    {
        try
        {
            if (Directory.Exists(Staging))
                Directory.Delete(Staging, recursive: true);
        }
        catch (Exception Error) when (Error is IOException or UnauthorizedAccessException)
        {
            AppLog.Warning(Error, "The staging folder could not be removed");
        }
    }

    private void Report(IProgress<BootstrapperSnapshot> Progress, BootstrapperStage Next, string Title, string Description,
        double? Percent, string Operation, string Footer, string? File0 = null, double? Speed = null)
    {
        Stage = Next;
        Progress.Report(new(Next, Title, Description, Percent, Operation, Footer, BootstrapperOutcome.Running, File0, Speed,
            CurrentVersion: CurrentVersion, TargetVersion: TargetVersion));
    }

    /// <summary>Passes each report on at once, on the reporting thread.</summary>
    private sealed class Relay<T>(Action<T> Handler) : IProgress<T>
    {
        public void Report(T Value) => Handler(Value);
    }
}
