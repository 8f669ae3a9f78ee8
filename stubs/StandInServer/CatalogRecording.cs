// Stand-in: one recording of the stand-in catalog (Catalog/catalog.json), the data every online
// lookup stand-in answers from.
namespace StandInServer;

/// <summary>
/// Ids follow the services the stand-in replaces: Id is the numeric song id (NetEase, LRCLIB), the
/// GUIDs are MusicBrainz and AcoustID ids; Audio is an ffmpeg lavfi source the fingerprint lookup
/// renders and fingerprints.
/// </summary>
internal sealed record CatalogRecording(
    long Id,
    string RecordingId,
    string ReleaseId,
    string ReleaseGroupId,
    string AcoustId,
    string Title,
    string Artist,
    string Album,
    string ReleaseDate,
    string Genre,
    int TrackNumber,
    int DiscNumber,
    string Lyrics,
    string Cover,
    string Audio);
