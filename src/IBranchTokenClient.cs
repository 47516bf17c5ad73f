using System.Collections.Concurrent;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace Calravex.BranchAuth.Client;

/// <summary>
/// Supplies the bearer token a service sends to another service, branch
/// by branch. A token is requested for a <c>company_id</c>/<c>branch_id</c>
/// pair and a specific verb, so you must obtain -- and send -- the token
/// of the branch being acted on, not your own.
/// </summary>
public interface IBranchTokenClient
{
    /// <summary>
    /// Returns a bearer token for <paramref name="companyId"/> /
    /// <paramref name="branchId"/> carrying the <paramref name="scope"/>
    /// verb.
    /// </summary>
    Task<string> GetAsync(int companyId, int branchId, string scope,
                          CancellationToken cancellationToken = default);
}

/// <summary>
/// Asks the token broker for branch tokens and caches each one until shortly before it expires.
/// Registered as a singleton by <c>AddBranchTokenClient</c>, so every consumer shares the cache.
/// </summary>
public sealed class BranchTokenClient(
    IHttpClientFactory httpClientFactory,
    IOptions<BranchTokenClientOptions> options,
    TimeProvider timeProvider) : IBranchTokenClient
{
    // Read here so that a bad configuration fails when the client is resolved, not on first use.
    private readonly BranchTokenClientOptions _options = options.Value;

    // "token" under BrokerUrl, whether or not BrokerUrl ends with a slash.
    private readonly Uri _tokenUrl = new(options.Value.BrokerUrl!.AbsoluteUri.TrimEnd('/') + "/token");

    private readonly ConcurrentDictionary<(int, int, string), (string Token, DateTimeOffset RenewAt)> _cache = new();

    /// <inheritdoc/>
    public async Task<string> GetAsync(int companyId, int branchId, string scope,
                                       CancellationToken cancellationToken = default)
    {
        var key = (companyId, branchId, scope);
        if (_cache.TryGetValue(key, out var cached) && timeProvider.GetUtcNow() < cached.RenewAt)
            return cached.Token;

        var bearer = await GetCallerTokenAsync(cancellationToken);
        TokenResponse response;
        try
        {
            response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, _tokenUrl)
            {
                Content = JsonContent.Create(new TokenRequest(companyId, branchId, scope),
                                             ClientJsonContext.Default.TokenRequest),
                Headers = { Authorization = new("Bearer", bearer) },
            }, cancellationToken);
        }
        catch (BrokerRequestException ex) when (ex is { StatusCode: 403, Error: "branch_not_entitled" })
        {
            throw new BranchNotEntitledException(companyId, branchId, scope);
        }

        var renewAt = timeProvider.GetUtcNow().AddSeconds(response.ExpiresIn - _options.ExpirySkewSeconds);
        _cache[key] = (response.AccessToken, renewAt);
        return response.AccessToken;
    }

    /// <summary>The token that proves this service's own identity to the broker.</summary>
    private async Task<string> GetCallerTokenAsync(CancellationToken cancellationToken)
    {
        if (_options.CallerAuth != "ClientCredentials")
        {
            // Read on every broker call: the kubelet rotates the projected token file.
            return (await File.ReadAllTextAsync(_options.ServiceAccountTokenPath, cancellationToken)).Trim();
        }

        var cc = _options.ClientCredentials;
        var response = await SendAsync(() => new HttpRequestMessage(HttpMethod.Post, cc.TokenEndpoint)
        {
            Content = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = cc.ClientId,
                ["client_secret"] = cc.ClientSecret,
                ["scope"] = cc.Scope,
            }),
        }, cancellationToken);
        return response.AccessToken;
    }

    /// <summary>
    /// Sends a token request, retrying 5xx answers, network failures and attempts that run past
    /// RequestTimeout with a capped exponential backoff. A 4xx is a refusal and is not retried.
    /// </summary>
    private async Task<TokenResponse> SendAsync(Func<HttpRequestMessage> createRequest,
                                                CancellationToken cancellationToken)
    {
        var http = httpClientFactory.CreateClient("Calravex.BranchAuth.Broker");
        for (var attempt = 0; ; attempt++)
        {
            BrokerUnavailableException failure;
            using var timeout = new CancellationTokenSource(_options.RequestTimeout, timeProvider);
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
            try
            {
                // A request message can be sent only once, so each attempt builds its own.
                using var request = createRequest();
                using var response = await http.SendAsync(request, linked.Token);
                if (response.IsSuccessStatusCode)
                {
                    return (await response.Content.ReadFromJsonAsync(
                        ClientJsonContext.Default.TokenResponse, linked.Token))!;
                }

                var status = (int)response.StatusCode;
                ErrorResponse? body = null;
                try
                {
                    body = await response.Content.ReadFromJsonAsync(ClientJsonContext.Default.ErrorResponse, linked.Token);
                }
                catch (JsonException)
                {
                    // A proxy's HTML error page has no error code; the status still says what happened.
                }

                var error = body?.Error ?? "";
                var message = $"Token request failed with HTTP {status} '{error}': {body?.ErrorDescription}";
                if (status < 500)
                    throw new BrokerRequestException(status, error, message);
                failure = new BrokerUnavailableException(status, error, message);
            }
            catch (HttpRequestException ex)
            {
                failure = new BrokerUnavailableException($"Token request failed: {ex.Message}", ex);
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                failure = new BrokerUnavailableException(
                    $"Token request timed out after {_options.RequestTimeout}.", ex);
            }

            if (attempt >= _options.MaxRetries)
                throw failure;
            var delay = _options.RetryBaseDelay * Math.Pow(2, attempt);
            await Task.Delay(delay < _options.MaxRetryDelay ? delay : _options.MaxRetryDelay,
                             timeProvider, cancellationToken);
        }
    }
}
