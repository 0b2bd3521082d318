/*
 * Records that System.Text.Json binds a release manifest into, with each property's JSON key set
 * by its attribute. The manifest payload holds the release-wide fields and optional lists of
 * installer and package entries. Each entry carries its own publisher verification policy. The
 * internal signed-content record wraps that payload together with schema, format and signing-key
 * details.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace DrareRix;

/// <summary>
/// Signed release description: channels, version, publishing details, allowed source hosts and the
/// installer (format 1) or package (format 2) entries. Property names are fixed by
/// JsonPropertyName; release_notes_url, installers and packages may be null.
/// </summary>
public sealed record SetupReleaseManifestPayload(
    [property: JsonPropertyName("distribution_channel")] string DistributionChannel,
    [property: JsonPropertyName("release_channel")] string ReleaseChannel,
    [property: JsonPropertyName("product_version")] string ProductVersion,
    [property: JsonPropertyName("build_revision")] int BuildRevision,
    [property: JsonPropertyName("commit_identity")] string CommitIdentity,
    [property: JsonPropertyName("summary")] string Summary,
    [property: JsonPropertyName("release_notes_url")] string? ReleaseNotesUrl,
    [property: JsonPropertyName("published_at_utc")] string PublishedAtUtc,
    [property: JsonPropertyName("minimum_setup_version")] string MinimumSetupVersion,
    [property: JsonPropertyName("source_hosts")] IReadOnlyList<string> SourceHosts,
    [property: JsonPropertyName("installers")] IReadOnlyList<SetupReleaseManifestInstallerPayload>? Installers,
    [property: JsonPropertyName("packages")] IReadOnlyList<SetupReleaseManifestPackagePayload>? Packages
);

/// <summary>
/// One MSI installer entry per platform in a format 1 release manifest.
/// </summary>
public sealed record SetupReleaseManifestInstallerPayload(
    [property: JsonPropertyName("platform_id")] string PlatformId,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("file_name")] string FileName,
    [property: JsonPropertyName("download_url")] string DownloadUrl,
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size_bytes")] long SizeBytes,
    [property: JsonPropertyName("publisher_policy")] SetupPublisherVerificationPolicy PublisherPolicy
);

/// <summary>
/// A package entry in the payload's packages list. It has the same identity, download, SHA-256,
/// size and publisher-policy fields as an installer entry. It also carries a package type, its own
/// package format version, the names of a release manifest file and an install manifest file, and a
/// list of host file names.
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
/// A single policy type is shared by installer and package entries, so each downloadable entry
/// names its own required simple name and its own list of allowed signer thumbprints.
/// </summary>
public sealed record SetupPublisherVerificationPolicy(
    [property: JsonPropertyName("required_simple_name")] string RequiredSimpleName,
    [property: JsonPropertyName("allowed_signer_thumbprints")] IReadOnlyList<string> AllowedSignerThumbprints
);

/// <summary>
/// Pairs the payload with the schema version, format version, signature algorithm name and signing
/// key id. Unlike the public payload records, its properties carry no JsonPropertyName attributes.
/// If it is serialized or deserialized, its JSON names therefore come from the serializer options
/// in use rather than fixed keys. The nested Payload keeps its fixed snake_case keys.
/// </summary>
internal sealed record SetupReleaseManifestSignedContent(
    string SchemaVersion,
    int FormatVersion,
    string SignatureAlgorithm,
    string SigningKeyId,
    SetupReleaseManifestPayload Payload
);
