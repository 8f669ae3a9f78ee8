using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MusicCleaner.Infrastructure.Tags;
using MusicCleaner.Localization;

namespace MusicCleaner;

/// <summary>
/// Edits the tags of one track at a time and steps through the list it was given. Each Save writes
/// the shown track at once; moving away from or closing a track with unsaved edits asks first.
/// The caller refreshes every path in EditedFilePaths afterwards.
/// </summary>
public partial class TagEditorWindow : Window
{
    private readonly IReadOnlyList<string> _paths;
    private readonly List<string> _editedFilePaths = [];
    private readonly Dictionary<TextBox, string> _loadedText = [];
    private int _index;
    private bool _isLoading;
    private bool _isDirty;

    public TagEditorWindow(IReadOnlyList<string> paths, int startIndex)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14d);
        _paths = paths;
        // A path the caller could not find in the list comes as -1; the editor then starts at the
        // first track.
        _index = startIndex >= 0 && startIndex < paths.Count ? startIndex : 0;
        ApplyLocalizedText();
        LoadCurrentTrack();
    }

    public bool HasSavedChanges => _editedFilePaths.Count > 0;

    public IReadOnlyList<string> EditedFilePaths => _editedFilePaths.ToList();

    /// <summary>
    /// The track saved last, or the shown one when nothing was saved.
    /// </summary>
    public string LastEditedFilePath { get; private set; } = string.Empty;

    private string? CurrentPath => _index < _paths.Count ? _paths[_index] : null;

    private void ApplyLocalizedText()
    {
        Title = LanguageCatalog.Get("tag_editor.window.title");
        TitleLabel.Text = LanguageCatalog.Get("field.title");
        ArtistLabel.Text = LanguageCatalog.Get("field.artist");
        AlbumLabel.Text = LanguageCatalog.Get("field.album");
        AlbumArtistLabel.Text = LanguageCatalog.Get("batch_id3.field.album_artist");
        GenreLabel.Text = LanguageCatalog.Get("batch_id3.field.genre");
        YearLabel.Text = LanguageCatalog.Get("batch_id3.field.year");
        TrackNumberLabel.Text = LanguageCatalog.Get("batch_id3.field.track_number");
        DiscNumberLabel.Text = LanguageCatalog.Get("batch_id3.field.disc_number");
        CommentLabel.Text = LanguageCatalog.Get("batch_id3.field.comment");
        LyricsLabel.Text = LanguageCatalog.Get("issue.lyrics");
        PreviousButton.Content = LanguageCatalog.Get("tag_editor.button.previous");
        NextButton.Content = LanguageCatalog.Get("tag_editor.button.next");
        CloseDialogButton.Content = LanguageCatalog.Get("tag_editor.button.close");
        SaveButton.Content = LanguageCatalog.Get("tag_editor.button.save");
    }

    /// <summary>
    /// A file that cannot be read shows empty fields with saving turned off, so stepping through
    /// the list still works past it.
    /// </summary>
    private void LoadCurrentTrack()
    {
        _isLoading = true;
        try
        {
            var path = CurrentPath;
            PositionText.Text = LanguageCatalog.Format("tag_editor.position", _paths.Count == 0 ? 0 : _index + 1, _paths.Count);
            FileNameText.Text = path is null ? string.Empty : Path.GetFileName(path);
            FileNameText.ToolTip = path;
            if (string.IsNullOrWhiteSpace(LastEditedFilePath) && path is not null)
            {
                LastEditedFilePath = path;
            }

            var canRead = false;
            if (path is not null)
            {
                try
                {
                    using var file = TagLib.File.Create(path);
                    var tag = file.Tag;
                    TitleBox.Text = tag.Title ?? string.Empty;
                    ArtistBox.Text = tag.FirstPerformer ?? string.Empty;
                    AlbumBox.Text = tag.Album ?? string.Empty;
                    AlbumArtistBox.Text = tag.FirstAlbumArtist ?? string.Empty;
                    GenreBox.Text = tag.FirstGenre ?? string.Empty;
                    YearBox.Text = tag.Year > 0 ? tag.Year.ToString() : string.Empty;
                    TrackNumberBox.Text = tag.Track > 0 ? tag.Track.ToString() : string.Empty;
                    DiscNumberBox.Text = tag.Disc > 0 ? tag.Disc.ToString() : string.Empty;
                    CommentBox.Text = tag.Comment ?? string.Empty;
                    LyricsBox.Text = tag.Lyrics ?? string.Empty;
                    canRead = true;
                }
                catch
                {
                }
            }

            if (!canRead)
            {
                foreach (var box in FieldBoxes)
                {
                    box.Text = string.Empty;
                }
            }

            foreach (var box in FieldBoxes)
            {
                _loadedText[box] = box.Text;
            }

            SaveButton.IsEnabled = canRead;
            PreviousButton.IsEnabled = _index > 0;
            NextButton.IsEnabled = _index < _paths.Count - 1;
            _isDirty = false;
        }
        finally
        {
            _isLoading = false;
        }
    }

    /// <summary>
    /// Only fields whose text the user changed are written, so a second artist or genre the form
    /// does not show survives a save that did not touch that field. Blank text clears a field; a
    /// number that does not parse clears it too, as in the batch editor. The file is written
    /// through the same compatibility save as the other editors.
    /// </summary>
    private bool SaveCurrentTrack()
    {
        var path = CurrentPath;
        if (path is null)
        {
            return false;
        }

        try
        {
            using (var file = TagLib.File.Create(path))
            {
                var tag = file.Tag;
                if (IsChanged(TitleBox))
                {
                    tag.Title = NormalizeText(TitleBox.Text);
                }

                if (IsChanged(ArtistBox))
                {
                    tag.Performers = ToList(ArtistBox.Text);
                }

                if (IsChanged(AlbumBox))
                {
                    tag.Album = NormalizeText(AlbumBox.Text);
                }

                if (IsChanged(AlbumArtistBox))
                {
                    tag.AlbumArtists = ToList(AlbumArtistBox.Text);
                }

                if (IsChanged(GenreBox))
                {
                    tag.Genres = ToList(GenreBox.Text);
                }

                if (IsChanged(YearBox))
                {
                    tag.Year = ParseNumber(YearBox.Text);
                }

                if (IsChanged(TrackNumberBox))
                {
                    tag.Track = ParseNumber(TrackNumberBox.Text);
                }

                if (IsChanged(DiscNumberBox))
                {
                    tag.Disc = ParseNumber(DiscNumberBox.Text);
                }

                if (IsChanged(CommentBox))
                {
                    tag.Comment = NormalizeText(CommentBox.Text);
                }

                if (IsChanged(LyricsBox))
                {
                    tag.Lyrics = NormalizeText(LyricsBox.Text);
                }

                TagWriteCompatibility.SaveWithConservativeCompatibility(file, path);
            }

            foreach (var box in FieldBoxes)
            {
                _loadedText[box] = box.Text;
            }

            if (!_editedFilePaths.Contains(path, StringComparer.OrdinalIgnoreCase))
            {
                _editedFilePaths.Add(path);
            }

            LastEditedFilePath = path;
            _isDirty = false;
            return true;
        }
        catch (Exception ex)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Format("tag_editor.save_failed.body", ex.Message),
                LanguageCatalog.Get("tag_editor.save_failed.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
    }

    /// <summary>
    /// Returns false when the user cancels, or when the save they asked for failed, so the track
    /// stays shown.
    /// </summary>
    private bool ConfirmLeaveCurrentTrack()
    {
        if (!_isDirty)
        {
            return true;
        }

        var answer = AppMessageBox.Show(
            this,
            LanguageCatalog.Get("tag_editor.unsaved.body"),
            LanguageCatalog.Get("tag_editor.unsaved.title"),
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Question);
        return answer switch
        {
            MessageBoxResult.Yes => SaveCurrentTrack(),
            MessageBoxResult.No => true,
            _ => false
        };
    }

    private void MoveTo(int index)
    {
        if (index < 0 || index >= _paths.Count || !ConfirmLeaveCurrentTrack())
        {
            return;
        }

        _index = index;
        LoadCurrentTrack();
    }

    private TextBox[] FieldBoxes => [TitleBox, ArtistBox, AlbumBox, AlbumArtistBox, GenreBox, YearBox, TrackNumberBox, DiscNumberBox, CommentBox, LyricsBox];

    private bool IsChanged(TextBox box) => !_loadedText.TryGetValue(box, out var loaded) || !string.Equals(loaded, box.Text, StringComparison.Ordinal);

    private static string? NormalizeText(string text) => string.IsNullOrWhiteSpace(text) ? null : text.Trim();

    private static string[] ToList(string text) => string.IsNullOrWhiteSpace(text) ? [] : [text.Trim()];

    private static uint ParseNumber(string text) => uint.TryParse(text.Trim(), out var value) ? value : 0;

    private void AnyField_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_isLoading)
        {
            _isDirty = true;
        }
    }

    private void PreviousButton_Click(object sender, RoutedEventArgs e) => MoveTo(_index - 1);

    private void NextButton_Click(object sender, RoutedEventArgs e) => MoveTo(_index + 1);

    private void SaveButton_Click(object sender, RoutedEventArgs e) => SaveCurrentTrack();

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Every way of closing (button, ✕, Esc) passes through here, so unsaved edits are never lost
    /// without a question.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        if (!ConfirmLeaveCurrentTrack())
        {
            e.Cancel = true;
        }

        base.OnClosing(e);
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
