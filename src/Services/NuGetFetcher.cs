namespace dotnet_codex_bootstrapper.Services;

using System.Security.Cryptography;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Infrastructure;

/// <summary>
/// Downloads NuGet packages from the CDN at their canonical global-packages paths
/// (<c>{id}/{version}/{id}.{version}.nupkg</c>) and extracts individual members.
/// Assemblies are never loaded from packages; members are extracted to plain files
/// whose hash and length are recorded.
/// </summary>
public sealed class NuGetFetcher
{
    private FileDownloader Downloader;

    public NuGetFetcher(FileDownloader Downloader)
    {
        this.Downloader = Downloader;
    }

    /// <summary>Where a package is staged inside the download transaction.</summary>
    public static string PackageFile(string StagingDirectory, PackageEntry Package)
        => Path.Combine(StagingDirectory, "nuget", $"{Package.Id}.{Package.Version}.nupkg".ToLowerInvariant());

    /// <summary>Key used to look up extracted members.</summary>
    public static string KeyOf(PackageEntry Package)
        => Package.Id + "/" + Package.Version;

    /// <summary>Downloads and verifies one complete package.</summary>
    public Task DownloadAsync(
        CdnEndpoints Endpoints,
        PackageEntry Package,
        string StagingDirectory,
        long Size,
        IProgress<DownloadProgress> Progress,
        CancellationToken Cancel)
    {
        // The whole file name is lower-cased to match the lowercase layout of the global packages
        // folder, so two packages differing only in case stage to the same file.
        string Destination = PackageFile(StagingDirectory, Package);
        return Downloader.DownloadAsync(Endpoints.NuGetPackageUrl(Package.Id, Package.Version), Destination, Size, null, Package.Sha256, Progress, Cancel);
    }

    /// <summary>
    /// Extracts member files from a verified package into their staged destinations.
    /// Returns the staged files indexed by destination-relative path.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, LocalFile>> ExtractAsync(
        string PackagePath,
        IReadOnlyList<(FileEntry File, string Destination)> Entries,
        CancellationToken Cancel)
    {
        // Keys are case-insensitive like Windows paths; if two entries share a path, the later one
        // wins.
        var Result = new Dictionary<string, LocalFile>(StringComparer.OrdinalIgnoreCase);
        System.IO.Compression.ZipArchive Archive;
        try
        {
            // Opening reads the central directory, so a truncated or non-zip download fails here
            // rather than per entry. The archive is validated even when Entries is empty.
            Archive = System.IO.Compression.ZipFile.OpenRead(PackagePath);
        }
        catch (InvalidDataException Error)
        {
            throw new UpdateException("E-NUPKG", "A downloaded NuGet package is not a valid archive.", Error);
        }

        using (Archive)
        {
            foreach ((FileEntry Entry, string Destination) in Entries)
            {
                var Member = Archive.GetEntry(Entry.PackagePath) ?? throw new UpdateException("E-NUPKG", $"'{Entry.PackagePath}' is not inside its NuGet package.");
                Directory.CreateDirectory(Path.GetDirectoryName(Destination)!);
                // Data goes to a sibling .part file and is moved into place only after the full
                // length was read, so Destination never holds a partial member.
                string Part = Destination + ".part";
                using IncrementalHash Hash = IncrementalHash.CreateHash(HashAlgorithmName.MD5);
                long Total = 0;
                await using (Stream Source = Member.Open())
                await using (FileStream Target = new(Part, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                {
                    byte[] Buffer = new byte[81920];
                    int Read;
                    while ((Read = await Source.ReadAsync(Buffer, Cancel)) > 0)
                    {
                        Total += Read;
                        // Member.Length is the uncompressed size from the archive directory;
                        // stopping as soon as it is exceeded bounds how much a malformed entry can
                        // write.
                        if (Total > Member.Length)
                            throw new UpdateException("E-NUPKG", $"'{Entry.Path}' is larger than its package entry says.");
                        Hash.AppendData(Buffer, 0, Read);
                        await Target.WriteAsync(Buffer.AsMemory(0, Read), Cancel);
                    }
                }
                // Fewer bytes than declared means the entry was truncated, and the partial file is
                // removed before failing.
                if (Total != Member.Length)
                {
                    File.Delete(Part);
                    throw new UpdateException("E-NUPKG", $"'{Entry.Path}' could not be read completely from its package.");
                }
                // Overwrite replaces a member left by an earlier run in the same staging
                // directory.
                File.Move(Part, Destination, overwrite: true);
                // The recorded hash and length describe exactly the bytes now at Destination.
                Result[Entry.Path] = new LocalFile(Convert.ToHexStringLower(Hash.GetHashAndReset()), Total);
            }
        }

        return Result;
    }
}
