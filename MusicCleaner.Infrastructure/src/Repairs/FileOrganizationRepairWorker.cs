/*
 * Records hold cover image bytes with MIME type and size, plus a MusicBrainz release and
 * release-group ID pair.
 */
namespace MusicCleaner.Infrastructure.Repairs;

internal sealed record class CoverLookupResult(
    byte[] Bytes,
    string MimeType,
    int Width,
    int Height);

internal sealed record class MusicBrainzReleaseCoverCandidate(
    string ReleaseId,
    string ReleaseGroupId);
