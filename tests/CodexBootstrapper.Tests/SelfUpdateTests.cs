using System.Security.Cryptography;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Versioning;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Services;

namespace CodexBootstrapper.Tests;

public sealed class SelfUpdateTests
{
    private static readonly string OwnAssembly = typeof(UpdateOrchestrator).Assembly.Location;
    private readonly CdnTree Cdn = new();
    private readonly Install Local = new();

    private void Publish(string Version, byte[]? Executable)
    {
        if (Executable is not null)
            Cdn.Put($"bootstrapper/{Version}/CodexBootstrapper.exe", Executable);
        Cdn.Publish("1.0.0", new Dictionary<string, string> { ["Codex.sh"] = Install.StaysOpen }, Adjust: Manifest => Manifest with
        {
            Bootstrapper = new(Version, Convert.ToHexStringLower(SHA256.HashData(Executable ?? []))),
        });
        // An installed bootstrapper exists so the test can show it stays untouched.
        Directory.CreateDirectory(Local.Paths.Root);
        File.WriteAllText(Local.Paths.InstalledBootstrapper, "current bootstrapper");
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AStagedCopyThatFailsValidationLeavesTheBootstrapperAndUpdatesTheApp(bool AnotherVersion)
    {
        // This build's own assembly is a program whose version is not 9.9.9.
        Publish("9.9.9", AnotherVersion ? File.ReadAllBytes(OwnAssembly) : "not a program"u8.ToArray());

        Snapshots Run = await Local.RunAsync(Local.Wire(Cdn));

        Assert.Equal(BootstrapperOutcome.Completed, Run.Last.Outcome);
        Assert.Contains("Bootstrapper not updated", Run.Last.Footer);
        Assert.Equal("current bootstrapper", File.ReadAllText(Local.Paths.InstalledBootstrapper));
        // Only the installed file matches, so neither a staged copy nor an .old one is left beside
        // it.
        Assert.Single(Directory.GetFiles(Local.Paths.Root, "CodexBootstrapper.exe*"));
        Assert.True(File.Exists(Path.Combine(Local.Paths.AppDirectory, "Codex.sh")));
    }

    [Fact]
    public async Task TheCurrentBootstrapperVersionDownloadsNothingForIt()
    {
        // Nothing is served for it, so a download attempt would fail the run.
        Publish("1.0.0", null);

        Snapshots Run = await Local.RunAsync(Local.Wire(Cdn));

        Assert.Equal(BootstrapperOutcome.Completed, Run.Last.Outcome);
        // No snapshot title mentions the bootstrapper, so no download of it was shown.
        Assert.DoesNotContain(Run.All, Snapshot => Snapshot.Title.Contains("bootstrapper"));
    }

    [Fact]
    public void TheNewCopyJoinsOnlyWithAValidOperationAndTheExpectedVersion()
    {
        // The switches ReplaceAndRestart passes, followed by HandoffArgumentsFor's.
        StartupOptions Options = StartupOptions.Parse("--after-update --op abc123 --parent 42 --expect 2.0.0 --channel canary --no-launch".Split(' '));
        Assert.Equal((true, "abc123", 42, "2.0.0", Channel.Canary, true), (Options.AfterUpdate, Options.Operation, Options.ParentId, Options.Expect, Options.Channel, Options.NoLaunch));

        string Current = Path.Combine(Temp.Folder(), "CodexBootstrapper.exe");
        // An operation id holding a path separator is refused, and so is a version other than the
        // expected one.
        Assert.False(SelfUpdater.CompleteHandoff(Current, "ab/12", 42, null, "2.0.0"));
        Assert.False(SelfUpdater.CompleteHandoff(Current, "abc123", 42, "2.0.0", "1.0.0"));
        // The staged check reads the same version the new copy compares with --expect.
        SelfUpdater.ValidateStagedExecutable(OwnAssembly, BootstrapperVersion.Display);
    }

    [Fact]
    public void CleanupOldRemovesEveryFreedCopy()
    {
        string Folder = Temp.Folder();
        string Current = Path.Combine(Folder, "CodexBootstrapper.exe");
        // Only CodexBootstrapper.exe.{op}.old copies are removed; the current file and an
        // unrelated .old file stay.
        foreach (string Name in new[] { "CodexBootstrapper.exe", "CodexBootstrapper.exe.abc123.old", "CodexBootstrapper.exe.def456.old", "notes.old" })
            File.WriteAllText(Path.Combine(Folder, Name), Name);

        SelfUpdater.CleanupOld(Current);

        Assert.Equal(["CodexBootstrapper.exe", "notes.old"], Directory.GetFiles(Folder).Select(Path.GetFileName).Order());
    }
}
