// CDN stand-in: a small working replacement for the bootstrapper's update CDN, which cannot be
// had here. It serves a folder on 127.0.0.1 until it is stopped (Ctrl+C).
// Usage: dotnet run --project stubs/CdnStandIn -- <folder> <port>
using CdnStandIn;

if (args.Length != 2 || !int.TryParse(args[1], out int Port))
{
    Console.Error.WriteLine("usage: CdnStandIn <folder> <port>");
    return 2;
}

using StandInServer Server = new(args[0], Port);
Console.WriteLine($"Serving {Path.GetFullPath(args[0])} at {Server.BaseUrl}");
using ManualResetEventSlim Stop = new();
Console.CancelKeyPress += (_, E) =>
{
    E.Cancel = true;
    Stop.Set();
};
Stop.Wait();
return 0;
