/*
 * Checks a signed release manifest and reduces it to the one installer or package entry for the
 * current platform, throwing InvalidOperationException at the first broken rule. Validate runs the
 * header checks first: schema and format pairing, algorithm, trusted key and signature. Only then
 * does it read payload fields such as channel, versions and the source-host allow-list. The format
 * version selects one of two branches; each picks the platform entry, checks its download URI
 * against the same normalized host list, and returns normalized copies inside
 * SetupValidatedManifest. The class holds no state, so calls are independent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DrareRix;

/// <summary>
/// Stateless validator: every rule is enforced by throwing, so a returned SetupValidatedManifest
/// means all checks passed for the given keys and context.
/// </summary>
public sealed class SetupReleaseManifestValidationService
{
    /// <summary>Validates one manifest against the signed trust policy and current setup environment.</summary>
    public SetupValidatedManifest Validate(
        SetupReleaseManifestDocument manifest,
        IReadOnlyDictionary<string, byte[]> trustedSigningKeys,
        SetupReleaseManifestValidationContext context)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(trustedSigningKeys);
        ArgumentNullException.ThrowIfNull(context);

        // Schema and format must match as a pair: "drarerix-release.v1" only with format 1,
        // "drarerix-release.v2" only with format 2.
        if (!IsSupportedManifestVersion(manifest.SchemaVersion, manifest.FormatVersion))
        {
            throw new InvalidOperationException(
                $"Unsupported setup manifest schema/format version '{manifest.SchemaVersion}' / '{manifest.FormatVersion}'.");
        }

        if (!string.Equals(manifest.SignatureAlgorithm, "ES256", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Unsupported setup manifest signature algorithm '{manifest.SignatureAlgorithm}'.");
        }

        // The key id chosen by the manifest only selects a key from the caller's dictionary; an id
        // that is not in it fails here, before any signature work.
        if (!trustedSigningKeys.TryGetValue(manifest.SigningKeyId, out byte[]? publicKey))
        {
            throw new InvalidOperationException(
                $"The setup manifest signing key '{manifest.SigningKeyId}' is not trusted by this bootstrapper.");
        }

        // The signature is verified before the payload is null-checked or read, so every later
        // decision uses only signed content.
        if (!SetupReleaseManifestSignatureService.Verify(manifest, publicKey))
        {
            throw new InvalidOperationException("The setup manifest signature is invalid.");
        }

        if (manifest.Payload is null)
        {
            throw new InvalidOperationException("The setup manifest payload is missing.");
        }

        // The channel check runs only when the context names an expected channel; a null or
        // whitespace expectation accepts any channel. The comparison ignores case.
        if (!string.IsNullOrWhiteSpace(context.ExpectedDistributionChannel) &&
            !string.Equals(
                manifest.Payload.DistributionChannel,
                context.ExpectedDistributionChannel,
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The setup manifest targets distribution channel '{manifest.Payload.DistributionChannel}', expected '{context.ExpectedDistributionChannel}'.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Payload.ReleaseChannel))
        {
            throw new InvalidOperationException("The setup manifest release channel is missing.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Payload.ProductVersion))
        {
            throw new InvalidOperationException("The setup manifest product version is missing.");
        }

        // A missing or non-numeric minimum setup version fails parsing, so there is no implicit
        // "no minimum" case.
        if (!Version.TryParse(manifest.Payload.MinimumSetupVersion, out Version? minimumSetupVersion))
        {
            throw new InvalidOperationException(
                $"The setup manifest minimum setup version '{manifest.Payload.MinimumSetupVersion}' is invalid.");
        }

        // Example: a running setup of 2.0.1 against a manifest minimum of 2.1 compares negative
        // and is rejected; equal versions pass.
        if (context.CurrentSetupVersion.CompareTo(minimumSetupVersion) < 0)
        {
            throw new InvalidOperationException(
                $"This setup build is version '{context.CurrentSetupVersion}' but the manifest requires at least '{minimumSetupVersion}'.");
        }

        // Blank entries are dropped, and the rest are trimmed and lowercased. A padded mixed-case
        // host and its lowercase duplicate therefore collapse into one entry, which
        // AssertAllowedSourceUri later compares against a lowercased URI host.
        string[] normalizedSourceHosts = manifest.Payload.SourceHosts
            .Where(static host => !string.IsNullOrWhiteSpace(host))
            .Select(static host => host.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        // An empty allow-list is tolerated only when local sources are allowed. In that mode
        // AssertAllowedSourceUri skips the host check, so any HTTPS host passes.
        if (!context.AllowLocalSources && normalizedSourceHosts.Length == 0)
        {
            throw new InvalidOperationException("The setup manifest source host allow-list is empty.");
        }

        // The manifest's own origin is checked only when the caller supplies it, using the same
        // host and HTTPS rules as the payload download.
        if (context.ManifestSourceUri is not null)
        {
            AssertAllowedSourceUri(context.ManifestSourceUri, normalizedSourceHosts, context.AllowLocalSources, "setup manifest");
        }

        // The format version chooses the branch. Because the schema and format were already
        // paired, format 1 leads to installer entries and format 2 to package entries. The
        // fallback arm rejects any other value.
        return manifest.FormatVersion switch
        {
            SetupReleaseManifestSignatureService.SupportedFormatVersionV1 =>
                ValidateInstallerManifest(
                    manifest.Payload!,
                    minimumSetupVersion,
                    context.PlatformId,
                    normalizedSourceHosts,
                    context.AllowLocalSources),
            SetupReleaseManifestSignatureService.SupportedFormatVersionV2 =>
                ValidatePackageManifest(
                    manifest.Payload!,
                    minimumSetupVersion,
                    context.PlatformId,
                    normalizedSourceHosts,
                    context.AllowLocalSources),
            _ => throw new InvalidOperationException(
                $"Unsupported setup manifest format version '{manifest.FormatVersion}'.")
        };
    }

    /// <summary>
    /// Format 1 branch: validates the single installer entry for the platform and returns it, with
    /// the package slot set to null.
    /// </summary>
    private static SetupValidatedManifest ValidateInstallerManifest(
        SetupReleaseManifestPayload payload,
        Version minimumSetupVersion,
        string platformId,
        IReadOnlyCollection<string> normalizedSourceHosts,
        bool allowLocalSources)
    {
        // A null or empty package list is accepted; only a non-empty one is an error, so the two
        // payload kinds never mix.
        if (payload.Packages is { Count: > 0 })
        {
            throw new InvalidOperationException("The format v1 setup manifest must not declare package payloads.");
        }

        // The platform match ignores case, and the first matching entry wins; later entries for
        // the same platform are never examined.
        SetupReleaseManifestInstallerPayload? installer = (payload.Installers ?? Array.Empty<SetupReleaseManifestInstallerPayload>())
            .FirstOrDefault(candidate => string.Equals(candidate.PlatformId, platformId, StringComparison.OrdinalIgnoreCase));
        if (installer is null)
        {
            throw new InvalidOperationException($"The setup manifest does not contain an installer payload for platform '{platformId}'.");
        }

        // Only absolute URIs are accepted, so a relative download path is rejected rather than
        // resolved against the manifest location.
        if (!Uri.TryCreate(installer.DownloadUrl, UriKind.Absolute, out Uri? downloadUri))
        {
            throw new InvalidOperationException($"The setup manifest installer download URL '{installer.DownloadUrl}' is invalid.");
        }

        AssertAllowedSourceUri(downloadUri, normalizedSourceHosts, allowLocalSources, "installer payload");
        // This call only validates and discards its result; the normalized values are built in the
        // copy below.
        ValidateFilePayloadCore(
            installer.FileName,
            installer.SizeBytes,
            installer.Sha256,
            installer.PublisherPolicy,
            "installer");

        // The record copy keeps every other installer field unchanged, replacing only the
        // lowercased hash and the trimmed, deduplicated publisher policy.
        SetupReleaseManifestInstallerPayload normalizedInstaller = installer with
        {
            Sha256 = installer.Sha256.Trim().ToLowerInvariant(),
            PublisherPolicy = NormalizePublisherPolicy(installer.PublisherPolicy, "installer")
        };
        return new SetupValidatedManifest(payload, "installer", normalizedInstaller, null, downloadUri, minimumSetupVersion);
    }

    /// <summary>
    /// Format 2 branch: beyond the shared file checks, it pins the package type and format and
    /// requires the archive entry names that setup reads.
    /// </summary>
    private static SetupValidatedManifest ValidatePackageManifest(
        SetupReleaseManifestPayload payload,
        Version minimumSetupVersion,
        string platformId,
        IReadOnlyCollection<string> normalizedSourceHosts,
        bool allowLocalSources)
    {
        if (payload.Installers is { Count: > 0 })
        {
            throw new InvalidOperationException("The format v2 setup manifest must not declare installer payloads.");
        }

        SetupReleaseManifestPackagePayload? package = (payload.Packages ?? Array.Empty<SetupReleaseManifestPackagePayload>())
            .FirstOrDefault(candidate => string.Equals(candidate.PlatformId, platformId, StringComparison.OrdinalIgnoreCase));
        if (package is null)
        {
            throw new InvalidOperationException($"The setup manifest does not contain a package payload for platform '{platformId}'.");
        }

        if (!Uri.TryCreate(package.DownloadUrl, UriKind.Absolute, out Uri? downloadUri))
        {
            throw new InvalidOperationException($"The setup manifest package download URL '{package.DownloadUrl}' is invalid.");
        }

        AssertAllowedSourceUri(downloadUri, normalizedSourceHosts, allowLocalSources, "package payload");
        ValidateFilePayloadCore(
            package.FileName,
            package.SizeBytes,
            package.Sha256,
            package.PublisherPolicy,
            "package");

        if (string.IsNullOrWhiteSpace(package.PackageType))
        {
            throw new InvalidOperationException("The setup manifest package type is missing.");
        }

        // Only one exact, case-sensitive package type is accepted after trimming.
        if (!string.Equals(package.PackageType.Trim(), "dallario-copydeploy-zip", StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Unsupported setup manifest package type '{package.PackageType}'.");
        }

        // Zero and negative values get their own message; any positive value other than 1 is then
        // reported as unsupported.
        if (package.PackageFormatVersion <= 0)
        {
            throw new InvalidOperationException("The setup manifest package format version must be greater than zero.");
        }

        if (package.PackageFormatVersion != 1)
        {
            throw new InvalidOperationException(
                $"Unsupported setup manifest package format version '{package.PackageFormatVersion}'.");
        }

        if (string.IsNullOrWhiteSpace(package.ReleaseManifestFile))
        {
            throw new InvalidOperationException("The setup manifest package release manifest file is missing.");
        }

        if (string.IsNullOrWhiteSpace(package.InstallManifestFile))
        {
            throw new InvalidOperationException("The setup manifest package install manifest file is missing.");
        }

        // Host files are normalized before the copy is built, so the returned package carries the
        // trimmed, deduplicated, root-level names.
        IReadOnlyList<string> normalizedHostFiles = NormalizeHostFiles(package.HostFiles, "package");

        SetupReleaseManifestPackagePayload normalizedPackage = package with
        {
            PackageType = package.PackageType.Trim(),
            ReleaseManifestFile = NormalizeRootEntryName(package.ReleaseManifestFile, "package release manifest file"),
            InstallManifestFile = NormalizeRootEntryName(package.InstallManifestFile, "package install manifest file"),
            HostFiles = normalizedHostFiles,
            Sha256 = package.Sha256.Trim().ToLowerInvariant(),
            PublisherPolicy = NormalizePublisherPolicy(package.PublisherPolicy, "package")
        };
        return new SetupValidatedManifest(payload, "package", null, normalizedPackage, downloadUri, minimumSetupVersion);
    }

    /// <summary>
    /// Applies the source rules to one URI and throws with the description in the message; it
    /// returns normally when the URI is acceptable.
    /// </summary>
    private static void AssertAllowedSourceUri(
        Uri sourceUri,
        IReadOnlyCollection<string> allowedHosts,
        bool allowLocalSources,
        string description)
    {
        // A file URI skips both the HTTPS and host checks when local sources are allowed, and is
        // rejected outright otherwise.
        if (sourceUri.IsFile)
        {
            if (!allowLocalSources)
            {
                throw new InvalidOperationException(
                    $"The {description} uses a local file path, which is not allowed in the current setup mode.");
            }

            return;
        }

        if (!string.Equals(sourceUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The {description} must use HTTPS.");
        }

        // The URI host is lowercased to match the normalized allow-list; the check is skipped when
        // the list is empty.
        if (allowedHosts.Count > 0 && !allowedHosts.Contains(sourceUri.Host.Trim().ToLowerInvariant()))
        {
            throw new InvalidOperationException(
                $"The {description} host '{sourceUri.Host}' is outside the manifest allow-list.");
        }
    }

    /// <summary>
    /// Spaces are removed and letters uppercased, so a thumbprint written as spaced lowercase hex
    /// pairs becomes a compact 40-character uppercase string; any other length or a non-hex
    /// character throws.
    /// </summary>
    private static string NormalizeThumbprint(string value)
    {
        string normalized = value.Trim()
            .Replace(" ", string.Empty, StringComparison.Ordinal)
            .ToUpperInvariant();
        if (normalized.Length != 40 || !normalized.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException($"The setup manifest publisher thumbprint '{value}' is invalid.");
        }

        return normalized;
    }

    private static bool IsSupportedManifestVersion(string schemaVersion, int formatVersion)
    {
        return (string.Equals(
                    schemaVersion,
                    "drarerix-release.v1",
                    StringComparison.Ordinal)
                && formatVersion == SetupReleaseManifestSignatureService.SupportedFormatVersionV1)
            || (string.Equals(
                    schemaVersion,
                    "drarerix-release.v2",
                    StringComparison.Ordinal)
                && formatVersion == SetupReleaseManifestSignatureService.SupportedFormatVersionV2);
    }

    /// <summary>
    /// Shared checks for both payload kinds: a named file, a positive size, a 64-character hex
    /// SHA-256 hash after trimming, and a valid publisher policy.
    /// </summary>
    private static void ValidateFilePayloadCore(
        string fileName,
        long sizeBytes,
        string sha256,
        SetupPublisherVerificationPolicy publisherPolicy,
        string description)
    {
        if (string.IsNullOrWhiteSpace(fileName))
        {
            throw new InvalidOperationException($"The setup manifest {description} file name is missing.");
        }

        if (sizeBytes <= 0)
        {
            throw new InvalidOperationException($"The setup manifest {description} size must be greater than zero.");
        }

        if (string.IsNullOrWhiteSpace(sha256) ||
            sha256.Trim().Length != 64 ||
            !sha256.Trim().All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException($"The setup manifest {description} SHA-256 value is invalid.");
        }

        // Called only for its exceptions; the callers normalize the policy again when they build
        // the returned copy.
        _ = NormalizePublisherPolicy(publisherPolicy, description);
    }

    /// <summary>
    /// Requires a simple name and at least one usable thumbprint, then returns a copy with the name
    /// trimmed and the thumbprints normalized.
    /// </summary>
    private static SetupPublisherVerificationPolicy NormalizePublisherPolicy(
        SetupPublisherVerificationPolicy publisherPolicy,
        string description)
    {
        if (publisherPolicy is null)
        {
            throw new InvalidOperationException($"The setup manifest {description} publisher policy is missing.");
        }

        if (string.IsNullOrWhiteSpace(publisherPolicy.RequiredSimpleName))
        {
            throw new InvalidOperationException($"The setup manifest {description} publisher simple name is missing.");
        }

        // Blank thumbprints are skipped, but any non-blank malformed one throws inside
        // NormalizeThumbprint rather than being dropped.
        string[] normalizedThumbprints = publisherPolicy.AllowedSignerThumbprints
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(NormalizeThumbprint)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalizedThumbprints.Length == 0)
        {
            throw new InvalidOperationException(
                $"The setup manifest {description} publisher policy must contain at least one allowed signer thumbprint.");
        }

        return publisherPolicy with
        {
            RequiredSimpleName = publisherPolicy.RequiredSimpleName.Trim(),
            AllowedSignerThumbprints = normalizedThumbprints
        };
    }

    /// <summary>
    /// A null list is treated as empty, and an empty result after dropping blanks throws, so at
    /// least one host file always reaches the result.
    /// </summary>
    private static IReadOnlyList<string> NormalizeHostFiles(
        IReadOnlyList<string>? hostFiles,
        string description)
    {
        string[] normalized = (hostFiles ?? Array.Empty<string>())
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(value => NormalizeRootEntryName(value, description + " host file"))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException(
                $"The setup manifest {description} must declare at least one host file.");
        }

        return normalized;
    }

    /// <summary>
    /// Backslashes become forward slashes before the checks. For example, a name written with a
    /// backslash folder separator becomes a slash path and is rejected, while a padded plain file
    /// name is returned trimmed.
    /// </summary>
    private static string NormalizeRootEntryName(string value, string description)
    {
        string normalized = value.Trim().Replace('\\', '/');
        if (normalized.Length == 0)
        {
            throw new InvalidOperationException($"The {description} is empty.");
        }

        // Any slash, leading or inner, means a directory part, so only bare file names at the
        // archive root pass.
        if (normalized.StartsWith("/", StringComparison.Ordinal) ||
            normalized.Contains('/', StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"The {description} '{value}' must point to one root-level file.");
        }

        return normalized;
    }
}
