/*
 * Tests the branch token client as a consuming service resolves it from the container, so options
 * binding and validation are exercised too. Every outgoing HTTP request, to the broker or the
 * identity provider, goes to the in-class Handler. Handler records the request and its body in
 * _sent, then answers through _respond, which each test may replace. A FakeTimeProvider registered
 * as the container's TimeProvider lets tests move time forward to expire cached tokens and fire
 * request timeouts without waiting.
 */
using System.Net;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Time.Testing;
using Xunit;

namespace Calravex.BranchAuth.Client.Tests;

/// <summary>
/// Drives IBranchTokenClient as a service gets it from AddBranchTokenClient, with the broker and
/// the identity provider answered by a primary handler on the named client and a fake clock.
/// </summary>
public sealed class BranchTokenClientTests : IDisposable
{
    /// <summary>
    /// Holds the service account token that the client sends as the bearer. It is a temp file per
    /// test instance so rotation in one test cannot leak into another.
    /// </summary>
    private readonly string _tokenFile = Path.GetTempFileName();
    private readonly FakeTimeProvider _time = new();
    /// <summary>
    /// Filled in send order, so _sent.Count after an add is the 1-based attempt number passed to
    /// _respond, and counts prove how many retries happened.
    /// </summary>
    private readonly List<(HttpRequestMessage Request, string Body)> _sent = [];

    // Answers the n-th request (from 1); by default a new broker token each time.
    private Func<int, CancellationToken, HttpResponseMessage> _respond =
        (n, _) => Answer(HttpStatusCode.OK, $$"""{"access_token":"broker-{{n}}","expires_in":3600}""");

    /// <summary>
    /// The trailing newline is deliberate: the posting test expects "Bearer sa-token", so the
    /// client is expected to trim it.
    /// </summary>
    public BranchTokenClientTests() => File.WriteAllText(_tokenFile, "sa-token\n");

    public void Dispose() => File.Delete(_tokenFile);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task Registers_from_a_configuration_section_or_in_code(bool fromConfiguration)
    {
        // Both paths must yield the same client; the base URL keeps its "tenant" path segment
        // without a trailing slash, and the token endpoint is expected to be appended to it rather
        // than replace it.
        var client = Resolve(services => _ = fromConfiguration
            ? services.AddBranchTokenClient(new ConfigurationBuilder().AddInMemoryCollection(
                new Dictionary<string, string?>
                {
                    ["BranchTokenClient:BrokerUrl"] = "http://broker.test/tenant",
                    ["BranchTokenClient:ServiceAccountTokenPath"] = _tokenFile,
                }).Build())
            : services.AddBranchTokenClient(o =>
            {
                o.BrokerUrl = new("http://broker.test/tenant");
                o.ServiceAccountTokenPath = _tokenFile;
            }));

        Assert.Equal("broker-1", await client.GetAsync(1, 2, "s"));
        Assert.Equal("http://broker.test/tenant/token", _sent[0].Request.RequestUri!.ToString());
    }

    /// <summary>
    /// Each entry breaks exactly one setting on top of the valid defaults in Resolve. The
    /// ClientCredentials entry sets an id and a secret but leaves TokenEndpoint unset.
    /// </summary>
    public static TheoryData<Action<BranchTokenClientOptions>> BadOptions => new()
    {
        o => o.BrokerUrl = null,
        o => o.BrokerUrl = new("relative", UriKind.Relative),
        o => o.CallerAuth = "Kerberos",
        o => o.ServiceAccountTokenPath = " ",
        o => { o.CallerAuth = "ClientCredentials"; o.ClientCredentials.ClientId = "svc"; o.ClientCredentials.ClientSecret = "x"; },
        o => o.ExpirySkewSeconds = -1,
        o => o.MaxRetries = -1,
    };

    /// <summary>
    /// Only Resolve sits inside the assertion, so validation must fail when the client is first
    /// built, before any GetAsync call.
    /// </summary>
    [Theory]
    [MemberData(nameof(BadOptions))]
    public void Rejects_bad_options_when_resolved(Action<BranchTokenClientOptions> bad) =>
        Assert.Throws<OptionsValidationException>(() => Resolve(bad));

    [Fact]
    public async Task Posts_the_branch_with_the_service_account_token_read_for_each_call()
    {
        var client = Resolve();

        Assert.Equal("broker-1", await client.GetAsync(7, 42, "grn:receive-goods:write"));
        // The second call uses branch 43 so no cached token can answer it, forcing a fresh post
        // that must carry the rotated file content.
        File.WriteAllText(_tokenFile, "rotated");
        await client.GetAsync(7, 43, "grn:receive-goods:write");

        var (request, body) = _sent[0];
        Assert.Equal(HttpMethod.Post, request.Method);
        Assert.Equal("http://broker.test/token", request.RequestUri!.ToString());
        Assert.Equal("Bearer sa-token", request.Headers.Authorization!.ToString());
        Assert.Equal("""{"company_id":7,"branch_id":42,"scope":"grn:receive-goods:write"}""", body);
        Assert.Equal("Bearer rotated", _sent[1].Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task Sends_the_client_credentials_token_to_the_broker()
    {
        // The first request goes to the identity provider and the second to the broker, so n picks
        // which token each one gets.
        _respond = (n, _) => Answer(HttpStatusCode.OK,
            $$"""{"access_token":"{{(n == 1 ? "idp-token" : "broker-token")}}","expires_in":300}""");
        var client = Resolve(o =>
        {
            o.CallerAuth = "ClientCredentials";
            o.ClientCredentials.TokenEndpoint = new("http://idp.test/connect/token");
            o.ClientCredentials.ClientId = "svc";
            o.ClientCredentials.ClientSecret = "s3cret";
        });

        Assert.Equal("broker-token", await client.GetAsync(1, 2, "s"));

        Assert.Equal("http://idp.test/connect/token", _sent[0].Request.RequestUri!.ToString());
        // The form must carry exactly these fields in this order, with "token-broker" as the
        // requested scope.
        Assert.Equal("grant_type=client_credentials&client_id=svc&client_secret=s3cret&scope=token-broker", _sent[0].Body);
        Assert.Equal("Bearer idp-token", _sent[1].Request.Headers.Authorization!.ToString());
    }

    [Fact]
    public async Task Caches_each_branch_token_until_its_expiry_less_the_skew()
    {
        var client = Resolve();

        Assert.Equal("broker-1", await client.GetAsync(1, 2, "s"));
        // With expires_in 3600 and a 60 s skew, the token is reused up to 3539 s. Branch 3 has its
        // own cache entry, so it costs one request and takes "broker-2".
        _time.Advance(TimeSpan.FromSeconds(3600 - 60 - 1));
        Assert.Equal("broker-1", await client.GetAsync(1, 2, "s"));
        Assert.Equal("broker-2", await client.GetAsync(1, 3, "s"));
        // At 3600 - 60 = 3540 s the cached token counts as expired, so the third request returns
        // "broker-3".
        _time.Advance(TimeSpan.FromSeconds(1));
        Assert.Equal("broker-3", await client.GetAsync(1, 2, "s"));
    }

    [Fact]
    public async Task Retries_a_5xx_then_succeeds()
    {
        // A 503 on the first attempt is retried; the 200 on the second ends the call, giving two
        // sends.
        _respond = (n, _) => n == 1
            ? Answer(HttpStatusCode.ServiceUnavailable, "{}")
            : Answer(HttpStatusCode.OK, """{"access_token":"late","expires_in":60}""");

        Assert.Equal("late", await Resolve().GetAsync(1, 2, "s"));
        Assert.Equal(2, _sent.Count);
    }

    [Fact]
    public async Task Throws_unavailable_with_the_last_5xx_when_retries_run_out()
    {
        // With MaxRetries 2 there are three attempts, and the exception carries the status and
        // "error" field of the last 502.
        _respond = (_, _) => Answer(HttpStatusCode.BadGateway, """{"error":"upstream"}""");

        var ex = await Assert.ThrowsAsync<BrokerUnavailableException>(
            () => Resolve(o => o.MaxRetries = 2).GetAsync(1, 2, "s"));

        Assert.Equal((502, "upstream"), (ex.StatusCode, ex.Error));
        Assert.Equal(3, _sent.Count);
    }

    [Fact]
    public async Task Retries_a_timeout_and_a_network_failure_then_throws_unavailable()
    {
        // Attempt 1 advances the fake clock past the timeout and expects the handler's token to be
        // cancelled by then; otherwise it throws InvalidOperationException to fail the test.
        // Attempt 2 fails at the network level. MaxRetries 1 allows just these two, and the last
        // failure becomes the inner exception.
        _respond = (n, ct) =>
        {
            if (n == 2)
                throw new HttpRequestException("connection refused");
            _time.Advance(TimeSpan.FromSeconds(11)); // past the default 10 s RequestTimeout
            ct.ThrowIfCancellationRequested();
            throw new InvalidOperationException("the attempt should have timed out");
        };

        var ex = await Assert.ThrowsAsync<BrokerUnavailableException>(
            () => Resolve(o => o.MaxRetries = 1).GetAsync(1, 2, "s"));

        Assert.IsType<HttpRequestException>(ex.InnerException);
        Assert.Equal(2, _sent.Count);
    }

    [Fact]
    public async Task Surfaces_the_callers_cancellation_as_it_is()
    {
        using var caller = new CancellationTokenSource();
        // Cancelling the caller's token during the send checks that the handler's token is linked
        // to it.
        _respond = (_, ct) =>
        {
            caller.Cancel();
            ct.ThrowIfCancellationRequested();
            return Answer(HttpStatusCode.OK, "{}");
        };

        // No retry is left, so a cancellation taken for a timeout would surface as BrokerUnavailableException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => Resolve(o => o.MaxRetries = 0).GetAsync(1, 2, "s", caller.Token));
    }

    [Fact]
    public async Task Refusals_are_typed_and_not_retried()
    {
        // The 403 must map to BranchNotEntitledException with the requested branch. ThrowsAsync
        // matches exact types, so the 401 must be a plain BrokerRequestException whose message
        // includes error_description. Two sends prove neither refusal was retried.
        _respond = (n, _) => n == 1
            ? Answer(HttpStatusCode.Forbidden, """{"error":"branch_not_entitled"}""")
            : Answer(HttpStatusCode.Unauthorized, """{"error":"invalid_token","error_description":"expired"}""");
        var client = Resolve();

        var denied = await Assert.ThrowsAsync<BranchNotEntitledException>(() => client.GetAsync(7, 42, "grn:write"));
        Assert.Equal((403, 7, 42, "grn:write"), (denied.StatusCode, denied.CompanyId, denied.BranchId, denied.Scope));
        var refused = await Assert.ThrowsAsync<BrokerRequestException>(() => client.GetAsync(7, 42, "grn:write"));
        Assert.Equal((401, "invalid_token"), (refused.StatusCode, refused.Error));
        Assert.Contains("expired", refused.Message);
        Assert.Equal(2, _sent.Count);
    }

    /// <summary>
    /// The shared defaults for every test; configure runs last so it can override or break any of
    /// them.
    /// </summary>
    private IBranchTokenClient Resolve(Action<BranchTokenClientOptions>? configure = null) =>
        Resolve(services => services.AddBranchTokenClient(o =>
        {
            o.BrokerUrl = new("http://broker.test/");
            o.ServiceAccountTokenPath = _tokenFile;
            o.RetryBaseDelay = TimeSpan.Zero; // the fake clock would otherwise hold each backoff
            configure?.Invoke(o);
        }));

    private IBranchTokenClient Resolve(Action<IServiceCollection> register)
    {
        var services = new ServiceCollection();
        services.AddSingleton<TimeProvider>(_time);
        register(services);
        // Replacing the primary handler on the named client keeps all traffic in memory. The
        // client-credentials test expects the identity provider's request in _sent as well, so
        // that request must use this named client too.
        services.AddHttpClient("Calravex.BranchAuth.Broker")
            .ConfigurePrimaryHttpMessageHandler(() => new Handler(this));
        return services.BuildServiceProvider().GetRequiredService<IBranchTokenClient>();
    }

    private static HttpResponseMessage Answer(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };

    private sealed class Handler(BranchTokenClientTests test) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request,
                                                                     CancellationToken cancellationToken)
        {
            // The body is read while the request is live, before the response is built, so tests
            // can compare the exact JSON or form text that was sent.
            test._sent.Add((request, request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken)));
            return test._respond(test._sent.Count, cancellationToken);
        }
    }
}
