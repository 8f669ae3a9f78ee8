namespace MusicCleaner.Infrastructure.Exports;

/// <summary>
/// How the exported files are laid out: plain copies, or a folder ready to burn as an audio CD
/// (numbered WAV files with a cue sheet and a readme).
/// </summary>
public enum CompatibleExportPackageKind
{
    IndividualFiles,
    CdReadyWavCueFolder
}
