namespace Calravex.BranchAuth.Client;

/// <summary>
/// The broker is unreachable or failing.
/// </summary>
public sealed class BrokerUnavailableException : BrokerRequestException
{
    /// <summary>Parameterless ctor, present for exception-serialization compatibility.</summary>
    public BrokerUnavailableException() { }

    /// <summary>Constructs with a message only.</summary>
    public BrokerUnavailableException(string message) : base(message) { }

    /// <summary>Constructs with a message and an inner exception.</summary>
    public BrokerUnavailableException(string message, Exception innerException) : base(message, innerException) { }

    /// <summary>Constructs with the broker's HTTP status, error code, and composed message.</summary>
    public BrokerUnavailableException(int statusCode, string error, string message) : base(statusCode, error, message) { }
}
