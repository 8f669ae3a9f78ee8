/*
 * Shows a dialog where the user ticks which listed tracks an action applies to, and hands the
 * chosen file paths back to the caller. Each item carries read-only track details and a selection
 * flag that notifies only when the flag really changes. The window subscribes to every item, so
 * the summary text, the Confirm button's enabled state and the empty-state panel are refreshed
 * after each change. Once the dialog returns true, the caller reads SelectedFilePaths.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using MusicCleaner.Localization;

namespace MusicCleaner;

public sealed class TrackActionReviewItem : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for IsSelected; the constructor writes it directly, so the starting value
    /// raises no notification.
    /// </summary>
    private bool _isSelected;

    public TrackActionReviewItem(string filePath, string title, string artist, string album, string problemSummary, string detailText, bool isSelected)
    {
        FilePath = filePath;
        Title = title;
        Artist = artist;
        Album = album;
        ProblemSummary = problemSummary;
        DetailText = detailText;
        _isSelected = isSelected;
    }

    public string FilePath { get; }
    public string Title { get; }
    public string Artist { get; }
    public string Album { get; }
    public string ProblemSummary { get; }
    public string DetailText { get; }

    public bool IsSelected
    {
        get => _isSelected;
        set
        {
            // Skipping equal values means Select all and Clear raise events, and so trigger
            // summary recalculations, only for items whose state actually changes.
            if (_isSelected == value)
            {
                return;
            }

            _isSelected = value;
            OnPropertyChanged();
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public partial class TrackActionReviewWindow : Window
{
    private readonly ObservableCollection<TrackActionReviewItem> _items;

    public TrackActionReviewWindow(
        string title,
        string subtitle,
        string hint,
        string footer,
        string confirmButtonText,
        string emptyStateText,
        IEnumerable<TrackActionReviewItem> items)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14d);

        // Items are copied into the window's own collection and each one gets a subscription, so a
        // selection change made through any path reaches UpdateSelectionSummary.
        _items = new ObservableCollection<TrackActionReviewItem>(items);
        foreach (var item in _items)
        {
            item.PropertyChanged += Item_PropertyChanged;
        }

        Title = title;
        SubtitleText.Text = subtitle;
        HintText.Text = hint;
        FooterText.Text = footer;
        ConfirmButton.Content = confirmButtonText;
        CancelButton.Content = LanguageCatalog.Get("dialog.button.cancel");
        SelectAllButton.Content = LanguageCatalog.Get("button.select_all");
        ClearSelectionButton.Content = LanguageCatalog.Get("general.clear");
        EmptyStateText.Text = emptyStateText;

        TrackList.ItemsSource = _items;
        // Runs once after all controls are set, so the count, the Confirm state and the empty
        // panel are correct before any item changes.
        UpdateSelectionSummary();
    }

    /// <summary>
    /// Rebuilt from the current flags on each read, in list order; with A and C ticked out of A, B
    /// and C, it yields the paths of A and C.
    /// </summary>
    public IReadOnlyList<string> SelectedFilePaths =>
        _items.Where(item => item.IsSelected).Select(item => item.FilePath).ToList();

    private void Item_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(TrackActionReviewItem.IsSelected))
        {
            UpdateSelectionSummary();
        }
    }

    private void UpdateSelectionSummary()
    {
        var selectedCount = SelectedFilePaths.Count;

        // The format receives the selected count first, then the total, for example 2 and 5 when
        // two of five items are ticked.
        SelectionSummaryText.Text = LanguageCatalog.Format(
            "review_tracks.window.selection_summary",
            selectedCount,
            _items.Count);

        ConfirmButton.IsEnabled = selectedCount > 0;
        EmptyStatePanel.Visibility = _items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _items)
        {
            item.IsSelected = true;
        }
    }

    private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var item in _items)
        {
            item.IsSelected = false;
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the check behind the disabled Confirm button, so a true result always comes with
        // at least one path.
        if (SelectedFilePaths.Count == 0)
        {
            return;
        }

        DialogResult = true;
        Close();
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
}
