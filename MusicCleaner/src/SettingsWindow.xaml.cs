/*
 * Settings dialog that loads the caller's current settings into its controls, lets the user edit
 * them with live previews, and returns the edited values through the Selected properties. The
 * constructor fills every section in a fixed order; each Initialize method writes its controls and
 * then refreshes the previews. The rename and folder sections each pair a preset combo box with a
 * template text box, and their handlers keep the two in step through the shared
 * _isUpdatingControls flag. Both previews render the templates against one fixed sample record.
 * SaveButton_Click validates the input, copies the control values into the Selected properties and
 * sets DialogResult to true; callers should read those properties only after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
using System.Windows.Input;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using Microsoft.Win32;
using MusicCleaner.Infrastructure.Repairs;
using MusicCleaner.Localization;

    namespace MusicCleaner;

    /// <summary>
    /// Settings dialog for language, rename and organize templates, cover writing, import checks and the online cache.
    /// </summary>
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Fixed metadata that every preview renders against, so the examples never depend on the
        /// user's library. Its FilePath is also passed as the source path when the folder preview
        /// works out the organization root. Changing any field here changes what both previews
        /// show.
        /// </summary>
        private static readonly MusicFileRecord PreviewSampleRecord = new()
        {
            FilePath = "C:\\Music\\Taylor Swift\\Midnights\\03 Anti-Hero.mp3",
            FileName = "03 Anti-Hero.mp3",
            Title = "Anti-Hero",
            Artist = "Taylor Swift",
            AlbumArtist = "Taylor Swift",
            Album = "Midnights",
            TrackNumber = 3,
            DiscNumber = 1,
            Year = 2022
        };

        /// <summary>
        /// Rename presets supplied by the caller and used as the combo box items.
        /// SyncPresetSelection picks one by reference, so the combo box must hold these same
        /// instances.
        /// </summary>
        private readonly IReadOnlyList<RenameTemplatePreset> _presets;
        private readonly IReadOnlyList<FolderTemplatePreset> _folderPresets;
        /// <summary>
        /// Guard that is true while this class writes to a template box or a preset combo box
        /// itself. The TextChanged and SelectionChanged handlers return early while it is set, so a
        /// preset pick that rewrites the text does not re-run preset matching, and a preset match
        /// that changes the selection does not rewrite the text.
        /// </summary>
        private bool _isUpdatingControls;

        /// <summary>
        /// Starts as the active culture and is replaced only on a successful Save; it can then hold
        /// "system" as well as a culture name.
        /// </summary>
        public string SelectedCulture { get; private set; } = LanguageCatalog.CurrentCulture;

        public string SelectedTemplate { get; private set; } = FileNameHeuristics.DefaultFileNameTemplate;

        /// <summary>
        /// Until Save succeeds this holds a new default instance, not the settings passed to the
        /// constructor.
        /// </summary>
        internal FolderOrganizationSettings SelectedFolderOrganizationSettings { get; private set; } = new();

        /// <summary>
        /// Like SelectedFolderOrganizationSettings, this is a default instance until Save succeeds;
        /// the constructor copies importChecks only into the check boxes.
        /// </summary>
        internal ImportCheckSettings SelectedImportChecks { get; private set; } = new();

        /// <summary>
        /// Order matters here: InitializeComponent must run first so the named controls exist.
        /// InitializeRenameTemplate runs before the folder boxes are filled, so its preview pass
        /// sees empty folder boxes and falls back to the default folder template. The preview is
        /// correct only after InitializeFolderOrganization runs its own pass.
        /// </summary>
        internal SettingsWindow(
            IReadOnlyList<RenameTemplatePreset> presets,
            string currentTemplate,
            IReadOnlyList<FolderTemplatePreset> folderPresets,
            FolderOrganizationSettings folderOrganizationSettings,
            ImportCheckSettings importChecks,
            CoverArtWriteMode coverArtWriteMode)
        {
            InitializeComponent();
            BorderlessWindowMaximizeHelper.Attach(this, 14);
            _presets = presets;
            _folderPresets = folderPresets;
            ApplyLocalizedText();
            InitializeLanguageOptions();
            InitializeRenameTemplate(currentTemplate);
            InitializeFolderOrganization(folderOrganizationSettings);
            InitializeCoverWriteModeOptions(coverArtWriteMode);
            DetectVolumeCheckBox.IsChecked = importChecks.CheckVolume;
            CheckSongInfoCheckBox.IsChecked = importChecks.CheckSongInfo;
            CheckLyricsCheckBox.IsChecked = importChecks.CheckLyrics;
            CheckDuplicateSongsCheckBox.IsChecked = importChecks.CheckDuplicateSongs;
            CheckCoverArtCheckBox.IsChecked = importChecks.CheckCoverArt;
            CheckFileNameCheckBox.IsChecked = importChecks.CheckFileName;
            CheckFolderStructureCheckBox.IsChecked = importChecks.CheckFolderStructure;
        }

        /// <summary>
        /// Unlike the other Selected properties, this one also changes whenever the cover combo box
        /// selection changes. After Cancel it can therefore hold a mode the user picked in the
        /// dialog.
        /// </summary>
        internal CoverArtWriteMode SelectedCoverArtWriteMode { get; private set; }

        /// <summary>
        /// Pulls every label, hint, button caption and tooltip from LanguageCatalog once, using
        /// whatever culture is active when the dialog is built.
        /// </summary>
        private void ApplyLocalizedText()
        {
            Title = LanguageCatalog.Get("settings.window.title");
            LanguageSectionTitleText.Text = LanguageCatalog.Get("settings.language.title");
            LanguageSectionDetailText.Text = LanguageCatalog.Get("settings.language.detail");
            LanguageFieldLabelText.Text = LanguageCatalog.Get("settings.language.label");
            RenameSectionTitleText.Text = LanguageCatalog.Get("settings.rename.title");
            RenameSectionDetailText.Text = LanguageCatalog.Get("settings.rename.detail");
            PresetLabelText.Text = LanguageCatalog.Get("rename.template.preset.label");
            TemplateLabelText.Text = LanguageCatalog.Get("rename.template.custom.label");
            RenamePreviewHeaderText.Text = LanguageCatalog.Get("general.preview");
            RenamePreviewBadgeText.Text = LanguageCatalog.Get("settings.preview.live");
            CurrentTemplateLabelText.Text = LanguageCatalog.Get("rename.settings.current.label");
            ExampleResultLabelText.Text = LanguageCatalog.Get("rename.template.example.result.label");
            HelpText.Text = LanguageCatalog.Get("rename.template.help");
            RenameAdvancedRulesExpander.Header = LanguageCatalog.Get("settings.advanced_rules.title");
            RenameAdvancedRulesText.Text = LanguageCatalog.Get("settings.rename.advanced_rules");
            OrganizeSectionTitleText.Text = LanguageCatalog.Get("settings.organize.title");
            OrganizeSectionDetailText.Text = LanguageCatalog.Get("settings.organize.detail");
            FolderPresetLabelText.Text = LanguageCatalog.Get("settings.organize.preset.label");
            FolderTemplateLabelText.Text = LanguageCatalog.Get("settings.organize.custom.label");
            FolderRootLabelText.Text = LanguageCatalog.Get("settings.organize.root.label");
            FolderRootHintText.Text = LanguageCatalog.Get("settings.organize.root.empty");
            ChooseFolderRootButton.Content = LanguageCatalog.Get("settings.organize.root.browse");
            ClearFolderRootButton.Content = LanguageCatalog.Get("general.clear");
            DeleteEmptyFoldersCheckBox.Content = LanguageCatalog.Get("settings.organize.delete_empty_folders");
            DeleteEmptyFoldersHintText.Text = LanguageCatalog.Get("settings.organize.delete_empty_folders.hint");
            FolderPreviewHeaderText.Text = LanguageCatalog.Get("general.preview");
            FolderPreviewBadgeText.Text = LanguageCatalog.Get("settings.preview.live");
            CurrentFolderRuleLabelText.Text = LanguageCatalog.Get("settings.organize.current.label");
            FolderExampleLabelText.Text = LanguageCatalog.Get("settings.organize.example.label");
            FolderHelpText.Text = LanguageCatalog.Get("settings.organize.help");
            FolderAdvancedRulesExpander.Header = LanguageCatalog.Get("settings.advanced_rules.title");
            FolderAdvancedRulesText.Text = LanguageCatalog.Get("settings.organize.advanced_rules");
            CoverWriteSectionTitleText.Text = LanguageCatalog.Get("settings.cover_write.title");
            CoverWriteSectionDetailText.Text = LanguageCatalog.Get("settings.cover_write.detail");
            CoverWriteModeLabelText.Text = LanguageCatalog.Get("settings.cover_write.label");
            ScanOptionsSectionTitleText.Text = LanguageCatalog.Get("settings.scan.title");
            ScanOptionsSectionDetailText.Text = LanguageCatalog.Get("settings.scan.detail");
            DetectVolumeCheckBox.Content = LanguageCatalog.Get("settings.scan.detect_volume");
            CheckSongInfoCheckBox.Content = LanguageCatalog.Get("settings.scan.check_song_info");
            CheckLyricsCheckBox.Content = LanguageCatalog.Get("settings.scan.check_lyrics");
            CheckDuplicateSongsCheckBox.Content = LanguageCatalog.Get("settings.scan.check_duplicates");
            CheckCoverArtCheckBox.Content = LanguageCatalog.Get("settings.scan.check_cover");
            CheckFileNameCheckBox.Content = LanguageCatalog.Get("settings.scan.check_filename");
            CheckFolderStructureCheckBox.Content = LanguageCatalog.Get("settings.scan.check_folder");
            DetectVolumeHintText.Text = LanguageCatalog.Get("settings.scan.detect_volume.hint");
            CheckSongInfoHintText.Text = LanguageCatalog.Get("settings.scan.check_song_info.hint");
            CheckLyricsHintText.Text = LanguageCatalog.Get("settings.scan.check_lyrics.hint");
            CheckDuplicateSongsHintText.Text = LanguageCatalog.Get("settings.scan.check_duplicates.hint");
            CheckCoverArtHintText.Text = LanguageCatalog.Get("settings.scan.check_cover.hint");
            CheckFileNameHintText.Text = LanguageCatalog.Get("settings.scan.check_filename.hint");
            CheckFolderStructureHintText.Text = LanguageCatalog.Get("settings.scan.check_folder.hint");
            OnlineCacheSectionTitleText.Text = LanguageCatalog.Get("settings.online_cache.title");
            OnlineCacheSectionDetailText.Text = LanguageCatalog.Get("settings.online_cache.detail");
            ClearOnlineCacheButton.Content = LanguageCatalog.Get("settings.online_cache.clear_button");
            // The hint icons get tooltips built from the same keys as the hint TextBlocks above,
            // so each icon repeats the text shown beside its check box.
            SetImportCheckHint(DetectVolumeHintIcon, "settings.scan.detect_volume.hint");
            SetImportCheckHint(CheckSongInfoHintIcon, "settings.scan.check_song_info.hint");
            SetImportCheckHint(CheckLyricsHintIcon, "settings.scan.check_lyrics.hint");
            SetImportCheckHint(CheckDuplicateSongsHintIcon, "settings.scan.check_duplicates.hint");
            SetImportCheckHint(CheckCoverArtHintIcon, "settings.scan.check_cover.hint");
            SetImportCheckHint(CheckFileNameHintIcon, "settings.scan.check_filename.hint");
            SetImportCheckHint(CheckFolderStructureHintIcon, "settings.scan.check_folder.hint");
            FooterNoteText.Text = LanguageCatalog.Get("settings.footer.note");
            CancelButton.Content = LanguageCatalog.Get("dialog.button.cancel");
            SaveButton.Content = LanguageCatalog.Get("settings.button.save_close");
        }

        /// <summary>
        /// Shows the tooltip after 150 ms and keeps it for 15000 ms (15 s). The inner TextBlock is
        /// fixed at 300 wide with wrapping, inside a 320 MaxWidth, so a long hint wraps into lines
        /// instead of widening the tooltip. The tooltip opens at the mouse pointer.
        /// </summary>
        private static void SetImportCheckHint(FrameworkElement element, string key)
        {
            ToolTipService.SetInitialShowDelay(element, 150);
            ToolTipService.SetShowDuration(element, 15000);
            element.ToolTip = new ToolTip
            {
                Content = new TextBlock
                {
                    Text = LanguageCatalog.Get(key),
                    TextWrapping = TextWrapping.Wrap,
                    Width = 300
                },
                Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse,
                MaxWidth = 320
            };
        }

        /// <summary>
        /// Offers three choices whose values are "system", "en-US" and "zh-CN". If the stored
        /// preference matches none of them, nothing is selected, and Save then falls back to
        /// LanguageCatalog.SystemCulturePreference.
        /// </summary>
        private void InitializeLanguageOptions()
        {
            LanguageComboBox.ItemsSource = new[]
            {
                new LanguageOption("system", LanguageCatalog.Get("settings.language.system")),
                new LanguageOption("en-US", LanguageCatalog.Get("menu.language.english")),
                new LanguageOption("zh-CN", LanguageCatalog.Get("menu.language.chinese"))
            };
            LanguageComboBox.SelectedValue = LanguageCatalog.CurrentPreference;
        }

        /// <summary>
        /// Sets SelectedCoverArtWriteMode and the help text directly instead of relying on
        /// SelectionChanged. This way both reflect currentMode even when no option's value matches
        /// it.
        /// </summary>
        private void InitializeCoverWriteModeOptions(CoverArtWriteMode currentMode)
        {
            CoverWriteModeComboBox.ItemsSource = new[]
            {
                new CoverWriteModeOption(CoverArtWriteMode.Compatibility, LanguageCatalog.Get("settings.cover_write.mode.compatibility")),
                new CoverWriteModeOption(CoverArtWriteMode.Standard, LanguageCatalog.Get("settings.cover_write.mode.standard")),
                new CoverWriteModeOption(CoverArtWriteMode.HighQuality, LanguageCatalog.Get("settings.cover_write.mode.high_quality"))
            };
            CoverWriteModeComboBox.SelectedValue = currentMode;
            SelectedCoverArtWriteMode = currentMode;
            UpdateCoverWriteModeHelp();
        }

        /// <summary>
        /// The guard covers the ItemsSource and Text assignments so TextChanged does nothing while
        /// the combo box is being populated. Preset matching and the preview then run once,
        /// explicitly, on the final text. A blank or whitespace template is replaced with the
        /// default template.
        /// </summary>
        private void InitializeRenameTemplate(string currentTemplate)
        {
            _isUpdatingControls = true;
            PresetComboBox.ItemsSource = _presets;
            TemplateTextBox.Text = string.IsNullOrWhiteSpace(currentTemplate)
                ? FileNameHeuristics.DefaultFileNameTemplate
                : currentTemplate;
            _isUpdatingControls = false;
            SyncPresetSelection();
            UpdatePreviewText();
        }

        /// <summary>
        /// The "{artist}\\{album}" fallback also appears in UpdatePreviewText; the two literals
        /// must stay identical so the preview matches what is loaded. A null root becomes an empty
        /// box, which the preview and Save both treat as "no target root".
        /// </summary>
        private void InitializeFolderOrganization(FolderOrganizationSettings settings)
        {
            _isUpdatingControls = true;
            FolderPresetComboBox.ItemsSource = _folderPresets;
            FolderTemplateTextBox.Text = string.IsNullOrWhiteSpace(settings.Template)
                ? "{artist}\\{album}"
                : settings.Template;
            FolderRootTextBox.Text = settings.TargetRootFolderPath ?? string.Empty;
            DeleteEmptyFoldersCheckBox.IsChecked = settings.DeleteEmptySourceFoldersAfterOrganizing;
            _isUpdatingControls = false;
            SyncFolderPresetSelection();
            UpdatePreviewText();
        }

        /// <summary>
        /// Copies a real preset's template into the text box. The guard keeps TextChanged from
        /// re-running preset matching on text that came from the preset. Picking a custom preset,
        /// or having no selection, leaves the text unchanged so the user can edit freely.
        /// </summary>
        private void PresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingControls || PresetComboBox.SelectedItem is not RenameTemplatePreset preset || preset.IsCustom)
            {
                return;
            }

            _isUpdatingControls = true;
            TemplateTextBox.Text = preset.Template;
            _isUpdatingControls = false;
            UpdatePreviewText();
        }

        /// <summary>
        /// Typing re-matches the presets: text equal to a preset's template selects that preset,
        /// and any other text clears the selection. The previews then refresh.
        /// </summary>
        private void TemplateTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingControls)
            {
                return;
            }

            SyncPresetSelection();
            UpdatePreviewText();
        }

        /// <summary>
        /// Folder counterpart of PresetComboBox_SelectionChanged, with the same guard and the same
        /// early return for custom presets.
        /// </summary>
        private void FolderPresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdatingControls || FolderPresetComboBox.SelectedItem is not FolderTemplatePreset preset || preset.IsCustom)
            {
                return;
            }

            _isUpdatingControls = true;
            FolderTemplateTextBox.Text = preset.Template;
            _isUpdatingControls = false;
            UpdatePreviewText();
        }

        private void FolderTemplateTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingControls)
            {
                return;
            }

            SyncFolderPresetSelection();
            UpdatePreviewText();
        }

        /// <summary>
        /// The root affects only the folder preview; no preset matching is involved.
        /// </summary>
        private void FolderRootTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_isUpdatingControls)
            {
                return;
            }

            UpdatePreviewText();
        }

        /// <summary>
        /// Setting the text box fires FolderRootTextBox_TextChanged, which refreshes the preview.
        /// ShowDialog returns bool?, so a null or false result is treated as cancel and the box
        /// keeps its value.
        /// </summary>
        private void ChooseFolderRootButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog
            {
                Title = LanguageCatalog.Get("settings.organize.root.dialog_title")
            };

            if (dialog.ShowDialog() == true)
            {
                FolderRootTextBox.Text = dialog.FolderName;
            }
        }

        /// <summary>
        /// Clearing fires TextChanged, so the preview falls back to having no target root.
        /// </summary>
        private void ClearFolderRootButton_Click(object sender, RoutedEventArgs e)
        {
            FolderRootTextBox.Text = string.Empty;
        }

        /// <summary>
        /// Clears the cache immediately after the Yes answer, independent of Save or Cancel.
        /// ClearPersistentCache's boolean selects the message: true shows the "cleared" texts,
        /// false shows the "empty" texts.
        /// </summary>
        private void ClearOnlineCacheButton_Click(object sender, RoutedEventArgs e)
        {
            var confirmation = AppMessageBox.Show(
                this,
                LanguageCatalog.Get("settings.online_cache.confirm.body"),
                LanguageCatalog.Get("settings.online_cache.confirm.title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            var cleared = OnlineLookupCacheMaintenance.ClearPersistentCache();
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get(cleared ? "settings.online_cache.cleared.body" : "settings.online_cache.empty.body"),
                LanguageCatalog.Get(cleared ? "settings.online_cache.cleared.title" : "settings.online_cache.empty.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// The pattern match skips the null value that occurs when nothing is selected, keeping the
        /// last known mode and its help text.
        /// </summary>
        private void CoverWriteModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CoverWriteModeComboBox.SelectedValue is CoverArtWriteMode mode)
            {
                SelectedCoverArtWriteMode = mode;
                UpdateCoverWriteModeHelp();
            }
        }

        /// <summary>
        /// Validates in a fixed order: rename template (blank, unknown tokens, no supported token),
        /// then folder template (the same three checks), then the root path. The first failure
        /// shows a warning and returns without setting DialogResult, so the dialog stays open and
        /// no Selected property changes. The properties are assigned only after every check passes.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Trimmed here, so the saved template has no surrounding whitespace, and preset
            // matching also compares trimmed text.
            var template = TemplateTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(template))
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Get("rename.template.validation.empty.body"),
                    LanguageCatalog.Get("rename.template.validation.empty.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Each returned token is shown wrapped in braces: "{{" and "}}" are literal braces
            // around {token}. If the call returned foo and bar, the message would list "{foo},
            // {bar}".
            var unknownTokens = FileNameHeuristics.GetUnknownTemplateTokens(template);
            if (unknownTokens.Count > 0)
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Format(
                        "rename.template.validation.unknown.body",
                        string.Join(", ", unknownTokens.Select(static token => $"{{{token}}}"))),
                    LanguageCatalog.Get("rename.template.validation.unknown.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (!FileNameHeuristics.TemplateContainsSupportedToken(template))
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Get("rename.template.validation.tokenless.body"),
                    LanguageCatalog.Get("rename.template.validation.tokenless.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var folderTemplate = FolderTemplateTextBox.Text.Trim();
            if (string.IsNullOrWhiteSpace(folderTemplate))
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Get("folder.template.validation.empty.body"),
                    LanguageCatalog.Get("folder.template.validation.empty.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var unknownFolderTokens = FileNameHeuristics.GetUnknownTemplateTokens(folderTemplate);
            if (unknownFolderTokens.Count > 0)
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Format(
                        "folder.template.validation.unknown.body",
                        string.Join(", ", unknownFolderTokens.Select(static token => $"{{{token}}}"))),
                    LanguageCatalog.Get("folder.template.validation.unknown.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (!FileNameHeuristics.TemplateContainsSupportedToken(folderTemplate))
            {
                AppMessageBox.Show(
                    this,
                    LanguageCatalog.Get("folder.template.validation.tokenless.body"),
                    LanguageCatalog.Get("folder.template.validation.tokenless.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // A blank root saves as null. Any other text is trimmed and made absolute with
            // Path.GetFullPath, so a relative entry such as Music resolves against the process's
            // current directory. Any exception from that call is reported as an invalid root.
            string? folderRootPath = null;
            if (!string.IsNullOrWhiteSpace(FolderRootTextBox.Text))
            {
                try
                {
                    folderRootPath = Path.GetFullPath(FolderRootTextBox.Text.Trim());
                }
                catch
                {
                    AppMessageBox.Show(
                        this,
                        LanguageCatalog.Get("folder.template.validation.root_invalid.body"),
                        LanguageCatalog.Get("folder.template.validation.root_invalid.title"),
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    return;
                }
            }

            SelectedTemplate = template;
            SelectedFolderOrganizationSettings = new FolderOrganizationSettings
            {
                Template = folderTemplate,
                TargetRootFolderPath = folderRootPath,
                DeleteEmptySourceFoldersAfterOrganizing = DeleteEmptyFoldersCheckBox.IsChecked == true
            };
            // No selected language value falls back to the system preference.
            SelectedCulture = LanguageComboBox.SelectedValue as string ?? LanguageCatalog.SystemCulturePreference;
            SelectedImportChecks = new ImportCheckSettings
            {
                CheckVolume = DetectVolumeCheckBox.IsChecked == true,
                CheckSongInfo = CheckSongInfoCheckBox.IsChecked == true,
                CheckLyrics = CheckLyricsCheckBox.IsChecked == true,
                CheckDuplicateSongs = CheckDuplicateSongsCheckBox.IsChecked == true,
                CheckCoverArt = CheckCoverArtCheckBox.IsChecked == true,
                CheckFileName = CheckFileNameCheckBox.IsChecked == true,
                CheckFolderStructure = CheckFolderStructureCheckBox.IsChecked == true
            };
            // The combo box is read again here. If nothing is selected, the value kept live by
            // CoverWriteModeComboBox_SelectionChanged stays.
            if (CoverWriteModeComboBox.SelectedValue is CoverArtWriteMode selectedCoverMode)
            {
                SelectedCoverArtWriteMode = selectedCoverMode;
            }

            // Setting DialogResult on a window shown with ShowDialog closes it and makes
            // ShowDialog return true.
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        /// <summary>
        /// Restricted to the left button because DragMove requires the primary mouse button to be
        /// down.
        /// </summary>
        private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        /// <summary>
        /// The title-bar close reports false, the same as Cancel, so callers see no saved values
        /// from either.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Matches trimmed text against the non-custom presets case-insensitively. A template that
        /// differs from a preset only in letter case still selects that preset, and no match sets
        /// the selection to null. The ReferenceEquals check skips the assignment when the selection
        /// is already right, avoiding a redundant SelectionChanged.
        /// </summary>
        private void SyncPresetSelection()
        {
            var template = TemplateTextBox.Text.Trim();
            var matchingPreset = _presets.FirstOrDefault(preset =>
                !preset.IsCustom && string.Equals(preset.Template, template, StringComparison.OrdinalIgnoreCase));
            if (ReferenceEquals(PresetComboBox.SelectedItem, matchingPreset))
            {
                return;
            }

            _isUpdatingControls = true;
            PresetComboBox.SelectedItem = matchingPreset;
            _isUpdatingControls = false;
        }

        /// <summary>
        /// Folder counterpart of SyncPresetSelection, with the same trimming, case-insensitive
        /// matching and null-on-no-match rule.
        /// </summary>
        private void SyncFolderPresetSelection()
        {
            var template = FolderTemplateTextBox.Text.Trim();
            var matchingPreset = _folderPresets.FirstOrDefault(preset =>
                !preset.IsCustom && string.Equals(preset.Template, template, StringComparison.OrdinalIgnoreCase));
            if (ReferenceEquals(FolderPresetComboBox.SelectedItem, matchingPreset))
            {
                return;
            }

            _isUpdatingControls = true;
            FolderPresetComboBox.SelectedItem = matchingPreset;
            _isUpdatingControls = false;
        }

        /// <summary>
        /// Refreshes both previews together. Blank boxes fall back to the default templates so
        /// neither preview is ever empty, and a template that fails to build shows a localized
        /// "invalid" message instead of a path.
        /// </summary>
        private void UpdatePreviewText()
        {
            var template = string.IsNullOrWhiteSpace(TemplateTextBox.Text)
                ? FileNameHeuristics.DefaultFileNameTemplate
                : TemplateTextBox.Text.Trim();
            var folderTemplate = string.IsNullOrWhiteSpace(FolderTemplateTextBox.Text)
                ? "{artist}\\{album}"
                : FolderTemplateTextBox.Text.Trim();

            CurrentTemplateValueText.Text = template;
            ExampleResultValueText.Text = FileNameHeuristics.TryBuildStandardFileName(PreviewSampleRecord, template, out var exampleFileName)
                ? exampleFileName
                : LanguageCatalog.Get("rename.template.example.result.invalid");

            CurrentFolderRuleValueText.Text = folderTemplate;
            // The folder example joins the organization root, the built folder path and the sample
            // file name. If the root comes back as D:\Out and the folder path as A\B, the preview
            // reads D:\Out\A\B\ followed by the sample file name. The root here is only trimmed,
            // not resolved with GetFullPath as Save does.
            if (FileNameHeuristics.TryBuildFolderPath(PreviewSampleRecord, folderTemplate, out var exampleFolderPath))
            {
                var rootPath = string.IsNullOrWhiteSpace(FolderRootTextBox.Text) ? null : FolderRootTextBox.Text.Trim();
                var organizationRoot = FileNameHeuristics.GetOrganizationRootDirectory(PreviewSampleRecord.FilePath, rootPath, exampleFolderPath);
                FolderExampleValueText.Text = Path.Combine(organizationRoot, exampleFolderPath, PreviewSampleRecord.FileName);
                return;
            }

            FolderExampleValueText.Text = LanguageCatalog.Get("folder.template.example.result.invalid");
        }

        /// <summary>
        /// Maps the selected mode to its scene and help keys. The discard arm covers Compatibility
        /// and any other value.
        /// </summary>
        private void UpdateCoverWriteModeHelp()
        {
            var (sceneKey, helpKey) = SelectedCoverArtWriteMode switch
            {
                CoverArtWriteMode.Standard => ("settings.cover_write.scene.standard", "settings.cover_write.help.standard"),
                CoverArtWriteMode.HighQuality => ("settings.cover_write.scene.high_quality", "settings.cover_write.help.high_quality"),
                _ => ("settings.cover_write.scene.compatibility", "settings.cover_write.help.compatibility")
            };

            CoverWriteModeSceneText.Text = LanguageCatalog.Get(sceneKey);
            CoverWriteModeHelpText.Text = LanguageCatalog.Get(helpKey);
        }

        /// <summary>
        /// Combo box item: Culture is the value stored in settings and Label is the localized
        /// display text.
        /// </summary>
        private sealed record LanguageOption(string Culture, string Label);

        /// <summary>
        /// Cover mode combo box item pairing the enum value with its localized label.
        /// </summary>
        private sealed record CoverWriteModeOption(CoverArtWriteMode Mode, string Label);
    }
