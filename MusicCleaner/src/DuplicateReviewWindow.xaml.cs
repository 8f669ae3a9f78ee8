/*
 * Turns the detector's duplicate groups into bindable rows: each group gets a heading and one item
 * row per copy, wrapping the original match. Item rows raise PropertyChanged when their tick
 * changes. The window subscribes to every item row once, in the constructor, and recounts the
 * ticked copies on each change to keep the summary and the Delete button current. Delete and Close
 * set DialogResult, so the caller reads SelectedItems after ShowDialog returns true.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using MusicCleaner.Core.Models;
using MusicCleaner.Localization;

namespace MusicCleaner;

/// <summary>
/// Lists the duplicate groups so the user can tick the copies to delete. Every copy except the one
/// the detector recommends keeping starts ticked; a group can still be left with nothing kept if
/// the user ticks everything, which the caller's confirmation covers.
/// </summary>
public partial class DuplicateReviewWindow : Window
{
    private readonly IReadOnlyList<DuplicateReviewGroupRow> _groups;

    public DuplicateReviewWindow(IReadOnlyList<DuplicateMatchGroup> groups)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14d);

        // Materialised once so the rows that get handlers are the same objects the list binds to;
        // a lazy query would build new rows on each enumeration.
        _groups = groups.Select(group => new DuplicateReviewGroupRow(group)).ToList();
        foreach (var item in _groups.SelectMany(group => group.Items))
        {
            // The handler ignores which property changed and recounts every group through
            // SelectedItems.
            item.PropertyChanged += (_, _) => UpdateSelectionSummary();
        }

        Title = LanguageCatalog.Get("duplicates.window.title");
        SubtitleText.Text = LanguageCatalog.Format("duplicates.window.subtitle", _groups.Count);
        HintText.Text = LanguageCatalog.Get("duplicates.window.hint");
        FooterText.Text = LanguageCatalog.Get("duplicates.window.footer");
        CancelButton.Content = LanguageCatalog.Get("dialog.button.cancel");
        DeleteButton.Content = LanguageCatalog.Get("duplicates.window.delete");
        GroupList.ItemsSource = _groups;
        // Called once here so the count and the Delete button are right before any tick; for
        // example, two groups of three copies with one keep each show 4 and enable Delete.
        UpdateSelectionSummary();
    }

    /// <summary>
    /// The ticked copies, in list order; a fresh list on every read.
    /// </summary>
    public IReadOnlyList<DuplicateMatchItem> SelectedItems =>
        _groups.SelectMany(group => group.Items).Where(item => item.IsSelected).Select(item => item.Source).ToList();

    private void UpdateSelectionSummary()
    {
        var selectedCount = SelectedItems.Count;
        SelectionSummaryText.Text = LanguageCatalog.Format("duplicates.window.selection_summary", selectedCount);
        // With nothing ticked Delete stays disabled, so Delete cannot be clicked while no copy is
        // ticked.
        DeleteButton.IsEnabled = selectedCount > 0;
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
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
        // DragMove needs the left button held, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private sealed class DuplicateReviewGroupRow
    {
        public DuplicateReviewGroupRow(DuplicateMatchGroup group)
        {
            // A blank artist gives the title alone, for example "Song"; otherwise "Artist - Song".
            Heading = string.IsNullOrWhiteSpace(group.CanonicalArtist)
                ? group.CanonicalTitle
                : $"{group.CanonicalArtist} - {group.CanonicalTitle}";
            MatchReason = group.MatchReason;
            Items = group.Items.Select(item => new DuplicateReviewItemRow(item)).ToList();
        }

        public string Heading { get; }

        public string MatchReason { get; }

        public IReadOnlyList<DuplicateReviewItemRow> Items { get; }
    }

    private sealed class DuplicateReviewItemRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public DuplicateReviewItemRow(DuplicateMatchItem item)
        {
            Source = item;
            _isSelected = !item.IsRecommendedKeep;
            // A kept copy's reason goes through the keep format string; the others show the reason
            // as it stands.
            DetailText = item.IsRecommendedKeep
                ? LanguageCatalog.Format("duplicates.window.item.keep", item.RecommendationReason)
                : item.RecommendationReason;
        }

        public DuplicateMatchItem Source { get; }

        public string FileName => Source.Record.FileName;

        public string FilePath => Source.Record.FilePath;

        public string DetailText { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skipping equal values spares a recount when the binding writes back the same
                // state.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }
}
