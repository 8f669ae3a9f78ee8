/*
 * Lets the user pick one CUE album candidate, choose an output folder and preview the resulting
 * split plan before confirming. The constructor fills the album list, preselects the first Ready
 * candidate and builds an initial plan. Each album change, folder pick or folder edit goes through
 * RefreshCurrentPlan, which rebuilds the plan and refills the track grid, status texts and button
 * states. A re-entrancy flag keeps the refresh from recursing when it writes the folder box
 * itself. Confirming rebuilds the plan from the current folder text and returns it through
 * SelectedPlan with a true dialog result, while closing or cancelling returns false.
 */
using System.Collections.ObjectModel;
using System.IO;
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using MusicCleaner.Localization;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Input;

namespace MusicCleaner;

public partial class CueSplitPreviewWindow
{
    private readonly CueSplitPlanBuilder _planBuilder = new();
    private readonly IReadOnlyList<CueAlbumCandidate> _candidates;
    /// <summary>
    /// Bound once to TracksGrid in the constructor and then cleared and refilled in place, so the
    /// grid binding never has to be reassigned.
    /// </summary>
    private readonly ObservableCollection<CueSplitTrackPreviewRow> _tracks = [];
    /// <summary>
    /// Set only while RefreshCurrentPlan runs, so the TextChanged raised when the refresh writes
    /// OutputFolderBox.Text does not start a nested refresh.
    /// </summary>
    private bool _isRefreshingPlan;
    private CueSplitPlan? _currentPlan;
    /// <summary>
    /// Cue path of the candidate the current plan was built for; when the selection moves to a
    /// different path (compared case-insensitively) the folder box is reset to the builder's
    /// default.
    /// </summary>
    private string _lastPlanCuePath = string.Empty;

    public CueSplitPreviewWindow(IReadOnlyList<CueAlbumCandidate> candidates)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, cornerRadius: 14);

        _candidates = candidates;
        // Choices are projected in the same order as candidates, which is what lets
        // GetSelectedCandidate use the combo's SelectedIndex directly as an index into
        // _candidates.
        AlbumComboBox.ItemsSource = candidates.Select(CueAlbumChoice.FromCandidate).ToList();
        AlbumComboBox.SelectedIndex = ResolveInitialSelectionIndex(candidates);
        TracksGrid.ItemsSource = _tracks;

        ApplyLocalizedText();
        // Builds the first plan so the preview is filled as soon as the window opens.
        RefreshCurrentPlan();
    }

    /// <summary>
    /// Stays null unless the split is confirmed with an executable plan.
    /// </summary>
    public CueSplitPlan? SelectedPlan { get; private set; }

    private void ApplyLocalizedText()
    {
        Title = LanguageCatalog.Get("cue.window.title");
        SummaryText.Text = BuildSummaryText();
        AlbumLabelText.Text = LanguageCatalog.Get("cue.window.album.label");
        OutputLabelText.Text = LanguageCatalog.Get("cue.window.output.label");
        BrowseButton.Content = LanguageCatalog.Get("cue.window.output.browse");
        SafetyText.Text = LanguageCatalog.Get("cue.window.safety");
        TracksLabelText.Text = LanguageCatalog.Get("cue.window.tracks.label");
        CancelButton.Content = LanguageCatalog.Get("dialog.button.cancel");
        SplitButton.Content = LanguageCatalog.Get("cue.window.start");
        TrackNumberColumn.Header = LanguageCatalog.Get("cue.window.column.track");
        TrackTitleColumn.Header = LanguageCatalog.Get("cue.window.column.title");
        TrackArtistColumn.Header = LanguageCatalog.Get("cue.window.column.artist");
        TrackStartColumn.Header = LanguageCatalog.Get("cue.window.column.start");
        TrackDurationColumn.Header = LanguageCatalog.Get("cue.window.column.length");
        TrackOutputColumn.Header = LanguageCatalog.Get("cue.window.column.output");
    }

    private void AlbumComboBox_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        RefreshCurrentPlan();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = LanguageCatalog.Get("cue.window.output.dialog_title")
        };

        if (dialog.ShowDialog() != true)
        {
            return;
        }

        OutputFolderBox.Text = dialog.FolderName;
        RefreshCurrentPlan();
    }

    private void OutputFolderBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (_isRefreshingPlan)
        {
            return;
        }

        RefreshCurrentPlan();
    }

    private void SplitButton_Click(object sender, RoutedEventArgs e)
    {
        if (_currentPlan is null)
        {
            return;
        }

        if (string.IsNullOrWhiteSpace(OutputFolderBox.Text))
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("cue.window.output.required"),
                Title,
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        var candidate = GetSelectedCandidate();
        if (candidate is null)
        {
            return;
        }

        // The plan is rebuilt from the trimmed text at click time instead of reusing _currentPlan,
        // and is still refused when it cannot execute.
        var plan = _planBuilder.Build(candidate, OutputFolderBox.Text.Trim());
        if (!plan.CanExecute)
        {
            AppMessageBox.Show(
                this,
                LanguageCatalog.Get("cue.window.unavailable.body"),
                LanguageCatalog.Get("cue.window.unavailable.title"),
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        SelectedPlan = plan;
        DialogResult = true;
        Close();
    }

    private void RefreshCurrentPlan()
    {
        if (_isRefreshingPlan)
        {
            return;
        }

        // Reset in the finally block so an exception from the builder cannot leave refreshes
        // permanently suppressed.
        _isRefreshingPlan = true;
        try
        {
            var candidate = GetSelectedCandidate();
            if (candidate is null)
            {
                _currentPlan = null;
                _tracks.Clear();
                AlbumStatusText.Text = string.Empty;
                SplitButton.IsEnabled = false;
                BrowseButton.IsEnabled = false;
                OutputFolderBox.IsEnabled = false;
                return;
            }

            // An empty box, or a switch to a different cue file, takes the builder's default
            // folder; a folder the user typed for the same album is kept.
            if (string.IsNullOrWhiteSpace(OutputFolderBox.Text) ||
                !string.Equals(_lastPlanCuePath, candidate.CuePath, StringComparison.OrdinalIgnoreCase))
            {
                // The one-argument build is used only to read its default OutputDirectory; the
                // plan actually shown is rebuilt on the next line from the box text.
                OutputFolderBox.Text = _planBuilder.Build(candidate).OutputDirectory;
            }

            _currentPlan = _planBuilder.Build(candidate, OutputFolderBox.Text.Trim());
            _lastPlanCuePath = candidate.CuePath;

            AlbumStatusText.Text = LanguageCatalog.Get(candidate.Status == CueCandidateStatus.Ready
                ? "cue.window.status.ready"
                : "cue.window.status.blocked");

            AlbumMetaText.Text = BuildAlbumMetaText(candidate);
            AlbumPathsText.Text = LanguageCatalog.Format(
                "cue.window.paths",
                candidate.CuePath,
                candidate.AudioPath ?? LanguageCatalog.Get("general.none"),
                _currentPlan.OutputDirectory);
            WarningsText.Text = BuildWarningsText(_currentPlan);

            _tracks.Clear();
            foreach (var track in _currentPlan.Tracks)
            {
                _tracks.Add(CueSplitTrackPreviewRow.FromPlan(track));
            }

            // Editing follows the candidate's status while Split follows the plan, so a Ready
            // album can still have Split disabled when its plan cannot execute.
            var canEdit = candidate.Status == CueCandidateStatus.Ready;
            SplitButton.IsEnabled = _currentPlan.CanExecute;
            BrowseButton.IsEnabled = canEdit;
            OutputFolderBox.IsEnabled = canEdit;
            SafetyText.Text = LanguageCatalog.Get(_currentPlan.CanExecute
                ? "cue.window.safety"
                : "cue.window.safety.blocked");
        }
        finally
        {
            _isRefreshingPlan = false;
        }
    }

    private CueAlbumCandidate? GetSelectedCandidate()
    {
        var index = AlbumComboBox.SelectedIndex;
        // SelectedIndex is -1 when nothing is selected, for example with an empty candidate list,
        // and that case yields null.
        return index < 0 || index >= _candidates.Count ? null : _candidates[index];
    }

    private static string BuildAlbumMetaText(CueAlbumCandidate candidate)
    {
        // Falls back to the cue file name without extension, so "Live.cue" with no title shows as
        // "Live".
        var album = string.IsNullOrWhiteSpace(candidate.AlbumTitle)
            ? Path.GetFileNameWithoutExtension(candidate.CuePath)
            : candidate.AlbumTitle;
        var artist = string.IsNullOrWhiteSpace(candidate.AlbumArtist)
            ? LanguageCatalog.Get("general.missing_artist")
            : candidate.AlbumArtist;
        return LanguageCatalog.Format("cue.window.album.meta", album, artist, candidate.Tracks.Count);
    }

    private static string BuildWarningsText(CueSplitPlan plan)
    {
        // With no warnings only the "none" text is shown, without a title line.
        if (plan.Warnings.Count == 0)
        {
            return LanguageCatalog.Get("cue.window.warnings.none");
        }

        var lines = new List<string>
        {
            LanguageCatalog.Get(plan.CanExecute ? "cue.window.warnings.title.ready" : "cue.window.warnings.title.blocked")
        };

        // At most five warnings are listed; with eight, the text is a title, five lines and a
        // "more" line carrying 3.
        lines.AddRange(plan.Warnings.Take(5).Select(warning => "- " + warning.Message));

        if (plan.Warnings.Count > 5)
        {
            lines.Add(LanguageCatalog.Format("cue.window.warnings.more", plan.Warnings.Count - 5));
        }

        return string.Join(Environment.NewLine, lines);
    }

    private string BuildSummaryText()
    {
        var readyCount = _candidates.Count(candidate => candidate.Status == CueCandidateStatus.Ready);
        // Every candidate that is not Ready counts as blocked, whatever its other status.
        var blockedCount = _candidates.Count - readyCount;
        return LanguageCatalog.Format("cue.window.summary", _candidates.Count, readyCount, blockedCount);
    }

    private static int ResolveInitialSelectionIndex(IReadOnlyList<CueAlbumCandidate> candidates)
    {
        // Prefers the first Ready candidate; otherwise the first entry, and -1 for an empty list,
        // which leaves the combo unselected and makes RefreshCurrentPlan disable the controls.
        for (var index = 0; index < candidates.Count; index++)
        {
            if (candidates[index].Status == CueCandidateStatus.Ready)
            {
                return index;
            }
        }

        return candidates.Count > 0 ? 0 : -1;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            // Limited to the left button because DragMove throws unless the primary mouse button
            // is pressed.
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // The title-bar close reports the same false result as Cancel, so SelectedPlan stays null.
        DialogResult = false;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Holds only the localized text shown in the album combo.
    /// </summary>
    private sealed record CueAlbumChoice(string DisplayName)
    {
        public static CueAlbumChoice FromCandidate(CueAlbumCandidate candidate)
        {
            var album = string.IsNullOrWhiteSpace(candidate.AlbumTitle)
                ? Path.GetFileNameWithoutExtension(candidate.CuePath)
                : candidate.AlbumTitle;
            var artist = string.IsNullOrWhiteSpace(candidate.AlbumArtist)
                ? LanguageCatalog.Get("general.missing_artist")
                : candidate.AlbumArtist;

            // The status key selects a ready or blocked wording for the same album and artist
            // arguments.
            var statusKey = candidate.Status == CueCandidateStatus.Ready
                ? "cue.window.album.choice.ready"
                : "cue.window.album.choice.blocked";

            return new CueAlbumChoice(
                LanguageCatalog.Format(statusKey, album, artist));
        }
    }

    private sealed record CueSplitTrackPreviewRow(
        int Number,
        string Title,
        string Artist,
        string StartTimeText,
        string DurationText,
        string OutputFileName)
    {
        /// <summary>
        /// A missing duration is shown with the localized "unknown" text instead of a time.
        /// </summary>
        public static CueSplitTrackPreviewRow FromPlan(CueSplitTrackPlan plan)
        {
            return new CueSplitTrackPreviewRow(
                plan.Number,
                plan.Title,
                plan.Artist,
                FormatTime(plan.StartTime),
                plan.Duration.HasValue ? FormatTime(plan.Duration.Value) : LanguageCatalog.Get("cue.window.duration.unknown"),
                plan.OutputFileName);
        }

        /// <summary>
        /// Hours appear only from one hour up: 1:02:03 becomes "01:02:03", while 4:05 becomes
        /// "04:05".
        /// </summary>
        private static string FormatTime(TimeSpan time)
        {
            return time.TotalHours >= 1
                ? time.ToString(@"hh\:mm\:ss")
                : time.ToString(@"mm\:ss");
        }
    }
}
