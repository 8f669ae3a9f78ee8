/*
 * Turns a MusicFileRecord's issue state into localized text and badge brushes for the library
 * view, with every string coming from LanguageCatalog keys. Three states recur throughout: no
 * issues and nothing attempted, no issues but some categories already attempted, and open issues.
 * The badge text, selected-track title, detail text and the three brush methods all branch on
 * these same states. Detail text for folder issues combines the file's current directory with an
 * expected path built by FileNameHeuristics from the folder organization settings.
 */
using System.IO;
using System.Linq;
using System.Windows.Media;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Core.Services;
using MusicCleaner.Localization;

namespace MusicCleaner;

internal static class LibraryPresentationFormatter
{
    /// <summary>
    /// A null, empty or whitespace-only artist or album is replaced by its localized placeholder
    /// before both are put into the combined format.
    /// </summary>
    internal static string BuildArtistAlbumText(MusicFileRecord file)
    {
        string artist = string.IsNullOrWhiteSpace(file.Artist) ? LanguageCatalog.Get("general.missing_artist") : file.Artist;
        string album = string.IsNullOrWhiteSpace(file.Album) ? LanguageCatalog.Get("general.missing_album") : file.Album;
        return LanguageCatalog.Format("library.artist_album", artist, album);
    }

    /// <summary>
    /// Returns one compact label for the badge. Repeated labels are dropped, so two MissingLyrics
    /// issues show one lyrics label. MissingCoverArt plus LowQualityCoverArt shows both labels
    /// joined by " / ".
    /// </summary>
    internal static string GetProblemBadgeText(MusicFileRecord file)
    {
        if (file.Issues.Count == 0)
        {
            return file.AttemptedIssueCategories.Count > 0
                ? LanguageCatalog.Get("issue.attempted_review")
                : LanguageCatalog.Get("issue.ok");
        }

        // If every issue is a lyrics or cover issue and the dependency policy blocks each of those
        // actions, one needs-info label replaces the list of issue labels.
        if (NeedsSongInfoBeforeRemainingFixes(file))
        {
            return LanguageCatalog.Get("issue.needs_info");
        }

        return string.Join(
            " / ",
            file.Issues
                .Select(issue => GetShortIssueLabel(issue.Category))
                .Distinct());
    }

    /// <summary>
    /// A single issue gets its full display title, which can include the cover size. Two or more
    /// issues fall back to the badge text, including its needs-info case.
    /// </summary>
    internal static string BuildSelectedTrackProblemTitle(MusicFileRecord file)
    {
        if (file.Issues.Count == 0)
        {
            return file.AttemptedIssueCategories.Count > 0
                ? LanguageCatalog.Get("selected.panel.attempted_review.title")
                : LanguageCatalog.Get("issue.ok");
        }

        return file.Issues.Count == 1
            ? GetIssueDisplayTitle(file.Issues[0], file)
            : GetProblemBadgeText(file);
    }

    /// <summary>
    /// Builds one line per issue, in the order of file.Issues, and joins the lines with newlines.
    /// When there are no issues, it shows the attempted-review text or the ready text instead.
    /// </summary>
    internal static string BuildDetailedIssueText(MusicFileRecord file, FolderOrganizationSettings folderOrganizationSettings)
    {
        if (file.Issues.Count == 0)
        {
            if (file.AttemptedIssueCategories.Count > 0)
            {
                return BuildAttemptedReviewText(file.AttemptedIssueCategories);
            }

            return LanguageCatalog.Get("track.issue.ready");
        }

        return string.Join(
            Environment.NewLine,
            file.Issues.Select(issue => BuildDetailedIssueLine(issue, file, folderOrganizationSettings)));
    }

    /// <summary>
    /// Maps each category to its detail text, then removes duplicates with an ordinal comparison.
    /// MissingCoverArt and LowQualityCoverArt map to the same cover text, so they count once. For
    /// example, [MissingLyrics, MissingCoverArt, LowQualityCoverArt] gives two details, shown as
    /// "1. …" and "2. …" on separate lines. An empty list gives the generic attempted-review text.
    /// </summary>
    private static string BuildAttemptedReviewText(IReadOnlyList<IssueCategory> attemptedCategories)
    {
        var details = attemptedCategories
            .Select(GetAttemptedReviewDetail)
            .Distinct(StringComparer.Ordinal)
            .ToList();

        return details.Count switch
        {
            0 => LanguageCatalog.Get("track.issue.attempted_review"),
            1 => details[0],
            _ => string.Join(
                Environment.NewLine,
                details.Select((detail, index) => $"{index + 1}. {detail}"))
        };
    }

    /// <summary>
    /// Filename, folder, volume and unknown categories have no detail of their own and share the
    /// generic attempted-review text.
    /// </summary>
    private static string GetAttemptedReviewDetail(IssueCategory category)
    {
        return category switch
        {
            IssueCategory.MissingSongInfo => LanguageCatalog.Get("track.issue.attempted_review.info_missing"),
            IssueCategory.LowConfidenceSongInfo => LanguageCatalog.Get("track.issue.attempted_review.info_low_confidence"),
            IssueCategory.MissingLyrics => LanguageCatalog.Get("track.issue.attempted_review.lyrics"),
            IssueCategory.MissingCoverArt or IssueCategory.LowQualityCoverArt => LanguageCatalog.Get("track.issue.attempted_review.cover"),
            _ => LanguageCatalog.Get("track.issue.attempted_review")
        };
    }

    /// <summary>
    /// The file argument is used only for LowQualityCoverArt, whose title includes the cover size.
    /// Categories not listed fall back to the short label.
    /// </summary>
    internal static string GetIssueDisplayTitle(MusicFileIssue issue, MusicFileRecord file)
    {
        return issue.Category switch
        {
            IssueCategory.MissingSongInfo => LanguageCatalog.Get("track.issue.title.info"),
            IssueCategory.LowConfidenceSongInfo => LanguageCatalog.Get("track.issue.title.info_low_confidence"),
            IssueCategory.MissingLyrics => LanguageCatalog.Get("track.issue.title.lyrics"),
            IssueCategory.MissingCoverArt => LanguageCatalog.Get("track.issue.title.cover"),
            IssueCategory.LowQualityCoverArt => LanguageCatalog.Format("track.issue.title.cover_low", FormatCoverSize(file)),
            IssueCategory.FilenameIssues => LanguageCatalog.Get("track.issue.title.filename"),
            IssueCategory.DirectoryIssues => LanguageCatalog.Get("track.issue.title.folder"),
            IssueCategory.VolumeNotUnified => LanguageCatalog.Get("track.issue.title.volume"),
            _ => GetShortIssueLabel(issue.Category)
        };
    }

    /// <summary>
    /// Trims the value first, then replaces each invalid file-name character with a space.
    /// Characters replaced at the edges therefore leave spaces: "Album?" becomes "Album ". A value
    /// made only of invalid characters, such as "?", becomes whitespace and returns the localized
    /// missing-value text with the fallback.
    /// </summary>
    internal static string SanitizeFolderName(string? value, string fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return LanguageCatalog.Format("track.issue.missing_folder_value", fallback);
        }

        string sanitized = value.Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            sanitized = sanitized.Replace(invalid, ' ');
        }

        return string.IsNullOrWhiteSpace(sanitized)
            ? LanguageCatalog.Format("track.issue.missing_folder_value", fallback)
            : sanitized;
    }

    /// <summary>
    /// Compact labels used in the badge and as the display-title fallback. Unknown categories get
    /// the generic issue label.
    /// </summary>
    internal static string GetShortIssueLabel(IssueCategory category)
    {
        return category switch
        {
            IssueCategory.MissingSongInfo => LanguageCatalog.Get("issue.info"),
            IssueCategory.LowConfidenceSongInfo => LanguageCatalog.Get("issue.info_low_confidence"),
            IssueCategory.MissingLyrics => LanguageCatalog.Get("issue.lyrics"),
            IssueCategory.MissingCoverArt => LanguageCatalog.Get("issue.cover"),
            IssueCategory.LowQualityCoverArt => LanguageCatalog.Get("issue.cover_low"),
            IssueCategory.FilenameIssues => LanguageCatalog.Get("issue.filename"),
            IssueCategory.DirectoryIssues => LanguageCatalog.Get("issue.folder"),
            IssueCategory.VolumeNotUnified => LanguageCatalog.Get("issue.volume"),
            _ => LanguageCatalog.Get("issue.generic")
        };
    }

    /// <summary>
    /// Returns true only when every issue is lyrics or cover art and RepairActionDependencyPolicy
    /// refuses every one of those actions. Any other category, or any action that can already run,
    /// returns false at once. An empty issue list returns false because the count stays zero.
    /// </summary>
    private static bool NeedsSongInfoBeforeRemainingFixes(MusicFileRecord file)
    {
        int actionableIssueCount = 0;
        foreach (MusicFileIssue issue in file.Issues)
        {
            RepairActionType? actionType = issue.Category switch
            {
                IssueCategory.MissingLyrics => RepairActionType.FixLyrics,
                IssueCategory.MissingCoverArt or IssueCategory.LowQualityCoverArt => RepairActionType.UpgradeCoverArt,
                _ => null
            };

            if (actionType is null)
            {
                return false;
            }

            if (RepairActionDependencyPolicy.CanRunAction(file, actionType.Value))
            {
                return false;
            }

            actionableIssueCount++;
        }

        return actionableIssueCount > 0;
    }

    /// <summary>
    /// Background for the badge, chosen by the same three states as the badge text. Each call
    /// creates a new brush.
    /// </summary>
    internal static Brush GetProblemBadgeBackground(MusicFileRecord file)
    {
        if (file.Issues.Count == 0)
        {
            return file.AttemptedIssueCategories.Count > 0
                ? new SolidColorBrush(Color.FromRgb(0xFF, 0xF8, 0xE8))
                : new SolidColorBrush(Color.FromRgb(0xEC, 0xF3, 0xFA));
        }

        return new SolidColorBrush(Color.FromRgb(0xFF, 0xF4, 0xEC));
    }

    /// <summary>
    /// Border brush, chosen by the same three-state branching as the background.
    /// </summary>
    internal static Brush GetProblemBadgeBorder(MusicFileRecord file)
    {
        if (file.Issues.Count == 0)
        {
            return file.AttemptedIssueCategories.Count > 0
                ? new SolidColorBrush(Color.FromRgb(0xE0, 0xB8, 0x60))
                : new SolidColorBrush(Color.FromRgb(0x7A, 0x9A, 0xBA));
        }

        return new SolidColorBrush(Color.FromRgb(0xE8, 0x5D, 0x04));
    }

    /// <summary>
    /// Foreground brush, chosen by the same three-state branching as the background.
    /// </summary>
    internal static Brush GetProblemBadgeForeground(MusicFileRecord file)
    {
        if (file.Issues.Count == 0)
        {
            return file.AttemptedIssueCategories.Count > 0
                ? new SolidColorBrush(Color.FromRgb(0x84, 0x5E, 0x1C))
                : new SolidColorBrush(Color.FromRgb(0x3E, 0x5F, 0x7E));
        }

        return new SolidColorBrush(Color.FromRgb(0xBF, 0x4A, 0x00));
    }

    /// <summary>
    /// Returns the same labels as GetShortIssueLabel, except that unknown categories fall back to
    /// the tracks section title instead of the generic issue label.
    /// </summary>
    internal static string GetCategoryTitle(IssueCategory category)
    {
        return category switch
        {
            IssueCategory.MissingSongInfo => LanguageCatalog.Get("issue.info"),
            IssueCategory.LowConfidenceSongInfo => LanguageCatalog.Get("issue.info_low_confidence"),
            IssueCategory.MissingLyrics => LanguageCatalog.Get("issue.lyrics"),
            IssueCategory.MissingCoverArt => LanguageCatalog.Get("issue.cover"),
            IssueCategory.LowQualityCoverArt => LanguageCatalog.Get("issue.cover_low"),
            IssueCategory.FilenameIssues => LanguageCatalog.Get("issue.filename"),
            IssueCategory.DirectoryIssues => LanguageCatalog.Get("issue.folder"),
            IssueCategory.VolumeNotUnified => LanguageCatalog.Get("issue.volume"),
            _ => LanguageCatalog.Get("library.section.tracks")
        };
    }

    /// <summary>
    /// LowConfidenceSongInfo, FilenameIssues and unknown categories show the issue's own Message.
    /// The other categories are built from catalog text and fields of the file.
    /// </summary>
    internal static string BuildDetailedIssueLine(MusicFileIssue issue, MusicFileRecord file, FolderOrganizationSettings folderOrganizationSettings)
    {
        switch (issue.Category)
        {
            case IssueCategory.MissingSongInfo:
                return LanguageCatalog.Format("track.issue.detail.info", GetMissingTagSummary(file));
            case IssueCategory.LowConfidenceSongInfo:
                return issue.Message;
            case IssueCategory.MissingLyrics:
                return LanguageCatalog.Get("track.issue.detail.lyrics");
            case IssueCategory.MissingCoverArt:
                return LanguageCatalog.Get("track.issue.detail.cover");
            case IssueCategory.LowQualityCoverArt:
                return LanguageCatalog.Format("track.issue.detail.cover_low", FormatCoverSize(file));
            case IssueCategory.FilenameIssues:
                return issue.Message;
            case IssueCategory.DirectoryIssues:
                // Shows the file's current directory next to the full path where the folder
                // template would place it.
                return LanguageCatalog.Format(
                    "track.issue.detail.folder",
                    GetCurrentFolderSummary(file),
                    GetExpectedFolderSummary(file, folderOrganizationSettings));
            case IssueCategory.VolumeNotUnified:
                return LanguageCatalog.Get("track.issue.detail.volume");
            default:
                return issue.Message;
        }
    }

    /// <summary>
    /// Collects a localized field name for each missing flag, in the order title, artist, album,
    /// and joins them with ", ". For example, a missing title and album gives the items format
    /// filled with the title and album names. If no flag is missing, the default text is returned.
    /// </summary>
    internal static string GetMissingTagSummary(MusicFileRecord file)
    {
        var missing = new List<string>();
        if (!file.HasTitleMetadata)
        {
            missing.Add(LanguageCatalog.Get("field.title"));
        }

        if (!file.HasArtistMetadata)
        {
            missing.Add(LanguageCatalog.Get("field.artist"));
        }

        if (!file.HasAlbumMetadata)
        {
            missing.Add(LanguageCatalog.Get("field.album"));
        }

        return missing.Count == 0
            ? LanguageCatalog.Get("track.issue.missing_tags.default")
            : LanguageCatalog.Format("track.issue.missing_tags.items", string.Join(", ", missing));
    }

    /// <summary>
    /// A zero or negative width or height counts as unknown. Otherwise the size is shown as width x
    /// height, for example "600x600".
    /// </summary>
    internal static string FormatCoverSize(MusicFileRecord file)
    {
        if (file.CoverWidth <= 0 || file.CoverHeight <= 0)
        {
            return LanguageCatalog.Get("track.issue.cover_unknown");
        }

        return $"{file.CoverWidth}x{file.CoverHeight}";
    }

    /// <summary>
    /// Path.GetDirectoryName returns null for a root path or an empty path, and that case shows the
    /// unknown-folder text.
    /// </summary>
    internal static string GetCurrentFolderSummary(MusicFileRecord file)
    {
        string? folderPath = Path.GetDirectoryName(file.FilePath);
        return string.IsNullOrWhiteSpace(folderPath) ? LanguageCatalog.Get("track.issue.folder_unknown") : folderPath;
    }

    /// <summary>
    /// The relative folder comes from the template. A blank result means no expected folder can be
    /// shown. Otherwise the root returned by GetOrganizationRootDirectory, which receives the file
    /// path, the target root setting and the relative folder, is joined with the relative folder.
    /// </summary>
    internal static string GetExpectedFolderSummary(MusicFileRecord file, FolderOrganizationSettings folderOrganizationSettings)
    {
        string expectedRelativeFolder = FileNameHeuristics.TryBuildExpectedFolderSummary(file, folderOrganizationSettings.Template);
        if (string.IsNullOrWhiteSpace(expectedRelativeFolder))
        {
            return LanguageCatalog.Get("track.issue.folder_unknown");
        }

        string rootPath = FileNameHeuristics.GetOrganizationRootDirectory(file.FilePath, folderOrganizationSettings.TargetRootFolderPath, expectedRelativeFolder);
        return Path.Combine(rootPath, expectedRelativeFolder);
    }
}
