/*
 * Contract answering, for an executable path, whether that program is running.
 */
namespace dotnet_codex_bootstrapper.Services;

public interface IAppProcessProbe
{
	bool IsRunning(string ExecutablePath);
}
