namespace Calravex.BranchAuth.Client;

/// <summary>
/// Base client exception for token-broker failures. The broker's response is exposed as
/// <see cref="StatusCode"/> / <see cref="Error"/>.
/// </summary>
public class BrokerRequestException : Exception
{
    /// <summary>Parameterless ctor, present for exception-serialization compatibility.</summary>
    public BrokerRequestException() { }

    /// <summary>Constructs with a message only (no HTTP status or error code).</summary>
    public BrokerRequestException(string message) : base(message) { }

    /// <summary>Constructs with a message and an inner exception.</summary>
    public BrokerRequestException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>Constructs with the broker's HTTP status, error code, and the composed message.</summary>
    public BrokerRequestException(int statusCode, string error, string message) : base(message)
    {
        // Only this constructor sets StatusCode and Error. The message-only, inner-exception and
        // parameterless constructors leave StatusCode at 0 and Error null, so a zero status means
        // no broker response was recorded, not an HTTP code.
        StatusCode = statusCode;
        Error = error;
    }

    /// <summary>HTTP status code returned by the broker.</summary>
    public int StatusCode { get; }

    /// <summary>Broker error code (null when not set).</summary>
    public string? Error { get; }
}
