namespace dotnet_codex_bootstrapper.Services;

using dotnet_codex_bootstrapper.Core.Configuration;
using dotnet_codex_bootstrapper.Infrastructure;

/// <summary>Outcome of a shortcut attempt.</summary>
public sealed record ShortcutResult(string Location, ShortcutOutcome Outcome, string? Detail = null);
