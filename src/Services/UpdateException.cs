namespace dotnet_codex_bootstrapper.Services;

/// <summary>A failure in the update service, carrying its stable support code.</summary>
public class UpdateException : Exception
{
    /// <summary>Creates an exception with a support code and optional cause.</summary>
    public UpdateException(string code, string message, Exception? inner = null)
        : base(message, inner)
    {
        // Stable support codes: CdnException always uses E-NET and HashMismatchException always
        // uses E-HASH.
        Code = code;
    }

    /// <summary>The stable support code (for example E-NET).</summary>
    public string Code { get; }
}

/// <summary>A CDN, network or timeout failure; retriable.</summary>
public sealed class CdnException : UpdateException
{
    /// <summary>Creates the exception, optionally carrying the HTTP status.</summary>
    public CdnException(string message, int? statusCode = null, Exception? inner = null)
        : base("E-NET", message, inner)
    {
        // Null means no HTTP response was received. IsTransient treats null, any 5xx, 408 and 429
        // as retriable, so 503 retries and 404 does not.
        StatusCode = statusCode;
    }

    /// <summary>HTTP status when the server returned one.</summary>
    public int? StatusCode { get; }

    /// <summary>True when the condition may clear on its own.</summary>
    public bool IsTransient => StatusCode is null or >= 500 or 408 or 429;
}

/// <summary>A recomputed digest did not match its trusted source; restart only.</summary>
public sealed class HashMismatchException : UpdateException
{
    /// <summary>Creates the exception for an integrity failure.</summary>
    public HashMismatchException(string message)
        : base("E-HASH", message)
    {
    }
}
