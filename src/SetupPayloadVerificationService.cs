/*
 * Checks a downloaded payload file against one manifest installer entry and throws on the first
 * mismatch, returning normally only when every check passes. The checks run from cheapest to
 * costliest: existence, byte length, SHA-256, and then the Authenticode result from the injected
 * inspector. That result's signer name and thumbprint are then compared with the entry's publisher
 * policy. When no inspector is supplied, a SetupAuthenticodeInspector is created, so tests can
 * replace signature inspection without touching the file checks.
 */
using System.Security.Cryptography;

namespace DrareRix;

/// <summary>
/// Verifies a downloaded bootstrap payload against the manifest hash, size, and publisher policy before setup launches it.
/// </summary>
public sealed class SetupPayloadVerificationService
{
    private readonly ISetupAuthenticodeInspector _authenticodeInspector;

    /// <summary>
    /// Initializes a payload verification service.
    /// </summary>
    /// <param name="authenticodeInspector">Optional authenticode inspector override for tests.</param>
    public SetupPayloadVerificationService(ISetupAuthenticodeInspector? authenticodeInspector = null)
    {
        // A null argument falls back to the default inspector, so Verify can call the field
        // without a null check.
        _authenticodeInspector = authenticodeInspector ?? new SetupAuthenticodeInspector();
    }

    /// <summary>
    /// Verifies the downloaded payload against one manifest installer entry.
    /// </summary>
    /// <param name="payloadPath">Downloaded payload path.</param>
    /// <param name="installer">Trusted manifest installer payload.</param>
    public void Verify(string payloadPath, SetupReleaseManifestInstallerPayload installer)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(payloadPath);
        ArgumentNullException.ThrowIfNull(installer);

        // The path is resolved once, so every check and every error message refers to the same
        // absolute file.
        var fullPath = Path.GetFullPath(payloadPath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The downloaded installer payload is missing.", fullPath);
        }

        var fileInfo = new FileInfo(fullPath);
        // The length is compared before hashing, so a truncated download fails without reading the
        // whole file; for example, a 1,048,000-byte file against a manifest size of 1,048,576
        // throws here.
        if (fileInfo.Length != installer.SizeBytes)
        {
            throw new InvalidOperationException(
                $"The installer payload size '{fileInfo.Length}' does not match the manifest size '{installer.SizeBytes}'.");
        }

        var actualHash = ComputeSha256Hex(fullPath);
        // ComputeSha256Hex yields lowercase hex, so the comparison ignores case to accept a
        // manifest hash written in uppercase, such as "AB12…" matching "ab12…".
        if (!string.Equals(actualHash, installer.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The installer payload SHA-256 '{actualHash}' does not match the manifest SHA-256 '{installer.Sha256}'.");
        }

        var authenticode = _authenticodeInspector.Inspect(fullPath);
        if (!authenticode.IsSignatureValid)
        {
            throw new InvalidOperationException(
                $"The installer payload does not have a valid Authenticode signature. Reported status: '{authenticode.SignatureStatus}'.");
        }

        // The signer name is compared ordinally and case-sensitively, unlike the hash and
        // thumbprint checks.
        if (!string.Equals(
            authenticode.SignerSimpleName,
            installer.PublisherPolicy.RequiredSimpleName,
            StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"The installer payload signer '{authenticode.SignerSimpleName}' does not match required publisher '{installer.PublisherPolicy.RequiredSimpleName}'.");
        }

        // A blank thumbprint is rejected before the lookup, and the allow-list lookup ignores
        // case.
        if (string.IsNullOrWhiteSpace(authenticode.SignerThumbprint)
            || !installer.PublisherPolicy.AllowedSignerThumbprints.Contains(
                authenticode.SignerThumbprint,
                StringComparer.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The installer payload signer thumbprint '{authenticode.SignerThumbprint}' is outside the manifest publisher allow-list.");
        }
    }

    private static string ComputeSha256Hex(string path)
    {
        using var stream = File.OpenRead(path);
        // SHA256.HashData reads the stream to its end, and the 32-byte digest becomes 64 lowercase
        // hex characters.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }
}
