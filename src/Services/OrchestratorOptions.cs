/*
 * Groups the update channel, bootstrapper paths, the download, install, runtime, self-update and
 * launch services, and the current executable's path and version text into one immutable record.
 */
using dotnet_codex_bootstrapper.Core;
using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Manifest;

namespace dotnet_codex_bootstrapper.Services;

/// <summary>
/// Omitted trailing arguments default to launching the app, allowing self-update, empty handoff
/// arguments, 60 close-wait attempts, and null delay, shortcut and loader services.
/// </summary>
public sealed record OrchestratorOptions(
    Channel Channel,
    BootstrapperPaths Paths,
    ManifestFetcher Fetcher,
    FileDownloader Downloader,
    IntegrityChecker Integrity,
    InstallStateStore State,
    Installer Installer,
    IRuntimeDetector RuntimeDetector,
    RuntimeInstaller RuntimeInstaller,
    SelfUpdater SelfUpdater,
    AppLauncher Launcher,
    string CurrentExecutable,
    string CurrentVersionText,
    bool LaunchApp = true,
    bool AllowSelfUpdate = true,
    string HandoffArguments = "",
    int CloseWaitAttempts = 60,
    Func<TimeSpan, CancellationToken, Task>? Delay = null,
    ShortcutService? Shortcuts = null,
    LoaderUpdater? Loaders = null);
