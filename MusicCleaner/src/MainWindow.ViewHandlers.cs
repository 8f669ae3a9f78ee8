using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MusicCleaner.Core.Workflow;
using MusicCleaner.Localization;

namespace MusicCleaner;

/// <summary>
/// Handlers of the MainWindow.xaml controls that no other piece serves: the borderless window's
/// chrome, the main menu, step navigation, the licence buttons, the library footer and the queue
/// card. Each one hands over to the method that already does the job.
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// After the main menu closes, import clicks are ignored for this long, so the click that
    /// dismissed the menu does not also press the import button under it.
    /// </summary>
    private static readonly TimeSpan MainMenuDismissalClickGuard = TimeSpan.FromMilliseconds(300);

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // The window has no system frame, so its title bar drags it and a double click toggles
        // maximise, as on a framed window.
        if (e.ClickCount == 2)
        {
            ToggleWindowState();
            return;
        }

        DragMove();
    }

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        WindowState = WindowState.Minimized;
    }

    private void MaxRestoreButton_Click(object sender, RoutedEventArgs e)
    {
        ToggleWindowState();
    }

    private void CloseWindowButton_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void MainWindow_StateChanged(object? sender, EventArgs e)
    {
        UpdateWindowControlButtons();
    }

    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        RefreshResponsiveLayoutAfterCurrentRender();
    }

    private void MainMenuButton_Click(object sender, RoutedEventArgs e)
    {
        // Opened in code, so the menu is placed under the button rather than at the pointer.
        MainMenu.PlacementTarget = MainMenuButton;
        MainMenu.IsOpen = true;
    }

    private void MainMenu_Closed(object sender, RoutedEventArgs e)
    {
        _ignoreImportClicksUntilUtc = DateTime.UtcNow + MainMenuDismissalClickGuard;
    }

    private void MenuImportFolderItem_Click(object sender, RoutedEventArgs e)
    {
        RunMainMenuImportCommand(ImportFolderButton_Click, e);
    }

    private void MenuImportFilesItem_Click(object sender, RoutedEventArgs e)
    {
        RunMainMenuImportCommand(ImportFilesButton_Click, e);
    }

    private void MenuScanComputerItem_Click(object sender, RoutedEventArgs e)
    {
        RunMainMenuImportCommand(AutoScanButton_Click, e);
    }

    /// <summary>
    /// A menu item's click is raised after the menu has closed, so the dismissal guard is lifted
    /// for it. The import handlers return at their first await, after their modal dialog, so the
    /// in-progress flag covers the dialog part of the import.
    /// </summary>
    private void RunMainMenuImportCommand(RoutedEventHandler importHandler, RoutedEventArgs e)
    {
        if (_mainMenuImportCommandInProgress)
        {
            return;
        }

        _mainMenuImportCommandInProgress = true;
        try
        {
            _ignoreImportClicksUntilUtc = DateTime.MinValue;
            importHandler(this, e);
        }
        finally
        {
            _mainMenuImportCommandInProgress = false;
        }
    }

    private void MenuHomeItem_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(_licenseSnapshot.HomeUrl);
    }

    private void MenuBuyNowItem_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(BuyNowUrl);
    }

    private void MenuUserManualItem_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(UserManualUrl);
    }

    private void MenuProductPageItem_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(_licenseSnapshot.ProductPageUrl);
    }

    private void MenuSupportItem_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(_licenseSnapshot.SupportUrl);
    }

    private void MenuOpenLogsItem_Click(object sender, RoutedEventArgs e)
    {
        OpenLogsFolder("main_menu");
    }

    private void MenuAboutItem_Click(object sender, RoutedEventArgs e)
    {
        AppMessageBox.Show(
            this,
            LanguageCatalog.Format("window.version", DisplayVersion),
            LanguageCatalog.Get("window.brand"),
            MessageBoxButton.OK,
            MessageBoxImage.Information);
    }

    /// <summary>
    /// Once activated, the upgrade button reads "support" (UpdateLicenseUi) and leads there.
    /// </summary>
    private void UpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl(_licenseSnapshot.IsActivated ? _licenseSnapshot.SupportUrl : _licenseSnapshot.PurchaseUrl);
    }

    /// <summary>
    /// Also the main menu's "enter licence key"; the same dialog deactivates an active licence.
    /// </summary>
    private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
    {
        await ShowActivationDialogAsync();
    }

    private void ScanStepButton_Click(object sender, RoutedEventArgs e)
    {
        ShowStep(AppStep.Scan);
    }

    private void FixStepButton_Click(object sender, RoutedEventArgs e)
    {
        ShowStep(AppStep.Fix);
    }

    private void ResultsStepButton_Click(object sender, RoutedEventArgs e)
    {
        ShowStep(AppStep.Results);
    }

    /// <summary>
    /// Both footer buttons share this handler; UpdateLibraryFooterDisplay puts the action they
    /// currently stand for in their Tag.
    /// </summary>
    private void LibraryFooterActionButton_Click(object sender, RoutedEventArgs e)
    {
        switch ((sender as Button)?.Tag as string)
        {
            case FooterActionSelectAll:
                LibrarySelectAllButton_Click(sender, e);
                break;
            case FooterActionClearSelection:
                LibraryClearSelectionButton_Click(sender, e);
                break;
            case FooterActionOpenLocation:
                OpenSelectedTrackFolderMenuItem_Click(sender, e);
                break;
            case FooterActionRepairSelection:
                LibraryRepairSelectionButton_Click(sender, e);
                break;
        }
    }

    private void DismissLibraryQueueSummaryButton_Click(object sender, RoutedEventArgs e)
    {
        _libraryQueueSummaryAutoCollapseTimer.Stop();
        _libraryQueueSummaryDismissed = true;
        _libraryQueueSummaryManuallyExpanded = false;
        UpdateLibraryQueueSummaryChrome();
    }

    /// <summary>
    /// Serves both collapsed bars (above the library and inline in its header). An expanded card
    /// the user asked for is not collapsed again by the timer.
    /// </summary>
    private void LibraryQueueCollapsedButton_Click(object sender, RoutedEventArgs e)
    {
        _libraryQueueSummaryAutoCollapseTimer.Stop();
        _libraryQueueSummaryDismissed = false;
        _libraryQueueSummaryAutoCollapsed = false;
        _libraryQueueSummaryManuallyExpanded = true;
        UpdateLibraryQueueSummaryChrome();
    }
}
