using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Infrastructure;

namespace dotnet_codex_bootstrapper.Services;

public sealed record LoaderResult(LoaderStatus Status, string? RobloxVersion, string Path);

public sealed class LoaderUpdater
{
    public const string RobloxUrl = "https://clientsettings.roblox.com/v2/client-version/WindowsPlayer";

    private static readonly HttpClient Http = CdnClient.CreateHttpClient();
    /// <summary>
    /// Only names made of exactly 32 hex characters followed by ".exe" count as loaders. Case is
    /// ignored.
    /// </summary>
    private static readonly Regex LoaderFileName = new(@"^[0-9a-f]{32}\.exe$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    private BootstrapperPaths Paths;
    private CdnEndpoints Endpoints;
    private FileDownloader Downloader;
    private Func<CancellationToken, Task<string?>>? LiveVersion;

    public LoaderUpdater(BootstrapperPaths Paths, CdnEndpoints Endpoints, FileDownloader Downloader,
        Func<CancellationToken, Task<string?>>? LiveVersion = null)
    {
        this.Paths = Paths;
        this.Endpoints = Endpoints;
        this.Downloader = Downloader;
        this.LiveVersion = LiveVersion;
    }

    public static async Task<string?> FetchLiveVersionAsync(CancellationToken Cancel)
    {
        using CancellationTokenSource Limit = CancellationTokenSource.CreateLinkedTokenSource(Cancel);
        // The 15-second limit covers both the request and reading the body. The caller's token can
        // still cancel sooner.
        Limit.CancelAfter(TimeSpan.FromSeconds(15));
        using HttpResponseMessage Response = await Http.GetAsync(RobloxUrl, Limit.Token);
        Response.EnsureSuccessStatusCode();
        using JsonDocument Document = JsonDocument.Parse(await Response.Content.ReadAsStringAsync(Limit.Token));
        // A non-success status throws. A missing or non-string "version" gives null.
        return Document.RootElement.TryGetProperty("version", out JsonElement Version)
            && Version.ValueKind == JsonValueKind.String
            ? Version.GetString()
            : null;
    }

    /// <summary>
    /// Keeps the manifest's loader for the live client version at bin/{version}/{md5}.exe below
    /// the application folder and removes the others. A live version that cannot be read gives
    /// Unknown; one with no published loader gives Outdated.
    /// </summary>
    public async Task<LoaderResult> EnsureAsync(IReadOnlyList<LoaderEntry> Loaders, CancellationToken Cancel)
    {
        string? Version;
        try
        {
            Version = await (LiveVersion ?? FetchLiveVersionAsync)(Cancel);
        }
        catch (Exception Problem) when (!Cancel.IsCancellationRequested)
        {
            AppLog.Warning(Problem, "The live client version could not be read");
            Version = null;
        }

        if (string.IsNullOrWhiteSpace(Version))
            return new LoaderResult(LoaderStatus.Unknown, null, string.Empty);

        LoaderEntry? Loader = Loaders.FirstOrDefault(Entry => string.Equals(Entry.Version, Version, StringComparison.OrdinalIgnoreCase));
        if (Loader is null)
            return new LoaderResult(LoaderStatus.Outdated, Version, string.Empty);

        // A loader already there that matches its MD5 is kept as it is.
        string Target = SafePath.Resolve(Paths.AppDirectory, $"bin/{Version}/{Loader.Md5}.exe");
        await Downloader.DownloadAsync(Endpoints.LoaderUrl(Version, Loader.Md5), Target, -1, Loader.Md5, null, null, Cancel);
        RemoveOld(Version, Loader.Md5);
        return new LoaderResult(LoaderStatus.Ready, Version, Target);
    }

    public void RemoveOld(string KeepVersion, string KeepMd5)
    {
        string BinDirectory = Path.Combine(Paths.AppDirectory, "bin");
        if (!Directory.Exists(BinDirectory))
            return;

        foreach (string Folder in Directory.EnumerateDirectories(BinDirectory))
        {
            try
            {
                string[] Files = Directory.GetFiles(Folder);
                // A folder is touched only if it has at least one file, no subfolders, and nothing
                // but loader-named files. Any other folder under bin is left as is.
                if (Files.Length == 0 || Directory.GetDirectories(Folder).Length > 0
                    || !Files.All(Item => LoaderFileName.IsMatch(Path.GetFileName(Item))))
                    continue;

                bool IsCurrent = string.Equals(Path.GetFileName(Folder), KeepVersion, StringComparison.OrdinalIgnoreCase);
                foreach (string Item in Files)
                {
                    // In the folder named KeepVersion, only the file named KeepMd5 plus ".exe" is
                    // kept. Every other loader there is deleted.
                    if (IsCurrent && string.Equals(Path.GetFileName(Item), KeepMd5 + ".exe", StringComparison.OrdinalIgnoreCase))
                        continue;

                    File.Delete(Item);
                    AppLog.Information("Removed the old loader {Path}", Item);
                }

                // The current version's folder is never removed, even if it ends up empty.
                if (!IsCurrent && Directory.GetFileSystemEntries(Folder).Length == 0)
                    Directory.Delete(Folder);
            }
            catch (Exception Problem) when (Problem is IOException or UnauthorizedAccessException)
            {
                // A failure in one folder is logged and the loop moves on. Files already deleted
                // from that folder stay deleted.
                AppLog.Warning(Problem, "The old loader folder {Path} could not be cleaned", Folder);
            }
        }
    }
}
