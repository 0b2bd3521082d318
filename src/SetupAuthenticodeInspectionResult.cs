/*
 * Immutable result of an Authenticode check: validity, status, signer name and thumbprint.
 */
namespace DrareRix;

public sealed record SetupAuthenticodeInspectionResult(
    bool IsSignatureValid,
    string SignatureStatus,
    string SignerSimpleName,
    string SignerThumbprint);
