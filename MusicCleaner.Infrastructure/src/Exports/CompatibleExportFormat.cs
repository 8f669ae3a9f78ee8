namespace MusicCleaner.Infrastructure.Exports;

/// <summary>
/// The codec and container of an exported copy; each profile of the export window picks one.
/// </summary>
public enum CompatibleExportFormat
{
    Mp3,
    Aac,
    Alac,
    Flac,
    Opus,
    Ogg,
    Wav,
    Aiff,
    Wma
}
