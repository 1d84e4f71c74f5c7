using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

using dotnet_codex_bootstrapper.Core.Configuration;

namespace dotnet_codex_bootstrapper.Services;

/// <summary>
/// Downloads a file, resumes it, and checks that the bytes are the ones expected.
/// </summary>
/// <remarks>
/// A file is written under its final name plus <c>.part</c> and only moved into
/// place once it matches, so no reader ever sees a half-written file under the
/// name they expect. A release already on disk is checked and kept rather than
/// fetched again. There is deliberately no way to accept a file that fails its
/// check: a mismatch means the file did not come from the CDN as published.
///
/// When no checksum is known, the size is still verified when it is known.
/// </remarks>
public sealed class FileDownloader
{
    /// <summary>
    /// How long a download may go without receiving data before the attempt ends.
    /// </summary>
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(30);

    private readonly CdnClient Client;

    public FileDownloader(CdnClient Client)
    {
        this.Client = Client;
    }

    /// <summary>
    /// The lower-case MD5 of a file, streamed rather than read whole.
    /// </summary>
    public static async Task<string> Md5OfAsync(string FilePath, CancellationToken Cancel)
    {
        // Reads in chunks, so large files never sit in memory whole.
        await using var Stream = OpenForHash(FilePath);
        var Hash = await MD5.HashDataAsync(Stream, Cancel);
        return Convert.ToHexStringLower(Hash);
    }

    /// <summary>
    /// The lower-case SHA-256 of a file.
    /// </summary>
    public static async Task<string> Sha256OfAsync(string FilePath, CancellationToken Cancel)
    {
        await using var Stream = OpenForHash(FilePath);
        var Hash = await SHA256.HashDataAsync(Stream, Cancel);
        return Convert.ToHexStringLower(Hash);
    }

    /// <summary>
    /// Whether a file has the expected size and the expected digest.
    /// </summary>
    /// <remarks>
    /// Each digest that is given must match.
    /// </remarks>
    public static async Task<bool> MatchesAsync(
        string FilePath, long ExpectedSize, string? ExpectedMd5,
        string? ExpectedSha256, CancellationToken Cancel)
    {
        // A negative ExpectedSize means unknown. The cheap size check runs before any hashing.
        // With size unknown and both digests null, any file matches.
        if(ExpectedSize >= 0 && new FileInfo(FilePath).Length != ExpectedSize)
        {
            return false;
        }

        if(ExpectedMd5 is not null &&
            !string.Equals(await Md5OfAsync(FilePath, Cancel), ExpectedMd5,
                StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return ExpectedSha256 is null ||
            string.Equals(await Sha256OfAsync(FilePath, Cancel), ExpectedSha256,
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Fetches <paramref name="Url"/> to <paramref name="Destination"/>.
    /// </summary>
    /// <exception cref="HashMismatchException">The file fails its integrity check.</exception>
    public async Task DownloadAsync(
        Uri Url, string Destination, long ExpectedSize,
        string? ExpectedMd5, string? ExpectedSha256,
        IProgress<DownloadProgress>? Progress, CancellationToken Cancel)
    {
        // Destination must contain a directory part, because GetDirectoryName gives null for a
        // root path.
        Directory.CreateDirectory(Path.GetDirectoryName(Destination)!);

        /* An earlier run may already have fetched and verified this exact file. */
        if(File.Exists(Destination))
        {
            // With no size and no digests known, any existing file is kept as it is.
            if(await MatchesAsync(Destination, ExpectedSize,
                ExpectedMd5, ExpectedSha256, Cancel))
            {
                Progress?.Report(new DownloadProgress(ExpectedSize, ExpectedSize, 0));
                return;
            }
            // Deleted so a mismatching file cannot be taken for a finished download later.
            File.Delete(Destination);
        }

        var Part = Destination + ".part";

        /* One retried unit. A connection that drops half way through resumes from
           the bytes already on disk rather than starting the download again. */
        await Client.Retry.RunAsync(Attempt => AttemptAsync(
            Url, Destination, Part, ExpectedSize, ExpectedMd5,
            ExpectedSha256, Progress, Cancel),
            Cancel, $"Download {Path.GetFileName(Destination)}");
    }

    /// <summary>
    /// Sharing write and delete lets hashing run while others still hold the file open.
    /// </summary>
    private static FileStream OpenForHash(string FilePath)
        => new(FilePath, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            81920, FileOptions.SequentialScan | FileOptions.Asynchronous);

    /// <summary>
    /// Returns true or throws, so the retry policy decides whether to try again. The .part length
    /// is read fresh each time, so a retry resumes where the last one stopped.
    /// </summary>
    private async Task<bool> AttemptAsync(
        Uri Url, string Destination, string Part,
        long ExpectedSize, string? ExpectedMd5, string? ExpectedSha256,
        IProgress<DownloadProgress>? Progress, CancellationToken Cancel)
    {
        var Have = File.Exists(Part) ? new FileInfo(Part).Length : 0L;

        /* A .part file longer than the expected file cannot be resumed, so drop it. */
        if(ExpectedSize >= 0 && Have > ExpectedSize)
        {
            File.Delete(Part);
            Have = 0;
        }

        // A .part file that already holds every expected byte sends no request and goes straight
        // to verification. With no .part at all, even an empty file is fetched.
        if(ExpectedSize < 0 || Have < ExpectedSize || !File.Exists(Part))
        {
            await TransferAsync(Url, Part, Have, ExpectedSize, Progress, Cancel);
        }

        var SizeOnDisk = new FileInfo(Part).Length;
        if(ExpectedSize >= 0 && SizeOnDisk != ExpectedSize)
        {
            /* A short read is a connection problem, not a bad file. Keep what is
               there so the next attempt resumes it. */
            if(SizeOnDisk > ExpectedSize)
            {
                File.Delete(Part);
            }
            throw new IOException(
                $"The download ended early ({SizeOnDisk} of {ExpectedSize} bytes).");
        }

        // Size is already checked above, so -1 skips checking it again.
        if(!await MatchesAsync(Part, -1, ExpectedMd5, ExpectedSha256, Cancel))
        {
            /* A bad file is never resumed into, and never kept under another name. */
            File.Delete(Part);
            throw new HashMismatchException(
                $"'{Path.GetFileName(Destination)}' failed its integrity check.");
        }

        // overwrite replaces any Destination that appeared while this attempt ran.
        File.Move(Part, Destination, overwrite: true);
        return true;
    }

    private async Task TransferAsync(
        Uri Url, string Part, long Have, long ExpectedSize,
        IProgress<DownloadProgress>? Progress, CancellationToken Cancel)
    {
        // With nothing on disk, no Range header is sent.
        using var Response = await Client.OpenAsync(Url, Have > 0 ? Have : null, Cancel);

        /* A server that ignores the range restarts the body. Writing it after the
           bytes already there would corrupt the file, so the file starts again. */
        var Resuming = Have > 0 &&
            Response.StatusCode == HttpStatusCode.PartialContent &&
            Response.Content.Headers.ContentRange?.From == Have;
        if(!Resuming)
        {
            Have = 0;
        }

        var ContentLength = Response.Content.Headers.ContentLength ?? -1;
        // Rejected before any bytes are written. With 600 bytes held, a Content-Length of 500 and
        // 1000 expected, the total is 1100 and this throws.
        if(ExpectedSize >= 0 && ContentLength >= 0 && Have + ContentLength > ExpectedSize)
        {
            /* More data than the manifest admits to is not a file to keep. */
            throw new UpdateException("E-NET", "The server sent more data than expected.");
        }

        // Only reads use the stall token. Writes take Cancel, so a slow disk is never counted as a
        // stall.
        using var StallGate = CancellationTokenSource.CreateLinkedTokenSource(Cancel);
        await using var Source = await Response.Content.ReadAsStreamAsync(StallGate.Token);
        // Create truncates the old .part when the server restarted the body.
        await using var Target = new FileStream(Part,
            Resuming ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.Read, 81920, FileOptions.Asynchronous);

        var Buffer = new byte[81920];
        var Clock = Stopwatch.StartNew();
        long BytesSinceRate = 0, RateClock = 0;
        double Smoothed = 0;
        var Done = Have;

        while(true)
        {
            /* Restarted on every chunk, so a connection that goes quiet is what
               ends an attempt. A healthy one never comes near the limit. */
            StallGate.CancelAfter(StallTimeout);
            var Read = await Source.ReadAsync(Buffer, StallGate.Token);
            if(Read == 0)
            {
                break;
            }

            // Still needed when the server sends no Content-Length.
            if(ExpectedSize >= 0 && Done + Read > ExpectedSize)
            {
                throw new UpdateException("E-NET", "The server sent more data than expected.");
            }

            await Target.WriteAsync(Buffer.AsMemory(0, Read), Cancel);
            Done += Read;
            BytesSinceRate += Read;

            var Now = Clock.ElapsedMilliseconds;
            // The rate is updated at most every 250 ms. For 500000 bytes in 250 ms the instant
            // rate is 2000000 B/s. After 1000000 B/s, it smooths to 0.7·1000000 + 0.3·2000000 =
            // 1300000.
            if(Now - RateClock < 250)
            {
                continue;
            }

            var Instant = BytesSinceRate * 1000.0 / (Now - RateClock);
            Smoothed = Smoothed == 0 ? Instant : Smoothed * 0.7 + Instant * 0.3;
            BytesSinceRate = 0;
            RateClock = Clock.ElapsedMilliseconds;
            // Max keeps the total at or above Done. With an unknown size of -1, total equals Done.
            Progress?.Report(new DownloadProgress(Done, Math.Max(ExpectedSize, Done), Smoothed));
        }

        await Target.FlushAsync(Cancel);
        // Reported after the flush, so bytes received within the last 250 ms are counted.
        Progress?.Report(new DownloadProgress(Done, Math.Max(ExpectedSize, Done), Smoothed));
    }
}
