/*
 * Collects a starting track number and a zero-padded digit width for the selected tracks, and
 * shows a live preview of the first few numbers. The constructor fills the width choices, clamps
 * the initial width to 1–4 and draws the preview. UpdatePreview redraws the preview from the
 * current text box and combo box. StartNumber and NumberWidth keep their default of 1 until Apply
 * succeeds, which sets both and returns true; Cancel and Close return false.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using MusicCleaner.Core.Models;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class TrackSequenceWindow : Window
{
    private readonly ObservableCollection<TrackSequencePreviewItem> _previewItems = new();
    private readonly IReadOnlyList<MusicFileRecord> _selectedTracks;

    public uint StartNumber { get; private set; } = 1;

    public int NumberWidth { get; private set; } = 1;

    public TrackSequenceWindow(int initialWidth, IReadOnlyList<MusicFileRecord> selectedTracks)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14d);
        _selectedTracks = selectedTracks;
        ApplyLocalizedText();

        WidthComboBox.ItemsSource = new[]
        {
            new TrackWidthOption(1, LanguageCatalog.Get("track_sequence.option.width_1")),
            new TrackWidthOption(2, LanguageCatalog.Get("track_sequence.option.width_2")),
            new TrackWidthOption(3, LanguageCatalog.Get("track_sequence.option.width_3")),
            new TrackWidthOption(4, LanguageCatalog.Get("track_sequence.option.width_4"))
        };
        WidthComboBox.SelectedValue = Math.Clamp(initialWidth, 1, 4);
        StartNumberBox.Text = "1";
        PreviewItemsControl.ItemsSource = _previewItems;
        UpdatePreview();
    }

    private void ApplyLocalizedText()
    {
        Title = LanguageCatalog.Get("track_sequence.window.title");
        SummaryText.Text = LanguageCatalog.Get("track_sequence.window.summary");
        StartNumberLabelText.Text = LanguageCatalog.Get("track_sequence.field.start");
        WidthLabelText.Text = LanguageCatalog.Get("track_sequence.field.width");
        PreviewLabelText.Text = LanguageCatalog.Get("track_sequence.preview.label");
        CancelButton.Content = LanguageCatalog.Get("dialog.button.cancel");
        ApplyButton.Content = LanguageCatalog.Get("track_sequence.button.apply");
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        // uint parsing rejects empty, negative, non-numeric or too-large text; in that case the
        // properties are left unchanged and the dialog stays open.
        if (!uint.TryParse(StartNumberBox.Text.Trim(), out var startNumber))
        {
            AppMessageBox.Show(
                owner: this,
                messageBoxText: LanguageCatalog.Get("track_sequence.validation.start_required"),
                caption: Title,
                button: MessageBoxButton.OK,
                icon: MessageBoxImage.Warning);
            return;
        }

        StartNumber = startNumber;
        // Clamped again because SelectedValue is whatever the combo box holds; a value that is not
        // an int falls back to width 1.
        NumberWidth = WidthComboBox.SelectedValue is int value ? Math.Clamp(value, 1, 4) : 1;
        DialogResult = true;
        Close();
    }

    private void AnyInputChanged(object sender, RoutedEventArgs e)
    {
        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // The preview is rebuilt from scratch on every call, so repeated input changes never pile
        // up rows.
        _previewItems.Clear();
        var widthValue = WidthComboBox.SelectedValue is int value ? Math.Clamp(value, 1, 4) : 1;
        var hasValidStart = uint.TryParse(StartNumberBox.Text.Trim(), out var startNumber);
        // Gives at most four rows and at least one: zero selected tracks still produce one sample
        // row, and ten tracks produce four.
        var previewCount = Math.Min(4, Math.Max(1, _selectedTracks.Count));

        for (var index = 0; index < previewCount; index++)
        {
            // A format string of widthValue zeros pads but never truncates. Width 3 with start 7
            // gives 007 and 008; width 1 with start 12 gives 12. An unparsable start shows zeros
            // only, for example 000.
            var number = hasValidStart
                ? (startNumber + (uint)index).ToString(new string('0', widthValue))
                : new string('0', widthValue);
            // ElementAtOrDefault yields null past the end of the list, which sends
            // GetPreviewTrackTitle to its numbered sample title.
            var title = GetPreviewTrackTitle(_selectedTracks.ElementAtOrDefault(index), index + 1);

            _previewItems.Add(new TrackSequencePreviewItem(
                LanguageCatalog.Format("track_sequence.preview.number", index + 1, number),
                title));
        }
    }

    /// <summary>
    /// Uses the tag title unless it is missing or a placeholder, then the file name without
    /// extension, and finally a localized sample title built from the 1-based fallbackIndex.
    /// </summary>
    private static string GetPreviewTrackTitle(MusicFileRecord? record, int fallbackIndex)
    {
        if (record is not null)
        {
            var title = record.Title;
            if (!MusicCleaner.Core.Parsing.FileNameHeuristics.IsMissingOrPlaceholder(title))
            {
                return title.Trim();
            }

            var fileName = Path.GetFileNameWithoutExtension(record.FileName);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                return fileName;
            }
        }

        return LanguageCatalog.Format("track_sequence.preview.sample_title", fallbackIndex);
    }

    private sealed record TrackWidthOption(int Width, string Label);

    private sealed record TrackSequencePreviewItem(string NumberText, string TitleText);
}
