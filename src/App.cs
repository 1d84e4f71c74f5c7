using System.IO;
using System.Windows;

using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Core.Versioning;
using dotnet_codex_bootstrapper.Features.Bootstrapping;
using dotnet_codex_bootstrapper.Features.Bootstrapping.Demo;
using dotnet_codex_bootstrapper.Infrastructure;
using dotnet_codex_bootstrapper.Services;

namespace dotnet_codex_bootstrapper;

public partial class App : Application
{
  public const string ScenarioArgument = "--scenario";

  private InstanceGuard Guard;

  public static DemoScenario ScenarioFrom(IReadOnlyList<string> Arguments) => StartupOptions.Parse(Arguments).Scenario;

  protected override void OnStartup(StartupEventArgs E)
  {
    base.OnStartup(E);
    StartupOptions Options = StartupOptions.Parse(E.Args);
    BootstrapperPaths Paths = BootstrapperPaths.Default();
    // Logging starts before the fatal handler attaches, so startup crashes are logged.
    AppLog.Initialize([Paths.LogDirectory, Path.Combine(Path.GetTempPath(), "CodexBootstrapper", "logs")], BootstrapperVersion.Display, Channels.NameOf(Options.Channel));
    FatalErrorHandler.Attach(this);
    AccentTheme.Apply(AccentTheme.ReadStored(AccentTheme.RegistryPath));

    AppLog.Information("Bootstrapper {Version} started (channel {Channel}, demo {Demo})", BootstrapperVersion.Display, Channels.NameOf(Options.Channel), Options.Demo);

    // The self-test exits before the demo, relocation and the mutex, so it runs even while another
    // instance is open.
    if (Options.SelfTestFile is not null)
    {
      SelfTest.Run(Options.SelfTestFile);
      Shutdown(0);
      return;
    }

    if (Options.Demo)
    {
      StartDemo(Options);
      return;
    }

    string Current = Environment.ProcessPath ?? string.Empty;

    // An after-update start without an operation fails and exits with code 1.
    if (Options.AfterUpdate && !CompleteHandoff(Options, Current)) { Shutdown(1); return; }

    // Skipped after an update so the handed-off copy does not relocate again. The original
    // arguments travel to the installed copy.
    if (!Options.NoRelocate && !Options.AfterUpdate && ShouldRelocate() && FirstRun.EnsureInstalled(Current, Paths, new ProcessLauncher(), string.Join(' ', E.Args)) == FirstRunOutcome.HandedOver)
    {
      Shutdown(0);
      return;
    }

    // The mutex is taken only after the relocation hand-off, so a copy that hands over never holds
    // it. The Global prefix shares it across sessions, and a second instance waits up to 2 seconds
    // before giving up.
    if (!InstanceGuard.TryAcquire("Global\\CodexBootstrapperMutex", TimeSpan.FromSeconds(2), out Guard))
    {
      AppLog.Warning("Another bootstrapper instance is already running");
      _ = MessageBox.Show("The Codex bootstrapper is already running.", "Codex Bootstrapper", MessageBoxButton.OK, MessageBoxImage.Information);
      Shutdown(0);
      return;
    }

    BootstrapperViewModel ViewModel = new(() => CreateOrchestrator(Options, Paths, Current));
    MainWindow = new MainWindow(ViewModel, null);
    MainWindow.Show();
    ViewModel.Start();
  }

  protected override void OnExit(ExitEventArgs E)
  {
    // Guard is null when startup exited before acquiring the mutex.
    Guard?.Dispose();
    AppLog.Information("Bootstrapper exited with code {Code}", E.ApplicationExitCode);
    AppLog.Close();
    base.OnExit(E);
  }

  /// <summary>
  /// For example, NoLaunch alone gives "--channel &lt;name&gt; --no-launch".
  /// </summary>
  public static string HandoffArgumentsFor(StartupOptions Options) => $"--channel {Channels.NameOf(Options.Channel)}"
    + (Options.NoLaunch ? " --no-launch" : string.Empty) + (Options.NoRelocate ? " --no-relocate" : string.Empty);

  private static bool ShouldRelocate() => true;

  private static bool CompleteHandoff(StartupOptions Options, string Current)
  {
    if (Options.Operation is null)
    {
      return false;
    }

    return SelfUpdater.CompleteHandoff(Current, Options.Operation, Options.ParentId, Options.Expect, BootstrapperVersion.Display);
  }

  private void StartDemo(StartupOptions Options)
  {
    DemoController Controller = new(Options.Scenario);
    BootstrapperViewModel ViewModel = new(Controller.CreateFlow);
    MainWindow = new MainWindow(ViewModel, Controller);
    MainWindow.Show();
    ViewModel.Start();
  }

  private static IBootstrapperFlow CreateOrchestrator(StartupOptions Options, BootstrapperPaths Paths, string Current)
  {
    CdnEndpoints Endpoints = CdnEndpoints.Create();
    CdnClient Client = new(CdnClient.CreateHttpClient(), Endpoints, new RetryPolicy(4, null, null));
    ProcessLauncher Launcher = new();
    FileDownloader Downloader = new(Client);
    // Windows paths are case-insensitive, so both are normalized and compared ignoring case.
    // Shortcuts are managed only when running from the install location.
    bool Installed = string.Equals(Path.GetFullPath(Current), Path.GetFullPath(Paths.InstalledBootstrapper), StringComparison.OrdinalIgnoreCase);

    return new UpdateOrchestrator(new OrchestratorOptions(
      Options.Channel,
      Paths,
      new ManifestFetcher(Client),
      Downloader,
      new IntegrityChecker(),
      new InstallStateStore(Paths),
      new Installer(Paths, new AppProcessProbe()),
      new RuntimeDetector(),
      new RuntimeInstaller(Downloader, Launcher, null),
      new SelfUpdater(Launcher, null),
      new AppLauncher(Launcher, 3000),
      Current,
      BootstrapperVersion.Display,
      !Options.NoLaunch,
      Installed,
      HandoffArgumentsFor(Options),
      60,
      null,
      Installed ? new ShortcutService(ShortcutLocations.Resolve()) : null,
      new LoaderUpdater(Paths, Endpoints, Downloader, null)));
  }
}
