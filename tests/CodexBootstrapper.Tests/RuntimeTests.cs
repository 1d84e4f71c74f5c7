using System.Security.Cryptography;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Services;

namespace CodexBootstrapper.Tests;

public sealed class RuntimeTests
{
    private readonly CdnTree Cdn = new();
    private readonly Install Local = new();
    private readonly List<string> Checked = [];

    /// <summary>A manifest that needs runtime 8, whose installer the stand-in serves.</summary>
    private OrchestratorOptions Wire(FakeLauncher Setup, bool Present = false, bool Signed = true)
    {
        byte[] Installer = "runtime installer"u8.ToArray();
        Cdn.Put("runtime/setup.exe", Installer);
        Cdn.Publish("1.0.0", new Dictionary<string, string> { ["Codex.sh"] = Install.StaysOpen, ["readme.txt"] = "r" }, Adjust: Manifest => Manifest with
        {
            Runtime = new(8, new Uri(Cdn.Endpoints.BaseUrl, "runtime/setup.exe").AbsoluteUri, Convert.ToHexStringLower(SHA256.HashData(Installer)))
        });
        OrchestratorOptions Options = Local.Wire(Cdn, Runtime: new RuntimeAnswer(Present));
        return Options with
        {
            RuntimeInstaller = new RuntimeInstaller(Options.Downloader, Setup, FilePath => { Checked.Add(File.ReadAllText(FilePath)); return Signed; })
        };
    }

    private string StagedInstaller => RuntimeInstaller.InstallerPath(Local.Paths.StagingDirectory);

    [Theory]
    [InlineData(0, true)]
    [InlineData(3010, true)]
    [InlineData(1638, true)]
    [InlineData(1603, false)]
    public async Task AMissingRuntimeIsInstalledBeforeTheFiles(int ExitCode, bool Succeeds)
    {
        FakeLauncher Setup = new(ExitCode);

        Snapshots Run = await Local.RunAsync(Wire(Setup));

        Assert.Equal(["runtime installer"], Checked);
        // The installer runs from staging with quiet, no-restart switches.
        Assert.Equal((StagedInstaller, "/install /quiet /norestart"), Setup.Started.Single());
        Assert.Equal(Succeeds ? BootstrapperOutcome.Completed : BootstrapperOutcome.Failed, Run.Last.Outcome);
        // App files are installed only after the runtime step succeeds.
        Assert.Equal(Succeeds, File.Exists(Path.Combine(Local.Paths.AppDirectory, "readme.txt")));
        if (!Succeeds)
            Assert.Contains("E-RUNTIME", Run.Last.Footer);
    }

    [Fact]
    public async Task AnInstallerThatFailsTheSignerCheckIsDeletedAndNotRun()
    {
        FakeLauncher Setup = new();

        Snapshots Run = await Local.RunAsync(Wire(Setup, Signed: false));

        Assert.Contains("E-RUNTIME", Run.Last.Footer);
        Assert.Empty(Setup.Started);
        // An installer that fails the signer check is removed from staging.
        Assert.False(File.Exists(StagedInstaller));
    }

    [Fact]
    public async Task APresentRuntimeDownloadsNothing()
    {
        FakeLauncher Setup = new();

        Snapshots Run = await Local.RunAsync(Wire(Setup, Present: true));

        Assert.Equal(BootstrapperOutcome.Completed, Run.Last.Outcome);
        Assert.Empty(Checked);
        Assert.Empty(Setup.Started);
    }

    [Theory]
    [InlineData("8.0.11", 8)]
    [InlineData("10", 10)]
    [InlineData("preview.1", -1)]
    public void MajorOfReadsTheTextBeforeTheFirstDot(string Version, int Major) => Assert.Equal(Major, RuntimeDetector.MajorOf(Version));
}
