/*
 * Fills every user-visible string of the main window with text from LanguageCatalog, looked up by
 * key, so the interface can be shown or re-shown in the current language. Most lines are plain
 * lookups written into titles, menu headers, buttons, tooltips, column headers and context menu
 * items. Many progress, queue and footer texts are set to their starting wording: zero counts,
 * "waiting" or "estimating", disabled actions and collapsed chips. Two steps check live state
 * instead: the drop zone hint is kept while a selection exists, and the empty-state panel is
 * forced visible only when the library has no items. The method ends by calling the window's
 * update helpers, so text that depends on state is rebuilt in the new language after the static
 * pass. Because the progress and queue texts are overwritten unconditionally, calling this during
 * a scan or cleanup replaces whatever those panels currently show.
 */
using Microsoft.Win32;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Localization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// Works in two phases. It first writes fixed or starting-value text to every named control. It
    /// then calls the helpers that compute state-dependent text. The order matters, because the
    /// helpers run last and their output replaces the placeholder values written above.
    /// </summary>
    private void ApplyLocalizedStaticText()
    {
        Title = LanguageCatalog.Get("window.title");
        WindowBrandText.Text = LanguageCatalog.Get("window.brand");
        // Format merges DisplayVersion into the window.version entry, so where the version appears
        // in the label is decided by the catalog entry, not by string concatenation here.
        WindowVersionText.Text = LanguageCatalog.Format("window.version", DisplayVersion);
        // Accessibility text for the window's own controls is handled by a separate helper, which
        // keeps this list limited to visible labels.
        ApplyWindowControlAccessibilityText();
        // Each menu header is a single key lookup. Some keys are shared across the window, such as
        // results.step.history, which also labels the sidebar history step and two history
        // buttons. Editing one catalog entry therefore changes every control that uses it.
        MenuFileItem.Header = LanguageCatalog.Get("menu.file");
        MenuImportFolderItem.Header = LanguageCatalog.Get("menu.file.import_folder");
        MenuImportFilesItem.Header = LanguageCatalog.Get("menu.file.import_files");
        MenuScanComputerItem.Header = LanguageCatalog.Get("menu.file.scan_computer");
        MenuHomeItem.Header = LanguageCatalog.Get("menu.home");
        MenuBuyNowItem.Header = LanguageCatalog.Get("menu.buy_now");
        MenuUserManualItem.Header = LanguageCatalog.Get("menu.user_manual");
        MenuProductPageItem.Header = LanguageCatalog.Get("menu.product_page");
        MenuSupportItem.Header = LanguageCatalog.Get("menu.support");
        MenuEnterLicenseKeyItem.Header = LanguageCatalog.Get("menu.enter_license_key");
        MenuSettingsItem.Header = LanguageCatalog.Get("menu.settings");
        MenuOpenLogsItem.Header = LanguageCatalog.Get("menu.open_logs");
        MenuAboutItem.Header = LanguageCatalog.Get("menu.about");
        // The sidebar labels reuse keys from other areas: library.section.tracks is also the
        // tracks panel title and footer pill, and column.problems is also the problems column
        // header.
        SidebarCurrentLibraryLabelText.Text = LanguageCatalog.Get("sidebar.current_library");
        SidebarTracksLabelText.Text = LanguageCatalog.Get("library.section.tracks");
        SidebarProblemsLabelText.Text = LanguageCatalog.Get("column.problems");
        SidebarLibraryStepText.Text = LanguageCatalog.Get("library.title");
        SidebarQuickRepairStepText.Text = LanguageCatalog.Get("quick_repair.button.start");
        SidebarHistoryStepText.Text = LanguageCatalog.Get("results.step.history");
        ImportSourcesTitleText.Text = LanguageCatalog.Get("import.sources.title");
        ImportSourcesDetailText.Text = LanguageCatalog.Get("import.sources.detail");
        // The keys button.add_folder, button.add_files and button.scan_pc label three separate
        // button sets: the import header, the import actions panel and the compact toolbar. The
        // header set is assigned again further down with the same keys.
        ChooseFolderButton.Content = LanguageCatalog.Get("button.add_folder");
        ChooseFilesButton.Content = LanguageCatalog.Get("button.add_files");
        AutoScanButton.Content = LanguageCatalog.Get("button.scan_pc");
        ClearImportSelectionButton.Content = LanguageCatalog.Get("button.clear_import_list");
        SourceBrowserTitleText.Text = LanguageCatalog.Get("import.browser.title");
        SelectedSourceLabelText.Text = LanguageCatalog.Get("import.selected_source");
        ImportActionsTitleText.Text = LanguageCatalog.Get("import.actions.title");
        ImportMusicFolderButton.Content = LanguageCatalog.Get("button.add_folder");
        ImportSelectedFilesButton.Content = LanguageCatalog.Get("button.add_files");
        ImportSearchPcButton.Content = LanguageCatalog.Get("button.scan_pc");
        ImportWorkspaceTitleText.Text = LanguageCatalog.Get("import.workspace.title");
        ImportWorkspaceDetailText.Text = LanguageCatalog.Get("import.workspace.detail");
        DropZoneTitleText.Text = LanguageCatalog.Get("import.dropzone.title");
        // The generic drop zone prompt is written only when HasSelection returns false. When a
        // selection exists, the hint's current text is left untouched.
        if (!HasSelection())
        {
            DropZoneHintText.Text = LanguageCatalog.Get("import.dropzone.hint");
        }
        // The selected-source line is built by a helper rather than looked up, because its content
        // depends on what has been chosen for import.
        SelectedSourceText.Text = BuildSelectedSourceSummaryText();
        RecentImportsTitleText.Text = LanguageCatalog.Get("import.recent.title");
        RecentImportsHintText.Text = LanguageCatalog.Get("import.recent.hint");
        // The scan progress panel gets its labels plus its opening texts (preparing, estimating,
        // waiting). A running scan's status, ETA and meta lines are replaced by these.
        ScanProgressElapsedLabelText.Text = LanguageCatalog.Get("scan.progress.elapsed");
        ScanProgressEtaLabelText.Text = LanguageCatalog.Get("scan.progress.eta");
        InlineCancelScanButton.Content = LanguageCatalog.Get("dialog.button.cancel");
        ScanProgressTitleText.Text = LanguageCatalog.Get("scan.library.title");
        ScanProgressStatusText.Text = LanguageCatalog.Get("scan.progress.preparing");
        ScanProgressEtaText.Text = LanguageCatalog.Get("scan.progress.estimating");
        ScanProgressMetaText.Text = LanguageCatalog.Get("scan.progress.waiting");
        CleanupProgressTitleText.Text = LanguageCatalog.Get("cleanup.progress.title");
        CleanupProgressStatusText.Text = LanguageCatalog.Get("cleanup.progress.preparing");
        // The meta pattern is formatted with two zeros, so the cleanup panel starts with its
        // zero-progress wording rather than an empty line.
        CleanupProgressMetaText.Text = LanguageCatalog.Format("cleanup.progress.meta", 0, 0);
        CleanupProgressEtaText.Text = LanguageCatalog.Get("cleanup.progress.estimating");
        CancelCleanupButton.Content = LanguageCatalog.Get("cleanup.progress.cancel");
        CleanupProgressCurrentItemText.Text = LanguageCatalog.Get("scan.progress.waiting");
        // The busy overlay title, detail, wait meta and its two buttons (run in background, cancel
        // scan) are all plain lookups.
        BusyOverlayTitleText.Text = LanguageCatalog.Get("busy.overlay.title");
        BusyOverlayDetailText.Text = LanguageCatalog.Get("busy.overlay.detail");
        BusyOverlayMetaText.Text = LanguageCatalog.Get("busy.overlay.meta.wait");
        BusyOverlayBackgroundButton.Content = LanguageCatalog.Get("busy.overlay.run_in_background");
        BusyOverlayCancelButton.Content = LanguageCatalog.Get("scan.progress.cancel_scan");
        LibraryPanelTitleText.Text = LanguageCatalog.Get("library.section.tracks");
        // The tracks panel title gets text and is then collapsed. It stays hidden unless other
        // code makes it visible again.
        LibraryPanelTitleText.Visibility = Visibility.Collapsed;
        // Each filter card's content is its label. The all-tracks filter uses its own key,
        // separate from the section title.
        AllTracksFilterButton.Content = LanguageCatalog.Get("filter.all_tracks");
        MissingSongInfoCard.Content = LanguageCatalog.Get("filter.missing_info");
        MissingLyricsCard.Content = LanguageCatalog.Get("filter.missing_lyrics");
        MissingCoverArtCard.Content = LanguageCatalog.Get("filter.missing_cover");
        LowQualityCoverArtCard.Content = LanguageCatalog.Get("filter.low_cover");
        FilenameIssuesCard.Content = LanguageCatalog.Get("filter.filename");
        DirectoryIssuesCard.Content = LanguageCatalog.Get("filter.folder");
        VolumeNotUnifiedCard.Content = LanguageCatalog.Get("filter.volume");
        ChooseFolderButton.Content = LanguageCatalog.Get("button.add_folder");
        ChooseFilesButton.Content = LanguageCatalog.Get("button.add_files");
        AutoScanButton.Content = LanguageCatalog.Get("button.scan_pc");
        // The library toolbar uses the "more" variants of the import keys, for adding to a library
        // that already exists, plus refresh and clear actions.
        LibraryChooseFolderButton.Content = LanguageCatalog.Get("button.add_more_folders");
        LibraryChooseFilesButton.Content = LanguageCatalog.Get("button.add_more_files");
        LibraryScanPcButton.Content = LanguageCatalog.Get("button.scan_more_music");
        LibraryRefreshButton.Content = LanguageCatalog.Get("button.refresh_library");
        LibraryClearImportButton.Content = LanguageCatalog.Get("button.clear_import_list");
        // The compact toolbar repeats the basic import keys and adds quick repair and history. Its
        // quick repair button shares quick_repair.button.start with the sidebar step and the
        // apply-recommended button.
        CompactChooseFolderButton.Content = LanguageCatalog.Get("button.add_folder");
        CompactChooseFilesButton.Content = LanguageCatalog.Get("button.add_files");
        CompactScanPcButton.Content = LanguageCatalog.Get("button.scan_pc");
        CompactRefreshLibraryButton.Content = LanguageCatalog.Get("button.refresh_library");
        CompactClearImportButton.Content = LanguageCatalog.Get("button.clear_import_list");
        CompactQuickFixButton.Content = LanguageCatalog.Get("quick_repair.button.start");
        CompactHistoryButton.Content = LanguageCatalog.Get("results.step.history");
        LibraryHistoryButton.Content = LanguageCatalog.Get("results.step.history");
        ApplyRecommendedFixesButton.Content = LanguageCatalog.Get("quick_repair.button.start");
        FindDuplicateSongsButton.Content = LanguageCatalog.Get("duplicates.entry.button");
        ResultsFindDuplicateSongsButton.Content = LanguageCatalog.Get("duplicates.entry.button");
        LibrarySearchBox.ToolTip = LanguageCatalog.Get("library.search.tooltip");
        // The search placeholder is a separate TextBlock, not a property of LibrarySearchBox. The
        // box itself only receives a tooltip.
        LibrarySearchPlaceholderText.Text = LanguageCatalog.Get("library.search.placeholder");
        LibrarySearchClearButton.ToolTip = LanguageCatalog.Get("library.search.clear");
        LibrarySelectAllButton.Content = LanguageCatalog.Get("button.select_all");
        LibraryClearSelectionButton.Content = LanguageCatalog.Get("button.clear_selection");
        LibraryRepairSelectionButton.Content = LanguageCatalog.Get("library.button.repair_selected");
        QuickFixQueueTitleText.Text = LanguageCatalog.Get("queue.title");
        LibraryQueueSummaryTitleText.Text = LanguageCatalog.Get("queue.card.eyebrow");
        DismissLibraryQueueSummaryButton.ToolTip = LanguageCatalog.Get("queue.card.collapse");
        // The collapsed-card meta line is set through a helper instead of a direct assignment.
        SetLibraryQueueCollapsedMetaText(LanguageCatalog.Get("queue.card.collapsed.meta"));
        LibraryQueueSummaryHintText.Text = LanguageCatalog.Get("queue.hint.empty");
        LibraryQueueSummaryMetaText.Text = LanguageCatalog.Get("queue.meta.zero");
        LibraryQueueSummaryProgressLabelText.Text = LanguageCatalog.Get("queue.progress.waiting");
        // The three summary chips start with empty text and collapsed borders, so no blank chip is
        // shown before queue data fills them.
        LibraryQueueSummaryPrimaryChipText.Text = string.Empty;
        LibraryQueueSummarySecondaryChipText.Text = string.Empty;
        LibraryQueueSummaryDuplicateChipText.Text = string.Empty;
        LibraryQueueSummaryPrimaryChipBorder.Visibility = Visibility.Collapsed;
        LibraryQueueSummarySecondaryChipBorder.Visibility = Visibility.Collapsed;
        LibraryQueueSummaryDuplicateChipBorder.Visibility = Visibility.Collapsed;
        LibraryQueueSummaryRepairsLabelText.Text = LanguageCatalog.Get("queue.card.label.repairs");
        LibraryQueueSummaryCleanupLabelText.Text = LanguageCatalog.Get("queue.card.label.cleanup");
        // Both progress pills are formatted with 0, so repairs and cleanup each start at the
        // catalog's zero-percent wording.
        LibraryQueueSummaryRepairsPillText.Text = LanguageCatalog.Format("queue.card.percent", 0);
        LibraryQueueSummaryCleanupPillText.Text = LanguageCatalog.Format("queue.card.percent", 0);
        LibraryQueueSummaryRepairsDetailText.Text = LanguageCatalog.Get("queue.card.detail.repairs");
        LibraryQueueSummaryCleanupDetailText.Text = LanguageCatalog.Get("queue.card.detail.cleanup");
        // The repair and cleanup actions start with their "disabled" text and tooltips. The queue
        // summary refresh at the end can replace them.
        LibraryQueueSummaryRepairsActionText.Text = LanguageCatalog.Get("queue.card.action.repairs_disabled");
        LibraryQueueSummaryCleanupActionText.Text = LanguageCatalog.Get("queue.card.action.cleanup_disabled");
        LibraryQueueSummaryRepairsButton.ToolTip = LanguageCatalog.Get("queue.card.tooltip.repairs_disabled");
        LibraryQueueSummaryCleanupButton.ToolTip = LanguageCatalog.Get("queue.card.tooltip.cleanup_disabled");
        LibraryDuplicateReviewTitleText.Text = LanguageCatalog.Get("duplicates.summary.title");
        // The duplicate review count starts at zero through Format. Its button tooltip starts in
        // the disabled variant.
        LibraryDuplicateReviewCountText.Text = LanguageCatalog.Format("duplicates.summary.count", 0);
        LibraryDuplicateReviewHintText.Text = LanguageCatalog.Get("duplicates.summary.hint");
        LibraryDuplicateReviewActionText.Text = LanguageCatalog.Get("queue.card.action.duplicates");
        LibraryDuplicateReviewButton.ToolTip = LanguageCatalog.Get("queue.card.tooltip.duplicates_disabled");
        QuickFixQueueHintText.Text = LanguageCatalog.Get("queue.hint.empty");
        QuickFixQueueMetaText.Text = LanguageCatalog.Get("queue.meta.zero");
        // The toolbar summary copies the summary text just assigned. Keeping this order ensures it
        // copies the new-language text and not the previous value.
        LibrarySummaryText.Text = LanguageCatalog.Get("library.summary.zero");
        LibraryToolbarSummaryText.Text = LibrarySummaryText.Text;
        LibraryFooterPrimaryText.Text = LanguageCatalog.Get("general.ready");
        LibraryFooterViewPillText.Text = LanguageCatalog.Get("library.section.tracks");
        LibraryFooterSelectionPillText.Text = LanguageCatalog.Get("library.footer.selection.none");
        // The footer queue pill is formatted with 0. Its primary and secondary buttons default to
        // select-all and clear-selection.
        LibraryFooterQueuePillText.Text = LanguageCatalog.Format("library.footer.queue", 0);
        LibraryFooterHintText.Text = LanguageCatalog.Get("library.footer.hint.empty");
        LibraryFooterPrimaryButton.Content = LanguageCatalog.Get("button.select_all");
        LibraryFooterSecondaryButton.Content = LanguageCatalog.Get("button.clear_selection");
        LibraryActionTitleText.Text = LanguageCatalog.Get("import.actions.badge");
        QuickRepairHintText.Text = LanguageCatalog.Get("quick_repair.hint.import_first");
        LibraryImportHintText.Text = LanguageCatalog.Get("library.empty.detail.none");
        LibrarySelectionSummaryText.Text = LanguageCatalog.Get("library.selection.none");
        // The section title is emptied rather than looked up, so no section name shows until other
        // code sets one.
        LibrarySectionTitleText.Text = string.Empty;
        // Every grid column header comes from a column.* key. ProblemsColumn shares
        // column.problems with the sidebar label.
        TrackColumn.Header = LanguageCatalog.Get("column.track");
        ArtistColumn.Header = LanguageCatalog.Get("column.artist");
        AlbumColumn.Header = LanguageCatalog.Get("column.album");
        DurationColumn.Header = LanguageCatalog.Get("column.duration");
        AlbumArtistColumn.Header = LanguageCatalog.Get("column.album_artist");
        GenreColumn.Header = LanguageCatalog.Get("column.genre");
        YearColumn.Header = LanguageCatalog.Get("column.year");
        TrackNumberColumn.Header = LanguageCatalog.Get("column.track_number");
        DiscNumberColumn.Header = LanguageCatalog.Get("column.disc_number");
        BitrateColumn.Header = LanguageCatalog.Get("column.bitrate");
        FileSizeColumn.Header = LanguageCatalog.Get("column.file_size");
        LyricsColumn.Header = LanguageCatalog.Get("column.lyrics");
        CoverColumn.Header = LanguageCatalog.Get("column.cover");
        ModifiedColumn.Header = LanguageCatalog.Get("column.modified");
        ProblemsColumn.Header = LanguageCatalog.Get("column.problems");
        FileNameColumn.Header = LanguageCatalog.Get("column.file_name");
        FolderColumn.Header = LanguageCatalog.Get("column.folder");
        StatusColumn.Header = LanguageCatalog.Get("column.status");
        DetailsColumn.Header = LanguageCatalog.Get("column.details");
        // The rename card's detail text is set here, separate from the other fix cards. Its title
        // and buttons are set further down, and UpdateRenameTemplateSummary runs at the end.
        RenameCardDetailText.Text = LanguageCatalog.Get("rename.card.detail");
        RenameTemplateSettingsButton.Content = LanguageCatalog.Get("rename.template.settings_button");
        // The context menu entries: preview, open folder and export are simple headers, while the
        // edit-tags group has a title and a description text.
        PreviewSelectedRenameMenuItem.Header = LanguageCatalog.Get("context.menu.preview_filename");
        PreviewSelectedOrganizeMenuItem.Header = LanguageCatalog.Get("context.menu.preview_folder");
        OpenSelectedTrackFolderMenuItem.Header = LanguageCatalog.Get("context.menu.open_file_folder");
        ExportCompatibleCopiesMenuItem.Header = LanguageCatalog.Get("context.menu.export_compatible");
        ContextMenuEditTagsTitleText.Text = LanguageCatalog.Get("context.menu.edit_tags.title");
        ContextMenuEditTagsDescriptionText.Text = LanguageCatalog.Get("context.menu.edit_tags.description");
        // The ID3 clipboard, batch edit, track sequence and find/replace entries are single
        // headers.
        CopyId3InfoMenuItem.Header = LanguageCatalog.Get("context.menu.copy_id3");
        PasteId3InfoMenuItem.Header = LanguageCatalog.Get("context.menu.paste_id3");
        BatchEditId3MenuItem.Header = LanguageCatalog.Get("context.menu.batch_edit_id3");
        ApplyTrackSequenceMenuItem.Header = LanguageCatalog.Get("context.menu.apply_track_sequence");
        FindReplaceTextMenuItem.Header = LanguageCatalog.Get("context.menu.find_replace");
        // Each fix submenu entry (ID3, lyrics, cover, volume, online refresh) has a title and a
        // description.
        ContextMenuFixId3TitleText.Text = LanguageCatalog.Get("context.menu.fix_id3.title");
        ContextMenuFixId3DescriptionText.Text = LanguageCatalog.Get("context.menu.fix_id3.description");
        ContextMenuFixLyricsTitleText.Text = LanguageCatalog.Get("context.menu.fix_lyrics.title");
        ContextMenuFixLyricsDescriptionText.Text = LanguageCatalog.Get("context.menu.fix_lyrics.description");
        ContextMenuFixCoverTitleText.Text = LanguageCatalog.Get("context.menu.fix_cover.title");
        ContextMenuFixCoverDescriptionText.Text = LanguageCatalog.Get("context.menu.fix_cover.description");
        ContextMenuFixVolumeTitleText.Text = LanguageCatalog.Get("context.menu.fix_volume.title");
        ContextMenuFixVolumeDescriptionText.Text = LanguageCatalog.Get("context.menu.fix_volume.description");
        ContextMenuRefreshOnlineTitleText.Text = LanguageCatalog.Get("context.menu.refresh_online.title");
        ContextMenuRefreshOnlineDescriptionText.Text = LanguageCatalog.Get("context.menu.refresh_online.description");
        RemoveSelectedTracksFromLibraryMenuItem.Header = LanguageCatalog.Get("context.menu.remove_from_library");
        MoveSelectedTracksToRecycleBinMenuItem.Header = LanguageCatalog.Get("context.menu.move_to_recycle_bin");
        // The selected-track panel reuses the edit-tags, export and find/replace keys from the
        // context menu, so the panel buttons match the menu wording.
        SelectedPanelSectionLabelText.Text = LanguageCatalog.Get("selected.panel.section");
        SelectedPanelDetailsLabelText.Text = LanguageCatalog.Get("selected.panel.details");
        SelectedTrackEditTagsButton.Content = LanguageCatalog.Get("context.menu.edit_tags.title");
        SelectedTrackExportButton.Content = LanguageCatalog.Get("context.menu.export_compatible");
        SelectedTrackFindReplaceButton.Content = LanguageCatalog.Get("context.menu.find_replace");
        // The write-mode text comes from a helper called with false, not from a lookup.
        SelectedTrackWriteModeText.Text = GetSelectedTrackWriteModeText(false);
        SelectedTrackUndoLatestButton.Content = LanguageCatalog.Get("results.sidebar.undo_button");
        FixTableTypeHeaderText.Text = LanguageCatalog.Get("fix.table.type");
        FixTableRiskHeaderText.Text = LanguageCatalog.Get("fix.table.risk");
        FixTableReadyHeaderText.Text = LanguageCatalog.Get("fix.table.ready");
        FixTableActionsHeaderText.Text = LanguageCatalog.Get("fix.table.actions");
        // Each fix card gets a title, a description, a risk label and preview/apply buttons. ID3,
        // cover and volume are labelled general.safe. Lyrics, filename and folder are labelled
        // general.review.
        Id3CardTitleText.Text = LanguageCatalog.Get("action.display.id3");
        Id3CardDescriptionText.Text = LanguageCatalog.Get("fix.card.id3.description");
        Id3CardRiskText.Text = LanguageCatalog.Get("general.safe");
        PreviewId3FixesButton.Content = LanguageCatalog.Get("general.preview");
        ApplyId3FixesButton.Content = LanguageCatalog.Get("general.apply");
        LyricsCardTitleText.Text = LanguageCatalog.Get("action.display.lyrics");
        LyricsCardDescriptionText.Text = LanguageCatalog.Get("fix.card.lyrics.description");
        LyricsCardRiskText.Text = LanguageCatalog.Get("general.review");
        PreviewLyricsFixesButton.Content = LanguageCatalog.Get("general.preview");
        ApplyLyricsFixesButton.Content = LanguageCatalog.Get("general.apply");
        CoverCardTitleText.Text = LanguageCatalog.Get("action.display.cover");
        CoverCardDescriptionText.Text = LanguageCatalog.Get("fix.card.cover.description");
        CoverCardRiskText.Text = LanguageCatalog.Get("general.safe");
        PreviewCoverFixesButton.Content = LanguageCatalog.Get("general.preview");
        ApplyCoverFixesButton.Content = LanguageCatalog.Get("general.apply");
        VolumeCardTitleText.Text = LanguageCatalog.Get("action.display.volume");
        VolumeCardDescriptionText.Text = LanguageCatalog.Get("fix.card.volume.description");
        VolumeCardRiskText.Text = LanguageCatalog.Get("general.safe");
        PreviewVolumeFixesButton.Content = LanguageCatalog.Get("general.preview");
        ApplyVolumeFixesButton.Content = LanguageCatalog.Get("general.apply");
        // The filename card sets no description here, because its detail line was assigned above
        // from rename.card.detail.
        RenameCardTitleText.Text = LanguageCatalog.Get("action.display.filename");
        RenameCardRiskText.Text = LanguageCatalog.Get("general.review");
        PreviewRenameFixesButton.Content = LanguageCatalog.Get("general.preview");
        ApplyRenameFixesButton.Content = LanguageCatalog.Get("general.apply");
        OrganizeCardTitleText.Text = LanguageCatalog.Get("action.display.folder");
        OrganizeCardDescriptionText.Text = LanguageCatalog.Get("fix.card.organize.description");
        OrganizeCardRiskText.Text = LanguageCatalog.Get("general.review");
        PreviewOrganizeFixesButton.Content = LanguageCatalog.Get("general.preview");
        ApplyOrganizeFixesButton.Content = LanguageCatalog.Get("general.apply");
        LibraryEmptyStateDropHintText.Text = LanguageCatalog.Get("library.empty.drop_hint");
        // ConfigureLibraryEmptyState runs before the count check, so the empty-state panel has its
        // content before it may be made visible.
        ConfigureLibraryEmptyState();
        // With zero library items, the grid is hidden and the empty-state panel shown. With any
        // items, both visibilities are left as they are.
        if (_libraryItems.Count == 0)
        {
            IssueDetailsGrid.Visibility = Visibility.Collapsed;
            LibraryEmptyStatePanel.Visibility = Visibility.Visible;
        }
        // The footer is refreshed here and again near the end, after the selection toolbar has
        // been updated.
        UpdateLibraryFooterDisplay();
        // The results view gets its headline, highlights texts and navigation buttons.
        // UpdateLastActionUi at the end can replace these with details of the latest action.
        LastActionHeadlineText.Text = LanguageCatalog.Get("results.latest.headline");
        LastActionLeadText.Text = LanguageCatalog.Get("results.latest.lead");
        LastActionHighlightsTitleText.Text = LanguageCatalog.Get("results.highlights.title");
        LastActionHighlightsLeadText.Text = LanguageCatalog.Get("results.highlights.lead");
        LastActionHighlightsEmptyText.Text = LanguageCatalog.Get("results.highlights.empty");
        ResultsBackToLibraryButton.Content = LanguageCatalog.Get("results.back_to_library");
        ViewDetailedReportButton.Content = LanguageCatalog.Get("results.highlights.button");
        // The results sidebar covers undo, export and logs. The undo button shares its key with
        // the selected-track undo button.
        LastActionPanelTitleText.Text = LanguageCatalog.Get("results.sidebar.title");
        LastActionPanelLeadText.Text = LanguageCatalog.Get("results.sidebar.lead");
        UndoContextTitleText.Text = LanguageCatalog.Get("results.sidebar.undo_title");
        UndoContextDetailText.Text = LanguageCatalog.Get("results.sidebar.undo_detail");
        UndoLastChangeButton.Content = LanguageCatalog.Get("results.sidebar.undo_button");
        ExportLastResultsButton.Content = LanguageCatalog.Get("results.sidebar.export_button");
        ExportResultsHelpText.Text = LanguageCatalog.Get("results.sidebar.export_help");
        OpenLogsButton.Content = LanguageCatalog.Get("results.sidebar.open_logs");
        // The status banner goes back to the ready title and detail, replacing any status it was
        // showing.
        StatusBannerTitleText.Text = LanguageCatalog.Get("general.ready");
        StatusBannerDetailText.Text = LanguageCatalog.Get("status.ready.detail");
        // The license summary is computed by a helper and not looked up directly. The badge style
        // is refreshed right after to match it.
        WindowLicenseStatusText.Text = GetWindowLicenseSummaryText();
        UpdateWindowLicenseBadgeStyle();
        // From here on, each helper recomputes text that depends on current state: rename
        // template, problem calls to action, selection toolbar, footer, last action and queue
        // summary chrome.
        UpdateRenameTemplateSummary();
        UpdateProblemFocusedCallToActions();
        // If IssueDetailsGrid is null, the count passed is 0. Otherwise it is the grid's selected
        // row count; for example, three highlighted rows pass 3.
        UpdateLibrarySelectionToolbar(IssueDetailsGrid?.SelectedItems.Count ?? 0);
        UpdateLibraryFooterDisplay();
        UpdateLastActionUi();
        // The queue summary chrome is refreshed last, after the placeholder chips, pills and
        // disabled actions set earlier.
        UpdateLibraryQueueSummaryChrome();
    }
}
