/*
 * Shows a borderless dialog for choosing tag values to write to many audio files at once, with one
 * checkbox per field that decides whether that field is applied. The dialog starts blank or is
 * prefilled from an existing metadata object. Text and number boxes are read only when
 * BuildMetadata runs, while the cover image is held in two fields shared by loading, importing,
 * clearing and building. Apply builds and validates the metadata, and closes with a true result
 * only when validation returns no message.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class BatchTagEditWindow : Window
{
    /// <summary>
    /// The cover lives in fields rather than a control, so LoadSource, import and clear set it and
    /// BuildMetadata reads it; null means no cover.
    /// </summary>
    private byte[]? _coverBytes;
    private string? _coverMimeType;

    /// <summary>
    /// A null source means manual entry, so all boxes start empty and unchecked.
    /// </summary>
    public BatchTagEditWindow(BatchId3Metadata? source)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14);
        ApplyLocalizedText();
        LoadSource(source);
        // Needed even though LoadSource also calls it, because the null-source path returns early
        // without doing so.
        UpdateTrackNumberInputState();
    }

    /// <summary>
    /// Reads the controls fresh on each call, so it reflects whatever the user has typed. Each
    /// Apply flag is taken from its checkbox independently of the value, so a checked field with
    /// blank text yields Apply true and a null value, which is left to Validate. CoverBytes is the
    /// same array reference held by the window, not a copy.
    /// </summary>
    public BatchId3Metadata BuildMetadata()
    {
        return new BatchId3Metadata
        {
            Artist = NormalizeText(ArtistBox.Text),
            Album = NormalizeText(AlbumBox.Text),
            AlbumArtist = NormalizeText(AlbumArtistBox.Text),
            Genre = NormalizeText(GenreBox.Text),
            Composer = NormalizeText(ComposerBox.Text),
            Comment = NormalizeText(CommentBox.Text),
            Year = ParseUInt(YearBox.Text),
            TrackNumber = ParseUInt(TrackNumberBox.Text),
            DiscNumber = ParseUInt(DiscNumberBox.Text),
            DiscCount = ParseUInt(DiscCountBox.Text),
            TrackCount = ParseUInt(TrackCountBox.Text),
            UseTrackNumberSequence = TrackNumberSequenceCheckBox.IsChecked == true,
            TrackNumberSequenceStart = ParseUInt(TrackNumberSequenceStartBox.Text),
            CoverBytes = _coverBytes,
            CoverMimeType = _coverMimeType,
            ApplyArtist = ArtistCheckBox.IsChecked == true,
            ApplyAlbum = AlbumCheckBox.IsChecked == true,
            ApplyAlbumArtist = AlbumArtistCheckBox.IsChecked == true,
            ApplyGenre = GenreCheckBox.IsChecked == true,
            ApplyComposer = ComposerCheckBox.IsChecked == true,
            ApplyComment = CommentCheckBox.IsChecked == true,
            ApplyYear = YearCheckBox.IsChecked == true,
            ApplyTrackNumber = TrackNumberCheckBox.IsChecked == true,
            ApplyDiscNumber = DiscNumberCheckBox.IsChecked == true,
            ApplyDiscCount = DiscCountCheckBox.IsChecked == true,
            ApplyTrackCount = TrackCountCheckBox.IsChecked == true,
            ApplyCover = CoverCheckBox.IsChecked == true
        };
    }

    private void ApplyLocalizedText()
    {
        Title = LanguageCatalog.Get("batch_id3.window.title");
        SummaryText.Text = LanguageCatalog.Get("batch_id3.window.summary");
        SourceTitleText.Text = LanguageCatalog.Get("batch_id3.source.title");
        ArtistCheckBox.Content = LanguageCatalog.Get("field.artist");
        AlbumCheckBox.Content = LanguageCatalog.Get("field.album");
        AlbumArtistCheckBox.Content = LanguageCatalog.Get("batch_id3.field.album_artist");
        GenreCheckBox.Content = LanguageCatalog.Get("batch_id3.field.genre");
        ComposerCheckBox.Content = LanguageCatalog.Get("batch_id3.field.composer");
        YearCheckBox.Content = LanguageCatalog.Get("batch_id3.field.year");
        TrackNumberCheckBox.Content = LanguageCatalog.Get("batch_id3.field.track_number");
        DiscNumberCheckBox.Content = LanguageCatalog.Get("batch_id3.field.disc_number");
        DiscCountCheckBox.Content = LanguageCatalog.Get("batch_id3.field.disc_count");
        TrackCountCheckBox.Content = LanguageCatalog.Get("batch_id3.field.track_count");
        TrackNumberSequenceCheckBox.Content = LanguageCatalog.Get("batch_id3.track_number.sequence");
        TrackNumberSequenceStartLabelText.Text = LanguageCatalog.Get("batch_id3.track_number.sequence_start");
        TrackNumberSequenceHintText.Text = LanguageCatalog.Get("batch_id3.track_number.sequence_hint");
        CommentCheckBox.Content = LanguageCatalog.Get("batch_id3.field.comment");
        CoverCheckBox.Content = LanguageCatalog.Get("batch_id3.field.cover");
        ImportCoverButton.Content = LanguageCatalog.Get("batch_id3.cover.import");
        ClearCoverButton.Content = LanguageCatalog.Get("general.clear");
        CancelButton.Content = LanguageCatalog.Get("dialog.button.cancel");
        ApplyButton.Content = LanguageCatalog.Get("batch_id3.button.apply_selected");
    }

    /// <summary>
    /// Copies the source into the boxes, then checks a field's box only where the source had a
    /// usable value.
    /// </summary>
    private void LoadSource(BatchId3Metadata? source)
    {
        if (source is null)
        {
            SourceValueText.Text = LanguageCatalog.Get("batch_id3.source.manual");
            CoverPathBox.Text = LanguageCatalog.Get("batch_id3.cover.none");
            return;
        }

        SourceValueText.Text = LanguageCatalog.Get("batch_id3.source.copied");
        ArtistBox.Text = source.Artist ?? string.Empty;
        AlbumBox.Text = source.Album ?? string.Empty;
        AlbumArtistBox.Text = source.AlbumArtist ?? string.Empty;
        GenreBox.Text = source.Genre ?? string.Empty;
        ComposerBox.Text = source.Composer ?? string.Empty;
        CommentBox.Text = source.Comment ?? string.Empty;
        YearBox.Text = source.Year?.ToString() ?? string.Empty;
        TrackNumberBox.Text = source.TrackNumber?.ToString() ?? string.Empty;
        DiscNumberBox.Text = source.DiscNumber?.ToString() ?? string.Empty;
        DiscCountBox.Text = source.DiscCount?.ToString() ?? string.Empty;
        TrackCountBox.Text = source.TrackCount?.ToString() ?? string.Empty;
        // The array reference is taken from the source as is, without copying.
        _coverBytes = source.CoverBytes;
        _coverMimeType = source.CoverMimeType;

        // Whitespace-only text is still placed in the box but leaves its checkbox unchecked; for
        // example, an Artist of "  " shows two spaces with Artist off.
        ArtistCheckBox.IsChecked = !string.IsNullOrWhiteSpace(source.Artist);
        AlbumCheckBox.IsChecked = !string.IsNullOrWhiteSpace(source.Album);
        AlbumArtistCheckBox.IsChecked = !string.IsNullOrWhiteSpace(source.AlbumArtist);
        GenreCheckBox.IsChecked = !string.IsNullOrWhiteSpace(source.Genre);
        ComposerCheckBox.IsChecked = !string.IsNullOrWhiteSpace(source.Composer);
        CommentCheckBox.IsChecked = !string.IsNullOrWhiteSpace(source.Comment);
        // Any non-null number counts, so a Year of 0 is checked.
        YearCheckBox.IsChecked = source.Year is not null;
        TrackNumberCheckBox.IsChecked = source.TrackNumber is not null;
        DiscNumberCheckBox.IsChecked = source.DiscNumber is not null;
        DiscCountCheckBox.IsChecked = source.DiscCount is not null;
        TrackCountCheckBox.IsChecked = source.TrackCount is not null;
        // An empty array counts as no cover, giving an unchecked box and the "none" label, though
        // _coverBytes still holds that empty array.
        CoverCheckBox.IsChecked = source.CoverBytes is { Length: > 0 };
        CoverPathBox.Text = source.CoverBytes is { Length: > 0 }
            ? LanguageCatalog.Get("batch_id3.cover.copied")
            : LanguageCatalog.Get("batch_id3.cover.none");
        // Recomputes which track inputs are enabled now that TrackNumberCheckBox has its loaded
        // state.
        UpdateTrackNumberInputState();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove requires the left button to be down and throws otherwise, hence the
        // check.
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
        // Validate returns a localization key or null; on a key the warning is shown and the
        // dialog stays open with all input intact.
        var message = BuildMetadata().Validate();
        if (message is not null)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get(message),
                LanguageCatalog.Get("batch_id3.validation.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void ImportCoverButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = LanguageCatalog.Get("batch_id3.cover.choose_title"),
            Filter = LanguageCatalog.Get("batch_id3.cover.filter")
        };
        // Cancelling the file picker leaves any previous cover untouched.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        // Reads the whole file into memory and replaces any earlier cover; the MIME type comes
        // only from the extension, not the file contents.
        _coverBytes = File.ReadAllBytes(dialog.FileName);
        _coverMimeType = GetMimeType(dialog.FileName);
        CoverPathBox.Text = dialog.FileName;
        // Importing a cover also switches on applying it.
        CoverCheckBox.IsChecked = true;
    }

    private void ClearCoverButton_Click(object sender, RoutedEventArgs e)
    {
        _coverBytes = null;
        _coverMimeType = null;
        CoverPathBox.Text = LanguageCatalog.Get("batch_id3.cover.none");
        // Clearing also unchecks the cover, so the built metadata has ApplyCover false together
        // with null bytes.
        CoverCheckBox.IsChecked = false;
    }

    private void TrackNumberOption_Changed(object sender, RoutedEventArgs e)
    {
        UpdateTrackNumberInputState();
    }

    /// <summary>
    /// Track number only: TrackNumberBox is enabled and the start box disabled. Track number plus
    /// sequence: TrackNumberBox is disabled and the start box enabled. Track number off: every
    /// track input is disabled, and a still-checked sequence box counts as off. Dimmed opacity
    /// marks the label and hint as inactive.
    /// </summary>
    private void UpdateTrackNumberInputState()
    {
        var writeTrackNumber = TrackNumberCheckBox.IsChecked == true;
        var useSequence = writeTrackNumber && TrackNumberSequenceCheckBox.IsChecked == true;

        TrackNumberBox.IsEnabled = writeTrackNumber && !useSequence;
        TrackNumberSequenceCheckBox.IsEnabled = writeTrackNumber;
        TrackNumberSequenceStartBox.IsEnabled = useSequence;
        TrackNumberSequenceStartLabelText.Opacity = useSequence ? 1 : 0.55;
        TrackNumberSequenceHintText.Opacity = useSequence ? 1 : 0.7;
    }

    /// <summary>
    /// Trims and maps blank input to null, for example "  Foo " becomes "Foo" and "   " becomes
    /// null.
    /// </summary>
    private static string? NormalizeText(string? value)
    {
        var normalized = value?.Trim();
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    /// <summary>
    /// Null, empty, negative, non-numeric or overflowing text gives null; for example " 7 " gives
    /// 7, while "-1" and "4294967296" give null.
    /// </summary>
    private static uint? ParseUInt(string text)
    {
        return uint.TryParse(text?.Trim(), out var number) ? number : null;
    }

    /// <summary>
    /// Matching is case-insensitive, so ".PNG" gives image/png; any other extension, such as
    /// ".jpg", ".jpeg" or none, falls through to image/jpeg.
    /// </summary>
    private static string GetMimeType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".bmp" => "image/bmp",
            ".webp" => "image/webp",
            _ => "image/jpeg"
        };
    }
}
