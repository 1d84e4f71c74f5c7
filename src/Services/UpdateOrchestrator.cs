using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;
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
    private readonly NuGetFetcher Packages = new(Options.Downloader);

    /// <summary>What the last snapshot's footer tells besides the outcome.</summary>
    private readonly List<string> Notes = [];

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

        FetchedManifest Fetched;
        try
        {
            Fetched = await Options.Fetcher.FetchAsync(Options.Channel, Cancel);
        }
        catch (CdnException Error) when (Previous is not null && Options.State.LoadCachedManifest(Options.Channel) is not null
            && File.Exists(SafePath.Resolve(Options.Paths.AppDirectory, Previous.Executable)))
        {
            // The installed version starts as it is; nothing is checked or changed without the CDN.
            AppLog.Warning(Error, "The update service could not be reached; starting the installed version offline");
            Notes.Add("Started offline: the update service could not be reached");
            await LaunchAsync(Progress, Previous.Executable, false, string.Empty, Cancel);
            Finish(Progress, Previous.AppVersion, "Nothing was updated");
            return;
        }

        Options.State.SaveManifest(Fetched.Bytes);
        UpdateManifest Manifest = Fetched.Manifest;
        TargetVersion = Manifest.Version;
        Report(Progress, BootstrapperStage.Checking, "Checking for updates",
            CurrentVersion == Manifest.Version ? "The application is up to date." : $"Version {Manifest.Version} is available.",
            null, "Comparing versions", $"Channel {Channel}");

        string Staging = Options.Paths.StagingDirectory;
        // The operation id has SelfUpdater.IsValidOperation's form: 32 hex digits.
        string Operation = Guid.NewGuid().ToString("N");
        if (Options.AllowSelfUpdate && Manifest.Bootstrapper is { } Bootstrapper
            && !string.Equals(Bootstrapper.Version, Options.CurrentVersionText, StringComparison.Ordinal)
            && await SelfUpdateAsync(Progress, Bootstrapper, Staging, Operation, Cancel))
            return;

        if (Manifest.Runtime is { } Runtime && !Options.RuntimeDetector.IsInstalled(Runtime.MinimumMajor))
            await InstallRuntimeAsync(Progress, Runtime, Staging, Cancel);

        IntegrityReport Integrity = await Options.Integrity.CheckAsync(Options.Paths.AppDirectory, Manifest.Files,
            (Entry, Token) => Entry.Package is null
                ? Options.Fetcher.Cdn.HeadAsync(Options.Fetcher.Endpoints.AppFileUrl(Manifest.Version, Entry.Path), Token)
                : Task.FromResult(Recorded(Previous, Entry)!),
            new Relay<(int Done, int Total, string Path)>(Step => Report(Progress, BootstrapperStage.Integrity, "Checking file integrity",
                "Comparing installed files with the expected hashes.", Step.Done * 100.0 / Step.Total, "Verifying file",
                $"Verified {Step.Done} of {Step.Total}", Step.Path)),
            Cancel);
        IReadOnlyList<FileEntry> Fetch = Integrity.NeedsFetch;
        Report(Progress, BootstrapperStage.Integrity, "Checking file integrity",
            Fetch.Count == 0 ? "All files are intact." : $"{Fetch.Count} files will be downloaded.",
            100, "Verification complete", $"Verified {Manifest.Files.Count} of {Manifest.Files.Count} · {Fetch.Count} need fetching");

        List<(PackageEntry Package, List<FileEntry> Members)> Needed = [.. Fetch.Where(Entry => Entry.Package is not null)
            .GroupBy(Entry => Entry.Package!, StringComparer.OrdinalIgnoreCase)
            .Select(Group => (Manifest.Packages!.First(Package => string.Equals(NuGetFetcher.KeyOf(Package), Group.Key, StringComparison.OrdinalIgnoreCase)), Group.ToList()))];
        await DownloadAsync(Progress, Manifest, Fetch, Needed, Integrity, Staging, Cancel);

        bool Applied = Fetch.Count > 0;
        Dictionary<string, LocalFile> Extracted = new(StringComparer.OrdinalIgnoreCase);
        if (Applied)
        {
            foreach ((PackageEntry Package, List<FileEntry> Members) in Needed)
            {
                Report(Progress, BootstrapperStage.Installing, "Installing updates", "Extracting files from their packages.", null,
                    "Extracting package", $"{Package.Id} {Package.Version} · {Members.Count} files", NuGetFetcher.KeyOf(Package));
                foreach ((string RelativePath, LocalFile Found) in await NuGetFetcher.ExtractAsync(NuGetFetcher.PackageFile(Staging, Package),
                    [.. Members.Select(Member => (Member, Installer.StageFile(Staging, Member.Path)))], Cancel))
                    Extracted[RelativePath] = Found;
            }

            await WaitForAppToCloseAsync(Progress, Manifest, Cancel);
            Report(Progress, BootstrapperStage.Installing, "Installing updates", "Applying the downloaded files.", null,
                "Replacing files", $"{Fetch.Count} files");
            Options.Installer.Apply(Operation, Staging, Fetch, Manifest.Executable);
        }

        if (Options.Loaders is not null)
            await UpdateLoaderAsync(Manifest, Cancel);

        await LaunchAsync(Progress, Manifest.Executable, Applied, Operation, Cancel);

        List<string> Orphans = Previous is null ? [] : [.. Previous.Files.Keys
            .Where(RelativePath => !Manifest.Files.Any(Entry => string.Equals(Entry.Path, RelativePath, StringComparison.OrdinalIgnoreCase)))];
        Options.Installer.Commit(Operation, Orphans);

        Dictionary<string, FileRecord> Records = new(StringComparer.OrdinalIgnoreCase);
        foreach (FileEntry Entry in Manifest.Files)
        {
            // Extracted members as extracted, files that were valid as found, fetched files as the CDN described them.
            RemoteInfo Expected = Integrity.Expected[Entry.Path];
            LocalFile Known = Extracted.TryGetValue(Entry.Path, out LocalFile? Member) ? Member
                : Integrity.Local.TryGetValue(Entry.Path, out LocalFile? Found) && !Fetch.Contains(Entry) ? Found
                : new LocalFile(Expected.Md5 ?? string.Empty, Expected.Length);
            Records[Entry.Path] = new FileRecord(Known.Md5, Known.Length, Entry.Package);
        }

        InstallState State = new(Manifest.Version, Manifest.Executable, Options.CurrentVersionText, Channel, Records, DateTimeOffset.UtcNow);
        Options.State.Save(State);
        Installer.TryDelete(Staging);
        Options.Shortcuts?.Ensure(Options.Paths, Manifest.Executable, State);

        Finish(Progress, Manifest.Version, Applied ? $"{Fetch.Count} files updated" : "Nothing needed updating");
    }

    /// <summary>The last snapshot: Completed, with the window asked to close.</summary>
    private void Finish(IProgress<BootstrapperSnapshot> Progress, string Version, string Footer)
    {
        CurrentVersion = Version;
        Progress.Report(new(BootstrapperStage.Launching, Options.LaunchApp ? "Codex is running" : "Codex is up to date",
            $"Version {Version} is installed.", 100, "Finished", string.Join(" · ", [Footer, .. Notes]),
            BootstrapperOutcome.Completed, CurrentVersion: CurrentVersion, TargetVersion: TargetVersion, ExitRequested: true));
    }

    private async Task LaunchAsync(IProgress<BootstrapperSnapshot> Progress, string Executable, bool Applied, string Operation, CancellationToken Cancel)
    {
        Report(Progress, BootstrapperStage.Launching, "Launching",
            Options.LaunchApp ? "Starting Codex." : "Codex is ready. Nothing is launched.", null,
            Options.LaunchApp ? "Starting Codex" : "Finishing up", Applied ? "Updates applied" : "Nothing needed updating");
        if (!Options.LaunchApp)
            return;

        try
        {
            await Task.Run(() => Options.Launcher.Launch(Options.Paths.AppDirectory, Executable), Cancel);
        }
        catch (UpdateException) when (Applied)
        {
            AppLog.Warning("Codex did not start; restoring the previous files");
            Options.Installer.RollbackOperation(Operation);
            throw;
        }
    }

    /// <summary>
    /// True when the new bootstrapper took over. A staged copy that fails validation, or a
    /// replacement that does not complete, leaves the current one running the update.
    /// </summary>
    private async Task<bool> SelfUpdateAsync(IProgress<BootstrapperSnapshot> Progress, BootstrapperEntry Bootstrapper, string Staging,
        string Operation, CancellationToken Cancel)
    {
        string Staged = Installer.StageFile(Staging, "bootstrapper/" + DemoFileCatalog.BootstrapperExecutable);
        Uri Url = Options.Fetcher.Endpoints.BootstrapperUrl(Bootstrapper.Version);
        string Reason;
        try
        {
            RemoteInfo Remote = await Options.Fetcher.Cdn.HeadAsync(Url, Cancel);
            await Options.Downloader.DownloadAsync(Url, Staged, Remote.Length, null, Bootstrapper.Sha256,
                new Relay<DownloadProgress>(Step => Report(Progress, BootstrapperStage.Downloading, "Downloading bootstrapper update",
                    "Fetching the new bootstrapper executable.", Percent(Step.BytesDone, Step.BytesTotal), "Downloading executable",
                    $"Bootstrapper {Bootstrapper.Version}", DemoFileCatalog.BootstrapperExecutable, Step.BytesPerSecond)),
                Cancel);
            SelfUpdater.ValidateStagedExecutable(Staged, Bootstrapper.Version);
            Report(Progress, BootstrapperStage.Installing, "Updating the bootstrapper", "Handing over to the new bootstrapper.",
                null, "Handing over", $"Bootstrapper {Bootstrapper.Version}");
            SelfUpdateResult Result = await Task.Run(() => Options.SelfUpdater.ReplaceAndRestart(Options.CurrentExecutable, Staged,
                Bootstrapper.Version, Operation, Options.HandoffArguments), Cancel);
            if (Result.Success)
            {
                Progress.Report(new(BootstrapperStage.Launching, "Restarting", $"The bootstrapper restarts with version {Bootstrapper.Version}.",
                    100, "Handing over", Result.Message, BootstrapperOutcome.Completed, CurrentVersion: CurrentVersion,
                    TargetVersion: TargetVersion, ExitRequested: true));
                return true;
            }

            Reason = Result.Message;
        }
        catch (UpdateException Error) when (Error.Code == "E-SELF")
        {
            Reason = Error.Message;
        }

        AppLog.Warning("The bootstrapper was not updated: {Reason}", Reason);
        Notes.Add("Bootstrapper not updated: " + Reason);
        Report(Progress, BootstrapperStage.Checking, "Checking for updates", "The bootstrapper stays at its current version.",
            null, "Continuing with the current bootstrapper", Notes[^1]);
        return false;
    }

    private async Task InstallRuntimeAsync(IProgress<BootstrapperSnapshot> Progress, RuntimeEntry Runtime, string Staging, CancellationToken Cancel)
    {
        const string Name = "the .NET Desktop Runtime";
        RemoteInfo Remote = await Options.Fetcher.Cdn.HeadAsync(new Uri(Runtime.InstallerUrl), Cancel);
        Report(Progress, BootstrapperStage.Downloading, "Downloading " + Name, $"Codex needs {Name} {Runtime.MinimumMajor} or later.",
            null, "Downloading installer", BootstrapperSnapshot.FormatBytes(Math.Max(0, Remote.Length)));
        // InstallAsync runs the installer once the download's last report is in.
        await Options.RuntimeInstaller.InstallAsync(Runtime, Staging, Remote.Length,
            new Relay<DownloadProgress>(Step =>
            {
                bool Downloaded = Step.BytesDone >= Step.BytesTotal;
                Report(Progress, Downloaded ? BootstrapperStage.Installing : BootstrapperStage.Downloading,
                    (Downloaded ? "Installing " : "Downloading ") + Name,
                    $"Codex needs {Name} {Runtime.MinimumMajor} or later.", Percent(Step.BytesDone, Step.BytesTotal),
                    Downloaded ? "Running the installer" : "Downloading installer",
                    $"{BootstrapperSnapshot.FormatBytes(Step.BytesDone)} of {BootstrapperSnapshot.FormatBytes(Step.BytesTotal)}",
                    null, Step.BytesPerSecond);
            }),
            Cancel);
    }

    /// <summary>A loader problem is told in the footer and never fails the update.</summary>
    private async Task UpdateLoaderAsync(UpdateManifest Manifest, CancellationToken Cancel)
    {
        try
        {
            LoaderResult Result = await Options.Loaders!.EnsureAsync(Manifest.Loaders ?? [], Cancel);
            if (Result.Status == LoaderStatus.Outdated)
                Notes.Add($"No loader is published yet for client version {Result.RobloxVersion}");
            else if (Result.Status == LoaderStatus.Unknown)
                Notes.Add("The live client version could not be read");
        }
        catch (UpdateException Error)
        {
            AppLog.Warning(Error, "The loader could not be updated");
            Notes.Add("The loader could not be updated");
        }
    }

    /// <summary>A member's expected identity is its record from the install it came with, if any.</summary>
    private static RemoteInfo? Recorded(InstallState? Previous, FileEntry Member) =>
        Previous?.Files.TryGetValue(Member.Path, out FileRecord? Record) == true
        && string.Equals(Record.Package, Member.Package, StringComparison.OrdinalIgnoreCase)
            ? new RemoteInfo(Record.Md5, Record.Length)
            : null;

    private async Task DownloadAsync(IProgress<BootstrapperSnapshot> Progress, UpdateManifest Manifest, IReadOnlyList<FileEntry> Fetch,
        List<(PackageEntry Package, List<FileEntry> Members)> Needed, IntegrityReport Integrity, string Staging, CancellationToken Cancel)
    {
        List<FileEntry> Plain = [.. Fetch.Where(Entry => Entry.Package is null)];
        List<(string Name, long Size, Func<IProgress<DownloadProgress>, Task> Start)> Downloads = [.. Plain.Select(Entry =>
        {
            RemoteInfo Expected = Integrity.Expected[Entry.Path];
            return (Entry.Path, Expected.Length, (Func<IProgress<DownloadProgress>, Task>)(Relay => Options.Downloader.DownloadAsync(
                Options.Fetcher.Endpoints.AppFileUrl(Manifest.Version, Entry.Path), Installer.StageFile(Staging, Entry.Path),
                Expected.Length, Expected.Md5, null, Relay, Cancel)));
        })];
        foreach ((PackageEntry Package, _) in Needed)
        {
            // A package is verified by its SHA-256; its size comes from a HEAD of its address.
            long Size = (await Options.Fetcher.Cdn.HeadAsync(Options.Fetcher.Endpoints.NuGetPackageUrl(Package.Id, Package.Version), Cancel)).Length;
            Downloads.Add((NuGetFetcher.KeyOf(Package), Size,
                Relay => Packages.DownloadAsync(Options.Fetcher.Endpoints, Package, Staging, Size, Relay, Cancel)));
        }

        long Total = Downloads.Sum(Download => Math.Max(0, Download.Size));
        long Done = 0;
        for (int Index = 0; Index < Downloads.Count; Index++)
        {
            (string Name, long Size, Func<IProgress<DownloadProgress>, Task> Start) = Downloads[Index];
            int Number = Index + 1;
            long Before = Done;
            await Start(new Relay<DownloadProgress>(Step => Report(Progress, BootstrapperStage.Downloading, "Downloading updates",
                "Fetching changed application files.", Percent(Before + Step.BytesDone, Total), "Downloading file",
                $"File {Number} of {Downloads.Count} · {BootstrapperSnapshot.FormatBytes(Before + Step.BytesDone)} of {BootstrapperSnapshot.FormatBytes(Total)}",
                Name, Step.BytesPerSecond)));
            Done += Math.Max(0, Size);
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

    private void Report(IProgress<BootstrapperSnapshot> Progress, BootstrapperStage Next, string Title, string Description,
        double? Percent, string Operation, string Footer, string? CurrentFile = null, double? Speed = null)
    {
        Stage = Next;
        Progress.Report(new(Next, Title, Description, Percent, Operation, Footer, BootstrapperOutcome.Running, CurrentFile, Speed,
            CurrentVersion: CurrentVersion, TargetVersion: TargetVersion));
    }
}
