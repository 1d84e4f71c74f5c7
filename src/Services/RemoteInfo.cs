namespace dotnet_codex_bootstrapper.Services;

// A remote file's identity: the server's MD5 plus the size we expect on the
// wire.
public sealed record RemoteInfo(string Md5, long Length);
