namespace DrareRix;

/// <summary>Inspects one downloaded payload for Authenticode signer metadata before staging.</summary>
public interface ISetupAuthenticodeInspector
{
    /// <summary>
    /// Called on a downloaded file so its signer can be compared with the manifest's publisher
    /// policy.
    /// </summary>
    SetupAuthenticodeInspectionResult Inspect(string path);
}
