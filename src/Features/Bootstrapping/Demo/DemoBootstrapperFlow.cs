/*
 * Simulates a bootstrapper update run as a timed series of progress snapshots, without touching
 * files or the network. RunAsync runs the stages in a fixed order: a version check, an integrity
 * pass that picks damaged files, a download plan, a simulated download and install, then a launch
 * step. All timing goes through Tick, which awaits the injected wait once per tick and checks for
 * cancellation. Byte counts advance each tick at a randomized speed. Download and install share
 * one Random seeded from the scenario name, so a scenario replays the same speeds on every run.
 */
using dotnet_codex_bootstrapper.Core.Versioning;
using dotnet_codex_bootstrapper.Services;

namespace dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;

public sealed class DemoBootstrapperFlow : IBootstrapperFlow
{
    public const int TickMilliseconds = 50;

    /// <summary>
    /// Seconds that one tick stands for, 0.05. Download and install multiply bytes-per-second
    /// speeds by it, so progress per tick stays the same even when a faster wait is injected.
    /// </summary>
    private const double TickSeconds = TickMilliseconds / 1000.0;

    private readonly DemoScenario Scenario;
    /// <summary>
    /// Awaited once per tick. It defaults to a 50 ms delay that observes the token, and it can be
    /// replaced so the flow runs without real delays.
    /// </summary>
    private readonly Func<CancellationToken, Task> Wait;

    public DemoBootstrapperFlow(DemoScenario Scenario, Func<CancellationToken, Task>? Wait = null)
    {
        // Validating up front keeps the later index math sound: VerifyAsync divides by the file
        // count, which Validate keeps at one or more.
        Scenario.Validate();
        this.Scenario = Scenario;
        this.Wait = Wait ?? (Cancel => Task.Delay(TickMilliseconds, Cancel));
    }

    /// <summary>
    /// Version pair shown in the download, install and launch snapshots: bootstrapper versions for
    /// a bootstrapper update, application versions otherwise.
    /// </summary>
    private string CurrentVersion => Scenario.BootstrapperUpdate ? DemoVersions.Bootstrapper : DemoVersions.Application;

    private string TargetVersion => Scenario.BootstrapperUpdate ? DemoVersions.BootstrapperTarget : DemoVersions.ApplicationTarget;

    public async Task RunAsync(IProgress<BootstrapperSnapshot> Progress, CancellationToken Cancel)
    {
        // The seed is the sum of the name's character codes, so the same scenario name yields the
        // same speed sequence. Different names with equal sums share a sequence.
        Random Random = new(Scenario.Name.Sum(Letter => (int)Letter));
        DemoLog.Write($"Scenario {Scenario.Name} started");

        await CheckAsync(Progress, Cancel);
        IReadOnlyList<string> Repairs = await VerifyAsync(Progress, Cancel);
        List<DemoFile> Downloads = PlanDownloads(Repairs);

        // An empty plan skips download and install, and launch then reports that nothing needed
        // updating.
        if (Downloads.Count > 0)
        {
            // A simulated failure has already reported a Failed snapshot, so the run ends here
            // without install or launch.
            if (!await DownloadAsync(Downloads, Random, Progress, Cancel))
            {
                DemoLog.Write($"Scenario {Scenario.Name} failed (simulated)");
                return;
            }

            await InstallAsync(Downloads, Random, Progress, Cancel);
        }

        await LaunchAsync(Downloads.Count > 0, Progress, Cancel);
        DemoLog.Write($"Scenario {Scenario.Name} completed");
    }

    /// <summary>
    /// Awaits Wait Count times and checks cancellation before each wait and once more at the end,
    /// so even Count 0 throws if cancellation was requested.
    /// </summary>
    private async Task Tick(int Count, CancellationToken Cancel)
    {
        for (int Index = 0; Index < Count; Index++)
        {
            Cancel.ThrowIfCancellationRequested();
            await Wait(Cancel);
        }

        Cancel.ThrowIfCancellationRequested();
    }

    private async Task CheckAsync(IProgress<BootstrapperSnapshot> Progress, CancellationToken Cancel)
    {
        Progress.Report(new(
            BootstrapperStage.Checking,
            "Checking for updates",
            "Asking the update service which versions are current.",
            null,
            "Contacting the update service",
            "Simulated check · no network is used",
            BootstrapperOutcome.Running,
            null,
            null,
            null,
            null,
            DemoVersions.Bootstrapper));
        // Each check snapshot is held for 12 ticks, about 0.6 s with the default wait.
        await Tick(12, Cancel);

        // The second snapshot carries the bootstrapper target version only when an update is
        // offered.
        Progress.Report(new(
            BootstrapperStage.Checking,
            "Checking for updates",
            Scenario.BootstrapperUpdate
                ? "A bootstrapper update is available."
                : "The bootstrapper is up to date.",
            null,
            "Comparing versions",
            "Simulated check · no network is used",
            BootstrapperOutcome.Running,
            null,
            null,
            null,
            null,
            DemoVersions.Bootstrapper,
            Scenario.BootstrapperUpdate ? DemoVersions.BootstrapperTarget : null));
        await Tick(12, Cancel);
    }

    private async Task<IReadOnlyList<string>> VerifyAsync(
        IProgress<BootstrapperSnapshot> Progress,
        CancellationToken Cancel)
    {
        List<string> Files = [.. DemoFileCatalog.IntegrityPool.Take(Scenario.IntegrityFiles)];

        // Spreads the damaged indexes across the list. With 10 files and 3 damaged, slots 0, 1 and
        // 2 give 0, 3 and 6, plus 2, so the indexes are 2, 5 and 8. Validate keeps MalformedFiles
        // at or below the file count, so each slot lands on a distinct index and the set holds
        // exactly MalformedFiles entries.
        HashSet<int> Damaged = [.. Enumerable.Range(0, Scenario.MalformedFiles)
            .Select(Slot => (Slot * Files.Count / Math.Max(1, Scenario.MalformedFiles) + 2) % Files.Count)];

        List<string> Repairs = [];

        // Two ticks per file, then a snapshot whose percent is files done over total; 3 of 10
        // gives 30.
        for (int Index = 0; Index < Files.Count; Index++)
        {
            await Tick(2, Cancel);
            bool Bad = Damaged.Contains(Index);

            if (Bad)
            {
                Repairs.Add(Files[Index]);
            }

            Progress.Report(new(
                BootstrapperStage.Integrity,
                "Checking file integrity",
                "Comparing installed files with the expected hashes.",
                (Index + 1) * 100.0 / Files.Count,
                Bad ? "Hash mismatch, queued for repair" : "Verifying file",
                $"Verified {Index + 1} of {Files.Count} · {Repairs.Count} need repair",
                BootstrapperOutcome.Running,
                Files[Index],
                CurrentVersion: DemoVersions.Application));
        }

        // Final summary at 100 percent, held for 8 ticks before the repair list is returned.
        Progress.Report(new(
            BootstrapperStage.Integrity,
            "Checking file integrity",
            Repairs.Count == 0 ? "All files are intact." : $"{Repairs.Count} damaged files will be repaired.",
            100,
            "Verification complete",
            $"Verified {Files.Count} of {Files.Count} · {Repairs.Count} need repair",
            BootstrapperOutcome.Running,
            CurrentVersion: DemoVersions.Application));
        await Tick(8, Cancel);
        return Repairs;
    }

    private List<DemoFile> PlanDownloads(IReadOnlyList<string> Repairs)
    {
        // A bootstrapper update downloads only the executable and drops any repairs found during
        // verification.
        if (Scenario.BootstrapperUpdate)
        {
            return [DemoFileCatalog.Bootstrapper];
        }

        // Repaired files get their size from SizeOf. Update pool entries whose name is already
        // queued as a repair are skipped, so each file appears once and keeps its repair size.
        List<DemoFile> Files = [.. Repairs.Select(Name => new DemoFile(Name, DemoFileCatalog.SizeOf(Name)))];

        foreach (DemoFile Update in DemoFileCatalog.UpdatePool.Take(Scenario.UpdatedFiles))
        {
            if (Files.All(Existing => Existing.Name != Update.Name))
            {
                Files.Add(Update);
            }
        }

        return Files;
    }

    private async Task<bool> DownloadAsync(
        List<DemoFile> Files,
        Random Random,
        IProgress<BootstrapperSnapshot> Progress,
        CancellationToken Cancel)
    {
        long Total = Files.Sum(File => File.Bytes);
        // Base speed in bytes per second: 2.2 MiB for the bootstrapper and 16 MiB for application
        // files.
        double Base = Scenario.BootstrapperUpdate ? 2.2 * 1024 * 1024 : 16.0 * 1024 * 1024;
        double Done = 0;

        for (int Index = 0; Index < Files.Count; Index++)
        {
            double FileDone = 0;
            int Ticks = 0;

            while (FileDone < Files[Index].Bytes)
            {
                await Tick(1, Cancel);
                // Speed varies between 70 and 130 percent of Base on each tick. At 16 MiB and a
                // factor of 1.0, a tick moves about 838,861 bytes, so a 9,400,000-byte file takes
                // about 12 ticks. The last step is clipped to the bytes that remain.
                double Speed = Base * (0.7 + 0.6 * Random.NextDouble());
                double Step = Math.Min(Speed * TickSeconds, Files[Index].Bytes - FileDone);
                FileDone += Step;
                Done += Step;
                Ticks++;
                // Percent covers all files, not just the current one, and is capped at 100 against
                // rounding. Total is above zero because every catalog size is positive.
                double Percent = Math.Min(100, Done * 100 / Total);

                // The failure check comes before the regular report. The first tick whose overall
                // percent reaches the limit reports Failed instead of progress and stops the
                // download.
                if (Scenario.FailAtDownloadPercent is { } Limit && Percent >= Limit)
                {
                    Progress.Report(new(
                        BootstrapperStage.Downloading,
                        "Update failed",
                        $"Couldn't download {Files[Index].Name}. This failure is simulated.",
                        Percent,
                        "Stopped",
                        "Nothing was changed",
                        BootstrapperOutcome.Failed,
                        Files[Index].Name,
                        CurrentVersion: CurrentVersion,
                        TargetVersion: TargetVersion));
                    return false;
                }

                // Reports on every second tick of a file and always on its final tick, so each
                // file ends with a snapshot.
                if (Ticks % 2 == 0 || FileDone >= Files[Index].Bytes)
                {
                    Progress.Report(new(
                        BootstrapperStage.Downloading,
                        Scenario.BootstrapperUpdate ? "Downloading bootstrapper update" : "Downloading updates",
                        Scenario.BootstrapperUpdate
                            ? "Fetching the new bootstrapper executable."
                            : "Fetching changed application files.",
                        Percent,
                        Scenario.BootstrapperUpdate ? "Downloading executable" : "Downloading file",
                        $"File {Index + 1} of {Files.Count} · {BootstrapperSnapshot.FormatBytes(Done)} of {BootstrapperSnapshot.FormatBytes(Total)}",
                        BootstrapperOutcome.Running,
                        Files[Index].Name,
                        Speed,
                        CurrentVersion: CurrentVersion,
                        TargetVersion: TargetVersion));
                }
            }
        }

        return true;
    }

    private async Task InstallAsync(
        List<DemoFile> Files,
        Random Random,
        IProgress<BootstrapperSnapshot> Progress,
        CancellationToken Cancel)
    {
        long Total = Files.Sum(File => File.Bytes);
        // Install speed is 40 MiB per second, varied between 80 and 120 percent on each tick.
        // Per-file stepping and reporting work the same way as in the download.
        double Base = 40.0 * 1024 * 1024;
        double Done = 0;

        for (int Index = 0; Index < Files.Count; Index++)
        {
            double FileDone = 0;
            int Ticks = 0;

            while (FileDone < Files[Index].Bytes)
            {
                await Tick(1, Cancel);
                double Speed = Base * (0.8 + 0.4 * Random.NextDouble());
                double Step = Math.Min(Speed * TickSeconds, Files[Index].Bytes - FileDone);
                FileDone += Step;
                Done += Step;
                Ticks++;

                if (Ticks % 2 == 0 || FileDone >= Files[Index].Bytes)
                {
                    Progress.Report(new(
                        BootstrapperStage.Installing,
                        "Installing updates",
                        "Applying the downloaded files.",
                        Math.Min(100, Done * 100 / Total),
                        Scenario.BootstrapperUpdate ? "Preparing bootstrapper update" : "Extracting package",
                        $"Entry {Index + 1} of {Files.Count} · {BootstrapperSnapshot.FormatBytes(Done)} of {BootstrapperSnapshot.FormatBytes(Total)}",
                        BootstrapperOutcome.Running,
                        Files[Index].Name,
                        null,
                        Speed,
                        3 + 6 * Random.NextDouble(),
                        CurrentVersion,
                        TargetVersion));
                }
            }
        }

        // A 6-tick pause after the last entry before launch.
        await Tick(6, Cancel);
    }

    private async Task LaunchAsync(bool Installed, IProgress<BootstrapperSnapshot> Progress, CancellationToken Cancel)
    {
        // Covers three cases: a bootstrapper hand-over, installed files, or nothing to do. The
        // same text is used for both launch snapshots.
        string Detail = Scenario.BootstrapperUpdate
            ? "The new bootstrapper would launch now and this instance would close."
            : Installed
                ? "Everything is ready. Nothing is launched in this simulation."
                : "Nothing needed updating. Nothing is launched in this simulation.";

        // The version shown becomes the target once an update was applied. For a bootstrapper
        // update, Installed is also true, because its plan always holds the executable.
        Progress.Report(new(
            BootstrapperStage.Launching,
            "Launching",
            Detail,
            null,
            Scenario.BootstrapperUpdate ? "Handing over (simulated)" : "Finishing up (simulated)",
            Installed ? "Updates applied in the simulation" : "Download and install were skipped",
            BootstrapperOutcome.Running,
            CurrentVersion: Scenario.BootstrapperUpdate || Installed ? TargetVersion : CurrentVersion));
        await Tick(14, Cancel);

        // The only snapshot with a Completed outcome, sent after 14 ticks. A run that reaches this
        // point never sent Failed.
        Progress.Report(new(
            BootstrapperStage.Launching,
            "Launching",
            Detail,
            100,
            "Finished",
            "Completed · simulation only",
            BootstrapperOutcome.Completed,
            CurrentVersion: Scenario.BootstrapperUpdate || Installed ? TargetVersion : CurrentVersion));
    }
}
