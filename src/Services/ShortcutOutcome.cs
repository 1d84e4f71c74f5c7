/*
 * Five shortcut results, Skipped (0) through Failed (4), in declaration order.
 */
namespace dotnet_codex_bootstrapper.Services;

public enum ShortcutOutcome
{
	Skipped,
	Unchanged,
	Created,
	Repaired,
	Failed
}
