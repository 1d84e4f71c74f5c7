using System.ComponentModel;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Infrastructure;

namespace CodexBootstrapper.Tests;

public sealed class InfrastructureTests
{
    [Fact]
    public void FirstRunCopiesItselfAndHandsOverWithTheOriginalArguments()
    {
        BootstrapperPaths Paths = new(Path.Combine(Temp.Folder(), "root"));
        string Downloaded = Path.Combine(Temp.Folder(), "CodexBootstrapper.exe");
        File.WriteAllText(Downloaded, "bootstrapper");
        FakeLauncher Launcher = new();

        // A copy run from outside the install root is copied into it and started again with the
        // same arguments.
        Assert.Equal(FirstRunOutcome.HandedOver, FirstRun.EnsureInstalled(Downloaded, Paths, Launcher, "--channel canary"));

        Assert.Equal("bootstrapper", File.ReadAllText(Paths.InstalledBootstrapper));
        Assert.Equal((Paths.InstalledBootstrapper, "--channel canary"), Launcher.Started.Single());
        // Running from the installed path, or with an empty path, runs in place and starts
        // nothing.
        Assert.Equal(FirstRunOutcome.RunInPlace, FirstRun.EnsureInstalled(Paths.InstalledBootstrapper, Paths, Launcher, ""));
        Assert.Equal(FirstRunOutcome.RunInPlace, FirstRun.EnsureInstalled("", Paths, Launcher, ""));
        // A launcher that throws, or a source file that does not exist, gives CouldNotInstall.
        Assert.Equal(FirstRunOutcome.CouldNotInstall, FirstRun.EnsureInstalled(Downloaded, Paths, new FailingLauncher(), ""));
        Assert.Equal(FirstRunOutcome.CouldNotInstall, FirstRun.EnsureInstalled(Downloaded + ".missing", Paths, Launcher, ""));
    }

    [Fact]
    public void InstanceGuardRefusesASecondHolderUntilReleased()
    {
        // A fresh name per run keeps this test from meeting a mutex held by any other test or
        // process.
        string Name = "CodexTest" + Guid.NewGuid().ToString("N");
        Assert.True(InstanceGuard.TryAcquire(Name, TimeSpan.Zero, out InstanceGuard? First));

        bool WhileHeld = OnAnotherThread(Name);
        First.Dispose();
        bool AfterRelease = OnAnotherThread(Name);

        Assert.False(WhileHeld);
        Assert.True(AfterRelease);
    }

    [Fact]
    public void AppLogWritesToTheFirstUsableDirectory()
    {
        // A file stands where the first directory would be, so the log must fall through to the
        // next candidate.
        string Blocked = Path.Combine(Temp.Folder(), "a-file");
        File.WriteAllText(Blocked, "not a folder");
        string Usable = Path.Combine(Temp.Folder(), "logs");

        AppLog.Initialize([Blocked, Usable], "9.9.9", "stable");
        AppLog.Warning("Marker {Value}", 42);
        // The log is closed before the file is read, so everything written is on disk.
        AppLog.Close();

        string Log = File.ReadAllText(Directory.GetFiles(Usable).Single());
        Assert.Contains("Marker 42", Log);
        Assert.Contains("9.9.9", Log);
    }

    /// <summary>A thread of its own: the mutex is re-entrant for the thread that holds it.</summary>
    private static bool OnAnotherThread(string Name)
    {
        bool Got = false;
        Thread Other = new(() =>
        {
            // The 100 ms wait keeps the refused attempt short while the first holder still has the
            // mutex.
            Got = InstanceGuard.TryAcquire(Name, TimeSpan.FromMilliseconds(100), out InstanceGuard? Guard);
            Guard?.Dispose();
        });
        Other.Start();
        Other.Join();
        return Got;
    }

    private sealed class FailingLauncher : IProcessLauncher
    {
        public IStartedProcess Start(string FileName, string Arguments, string WorkingDirectory, bool UseShellExecute) =>
            throw new Win32Exception(2, "not found");
    }
}
