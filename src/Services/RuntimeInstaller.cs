namespace dotnet_codex_bootstrapper.Services;

using System.Security.Cryptography.X509Certificates;
using Microsoft.Security.Extensions;
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Infrastructure;

/// <summary>
/// Downloads the pinned .NET Desktop Runtime installer and runs it once, silently.
/// </summary>
public sealed class RuntimeInstaller
{
    private FileDownloader Downloader;
    private IProcessLauncher Starter;
    private readonly Func<string, bool> Signer;

    public RuntimeInstaller(FileDownloader Downloader, IProcessLauncher Launcher, Func<string, bool>? SignerCheck = null)
    {
        this.Downloader = Downloader;
        Starter = Launcher;
        Signer = SignerCheck ?? IsMicrosoftSigned;
    }

    /// <summary>
    /// Passed to WaitForExit as milliseconds: 15 minutes is 900000, well within int.
    /// </summary>
    public static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(15);

    /// <summary>Where the installer executable is staged inside the download transaction.</summary>
    public static string InstallerPath(string StagingDirectory)
        => Path.Combine(StagingDirectory, "runtime", "windowsdesktop-runtime-win-x64.exe");

    /// <summary>Downloads and verifies the installer, leaving it staged.</summary>
    public async Task<string> DownloadAsync(RuntimeEntry Runtime, string StagingDirectory, long Size, IProgress<DownloadProgress> Progress, CancellationToken Cancel)
    {
        string Installer = InstallerPath(StagingDirectory);
        await Downloader.DownloadAsync(new Uri(Runtime.InstallerUrl), Installer, Size, null, Runtime.Sha256, Progress, Cancel);
        // The signature is checked after the download's checksum verification. A rejected
        // installer is deleted so it cannot be run later from staging.
        if (!Signer(Installer))
        {
            File.Delete(Installer);
            throw new UpdateException("E-RUNTIME", "The .NET runtime installer is not signed by Microsoft.");
        }

        return Installer;
    }

    /// <summary>Runs a staged installer verified only during download.</summary>
    public async Task RunInstallerAsync(string Installer, CancellationToken Cancel)
    {
        AppLog.Information("Running the .NET Desktop Runtime installer");
        IStartedProcess Process;
        try
        {
            // Shell execute lets the installer's elevation request raise the UAC prompt. Declining
            // that prompt surfaces as the Win32Exception handled below.
            Process = Starter.Start(Installer, "/install /quiet /norestart", Path.GetDirectoryName(Installer)!, UseShellExecute: true);
        }
        catch (Exception Error) when (Error is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new UpdateException("E-RUNTIME", "The .NET runtime installer could not be started (administrator approval is required).", Error);
        }

        using (Process)
        {
            if (!await Task.Run(() => Process.WaitForExit((int)InstallTimeout.TotalMilliseconds), Cancel))
            {
                // A timed-out installer is terminated before failing so it does not keep running.
                Process.Kill();
                throw new UpdateException("E-RUNTIME", "The .NET runtime installer timed out.");
            }

            int Exit = Process.ExitCode;
            // 0 is success, 3010 is success with a restart pending, and 1638 means a version of
            // the product is already installed. All three are treated as success.
            if (Exit is not (0 or 3010 or 1638))
                throw new UpdateException("E-RUNTIME", $"The .NET runtime installer failed (exit code {Process.ExitCode}).");
        }

        // Reached only after a successful run; on any failure the installer stays staged.
        File.Delete(Installer);
    }

    /// <summary>Downloads, verifies and runs the installer once.</summary>
    public async Task InstallAsync(RuntimeEntry Runtime, string StagingDirectory, long Size, IProgress<DownloadProgress> Progress, CancellationToken Cancel)
    {
        string Installer = await DownloadAsync(Runtime, StagingDirectory, Size, Progress, Cancel);
        await RunInstallerAsync(Installer, Cancel);
    }

    /// <summary>Confirms a valid Authenticode signature with a Microsoft publisher chain on the installer.</summary>
    public static bool IsMicrosoftSigned(string FilePath)
    {
        try
        {
            using FileStream Stream = File.OpenRead(FilePath);
            using X509Certificate2 Certificate = new(X509Certificate2.CreateFromSignedFile(FilePath));
            using X509Chain Chain = new();
            // Revocation is not queried, so building the chain needs no revocation server.
            Chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            // The signature must cover the file as it is, and both the subject organisation and a
            // chain to a trusted root are required. An unsigned file makes CreateFromSignedFile
            // throw, which ends as false.
            return FileSignatureInfo.GetFromFileStream(Stream).State == SignatureState.SignedAndTrusted
                && Certificate.Subject.Contains("O=Microsoft Corporation", StringComparison.OrdinalIgnoreCase)
                && Chain.Build(Certificate);
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }
}
