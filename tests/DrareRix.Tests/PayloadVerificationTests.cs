/*
 * Tests the installer and package verifiers, using FakeAuthenticodeInspector in place of the
 * Authenticode check, plus one case against the real inspector. ValidSigner gives a lower-case
 * thumbprint, so every passing run also shows that thumbprint comparison ignores case. Rejections
 * are matched by a fragment of the InvalidOperationException message.
 */
namespace DrareRix.Tests;

/// <summary>
/// The payload checks after manifest validation: size, SHA-256, the package's bundled documents and
/// host list, then the Authenticode signer, answered here by a double.
/// </summary>
public sealed class PayloadVerificationTests : SetupTestBase
{
    private static readonly SetupAuthenticodeInspectionResult ValidSigner =
        new(true, "Valid", Publisher, Thumbprint.ToLowerInvariant());

    private static void AssertRejected(Action verify, string expectedMessagePart)
    {
        var exception = Assert.Throws<InvalidOperationException>(verify);
        Assert.Contains(expectedMessagePart, exception.Message);
    }

    [Fact]
    public void InstallerPayload_ChecksSizeHashThenSigner()
    {
        var installerPath = WriteFile("Dallario.msi", "msi payload");
        var installer = Validate(InstallerRequest(installerPath)).Installer;
        var inspector = new FakeAuthenticodeInspector(ValidSigner);

        // A passing run inspects the file exactly once.
        new SetupPayloadVerificationService(inspector).Verify(installerPath, installer);
        Assert.Equal(["Dallario.msi"], inspector.InspectedFileNames);

        // Longer content fails on size. The same length with different bytes ("msi PAYLOAD" has 11
        // characters like the original) fails on the hash.
        File.WriteAllText(installerPath, "msi payload, longer");
        AssertRejected(() => new SetupPayloadVerificationService(inspector).Verify(installerPath, installer), "size");
        File.WriteAllText(installerPath, "msi PAYLOAD");
        AssertRejected(() => new SetupPayloadVerificationService(inspector).Verify(installerPath, installer), "SHA-256");
        // The inspector still holds only the first call, so a size or hash failure stops the run
        // before the signer is checked.
        Assert.Single(inspector.InspectedFileNames);
        File.Delete(installerPath);
        // A missing file surfaces as FileNotFoundException, not as a rejection.
        Assert.Throws<FileNotFoundException>(() => new SetupPayloadVerificationService(inspector).Verify(installerPath, installer));
    }

    [Fact]
    public void InstallerPayload_SignerMustBeValidNamedAndAllowed()
    {
        var installerPath = WriteFile("Dallario.msi", "msi payload");
        var installer = Validate(InstallerRequest(installerPath)).Installer;
        void Verify(SetupAuthenticodeInspectionResult result) =>
            new SetupPayloadVerificationService(new FakeAuthenticodeInspector(result)).Verify(installerPath, installer);

        AssertRejected(() => Verify(ValidSigner with { IsSignatureValid = false, SignatureStatus = "NotSigned" }), "Reported status: 'NotSigned'");
        // The publisher name is compared case-sensitively: an upper-cased copy is refused.
        AssertRejected(() => Verify(ValidSigner with { SignerSimpleName = Publisher.ToUpperInvariant() }), "does not match required publisher");
        AssertRejected(() => Verify(ValidSigner with { SignerThumbprint = new string('F', 40) }), "outside the manifest publisher allow-list");
        // An empty thumbprint is treated as being outside the allow-list.
        AssertRejected(() => Verify(ValidSigner with { SignerThumbprint = "" }), "outside the manifest publisher allow-list");
    }

    [Fact]
    public void Package_WithMatchingDocumentsAndSigners_PassesAndInspectsEachHost()
    {
        // The bundled host list and the release manifest's list differ in case and order, yet they
        // match.
        var installManifest = InstallManifest() with { Hosts = ["Dallario.exe", "Helper.exe"] };
        var packagePath = WritePackage(installManifest, null, "Helper.exe");
        var validated = Validate(PackageRequest(packagePath) with { HostFiles = ["helper.exe", "Dallario.exe"] });
        var inspector = new FakeAuthenticodeInspector(ValidSigner);

        new SetupPackageVerificationService(inspector).Verify(packagePath, validated);

        // Each host is inspected once, in this order, with the spelling taken from the release
        // manifest.
        Assert.Equal(["Dallario.exe", "helper.exe"], inspector.InspectedFileNames);
    }

    [Fact]
    public void Package_BundledDocumentsMustMatchTheManifest()
    {
        // Builds a fresh archive with the given documents for each case and verifies it against a
        // manifest generated from that archive.
        void Verify(SetupPackageInstallManifestDocument? installManifest = null, SetupRuntimeReleaseMetadataDocument? releaseMetadata = null, params string[] extraEntries)
        {
            var packagePath = WritePackage(installManifest, releaseMetadata, extraEntries);
            new SetupPackageVerificationService(new FakeAuthenticodeInspector(ValidSigner)).Verify(packagePath, Validate(PackageRequest(packagePath)));
        }

        AssertRejected(() => Verify(releaseMetadata: ReleaseMetadata() with { BuildRevision = 8 }), "release metadata build revision");
        AssertRejected(() => Verify(releaseMetadata: ReleaseMetadata() with { Channel = "Stable" }), "release metadata release channel");
        AssertRejected(() => Verify(InstallManifest() with { SchemaVersion = "drarerix-install.v2" }), "install-manifest schema version");
        AssertRejected(() => Verify(InstallManifest() with { ProductVersion = "1.2.4" }), "install manifest product version");
        AssertRejected(() => Verify(InstallManifest() with { InstallationScope = "per-machine" }), "must remain 'per-user'");
        AssertRejected(() => Verify(InstallManifest() with { InstallRoot = new("ProgramFiles", "Programs/Dallario") }), "must target LocalApplicationData");
        AssertRejected(() => Verify(InstallManifest() with { InstallRoot = new("LocalApplicationData", "Programs/Other") }), "must remain 'Programs/Dallario'");
        // The installed setup file name is fixed, so uninstall can find the setup copy.
        AssertRejected(() => Verify(InstallManifest() with { Maintenance = new("Setup.exe", "Dallario", "Dallario.exe") }), "must remain 'DrareRix.exe'");
        AssertRejected(() => Verify(InstallManifest() with { StartMenu = new("Dallario", []) }), "at least one Start Menu shortcut");
        AssertRejected(
            () => Verify(InstallManifest() with { StartMenu = new("Dallario", [new("tool", "Tool", "Tool.exe")]) }),
            "shortcut target 'Tool.exe' is outside the declared host file set");
        // The display icon must be one of the declared host files.
        AssertRejected(() => Verify(InstallManifest() with { Maintenance = new("DrareRix.exe", "Dallario", "Dallario.ico") }), "display icon file 'Dallario.ico' is outside");
        // The bundled host list must match the list that was signed.
        AssertRejected(() => Verify(InstallManifest() with { Hosts = ["Dallario.exe", "Helper.exe"] }), "host file list does not match");
        // A nested entry is refused, because packages are flat.
        AssertRejected(() => Verify(extraEntries: "bin/Extra.dll"), "must stay at the ZIP root");

        // The relative install root may use either slash and carry outer slashes.
        Verify(InstallManifest() with { InstallRoot = new("LocalApplicationData", @"\Programs\Dallario\") });
    }

    [Fact]
    public void Package_MissingEntriesAndForeignSignersAreRejected()
    {
        var packagePath = WritePackage();
        var validated = Validate(PackageRequest(packagePath));
        void Verify(SetupValidatedManifest manifest, SetupAuthenticodeInspectionResult result) =>
            new SetupPackageVerificationService(new FakeAuthenticodeInspector(result)).Verify(packagePath, manifest);

        // The install manifest named in the selection must exist in the archive.
        AssertRejected(() => Verify(validated with { Package = validated.Package with { InstallManifestFile = "other.json" } }, ValidSigner), "install manifest 'other.json' is missing");
        // The package verifier refuses a validated manifest of the installer kind.
        AssertRejected(() => Verify(validated with { PayloadKind = "installer" }, ValidSigner), "requires a package payload selection");
        AssertRejected(() => Verify(validated, ValidSigner with { IsSignatureValid = false, SignatureStatus = "HashMismatch" }), "'Dallario.exe' does not have a valid Authenticode signature");
        AssertRejected(() => Verify(validated, ValidSigner with { SignerSimpleName = "Someone Else" }), "signer 'Someone Else' does not match");
        // A null thumbprint from the inspector is rejected the same way an empty one is.
        AssertRejected(() => Verify(validated, ValidSigner with { SignerThumbprint = null! }), "outside the manifest publisher allow-list");
    }

    [Fact]
    public void AuthenticodeInspector_ReportsAnUnsignedFileAsInvalid()
    {
        var inspector = new SetupAuthenticodeInspector();

        var result = inspector.Inspect(WriteFile("unsigned.exe", "not a signed binary"));

        Assert.False(result.IsSignatureValid);
        // The status depends on the platform: on Windows the file is read as unsigned, and
        // elsewhere no check is available.
        Assert.Equal(OperatingSystem.IsWindows() ? "NotSigned" : "UnsupportedPlatform", result.SignatureStatus);
        Assert.Null(result.SignerThumbprint);
        Assert.Throws<FileNotFoundException>(() => inspector.Inspect(PathOf("missing.exe")));
    }
}
