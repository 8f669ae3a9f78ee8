using System.Windows;
using System.Windows.Input;
using MusicCleaner.Localization;

namespace MusicCleaner;

/// <summary>
/// Shows what a find-and-replace would change before anything is written: the counts over the
/// whole selection and before/after text for the first changed tracks. Only Apply returns true.
/// </summary>
internal partial class FindReplacePreviewWindow : Window
{
    public FindReplacePreviewWindow(FindReplacePreviewResult preview)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14d);

        Title = LanguageCatalog.Get("find_replace.preview.title");
        CountsText.Text = LanguageCatalog.Format(
            "find_replace.preview.counts",
            preview.ChangedTrackCount,
            preview.CheckedTrackCount,
            preview.MatchCount);
        SearchSummaryText.Text = LanguageCatalog.Format(
            preview.MatchCase ? "find_replace.preview.search_match_case" : "find_replace.preview.search",
            preview.SearchText,
            preview.ReplaceText);
        // The service keeps samples for only the first changed tracks, so say when the list is
        // shorter than the changed count.
        SamplesHintText.Text = preview.Samples.Count < preview.ChangedTrackCount
            ? LanguageCatalog.Format("find_replace.preview.samples_partial", preview.Samples.Count, preview.ChangedTrackCount)
            : LanguageCatalog.Get("find_replace.preview.samples_all");
        FileColumn.Header = LanguageCatalog.Get("find_replace.preview.column.file");
        BeforeColumn.Header = LanguageCatalog.Get("find_replace.preview.column.before");
        AfterColumn.Header = LanguageCatalog.Get("find_replace.preview.column.after");
        CancelButton.Content = LanguageCatalog.Get("dialog.button.cancel");
        ApplyButton.Content = LanguageCatalog.Get("find_replace.preview.apply");
        SampleList.ItemsSource = preview.Samples;
    }

    private void ApplyButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }
}
