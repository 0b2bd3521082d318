/*
 * Holds one flat record of release metadata that System.Text.Json maps to camelCase keys; two
 * fields are integers and the rest strings.
 */
using System.Text.Json.Serialization;

namespace DrareRix;

/// <summary>
/// Because JsonPropertyName fixes each key, renaming a C# property leaves the JSON format
/// unchanged.
/// </summary>
public sealed record SetupRuntimeReleaseMetadataDocument(
    [property: JsonPropertyName("productVersion")] string ProductVersion,
    [property: JsonPropertyName("apiContractVersion")] int ApiContractVersion,
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("environment")] string Environment,
    [property: JsonPropertyName("buildRevision")] int BuildRevision,
    [property: JsonPropertyName("commitIdentity")] string CommitIdentity,
    [property: JsonPropertyName("assemblyVersion")] string AssemblyVersion,
    [property: JsonPropertyName("fileVersion")] string FileVersion,
    [property: JsonPropertyName("informationalVersion")] string InformationalVersion,
    [property: JsonPropertyName("runtimeIdentifier")] string RuntimeIdentifier);
