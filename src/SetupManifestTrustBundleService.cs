/*
 * Builds the map from signing key id to public key bytes that the setup manifest bundle is
 * verified against. Normally the map holds the built-in default key. When the caller passes true,
 * which DeveloperConfigurationOverridesEnabled can supply, a key id and PEM read from environment
 * variables replace the default. Each key is parsed as an ECDSA public key and stored as
 * SubjectPublicKeyInfo bytes, so PEM formatting differences do not change the stored value.
 */
using System.Security.Cryptography;

namespace DrareRix;

/// <summary>
/// Resolves trusted signing keys used to verify the setup manifest bundle.
/// </summary>
public sealed class SetupManifestTrustBundleService
{
    public const string DeveloperConfigurationOverrideEnvironmentVariable = "DALLARIO_ENABLE_DEVELOPER_CONFIGURATION_OVERRIDES";
    public const string SigningKeyIdEnvironmentVariable = "DRARERIX_MANIFEST_SIGNING_KEY_ID";
    public const string SigningPublicKeyPemEnvironmentVariable = "DRARERIX_MANIFEST_SIGNING_PUBLIC_KEY_PEM";
    public const string DefaultSigningKeyId = "drarerix-manifest-v1";
    public const string DefaultSigningPublicKeyPem = """
-----BEGIN PUBLIC KEY-----
MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEbPveIiRU1UybxbCGW2Zjefgt9erW
5rCP8Jjqf8xMZkn2zI+wYTHR0FJ0doLpyiVUepsiAFnC5eoEAbjE4+hWQg==
-----END PUBLIC KEY-----
""";

    /// <summary>
    /// Environment lookup, replaceable through the constructor so callers can supply values without
    /// touching the process environment.
    /// </summary>
    private readonly Func<string, string?> _getEnvironmentVariable;

    public SetupManifestTrustBundleService(Func<string, string?>? getEnvironmentVariable = null)
    {
        _getEnvironmentVariable = getEnvironmentVariable ?? Environment.GetEnvironmentVariable;
    }

    public bool DeveloperConfigurationOverridesEnabled()
    {
        // Only the exact value "1" after trimming enables overrides; "true", "yes" or an unset
        // variable all leave them off.
        var enabledValue = _getEnvironmentVariable(DeveloperConfigurationOverrideEnvironmentVariable)?.Trim();
        return string.Equals(enabledValue, "1", StringComparison.Ordinal);
    }

    public IReadOnlyDictionary<string, byte[]> ResolveTrustedSigningKeys(bool developerOverridesEnabled)
    {
        // Overrides fall back to the default key only when either variable is unset or blank; a
        // set but unparseable key throws instead.
        if (developerOverridesEnabled)
        {
            var overrideKeys = LoadOverrideKeys();
            if (overrideKeys.Count > 0)
            {
                return overrideKeys;
            }
        }

        return CreateTrustedSigningKeyMap(DefaultSigningKeyId, DefaultSigningPublicKeyPem);
    }

    private IReadOnlyDictionary<string, byte[]> LoadOverrideKeys()
    {
        var signingKeyId = _getEnvironmentVariable(SigningKeyIdEnvironmentVariable)?.Trim();
        var signingPublicKeyPem = NormalizePem(_getEnvironmentVariable(SigningPublicKeyPemEnvironmentVariable));

        if (string.IsNullOrWhiteSpace(signingKeyId) || string.IsNullOrWhiteSpace(signingPublicKeyPem))
        {
            // An empty map tells ResolveTrustedSigningKeys that no override is configured, so it
            // uses the default key.
            return new Dictionary<string, byte[]>();
        }

        try
        {
            // Importing and re-exporting checks that the PEM holds an ECDSA public key and yields
            // its SubjectPublicKeyInfo bytes; either parse exception is rethrown as one
            // InvalidOperationException naming both variables.
            using var ecDsa = ECDsa.Create();
            ecDsa.ImportFromPem(signingPublicKeyPem.AsSpan());
            var subjectPublicKeyInfo = ecDsa.ExportSubjectPublicKeyInfo();
            return new Dictionary<string, byte[]>
            {
                [signingKeyId] = subjectPublicKeyInfo
            };
        }
        catch (ArgumentException)
        {
            throw CreateInvalidDeveloperOverrideException();
        }
        catch (CryptographicException)
        {
            throw CreateInvalidDeveloperOverrideException();
        }
    }

    private static IReadOnlyDictionary<string, byte[]> CreateTrustedSigningKeyMap(string signingKeyId, string publicKeyPem)
    {
        // The default map is rebuilt on every call and holds exactly one entry, under the given
        // key id.
        using var ecDsa = ECDsa.Create();
        ecDsa.ImportFromPem(publicKeyPem.AsSpan());
        var subjectPublicKeyInfo = ecDsa.ExportSubjectPublicKeyInfo();
        return new Dictionary<string, byte[]>
        {
            [signingKeyId] = subjectPublicKeyInfo
        };
    }

    private static string? NormalizePem(string? value)
    {
        // Literal backslash-n sequences become real newlines, so a multi-line PEM can be stored in
        // a single-line variable; blank input becomes null.
        return string.IsNullOrWhiteSpace(value)
            ? null
            : value.Replace("\\n", "\n", StringComparison.Ordinal).Trim();
    }

    private static InvalidOperationException CreateInvalidDeveloperOverrideException()
    {
        return new InvalidOperationException(
            "The developer setup manifest signing override key is invalid. Check " +
            $"{SigningKeyIdEnvironmentVariable} and {SigningPublicKeyPemEnvironmentVariable}.");
    }
}
