/*
 * Fixed demo data: the names checked for integrity, the files an update can change along with
 * their sizes, the bootstrapper executable, and a stable made-up size for any other name.
 */
namespace dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;

public sealed record DemoFile(string Name, long Bytes);

public static class DemoFileCatalog
{
    public const string BootstrapperExecutable = "CodexBootstrapper.exe";

    /// <summary>
    /// Order matters here, because scenarios check only the first IntegrityFiles names and damaged
    /// files are chosen by their position in this list.
    /// </summary>
    public static IReadOnlyList<string> IntegrityPool { get; } =
    [
        "dotnet-codex-ui.dll",
        "dotnet-codex-ui.exe",
        "dotnet-codex-ui.deps.json",
        "dotnet-codex-ui.runtimeconfig.json",
        "Newtonsoft.Json.dll",
        "Serilog.dll",
        "Serilog.Sinks.File.dll",
        "Serilog.Sinks.Async.dll",
        "CefSharp.dll",
        "CefSharp.Core.dll",
        "CefSharp.Wpf.dll",
        "libcef.dll",
        "chrome_elf.dll",
        "icudtl.dat",
        "resources.pak",
        "bin/language-server/node.exe",
        "bin/language-server/luau-lsp.exe",
        "bin/language-server/darklua.exe",
        "bin/language-server/dist/server/index.js",
        "bin/language-server/dist/client/monaco.bundle.js",
        "bin/language-server/dist/client/luau.worker.js",
        "bin/language-server/dist/client/editor.worker.js",
        "bin/language-server/dist/client/codicon.ttf",
        "Assets/Fonts/Inter-VariableFont_opsz,wght.ttf",
        "Assets/Images/Primary.png",
        "Assets/Images/Logo.png",
        "bin/language-server/dist/client/themes/codex-dark-with-a-very-long-descriptive-theme-name-that-keeps-going-and-going.json",
        "workspace/default.project.json",
        "scripts/readme.txt",
        "autoexec/startup.lua"
    ];

    /// <summary>
    /// Files an update can replace, with fixed sizes in bytes. Scenarios take the first
    /// UpdatedFiles entries, and entries whose name is already queued as a repair are skipped.
    /// </summary>
    public static IReadOnlyList<DemoFile> UpdatePool { get; } =
    [
        new("dotnet-codex-ui.dll", 9_400_000),
        new("bin/language-server/dist/server/index.js", 3_200_000),
        new("bin/language-server/dist/client/monaco.bundle.js", 14_800_000),
        new("Assets/Images/Primary.png", 2_100_000),
        new("CefSharp.Wpf.dll", 640_000),
        new("bin/language-server/luau-lsp.exe", 11_700_000)
    ];

    public static DemoFile Bootstrapper { get; } = new(BootstrapperExecutable, 4_800_000);

    /// <summary>
    /// Builds the size from a string hash that starts at 17 and multiplies by 31 for each
    /// character. The hash is reduced to 0 to 2,599,999 and offset by 120,000, so the result lies
    /// between 120,000 and 2,719,999 bytes and is the same for a given name on every call.
    /// </summary>
    public static long SizeOf(string Name)
        => 120_000 + Math.Abs(Name.Aggregate(17, (Hash, Letter) => Hash * 31 + Letter)) % 2_600_000;
}
