/*
 * Tests the release-manifest validator and generator against the signing key that SetupTestBase
 * trusts. Each case generates a signed manifest, changes one field with a with-expression, and
 * then checks either the rejection text or the normalized value the validator returns. Any change
 * made after signing fails on the signature first. Rules behind the signature are therefore
 * reached in one of two ways: through generator inputs, or by re-signing altered content with the
 * test key.
 */
using System.Security.Cryptography;

namespace DrareRix.Tests;

/// <summary>
/// The rules a release manifest passes before any payload is touched: signature, schema and format,
/// channel, minimum setup version, source hosts, package entry and publisher thumbprints.
/// </summary>
public sealed class ManifestRuleTests : SetupTestBase
{
    private readonly SetupReleaseManifestValidationService _validator = new();

    /// <summary>
    /// Each access writes the file again, with fixed content, so size and hash stay the same from
    /// one read to the next.
    /// </summary>
    private string InstallerPath => WriteFile("Dallario.msi", "msi payload");

    /// <summary>
    /// Assert.Throws demands exactly InvalidOperationException, not a subclass. The message is
    /// matched on a fragment only.
    /// </summary>
    private void AssertRejected(SetupReleaseManifestDocument manifest, SetupReleaseManifestValidationContext context, string expectedMessagePart)
    {
        var exception = Assert.Throws<InvalidOperationException>(() => _validator.Validate(manifest, TrustedKeys, context));
        Assert.Contains(expectedMessagePart, exception.Message);
    }

    [Fact]
    public void TamperedContentOrSignature_FailsVerification()
    {
        var manifest = Generate(InstallerRequest(InstallerPath));

        // A change to the signed payload after signing fails on the signature before any field
        // rule runs.
        AssertRejected(manifest with { Payload = manifest.Payload with { Summary = "Changed" } }, Context(), "signature is invalid");
        // A different but well-formed 64-character hash is still caught by the signature, not by
        // the later payload check.
        var installer = manifest.Payload.Installers![0];
        AssertRejected(
            manifest with { Payload = manifest.Payload with { Installers = [installer with { Sha256 = new string('0', 64) }] } },
            Context(),
            "signature is invalid");
        // A signature that cannot be decoded gets the same message as one that does not verify.
        AssertRejected(manifest with { Signature = "not*base64url" }, Context(), "signature is invalid");

        // A fresh P-256 key makes Verify return false rather than throw.
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        Assert.False(SetupReleaseManifestSignatureService.Verify(manifest, otherKey.ExportSubjectPublicKeyInfo()));
        Assert.True(SetupReleaseManifestSignatureService.Verify(manifest, TrustedKeys[KeyId]));
    }

    [Fact]
    public void SchemaAndFormat_MustMatchAsAPair()
    {
        var installerManifest = Generate(InstallerRequest(InstallerPath));
        // Only the matched schema/format pair is accepted: v2 with format 1 fails, and so does v1
        // with format 3.
        AssertRejected(installerManifest with { SchemaVersion = "drarerix-release.v2" }, Context(), "Unsupported setup manifest schema/format");
        AssertRejected(installerManifest with { FormatVersion = 3 }, Context(), "Unsupported setup manifest schema/format");

        var generator = new SetupReleaseManifestGenerator();
        // The generator enforces the same pairing: an installer request may not ask for v2, and a
        // package request may not ask for v1.
        Assert.Throws<InvalidOperationException>(() => generator.Generate(InstallerRequest(InstallerPath) with { SchemaVersion = "drarerix-release.v2" }));
        Assert.Throws<InvalidOperationException>(() => generator.Generate(PackageRequest(WritePackage()) with { SchemaVersion = "drarerix-release.v1" }));

        // Each format signs only its own list, so an added entry of the other kind is caught by
        // the format rule instead.
        var packageManifest = Generate(PackageRequest(WritePackage()));
        // Adding the other kind's list breaks the signature too, so these cases show that the
        // format rule gets the rejection.
        AssertRejected(
            packageManifest with { Payload = packageManifest.Payload with { Installers = installerManifest.Payload.Installers } },
            Context(),
            "must not declare installer payloads");
        AssertRejected(
            installerManifest with { Payload = installerManifest.Payload with { Packages = packageManifest.Payload.Packages } },
            Context(),
            "must not declare package payloads");
    }

    [Fact]
    public void DistributionChannel_MustMatchUnlessNoneIsExpected()
    {
        var manifest = Generate(InstallerRequest(InstallerPath));

        // The manifest was generated for the live channel.
        AssertRejected(manifest, Context(channel: "beta"), "targets distribution channel 'live', expected 'beta'");
        // The channel compare ignores case, and an empty expected channel skips the check
        // entirely.
        Assert.Equal("installer", _validator.Validate(manifest, TrustedKeys, Context(channel: "LIVE")).PayloadKind);
        Assert.Equal("installer", _validator.Validate(manifest, TrustedKeys, Context(channel: "")).PayloadKind);
    }

    [Fact]
    public void MinimumSetupVersion_ComparesAsAVersion()
    {
        var manifest = Generate(InstallerRequest(InstallerPath) with { MinimumSetupVersion = "1.10" });

        AssertRejected(manifest, Context(currentSetupVersion: "1.9.0.0"), "requires at least '1.10'");
        Assert.Equal(new Version(1, 10), _validator.Validate(manifest, TrustedKeys, Context(currentSetupVersion: "1.10.0.0")).MinimumSetupVersion);
        // The generator accepts a value that does not parse; only the validator rejects it.
        AssertRejected(Generate(InstallerRequest(InstallerPath) with { MinimumSetupVersion = "soon" }), Context(), "minimum setup version 'soon' is invalid");
    }

    [Fact]
    public void SourceHosts_RestrictTheManifestAndPayloadAddresses()
    {
        // Hosts are trimmed and lower-cased, and their order is kept.
        var request = InstallerRequest(InstallerPath) with { SourceHosts = [" Get.Dallario.Example ", "cdn.dallario.example"] };

        Assert.Equal(["get.dallario.example", "cdn.dallario.example"], Generate(request).Payload.SourceHosts);
        // Any listed host may serve the manifest, not only the first one.
        Assert.NotNull(Validate(request, Context(manifestSource: new Uri("https://cdn.dallario.example/latest.setup.json"))));
        AssertRejected(Generate(request), Context(manifestSource: new Uri("https://evil.example/latest.setup.json")), "setup manifest host 'evil.example' is outside");
        // HTTPS is required even when the host is on the allow-list; the payload URL below follows
        // the same two rules.
        AssertRejected(Generate(request), Context(manifestSource: new Uri("http://get.dallario.example/latest.setup.json")), "setup manifest must use HTTPS");
        AssertRejected(Generate(request with { DownloadUrl = "https://mirror.example/Dallario.msi" }), Context(), "installer payload host 'mirror.example' is outside");
        AssertRejected(Generate(request with { DownloadUrl = "http://get.dallario.example/Dallario.msi" }), Context(), "installer payload must use HTTPS");
    }

    [Fact]
    public void LocalSources_AreAllowedOnlyInLocalSourceMode()
    {
        // A file download URL leaves the generated allow-list empty.
        var manifest = Generate(InstallerRequest(InstallerPath) with { DownloadUrl = new Uri(InstallerPath).AbsoluteUri });
        Assert.Empty(manifest.Payload.SourceHosts);

        // An empty allow-list is refused unless local-source mode is on.
        AssertRejected(manifest, Context(), "source host allow-list is empty");
        // Once a host is listed, the file URL itself is what gets rejected, both for the payload
        // and for the manifest source.
        var withHost = Generate(InstallerRequest(InstallerPath) with { DownloadUrl = new Uri(InstallerPath).AbsoluteUri, SourceHosts = ["get.dallario.example"] });
        AssertRejected(withHost, Context(), "installer payload uses a local file path");
        AssertRejected(withHost, Context(manifestSource: new Uri(PathOf("m.json"))), "setup manifest uses a local file path");

        // Local-source mode accepts a file manifest source and a file payload even with an empty
        // allow-list.
        var validated = _validator.Validate(manifest, TrustedKeys, Context(manifestSource: new Uri(PathOf("m.json")), allowLocalSources: true));
        Assert.True(validated.PayloadUri.IsFile);
    }

    [Fact]
    public void PackageEntry_RulesAndNormalization()
    {
        var request = PackageRequest(WritePackage());

        // The first two entries differ only in spaces and case, so they collapse into the first,
        // trimmed spelling.
        var validated = Validate(request with { HostFiles = [" Dallario.exe ", "dallario.EXE", "Helper.exe"] });
        Assert.Equal(["Dallario.exe", "Helper.exe"], validated.Package.HostFiles);
        // The generator accepts these two values, and the validator rejects them.
        AssertRejected(Generate(request with { PackageType = "msi" }), Context(), "Unsupported setup manifest package type 'msi'");
        AssertRejected(Generate(request with { PackageFormatVersion = 2 }), Context(), "Unsupported setup manifest package format version '2'");
        // A file in a subfolder and a parent-relative path both break the root-level rule.
        AssertRejected(Generate(request with { HostFiles = [@"bin\Dallario.exe"] }), Context(), "must point to one root-level file");
        AssertRejected(Generate(request with { InstallManifestFile = "../install.json" }), Context(), "must point to one root-level file");
        // A blank host name and format version 0 are refused while the manifest is being
        // generated.
        Assert.Throws<InvalidOperationException>(() => Generate(request with { HostFiles = [" "] }));
        Assert.Throws<InvalidOperationException>(() => Generate(request with { PackageFormatVersion = 0 }));
    }

    [Fact]
    public void PublisherThumbprints_AreNormalizedAndMustBeWellFormed()
    {
        var spaced = "01 23 45 67 89 ab cd ef 01 23 45 67 89 ab cd ef 01 23 45 67";
        // The spaced lower-case form, the plain value and a blank entry are meant to reduce to the
        // single Thumbprint value.
        var request = InstallerRequest(InstallerPath) with { AllowedSignerThumbprints = [spaced, Thumbprint, " "] };

        var policy = Validate(request).Installer.PublisherPolicy;
        Assert.Equal([Thumbprint], policy.AllowedSignerThumbprints);
        // The generator rejects 39 characters, a non-hex first character, an empty list and a
        // blank publisher name.
        Assert.Throws<InvalidOperationException>(() => Generate(request with { AllowedSignerThumbprints = [Thumbprint[..39]] }));
        Assert.Throws<InvalidOperationException>(() => Generate(request with { AllowedSignerThumbprints = ["Z" + Thumbprint[1..]] }));
        Assert.Throws<InvalidOperationException>(() => Generate(request with { AllowedSignerThumbprints = [] }));
        Assert.Throws<InvalidOperationException>(() => Generate(request with { RequiredPublisherSimpleName = " " }));

        // Signing the content directly skips the generator's own thumbprint check, so the
        // validator's check is the one that answers.
        var installer = Generate(request).Payload.Installers![0];
        var badPolicy = installer.PublisherPolicy with { AllowedSignerThumbprints = ["not-a-thumbprint"] };
        var resigned = SetupReleaseManifestSignatureService.Sign(
            new SetupReleaseManifestSignedContent("drarerix-release.v1", 1, "ES256", KeyId, Generate(request).Payload with { Installers = [installer with { PublisherPolicy = badPolicy }] }),
            SigningKey);
        AssertRejected(resigned, Context(), "publisher thumbprint 'not-a-thumbprint' is invalid");
    }

    [Fact]
    public void DeveloperOverrides_ReplaceTheBuiltInKeyOnlyWhenFullyConfigured()
    {
        // Newlines are written as literal \n so the key fits into one environment variable value.
        var pem = SigningKey.ExportSubjectPublicKeyInfoPem().Replace("\n", "\\n");
        // Stands in for environment lookup: the three override variables map to the given values
        // and every other name maps to null.
        SetupManifestTrustBundleService Bundle(string? enabled, string? keyId, string? publicKeyPem) => new(name => name switch
        {
            SetupManifestTrustBundleService.DeveloperConfigurationOverrideEnvironmentVariable => enabled,
            SetupManifestTrustBundleService.SigningKeyIdEnvironmentVariable => keyId,
            SetupManifestTrustBundleService.SigningPublicKeyPemEnvironmentVariable => publicKeyPem,
            _ => null,
        });

        // The switch value is trimmed and must be "1"; "true" does not turn overrides on.
        Assert.True(Bundle(" 1 ", null, null).DeveloperConfigurationOverridesEnabled());
        Assert.False(Bundle("true", null, null).DeveloperConfigurationOverridesEnabled());

        // With all three values set and overrides enabled, the developer key replaces the built-in
        // one instead of being added to it.
        var overridden = Bundle("1", KeyId, pem).ResolveTrustedSigningKeys(developerOverridesEnabled: true);
        Assert.Equal([KeyId], overridden.Keys);
        Assert.Equal(SigningKey.ExportSubjectPublicKeyInfo(), overridden[KeyId]);

        // The built-in key remains when overrides are disabled or the PEM is missing. A PEM that
        // is set but unreadable throws an error that names its variable.
        Assert.Equal([SetupManifestTrustBundleService.DefaultSigningKeyId], Bundle("1", KeyId, pem).ResolveTrustedSigningKeys(developerOverridesEnabled: false).Keys);
        Assert.Equal([SetupManifestTrustBundleService.DefaultSigningKeyId], Bundle("1", KeyId, null).ResolveTrustedSigningKeys(developerOverridesEnabled: true).Keys);
        var invalid = Assert.Throws<InvalidOperationException>(() => Bundle("1", KeyId, "-----BEGIN PUBLIC KEY-----\\nAAAA\\n-----END PUBLIC KEY-----").ResolveTrustedSigningKeys(true));
        Assert.Contains(SetupManifestTrustBundleService.SigningPublicKeyPemEnvironmentVariable, invalid.Message);
    }
}
