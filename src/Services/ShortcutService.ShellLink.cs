using System.Runtime.InteropServices;

namespace dotnet_codex_bootstrapper.Services;

public sealed partial class ShortcutService
{
    /// <summary>The shell's link object, which IShellLinkW and IPersistFile are asked of.</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }
}
