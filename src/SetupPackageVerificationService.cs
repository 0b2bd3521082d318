/*
 * Checks a downloaded package ZIP against an already validated setup manifest and throws on the
 * first mismatch; success is simply returning. The steps run cheapest first: file size, then
 * SHA-256, then opening the archive and indexing its root entries. It then reads the packaged
 * release metadata and install manifest and cross-checks each against the outer manifest and
 * selected package. Next it compares the two host file lists. Last, it extracts each host file to
 * a private temp folder and checks its Authenticode signer against the publisher policy.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace DrareRix;

public sealed class SetupPackageVerificationService
{
    private const string SupportedInstallManifestSchemaVersion = "drarerix-install.v1";
    private const int SupportedInstallManifestFormatVersion = 1;

    private readonly ISetupAuthenticodeInspector _authenticodeInspector;

    /// <summary>
    /// Without an injected inspector, a default SetupAuthenticodeInspector performs the signature
    /// checks.
    /// </summary>
    public SetupPackageVerificationService(ISetupAuthenticodeInspector? authenticodeInspector = null)
    {
        _authenticodeInspector = authenticodeInspector ?? new SetupAuthenticodeInspector();
    }

    public void Verify(string packagePath, SetupValidatedManifest validatedManifest)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(packagePath);
        ArgumentNullException.ThrowIfNull(validatedManifest);

        // Only the exact, case-sensitive kind "package" is accepted; any other payload kind stops
        // verification before the file is touched.
        if (!string.Equals(validatedManifest.PayloadKind, "package", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("Setup package verification requires a package payload selection.");
        }

        var package = validatedManifest.Package
            ?? throw new InvalidOperationException("The validated manifest package selection is missing.");
        var normalizedPackagePath = Path.GetFullPath(packagePath);
        if (!File.Exists(normalizedPackagePath))
        {
            throw new FileNotFoundException("The downloaded package payload is missing.", normalizedPackagePath);
        }

        var fileInfo = new FileInfo(normalizedPackagePath);
        // The length check avoids hashing a file that cannot match. For example, a truncated
        // download of 10 bytes against a manifest size of 12 fails here without being read.
        if (fileInfo.Length != package.SizeBytes)
        {
            throw new InvalidOperationException(
                $"The package payload size '{fileInfo.Length}' does not match the manifest size '{package.SizeBytes}'.");
        }

        var actualSha256 = ComputeSha256Hex(normalizedPackagePath);
        // ComputeSha256Hex always yields lowercase hex, so the case-insensitive compare lets the
        // manifest store the hash in either case.
        if (!string.Equals(actualSha256, package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The package payload SHA-256 '{actualSha256}' does not match the manifest SHA-256 '{package.Sha256}'.");
        }

        using var archive = ZipFile.OpenRead(normalizedPackagePath);
        // Keys are normalized root names in a case-insensitive dictionary, and whitespace-only
        // names are skipped. Any entry in a subfolder, including a directory entry such as "bin/",
        // makes NormalizeArchiveEntryName throw, so the whole archive must be flat. Two entries
        // whose names differ only by case make ToDictionary throw.
        var entries = archive.Entries
            .Where(entry => !string.IsNullOrWhiteSpace(entry.FullName))
            .ToDictionary(entry => NormalizeArchiveEntryName(entry.FullName), StringComparer.OrdinalIgnoreCase);
        var releaseManifestEntry = GetRequiredEntry(entries, package.ReleaseManifestFile, "release manifest");
        var installManifestEntry = GetRequiredEntry(entries, package.InstallManifestFile, "install manifest");
        var releaseMetadata = DeserializeReleaseMetadata(releaseManifestEntry);
        var installManifest = DeserializeInstallManifest(installManifestEntry);

        ValidateReleaseMetadata(releaseMetadata, validatedManifest.Manifest, package);
        ValidateInstallManifest(installManifest, validatedManifest.Manifest, package);
        // Both lists are trimmed, deduplicated and sorted case-insensitively, so order, case and
        // repeats are ignored. For example, ["b.exe", "A.exe"] and ["a.exe", "B.exe", "b.exe"]
        // both reduce to two names in the same order and compare equal.
        var installManifestHosts = NormalizeDeclaredHosts(installManifest.Hosts, "install manifest");
        var packageHosts = NormalizeDeclaredHosts(package.HostFiles, "package payload");
        if (!packageHosts.SequenceEqual(installManifestHosts, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The package host file list does not match the install manifest host list.");
        }

        // Signatures are checked only after every metadata check has passed. They are checked on
        // the package's own host list, which at this point equals the install manifest's list.
        VerifyPackagedHostSignatures(entries, package, packageHosts);
    }

    private SetupRuntimeReleaseMetadataDocument DeserializeReleaseMetadata(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        // A JSON literal null deserializes to null and is reported here. Malformed JSON instead
        // throws from the serializer.
        return JsonSerializer.Deserialize<SetupRuntimeReleaseMetadataDocument>(stream)
            ?? throw new InvalidOperationException("The packaged release metadata is empty or invalid.");
    }

    internal static SetupPackageInstallManifestDocument DeserializeInstallManifest(ZipArchiveEntry entry)
    {
        using var stream = entry.Open();
        return JsonSerializer.Deserialize<SetupPackageInstallManifestDocument>(stream)
            ?? throw new InvalidOperationException("The packaged install manifest is empty or invalid.");
    }

    /// <summary>
    /// Product version, channel and commit identity must match exactly, including case. The build
    /// revision must be equal. The runtime identifier is compared case-insensitively with the
    /// package platform, so "win-x64" matches "WIN-X64".
    /// </summary>
    private static void ValidateReleaseMetadata(
        SetupRuntimeReleaseMetadataDocument releaseMetadata,
        SetupReleaseManifestPayload outerManifest,
        SetupReleaseManifestPackagePayload package)
    {
        if (!string.Equals(releaseMetadata.ProductVersion, outerManifest.ProductVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The packaged release metadata product version does not match the setup manifest.");
        }

        if (!string.Equals(releaseMetadata.Channel, outerManifest.ReleaseChannel, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The packaged release metadata release channel does not match the setup manifest.");
        }

        if (releaseMetadata.BuildRevision != outerManifest.BuildRevision)
        {
            throw new InvalidOperationException("The packaged release metadata build revision does not match the setup manifest.");
        }

        if (!string.Equals(releaseMetadata.CommitIdentity, outerManifest.CommitIdentity, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The packaged release metadata commit identity does not match the setup manifest.");
        }

        if (!string.Equals(releaseMetadata.RuntimeIdentifier, package.PlatformId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The packaged release metadata runtime identifier does not match the selected package platform.");
        }
    }

    /// <summary>
    /// Enforces the only supported schema and format, the same identity fields as the release
    /// metadata, and a fixed per-user install layout and setup file name. It also requires the
    /// maintenance and Start Menu names, and requires every shortcut target and the display icon to
    /// be among the declared host files.
    /// </summary>
    private static void ValidateInstallManifest(
        SetupPackageInstallManifestDocument installManifest,
        SetupReleaseManifestPayload outerManifest,
        SetupReleaseManifestPackagePayload package)
    {
        if (!string.Equals(installManifest.SchemaVersion, SupportedInstallManifestSchemaVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"Unsupported packaged install-manifest schema version '{installManifest.SchemaVersion}'.");
        }

        if (installManifest.FormatVersion != SupportedInstallManifestFormatVersion)
        {
            throw new InvalidOperationException($"Unsupported packaged install-manifest format version '{installManifest.FormatVersion}'.");
        }

        if (!string.Equals(installManifest.ProductVersion, outerManifest.ProductVersion, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The packaged install manifest product version does not match the setup manifest.");
        }

        if (!string.Equals(installManifest.ReleaseChannel, outerManifest.ReleaseChannel, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The packaged install manifest release channel does not match the setup manifest.");
        }

        if (installManifest.BuildRevision != outerManifest.BuildRevision)
        {
            throw new InvalidOperationException("The packaged install manifest build revision does not match the setup manifest.");
        }

        if (!string.Equals(installManifest.CommitIdentity, outerManifest.CommitIdentity, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The packaged install manifest commit identity does not match the setup manifest.");
        }

        if (!string.Equals(installManifest.RuntimeIdentifier, package.PlatformId, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The packaged install manifest runtime identifier does not match the selected package platform.");
        }

        // Scope is compared ignoring case, so "Per-User" passes, while the known folder below must
        // match exactly.
        if (!string.Equals(installManifest.InstallationScope, "per-user", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("The packaged install manifest installation scope must remain 'per-user'.");
        }

        // The install location is fixed as LocalApplicationData plus Programs/Dallario, so the
        // per-user root cannot be moved by the package.
        if (!string.Equals(installManifest.InstallRoot.KnownFolder, "LocalApplicationData", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The packaged install manifest install root must target LocalApplicationData.");
        }

        // Slash direction and leading or trailing slashes are ignored, so "\Programs\Dallario\"
        // passes too.
        if (!string.Equals(installManifest.InstallRoot.RelativePath.Replace('\\', '/').Trim('/'), "Programs/Dallario", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The packaged install manifest install root must remain 'Programs/Dallario'.");
        }

        if (!string.Equals(installManifest.Maintenance.InstalledSetupFile, "DrareRix.exe", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("The packaged install manifest installed setup file must remain 'DrareRix.exe'.");
        }

        if (string.IsNullOrWhiteSpace(installManifest.Maintenance.UninstallEntryDisplayName))
        {
            throw new InvalidOperationException("The packaged install manifest uninstall-entry display name is missing.");
        }

        if (string.IsNullOrWhiteSpace(installManifest.Maintenance.DisplayIconFile))
        {
            throw new InvalidOperationException("The packaged install manifest display icon file is missing.");
        }

        if (string.IsNullOrWhiteSpace(installManifest.StartMenu.FolderName))
        {
            throw new InvalidOperationException("The packaged install manifest Start Menu folder name is missing.");
        }

        // A null list and an empty list are both rejected, so the loop below always sees at least
        // one shortcut.
        if (installManifest.StartMenu.Shortcuts is null || installManifest.StartMenu.Shortcuts.Count == 0)
        {
            throw new InvalidOperationException("The packaged install manifest must declare at least one Start Menu shortcut.");
        }

        // This throws when the manifest declares no usable host names, before any shortcut is
        // checked.
        var declaredHosts = NormalizeDeclaredHosts(installManifest.Hosts, "install manifest");

        foreach (var shortcut in installManifest.StartMenu.Shortcuts)
        {
            if (string.IsNullOrWhiteSpace(shortcut.TargetFile))
            {
                throw new InvalidOperationException("The packaged install manifest contains a Start Menu shortcut without a target file.");
            }

            // Normalizing the target also applies the root-only rule. A target such as
            // "bin\app.exe" becomes "bin/app.exe" and fails with the ZIP-root error rather than
            // the outside-set error.
            var normalizedTargetFile = NormalizeArchiveEntryName(shortcut.TargetFile);
            if (!declaredHosts.Contains(normalizedTargetFile, StringComparer.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"The packaged install manifest shortcut target '{shortcut.TargetFile}' is outside the declared host file set.");
            }
        }

        // The icon name goes through the same normalization, so it must also be a plain root file
        // name that appears in the host list.
        var normalizedDisplayIconFile = NormalizeArchiveEntryName(installManifest.Maintenance.DisplayIconFile);
        if (!declaredHosts.Contains(normalizedDisplayIconFile, StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The packaged install manifest display icon file '{installManifest.Maintenance.DisplayIconFile}' is outside the declared host file set.");
        }
    }

    /// <summary>
    /// Extracts each host into a folder named by a new GUID under the temp path, so separate calls
    /// never share files. The finally block removes the folder whether every host passes or one
    /// throws. A host passes only with a valid signature, a signer simple name equal to the
    /// policy's name (case-sensitive) and a non-empty thumbprint on the allow-list
    /// (case-insensitive). The loop stops at the first host that fails.
    /// </summary>
    private void VerifyPackagedHostSignatures(
        IReadOnlyDictionary<string, ZipArchiveEntry> entries,
        SetupReleaseManifestPackagePayload package,
        IReadOnlyList<string> hostFiles)
    {
        var extractionRoot = Path.Combine(
            Path.GetTempPath(),
            "DrareRixPackageVerification",
            Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(extractionRoot);

        try
        {
            foreach (var hostFile in hostFiles)
            {
                var entry = GetRequiredEntry(entries, hostFile, "host file");
                // Host names are already root-only after normalization, so the combined path stays
                // directly inside the extraction folder.
                var destinationPath = Path.Combine(extractionRoot, hostFile);
                entry.ExtractToFile(destinationPath, overwrite: true);

                var signatureResult = _authenticodeInspector.Inspect(destinationPath);
                if (!signatureResult.IsSignatureValid)
                {
                    throw new InvalidOperationException(
                        $"The packaged host file '{hostFile}' does not have a valid Authenticode signature. Reported status: '{signatureResult.SignatureStatus}'.");
                }

                if (!string.Equals(signatureResult.SignerSimpleName, package.PublisherPolicy.RequiredSimpleName, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException(
                        $"The packaged host file '{hostFile}' signer '{signatureResult.SignerSimpleName}' does not match required publisher '{package.PublisherPolicy.RequiredSimpleName}'.");
                }

                // The empty check comes first, so a missing thumbprint fails even if the
                // allow-list itself contained an empty value.
                if (string.IsNullOrWhiteSpace(signatureResult.SignerThumbprint)
                    || !package.PublisherPolicy.AllowedSignerThumbprints.Contains(signatureResult.SignerThumbprint, StringComparer.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException(
                        $"The packaged host file '{hostFile}' signer thumbprint '{signatureResult.SignerThumbprint}' is outside the manifest publisher allow-list.");
                }
            }
        }
        finally
        {
            if (Directory.Exists(extractionRoot))
            {
                Directory.Delete(extractionRoot, recursive: true);
            }
        }
    }

    /// <summary>
    /// The requested name is normalized the same way as the dictionary keys. For example, " App.exe
    /// " is trimmed to "App.exe" and finds an entry stored as "app.exe".
    /// </summary>
    private static ZipArchiveEntry GetRequiredEntry(
        IReadOnlyDictionary<string, ZipArchiveEntry> entries,
        string entryName,
        string description)
    {
        var normalizedEntryName = NormalizeArchiveEntryName(entryName);
        if (!entries.TryGetValue(normalizedEntryName, out var entry))
        {
            throw new InvalidOperationException($"The packaged {description} '{entryName}' is missing.");
        }

        return entry;
    }

    /// <summary>
    /// A null list is treated as empty, and blank names are dropped. The result is deduplicated and
    /// sorted case-insensitively, and an empty result throws.
    /// </summary>
    private static IReadOnlyList<string> NormalizeDeclaredHosts(IReadOnlyList<string> hostFiles, string description)
    {
        var normalized = (hostFiles ?? [])
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(NormalizeArchiveEntryName)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
            .ToArray();

        if (normalized.Length == 0)
        {
            throw new InvalidOperationException($"The packaged {description} does not declare any host files.");
        }

        return normalized;
    }

    /// <summary>
    /// Surrounding whitespace is trimmed and backslashes become slashes; any slash left then means
    /// a path, which is rejected. For example, "\tools\x.exe" becomes "/tools/x.exe" and throws.
    /// Case is kept as written.
    /// </summary>
    private static string NormalizeArchiveEntryName(string entryName)
    {
        var normalized = entryName.Trim().Replace('\\', '/');
        if (normalized.StartsWith("/", StringComparison.Ordinal) || normalized.Contains('/', StringComparison.Ordinal))
        {
            throw new InvalidOperationException($"The packaged entry '{entryName}' must stay at the ZIP root.");
        }

        return normalized;
    }

    private static string ComputeSha256Hex(string path)
    {
        using var stream = File.OpenRead(path);
        var hash = SHA256.HashData(stream);
        // SHA-256 gives 32 bytes, so the result is always 64 lowercase hex characters.
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
