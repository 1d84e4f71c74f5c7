using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace dotnet_codex_bootstrapper.Infrastructure;

/// <summary>
/// The profile folder of the user signed in at the console. It differs from the process's own
/// profile when the bootstrapper runs elevated under another account.
/// </summary>
public static class InteractiveProfile
{
    private const uint NoSession = 0xFFFFFFFF;
    private const int UserName = 5;
    private const int DomainName = 7;

    /// <summary>Falls back to the process's own profile when there is no console user to ask about.</summary>
    public static string Profile => ConsoleUserProfile() ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static string? ConsoleUserProfile()
    {
        if (!OperatingSystem.IsWindows())
            return null;

        uint Session = WTSGetActiveConsoleSessionId();
        string? User = Session == NoSession ? null : Query(Session, UserName);
        if (string.IsNullOrEmpty(User))
            return null;

        // The account's SID names its key in the profile list, which holds its profile folder.
        string Sid = new NTAccount(Query(Session, DomainName) ?? string.Empty, User).Translate(typeof(SecurityIdentifier)).Value;
        using RegistryKey? Key = Registry.LocalMachine.OpenSubKey($@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\{Sid}");
        return Key?.GetValue("ProfileImagePath") is string Folder ? Environment.ExpandEnvironmentVariables(Folder) : null;
    }

    private static string? Query(uint Session, int InfoClass)
    {
        if (!WTSQuerySessionInformationW(IntPtr.Zero, Session, InfoClass, out IntPtr Buffer, out _))
            return null;

        try
        {
            return Marshal.PtrToStringUni(Buffer);
        }
        finally
        {
            WTSFreeMemory(Buffer);
        }
    }

    [DllImport("kernel32.dll")]
    private static extern uint WTSGetActiveConsoleSessionId();

    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSQuerySessionInformationW(IntPtr Server, uint Session, int InfoClass, out IntPtr Buffer, out uint Bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr Memory);
}
