using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CdnStandIn;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Infrastructure;
using dotnet_codex_bootstrapper.Services;

namespace CodexBootstrapper.Tests;

/// <summary>A folder of its own below the one CDN stand-in that serves the whole test run.</summary>
public sealed class CdnTree
{
    /// <summary>
    /// One shared root and one server serve the whole run; Lazy starts the server on first use.
    /// </summary>
    private static readonly string SharedRoot = Temp.Folder();
    private static readonly Lazy<StandInServer> Server = new(() => new StandInServer(SharedRoot, FreePort()));

    public CdnTree()
    {
        string Name = Guid.NewGuid().ToString("N");
        Folder = Path.Combine(SharedRoot, Name);
        // Each tree has its own GUID path prefix, so tests do not see each other's files.
        Endpoints = new CdnEndpoints(new Uri(Server.Value.BaseUrl + Name + "/"));
    }

    public string Folder { get; }

    public CdnEndpoints Endpoints { get; }

    public static int FreePort()
    {
        // Binding port 0 lets the system choose a free port; the listener is stopped so a caller
        // can bind that port.
        TcpListener Listener = new(IPAddress.Loopback, 0);
        Listener.Start();
        int Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
        Listener.Stop();
        return Port;
    }

    public void Put(string Relative, byte[] Content)
    {
        string Full = Path.Combine(Folder, Relative);
        // Parent folders are created for nested relative paths.
        Directory.CreateDirectory(Path.GetDirectoryName(Full)!);
        File.WriteAllBytes(Full, Content);
    }

    /// <summary>Serves each file below app/{version}/ and a stable manifest that lists them.</summary>
    public UpdateManifest Publish(string Version, IReadOnlyDictionary<string, string> Files, string Executable = "Codex.sh",
        Func<UpdateManifest, UpdateManifest>? Adjust = null)
    {
        foreach ((string Relative, string Content) in Files)
            Put($"app/{Version}/{Relative}", Encoding.UTF8.GetBytes(Content));
        // Every file is a plain entry; Adjust adds packages, a runtime, loaders or a bootstrapper.
        UpdateManifest Manifest = new("stable", Version, Executable, [.. Files.Keys.Select(Relative => new FileEntry(Relative))]);
        Manifest = Adjust?.Invoke(Manifest) ?? Manifest;
        // Web defaults give the camelCase names the manifest JSON uses.
        Put("stable/manifest.json", JsonSerializer.SerializeToUtf8Bytes(Manifest, new JsonSerializerOptions(JsonSerializerDefaults.Web)));
        return Manifest;
    }
}

/// <summary>An install root in a temp folder, with runs wired as App.CreateOrchestrator wires them.</summary>
public sealed class Install
{
    /// <summary>Stays open past the launcher's early-exit window.</summary>
    public const string StaysOpen = "#!/bin/sh\nsleep 3\n";

    static Install()
    {
        // Shell execution of a file that is not executable goes to the desktop's opener, as a
        // file association does on Windows; this one runs the script with sh.
        string Bin = Temp.Folder();
        File.WriteAllText(Path.Combine(Bin, "xdg-open"), "#!/bin/sh\nexec sh \"$1\"\n");
        File.SetUnixFileMode(Path.Combine(Bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // Prepended so this opener is found before any system one; the static constructor runs
        // once, before the first Install.
        Environment.SetEnvironmentVariable("PATH", Bin + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    public BootstrapperPaths Paths { get; } = new(Temp.Folder());

    public string App(string Relative) => File.ReadAllText(Path.Combine(Paths.AppDirectory, Relative));

    public OrchestratorOptions Wire(CdnTree Cdn, IProcessLauncher? Launcher = null, IRuntimeDetector? Runtime = null,
        Func<string, bool>? Signer = null, Func<CancellationToken, Task<string?>>? LiveVersion = null)
    {
        // Two attempts with a 1 ms delay retry transient failures without slowing the tests.
        CdnClient Client = new(CdnClient.CreateHttpClient(), Cdn.Endpoints, new RetryPolicy(2, TimeSpan.FromMilliseconds(1), null));
        Launcher ??= new ProcessLauncher();
        FileDownloader Downloader = new(Client);
        // The current bootstrapper version is 1.0.0, so a manifest naming 1.0.0 for the
        // bootstrapper downloads nothing for it; the runtime counts as installed unless a test
        // says otherwise.
        return new OrchestratorOptions(Channel.Stable, Paths, new ManifestFetcher(Client), Downloader, new IntegrityChecker(),
            new InstallStateStore(Paths), new Installer(Paths, new AppProcessProbe()), Runtime ?? new RuntimeAnswer(true),
            new RuntimeInstaller(Downloader, Launcher, Signer), new SelfUpdater(Launcher, null), new AppLauncher(Launcher, 300),
            Paths.InstalledBootstrapper, "1.0.0", true, true, "--channel stable", 60, null,
            new ShortcutService(ShortcutLocations.Resolve()),
            new LoaderUpdater(Paths, Cdn.Endpoints, Downloader, LiveVersion ?? (_ => Task.FromResult<string?>(null))));
    }

    public async Task<Snapshots> RunAsync(OrchestratorOptions Options)
    {
        Snapshots Seen = new();
        await new UpdateOrchestrator(Options).RunAsync(Seen, CancellationToken.None);
        return Seen;
    }
}

/// <summary>Every snapshot a run reported, in order.</summary>
public sealed class Snapshots : IProgress<BootstrapperSnapshot>
{
    public List<BootstrapperSnapshot> All { get; } = [];

    public BootstrapperSnapshot Last => All[^1];

    public bool Reached(BootstrapperStage Stage) => All.Any(Snapshot => Snapshot.Stage == Stage);

    public void Report(BootstrapperSnapshot Value)
    {
        // Guarded, because reports may arrive from more than one thread.
        lock (All)
            All.Add(Value);
    }
}

public sealed class RuntimeAnswer(bool Installed) : IRuntimeDetector
{
    /// <summary>
    /// The minimum major is ignored; the answer is fixed.
    /// </summary>
    public bool IsInstalled(int MinimumMajor) => Installed;
}

/// <summary>Records what it is asked to start and plays a process with a given exit code.</summary>
public sealed class FakeLauncher(int ExitCode = 0) : IProcessLauncher
{
    public List<(string File, string Arguments)> Started { get; } = [];

    public IStartedProcess Start(string FileName, string Arguments, string WorkingDirectory, bool UseShellExecute)
    {
        Started.Add((FileName, Arguments));
        // The process counts as already exited with the given code, so nothing waits on it.
        return new Exited(ExitCode);
    }

    private sealed class Exited(int Code) : IStartedProcess
    {
        public int Id => 4242;
        public bool HasExited => true;
        public int ExitCode => Code;
        public bool WaitForExit(int Milliseconds) => true;
        public void Kill() { }
        public void Dispose() { }
    }
}

public static class Temp
{
    public static string Folder()
    {
        // Each call makes a new GUID folder under codex-tests; the folders are not removed.
        string Folder = Path.Combine(Path.GetTempPath(), "codex-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        return Folder;
    }
}
