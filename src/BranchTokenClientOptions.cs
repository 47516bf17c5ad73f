using System.Text.Json.Serialization;

namespace Calravex.BranchAuth.Client;

/// <summary>
/// Options for the token-broker client. Bind from configuration section "BranchTokenClient".
/// </summary>
public sealed class BranchTokenClientOptions
{
    /// <summary>Configuration section name: <c>BranchTokenClient</c>.</summary>
    public const string SectionName = "BranchTokenClient";

    /// <summary>Base URL of the token-broker. Required.</summary>
    public Uri? BrokerUrl { get; set; }

    /// <summary>
    /// Path to the kubelet-projected ServiceAccount token (<c>callerAuth</c>=ServiceAccountToken).
    /// Default: <c>/var/run/secrets/tokens/token-broker</c>.
    /// </summary>
    public string ServiceAccountTokenPath { get; set; } = "/var/run/secrets/tokens/token-broker";

    /// <summary>Seconds of headroom subtracted from a cached token's lifetime. Default 60.</summary>
    public int ExpirySkewSeconds { get; set; } = 60;

    /// <summary>Max retries on network errors and HTTP 5xx (not seconds — a count). Default 3.</summary>
    public int MaxRetries { get; set; } = 3;

    /// <summary>Base retry delay. Default 200 ms.</summary>
    public TimeSpan RetryBaseDelay { get; set; } = TimeSpan.FromMilliseconds(200);

    /// <summary>Cap on a single backoff delay. Default 10 s.</summary>
    public TimeSpan MaxRetryDelay { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>Per-attempt broker HTTP timeout. Default 10 s.</summary>
    public TimeSpan RequestTimeout { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// How this service proves its own identity to the broker: <c>ServiceAccountToken</c> (default) or
    /// <c>ClientCredentials</c> (see <see cref="ClientCredentials"/>).
    /// </summary>
    public string CallerAuth { get; set; } = "ServiceAccountToken";

    /// <summary>Settings for <c>callerAuth=ClientCredentials</c> (ignored for <c>ServiceAccountToken</c>).</summary>
    public ClientCredentialsSettings ClientCredentials { get; set; } = new();
}

/// <summary>Client-credentials settings for token-broker callers.</summary>
public sealed class ClientCredentialsSettings
{
    /// <summary>Token endpoint of the identity provider.</summary>
    public Uri? TokenEndpoint { get; set; }

    /// <summary>OAuth client_id.</summary>
    public string ClientId { get; set; } = "";

    /// <summary>
    /// OAuth client_secret.
    /// Keep it out of source control — inject from a Kubernetes secret/env var at runtime.
    /// </summary>
    public string ClientSecret { get; set; } = "";

    /// <summary>Requested scope. Default <c>token-broker</c>.</summary>
    public string Scope { get; set; } = "token-broker";

    /// <inheritdoc/>
    public override string ToString() =>
        $"ClientCredentialsSettings {{ TokenEndpoint = {TokenEndpoint}, ClientId = {ClientId}, ClientSecret = [redacted], Scope = {Scope} }}";
}
