using System.IO;
using System.Security.Cryptography;
using System.Threading.Tasks;
using dotnet_codex_bootstrapper.Core.Manifest;

namespace dotnet_codex_bootstrapper.Services;

public sealed record IntegrityReport(IReadOnlyList<FileEntry> Valid,
    IReadOnlyList<FileEntry> Missing,
    IReadOnlyList<FileEntry> Damaged,
    IReadOnlyDictionary<string, RemoteInfo> Expected,
    IReadOnlyDictionary<string, LocalFile> Local)
{
    /// <summary>
    /// Missing entries come first, then damaged ones. Within each list the order is the order in
    /// which checks finished, not the order of Files.
    /// </summary>
    public IReadOnlyList<FileEntry> NeedsFetch => [.. Missing, .. Damaged];
    public bool IsClean => Missing.Count == 0 && Damaged.Count == 0;
}

public sealed class IntegrityChecker
{
    /// <summary>
    /// Compares the files on disk with their expected sizes and checksums,
    /// six files at a time.
    /// </summary>
    public async Task<IntegrityReport> CheckAsync(string AppDirectory, IReadOnlyList<FileEntry> Files,
        ExpectedLookup Lookup, IProgress<(int Done, int Total, string Path)>? Progress,
        CancellationToken Cancel)
    {
        List<FileEntry> Valid = [];
        List<FileEntry> Missing = [];
        List<FileEntry> Damaged = [];
        // Keys ignore case, so two entries whose paths differ only in case share one slot, and the
        // last check to finish overwrites it.
        Dictionary<string, RemoteInfo?> Expected = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, LocalFile> Local = new(StringComparer.OrdinalIgnoreCase);
        int Done = 0;
        object Gate = new();

        async ValueTask Check(FileEntry Entry, CancellationToken Token)
        {
            string Full = SafePath.Resolve(AppDirectory, Entry.Path);
            // The lookup runs outside the try, so its exceptions are not treated as damage. They
            // end the whole parallel check.
            RemoteInfo? Remote = await Lookup(Entry, Token);
            List<FileEntry> Bucket = Valid;
            LocalFile? Found = null;
            try
            {
                if (!File.Exists(Full))
                {
                    Bucket = Missing;
                }
                else
                {
                    long Length = new FileInfo(Full).Length;
                    string Md5 = await FileDownloader.Md5OfAsync(Full, Token);
                    Found = new LocalFile(Md5, Length);
                    // A file with no expected info counts as damaged. A negative expected length
                    // skips the size test, a null checksum skips the hash test, and the hash
                    // comparison ignores case.
                    if (Remote is null
                        || Remote.Length >= 0 && Remote.Length != Length
                        || Remote.Md5 is not null && !string.Equals(Remote.Md5, Md5, StringComparison.OrdinalIgnoreCase))
                        Bucket = Damaged;
                }
            }
            // A file that cannot be read counts as damaged.
            catch (Exception Problem) when (Problem is IOException or UnauthorizedAccessException)
            {
                Bucket = Damaged;
            }

            int Count;
            // The lists, dictionaries and counter are shared by up to six workers. Updating them
            // under one lock keeps Done counting 1..N with no gaps.
            lock (Gate)
            {
                Bucket.Add(Entry);
                Expected[Entry.Path] = Remote;
                if (Found is not null)
                    Local[Entry.Path] = Found;
                Count = ++Done;
            }
            // Reported outside the lock, so reports can arrive out of Count order.
            Progress?.Report((Count, Files.Count, Entry.Path));
        }

        // At most six files run at once. Cancel stops new checks from starting and surfaces as
        // OperationCanceledException.
        await Parallel.ForEachAsync(Files,
            new ParallelOptions { MaxDegreeOfParallelism = 6, CancellationToken = Cancel },
            Check);

        return new IntegrityReport(Valid, Missing, Damaged, Expected, Local);
    }

    /// <summary>
    /// The MD5 of a byte array as a lower-case hex string.
    /// </summary>
    public static string Md5Of(byte[] Data) => Convert.ToHexStringLower(MD5.HashData(Data));
}
