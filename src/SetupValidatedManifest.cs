/*
 * Immutable record grouping a release manifest with its payload kind, installer and package
 * entries, payload URI and minimum setup version.
 */
using System;

namespace DrareRix;

public sealed record SetupValidatedManifest(
    SetupReleaseManifestPayload Manifest,
    string PayloadKind,
    SetupReleaseManifestInstallerPayload Installer,
    SetupReleaseManifestPackagePayload Package,
    Uri PayloadUri,
    Version MinimumSetupVersion);
