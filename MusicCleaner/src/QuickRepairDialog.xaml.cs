/*
 * Shows a quick-repair plan split into repair and cleanup lists and reports which action types the
 * user kept. The constructor divides the caller's rows by IsOrganizationAction, hides empty
 * sections and the duplicate note when no duplicate groups exist, and lets a lone section span the
 * layout. Selection lives on the caller's row objects, so SelectedActions reads their current
 * IsSelected values. After closing, the caller checks DialogResult, SelectedActions and
 * OpenDuplicateReviewRequested; only Start with at least one selected action returns true.
 */
using MusicCleaner.Localization;
using MusicCleaner.Core.Models;
using System.Windows;
using System.Windows.Controls;

namespace MusicCleaner;

/// <summary>
/// One plan entry; it raises no change notifications, so code that changes IsSelected must refresh
/// the lists showing it.
/// </summary>
public sealed class QuickRepairPlanRow
{
    public QuickRepairPlanRow(RepairActionType actionType, string label, string description, int count, bool isOrganizationAction, bool isSelected = true)
    {
        ActionType = actionType;
        Label = label;
        Description = description;
        Count = count;
        IsOrganizationAction = isOrganizationAction;
        IsSelected = isSelected;
    }

    public RepairActionType ActionType { get; }
    public string Label { get; }
    public string Description { get; }
    public int Count { get; }
    public bool IsOrganizationAction { get; }
    public bool IsSelected { get; set; }
}

public partial class QuickRepairDialog : Window
{
    /// <summary>
    /// The caller's list, kept as given; the two lists below hold the same row objects.
    /// </summary>
    private readonly IReadOnlyList<QuickRepairPlanRow> _planRows;
    private readonly IReadOnlyList<QuickRepairPlanRow> _repairRows;
    private readonly IReadOnlyList<QuickRepairPlanRow> _cleanupRows;
    /// <summary>
    /// Drives the duplicate note, its column widths and whether duplicate review can be requested.
    /// </summary>
    private readonly int _duplicateGroupCount;

    public QuickRepairDialog(string title, string summary, IReadOnlyList<QuickRepairPlanRow> planRows, int duplicateGroupCount)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14);
        _planRows = planRows;
        _duplicateGroupCount = duplicateGroupCount;
        Title = title;
        SummaryText.Text = summary;
        BackupHintText.Text = LanguageCatalog.Get("quick_repair.dialog.backup_hint");
        PlanTitleText.Text = LanguageCatalog.Get("quick_repair.dialog.plan_title");
        RepairSectionTitleText.Text = LanguageCatalog.Get("quick_repair.dialog.section.repairs.title");
        RepairSectionDescriptionText.Text = LanguageCatalog.Get("quick_repair.dialog.section.repairs.description");
        CleanupSectionTitleText.Text = LanguageCatalog.Get("quick_repair.dialog.section.cleanup.title");
        CleanupSectionDescriptionText.Text = LanguageCatalog.Get("quick_repair.dialog.section.cleanup.description");
        DuplicateNoteTitleText.Text = LanguageCatalog.Get("quick_repair.dialog.section.duplicates.title");
        // A positive count picks the formatted text that includes the number of groups.
        DuplicateNoteDescriptionText.Text = duplicateGroupCount > 0
            ? LanguageCatalog.Format("quick_repair.dialog.section.duplicates.description_found", duplicateGroupCount)
            : LanguageCatalog.Get("quick_repair.dialog.section.duplicates.description");
        ReviewDuplicatesButton.Content = LanguageCatalog.Get("quick_repair.dialog.section.duplicates.button");
        ReviewQueueButton.Content = LanguageCatalog.Get("quick_repair.dialog.select_all");
        CancelActionButton.Content = LanguageCatalog.Get("dialog.button.cancel");
        StartActionButton.Content = LanguageCatalog.Get("quick_repair.dialog.run_selected");

        // The two filters partition planRows, so each row appears in exactly one list.
        _repairRows = _planRows.Where(row => !row.IsOrganizationAction).ToList();
        _cleanupRows = _planRows.Where(row => row.IsOrganizationAction).ToList();

        DuplicateNoteSection.Visibility = duplicateGroupCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Zero widths let the plan sections take the space when there are no duplicates.
        DuplicateNoteGapColumn.Width = duplicateGroupCount > 0 ? new GridLength(18) : new GridLength(0);
        DuplicateNoteColumn.Width = duplicateGroupCount > 0 ? new GridLength(280) : new GridLength(0);
        ReviewDuplicatesButton.Visibility = duplicateGroupCount > 0 ? Visibility.Visible : Visibility.Collapsed;
        RepairPlanSection.Visibility = _repairRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        CleanupPlanSection.Visibility = _cleanupRows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        RepairPlanList.ItemsSource = _repairRows;
        CleanupPlanList.ItemsSource = _cleanupRows;
        UpdateSectionLayout();
    }

    /// <summary>
    /// Rebuilt on every read from the current flags, so it reflects edits made while the dialog was
    /// open.
    /// </summary>
    public IReadOnlyList<RepairActionType> SelectedActions =>
        _planRows.Where(row => row.IsSelected).Select(row => row.ActionType).ToList();

    public bool OpenDuplicateReviewRequested { get; private set; }

    private void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected the dialog stays open and DialogResult is left unset.
        if (SelectedActions.Count == 0)
        {
            AppMessageBox.Show(this, LanguageCatalog.Get("quick_repair.dialog.select_one.body"), LanguageCatalog.Get("quick_repair.dialog.select_one.title"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Selects every row; the explicit refreshes are needed because the rows do not notify the
    /// lists.
    /// </summary>
    private void ReviewOptionsButton_Click(object sender, RoutedEventArgs e)
    {
        foreach (var row in _planRows)
        {
            row.IsSelected = true;
        }

        RepairPlanList.Items.Refresh();
        CleanupPlanList.Items.Refresh();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ReviewDuplicatesButton_Click(object sender, RoutedEventArgs e)
    {
        // Guards the click when no duplicate groups exist, even though the button is then
        // collapsed.
        if (_duplicateGroupCount <= 0)
        {
            return;
        }

        // Closes with false, so the caller tells this apart from cancel only through the flag.
        OpenDuplicateReviewRequested = true;
        DialogResult = false;
        Close();
    }

    private void TitleBar_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// When only one section has rows it is moved to the first column and spans three; with both or
    /// neither, the XAML layout is left as it is.
    /// </summary>
    private void UpdateSectionLayout()
    {
        if (_repairRows.Count > 0 && _cleanupRows.Count == 0)
        {
            Grid.SetColumn(RepairPlanSection, 0);
            Grid.SetColumnSpan(RepairPlanSection, 3);
            return;
        }

        if (_cleanupRows.Count > 0 && _repairRows.Count == 0)
        {
            Grid.SetColumn(CleanupPlanSection, 0);
            Grid.SetColumnSpan(CleanupPlanSection, 3);
        }
    }
}
