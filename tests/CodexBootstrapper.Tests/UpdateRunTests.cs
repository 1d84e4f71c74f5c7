using System.Text.Json;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Services;

namespace CodexBootstrapper.Tests;

public sealed class UpdateRunTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets an empty CDN and install.
    /// </summary>
    private readonly CdnTree Cdn = new();
    private readonly Install Local = new();

    /// <summary>
    /// The default executable stays open, so runs built from these files launch successfully.
    /// </summary>
    private static Dictionary<string, string> Files(string Readme = "first", string Executable = Install.StaysOpen) => new()
    {
        ["Codex.sh"] = Executable,
        ["readme.txt"] = Readme,
        ["data/settings.json"] = "{}"
    };

    [Fact]
    public async Task FirstRunInstallsSavesStateAndLaunches()
    {
        Cdn.Publish("1.0.0", Files());

        Snapshots Run = await Local.RunAsync(Local.Wire(Cdn));

        Assert.Equal(BootstrapperOutcome.Completed, Run.Last.Outcome);
        Assert.True(Run.Last.ExitRequested);
        Assert.Equal("first", Local.App("readme.txt"));
        // Web defaults read camelCase property names without regard to case.
        InstallState State = JsonSerializer.Deserialize<InstallState>(File.ReadAllText(Local.Paths.InstallStateFile), new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal(("1.0.0", "Codex.sh", "stable"), (State.AppVersion, State.Executable, State.Channel));
        Assert.Equal(IntegrityChecker.Md5Of("first"u8.ToArray()), State.Files["readme.txt"].Md5);
        Assert.True(File.Exists(Local.Paths.CachedManifestFile));
        Assert.False(Directory.Exists(Local.Paths.StagingDirectory));
    }

    [Fact]
    public async Task SecondRunDownloadsNothing()
    {
        Cdn.Publish("1.0.0", Files());
        await Local.RunAsync(Local.Wire(Cdn));

        Snapshots Second = await Local.RunAsync(Local.Wire(Cdn));

        Assert.Equal(BootstrapperOutcome.Completed, Second.Last.Outcome);
        Assert.False(Second.Reached(BootstrapperStage.Downloading));
        Assert.False(Second.Reached(BootstrapperStage.Installing));
    }

    [Fact]
    public async Task DamagedFileIsRepairedAndOrphansGoExceptUserContent()
    {
        Dictionary<string, string> First = Files();
        First["old.txt"] = "obsolete";
        First["scripts/mine.lua"] = "user script";
        Cdn.Publish("1.0.0", First);
        await Local.RunAsync(Local.Wire(Cdn));
        // Overwriting after install makes the hash differ from the saved state, which forces a
        // repair.
        File.WriteAllText(Path.Combine(Local.Paths.AppDirectory, "readme.txt"), "damaged");
        // The republished manifest drops old.txt and scripts/mine.lua, so both become orphans;
        // only the one outside scripts/ must be deleted.
        Cdn.Publish("1.0.0", Files());

        Snapshots Run = await Local.RunAsync(Local.Wire(Cdn));

        Assert.Equal(BootstrapperOutcome.Completed, Run.Last.Outcome);
        Assert.Equal("first", Local.App("readme.txt"));
        Assert.False(File.Exists(Path.Combine(Local.Paths.AppDirectory, "old.txt")));
        Assert.Equal("user script", Local.App("scripts/mine.lua"));
    }

    [Fact]
    public async Task FileMissingOnTheCdnFailsWithNetworkCode()
    {
        // The manifest lists absent.dll, but the file is never published, so its download has to
        // fail.
        Cdn.Publish("1.0.0", Files(), Adjust: Manifest => Manifest with { Files = [.. Manifest.Files, new("absent.dll")] });

        Snapshots Run = await Local.RunAsync(Local.Wire(Cdn));

        Assert.Equal(BootstrapperOutcome.Failed, Run.Last.Outcome);
        Assert.Contains("E-NET", Run.Last.Footer);
        Assert.False(File.Exists(Local.Paths.InstallStateFile));
    }

    [Fact]
    public async Task ExecutableThatExitsAtOnceFailsAndRestoresThePreviousFiles()
    {
        Cdn.Publish("1.0.0", Files());
        await Local.RunAsync(Local.Wire(Cdn));
        // The new executable exits with code 3 at once, so the launch has to count as failed and
        // the 1.0.0 files must come back.
        Cdn.Publish("2.0.0", Files("second", "#!/bin/sh\nexit 3\n"));

        Snapshots Run = await Local.RunAsync(Local.Wire(Cdn));

        Assert.Equal(BootstrapperOutcome.Failed, Run.Last.Outcome);
        Assert.Contains("E-LAUNCH", Run.Last.Footer);
        Assert.Equal("first", Local.App("readme.txt"));
        Assert.Equal(Install.StaysOpen, Local.App("Codex.sh"));
        Assert.False(File.Exists(Local.Paths.JournalFile));
    }
}
