/*
 * Turns a signer request into a signed release manifest. Generate validates the request,
 * normalizes the thumbprint allow-list and source hosts, and fills in a publish timestamp. It then
 * builds either a single-installer payload or a single-package payload depending on FormatVersion.
 * Finally it signs through SetupReleaseManifestSignatureService with an ECDSA key read from a PEM
 * file. The payload file is hashed and measured at generation time, using the same lowercase
 * SHA-256 format that SetupPayloadVerificationService compares against. WriteManifest is
 * independent of Generate and only serializes an already signed document to indented JSON.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DrareRix;

/// <summary>
/// Builds one signed setup release manifest from a signer request.
/// </summary>
public sealed class SetupReleaseManifestGenerator
{
    /// <summary>
    /// Generates one signed manifest document.
    /// </summary>
    /// <param name="request">Manifest generation request.</param>
    /// <returns>Signed manifest document ready to write to disk or stage into the feed.</returns>
    public SetupReleaseManifestDocument Generate(SetupManifestGenerationRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Only the two known format versions have their schema pairing enforced. Any other
        // FormatVersion passes this check, and CreatePayload then builds an installer payload for
        // it.
        ValidateRequestedManifestVersion(request);

        // The URL must be absolute, so a relative value such as "setup.exe" throws here.
        if (!Uri.TryCreate(request.DownloadUrl, UriKind.Absolute, out var downloadUri))
        {
            throw new InvalidOperationException($"The setup payload download URL '{request.DownloadUrl}' is invalid.");
        }

        if (string.IsNullOrWhiteSpace(request.RequiredPublisherSimpleName))
        {
            throw new InvalidOperationException("The required publisher simple name must not be empty.");
        }

        // Blank entries are dropped and each remaining value is normalized, which throws on a
        // malformed thumbprint. Duplicates are then removed, so "ab cd …" and "ABCD…" collapse
        // into one entry.
        var allowedThumbprints = request.AllowedSignerThumbprints
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(NormalizeThumbprint)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // An empty list after filtering throws, so every generated publisher policy carries at
        // least one thumbprint for Verify to match.
        if (allowedThumbprints.Length == 0)
        {
            throw new InvalidOperationException("At least one allowed signer thumbprint is required for the setup manifest publisher policy.");
        }

        // Hosts are trimmed and lowercased; for example, " Example.COM " becomes "example.com",
        // and repeats are removed.
        var sourceHosts = request.SourceHosts
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim().ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // With no hosts supplied, the download URL's host becomes the single source host. A file
        // URI is skipped here and leaves the list empty.
        if (sourceHosts.Length == 0 && !downloadUri.IsFile)
        {
            sourceHosts = [downloadUri.Host.Trim().ToLowerInvariant()];
        }

        // The default timestamp is current UTC with millisecond precision and a literal Z suffix.
        // A supplied value is only trimmed, not parsed or checked.
        var publishedAtUtc = string.IsNullOrWhiteSpace(request.PublishedAtUtc)
            ? DateTimeOffset.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture)
            : request.PublishedAtUtc.Trim();

        // The payload is built and its file hashed before the key file is read, so request or
        // payload errors surface first.
        var payload = CreatePayload(request, downloadUri, publishedAtUtc, sourceHosts, allowedThumbprints);

        // The key object is disposed when Generate returns, after Sign has used it.
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportFromPem(File.ReadAllText(request.SigningPrivateKeyPemPath));

        // Header fields are trimmed before signing; Sign receives the content and key and returns
        // the finished document.
        return SetupReleaseManifestSignatureService.Sign(
            new SetupReleaseManifestSignedContent(
                request.SchemaVersion.Trim(),
                request.FormatVersion,
                request.SignatureAlgorithm.Trim(),
                request.SigningKeyId.Trim(),
                payload),
            ecdsa);
    }

    /// <summary>
    /// Writes one generated manifest document to disk as pretty-printed JSON.
    /// </summary>
    /// <param name="manifest">Signed manifest document.</param>
    /// <param name="outputPath">Destination path.</param>
    public void WriteManifest(SetupReleaseManifestDocument manifest, string outputPath)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);

        var fullPath = Path.GetFullPath(outputPath);
        // The parent directory is created if missing, so WriteAllText does not fail on an absent
        // folder.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        // Only indentation is changed. The document's top-level property names come from the
        // JsonPropertyName attributes on its record.
        var options = new JsonSerializerOptions
        {
            WriteIndented = true,
        };
        // Any existing file at the destination is overwritten.
        File.WriteAllText(fullPath, JsonSerializer.Serialize(manifest, options));
    }

    private static void ValidateRequestedManifestVersion(SetupManifestGenerationRequest request)
    {
        // The schema comparison is ordinal and uses the untrimmed request value. For example,
        // format 1 with " drarerix-release.v1" throws, even though the value is trimmed later when
        // signing.
        if (request.FormatVersion == SetupReleaseManifestSignatureService.SupportedFormatVersionV1
            && !string.Equals(
                request.SchemaVersion,
                "drarerix-release.v1",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Setup manifest format version '{request.FormatVersion}' requires schema version 'drarerix-release.v1'.");
        }

        if (request.FormatVersion == SetupReleaseManifestSignatureService.SupportedFormatVersionV2
            && !string.Equals(
                request.SchemaVersion,
                "drarerix-release.v2",
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Setup manifest format version '{request.FormatVersion}' requires schema version 'drarerix-release.v2'.");
        }
    }

    private static SetupReleaseManifestPayload CreatePayload(
        SetupManifestGenerationRequest request,
        Uri downloadUri,
        string publishedAtUtc,
        IReadOnlyList<string> sourceHosts,
        IReadOnlyList<string> allowedThumbprints)
    {
        // Only the V2 constant selects the package payload; every other format version builds an
        // installer payload.
        if (request.FormatVersion == SetupReleaseManifestSignatureService.SupportedFormatVersionV2)
        {
            return CreatePackagePayload(
                request,
                downloadUri,
                publishedAtUtc,
                sourceHosts,
                allowedThumbprints);
        }

        return CreateInstallerPayload(
            request,
            downloadUri,
            publishedAtUtc,
            sourceHosts,
            allowedThumbprints);
    }

    private static SetupReleaseManifestPayload CreateInstallerPayload(
        SetupManifestGenerationRequest request,
        Uri downloadUri,
        string publishedAtUtc,
        IReadOnlyList<string> sourceHosts,
        IReadOnlyList<string> allowedThumbprints)
    {
        // The installer path is checked only on this branch, so a v2 request never needs it.
        if (string.IsNullOrWhiteSpace(request.InstallerPath))
        {
            throw new InvalidOperationException("The installer payload path is required for setup manifest format v1.");
        }

        var installerFullPath = Path.GetFullPath(request.InstallerPath);
        if (!File.Exists(installerFullPath))
        {
            throw new FileNotFoundException("The installer payload to publish does not exist.", installerFullPath);
        }

        // The hash and length recorded here are the values Verify later compares against the
        // downloaded file. The stored file name is the last segment of the full path.
        var installerSha256 = ComputeSha256Hex(installerFullPath);
        var installerFileInfo = new FileInfo(installerFullPath);
        // The installer slot holds exactly one entry and the package slot is null. A blank release
        // notes URL is stored as null rather than as an empty string.
        return new SetupReleaseManifestPayload(
            request.DistributionChannel.Trim(),
            request.ReleaseChannel.Trim(),
            request.ProductVersion.Trim(),
            request.BuildRevision,
            request.CommitIdentity.Trim(),
            request.Summary.Trim(),
            string.IsNullOrWhiteSpace(request.ReleaseNotesUrl) ? null : request.ReleaseNotesUrl.Trim(),
            publishedAtUtc,
            request.MinimumSetupVersion.Trim(),
            sourceHosts,
            new[]
            {
                new SetupReleaseManifestInstallerPayload(
                    request.PlatformId.Trim(),
                    request.DisplayName.Trim(),
                    Path.GetFileName(installerFullPath),
                    downloadUri.AbsoluteUri,
                    installerSha256,
                    installerFileInfo.Length,
                    new SetupPublisherVerificationPolicy(
                        request.RequiredPublisherSimpleName.Trim(),
                        allowedThumbprints)),
            },
            null);
    }

    private static SetupReleaseManifestPayload CreatePackagePayload(
        SetupManifestGenerationRequest request,
        Uri downloadUri,
        string publishedAtUtc,
        IReadOnlyList<string> sourceHosts,
        IReadOnlyList<string> allowedThumbprints)
    {
        if (string.IsNullOrWhiteSpace(request.PackagePath))
        {
            throw new InvalidOperationException("The setup-owned package path is required for setup manifest format v2.");
        }

        var packageFullPath = Path.GetFullPath(request.PackagePath);
        if (!File.Exists(packageFullPath))
        {
            throw new FileNotFoundException("The setup-owned package payload to publish does not exist.", packageFullPath);
        }

        if (string.IsNullOrWhiteSpace(request.PackageType))
        {
            throw new InvalidOperationException("The package type is required for setup manifest format v2.");
        }

        // A missing value and values of zero or below are both rejected, so the Value read further
        // down is always positive.
        if (!request.PackageFormatVersion.HasValue || request.PackageFormatVersion.Value <= 0)
        {
            throw new InvalidOperationException("The package format version must be greater than zero for setup manifest format v2.");
        }

        if (string.IsNullOrWhiteSpace(request.ReleaseManifestFile))
        {
            throw new InvalidOperationException("The package release manifest file name is required for setup manifest format v2.");
        }

        if (string.IsNullOrWhiteSpace(request.InstallManifestFile))
        {
            throw new InvalidOperationException("The package install manifest file name is required for setup manifest format v2.");
        }

        // A null HostFiles is treated as empty. Entries are trimmed but not lowercased, and
        // case-insensitive deduplication keeps the first spelling seen.
        var hostFiles = (request.HostFiles ?? Array.Empty<string>())
            .Where(static value => !string.IsNullOrWhiteSpace(value))
            .Select(static value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        if (hostFiles.Length == 0)
        {
            throw new InvalidOperationException("At least one package host file is required for setup manifest format v2.");
        }

        var packageSha256 = ComputeSha256Hex(packageFullPath);
        var packageFileInfo = new FileInfo(packageFullPath);
        // This is the mirror of the installer payload: the installer slot is null and the package
        // slot holds one entry.
        return new SetupReleaseManifestPayload(
            request.DistributionChannel.Trim(),
            request.ReleaseChannel.Trim(),
            request.ProductVersion.Trim(),
            request.BuildRevision,
            request.CommitIdentity.Trim(),
            request.Summary.Trim(),
            string.IsNullOrWhiteSpace(request.ReleaseNotesUrl) ? null : request.ReleaseNotesUrl.Trim(),
            publishedAtUtc,
            request.MinimumSetupVersion.Trim(),
            sourceHosts,
            null,
            new[]
            {
                new SetupReleaseManifestPackagePayload(
                    request.PlatformId.Trim(),
                    request.PackageType.Trim(),
                    request.PackageFormatVersion.Value,
                    request.DisplayName.Trim(),
                    Path.GetFileName(packageFullPath),
                    downloadUri.AbsoluteUri,
                    packageSha256,
                    packageFileInfo.Length,
                    request.ReleaseManifestFile.Trim(),
                    request.InstallManifestFile.Trim(),
                    hostFiles,
                    new SetupPublisherVerificationPolicy(
                        request.RequiredPublisherSimpleName.Trim(),
                        allowedThumbprints)),
            });
    }

    /// <summary>
    /// This uses the same formatting as the verification service, 64 lowercase hex characters, so
    /// generated and computed hashes compare equal.
    /// </summary>
    private static string ComputeSha256Hex(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    private static string NormalizeThumbprint(string value)
    {
        // Only spaces are removed (anywhere in the value) and letters are uppercased, so " ab cd …
        // " becomes "ABCD…". Any other separator, such as a colon, leaves non-hex characters and
        // fails the 40-hex-digit check.
        var normalized = value.Trim().Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
        if (normalized.Length != 40 || !normalized.All(Uri.IsHexDigit))
        {
            throw new InvalidOperationException($"The signer thumbprint '{value}' is invalid.");
        }

        return normalized;
    }
}
