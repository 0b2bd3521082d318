using System.Text.Json.Serialization;

namespace DrareRix;

/// <summary>
/// Represents the signed setup release manifest document.
/// </summary>
public sealed record SetupReleaseManifestDocument(
    [property: JsonPropertyName("schema_version")] string SchemaVersion,
    [property: JsonPropertyName("format_version")] int FormatVersion,
    [property: JsonPropertyName("signature_algorithm")] string SignatureAlgorithm,
    [property: JsonPropertyName("signing_key_id")] string SigningKeyId,
    [property: JsonPropertyName("payload")] SetupReleaseManifestPayload Payload,
    [property: JsonPropertyName("signature")] string Signature);
