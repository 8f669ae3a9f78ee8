/*
 * Dialog that gathers find-and-replace options for a given number of selected tracks. The
 * constructor fills all texts from the language catalog and pre-checks title, artist and album.
 * BuildRequest turns the control states into a FindReplaceTextRequest. The review button validates
 * that request and closes with DialogResult true. Cancel and the title-bar close button close with
 * false.
 */
using System.Windows;
using System.Windows.Input;

namespace MusicCleaner;

public partial class FindReplaceTextWindow : Window
{
    /// <summary>
    /// InitializeComponent must run first because the later calls use the named controls.
    /// </summary>
    public FindReplaceTextWindow(int selectedTrackCount)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14d);
        ApplyLocalizedText(selectedTrackCount);
        SearchTextBox.Focus();
    }

    /// <summary>
    /// The search text is trimmed, so one made only of spaces becomes empty. The replacement is
    /// kept exactly, so its leading or trailing spaces survive.
    /// </summary>
    public FindReplaceTextRequest BuildRequest()
        => new()
        {
            SearchText = SearchTextBox.Text.Trim(),
            ReplaceText = ReplaceTextBox.Text,
            ApplyTitle = TitleCheckBox.IsChecked == true,
            ApplyArtist = ArtistCheckBox.IsChecked == true,
            ApplyAlbum = AlbumCheckBox.IsChecked == true,
            ApplyAlbumArtist = AlbumArtistCheckBox.IsChecked == true,
            ApplyComment = CommentCheckBox.IsChecked == true,
            ApplyLyrics = LyricsCheckBox.IsChecked == true,
            MatchCase = MatchCaseCheckBox.IsChecked == true
        };

    /// <summary>
    /// The scope line has the selected track count put into it. Field labels use the same catalog
    /// keys as the preview labels in FindReplaceTextService.
    /// </summary>
    private void ApplyLocalizedText(int selectedTrackCount)
    {
        Title = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.window.title");
        SummaryText.Text = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.window.summary");
        ScopeTitleText.Text = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.scope.title");
        ScopeValueText.Text = MusicCleaner.Localization.LanguageCatalog.Format("find_replace.scope.value", selectedTrackCount);
        SearchLabelText.Text = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.search.label");
        ReplaceLabelText.Text = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.replace.label");
        ReplaceHelpText.Text = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.replace.help");
        FieldsTitleText.Text = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.fields.title");
        FieldsHintText.Text = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.fields.hint");
        TitleCheckBox.Content = MusicCleaner.Localization.LanguageCatalog.Get("field.title");
        ArtistCheckBox.Content = MusicCleaner.Localization.LanguageCatalog.Get("field.artist");
        AlbumCheckBox.Content = MusicCleaner.Localization.LanguageCatalog.Get("field.album");
        AlbumArtistCheckBox.Content = MusicCleaner.Localization.LanguageCatalog.Get("batch_id3.field.album_artist");
        CommentCheckBox.Content = MusicCleaner.Localization.LanguageCatalog.Get("batch_id3.field.comment");
        LyricsCheckBox.Content = MusicCleaner.Localization.LanguageCatalog.Get("issue.lyrics");
        OptionsTitleText.Text = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.options.title");
        OptionsHintText.Text = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.options.hint");
        MatchCaseCheckBox.Content = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.option.match_case");
        CancelButton.Content = MusicCleaner.Localization.LanguageCatalog.Get("dialog.button.cancel");
        PreviewButton.Content = MusicCleaner.Localization.LanguageCatalog.Get("find_replace.button.review");
        // Title, artist and album start checked; comment, lyrics and match case keep whatever
        // state the markup gives them.
        TitleCheckBox.IsChecked = true;
        ArtistCheckBox.IsChecked = true;
        AlbumCheckBox.IsChecked = true;
    }

    private void PreviewButton_Click(object sender, RoutedEventArgs e)
    {
        // Validate returns a catalog key for the error message, or null when the request is
        // usable. On an error the dialog stays open.
        var validationError = BuildRequest().Validate();
        if (validationError is not null)
        {
            AppMessageBox.Show(this, MusicCleaner.Localization.LanguageCatalog.Get(validationError), MusicCleaner.Localization.LanguageCatalog.Get("find_replace.validation.title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Setting DialogResult is only valid on a window opened with ShowDialog; the caller reads
        // it as confirmation.
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// The custom title-bar close button behaves like Cancel.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is down, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
