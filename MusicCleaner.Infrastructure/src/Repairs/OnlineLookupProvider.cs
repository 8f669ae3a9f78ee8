namespace MusicCleaner.Infrastructure.Repairs;

/// <summary>
/// The online services a lookup can call; OnlineRequestThrottle keeps one request gate for each.
/// </summary>
internal enum OnlineLookupProvider
{
    Itunes,
    MusicBrainz,
    Deezer,
    CoverArtArchive,
    CoverImage,
    Lrclib,
    Netease,
    Generic,
    AcoustId
}
