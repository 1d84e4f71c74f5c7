/*
 * Process start-up behind an interface: Start returns a disposable handle that exposes the id,
 * exit state and exit code, a timed wait and Kill.
 */
using System;

namespace dotnet_codex_bootstrapper.Infrastructure;

/// <summary>Starts processes.</summary>
public interface IProcessLauncher
{
	IStartedProcess Start(string FileName, string Arguments, string WorkingDirectory, bool UseShellExecute);
}

/// <summary>A process started by <see cref="IProcessLauncher"/>.</summary>
public interface IStartedProcess : IDisposable
{
	int Id { get; }

	bool HasExited { get; }

	int ExitCode { get; }

	bool WaitForExit(int Milliseconds);

	void Kill();
}
