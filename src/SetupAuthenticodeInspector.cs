/*
 * Checks a setup payload's Authenticode signature through the native WinTrust API and reports
 * whether it is valid, a status label, the signer's simple name and a normalized thumbprint.
 * Inspect resolves and checks the path. InspectWithWinTrust then copies the file and trust
 * structures into unmanaged memory, runs a verify call, pulls the signer certificate out of the
 * returned state, and issues a matching close call when state came back before freeing the memory.
 * TryReadSignerCertificate walks the provider data to the first signer's first chain element and
 * copies its encoded bytes into a managed certificate. On non-Windows platforms no native call is
 * made and the status is "UnsupportedPlatform".
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace DrareRix;

/// <summary>
/// Inspects Authenticode publisher identity for downloaded setup payload files.
/// Uses native WinTrust verification on Windows.
/// </summary>
public sealed class SetupAuthenticodeInspector : ISetupAuthenticodeInspector
{
    private static readonly Guid WintrustActionGenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Raw WinVerifyTrust return codes that MapSignatureStatus folds into a small set of status
    /// labels; any code not listed here surfaces as an UnknownError string.
    /// </summary>
    private const uint ErrorSuccess = 0x00000000u;
    private const uint TrustENoSignature = 0x800B0100u;
    private const uint CryptENoMatch = 0x80092009u;
    private const uint TrustEBadDigest = 0x80096010u;
    private const uint CertEExpired = 0x800B0101u;
    private const uint CertEUntrustedRoot = 0x800B0109u;
    private const uint CertEChaining = 0x800B010Au;
    private const uint TrustEProviderUnknown = 0x800B0001u;
    private const uint TrustESubjectFormUnknown = 0x800B0003u;
    private const uint TrustESubjectNotTrusted = 0x800B0004u;

    /// <summary>
    /// Values written into the trust data: no UI, no revocation checking, a file subject, and a
    /// verify call that is later paired with a close call to release the state WinTrust keeps.
    /// </summary>
    private const uint WtdUiNone = 2u;
    private const uint WtdRevokeNone = 0u;
    private const uint WtdChoiceFile = 1u;
    private const uint WtdStateActionVerify = 1u;
    private const uint WtdStateActionClose = 2u;
    private const uint WtdDisableMd2Md4 = 0x00002000u;

    /// <inheritdoc />
    public SetupAuthenticodeInspectionResult Inspect(string path)
    {
        // Throws for null, empty or whitespace-only paths before any file access.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Resolved to an absolute path so the existence check and the native call use the same
        // path, and the exception reports the full path.
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The payload to inspect does not exist.", fullPath);
        }

        // The using disposes the signer certificate after the name and thumbprint strings are read
        // from it, so the returned result holds no certificate.
        using var inspection = InspectWithWinTrust(fullPath);
        return new SetupAuthenticodeInspectionResult(
            inspection.IsSignatureValid,
            inspection.SignatureStatus,
            GetSignerSimpleName(inspection.SignerCertificate),
            NormalizeThumbprint(inspection.SignerCertificate?.Thumbprint));
    }

    private static WinTrustInspectionResult InspectWithWinTrust(string path)
    {
        if (!OperatingSystem.IsWindows())
        {
            // Unsupported platforms report an invalid signature with no certificate instead of
            // throwing.
            return new WinTrustInspectionResult(false, "UnsupportedPlatform", null);
        }

        // Pointers start at zero so the finally block can tell which allocations succeeded and
        // free only those.
        nint unmanagedFilePath = nint.Zero;
        nint fileInfoPointer = nint.Zero;
        nint trustDataPointer = nint.Zero;
        nint stateData = nint.Zero;

        try
        {
            // The path is copied as UTF-16 into CoTaskMem and must stay allocated through the
            // verify call, because the file info stores only its pointer.
            unmanagedFilePath = Marshal.StringToCoTaskMemUni(path);
            var fileInfo = new WinTrustFileInfo
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = unmanagedFilePath,
                FileHandle = nint.Zero,
                KnownSubject = nint.Zero
            };

            // The structures go into unmanaged buffers because WinVerifyTrust takes the trust data
            // by pointer and writes the state handle back into that same buffer.
            fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);

            var trustData = new WinTrustData
            {
                StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
                PolicyCallbackData = nint.Zero,
                SipClientData = nint.Zero,
                UiChoice = WtdUiNone,
                RevocationChecks = WtdRevokeNone,
                UnionChoice = WtdChoiceFile,
                File = fileInfoPointer,
                StateAction = WtdStateActionVerify,
                StateData = nint.Zero,
                UrlReference = nint.Zero,
                // Keep modern digest support while avoiding legacy MD2/MD4 hash algorithms.
                ProviderFlags = WtdDisableMd2Md4,
                UiContext = 0,
                SignatureSettings = nint.Zero
            };

            trustDataPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(trustData, trustDataPointer, false);

            // Zero means the signature verified; any other value is mapped to a status label
            // below.
            var rawStatus = WinVerifyTrust(nint.Zero, WintrustActionGenericVerifyV2, trustDataPointer);
            // The buffer is read back because the verify call stores a state handle in StateData,
            // which is needed both to find the signer and to close the state.
            var stateActionData = Marshal.PtrToStructure<WinTrustData>(trustDataPointer);
            stateData = stateActionData.StateData;
            // The signer is read whatever the status, so a failed verification can still report a
            // signer name and thumbprint when the state holds one.
            var signerCertificate = TryReadSignerCertificate(stateActionData.StateData);

            return new WinTrustInspectionResult(
                rawStatus == ErrorSuccess,
                MapSignatureStatus(rawStatus),
                signerCertificate);
        }
        finally
        {
            // Close runs only when a state handle came back; the same buffer is reused with
            // StateAction switched to close, and its result is discarded.
            if (trustDataPointer != nint.Zero && stateData != nint.Zero)
            {
                var closeData = Marshal.PtrToStructure<WinTrustData>(trustDataPointer);
                closeData.StateAction = WtdStateActionClose;
                Marshal.StructureToPtr(closeData, trustDataPointer, false);
                _ = WinVerifyTrust(nint.Zero, WintrustActionGenericVerifyV2, trustDataPointer);
            }

            // Each buffer is freed with the allocator that created it: HGlobal for the two
            // structures, CoTaskMem for the path.
            if (trustDataPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(trustDataPointer);
            }

            if (fileInfoPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(fileInfoPointer);
            }

            if (unmanagedFilePath != nint.Zero)
            {
                Marshal.FreeCoTaskMem(unmanagedFilePath);
            }
        }
    }

    private static X509Certificate2? TryReadSignerCertificate(nint stateData)
    {
        // Each step returns null when a pointer or count is missing, so an unsigned or unreadable
        // file yields no certificate rather than an exception.
        if (stateData == nint.Zero)
        {
            return null;
        }

        var providerData = WTHelperProvDataFromStateData(stateData);
        if (providerData == nint.Zero)
        {
            return null;
        }

        const uint signerIndex = 0;
        // Index 0 picks the first signer; passing false asks for the signer itself rather than a
        // countersigner, so the last index is not used.
        var signerPointer = WTHelperGetProvSignerFromChain(providerData, signerIndex, false, 0);
        if (signerPointer == nint.Zero)
        {
            return null;
        }

        var signer = Marshal.PtrToStructure<CryptProviderSigner>(signerPointer);
        if (signer.CertificateChainCount == 0 || signer.CertificateChain == nint.Zero)
        {
            return null;
        }

        // The first element of the signer's chain is taken as the signing certificate; the rest of
        // the chain is not read.
        var firstChainElement = Marshal.PtrToStructure<CryptProviderCertificate>(signer.CertificateChain);
        if (firstChainElement.Certificate == nint.Zero)
        {
            return null;
        }

        var certificateContext = Marshal.PtrToStructure<CertificateContext>(firstChainElement.Certificate);
        if (certificateContext.EncodedCertificate == nint.Zero || certificateContext.EncodedCertificateSize == 0)
        {
            return null;
        }

        // The encoded bytes are copied into managed memory so the certificate stays usable after
        // the WinTrust state is closed; checked throws OverflowException if the size exceeds int
        // range.
        var rawCertificate = new byte[checked((int)certificateContext.EncodedCertificateSize)];
        Marshal.Copy(certificateContext.EncodedCertificate, rawCertificate, 0, rawCertificate.Length);
        return X509CertificateLoader.LoadCertificate(rawCertificate);
    }

    private static string? GetSignerSimpleName(X509Certificate2? certificate)
    {
        if (certificate is null)
        {
            return null;
        }

        // The name comes from the subject, not the issuer; a blank result becomes null.
        var simpleName = certificate.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
        return string.IsNullOrWhiteSpace(simpleName) ? null : simpleName;
    }

    private static string? NormalizeThumbprint(string? thumbprint)
    {
        // Spaces are stripped and letters upper-cased, so "ab cd 12" becomes "ABCD12"; null or
        // blank input yields null.
        return string.IsNullOrWhiteSpace(thumbprint) ? null : thumbprint.Replace(" ", string.Empty, StringComparison.Ordinal).ToUpperInvariant();
    }

    private static string MapSignatureStatus(uint statusCode)
    {
        // Several codes share one label; for example 0x800B0109 and 0x800B010A both give
        // "NotTrusted". Unlisted codes keep their value as eight uppercase hex digits, so
        // 0x12345678 becomes "UnknownError:0x12345678".
        return statusCode switch
        {
            ErrorSuccess => "Valid",
            CryptENoMatch or TrustENoSignature => "NotSigned",
            TrustEBadDigest => "HashMismatch",
            CertEExpired or CertEUntrustedRoot or CertEChaining or TrustESubjectNotTrusted => "NotTrusted",
            TrustEProviderUnknown or TrustESubjectFormUnknown => "NotSupported",
            _ => $"UnknownError:0x{statusCode:X8}"
        };
    }

    /// <summary>
    /// The Guid is marshaled as a pointer to its bytes, and ExactSpelling binds the export by the
    /// exact name given.
    /// </summary>
    [DllImport("wintrust.dll", SetLastError = true, ExactSpelling = true)]
    private static extern uint WinVerifyTrust(
        nint windowHandle,
        [MarshalAs(UnmanagedType.LPStruct)] Guid actionId,
        nint trustData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperProvDataFromStateData(nint stateData);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern nint WTHelperGetProvSignerFromChain(
        nint providerData,
        uint signerIndex,
        [MarshalAs(UnmanagedType.Bool)] bool counterSigner,
        uint counterSignerIndex);

    /// <summary>
    /// Carries the native outcome together with an owned certificate; disposing the record disposes
    /// that certificate.
    /// </summary>
    private sealed record WinTrustInspectionResult(
        bool IsSignatureValid,
        string SignatureStatus,
        X509Certificate2? SignerCertificate) : IDisposable
    {
        public void Dispose()
        {
            SignerCertificate?.Dispose();
        }
    }

    /// <summary>
    /// Field order and types mirror the native structures so StructureToPtr and PtrToStructure
    /// produce matching layouts; reordering or resizing any field would corrupt data exchanged with
    /// WinTrust.
    /// </summary>
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public nint FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    private struct WinTrustData
    {
        public uint StructSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint File;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public nint SignatureSettings;
    }

    /// <summary>
    /// Only the chain count and chain pointer are read, but every field before them must be present
    /// so they land at their native offsets.
    /// </summary>
    private struct CryptProviderSigner
    {
        public uint StructSize;
        public System.Runtime.InteropServices.ComTypes.FILETIME VerifyAsOf;
        public uint CertificateChainCount;
        public nint CertificateChain;
        public uint SignerType;
        public nint Signer;
        public uint Error;
        public uint CounterSignerCount;
        public nint CounterSigners;
        public nint ChainContext;
    }

    private struct CryptProviderCertificate
    {
        public uint StructSize;
        public nint Certificate;
        public int Commercial;
        public int TrustedRoot;
        public int SelfSigned;
        public int TestCertificate;
        public uint RevokedReason;
        public uint Confidence;
        public uint Error;
        public nint TrustListContext;
        public int TrustListSignerCertificate;
        public nint CtlContext;
        public uint CtlError;
        public int IsCyclic;
        public nint ChainElement;
    }

    /// <summary>
    /// Only the encoded pointer and size are read; they locate the DER bytes copied into the
    /// managed certificate.
    /// </summary>
    private struct CertificateContext
    {
        public uint EncodingType;
        public nint EncodedCertificate;
        public uint EncodedCertificateSize;
        public nint CertificateInfo;
        public nint CertificateStore;
    }
}
