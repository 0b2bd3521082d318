/*
 * Declares two immutable positional records, one holding the inputs for generating a signed setup
 * manifest and one holding the context for validating a release manifest.
 */
namespace DrareRix;

/// <summary>
/// The last six parameters default to null, so callers may omit them. Record equality compares the
/// list members by reference, not by their contents.
/// </summary>
public sealed record SetupManifestGenerationRequest(
    string SchemaVersion,
    int FormatVersion,
    string SignatureAlgorithm,
    string SigningKeyId,
    string InstallerPath,
    string DownloadUrl,
    string DistributionChannel,
    string ReleaseChannel,
    string ProductVersion,
    int BuildRevision,
    string CommitIdentity,
    string Summary,
    string ReleaseNotesUrl,
    string PublishedAtUtc,
    string MinimumSetupVersion,
    IReadOnlyList<string> SourceHosts,
    string PlatformId,
    string DisplayName,
    string RequiredPublisherSimpleName,
    IReadOnlyList<string> AllowedSignerThumbprints,
    string SigningPrivateKeyPemPath,
    string? PackagePath = null,
    string? PackageType = null,
    int? PackageFormatVersion = null,
    string? ReleaseManifestFile = null,
    string? InstallManifestFile = null,
    IReadOnlyList<string>? HostFiles = null);

/// <summary>
/// The manifest source location is nullable, and the setup version is held as a System.Version.
/// </summary>
public sealed record SetupReleaseManifestValidationContext(
    Version CurrentSetupVersion,
    string ExpectedDistributionChannel,
    string PlatformId,
    Uri? ManifestSourceUri,
    bool AllowLocalSources);
