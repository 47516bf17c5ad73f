using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;

namespace Calravex.BranchAuth.Client;

/// <summary>
/// DI registration for <see cref="BranchTokenClient"/>: options, the
/// named <c>HttpClient</c> the client calls the broker through, and the
/// token cache. Each consuming service registers this once in its own
/// startup; apps that always call with an explicit branch can skip it
/// entirely.
/// </summary>
/// <example>
/// <code>
/// // appsettings "BranchTokenClient" section:
/// builder.Services.AddBranchTokenClient(builder.Configuration);
/// builder.Services.AddHttpClient&lt;GoodsReceivedClient&gt;();
///
/// // Or configured in code (tests, self-contained deployments):
/// builder.Services.AddBranchTokenClient(o =>
/// {
///     o.BrokerUrl = new Uri("http://localhost:5277");
///     o.CallerAuth = "ServiceAccountToken";
///     o.ServiceAccountTokenPath =
///         "/var/run/secrets/kubernetes.io/serviceaccount/token";
/// });
///
/// public sealed class GoodsReceivedClient(HttpClient http,
///                                         IBranchTokenClient tokens)
/// {
///     public async Task&lt;ReceiveGoodsResponse?&gt; ReceiveAsync(
///         ReceiveGoodsRequest request, CancellationToken ct)
///     {
///         var token = await tokens.GetAsync(
///             request.CompanyId, request.BranchId,
///             "grn:receive-goods:write", ct);
///         using var message = new HttpRequestMessage(
///             HttpMethod.Post, "/api/goods-receipt");
///         message.Headers.Authorization = new("Bearer", token);
///         var response = await http.SendAsync(message, ct);
///         response.EnsureSuccessStatusCode();
///         return await response.Content
///             .ReadFromJsonAsync&lt;ReceiveGoodsResponse&gt;(cancellationToken: ct);
///     }
/// }
/// </code>
/// </example>
public static class BranchTokenClientServiceCollectionExtensions
{
    /// <summary>
    /// Adds the branch token client bound from
    /// <c>configuration.GetSection("BranchTokenClient")</c> (the
    /// "BranchTokenClient" convention is a recommendation; bind your own
    /// section and call the overload below to use another name).
    /// </summary>
    public static IServiceCollection AddBranchTokenClient(
        this IServiceCollection services, IConfiguration configuration)
    {
        // Checked up front because GetSection would otherwise fail later with a less direct error.
        ArgumentNullException.ThrowIfNull(configuration);
        // A missing section binds nothing and leaves defaults, which the validation in the core
        // method then rejects when the options are first resolved.
        services.AddOptions<BranchTokenClientOptions>()
            .Bind(configuration.GetSection(BranchTokenClientOptions.SectionName));
        return services.AddBranchTokenClientCore();
    }

    /// <summary>
    /// Use this overload to bind a differently named section or to set values in code; configure is
    /// stored and runs when the options are first resolved.
    /// </summary>
    public static IServiceCollection AddBranchTokenClient(
        this IServiceCollection services,
        Action<BranchTokenClientOptions> configure)
    {
        // Configure delegates run in registration order, so a later call can override values set
        // here; validation sees the combined result.
        services.AddOptions<BranchTokenClientOptions>().Configure(configure);
        return services.AddBranchTokenClientCore();
    }

    /// <summary>
    /// Both public overloads end here, so validation, the named HttpClient and the singletons are
    /// registered the same way whichever configuration source is used.
    /// </summary>
    private static IServiceCollection AddBranchTokenClientCore(
        this IServiceCollection services)
    {
        // A half-configured client option is a deployment bug; reject it
        // when the options are resolved.
        services.AddOptions<BranchTokenClientOptions>()
            .Validate(o => o.BrokerUrl is { IsAbsoluteUri: true },
                "BranchTokenClient:BrokerUrl must be an absolute URL.")
            .Validate(o => o.CallerAuth is "ServiceAccountToken"
                                       or "ClientCredentials",
                "BranchTokenClient:CallerAuth must be ServiceAccountToken or ClientCredentials.")
            .Validate(o => o.CallerAuth != "ServiceAccountToken"
                           || !string.IsNullOrWhiteSpace(o.ServiceAccountTokenPath),
                "BranchTokenClient:ServiceAccountTokenPath is required.")
            .Validate(o => o.CallerAuth != "ClientCredentials"
                           || o.ClientCredentials.TokenEndpoint is
                                  { IsAbsoluteUri: true }
                              && !string.IsNullOrWhiteSpace(o.ClientCredentials.ClientId)
                              && !string.IsNullOrWhiteSpace(o.ClientCredentials.ClientSecret)
                              && !string.IsNullOrWhiteSpace(o.ClientCredentials.Scope),
                "BranchTokenClient:ClientCredentials needs TokenEndpoint, ClientId, ClientSecret and Scope.")
            .Validate(o => o.ExpirySkewSeconds >= 0 && o.MaxRetries >= 0,
                "BranchTokenClient: negative values are not allowed.");

        // The named client the cache calls the broker through.
        services.AddHttpClient("Calravex.BranchAuth.Broker");

        // TryAdd keeps any TimeProvider registered earlier, so tests can supply a fake clock
        // before calling this and expiry checks will use it instead of the system clock.
        services.TryAddSingleton(TimeProvider.System);
        // Singleton so every consumer shares one token cache; TryAdd also makes a second
        // AddBranchTokenClient call harmless rather than adding a duplicate client.
        services.TryAddSingleton<IBranchTokenClient, BranchTokenClient>();
        return services;
    }
}
