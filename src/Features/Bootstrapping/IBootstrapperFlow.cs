using System;
using System.Threading;
using System.Threading.Tasks;

namespace dotnet_codex_bootstrapper.Features.Bootstrapping;

/// <summary>
/// The update sequence, reporting its progress as it runs.
/// </summary>
public interface IBootstrapperFlow
{
	Task RunAsync(IProgress<BootstrapperSnapshot> Progress, CancellationToken Cancel);
}
