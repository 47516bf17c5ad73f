namespace Calravex.BranchAuth.Client;

// The broker's JSON is snake_case; ClientJsonContext maps these names to it.

/// <summary>What the client posts to the broker's <c>token</c> endpoint.</summary>
internal sealed record TokenRequest(int CompanyId, int BranchId, string Scope);

/// <summary>Success body of the broker and of the identity provider (OAuth's shape).</summary>
internal sealed record TokenResponse(string AccessToken, int ExpiresIn);

/// <summary>Error body of the broker and of the identity provider (OAuth's shape).</summary>
internal sealed record ErrorResponse(string? Error, string? ErrorDescription);
