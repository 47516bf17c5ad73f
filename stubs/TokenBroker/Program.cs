// STAND-IN: a plain local replacement for the token broker and its identity provider, which can't
// be had here. It serves the library's wire from its appsettings.json so that the example can run;
// it is not the real broker and checks nothing beyond what its settings list.
using System.Collections.Concurrent;
using Calravex.BranchAuth.Client;

var app = WebApplication.Create(args);
var settings = app.Configuration;
var serviceAccountTokens = settings.GetSection("ServiceAccountTokens").Get<string[]>() ?? [];
var entitlements = settings.GetSection("Entitlements").Get<string[]>() ?? [];
var issuedByIdentityProvider = new ConcurrentDictionary<string, bool>();

IResult NewToken(Action<string>? remember = null)
{
    var token = Guid.NewGuid().ToString("N");
    remember?.Invoke(token);
    return Results.Json(new TokenResponse(token, settings.GetValue<int>("ExpiresIn")),
                        ClientJsonContext.Default.TokenResponse);
}

IResult Refuse(int status, string error, string description) =>
    Results.Json(new ErrorResponse(error, description), ClientJsonContext.Default.ErrorResponse, statusCode: status);

// One line per answered request, so the client's cache and retries can be seen from outside.
app.Use(async (context, next) =>
{
    await next();
    Console.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {context.Request.Method} {context.Request.Path} -> {context.Response.StatusCode}");
});

// The identity provider's token endpoint (OAuth client credentials).
app.MapPost("/idp/token", async (HttpRequest request) =>
{
    var form = await request.ReadFormAsync();
    var secret = settings.GetSection("Clients")[form["client_id"].ToString()];
    return secret is not null && secret == form["client_secret"]
        ? NewToken(token => issuedByIdentityProvider[token] = true)
        : Refuse(401, "invalid_client", "Unknown client or wrong secret.");
});

// The broker's token endpoint.
app.MapPost("/token", async (HttpRequest request) =>
{
    var bearer = request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ")
        ? header["Bearer ".Length..] : "";
    if (!serviceAccountTokens.Contains(bearer) && !issuedByIdentityProvider.ContainsKey(bearer))
        return Refuse(401, "invalid_token", "The caller's bearer token is not accepted.");
    var body = await request.ReadFromJsonAsync(ClientJsonContext.Default.TokenRequest);
    if (body is not { CompanyId: > 0, BranchId: > 0 } || string.IsNullOrEmpty(body.Scope))
        return Refuse(400, "invalid_request", "company_id and branch_id must be positive and scope set.");
    return entitlements.Contains($"{body.CompanyId}/{body.BranchId}/{body.Scope}")
        ? NewToken()
        : Refuse(403, "branch_not_entitled", $"Branch {body.CompanyId}/{body.BranchId} lacks '{body.Scope}'.");
});

app.Run();
