using System.Windows;

namespace dotnet_codex_bootstrapper.Infrastructure;

/// <summary>
/// Logs every unhandled exception, tells the user once and ends the program with exit code 1.
/// </summary>
public static class FatalErrorHandler
{
    private static int Told;

    public static void Attach(Application App)
    {
        App.DispatcherUnhandledException += (_, E) =>
        {
            E.Handled = true;
            Fail(E.Exception, "dispatcher");
        };
        AppDomain.CurrentDomain.UnhandledException += (_, E) =>
            Fail(E.ExceptionObject as Exception ?? new InvalidOperationException("Unknown failure"), "application domain");
        TaskScheduler.UnobservedTaskException += (_, E) =>
        {
            E.SetObserved();
            Fail(E.Exception, "task");
        };
    }

    private static void Fail(Exception Error, string Source)
    {
        AppLog.Error(Error, "Unhandled exception from the {Source}", Source);
        if (Interlocked.Exchange(ref Told, 1) != 0)
            return;

        _ = MessageBox.Show("The Codex bootstrapper ran into an unexpected problem and has to close. The log has the details.",
            "Codex Bootstrapper", MessageBoxButton.OK, MessageBoxImage.Error);
        AppLog.Close();
        Environment.Exit(1);
    }
}
