/*
 * Shows the outcome of a repair run in a self-bound window, one entry per track. The constructor
 * groups the incoming rows into tracks by path, ignoring case. Each track group merges its rows'
 * texts and picks display values from its last row, and on request splits its rows into per-action
 * groups. Changing SelectedGroup raises change notifications for every property derived from it.
 * Localized labels come from LanguageCatalog, and opening a file location is handed to a
 * caller-supplied callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Input;
using System.Linq;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class RepairResultDialog : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Callback from the caller for opening a path; when none was passed, the open-location button
    /// does nothing.
    /// </summary>
    private readonly System.Action<string> _openFileLocation;
    /// <summary>
    /// Built once in the constructor and also used as the list's ItemsSource, so the list and the
    /// selection refer to the same group objects.
    /// </summary>
    private readonly IReadOnlyList<RepairResultTrackGroup> _trackGroups;
    private RepairResultTrackGroup? _selectedGroup;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Each label is looked up again on every read and raises no change notification, so bindings
    /// pick it up when they are first evaluated.
    /// </summary>
    public string OpenLocationButtonText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.open_location");
    public string ActionsHeaderText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.actions");
    public string FileLocationLabelText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.file_location");
    public string PreviousLocationLabelText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.previous_location");
    public string DetailsHeaderText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.details");
    public string DetailFieldHeaderText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.detail.field");
    public string DetailBeforeHeaderText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.detail.before");
    public string DetailAfterHeaderText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.detail.after");
    public string DetailFileNameText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.detail.file_name");
    public string DetailFolderText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.detail.folder");
    public string OnlineMatchTitleText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.online_match.title");
    public string OnlineMatchBodyText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.online_match.body");
    public string OnlineMatchSourceLabelText => MusicCleaner.Localization.LanguageCatalog.Get("repair.result.online_match.source");

    public RepairResultTrackGroup? SelectedGroup
    {
        get => _selectedGroup;
        set
        {
            // Record equality compares the Rows reference, so reselecting the same group raises no
            // notifications.
            if (Equals(_selectedGroup, value))
            {
                return;
            }

            _selectedGroup = value;
            // Every property below is computed from SelectedGroup and has no setter of its own, so
            // each must be raised here or the view keeps showing the previous track.
            OnPropertyChanged(nameof(SelectedGroup));
            OnPropertyChanged(nameof(CurrentRow));
            OnPropertyChanged(nameof(VisibleActionRows));
            OnPropertyChanged(nameof(VisibleActionGroups));
            OnPropertyChanged(nameof(HasComparisonSection));
            OnPropertyChanged(nameof(HasOnlineMatchSection));
        }
    }

    public bool IsSingleTrackMode { get; }

    public ActionRow? CurrentRow => SelectedGroup?.DisplayRow;

    public IReadOnlyList<ActionRow> VisibleActionRows => SelectedGroup?.Rows ?? Array.Empty<ActionRow>();

    public IReadOnlyList<RepairResultActionGroup> VisibleActionGroups => SelectedGroup?.ActionGroups ?? Array.Empty<RepairResultActionGroup>();

    /// <summary>
    /// True only when the selected track has exactly one row, so a track with two rows hides this
    /// section even if its last row has comparisons.
    /// </summary>
    public bool HasComparisonSection => (CurrentRow?.HasDetailComparisons ?? false) && VisibleActionRows.Count == 1;

    public bool HasOnlineMatchSection => (CurrentRow?.HasOnlineMatchSuggestion ?? false) && VisibleActionRows.Count == 1;

    public RepairResultDialog(
        string title,
        string summary,
        IReadOnlyList<ActionRow> rows,
        System.Action<string>? openFileLocation = null)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14);
        _openFileLocation = openFileLocation;
        _trackGroups = BuildTrackGroups(rows);
        // Zero or one track hides the track list, and the details area then shows the only group,
        // or nothing when there are no rows. Set before DataContext: the property raises no change
        // notification, so the bindings must read it on first evaluation.
        IsSingleTrackMode = _trackGroups.Count <= 1;
        DataContext = this;
        Title = title;
        SummaryText.Text = summary;
        ResultHintText.Text = MusicCleaner.Localization.LanguageCatalog.Get("result.dialog.hint");
        DoneButton.Content = MusicCleaner.Localization.LanguageCatalog.Get("result.dialog.done");
        ResultsList.ItemsSource = _trackGroups;
        // Assigned after DataContext so that the change notifications reach the bindings; with no
        // rows this stays null and the details area is empty.
        SelectedGroup = _trackGroups.FirstOrDefault();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Reports a true dialog result to whoever opened the window.
        DialogResult = true;
        Close();
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove needs the left button held down, so other buttons are ignored.
        if (e.ChangedButton != MouseButton.Left)
        {
            return;
        }

        DragMove();
    }

    private void OpenLocationButton_Click(object sender, RoutedEventArgs e)
    {
        // The path comes from the clicked element's Tag; a missing, non-string or blank tag is
        // ignored.
        if (sender is not FrameworkElement element ||
            element.Tag is not string location ||
            string.IsNullOrWhiteSpace(location))
        {
            return;
        }

        _openFileLocation?.Invoke(location);
    }

    private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>
    /// GroupBy keeps the order in which keys first appear and the row order within each key, so
    /// each group's last row is its latest. For example, rows for "C:\a.mp3" and then "c:\A.mp3"
    /// form one group of two rows.
    /// </summary>
    internal static IReadOnlyList<RepairResultTrackGroup> BuildTrackGroups(IReadOnlyList<ActionRow> rows)
        => rows
            .GroupBy(GetTrackGroupKey, StringComparer.OrdinalIgnoreCase)
            .Select(group => new RepairResultTrackGroup(group.ToList()))
            .ToList();

    /// <summary>
    /// Prefers the original path, then the current display path, then the final one, so rows for a
    /// renamed file stay under the file's original path.
    /// </summary>
    private static string GetTrackGroupKey(ActionRow row)
    {
        if (!string.IsNullOrWhiteSpace(row.OriginalFilePath))
        {
            return row.OriginalFilePath!;
        }

        if (!string.IsNullOrWhiteSpace(row.CurrentDisplayPath))
        {
            return row.CurrentDisplayPath!;
        }

        return row.FinalDisplayPath;
    }
}

public sealed record RepairResultTrackGroup(IReadOnlyList<ActionRow> Rows)
{
    /// <summary>
    /// Never empty when built by BuildTrackGroups, because GroupBy creates no empty groups.
    /// </summary>
    public ActionRow DisplayRow => Rows.Last();
    /// <summary>
    /// Rebuilt on every read; the groups are not cached.
    /// </summary>
    public IReadOnlyList<RepairResultActionGroup> ActionGroups => BuildActionGroups();
    public string FileName => DisplayRow.FileName;
    public string Status => DisplayRow.Status;
    /// <summary>
    /// Joins distinct, non-blank summaries on separate lines in first-seen order; for example
    /// "Renamed", "Renamed", "Tagged" gives two lines.
    /// </summary>
    public string Summary => string.Join(
        Environment.NewLine,
        Rows
            .Select(row => row.Summary)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct());
    public string DetailNote => string.Join(
        Environment.NewLine,
        Rows
            .Select(row => row.DetailNote)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Distinct());
    public bool HasDetailNote => !string.IsNullOrWhiteSpace(DetailNote);
    /// <summary>
    /// Takes the cover from the latest row that has one, even if later rows have none.
    /// </summary>
    public System.Windows.Media.ImageSource? CoverImage
        => Rows.LastOrDefault(row => row.CoverImage is not null)?.CoverImage;

    /// <summary>
    /// Joins the non-blank parts with " | ", so a blank summary yields, for example, "a.mp3 |
    /// Fixed".
    /// </summary>
    public override string ToString()
        => string.Join(" | ", new[] { FileName, Status, Summary }.Where(value => !string.IsNullOrWhiteSpace(value)));

    private IReadOnlyList<RepairResultActionGroup> BuildActionGroups()
        => Rows
            .GroupBy(GetActionGroupKey)
            .Select(group => RepairResultActionGroup.Create(group.ToList()))
            .ToList();

    /// <summary>
    /// Uses the action type's name when it is set, then the label, then the summary; the default
    /// comparer makes this grouping case-sensitive.
    /// </summary>
    private static string GetActionGroupKey(ActionRow row)
    {
        if (row.ActionType.HasValue)
        {
            return row.ActionType.Value.ToString();
        }

        if (!string.IsNullOrWhiteSpace(row.ActionLabel))
        {
            return row.ActionLabel;
        }

        return row.Summary;
    }
}

public sealed record RepairResultActionGroup(
    string ActionLabel,
    string Summary,
    string DetailNote,
    IReadOnlyList<ActionRowDetailComparison> LocationComparisons)
{
    public bool HasDetailNote => !string.IsNullOrWhiteSpace(DetailNote);
    public bool HasLocationComparisons => LocationComparisons.Count > 0;

    /// <summary>
    /// The label comes from the last row. Summaries and notes are merged the same way as for track
    /// groups, and location comparisons from all rows are flattened, with duplicates removed by
    /// that type's default equality.
    /// </summary>
    public static RepairResultActionGroup Create(IReadOnlyList<ActionRow> rows) =>
        new(
            rows.Last().ActionLabel,
            string.Join(
                Environment.NewLine,
                rows
                    .Select(row => row.Summary)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct()),
            string.Join(
                Environment.NewLine,
                rows
                    .Select(row => row.DetailNote)
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Distinct()),
            rows
                .SelectMany(row => row.LocationComparisons)
                .Distinct()
                .ToList());
}
