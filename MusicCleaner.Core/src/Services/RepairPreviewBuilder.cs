/*
 * Lists, record by record, what one repair action would change in a set of music files, without
 * changing them. BuildPreview chooses a helper by action type. Each helper checks the record's
 * issues or the dependency policy, derives a proposed value through FileNameHeuristics, and
 * appends at most one RepairPreviewItem to the shared result. Records where nothing would change
 * are skipped. Every label comes from LanguageCatalog keys, so the text follows the current
 * language.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Localization;

namespace MusicCleaner.Core.Services;

public static class RepairPreviewBuilder
{
    /// <summary>
    /// Records are visited in input order and each adds zero or one item. renameTemplate only
    /// affects renaming, and the folder settings only affect organizing.
    /// </summary>
    public static RepairPreviewResult BuildPreview(
        RepairActionType actionType,
        IEnumerable<MusicFileRecord> records,
        string? renameTemplate = null,
        FolderOrganizationSettings? folderOrganizationSettings = null)
    {
        // A null settings argument falls back to the default, so AddOrganizePreview never receives
        // null from here.
        folderOrganizationSettings ??= FolderOrganizationSettings.Default;
        var result = new RepairPreviewResult
        {
            ActionType = actionType,
            Title = GetTitle(actionType)
        };

        foreach (var record in records)
        {
            // An action type with no case here, such as RefreshSongInfo, still gets a title from
            // GetTitle but produces an empty item list.
            switch (actionType)
            {
                case RepairActionType.FixId3Info:
                    AddId3Preview(result, record);
                    break;
                case RepairActionType.FixLyrics:
                    AddLyricsPreview(result, record);
                    break;
                case RepairActionType.UpgradeCoverArt:
                    AddCoverPreview(result, record);
                    break;
                case RepairActionType.NormalizeVolume:
                    AddVolumePreview(result, record);
                    break;
                case RepairActionType.RenameFiles:
                    // A null template falls back to the default file name template.
                    AddRenamePreview(result, record, renameTemplate ?? FileNameHeuristics.DefaultFileNameTemplate);
                    break;
                case RepairActionType.OrganizeLibrary:
                    AddOrganizePreview(result, record, folderOrganizationSettings);
                    break;
            }
        }

        return result;
    }

    /// <summary>
    /// Proposes values only for artist, title and album fields that are blank, so no existing tag
    /// is replaced. This is why WillOverwrite is false.
    /// </summary>
    private static void AddId3Preview(RepairPreviewResult result, MusicFileRecord record)
    {
        // A record without a MissingSongInfo issue is skipped even if some of its fields are
        // blank.
        if (!record.Issues.Any(issue => issue.Category == IssueCategory.MissingSongInfo))
        {
            return;
        }

        // The extension is stripped first, so "Track 01.mp3" is parsed as "Track 01".
        var guessed = FileNameHeuristics.ParseArtistAndTitle(Path.GetFileNameWithoutExtension(record.FileName));
        // Each tuple keeps the localized field label together with its current and proposed value,
        // so both preview columns list the fields in the same order.
        var changes = new List<(string Field, string CurrentValue, string SuggestedValue)>();

        if (string.IsNullOrWhiteSpace(record.Artist) && !string.IsNullOrWhiteSpace(guessed.Artist))
        {
            var currentDisplay = string.IsNullOrWhiteSpace(record.Artist) ? "(missing)" : record.Artist;
            // A guess that equals the shown current value, ignoring case, is not listed as a
            // change.
            if (!string.Equals(currentDisplay, guessed.Artist, StringComparison.OrdinalIgnoreCase))
            {
                changes.Add((LanguageCatalog.Get("field.artist"), currentDisplay, guessed.Artist));
            }
        }

        if (string.IsNullOrWhiteSpace(record.Title) && !string.IsNullOrWhiteSpace(guessed.Title))
        {
            var currentDisplay = string.IsNullOrWhiteSpace(record.Title) ? "(missing)" : record.Title;
            if (!string.Equals(currentDisplay, guessed.Title, StringComparison.OrdinalIgnoreCase))
            {
                changes.Add((LanguageCatalog.Get("field.title"), currentDisplay, guessed.Title));
            }
        }

        if (string.IsNullOrWhiteSpace(record.Album))
        {
            // The album guess comes from the full file path rather than the file name.
            var guessedAlbum = FileNameHeuristics.GuessAlbumFromPath(record.FilePath);
            if (!string.IsNullOrWhiteSpace(guessedAlbum))
            {
                var currentDisplay = string.IsNullOrWhiteSpace(record.Album) ? "(missing)" : record.Album;
                if (!string.Equals(currentDisplay, guessedAlbum, StringComparison.OrdinalIgnoreCase))
                {
                    changes.Add((LanguageCatalog.Get("field.album"), currentDisplay, guessedAlbum));
                }
            }
        }

        // No item is added when none of the three fields got a usable guess.
        if (changes.Count == 0)
        {
            return;
        }

        // Each column gets one formatted line per change, joined by newlines. For example, a
        // missing artist and title give two lines in the current column and two matching lines in
        // the suggested column.
        var currentValue = string.Join(Environment.NewLine, changes.Select(change => LanguageCatalog.Format("preview.id3.value_line", change.Field, change.CurrentValue)));
        var suggestedValue = string.Join(Environment.NewLine, changes.Select(change => LanguageCatalog.Format("preview.id3.value_line", change.Field, change.SuggestedValue)));

        result.Items.Add(new RepairPreviewItem
        {
            FilePath = record.FilePath,
            FileName = record.FileName,
            Description = LanguageCatalog.Get("preview.description.id3"),
            CurrentValue = currentValue,
            SuggestedValue = suggestedValue,
            IssueType = LanguageCatalog.Get("preview.issue_type.id3"),
            Source = LanguageCatalog.Get("preview.source.id3"),
            WillOverwrite = false
        });
    }

    /// <summary>
    /// An item is added only when the dependency policy allows FixLyrics for the record and the
    /// record carries a MissingLyrics issue. The suggestion is a fixed localized text, not actual
    /// lyrics.
    /// </summary>
    private static void AddLyricsPreview(RepairPreviewResult result, MusicFileRecord record)
    {
        if (!RepairActionDependencyPolicy.CanRunAction(record, RepairActionType.FixLyrics))
        {
            return;
        }

        if (!record.Issues.Any(issue => issue.Category == IssueCategory.MissingLyrics))
        {
            return;
        }

        // The current column tells a record that already has lyrics apart from one that has none.
        result.Items.Add(new RepairPreviewItem
        {
            FilePath = record.FilePath,
            FileName = record.FileName,
            Description = LanguageCatalog.Get("preview.description.lyrics"),
            CurrentValue = record.HasLyrics ? LanguageCatalog.Get("preview.current.lyrics_exists") : LanguageCatalog.Get("preview.current.missing"),
            SuggestedValue = LanguageCatalog.Get("preview.suggested.lyrics"),
            IssueType = LanguageCatalog.Get("preview.issue_type.lyrics"),
            Source = LanguageCatalog.Get("preview.source.lyrics")
        });
    }

    /// <summary>
    /// After the policy check, either a MissingCoverArt or a LowQualityCoverArt issue qualifies the
    /// record.
    /// </summary>
    private static void AddCoverPreview(RepairPreviewResult result, MusicFileRecord record)
    {
        if (!RepairActionDependencyPolicy.CanRunAction(record, RepairActionType.UpgradeCoverArt))
        {
            return;
        }

        if (!record.Issues.Any(issue => issue.Category == IssueCategory.MissingCoverArt || issue.Category == IssueCategory.LowQualityCoverArt))
        {
            return;
        }

        // Existing art shows as width x height, for example "300x300" for a 300 by 300 cover. Only
        // records that already have art are marked as overwriting.
        result.Items.Add(new RepairPreviewItem
        {
            FilePath = record.FilePath,
            FileName = record.FileName,
            Description = LanguageCatalog.Get("preview.description.cover"),
            CurrentValue = record.HasCoverArt ? $"{record.CoverWidth}x{record.CoverHeight}" : LanguageCatalog.Get("preview.current.missing"),
            SuggestedValue = LanguageCatalog.Get("preview.suggested.cover"),
            IssueType = LanguageCatalog.Get("preview.issue_type.cover"),
            Source = LanguageCatalog.Get("preview.source.cover"),
            WillOverwrite = record.HasCoverArt
        });
    }

    /// <summary>
    /// Gated only on the VolumeNotUnified issue. The current column reports whether ReplayGain data
    /// is already present.
    /// </summary>
    private static void AddVolumePreview(RepairPreviewResult result, MusicFileRecord record)
    {
        if (!record.Issues.Any(issue => issue.Category == IssueCategory.VolumeNotUnified))
        {
            return;
        }

        result.Items.Add(new RepairPreviewItem
        {
            FilePath = record.FilePath,
            FileName = record.FileName,
            Description = LanguageCatalog.Get("preview.description.volume"),
            CurrentValue = record.HasReplayGainData ? LanguageCatalog.Get("preview.current.replaygain_exists") : LanguageCatalog.Get("preview.current.missing"),
            SuggestedValue = LanguageCatalog.Get("preview.suggested.volume"),
            IssueType = LanguageCatalog.Get("preview.issue_type.volume"),
            Source = LanguageCatalog.Get("preview.source.volume")
        });
    }

    /// <summary>
    /// Proposes a new file name built from the template in the file's own directory. Records that
    /// are blocked by the policy, that cannot get a name, or whose name would stay the same are
    /// skipped.
    /// </summary>
    private static void AddRenamePreview(RepairPreviewResult result, MusicFileRecord record, string renameTemplate)
    {
        if (!RepairActionDependencyPolicy.CanRunAction(record, RepairActionType.RenameFiles))
        {
            return;
        }

        // Path.GetDirectoryName returns null for a root path, so an empty string is passed
        // instead.
        var directoryPath = Path.GetDirectoryName(record.FilePath) ?? string.Empty;
        // A false return skips the record. The extreme-case flag switches the description to the
        // shortened-name text.
        if (!FileNameHeuristics.TryBuildAvailableRepairFileName(record, renameTemplate, directoryPath, out var suggestedFileName, out var isExtremeCase))
        {
            return;
        }

        // The comparison ignores case, so a change only in letter case, such as "song.mp3" to
        // "Song.mp3", yields no item.
        if (string.Equals(record.FileName, suggestedFileName, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        result.Items.Add(new RepairPreviewItem
        {
            FilePath = record.FilePath,
            FileName = record.FileName,
            Description = isExtremeCase ? LanguageCatalog.Format("preview.description.filename_shortened", suggestedFileName) : LanguageCatalog.Format("preview.description.filename", suggestedFileName),
            CurrentValue = record.FileName,
            SuggestedValue = suggestedFileName,
            IssueType = LanguageCatalog.Get("preview.issue_type.filename"),
            Source = LanguageCatalog.Get("preview.source.filename"),
            WillOverwrite = false
        });
    }

    /// <summary>
    /// Proposes moving the file into a folder built from the settings template, under a root
    /// resolved from the file path and the configured target root.
    /// </summary>
    private static void AddOrganizePreview(RepairPreviewResult result, MusicFileRecord record, FolderOrganizationSettings settings)
    {
        if (!RepairActionDependencyPolicy.CanRunAction(record, RepairActionType.OrganizeLibrary))
        {
            return;
        }

        // A false return means the template could not produce a relative folder for this record,
        // so the record is skipped.
        if (!FileNameHeuristics.TryBuildFolderPath(record, settings.Template, out var relativeFolder))
        {
            return;
        }

        // A blank root means there is no usable base directory, and the record is skipped.
        var scanRootDirectory = FileNameHeuristics.GetOrganizationRootDirectory(record.FilePath, settings.TargetRootFolderPath, relativeFolder);
        if (string.IsNullOrWhiteSpace(scanRootDirectory))
        {
            return;
        }

        var combinedFolder = Path.Combine(scanRootDirectory, relativeFolder);
        // The heuristic may substitute a different name for the file in the target folder. Its
        // second out value is discarded here, unlike the extreme-case flag used for renaming.
        if (!FileNameHeuristics.TryBuildAvailableFileNameForPath(combinedFolder, record.FileName, record.FilePath, out var availableFileName, out _))
        {
            return;
        }

        var suggestedPath = Path.Combine(combinedFolder, availableFileName);
        // A file that already sits at its target path, compared ignoring case, gets no item.
        if (string.Equals(record.FilePath, suggestedPath, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // The description names the target folder, taken back out of the full suggested path.
        result.Items.Add(new RepairPreviewItem
        {
            FilePath = record.FilePath,
            FileName = record.FileName,
            Description = LanguageCatalog.Format("preview.description.folder", Path.GetDirectoryName(suggestedPath) ?? string.Empty),
            CurrentValue = record.FilePath,
            SuggestedValue = suggestedPath,
            IssueType = LanguageCatalog.Get("preview.issue_type.folder"),
            Source = LanguageCatalog.Get("preview.source.folder")
        });
    }

    /// <summary>
    /// RefreshSongInfo has a title here even though BuildPreview adds no items for it. Any unlisted
    /// action type gets the default title.
    /// </summary>
    private static string GetTitle(RepairActionType actionType) => actionType switch
    {
        RepairActionType.FixId3Info => LanguageCatalog.Get("preview.title.id3"),
        RepairActionType.RefreshSongInfo => LanguageCatalog.Get("preview.title.refresh"),
        RepairActionType.FixLyrics => LanguageCatalog.Get("preview.title.lyrics"),
        RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("preview.title.cover"),
        RepairActionType.NormalizeVolume => LanguageCatalog.Get("preview.title.volume"),
        RepairActionType.RenameFiles => LanguageCatalog.Get("preview.title.filename"),
        RepairActionType.OrganizeLibrary => LanguageCatalog.Get("preview.title.folder"),
        _ => LanguageCatalog.Get("preview.title.default")
    };
}
