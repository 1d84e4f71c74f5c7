namespace dotnet_codex_bootstrapper.Services;

using Microsoft.Win32;
using dotnet_codex_bootstrapper.Infrastructure;

/// <summary>
/// Detects .NET installations through both the state the SDK installer registers
/// (registry) and the shared runtime directories on disk — never through ownership
/// heuristics or by assuming that bundled files imply an installed runtime.
/// </summary>
public sealed class RuntimeDetector : IRuntimeDetector
{
    public bool IsInstalled(int MinimumMajor)
    {
        try
        {
            using RegistryKey Root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using RegistryKey? Key = Root.OpenSubKey(@"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedfx\Microsoft.WindowsDesktop.App");
            // Value names under this key are version strings, and any one at or above the minimum
            // counts. A missing key or no match falls through to the disk check.
            if (Key is not null && Key.GetValueNames().Any(Name => MajorOf(Name) >= MinimumMajor))
                return true;
        }
        catch (Exception Error) when (Error is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Access failures are only logged; the disk check below still decides.
            AppLog.Warning(Error, "The registry could not be checked for the .NET Desktop Runtime");
        }

        string Shared = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared", "Microsoft.WindowsDesktop.App");
        // Directory names are runtime versions such as 8.0.11, whose major is 8.
        return Directory.Exists(Shared) && Directory.EnumerateDirectories(Shared).Any(Folder => MajorOf(Path.GetFileName(Folder)) >= MinimumMajor);
    }

    /// <summary>
    /// Only the text before the first dot is parsed: "8.0.11" gives 8. A non-numeric prefix gives
    /// -1, which never meets a non-negative minimum.
    /// </summary>
    public static int MajorOf(string Version)
        => int.TryParse(Version.Split('.')[0], out int Major) ? Major : -1;
}
