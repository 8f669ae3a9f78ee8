/*
 * Groups records matched as the same song, with the shared title and artist, the confidence and
 * reason for the match, and a quality score and keep recommendation for each record.
 */
namespace MusicCleaner.Core.Models;

public sealed class DuplicateMatchGroup
{
    public required string CanonicalTitle { get; init; }

    public required string CanonicalArtist { get; init; }

    public required DuplicateMatchConfidence Confidence { get; init; }

    public required string MatchReason { get; init; }

    public required IReadOnlyList<DuplicateMatchItem> Items { get; init; }
}

public sealed class DuplicateMatchItem
{
    public required MusicFileRecord Record { get; init; }

    public required bool IsRecommendedKeep { get; init; }

    public required string RecommendationReason { get; init; }

    public required int QualityScore { get; init; }
}
