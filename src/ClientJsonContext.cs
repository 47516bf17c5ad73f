using System.Text.Json.Serialization;

namespace Calravex.BranchAuth.Client;

/// <summary>
/// Source-generated JSON metadata for the broker wire records.
/// </summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.SnakeCaseLower)]
[JsonSerializable(typeof(TokenRequest))]
[JsonSerializable(typeof(TokenResponse))]
[JsonSerializable(typeof(ErrorResponse))]
internal sealed partial class ClientJsonContext : JsonSerializerContext;
