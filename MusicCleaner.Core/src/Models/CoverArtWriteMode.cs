/*
 * Enumerates the cover art write modes, with fixed numeric values 0, 1 and 2.
 */
namespace MusicCleaner.Core.Models;

public enum CoverArtWriteMode
{
    Compatibility = 0,
    Standard = 1,
    HighQuality = 2
}
