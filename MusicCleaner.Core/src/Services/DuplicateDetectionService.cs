/*
 * Groups music file records that probably hold the same song and picks one file in each group to
 * keep. Records are first deduplicated by full path, then grouped exactly by file size plus
 * SHA-256 hash, and the rest are grouped by normalized title and artist and split into clusters by
 * a pairwise similarity score. BuildGroup scores each file by format, tags, bitrate, size and
 * path, so the best-scoring file in a group is the recommended keep and the others are marked for
 * deletion. Results are sorted by confidence, group size, then artist and title.
 */
namespace MusicCleaner.Core.Services;

using MusicCleaner.Localization;
using MusicCleaner.Core.Models;

public static class DuplicateDetectionService
{
    /// <summary>
    /// Lowercase markers that flag a title or album as a different version. They are matched as
    /// substrings, so a marker found anywhere in the text counts.
    /// </summary>
    private static readonly string[] VersionMarkers =
    [
        "live",
        "remaster",
        "remastered",
        "acoustic",
        "demo",
        "karaoke",
        "instrumental",
        "伴奏",
        "现场",
        "翻唱",
        "混音",
        "版"
    ];

    /// <summary>
    /// Two durations are similar when they differ by at most this many seconds, so 180.0 s and
    /// 182.4 s match but 180.0 s and 183.0 s do not.
    /// </summary>
    private const double DurationToleranceSeconds = 2.5;
    /// <summary>
    /// Maximum size difference as a fraction of the larger file, so 10,000,000 and 9,300,000 bytes
    /// (0.07) are similar.
    /// </summary>
    private const double FileSizeSimilarityRatio = 0.08;
    private const int StrongDuplicateScoreThreshold = 82;

    /// <summary>
    /// Each record appears in at most one group: exact groups claim their paths first, and metadata
    /// clusters within one title and artist key are disjoint.
    /// </summary>
    public static IReadOnlyList<DuplicateMatchGroup> FindDuplicateGroups(IEnumerable<MusicFileRecord> records)
    {
        // Blank paths are dropped, and records whose full paths are equal ignoring case collapse
        // to the first one, so the same file listed twice is never reported as its own duplicate.
        var materialized = records
            .Where(static record => !string.IsNullOrWhiteSpace(record.FilePath))
            .GroupBy(static record => NormalizePathKey(record.FilePath), StringComparer.OrdinalIgnoreCase)
            .Select(static group => group.First())
            .ToList();
        var groups = new List<DuplicateMatchGroup>();
        var exactGroupPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Size is part of the key alongside the hash, and the comparison ignores case, so hex
        // digests in upper or lower case still match.
        foreach (var hashGroup in materialized
                     .Where(static record => !string.IsNullOrWhiteSpace(record.ContentHashSha256))
                     .GroupBy(static record => $"{record.FileSizeBytes}::{record.ContentHashSha256}", StringComparer.OrdinalIgnoreCase)
                     .Where(static group => group.Count() > 1))
        {
            var exactGroup = BuildGroup(
                hashGroup.ToList(),
                DuplicateMatchConfidence.Exact,
                LanguageCatalog.Get("duplicates.reason.exact"));
            groups.Add(exactGroup);
            foreach (var item in exactGroup.Items)
            {
                exactGroupPaths.Add(item.Record.FilePath);
            }
        }

        // Files already placed in an exact group are skipped here, and records without both a
        // title and an artist are never matched by metadata.
        foreach (var metadataGroup in materialized
                     .Where(record => !exactGroupPaths.Contains(record.FilePath))
                     .Where(static record => !string.IsNullOrWhiteSpace(record.Title) && !string.IsNullOrWhiteSpace(record.Artist))
                     .GroupBy(static record => NormalizeKey(record.Title) + "::" + NormalizeKey(record.Artist))
                     .Where(static group => group.Count() > 1))
        {
            foreach (var cluster in ClusterByLocalMetadata(metadataGroup.ToList()))
            {
                // A record that matched nothing in its title and artist group forms a single-item
                // cluster, which is not a duplicate.
                if (cluster.Count < 2)
                {
                    continue;
                }

                var confidence = GetConfidence(cluster);
                groups.Add(BuildGroup(cluster, confidence, GetMatchReason(confidence)));
            }
        }

        // Confidence is sorted by its numeric enum value, descending; ties are broken by larger
        // groups first, then by artist and title.
        return groups
            .OrderByDescending(static group => group.Confidence)
            .ThenByDescending(static group => group.Items.Count)
            .ThenBy(static group => group.CanonicalArtist, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static group => group.CanonicalTitle, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Callers pass at least two records, so decorated[0] exists. Ties in quality score go to the
    /// larger file, then to the alphabetically first path.
    /// </summary>
    private static DuplicateMatchGroup BuildGroup(
        List<MusicFileRecord> records,
        DuplicateMatchConfidence confidence,
        string matchReason)
    {
        var decorated = records
            .Select(record => new DuplicateMatchItem
            {
                Record = record,
                IsRecommendedKeep = false,
                RecommendationReason = string.Empty,
                QualityScore = ScoreRecord(record)
            })
            .OrderByDescending(static item => item.QualityScore)
            .ThenByDescending(static item => item.Record.FileSizeBytes)
            .ThenBy(static item => item.Record.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var keep = decorated[0];
        // Items are rebuilt after sorting so only the top item carries the keep flag and a keep
        // reason; every other item gets the lower-quality delete reason.
        var items = decorated
            .Select((item, index) => new DuplicateMatchItem
            {
                Record = item.Record,
                QualityScore = item.QualityScore,
                IsRecommendedKeep = index == 0,
                RecommendationReason = index == 0 ? GetKeepReason(item.Record) : LanguageCatalog.Get("duplicates.delete_reason.lower_quality")
            })
            .ToList();

        return new DuplicateMatchGroup
        {
            CanonicalTitle = keep.Record.Title ?? Path.GetFileNameWithoutExtension(keep.Record.FileName),
            CanonicalArtist = keep.Record.Artist ?? string.Empty,
            Confidence = confidence,
            MatchReason = matchReason,
            Items = items
        };
    }

    /// <summary>
    /// GetFullPath can throw on a malformed path; the trimmed raw path is then used as the key
    /// instead.
    /// </summary>
    private static string NormalizePathKey(string path)
    {
        try
        {
            return Path.GetFullPath(path.Trim());
        }
        catch
        {
            return path.Trim();
        }
    }

    /// <summary>
    /// Records are sorted by duration with unknown durations last, then by path, and each one joins
    /// the first cluster holding any record it matches. This first-fit, any-member rule makes
    /// cluster membership depend on that order.
    /// </summary>
    private static List<List<MusicFileRecord>> ClusterByLocalMetadata(List<MusicFileRecord> records)
    {
        var ordered = records
            .OrderBy(static record => record.Duration?.TotalSeconds ?? double.MaxValue)
            .ThenBy(static record => record.FilePath, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var clusters = new List<List<MusicFileRecord>>();
        foreach (var record in ordered)
        {
            var added = false;
            foreach (var cluster in clusters)
            {
                if (!BelongsToCluster(record, cluster))
                {
                    continue;
                }

                cluster.Add(record);
                added = true;
                break;
            }

            if (!added)
            {
                clusters.Add([record]);
            }
        }

        return clusters;
    }

    private static bool BelongsToCluster(MusicFileRecord record, List<MusicFileRecord> cluster)
    {
        // The empty-cluster check never fires here because clusters are created with one record.
        return cluster.Count == 0 || cluster.Any(item => AreLikelySameSong(record, item));
    }

    /// <summary>
    /// A shared MusicBrainz recording ID decides at once. Otherwise a score is summed: in
    /// FindDuplicateGroups every pair already shares the normalized title and artist, so it starts
    /// at 70. Adding a similar duration gives 95, which passes 82. With a version marker, 95 − 20 =
    /// 75 fails unless the album, size or bitrate points push it back over. Below the threshold,
    /// the fallback still accepts a same title and artist pair without markers when
    /// ShouldReviewSameTitleAndArtistPair agrees.
    /// </summary>
    private static bool AreLikelySameSong(MusicFileRecord left, MusicFileRecord right)
    {
        var sameNormalizedTitle = string.Equals(NormalizeKey(left.Title ?? string.Empty), NormalizeKey(right.Title ?? string.Empty), StringComparison.Ordinal);
        var sameNormalizedArtist = string.Equals(NormalizeKey(left.Artist ?? string.Empty), NormalizeKey(right.Artist ?? string.Empty), StringComparison.Ordinal);
        if (HasMatchingRecordingId(left, right))
        {
            return true;
        }

        var score = 0;
        if (sameNormalizedTitle)
        {
            score += 35;
        }

        if (sameNormalizedArtist)
        {
            score += 35;
        }

        if (HasSimilarDuration(left, right))
        {
            score += 25;
        }

        if (HasSimilarAlbum(left, right))
        {
            score += 12;
        }

        if (HasSimilarFileSize(left, right))
        {
            score += 8;
        }

        if (HasSimilarBitrate(left, right))
        {
            score += 5;
        }

        if (LooksLikeAlternateVersion(left) || LooksLikeAlternateVersion(right))
        {
            score -= 20;
        }

        if (score >= StrongDuplicateScoreThreshold)
        {
            return true;
        }

        return sameNormalizedTitle
               && sameNormalizedArtist
               && !LooksLikeAlternateVersion(left)
               && !LooksLikeAlternateVersion(right)
               && ShouldReviewSameTitleAndArtistPair(left, right);
    }

    /// <summary>
    /// High requires every record in the cluster to have a duration, all durations within 2.5 s of
    /// each other, and no version marker. For example, 200, 201 and 203 s spread 3 s and give
    /// Medium.
    /// </summary>
    private static DuplicateMatchConfidence GetConfidence(List<MusicFileRecord> records)
    {
        var durations = records
            .Select(static record => record.Duration?.TotalSeconds)
            .Where(static value => value.HasValue)
            .Select(static value => value!.Value)
            .ToList();

        if (durations.Count == records.Count && durations.Count > 1)
        {
            var max = durations.Max();
            var min = durations.Min();
            if (max - min <= DurationToleranceSeconds && !records.Any(LooksLikeAlternateVersion))
            {
                return DuplicateMatchConfidence.High;
            }
        }

        return DuplicateMatchConfidence.Medium;
    }

    private static string GetMatchReason(DuplicateMatchConfidence confidence)
    {
        return confidence == DuplicateMatchConfidence.High
            ? LanguageCatalog.Get("duplicates.reason.high")
            : LanguageCatalog.Get("duplicates.reason.medium");
    }

    private static bool LooksLikeAlternateVersion(MusicFileRecord record)
    {
        // Title and album are joined so a marker in either field counts.
        var text = ((record.Title ?? string.Empty) + " " + (record.Album ?? string.Empty)).ToLowerInvariant();
        return VersionMarkers.Any(marker => text.Contains(marker, StringComparison.OrdinalIgnoreCase));
    }

    private static bool HasSimilarDuration(MusicFileRecord left, MusicFileRecord right)
    {
        if (left.Duration is not { } leftDuration || right.Duration is not { } rightDuration)
        {
            return false;
        }

        return Math.Abs((leftDuration - rightDuration).TotalSeconds) <= DurationToleranceSeconds;
    }

    /// <summary>
    /// A missing album on either side counts as similar, so untagged albums still earn the 12
    /// points in AreLikelySameSong.
    /// </summary>
    private static bool HasSimilarAlbum(MusicFileRecord left, MusicFileRecord right)
    {
        if (string.IsNullOrWhiteSpace(left.Album) || string.IsNullOrWhiteSpace(right.Album))
        {
            return true;
        }

        return string.Equals(NormalizeKey(left.Album), NormalizeKey(right.Album), StringComparison.Ordinal);
    }

    private static bool HasSimilarFileSize(MusicFileRecord left, MusicFileRecord right)
    {
        // Sizes of zero or below mean unknown and never count as similar.
        if (left.FileSizeBytes <= 0 || right.FileSizeBytes <= 0)
        {
            return false;
        }

        var larger = Math.Max(left.FileSizeBytes, right.FileSizeBytes);
        var smaller = Math.Min(left.FileSizeBytes, right.FileSizeBytes);
        return larger == 0 || (double)(larger - smaller) / larger <= FileSizeSimilarityRatio;
    }

    private static bool HasSimilarBitrate(MusicFileRecord left, MusicFileRecord right)
    {
        if (left.AudioBitrateKbps is not { } leftBitrate || right.AudioBitrateKbps is not { } rightBitrate)
        {
            return false;
        }

        // For example, 320 and 256 kbps differ by 64 and are not similar, while 256 and 248 kbps
        // are.
        return Math.Abs(leftBitrate - rightBitrate) <= 16;
    }

    private static bool HasMatchingRecordingId(MusicFileRecord left, MusicFileRecord right)
    {
        return !string.IsNullOrWhiteSpace(left.MusicBrainzRecordingId)
               && !string.IsNullOrWhiteSpace(right.MusicBrainzRecordingId)
               && string.Equals(left.MusicBrainzRecordingId, right.MusicBrainzRecordingId, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns true when some supporting signal agrees, or when the metadata is too incomplete to
    /// compare. A fully tagged pair whose duration, size and bitrate all differ is therefore kept
    /// apart.
    /// </summary>
    private static bool ShouldReviewSameTitleAndArtistPair(MusicFileRecord left, MusicFileRecord right)
    {
        return HasSimilarDuration(left, right)
               || HasSimilarFileSize(left, right)
               || HasSimilarBitrate(left, right)
               || !HasComparableSupportingMetadata(left, right);
    }

    private static bool HasComparableSupportingMetadata(MusicFileRecord left, MusicFileRecord right)
    {
        return left.Duration.HasValue && right.Duration.HasValue
               && left.AudioBitrateKbps.HasValue && right.AudioBitrateKbps.HasValue
               && left.FileSizeBytes > 0 && right.FileSizeBytes > 0;
    }

    /// <summary>
    /// The format base dominates the score. For example, an MP3 with title, artist, album and cover
    /// scores 3000 + 135 = 3135; 320 kbps and 9 MB bring it to 3464 before path points. A bare FLAC
    /// starts at 5000.
    /// </summary>
    private static int ScoreRecord(MusicFileRecord record)
    {
        var score = Path.GetExtension(record.FileName).ToLowerInvariant() switch
        {
            ".flac" => 5000,
            ".wav" => 4700,
            ".aiff" or ".aif" => 4600,
            ".alac" => 4500,
            ".m4a" => 3500,
            ".aac" => 3200,
            ".mp3" => 3000,
            ".wma" => 2600,
            _ => 2000
        };

        score += string.IsNullOrWhiteSpace(record.Title) ? 0 : 40;
        score += string.IsNullOrWhiteSpace(record.Artist) ? 0 : 40;
        score += string.IsNullOrWhiteSpace(record.Album) ? 0 : 25;
        score += record.HasCoverArt ? 30 : 0;
        score += record.HasLyrics ? 20 : 0;

        var bitrate = record.AudioBitrateKbps ?? 0;
        // Integer division floors to whole mebibytes, and the value is capped at 400 so file size
        // cannot outweigh the format gap.
        var sizeMb = (int)Math.Min(record.FileSizeBytes / (1024 * 1024), 400);
        var pathScore = ScorePathQuality(record);
        return score + bitrate + sizeMb + pathScore;
    }

    /// <summary>
    /// The format label is the extension without its dot, in upper case, such as ".flac" to "FLAC".
    /// When no extra applies, the complete-info text takes the place of the extras list.
    /// </summary>
    private static string GetKeepReason(MusicFileRecord record)
    {
        var format = Path.GetExtension(record.FileName).TrimStart('.').ToUpperInvariant();
        var bitrate = record.AudioBitrateKbps is > 0
            ? LanguageCatalog.Format("general.unit.kbps", record.AudioBitrateKbps)
            : LanguageCatalog.Get("duplicates.detail.unknown_bitrate");

        var extras = new List<string>();
        if (IsLosslessExtension(record.FileName))
        {
            extras.Add(LanguageCatalog.Get("duplicates.keep_reason.lossless"));
        }

        if (record.HasCoverArt)
        {
            extras.Add(LanguageCatalog.Get("duplicates.keep_reason.cover"));
        }

        if (record.HasLyrics)
        {
            extras.Add(LanguageCatalog.Get("duplicates.keep_reason.lyrics"));
        }

        // Only a positive path score earns the path note, so a path with both a good match and a
        // penalty marker can cancel out.
        if (ScorePathQuality(record) > 0)
        {
            extras.Add(LanguageCatalog.Get("duplicates.keep_reason.path"));
        }

        var joinedExtras = extras.Count == 0
            ? LanguageCatalog.Get("duplicates.keep_reason.complete_info")
            : string.Join(LanguageCatalog.Get("general.list.separator"), extras);

        return LanguageCatalog.Format("duplicates.keep_reason", format, bitrate, joinedExtras);
    }

    /// <summary>
    /// The result ranges from −10 to +30. Artist and album are searched in the whole path, but the
    /// title only in the file name. For example, a path containing the artist folder and the title
    /// but also "download" scores 12 + 8 − 10 = 10.
    /// </summary>
    private static int ScorePathQuality(MusicFileRecord record)
    {
        var score = 0;
        var lowerPath = record.FilePath.ToLowerInvariant();
        var lowerName = Path.GetFileNameWithoutExtension(record.FileName).ToLowerInvariant();
        if (!string.IsNullOrWhiteSpace(record.Artist) && lowerPath.Contains(NormalizePathText(record.Artist), StringComparison.OrdinalIgnoreCase))
        {
            score += 12;
        }

        if (!string.IsNullOrWhiteSpace(record.Album) && lowerPath.Contains(NormalizePathText(record.Album), StringComparison.OrdinalIgnoreCase))
        {
            score += 10;
        }

        if (!string.IsNullOrWhiteSpace(record.Title) && lowerName.Contains(NormalizePathText(record.Title), StringComparison.OrdinalIgnoreCase))
        {
            score += 8;
        }

        if (lowerPath.Contains("download", StringComparison.OrdinalIgnoreCase)
            || lowerPath.Contains("temp", StringComparison.OrdinalIgnoreCase)
            || lowerPath.Contains("copy", StringComparison.OrdinalIgnoreCase)
            || lowerPath.Contains("副本", StringComparison.OrdinalIgnoreCase))
        {
            score -= 10;
        }

        return score;
    }

    private static bool IsLosslessExtension(string fileName)
    {
        var extension = Path.GetExtension(fileName).ToLowerInvariant();
        return extension is ".flac" or ".wav" or ".aiff" or ".aif" or ".alac";
    }

    private static string NormalizePathText(string value)
    {
        return value.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// Lowercases the text, keeps only letters, digits and whitespace, and collapses runs of
    /// spaces. For example, "  Don't Stop (Live)! " becomes "dont stop live". Only spaces are split
    /// on, so tabs or other whitespace stay in the key.
    /// </summary>
    private static string NormalizeKey(string value)
    {
        var normalized = value.Trim().ToLowerInvariant();
        var builder = new System.Text.StringBuilder(normalized.Length);
        foreach (var ch in normalized)
        {
            if (char.IsLetterOrDigit(ch) || char.IsWhiteSpace(ch))
            {
                builder.Append(ch);
            }
        }

        return string.Join(' ', builder.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
