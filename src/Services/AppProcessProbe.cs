/*
 * Reports whether a process started from the given executable path is running, by matching
 * same-named processes on their full module path, ignoring case.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text.Json;

using dotnet_codex_bootstrapper.Core.Configuration;

namespace dotnet_codex_bootstrapper.Services;

public sealed class AppProcessProbe : IAppProcessProbe
{
	public bool IsRunning(string ExecutablePath)
	{
		foreach(var Candidate in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ExecutablePath)))
		{
			using(Candidate)
			{
				try
				{
					if(string.Equals(Candidate.MainModule?.FileName, ExecutablePath, StringComparison.OrdinalIgnoreCase))
					{
						return true;
					}
				}
				catch(Exception)
				{
					// If reading the module path throws, the same-named process still counts as
					// running.
					return true;
				}
			}
		}
		return false;
	}
}
