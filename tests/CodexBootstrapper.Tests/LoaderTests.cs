using System.Net.Http;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Services;

namespace CodexBootstrapper.Tests;

public sealed class LoaderTests
{
    private static readonly byte[] Loader = "loader two"u8.ToArray();
    /// <summary>
    /// A loader's file name is its MD5, so the expected path depends on the content.
    /// </summary>
    private static readonly string LoaderMd5 = IntegrityChecker.Md5Of(Loader);
    private readonly CdnTree Cdn = new();
    private readonly Install Local = new();

    private LoaderUpdater Updater(Func<CancellationToken, Task<string?>> LiveVersion) =>
        new(Local.Paths, Cdn.Endpoints, Local.Wire(Cdn).Downloader, LiveVersion);

    [Fact]
    public async Task ThePublishedLoaderForTheLiveVersionIsReadyAndOlderOnesGo()
    {
        // Published loaders are served at loaders/{version}/{md5}.exe.
        Cdn.Put($"loaders/version-2/{LoaderMd5}.exe", Loader);
        string Old = Path.Combine(Local.Paths.AppDirectory, "bin", "version-1");
        Directory.CreateDirectory(Old);
        // A folder for an older version, holding a file with a 32-character name shaped like an
        // MD5.
        File.WriteAllText(Path.Combine(Old, new string('1', 32) + ".exe"), "loader one");

        LoaderResult Result = await Updater(_ => Task.FromResult<string?>("version-2"))
            .EnsureAsync([new("version-1", new string('1', 32)), new("version-2", LoaderMd5)], CancellationToken.None);

        Assert.Equal(LoaderStatus.Ready, Result.Status);
        Assert.Equal(Path.Combine(Local.Paths.AppDirectory, "bin", "version-2", LoaderMd5 + ".exe"), Result.Path);
        Assert.Equal("loader two", File.ReadAllText(Result.Path));
        // Once the live version's loader is ready, folders for other versions are removed.
        Assert.False(Directory.Exists(Old));
    }

    [Fact]
    public async Task AFailingLiveVersionSourceGivesUnknown()
    {
        // A live-version source that throws gives Unknown instead of propagating the exception.
        LoaderResult Result = await Updater(_ => throw new HttpRequestException("offline")).EnsureAsync([new("version-2", LoaderMd5)], CancellationToken.None);

        Assert.Equal(LoaderStatus.Unknown, Result.Status);
    }

    [Fact]
    public async Task AVersionWithNoLoaderIsToldAndTheUpdateStillCompletes()
    {
        // The manifest lists a loader only for version-2, while the live version is version-3.
        Cdn.Publish("1.0.0", new Dictionary<string, string> { ["Codex.sh"] = Install.StaysOpen },
            Adjust: Manifest => Manifest with { Loaders = [new LoaderEntry("version-2", LoaderMd5)] });

        Snapshots Run = await Local.RunAsync(Local.Wire(Cdn, LiveVersion: _ => Task.FromResult<string?>("version-3")));

        Assert.Equal(BootstrapperOutcome.Completed, Run.Last.Outcome);
        // The missing loader is reported in the footer but does not fail the run.
        Assert.Contains("No loader is published yet for client version version-3", Run.Last.Footer);
    }

    [Fact]
    public async Task WithoutTheCdnTheInstalledVersionStartsFromTheCachedManifest()
    {
        Cdn.Publish("1.0.0", new Dictionary<string, string> { ["Codex.sh"] = Install.StaysOpen });
        // This first run leaves a cached manifest in the install.
        await Local.RunAsync(Local.Wire(Cdn));

        Snapshots Offline = await Local.RunAsync(Unreachable(Local));
        // A fresh install has no cached manifest, so it cannot start offline.
        Snapshots Never = await Local.RunAsync(Unreachable(new Install()));

        Assert.Equal(BootstrapperOutcome.Completed, Offline.Last.Outcome);
        Assert.Contains("Started offline", Offline.Last.Footer);
        // An offline start skips the integrity check.
        Assert.False(Offline.Reached(BootstrapperStage.Integrity));
        Assert.Equal(BootstrapperOutcome.Failed, Never.Last.Outcome);
        Assert.Contains("E-NET", Never.Last.Footer);
    }

    /// <summary>A run whose CDN address has nothing listening, as when the stand-in is stopped.</summary>
    private OrchestratorOptions Unreachable(Install Target) => Target.Wire(Cdn) with
    {
        Fetcher = new ManifestFetcher(new CdnClient(CdnClient.CreateHttpClient(),
            new CdnEndpoints(new Uri($"http://127.0.0.1:{CdnTree.FreePort()}/")), new RetryPolicy(1)))
    };
}
