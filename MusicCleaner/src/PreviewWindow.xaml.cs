/*
 * Shows a repair preview as a grid of rows and, when applying is allowed, lets the user choose
 * which files the repair should touch. The constructor turns each preview item into a PreviewRow,
 * subscribes to its change notifications and selects every row when applying is allowed. Each
 * later selection change re-runs RefreshSelectionSummary, which updates the counts, the footer and
 * the apply button text. Apply collects the distinct selected paths into SelectedFilePaths and
 * closes with DialogResult true, and the caller reads that property afterwards. Column headers and
 * widths depend on the action type, and library organization shows folders instead of current
 * values.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MusicCleaner.Localization;
using MusicCleaner.Core.Models;

namespace MusicCleaner;

public partial class PreviewWindow : Window
{
    /// <summary>
    /// Backs the grid and every selection count; each row's PropertyChanged is wired to
    /// PreviewRow_PropertyChanged.
    /// </summary>
    private readonly ObservableCollection<PreviewRow> _rows = [];
    /// <summary>
    /// When false the window is read-only: the apply column stays collapsed and the footer shows
    /// only the row count.
    /// </summary>
    private readonly bool _allowApply;

    /// <summary>
    /// Stays empty unless the apply button succeeds, so closing any other way leaves the caller an
    /// empty list.
    /// </summary>
    public IReadOnlyList<string> SelectedFilePaths { get; private set; } = Array.Empty<string>();

    public PreviewWindow(RepairPreviewResult preview, bool allowApply = false)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14);
        _allowApply = allowApply;
        Title = preview.Title;
        SubtitleText.Text = preview.Items.Count == 0 ? LanguageCatalog.Get("preview.window.empty") : LanguageCatalog.Get("preview.window.subtitle");
        RiskNoteText.Visibility = Visibility.Visible;
        // One overwriting item is enough to show the overwrite warning instead of the read-only
        // note.
        RiskNoteText.Text = preview.Items.Any(item => item.WillOverwrite)
            ? LanguageCatalog.Get("preview.window.overwrite")
            : LanguageCatalog.Get("preview.window.readonly");
        ApplyColumn.Header = LanguageCatalog.Get("preview.column.apply");
        ConfigureColumns(preview.ActionType);

        SelectAllButton.Content = LanguageCatalog.Get("preview.button.select_all");
        ClearSelectionButton.Content = LanguageCatalog.Get("preview.button.clear");
        CloseActionButton.Content = LanguageCatalog.Get("preview.button.close");
        ApplySelectedButton.Content = LanguageCatalog.Get("preview.button.apply");

        foreach (var item in preview.Items)
        {
            // allowApply doubles as the initial selection, so rows start selected only when
            // applying is possible.
            var row = new PreviewRow(item, allowApply, preview.ActionType);
            row.PropertyChanged += PreviewRow_PropertyChanged;
            _rows.Add(row);
        }

        PreviewGrid.ItemsSource = _rows;

        if (allowApply)
        {
            ApplySelectedButton.Visibility = Visibility.Visible;
            SelectionToolbar.Visibility = Visibility.Visible;
            ApplyColumn.Visibility = Visibility.Visible;
            foreach (var row in _rows)
            {
                // Rows already start selected through their constructor, so the equality guard
                // makes these assignments raise no events.
                row.IsSelected = true;
            }
        }
        else
        {
            ApplyColumn.Visibility = Visibility.Collapsed;
        }

        // Needed because no selection event fired during setup, so the texts are built here once.
        RefreshSelectionSummary();
    }

    /// <summary>
    /// Snapshot of one preview item plus a selection flag that raises PropertyChanged.
    /// </summary>
    private sealed class PreviewRow : INotifyPropertyChanged
    {
        private bool _isSelected;

        public PreviewRow(RepairPreviewItem item, bool isSelected, RepairActionType actionType)
        {
            FilePath = item.FilePath;
            FileName = item.FileName;
            IssueType = item.IssueType;
            // For OrganizeLibrary the current column shows the containing folder, e.g.
            // C:\Music\a.mp3 becomes C:\Music; a null directory falls back to the full path.
            CurrentValue = actionType == RepairActionType.OrganizeLibrary
                ? Path.GetDirectoryName(item.FilePath) ?? item.FilePath
                : item.CurrentValue;
            SuggestedValue = item.SuggestedValue;
            WillOverwrite = item.WillOverwrite;
            IsSelected = isSelected;
        }

        public string FilePath { get; }
        public string FileName { get; }
        public string IssueType { get; }
        public string CurrentValue { get; }
        public string SuggestedValue { get; }
        public bool WillOverwrite { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Skipping unchanged values keeps select-all from refreshing the summary for rows
                // that were already selected.
                if (_isSelected == value)
                {
                    return;
                }

                _isSelected = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    private void PreviewRow_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PreviewRow.IsSelected))
        {
            RefreshSelectionSummary();
        }
    }

    private void SelectAllButton_Click(object sender, RoutedEventArgs e)
    {
        // Each row that changes raises its own event, so the summary refreshes once per changed
        // row.
        foreach (var row in _rows)
        {
            row.IsSelected = true;
        }
    }

    private void ClearSelectionButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _rows)
        {
            row.IsSelected = false;
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove works only while the left button is held, so other buttons are ignored.
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        DragMove();
    }

    private void ApplySelectedButton_Click(object sender, RoutedEventArgs e)
    {
        // Several rows can name the same file; the case-insensitive Distinct turns "A.mp3" and
        // "a.mp3" into one path.
        SelectedFilePaths = _rows
            .Where(row => row.IsSelected)
            .Select(row => row.FilePath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With nothing selected the window stays open and DialogResult is left unset.
        if (SelectedFilePaths.Count == 0)
        {
            AppMessageBox.Show(this, LanguageCatalog.Get("preview.select_at_least_one"), LanguageCatalog.Get("preview.nothing_selected"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
        Close();
    }

    private void RefreshSelectionSummary()
    {
        if (!_allowApply)
        {
            FooterText.Text = LanguageCatalog.Format("preview.footer.readonly", _rows.Count);
            return;
        }

        // Example: 3 of 5 rows selected gives the partial footer with 3 and the counted apply
        // label with 3; 0 selected restores the plain apply label.
        var selectedCount = _rows.Count(row => row.IsSelected);
        SelectionSummaryText.Text = LanguageCatalog.Format("preview.selection.summary", selectedCount, _rows.Count);
        FooterText.Text = selectedCount == _rows.Count
            ? LanguageCatalog.Format("preview.footer.all_selected", _rows.Count)
            : LanguageCatalog.Format("preview.footer.partial_selected", selectedCount);
        ApplySelectedButton.Content = selectedCount == 0
            ? LanguageCatalog.Get("preview.button.apply")
            : LanguageCatalog.Format("preview.button.apply_count", selectedCount);
    }

    /// <summary>
    /// Defaults are set first and only OrganizeLibrary overrides them, hiding the problem column
    /// and widening the suggested one.
    /// </summary>
    private void ConfigureColumns(RepairActionType actionType)
    {
        FileColumn.Header = LanguageCatalog.Get("preview.column.file");
        TypeColumn.Header = LanguageCatalog.Get("preview.column.problem");
        CurrentColumn.Header = LanguageCatalog.Get("preview.column.current");
        SuggestedColumn.Header = LanguageCatalog.Get("preview.column.suggested");
        TypeColumn.Visibility = Visibility.Visible;
        FileColumn.Width = new DataGridLength(1.35, DataGridLengthUnitType.Star);
        CurrentColumn.Width = new DataGridLength(1.6, DataGridLengthUnitType.Star);
        SuggestedColumn.Width = new DataGridLength(1.6, DataGridLengthUnitType.Star);

        if (actionType != RepairActionType.OrganizeLibrary)
        {
            return;
        }

        FileColumn.Header = LanguageCatalog.Get("preview.column.current_name");
        CurrentColumn.Header = LanguageCatalog.Get("preview.column.location");
        TypeColumn.Visibility = Visibility.Collapsed;
        FileColumn.Width = new DataGridLength(1.55, DataGridLengthUnitType.Star);
        CurrentColumn.Width = new DataGridLength(1.35, DataGridLengthUnitType.Star);
        SuggestedColumn.Width = new DataGridLength(1.85, DataGridLengthUnitType.Star);
    }
}
