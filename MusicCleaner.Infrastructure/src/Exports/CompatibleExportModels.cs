/*
 * Records that carry one export job: a profile picks the format, optional bitrate and package
 * layout, a request pairs music records with that profile and an output folder, and a result
 * gathers the outcome of each file plus optional cue sheet, readme and sidecar paths.
 */
using MusicCleaner.Core.Models;

namespace MusicCleaner.Infrastructure.Exports;

public sealed record CompatibleExportProfile(
    string Id,
    string DisplayName,
    string Detail,
    CompatibleExportFormat Format,
    int? BitrateKbps,
    bool IsDevicePreset)
{
    public const string CdReadyWavCueProfileId = "cd-ready-wav-cue";

    /// <summary>
    /// Derived from Id without regard to case, so "CD-Ready-WAV-Cue" also yields the folder kind;
    /// an init value overrides this, and IsCdReadyWavCueFolder follows the override.
    /// </summary>
    public CompatibleExportPackageKind PackageKind { get; init; } =
        string.Equals(Id, CdReadyWavCueProfileId, StringComparison.OrdinalIgnoreCase)
            ? CompatibleExportPackageKind.CdReadyWavCueFolder
            : CompatibleExportPackageKind.IndividualFiles;

    public bool IsCdReadyWavCueFolder => PackageKind == CompatibleExportPackageKind.CdReadyWavCueFolder;
}

public sealed record CompatibleExportRequest(
    IReadOnlyList<MusicFileRecord> Records,
    CompatibleExportProfile Profile,
    string OutputDirectory);

public sealed record CompatibleExportResult(
    int SuccessCount,
    IReadOnlyList<CompatibleExportItemResult> Items)
{
    /// <summary>
    /// Counted from Items, while SuccessCount is passed in, so the two need not add up to
    /// Items.Count.
    /// </summary>
    public int FailureCount => Items.Count(item => !item.Success);

    public CompatibleExportPackageKind PackageKind { get; init; } = CompatibleExportPackageKind.IndividualFiles;

    public string? CueSheetPath { get; init; }

    public string? ReadmePath { get; init; }

    /// <summary>
    /// Empty rather than null when no sidecars are set.
    /// </summary>
    public IReadOnlyList<string> SidecarPaths { get; init; } = Array.Empty<string>();
}

public sealed record CompatibleExportItemResult(
    string SourcePath,
    string OutputPath,
    bool Success,
    string Message)
{
    public int? TrackNumber { get; init; }

    public string? OutputFileName { get; init; }

    public string? Title { get; init; }

    public string? Artist { get; init; }
}
