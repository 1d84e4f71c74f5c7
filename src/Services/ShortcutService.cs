using System.Runtime.InteropServices;
using System.Text;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;
using dotnet_codex_bootstrapper.Infrastructure;

namespace dotnet_codex_bootstrapper.Services;

/// <summary>The folders the shortcuts live in.</summary>
public sealed record ShortcutLocations(string? Desktop, string? StartMenu)
{
    /// <summary>Resolves the folders for the interactive user's profile.</summary>
    public static ShortcutLocations Resolve()
    {
        try
        {
            var profile = InteractiveProfile.Profile;
            // Windows paths compare case-insensitively. When the process runs under another
            // account, its own special folders would point at that account, not the interactive
            // user.
            if (string.Equals(profile, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                StringComparison.OrdinalIgnoreCase))
            {
                // Same profile as the current process: the shell's own folders.
                return new ShortcutLocations(
                    Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    Environment.GetFolderPath(Environment.SpecialFolder.Programs));
            }

            // Another account's profile: build its folders from the profile path.
            var start = Path.Combine(profile, "AppData", "Roaming", "Microsoft", "Windows",
                "Start Menu", "Programs");
            return new ShortcutLocations(Path.Combine(profile, "Desktop"), start);
        }
        catch (Exception error)
        {
            AppLog.Warning(error, "The shortcut folders could not be resolved");
            // With both folders null, each shortcut is later reported as Skipped with "Folder
            // unknown".
            return new ShortcutLocations(null, null);
        }
    }
}

/// <summary>Creates and repairs the Codex shortcuts. Every failure degrades: a
/// working installation is never put at risk by a <c>.lnk</c> going wrong.</summary>
public sealed partial class ShortcutService
{
    /// <summary>The Start Menu and desktop entry, so the installed copy is
    /// reachable the usual way.</summary>
    public const string ShortcutName = "Codex.lnk";
    /// <summary>
    /// Written but never compared by IsCorrect, so a shortcut whose description differs still
    /// counts as correct.
    /// </summary>
    private const string Description = "Codex";

    private readonly ShortcutLocations locations;

    /// <summary>Creates the service.</summary>
    /// <param name="locations">Where the shortcuts are written.</param>
    public ShortcutService(ShortcutLocations locations) => this.locations = locations;

    /// <summary>Ensures both shortcuts point at the confirmed installation,
    /// replacing a mistargeted one and leaving a correct one untouched.</summary>
    /// <param name="paths">The bootstrapper's own paths.</param>
    /// <param name="executableRelative">The confirmed executable's relative path.</param>
    /// <param name="state">The recorded install state, which must agree.</param>
    public IReadOnlyList<ShortcutResult> Ensure(BootstrapperPaths paths, string? executableRelative, InstallState? state)
    {
        try
        {
            // On other platforms the list is empty rather than holding a Skipped result.
            if (!OperatingSystem.IsWindows())
            {
                return Array.Empty<ShortcutResult>();
            }

            var wanted = ConfirmInstalled(paths, executableRelative, state);
            if (wanted is null)
            {
                return new[] { new ShortcutResult("all", ShortcutOutcome.Skipped,
                    "Codex is not confirmed installed") };
            }

            // Only the worker adds to this list; it is read after Join returns true, so the two
            // threads never touch it at once.
            var results = new List<ShortcutResult>();

            // The shell's COM objects are apartment threaded, so they are used
            // from a dedicated thread made STA before its first COM call.
            var worker = new Thread(() =>
            {
                // EnsureOne turns its own failures into a result, so a failing desktop shortcut
                // never stops the Start Menu one.
                results.Add(EnsureOne("Desktop", locations.Desktop, createFolder: false, wanted));
                results.Add(EnsureOne("Start Menu", locations.StartMenu, createFolder: true, wanted));
            })
            { IsBackground = true, Name = "Shortcuts" };
            // SetApartmentState only takes effect before Start, so the STA apartment must be set
            // here, ahead of the first COM call on this thread.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();

            // After a timeout the worker is not stopped and may still write shortcuts later; its
            // results are discarded. IsBackground keeps it from holding the process open.
            if (!worker.Join(TimeSpan.FromSeconds(15)))
            {
                AppLog.Warning("Creating the shortcuts timed out");
                return new[]
                {
                    new ShortcutResult("all", ShortcutOutcome.Failed, "Timed out"),
                };
            }

            return results;
        }
        catch (Exception error)
        {
            // Cosmetic: never let a shortcut problem surface as a failed update.
            AppLog.Error(error, "Creating the shortcuts failed unexpectedly");
            return new[] { new ShortcutResult("all", ShortcutOutcome.Failed, error.Message) };
        }
    }

    /// <summary>The one path both shortcuts must point at, or <see langword="null"/>.</summary>
    private static Wanted? ConfirmInstalled(BootstrapperPaths paths, string? executableRelative, InstallState? state)
    {
        try
        {
            // Never on a partial installation: the install record must agree.
            if (state is null
                || string.IsNullOrWhiteSpace(state.AppVersion)
                || !string.Equals(state.Executable, executableRelative, StringComparison.OrdinalIgnoreCase))
            {
                AppLog.Information("Shortcuts skipped: there is no install record");
                return null;
            }

            var target = SafePath.Resolve(paths.AppDirectory, executableRelative);
            // A zero-length executable counts as not installed.
            if (!File.Exists(target) || new FileInfo(target).Length == 0L)
            {
                AppLog.Warning("Shortcuts skipped: {Path} is missing or empty", target);
                return null;
            }

            var bootstrapper = Path.GetFullPath(paths.InstalledBootstrapper);
            if (!File.Exists(bootstrapper))
            {
                // The shortcuts start the installed bootstrapper, so it must exist.
                AppLog.Warning("Shortcuts skipped: the installed bootstrapper {Path} is missing", bootstrapper);
                return null;
            }

            // The shortcut launches the bootstrapper but borrows the application executable's icon
            // at index 0, which is what IsCorrect expects.
            return new Wanted(Target: bootstrapper, WorkingDirectory: Path.GetFullPath(paths.Root), Icon: target);
        }
        catch (Exception error)
        {
            AppLog.Warning(error, "Shortcuts skipped: the installation could not be confirmed");
            return null;
        }
    }

    private static ShortcutResult EnsureOne(string label, string? folder, bool createFolder, Wanted wanted)
    {
        string? temporary = null;
        try
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return new ShortcutResult(label, ShortcutOutcome.Skipped, "Folder unknown");
            }

            if (!Directory.Exists(folder))
            {
                if (!createFolder)
                {
                    // The desktop always exists; its absence is unusual, and
                    // creating it ourselves would invent a profile.
                    return new ShortcutResult(label, ShortcutOutcome.Skipped, "Folder does not exist");
                }

                // Creates any missing parent folders as well.
                Directory.CreateDirectory(folder);
            }

            var link = Path.Combine(folder, ShortcutName);

            var exists = File.Exists(link);
            // An existing but unreadable or mistargeted shortcut falls through and is reported as
            // Repaired.
            if (exists && IsCorrect(link, wanted))
            {
                return new ShortcutResult(label, ShortcutOutcome.Unchanged);
            }

            // Eight hex digits of a new GUID: the name only needs to be unique
            // within this folder for the length of one create-and-move.
            temporary = Path.Combine(folder,
                ".codex-" + Guid.NewGuid().ToString("N")[..8] + ".tmp.lnk");

            Write(temporary, wanted);

            // Verify the file that will replace the original before anything is lost.
            if (!IsCorrect(temporary, wanted))
            {
                throw new IOException("The written shortcut did not read back correctly.");
            }

            if (exists)
            {
                // Clears a read-only attribute, which would otherwise make the overwriting move
                // fail.
                File.SetAttributes(link, FileAttributes.Normal);
            }

            // Replaced in one move, so the original is never removed before
            // its replacement exists.
            File.Move(temporary, link, overwrite: true);
            // The temporary name no longer exists after the move; clearing it skips the cleanup in
            // finally.
            temporary = null;

            AppLog.Information("{Label} shortcut {Action}: {Path}", label, exists ? "repaired" : "created", link);
            return new ShortcutResult(label, exists ? ShortcutOutcome.Repaired : ShortcutOutcome.Created);
        }
        catch (Exception error) when (error is UnauthorizedAccessException
            or IOException
            or COMException
            or System.ComponentModel.Win32Exception
            or InvalidCastException
            or NotSupportedException)
        {
            // Expected file-system and COM failures are warnings. Both branches return Failed
            // rather than throwing.
            AppLog.Warning(error, "The {Label} shortcut could not be written", label);
            return new ShortcutResult(label, ShortcutOutcome.Failed, error.Message);
        }
        catch (Exception error)
        {
            AppLog.Error(error, "The {Label} shortcut failed unexpectedly", label);
            return new ShortcutResult(label, ShortcutOutcome.Failed, error.Message);
        }
        finally
        {
            // Still set only when the temporary file was not moved into place.
            if (temporary is not null)
            {
                // Best effort: a leftover temporary shortcut is harmless.
                try
                {
                    File.Delete(temporary);
                }
                catch (Exception)
                {
                }
            }
        }
    }

    /// <summary>Reads the shortcut back and compares every field that matters.</summary>
    private static bool IsCorrect(string link, Wanted wanted)
    {
        IShellLinkW? shortcut = null;
        try
        {
            shortcut = (IShellLinkW)new ShellLink();
            ((IPersistFile)shortcut).Load(link, 0u);

            // The capacity is passed as a character count for the native buffer.
            var target = new StringBuilder(1024);
            shortcut.GetPath(target, target.Capacity, IntPtr.Zero, 0u);

            var working = new StringBuilder(1024);
            shortcut.GetWorkingDirectory(working, working.Capacity);

            var arguments = new StringBuilder(1024);
            shortcut.GetArguments(arguments, arguments.Capacity);

            var icon = new StringBuilder(1024);
            shortcut.GetIconLocation(icon, icon.Capacity, out var iconIndex);

            // Arguments must be empty and the icon index 0, matching exactly what Write sets.
            return Same(target.ToString(), wanted.Target)
                && Same(working.ToString(), wanted.WorkingDirectory)
                && arguments.Length == 0
                && Same(icon.ToString(), wanted.Icon)
                && iconIndex == 0;
        }
        catch (Exception error) when (error is COMException or IOException or InvalidCastException)
        {
            // Unreadable is the same as wrong: it is rewritten rather than left
            // pointing at somewhere else entirely.
            AppLog.Warning(error, "The existing shortcut {Path} is unreadable and will be rewritten", link);
            return false;
        }
        finally
        {
            if (shortcut is not null)
            {
                // Released here, on the STA thread that created it, rather than left to the
                // finalizer.
                Marshal.ReleaseComObject(shortcut);
            }
        }
    }

    /// <summary>
    /// Trailing separators are ignored, so "C:\Codex\" and "C:\Codex" compare equal.
    /// </summary>
    private static bool Same(string left, string right) =>
        string.Equals(left.TrimEnd('\\'), right.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);

    private static void Write(string link, Wanted wanted)
    {
        var shortcut = (IShellLinkW)new ShellLink();
        try
        {
            shortcut.SetPath(wanted.Target);
            shortcut.SetWorkingDirectory(wanted.WorkingDirectory);
            shortcut.SetArguments(string.Empty);
            shortcut.SetDescription(Description);
            // Save with Remember true makes the saved file the object's current file.
            shortcut.SetIconLocation(wanted.Icon, 0);
            ((IPersistFile)shortcut).Save(link, true);
        }
        finally
        {
            Marshal.ReleaseComObject(shortcut);
        }
    }

    /// <summary>What a correct shortcut points at.</summary>
    private sealed record Wanted(string Target, string WorkingDirectory, string Icon);

    /// <summary>
    /// Members must stay in native vtable order, unused ones included. GetClassID comes first as
    /// the inherited IPersist slot, and removing or reordering any member shifts every later call.
    /// </summary>
    [ComImport]
    [Guid("0000010B-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid ClassId);
        /// <summary>
        /// PreserveSig keeps the raw HRESULT, because IsDirty reports its answer as S_OK or S_FALSE
        /// rather than failing.
        /// </summary>
        [PreserveSig] int IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string FileName, uint Mode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string FileName,
            [MarshalAs(UnmanagedType.Bool)] bool Remember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string FileName);
        void GetCurFile([MarshalAs(UnmanagedType.LPWStr)] out string FileName);
    }

    /// <summary>
    /// Declaration order mirrors the native vtable; SetPath must remain the last slot.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder File, int MaxPath,
            IntPtr FindData, uint Flags);
        void GetIDList(out IntPtr IdList);
        void SetIDList(IntPtr IdList);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder Name, int MaxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string Name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder Directory, int MaxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string Directory);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder Arguments, int MaxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string Arguments);
        void GetHotkey(out short Hotkey);
        void SetHotkey(short Hotkey);
        void GetShowCmd(out int ShowCmd);
        void SetShowCmd(int ShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder IconPath,
            int MaxPath, out int Index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string IconPath, int Index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string RelativePath, uint Reserved);
        void Resolve(IntPtr Window, uint Flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string File);
    }
}
