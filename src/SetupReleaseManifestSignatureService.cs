/*
 * Signs and verifies setup release manifests with ECDSA over SHA-256. Both directions rebuild the
 * same canonical JSON bytes from the manifest's fields and sign or check those bytes. Sign takes
 * content that has no signature and returns a document with an unpadded base64url signature added.
 * Verify drops the signature from a document, rebuilds the content and checks it against a
 * SubjectPublicKeyInfo key. The format version decides which set of private canonical records is
 * serialized, and the static serializer options are the only shared state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;

namespace DrareRix;

public static class SetupReleaseManifestSignatureService
{
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        WriteIndented = false,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>
    /// The unsuffixed pair holds the same values as the V1 pair. In this class only the format
    /// version constants are checked against a manifest; the schema version string is carried into
    /// the signed bytes but never compared.
    /// </summary>
    public const string SupportedSchemaVersion = "drarerix-release.v1";
    public const int SupportedFormatVersion = 1;
    public const string SupportedSchemaVersionV1 = "drarerix-release.v1";
    public const int SupportedFormatVersionV1 = 1;
    public const string SupportedSchemaVersionV2 = "drarerix-release.v2";
    public const int SupportedFormatVersionV2 = 2;
    public const string Es256Algorithm = "ES256";

    /// <summary>
    /// Returns true only when the signature matches the rebuilt canonical bytes under the given DER
    /// SubjectPublicKeyInfo key. Null arguments throw ArgumentNullException. Malformed base64url
    /// and key or signature bytes the platform rejects give false rather than an exception.
    /// </summary>
    public static bool Verify(SetupReleaseManifestDocument manifest, byte[] publicKeySubjectPublicKeyInfo)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(publicKeySubjectPublicKeyInfo);

        // Only ES256 is accepted, compared ordinal and case-sensitive. The algorithm field is also
        // inside the signed content, so it cannot be swapped without breaking the signature. A
        // format version with no canonical shape fails the same way.
        if (!string.Equals(manifest.SignatureAlgorithm, Es256Algorithm, StringComparison.Ordinal) ||
            manifest.FormatVersion is not (SupportedFormatVersionV1 or SupportedFormatVersionV2))
        {
            return false;
        }

        try
        {
            // A fresh ECDsa instance is created and disposed on each call, so no key is kept
            // between calls.
            using var ecdsa = ECDsa.Create();
            // The count of bytes read from the key blob is discarded.
            ecdsa.ImportSubjectPublicKeyInfo(publicKeySubjectPublicKeyInfo, out _);
            // The signature must be the fixed-width r||s concatenation, not DER. This format and
            // SHA-256 must match what Sign produces, or every check returns false.
            return ecdsa.VerifyData(
                CreateSignatureInput(manifest),
                DecodeBase64Url(manifest.Signature),
                HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        catch (FormatException)
        {
            return false;
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Signs the same canonical bytes that Verify later rebuilds from the returned document, so a
    /// document whose fields are copied unchanged verifies against the matching public key. An
    /// unsupported format version throws InvalidOperationException before anything is signed. The
    /// signature is stored as unpadded base64url text.
    /// </summary>
    internal static SetupReleaseManifestDocument Sign(SetupReleaseManifestSignedContent content, ECDsa privateKey)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(privateKey);

        var signature = privateKey.SignData(CreateSignatureInput(content), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return new SetupReleaseManifestDocument(
            content.SchemaVersion,
            content.FormatVersion,
            content.SignatureAlgorithm,
            content.SigningKeyId,
            content.Payload,
            EncodeBase64Url(signature));
    }

    /// <summary>
    /// Copies every document field except Signature into signed content, so the signature text is
    /// never part of its own input and both overloads produce identical bytes for the same fields.
    /// </summary>
    private static byte[] CreateSignatureInput(SetupReleaseManifestDocument manifest)
    {
        return CreateSignatureInput(new SetupReleaseManifestSignedContent(
            manifest.SchemaVersion,
            manifest.FormatVersion,
            manifest.SignatureAlgorithm,
            manifest.SigningKeyId,
            manifest.Payload));
    }

    /// <summary>
    /// The declared type of the canonical value is object. Passing its runtime type makes the
    /// serializer write the V1 or V2 record's properties rather than treating it as a plain object.
    /// </summary>
    private static byte[] CreateSignatureInput(SetupReleaseManifestSignedContent content)
    {
        var canonicalContent = ToCanonicalSignedContent(content);
        return JsonSerializer.SerializeToUtf8Bytes(canonicalContent, canonicalContent.GetType(), SerializerOptions);
    }

    /// <summary>
    /// A null Installers or Packages list is written as an empty array, so a null list and an empty
    /// list sign to the same bytes. For example, a version 1 manifest with Installers null
    /// serializes "installers":[]. SourceHosts, HostFiles and AllowedSignerThumbprints are copied
    /// with ToArray and have no such fallback.
    /// </summary>
    private static object ToCanonicalSignedContent(SetupReleaseManifestSignedContent content)
    {
        // The format version chooses which canonical shape gets signed. Version 1 covers
        // installers only and version 2 covers packages only, so the other list on the payload is
        // never part of the signature. Any other version throws InvalidOperationException; Verify
        // returns false for it first.
        return content.FormatVersion switch
        {
            SupportedFormatVersionV1 => new CanonicalSetupReleaseManifestSignedContentV1(
                content.SchemaVersion,
                content.FormatVersion,
                content.SignatureAlgorithm,
                content.SigningKeyId,
                new CanonicalSetupReleaseManifestPayloadV1(
                    content.Payload.DistributionChannel,
                    content.Payload.ReleaseChannel,
                    content.Payload.ProductVersion,
                    content.Payload.BuildRevision,
                    content.Payload.CommitIdentity,
                    content.Payload.Summary,
                    content.Payload.ReleaseNotesUrl,
                    content.Payload.PublishedAtUtc,
                    content.Payload.MinimumSetupVersion,
                    content.Payload.SourceHosts.ToArray(),
                    (content.Payload.Installers ?? Array.Empty<SetupReleaseManifestInstallerPayload>())
                        .Select(installer => new CanonicalSetupReleaseManifestInstallerPayload(
                            installer.PlatformId,
                            installer.DisplayName,
                            installer.FileName,
                            installer.DownloadUrl,
                            installer.Sha256,
                            installer.SizeBytes,
                            new CanonicalSetupPublisherVerificationPolicy(
                                installer.PublisherPolicy.RequiredSimpleName,
                                installer.PublisherPolicy.AllowedSignerThumbprints.ToArray())))
                        .ToArray())),
            SupportedFormatVersionV2 => new CanonicalSetupReleaseManifestSignedContentV2(
                content.SchemaVersion,
                content.FormatVersion,
                content.SignatureAlgorithm,
                content.SigningKeyId,
                new CanonicalSetupReleaseManifestPayloadV2(
                    content.Payload.DistributionChannel,
                    content.Payload.ReleaseChannel,
                    content.Payload.ProductVersion,
                    content.Payload.BuildRevision,
                    content.Payload.CommitIdentity,
                    content.Payload.Summary,
                    content.Payload.ReleaseNotesUrl,
                    content.Payload.PublishedAtUtc,
                    content.Payload.MinimumSetupVersion,
                    content.Payload.SourceHosts.ToArray(),
                    (content.Payload.Packages ?? Array.Empty<SetupReleaseManifestPackagePayload>())
                        .Select(package => new CanonicalSetupReleaseManifestPackagePayload(
                            package.PlatformId,
                            package.PackageType,
                            package.PackageFormatVersion,
                            package.DisplayName,
                            package.FileName,
                            package.DownloadUrl,
                            package.Sha256,
                            package.SizeBytes,
                            package.ReleaseManifestFile,
                            package.InstallManifestFile,
                            package.HostFiles.ToArray(),
                            new CanonicalSetupPublisherVerificationPolicy(
                                package.PublisherPolicy.RequiredSimpleName,
                                package.PublisherPolicy.AllowedSignerThumbprints.ToArray())))
                        .ToArray())),
            _ => throw new InvalidOperationException($"Unsupported setup manifest format version '{content.FormatVersion}'.")
        };
    }

    /// <summary>
    /// JsonPropertyName fixes the snake_case keys apart from the C# names. The output follows the
    /// parameter order, so renaming a key or reordering parameters changes the bytes and breaks
    /// every signature already issued for that format.
    /// </summary>
    private sealed record CanonicalSetupReleaseManifestSignedContentV1(
        [property: System.Text.Json.Serialization.JsonPropertyName("schema_version")] string SchemaVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("format_version")] int FormatVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("signature_algorithm")] string SignatureAlgorithm,
        [property: System.Text.Json.Serialization.JsonPropertyName("signing_key_id")] string SigningKeyId,
        [property: System.Text.Json.Serialization.JsonPropertyName("payload")] CanonicalSetupReleaseManifestPayloadV1 Payload);

    /// <summary>
    /// These are the fields shared with the version 2 payload, followed by the installer list.
    /// Strings keep their exact text; PublishedAtUtc and the version fields are signed as given and
    /// are not parsed or normalized.
    /// </summary>
    private sealed record CanonicalSetupReleaseManifestPayloadV1(
        [property: System.Text.Json.Serialization.JsonPropertyName("distribution_channel")] string DistributionChannel,
        [property: System.Text.Json.Serialization.JsonPropertyName("release_channel")] string ReleaseChannel,
        [property: System.Text.Json.Serialization.JsonPropertyName("product_version")] string ProductVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("build_revision")] int BuildRevision,
        [property: System.Text.Json.Serialization.JsonPropertyName("commit_identity")] string CommitIdentity,
        [property: System.Text.Json.Serialization.JsonPropertyName("summary")] string Summary,
        [property: System.Text.Json.Serialization.JsonPropertyName("release_notes_url")] string ReleaseNotesUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("published_at_utc")] string PublishedAtUtc,
        [property: System.Text.Json.Serialization.JsonPropertyName("minimum_setup_version")] string MinimumSetupVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("source_hosts")] string[] SourceHosts,
        [property: System.Text.Json.Serialization.JsonPropertyName("installers")] CanonicalSetupReleaseManifestInstallerPayload[] Installers);

    /// <summary>
    /// This envelope matches version 1 key for key. Only the payload type differs, which is what
    /// keeps an installer list out of version 2 signatures.
    /// </summary>
    private sealed record CanonicalSetupReleaseManifestSignedContentV2(
        [property: System.Text.Json.Serialization.JsonPropertyName("schema_version")] string SchemaVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("format_version")] int FormatVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("signature_algorithm")] string SignatureAlgorithm,
        [property: System.Text.Json.Serialization.JsonPropertyName("signing_key_id")] string SigningKeyId,
        [property: System.Text.Json.Serialization.JsonPropertyName("payload")] CanonicalSetupReleaseManifestPayloadV2 Payload);

    /// <summary>
    /// The shared fields keep the same keys and order as in version 1, but the last key is
    /// "packages" instead of "installers".
    /// </summary>
    private sealed record CanonicalSetupReleaseManifestPayloadV2(
        [property: System.Text.Json.Serialization.JsonPropertyName("distribution_channel")] string DistributionChannel,
        [property: System.Text.Json.Serialization.JsonPropertyName("release_channel")] string ReleaseChannel,
        [property: System.Text.Json.Serialization.JsonPropertyName("product_version")] string ProductVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("build_revision")] int BuildRevision,
        [property: System.Text.Json.Serialization.JsonPropertyName("commit_identity")] string CommitIdentity,
        [property: System.Text.Json.Serialization.JsonPropertyName("summary")] string Summary,
        [property: System.Text.Json.Serialization.JsonPropertyName("release_notes_url")] string ReleaseNotesUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("published_at_utc")] string PublishedAtUtc,
        [property: System.Text.Json.Serialization.JsonPropertyName("minimum_setup_version")] string MinimumSetupVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("source_hosts")] string[] SourceHosts,
        [property: System.Text.Json.Serialization.JsonPropertyName("packages")] CanonicalSetupReleaseManifestPackagePayload[] Packages);

    /// <summary>
    /// SizeBytes is a long and is written as a JSON number. A different size value therefore
    /// changes the signed bytes just like a changed hash or URL.
    /// </summary>
    private sealed record CanonicalSetupReleaseManifestInstallerPayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("platform_id")] string PlatformId,
        [property: System.Text.Json.Serialization.JsonPropertyName("display_name")] string DisplayName,
        [property: System.Text.Json.Serialization.JsonPropertyName("file_name")] string FileName,
        [property: System.Text.Json.Serialization.JsonPropertyName("download_url")] string DownloadUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256,
        [property: System.Text.Json.Serialization.JsonPropertyName("size_bytes")] long SizeBytes,
        [property: System.Text.Json.Serialization.JsonPropertyName("publisher_policy")] CanonicalSetupPublisherVerificationPolicy PublisherPolicy);

    /// <summary>
    /// Compared with an installer entry, a package entry adds package type, package format version,
    /// the two manifest file names and the host file list. HostFiles order is kept as given.
    /// </summary>
    private sealed record CanonicalSetupReleaseManifestPackagePayload(
        [property: System.Text.Json.Serialization.JsonPropertyName("platform_id")] string PlatformId,
        [property: System.Text.Json.Serialization.JsonPropertyName("package_type")] string PackageType,
        [property: System.Text.Json.Serialization.JsonPropertyName("package_format_version")] int PackageFormatVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("display_name")] string DisplayName,
        [property: System.Text.Json.Serialization.JsonPropertyName("file_name")] string FileName,
        [property: System.Text.Json.Serialization.JsonPropertyName("download_url")] string DownloadUrl,
        [property: System.Text.Json.Serialization.JsonPropertyName("sha256")] string Sha256,
        [property: System.Text.Json.Serialization.JsonPropertyName("size_bytes")] long SizeBytes,
        [property: System.Text.Json.Serialization.JsonPropertyName("release_manifest_file")] string ReleaseManifestFile,
        [property: System.Text.Json.Serialization.JsonPropertyName("install_manifest_file")] string InstallManifestFile,
        [property: System.Text.Json.Serialization.JsonPropertyName("host_files")] string[] HostFiles,
        [property: System.Text.Json.Serialization.JsonPropertyName("publisher_policy")] CanonicalSetupPublisherVerificationPolicy PublisherPolicy);

    /// <summary>
    /// The thumbprint array keeps the caller's order. The same set of thumbprints listed in a
    /// different order gives different bytes and does not verify against the other order's
    /// signature.
    /// </summary>
    private sealed record CanonicalSetupPublisherVerificationPolicy(
        [property: System.Text.Json.Serialization.JsonPropertyName("required_simple_name")] string RequiredSimpleName,
        [property: System.Text.Json.Serialization.JsonPropertyName("allowed_signer_thumbprints")] string[] AllowedSignerThumbprints);

    /// <summary>
    /// Converts standard base64 to the URL-safe alphabet and strips padding. For example, a 64-byte
    /// signature becomes 88 characters ending in "==" and is stored as 86 characters.
    /// </summary>
    private static string EncodeBase64Url(byte[] bytes)
    {
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    private static byte[] DecodeBase64Url(string value)
    {
        // Text that already uses '+' or '/' passes through unchanged, so standard base64 input
        // also decodes.
        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four. For 86 characters, 86 % 4 is 2, so (4 - 2) % 4
        // adds two '=' to reach 88. For a length that is already a multiple of four, (4 - 0) % 4
        // adds none. A remainder of 1 gets three '=', which is not valid base64, so the next line
        // throws FormatException and Verify returns false.
        padded = padded.PadRight(padded.Length + (4 - (padded.Length % 4)) % 4, '=');
        return Convert.FromBase64String(padded);
    }
}
