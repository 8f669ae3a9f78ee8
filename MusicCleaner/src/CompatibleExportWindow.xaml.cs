/*
 * Shows a dialog where the user picks an export profile and an output folder for a given number of
 * tracks. The caller reads the choice from SelectedProfile and OutputFolder once DialogResult is
 * true. The constructor builds a fixed list of localized profiles, binds it to the combo box,
 * selects the first entry and then fills in the labels and the preview. UpdatePreview runs again
 * when the selection changes or a folder is picked through Browse. For the CD-ready WAV/CUE
 * profile, the preview compares the known total duration with an 80-minute CD limit. Start closes
 * with true only when a profile is selected and the trimmed folder is not blank, while Close and
 * Cancel both close with false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MusicCleaner.Infrastructure.Exports;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class CompatibleExportWindow : Window
{
    /// <summary>
    /// The CD-ready profile compares the total duration against this limit, and the capacity text
    /// also displays it as "80:00".
    /// </summary>
    private static readonly TimeSpan AudioCdCapacity = TimeSpan.FromMinutes(80);
    private readonly int _trackCount;
    /// <summary>
    /// Null means the total length is unknown, so the capacity text shows an "unknown" message
    /// instead of a within/over comparison.
    /// </summary>
    private readonly TimeSpan? _totalDuration;
    private readonly IReadOnlyList<CompatibleExportProfile> _profiles;

    /// <summary>
    /// Only StartButton_Click assigns this, after validation passes. Until then it holds null
    /// despite default!, so read it only after the dialog returned true.
    /// </summary>
    public CompatibleExportProfile SelectedProfile { get; private set; } = default!;

    /// <summary>
    /// This reads the text box on every access and trims it, so validation and the preview always
    /// see the current text without surrounding spaces.
    /// </summary>
    public string OutputFolder => OutputFolderBox.Text.Trim();

    public CompatibleExportWindow(int trackCount, TimeSpan? totalDuration, string defaultOutputFolder)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14);

        _trackCount = trackCount;
        _totalDuration = totalDuration;
        // The count and duration fields are set before the combo box is bound, because selecting
        // an item can trigger UpdatePreview, which reads them.
        _profiles = BuildProfiles();

        ProfileComboBox.ItemsSource = _profiles;
        // Index 0 is the first profile from BuildProfiles, so the order of that list decides the
        // default choice.
        ProfileComboBox.SelectedIndex = 0;
        OutputFolderBox.Text = defaultOutputFolder;

        ApplyLocalizedText();
        // This runs last because ApplyLocalizedText resets SafetyText to the generic message. This
        // call restores the CD-specific text when needed and picks up the default folder set
        // above.
        UpdatePreview();
    }

    private void ApplyLocalizedText()
    {
        Title = LanguageCatalog.Get("compatible_export.window.title");
        SummaryText.Text = LanguageCatalog.Format("compatible_export.window.summary", _trackCount);
        ProfileLabelText.Text = LanguageCatalog.Get("compatible_export.profile.label");
        OutputLabelText.Text = LanguageCatalog.Get("compatible_export.output.label");
        BrowseButton.Content = LanguageCatalog.Get("compatible_export.output.browse");
        PreviewLabelText.Text = LanguageCatalog.Get("compatible_export.preview.label");
        SafetyText.Text = LanguageCatalog.Get("compatible_export.safety");
        CancelButton.Content = LanguageCatalog.Get("dialog.button.cancel");
        StartButton.Content = LanguageCatalog.Get("compatible_export.start");
    }

    /// <summary>
    /// Device presets come first, followed by the plain format profiles. Titles and details are
    /// looked up once here, so the list keeps the language that was active when the window was
    /// built.
    /// </summary>
    private IReadOnlyList<CompatibleExportProfile> BuildProfiles()
    {
        return
        [
            new CompatibleExportProfile(
                "car-mp3",
                LanguageCatalog.Get("compatible_export.profile.car_mp3.title"),
                LanguageCatalog.Get("compatible_export.profile.car_mp3.detail"),
                CompatibleExportFormat.Mp3,
                320,
                IsDevicePreset: true),
            new CompatibleExportProfile(
                "cd-ready-wav-cue",
                LanguageCatalog.Get("compatible_export.profile.audio_cd_ready.title"),
                LanguageCatalog.Get("compatible_export.profile.audio_cd_ready.detail"),
                CompatibleExportFormat.Wav,
                null,
                IsDevicePreset: true),
            new CompatibleExportProfile(
                "phone-aac",
                LanguageCatalog.Get("compatible_export.profile.phone_aac.title"),
                LanguageCatalog.Get("compatible_export.profile.phone_aac.detail"),
                CompatibleExportFormat.Aac,
                256,
                IsDevicePreset: true),
            new CompatibleExportProfile(
                "apple-alac",
                LanguageCatalog.Get("compatible_export.profile.apple_alac.title"),
                LanguageCatalog.Get("compatible_export.profile.apple_alac.detail"),
                CompatibleExportFormat.Alac,
                null,
                IsDevicePreset: true),
            new CompatibleExportProfile(
                "format-mp3",
                LanguageCatalog.Get("compatible_export.profile.format_mp3.title"),
                LanguageCatalog.Get("compatible_export.profile.format_mp3.detail"),
                CompatibleExportFormat.Mp3,
                320,
                IsDevicePreset: false),
            new CompatibleExportProfile(
                "format-aac",
                LanguageCatalog.Get("compatible_export.profile.format_aac.title"),
                LanguageCatalog.Get("compatible_export.profile.format_aac.detail"),
                CompatibleExportFormat.Aac,
                256,
                IsDevicePreset: false),
            new CompatibleExportProfile(
                "format-opus",
                LanguageCatalog.Get("compatible_export.profile.format_opus.title"),
                LanguageCatalog.Get("compatible_export.profile.format_opus.detail"),
                CompatibleExportFormat.Opus,
                160,
                IsDevicePreset: false),
            new CompatibleExportProfile(
                "format-ogg",
                LanguageCatalog.Get("compatible_export.profile.format_ogg.title"),
                LanguageCatalog.Get("compatible_export.profile.format_ogg.detail"),
                CompatibleExportFormat.Ogg,
                null,
                IsDevicePreset: false),
            new CompatibleExportProfile(
                "format-flac",
                LanguageCatalog.Get("compatible_export.profile.format_flac.title"),
                LanguageCatalog.Get("compatible_export.profile.format_flac.detail"),
                CompatibleExportFormat.Flac,
                null,
                IsDevicePreset: false),
            new CompatibleExportProfile(
                "format-alac",
                LanguageCatalog.Get("compatible_export.profile.format_alac.title"),
                LanguageCatalog.Get("compatible_export.profile.format_alac.detail"),
                CompatibleExportFormat.Alac,
                null,
                IsDevicePreset: false),
            new CompatibleExportProfile(
                "format-wav",
                LanguageCatalog.Get("compatible_export.profile.format_wav.title"),
                LanguageCatalog.Get("compatible_export.profile.format_wav.detail"),
                CompatibleExportFormat.Wav,
                null,
                IsDevicePreset: false),
            new CompatibleExportProfile(
                "format-aiff",
                LanguageCatalog.Get("compatible_export.profile.format_aiff.title"),
                LanguageCatalog.Get("compatible_export.profile.format_aiff.detail"),
                CompatibleExportFormat.Aiff,
                null,
                IsDevicePreset: false),
            new CompatibleExportProfile(
                "format-wma",
                LanguageCatalog.Get("compatible_export.profile.format_wma.title"),
                LanguageCatalog.Get("compatible_export.profile.format_wma.detail"),
                CompatibleExportFormat.Wma,
                192,
                IsDevicePreset: false)
        ];
    }

    private void ProfileComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdatePreview();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = LanguageCatalog.Get("compatible_export.output.dialog_title")
        };

        // ShowDialog returns a nullable bool, so a cancelled or dismissed dialog leaves the folder
        // and preview unchanged.
        if (dialog.ShowDialog() == true)
        {
            OutputFolderBox.Text = dialog.FolderName;
            UpdatePreview();
        }
    }

    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // With no selected profile, the click does nothing and the window stays open.
        if (ProfileComboBox.SelectedItem is not CompatibleExportProfile profile)
        {
            return;
        }

        // A folder of only spaces counts as empty because OutputFolder is trimmed. The window
        // shows a warning and stays open.
        if (string.IsNullOrWhiteSpace(OutputFolder))
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("compatible_export.validation.output_required"),
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        // The profile is stored before DialogResult is set, so the caller can read it as soon as
        // ShowDialog returns true.
        SelectedProfile = profile;
        DialogResult = true;
        Close();
    }

    private void UpdatePreview()
    {
        // A null selection leaves the previous preview texts in place.
        if (ProfileComboBox.SelectedItem is not CompatibleExportProfile profile)
        {
            return;
        }

        ProfileDetailText.Text = profile.Detail;
        // This single flag decides the capacity panel's visibility, the safety message and which
        // preview template is used.
        var isCdReadyWavCue = profile.IsCdReadyWavCueFolder;
        CdCapacityPanel.Visibility = isCdReadyWavCue ? Visibility.Visible : Visibility.Collapsed;
        SafetyText.Text = LanguageCatalog.Get(isCdReadyWavCue ? "compatible_export.safety.audio_cd_ready" : "compatible_export.safety");

        if (isCdReadyWavCue)
        {
            var capacityText = GetAudioCdCapacityText();
            CdCapacityText.Text = capacityText;
            // The early return keeps the generic preview body from overwriting the CD-specific
            // one.
            PreviewText.Text = LanguageCatalog.Format("compatible_export.preview.audio_cd_ready.body", _trackCount, OutputFolder, capacityText);
            return;
        }

        PreviewText.Text = LanguageCatalog.Format("compatible_export.preview.body", _trackCount, profile.DisplayName, OutputFolder);
    }

    private string GetAudioCdCapacityText()
    {
        // The property pattern both checks for null and unwraps the nullable into totalDuration.
        if (_totalDuration is not { } totalDuration)
        {
            return LanguageCatalog.Get("compatible_export.capacity.audio_cd_ready.unknown");
        }

        var total = FormatDuration(totalDuration);
        var capacity = FormatDuration(AudioCdCapacity);
        // The comparison uses <=, so exactly 80:00 counts as within capacity. For example, 80
        // minutes 1 second picks the "over" message.
        return totalDuration <= AudioCdCapacity
            ? LanguageCatalog.Format("compatible_export.capacity.audio_cd_ready.within", total, capacity)
            : LanguageCatalog.Format("compatible_export.capacity.audio_cd_ready.over", total, capacity);
    }

    private static string FormatDuration(TimeSpan duration)
    {
        // Minutes are truncated to an int, so hours fold into the minute count and fractional
        // seconds are dropped. For example, 1 h 2 min 5.7 s gives TotalMinutes 62.09, then 62, and
        // Seconds 5, producing "62:05". A 45-second span gives "00:45".
        var totalMinutes = (int)duration.TotalMinutes;
        return $"{totalMinutes:00}:{duration.Seconds:00}";
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // Only a left-button press starts DragMove, since DragMove expects the left button to be
        // held down.
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // The title-bar close button reports the same result as Cancel, so the caller treats both
        // as a cancelled export.
        DialogResult = false;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

}
