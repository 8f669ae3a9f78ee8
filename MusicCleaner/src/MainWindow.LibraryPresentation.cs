/*
 * Builds the text and WPF controls that explain a track's repair issues in the main window. These
 * are per-track rows for a batch review of chosen actions, action rows with apply buttons in the
 * selected-track panel, and numbered issue summaries. Most paths start from GetPresentationRecord
 * and map each issue category to a repair action through TryGetRepairActionForCategory. They then
 * split those actions into visible ones, which are not held for manual review, and actionable
 * ones. Visible but non-actionable actions become disabled entries with a blocked reason.
 * Completed actions are read from _repairDisplayStates, keyed by file path.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Core.Services;
using MusicCleaner.Localization;

namespace MusicCleaner
{
    public partial class MainWindow
    {
        /// <summary>
        /// Yields one review item per record that has at least one actionable action also listed in
        /// relevantActions; records with none are dropped. Issue text comes from the presentation
        /// record, while title, artist and album come from the raw record, with localized
        /// placeholders when blank.
        /// </summary>
        private List<TrackActionReviewItem> BuildTrackActionReviewItems(
            IReadOnlyList<MusicFileRecord> records,
            IReadOnlyList<RepairActionType> relevantActions)
        {
            // Built once so both the actionable filter and the issue filter below test membership
            // cheaply.
            var relevantActionSet = relevantActions.ToHashSet();
            return records
                .Select(record =>
                {
                    var presentationRecord = GetPresentationRecord(record, record.FilePath);
                    var actionable = GetTrackActionableActionTypes(record, record.FilePath)
                        .Where(relevantActionSet.Contains)
                        .ToList();
                    // A null here marks the record as skipped; the Where and Cast after the Select
                    // remove it from the result.
                    if (actionable.Count == 0)
                    {
                        return null;
                    }

                    // Only issues whose category maps to one of the relevant actions are shown, so
                    // issues tied to other actions stay out of this review.
                    var issueCategories = presentationRecord.Issues
                        .Where(issue => TryGetRepairActionForCategory(issue.Category, out var actionType) && relevantActionSet.Contains(actionType))
                        .ToList();
                    // Distinct collapses categories that produce the same short label, so a label
                    // never appears twice in the " / " joined text.
                    var issueLabels = string.Join(" / ", issueCategories.Select(issue => LibraryPresentationFormatter.GetShortIssueLabel(issue.Category)).Distinct());
                    // When actionable actions exist but no presentation issue maps to a relevant
                    // action, the details fall back to the action display names, one per line, so
                    // the row never has empty details.
                    var issueDetails = issueCategories.Count == 0
                        ? string.Join(Environment.NewLine, actionable.Select(RepairActionPresentation.GetActionDisplayName))
                        : string.Join(Environment.NewLine, issueCategories.Select(issue => LibraryPresentationFormatter.BuildDetailedIssueLine(
                            issue,
                            presentationRecord,
                            _folderOrganizationSettings)));

                    return new TrackActionReviewItem(
                        record.FilePath,
                        string.IsNullOrWhiteSpace(record.Title) ? LanguageCatalog.Get("general.missing_title") : record.Title,
                        string.IsNullOrWhiteSpace(record.Artist) ? LanguageCatalog.Get("general.missing_artist") : record.Artist,
                        string.IsNullOrWhiteSpace(record.Album) ? LanguageCatalog.Get("general.missing_album") : record.Album,
                        issueLabels,
                        issueDetails,
                        true);
                })
                .Where(item => item is not null)
                .Cast<TrackActionReviewItem>()
                .ToList();
        }

        /// <summary>
        /// Returns one of two disjoint groups: the file-moving actions (rename and organize) when
        /// organization is included, otherwise the five tag, lyrics, cover and volume actions.
        /// </summary>
        private static IReadOnlyList<RepairActionType> GetSummaryQueueActions(bool includeOrganization)
        {
            return includeOrganization
                ? [RepairActionType.RenameFiles, RepairActionType.OrganizeLibrary]
                : [RepairActionType.FixId3Info, RepairActionType.RefreshSongInfo, RepairActionType.FixLyrics, RepairActionType.UpgradeCoverArt, RepairActionType.NormalizeVolume];
        }

        /// <summary>
        /// The panel is cleared before any check, so rows from the previous selection disappear
        /// even when record is null or there are no items. A caller may pass prebuilt items to
        /// avoid computing them twice, for example when the same list also feeds
        /// BuildSelectedTrackIssueSummary.
        /// </summary>
        private void UpdateSelectedTrackIssueActions(MusicFileRecord? record, string? filePath = null, IReadOnlyList<SelectedTrackIssueActionItem>? items = null)
        {
            SelectedTrackIssueActionsPanel.Children.Clear();

            if (record is null)
            {
                return;
            }

            items ??= BuildSelectedTrackIssueActions(record, filePath);
            if (items.Count == 0)
            {
                return;
            }

            foreach (var item in items)
            {
                // Each row is a two-column grid: the star column takes the remaining width for
                // wrapped text, and the auto column keeps the button at its natural size on the
                // right.
                var row = new Grid
                {
                    Margin = new Thickness(0, 0, 0, 8)
                };
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

                var textPanel = new StackPanel
                {
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };

                // The title is dark when the action can run and uses the same grey as the
                // description when it is blocked, so disabled rows read as muted.
                var title = new TextBlock
                {
                    Text = item.Label,
                    Foreground = item.IsEnabled
                        ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(36, 38, 42))
                        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(118, 126, 138)),
                    FontSize = 11.5,
                    TextWrapping = TextWrapping.Wrap
                };
                var secondary = new TextBlock
                {
                    Text = item.Description,
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(118, 126, 138)),
                    FontSize = 10.5,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0)
                };

                textPanel.Children.Add(title);
                textPanel.Children.Add(secondary);

                // A third, lighter line appears only when a secondary description exists;
                // BuildSelectedTrackIssueActions supplies one only for enabled actions.
                if (!string.IsNullOrWhiteSpace(item.SecondaryDescription))
                {
                    var detail = new TextBlock
                    {
                        Text = item.SecondaryDescription,
                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(144, 152, 163)),
                        FontSize = 10,
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 4, 0, 0)
                    };
                    textPanel.Children.Add(detail);
                }

                // Tag carries the action type so the shared click handler can tell which repair to
                // start. The horizontal padding reuses LibraryWorkspaceBottomPadding.
                var button = new Button
                {
                    Content = item.ButtonText,
                    Tag = item.ActionType,
                    Padding = new Thickness(LibraryWorkspaceBottomPadding, 5, LibraryWorkspaceBottomPadding, 5),
                    MinWidth = 68,
                    Style = (System.Windows.Style)FindResource("CompactSecondaryActionButtonStyle"),
                    HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Center,
                    Cursor = item.IsEnabled ? Cursors.Hand : Cursors.Arrow,
                    IsEnabled = item.IsEnabled,
                    ToolTip = item.Description
                };
                // Only enabled buttons get the click handler; disabled buttons stay in the row to
                // show the blocked state and its reason.
                if (item.IsEnabled)
                {
                    button.Click += SelectedTrackIssueRepairButton_Click;
                }
                Grid.SetColumn(button, 1);

                row.Children.Add(textPanel);
                row.Children.Add(button);
                SelectedTrackIssueActionsPanel.Children.Add(row);
            }
        }

        /// <summary>
        /// Produces at most one item per repair action, ordered by the first issue that maps to it;
        /// a later issue mapping to an action already seen is skipped. Each item is enabled only
        /// when its action is actionable, and disabled items carry the blocked reason instead of
        /// the normal description.
        /// </summary>
        private IReadOnlyList<SelectedTrackIssueActionItem> BuildSelectedTrackIssueActions(MusicFileRecord record, string? filePath = null)
        {
            var items = new List<SelectedTrackIssueActionItem>();
            var seenActionTypes = new HashSet<RepairActionType>();
            var presentationRecord = GetPresentationRecord(record, filePath);
            var visibleActionTypes = GetTrackVisibleActionTypes(record, filePath);
            var actionableActionTypes = GetTrackActionableActionTypes(record, filePath);

            foreach (var issue in presentationRecord.Issues)
            {
                // HashSet.Add returns false for an action already recorded, which is what skips
                // the duplicate. The action is recorded before the visibility test, but a hidden
                // action stays hidden on any later issue, so this changes nothing.
                if (!TryGetRepairActionForCategory(issue.Category, out var actionType) || !seenActionTypes.Add(actionType))
                {
                    continue;
                }

                if (!visibleActionTypes.Contains(actionType))
                {
                    continue;
                }

                var isEnabled = actionableActionTypes.Contains(actionType);
                var description = isEnabled
                    ? GetSelectedTrackIssueActionDescription(record, actionType)
                    : GetSelectedTrackIssueBlockedDescription(record, actionType);
                // Disabled items get no secondary description, so a blocked rename or organize row
                // never shows its rule line.
                items.Add(new SelectedTrackIssueActionItem(
                    BuildSelectedTrackIssueActionLabel(issue.Category, record),
                    description,
                    isEnabled ? GetSelectedTrackIssueSecondaryDescription(actionType) : null,
                    GetSelectedTrackIssueActionButtonText(actionType, isEnabled),
                    actionType,
                    isEnabled));
            }

            return items;
        }

        /// <summary>
        /// Counts actions that are visible but not actionable. For example, visible {FixLyrics,
        /// RenameFiles} and actionable {RenameFiles} leave {FixLyrics}, giving 1. The early return
        /// skips computing actionable actions when nothing is visible.
        /// </summary>
        private int GetBlockedTrackRepairActionCount(MusicFileRecord record, string? filePath = null)
        {
            var visibleActions = GetTrackVisibleActionTypes(record, filePath).ToHashSet();
            if (visibleActions.Count == 0)
            {
                return 0;
            }

            var actionableActions = GetTrackActionableActionTypes(record, filePath);
            visibleActions.ExceptWith(actionableActions);
            return visibleActions.Count;
        }

        /// <summary>
        /// Issues whose category maps to no action are dropped. An action is also dropped when it
        /// is flagged for manual review on filePath, or on the record's own path when filePath is
        /// null.
        /// </summary>
        private IReadOnlySet<RepairActionType> GetTrackVisibleActionTypes(MusicFileRecord record, string? filePath = null)
        {
            return GetPresentationRecord(record, filePath).Issues
                .Select(issue => TryGetRepairActionForCategory(issue.Category, out var actionType) ? actionType : (RepairActionType?)null)
                .Where(actionType => actionType.HasValue)
                .Cast<RepairActionType>()
                .Where(actionType => !HasManualReviewRepairAction(filePath ?? record.FilePath, actionType))
                .ToHashSet();
        }

        /// <summary>
        /// Both cover categories map to the UpgradeCoverArt display name, so a track with either
        /// cover problem shows the same label. Categories without a case get the generic localized
        /// label.
        /// </summary>
        private static string BuildSelectedTrackIssueActionLabel(IssueCategory category, MusicFileRecord record)
        {
            return category switch
            {
                IssueCategory.MissingSongInfo => RepairActionPresentation.GetActionDisplayName(RepairActionType.FixId3Info),
                IssueCategory.LowConfidenceSongInfo => RepairActionPresentation.GetActionDisplayName(RepairActionType.RefreshSongInfo),
                IssueCategory.MissingLyrics => RepairActionPresentation.GetActionDisplayName(RepairActionType.FixLyrics),
                IssueCategory.MissingCoverArt or IssueCategory.LowQualityCoverArt => RepairActionPresentation.GetActionDisplayName(RepairActionType.UpgradeCoverArt),
                IssueCategory.FilenameIssues => RepairActionPresentation.GetActionDisplayName(RepairActionType.RenameFiles),
                IssueCategory.DirectoryIssues => RepairActionPresentation.GetActionDisplayName(RepairActionType.OrganizeLibrary),
                IssueCategory.VolumeNotUnified => RepairActionPresentation.GetActionDisplayName(RepairActionType.NormalizeVolume),
                _ => LanguageCatalog.Get("selected.issue_action.default")
            };
        }

        /// <summary>
        /// With a record, the action labels win: they are de-duplicated case-insensitively and
        /// numbered. After completed actions, the row's message and a blank line come first. If
        /// there are no labels, no completed actions and no current issues, the result is the
        /// detailed attempted-issue text, or the ready text when nothing was attempted. All other
        /// cases fall through to the row's message.
        /// </summary>
        private string BuildSelectedTrackIssueSummary(
            MusicFileRecord? record,
            IssueRow row,
            IReadOnlyList<SelectedTrackIssueActionItem>? issueActions = null,
            bool hasCompletedActions = false)
        {
            if (record is not null)
            {
                issueActions ??= BuildSelectedTrackIssueActions(record, row.FilePath);

                var localizedLabels = issueActions
                    .Select(item => item.Label)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (localizedLabels.Count > 0)
                {
                    if (hasCompletedActions && !string.IsNullOrWhiteSpace(row.IssueMessage))
                    {
                        return $"{row.IssueMessage}{Environment.NewLine}{Environment.NewLine}{BuildIndexedList(localizedLabels)}";
                    }
                    return BuildIndexedList(localizedLabels);
                }

                // Not reached when there are no labels but the record still has issues, for
                // example when every issue's action is under manual review; then the row message
                // is used.
                if (!hasCompletedActions && record.Issues.Count == 0)
                {
                    return record.AttemptedIssueCategories.Count > 0
                        ? LibraryPresentationFormatter.BuildDetailedIssueText(record, _folderOrganizationSettings)
                        : LanguageCatalog.Get("selected.panel.ready.detail");
                }
            }

            // With no message, the result depends only on whether actions were completed.
            if (string.IsNullOrWhiteSpace(row.IssueMessage))
            {
                return hasCompletedActions
                    ? LanguageCatalog.Get("selected.panel.completed.summary")
                    : LanguageCatalog.Get("selected.panel.ready.detail");
            }

            // After completed actions the message is shown verbatim, without splitting or
            // numbering.
            if (hasCompletedActions)
            {
                return row.IssueMessage;
            }

            // Splits the message on blank lines and single line breaks, trims each part, and drops
            // repeats. For example, "A", a blank line, "B" and "A" again become "1. A" and "2. B".
            var lines = row.IssueMessage
                .Split([Environment.NewLine + Environment.NewLine, Environment.NewLine], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Where(part => !string.IsNullOrWhiteSpace(part))
                .Distinct(StringComparer.Ordinal)
                .ToList();

            // Falls back to the raw message if splitting leaves no parts.
            return lines.Count == 0 ? row.IssueMessage : BuildIndexedList(lines);
        }

        /// <summary>
        /// Shows at most the first four problems in the order given; a fifth and later ones are
        /// omitted. An empty list yields the localized "none" detail text.
        /// </summary>
        private string BuildMultiSelectionIssueSummary(IReadOnlyList<string> distinctProblems)
        {
            var localized = distinctProblems
                .Take(4)
                .ToList();

            return localized.Count == 0
                ? LanguageCatalog.Get("selected.panel.none.detail")
                : BuildIndexedList(localized);
        }

        /// <summary>
        /// Numbers items from 1 and joins them with line breaks, so ["Lyrics", "Cover"] becomes "1.
        /// Lyrics" and "2. Cover" on two lines; an empty list gives an empty string.
        /// </summary>
        private static string BuildIndexedList(IReadOnlyList<string> items)
        {
            return string.Join(
                Environment.NewLine,
                items.Select((item, index) => $"{index + 1}. {item}"));
        }

        /// <summary>
        /// The text depends only on isEnabled: an apply label for enabled actions and a wait label
        /// for blocked ones.
        /// </summary>
        private static string GetSelectedTrackIssueActionButtonText(RepairActionType actionType, bool isEnabled)
        {
            return LanguageCatalog.Get(isEnabled ? "selected.issue_action.button.apply" : "selected.issue_action.button.wait");
        }

        /// <summary>
        /// RefreshSongInfo has no case here, so it gets the default description.
        /// </summary>
        private string GetSelectedTrackIssueActionDescription(MusicFileRecord record, RepairActionType actionType)
        {
            return actionType switch
            {
                RepairActionType.FixId3Info => GetSongInfoActionDescription(record),
                RepairActionType.FixLyrics => GetLyricsActionDescription(record),
                RepairActionType.UpgradeCoverArt => GetCoverActionDescription(record),
                RepairActionType.NormalizeVolume => GetVolumeActionDescription(record),
                RepairActionType.RenameFiles => GetRenameActionDescription(record),
                RepairActionType.OrganizeLibrary => GetOrganizeActionDescription(record),
                _ => LanguageCatalog.Get("action.description.default")
            };
        }

        /// <summary>
        /// Lyrics, cover and organize share the song-info-first reason; only rename checks the
        /// record to choose between that reason and its naming rule.
        /// </summary>
        private string GetSelectedTrackIssueBlockedDescription(MusicFileRecord record, RepairActionType actionType)
        {
            return actionType switch
            {
                RepairActionType.FixLyrics => LanguageCatalog.Get("selected.issue_action.blocked.song_info_first"),
                RepairActionType.UpgradeCoverArt => LanguageCatalog.Get("selected.issue_action.blocked.song_info_first"),
                RepairActionType.RenameFiles => GetRenameActionBlockedDescription(record),
                RepairActionType.OrganizeLibrary => LanguageCatalog.Get("selected.issue_action.blocked.song_info_first"),
                _ => LanguageCatalog.Get("selected.issue_action.blocked.default")
            };
        }

        /// <summary>
        /// Only the rename and organize actions have an inline rule, showing the current rename
        /// template or folder template.
        /// </summary>
        private string? GetSelectedTrackIssueSecondaryDescription(RepairActionType actionType)
        {
            return actionType switch
            {
                RepairActionType.RenameFiles => LanguageCatalog.Format("action.description.filename.rule_inline", _renameTemplate),
                RepairActionType.OrganizeLibrary => LanguageCatalog.Format("action.description.folder.rule_inline", _folderOrganizationSettings.Template),
                _ => null
            };
        }

        /// <summary>
        /// Lists the missing fields in title, artist, album order. For example, with only the title
        /// present the text names the artist and album fields, comma-separated; with all three
        /// present the generic description is used.
        /// </summary>
        private static string GetSongInfoActionDescription(MusicFileRecord record)
        {
            var missingFields = new List<string>();
            if (!record.HasTitleMetadata)
            {
                missingFields.Add(LanguageCatalog.Get("field.title"));
            }
            if (!record.HasArtistMetadata)
            {
                missingFields.Add(LanguageCatalog.Get("field.artist"));
            }
            if (!record.HasAlbumMetadata)
            {
                missingFields.Add(LanguageCatalog.Get("field.album"));
            }

            return missingFields.Count > 0
                ? LanguageCatalog.Format("action.description.id3.fields", string.Join(", ", missingFields))
                : LanguageCatalog.Get("action.description.id3");
        }

        private static string GetLyricsActionDescription(MusicFileRecord record)
        {
            return record.HasLyrics
                ? LanguageCatalog.Get("action.description.lyrics.has_existing")
                : LanguageCatalog.Get("action.description.lyrics");
        }

        /// <summary>
        /// A missing cover gets its own text. An existing cover shows its size, for example
        /// "300x300", only when both dimensions are positive; otherwise the generic cover text is
        /// used.
        /// </summary>
        private static string GetCoverActionDescription(MusicFileRecord record)
        {
            if (!record.HasCoverArt)
            {
                return LanguageCatalog.Get("action.description.cover_missing");
            }

            return record.CoverWidth > 0 && record.CoverHeight > 0
                ? LanguageCatalog.Format("action.description.cover_size", $"{record.CoverWidth}x{record.CoverHeight}")
                : LanguageCatalog.Get("action.description.cover");
        }

        private static string GetVolumeActionDescription(MusicFileRecord record)
        {
            return record.HasReplayGainData
                ? LanguageCatalog.Get("action.description.volume.has_existing")
                : LanguageCatalog.Get("action.description.volume");
        }

        /// <summary>
        /// GetDirectoryName returns null for a root path, which becomes an empty directory. If a
        /// target file name can be built from the template, the description names it; otherwise it
        /// shows the template rule.
        /// </summary>
        private string GetRenameActionDescription(MusicFileRecord record)
        {
            var currentDirectory = System.IO.Path.GetDirectoryName(record.FilePath) ?? string.Empty;
            return FileNameHeuristics.TryBuildAvailableRepairFileName(record, _renameTemplate, currentDirectory, out var targetFileName, out _)
                ? LanguageCatalog.Format("action.description.filename.target", targetFileName)
                : LanguageCatalog.Format("action.description.filename.rule", _renameTemplate);
        }

        /// <summary>
        /// A rename blocked by incomplete song info says to fix that first. A rename blocked for
        /// any other reason shows the naming rule.
        /// </summary>
        private string GetRenameActionBlockedDescription(MusicFileRecord record)
        {
            if (RepairActionDependencyPolicy.HasIncompleteSongInfo(record))
            {
                return LanguageCatalog.Get("selected.issue_action.blocked.song_info_first");
            }

            return LanguageCatalog.Format("action.description.filename.rule", _renameTemplate);
        }

        /// <summary>
        /// On success the description shows the full destination folder, joining the root chosen by
        /// GetOrganizationRootDirectory with the relative path built from the template. Otherwise
        /// it shows the folder template rule.
        /// </summary>
        private string GetOrganizeActionDescription(MusicFileRecord record)
        {
            return FileNameHeuristics.TryBuildFolderPath(record, _folderOrganizationSettings.Template, out var relativeFolderPath)
                ? LanguageCatalog.Format(
                    "action.description.folder.target",
                    System.IO.Path.Combine(
                        FileNameHeuristics.GetOrganizationRootDirectory(record.FilePath, _folderOrganizationSettings.TargetRootFolderPath, relativeFolderPath),
                        relativeFolderPath))
                : LanguageCatalog.Format("action.description.folder.rule", _folderOrganizationSettings.Template);
        }

        /// <summary>
        /// A blank path or a path with no display state yields the shared EmptyRepairActionSet
        /// rather than a new set.
        /// </summary>
        private IReadOnlySet<RepairActionType> GetCompletedRepairActions(string? filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !_repairDisplayStates.TryGetValue(filePath, out var state))
            {
                return EmptyRepairActionSet;
            }

            return state.CompletedActions;
        }

        /// <summary>
        /// Removes completed actions whose issue has returned in the record's current issues. For
        /// example, completed {FixLyrics, RenameFiles} with a current issue mapping to RenameFiles
        /// leaves {FixLyrics}. This uses record.Issues directly, not the presentation record. A new
        /// set is built only when something could be removed.
        /// </summary>
        private IReadOnlySet<RepairActionType> GetEffectiveCompletedRepairActions(MusicFileRecord record, string filePath)
        {
            var completedActions = GetCompletedRepairActions(filePath);
            if (completedActions.Count == 0 || record.Issues.Count == 0)
            {
                return completedActions;
            }

            var actionsWithCurrentIssues = record.Issues
                .Select(issue => TryGetRepairActionForCategory(issue.Category, out var actionType) ? actionType : (RepairActionType?)null)
                .Where(actionType => actionType.HasValue)
                .Cast<RepairActionType>()
                .ToHashSet();
            if (actionsWithCurrentIssues.Count == 0)
            {
                return completedActions;
            }

            return completedActions
                .Where(actionType => !actionsWithCurrentIssues.Contains(actionType))
                .ToHashSet();
        }

        /// <summary>
        /// True only when the path is non-blank, has a display state and that state is flagged for
        /// manual review.
        /// </summary>
        private bool HasManualReviewState(string? filePath)
        {
            return !string.IsNullOrWhiteSpace(filePath) &&
                _repairDisplayStates.TryGetValue(filePath, out var state) &&
                state.RequiresManualReview;
        }
    }

}
