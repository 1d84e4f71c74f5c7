// CDN stand-in (see Program.cs): serves a folder over HTTP on 127.0.0.1. GET and HEAD carry
// Content-Length and an ETag that is the quoted MD5 of the file; "Range: bytes=N-" answers 206
// with Content-Range; anything missing or outside the folder is 404.
using System.Net;
using System.Security.Cryptography;

namespace CdnStandIn;

public sealed class StandInServer : IDisposable
{
    private readonly string Root;
    private readonly HttpListener Listener = new();

    public StandInServer(string Folder, int Port)
    {
        Root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Folder));
        BaseUrl = $"http://127.0.0.1:{Port}/";
        Listener.Prefixes.Add(BaseUrl);
        Listener.Start();
        _ = Task.Run(AcceptAsync);
    }

    public string BaseUrl { get; }

    public void Dispose() => Listener.Close();

    private async Task AcceptAsync()
    {
        while (Listener.IsListening)
        {
            HttpListenerContext Context;
            try
            {
                Context = await Listener.GetContextAsync();
            }
            catch (Exception Error) when (Error is HttpListenerException or ObjectDisposedException or InvalidOperationException)
            {
                return;
            }

            _ = Task.Run(() => Serve(Context));
        }
    }

    private void Serve(HttpListenerContext Context)
    {
        HttpListenerResponse Response = Context.Response;
        try
        {
            string Method = Context.Request.HttpMethod;
            string Full = Path.GetFullPath(Path.Combine(Root, Uri.UnescapeDataString(Context.Request.Url!.AbsolutePath).TrimStart('/')));
            if (Method is not ("GET" or "HEAD"))
            {
                Response.StatusCode = 405;
                return;
            }

            if (!Full.StartsWith(Root + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(Full))
            {
                Response.StatusCode = 404;
                return;
            }

            byte[] Bytes = File.ReadAllBytes(Full);
            Response.AddHeader("ETag", $"\"{Convert.ToHexStringLower(MD5.HashData(Bytes))}\"");
            int From = 0;
            string? Range = Context.Request.Headers["Range"];
            if (Range is not null)
            {
                if (!Range.StartsWith("bytes=", StringComparison.Ordinal) || !Range.EndsWith('-')
                    || !int.TryParse(Range[6..^1], out From) || From < 0 || From >= Bytes.Length)
                {
                    Response.StatusCode = 416;
                    Response.AddHeader("Content-Range", $"bytes */{Bytes.Length}");
                    return;
                }

                Response.StatusCode = 206;
                Response.AddHeader("Content-Range", $"bytes {From}-{Bytes.Length - 1}/{Bytes.Length}");
            }

            Response.ContentLength64 = Bytes.Length - From;
            if (Method == "GET")
                Response.OutputStream.Write(Bytes, From, Bytes.Length - From);
        }
        catch (Exception Error) when (Error is IOException or HttpListenerException or UnauthorizedAccessException)
        {
            Response.StatusCode = 500;
        }
        finally
        {
            try { Response.Close(); } catch (Exception Error) when (Error is HttpListenerException or ObjectDisposedException) { }
        }
    }
}
