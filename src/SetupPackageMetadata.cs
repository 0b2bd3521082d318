/*
 * Defines immutable records whose properties System.Text.Json maps to snake_case JSON keys through
 * JsonPropertyName attributes.
 */
using System.Text.Json.Serialization;

namespace DrareRix;

/// <summary>
/// The property: target places each attribute on the generated property rather than on the
/// constructor parameter.
/// </summary>
public sealed record SetupPackageShortcut(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("display_name")] string DisplayName,
    [property: JsonPropertyName("target_file")] string TargetFile);

public sealed record SetupPackageMaintenance(
    [property: JsonPropertyName("installed_setup_file")] string InstalledSetupFile,
    [property: JsonPropertyName("uninstall_entry_display_name")] string UninstallEntryDisplayName,
    [property: JsonPropertyName("display_icon_file")] string DisplayIconFile);
