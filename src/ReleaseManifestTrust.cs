using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DrareRix;

/// <summary>
/// One package entry per platform in the release manifest. Property names are fixed by
/// JsonPropertyName, so renaming a C# member leaves the JSON contract unchanged, but changing a
/// string breaks existing manifests.
/// </summary>
public sealed record SetupReleaseManifestPackagePayload(
    [property: JsonPropertyName("platform_id")] string PlatformId,
    [property: JsonPropertyName("package_type")] string PackageType,
    [property: JsonPropertyName("package_format_version")] int PackageFormatVersion,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("file_name")] string FileName,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size_bytes")] long SizeBytes,
    [property: JsonPropertyName("release_manifest_file")] string ReleaseManifestFile,
    [property: JsonPropertyName("install_manifest_file")] string InstallManifestFile,
    [property: JsonPropertyName("host_files")] IReadOnlyList<string> HostFiles,
    [property: JsonPropertyName("publisher_policy")] SetupPublisherVerificationPolicy PublisherPolicy
);

/// <summary>
/// Publisher rule for a package: RequiredSimpleName and AllowedSignerThumbprints are checked
/// together when verifying who signed it.
/// </summary>
public sealed record SetupPublisherVerificationPolicy(
    [property: JsonPropertyName("required_simple_name")] string RequiredSimpleName,
    [property: JsonPropertyName("allowed_signer_thumbprints")] IReadOnlyList<string> AllowedSignerThumbprints
);

/// <summary>
/// Signed envelope around the payload, recording schema, format, algorithm and key id.
/// </summary>
internal sealed record SetupReleaseManifestSignedContent(
    string SchemaVersion,
    int FormatVersion,
    string SignatureAlgorithm,
    string SigningKeyId,
    SetupReleaseManifestPayload Payload
);
