/*
 * A license window that shows an entry form or, when the given snapshot is activated, a read-only
 * view that offers deactivation. The activated flag is fixed at construction and decides both the
 * localized texts and whether the fields are locked. After ShowDialog returns true, callers read
 * SelectedAction, Email and LicenseKey.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MusicCleaner.Infrastructure.Licensing;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class ActivationDialog : Window
{
    /// <summary>
    /// Captured once, so the dialog never switches mode while it is open.
    /// </summary>
    private readonly bool _isActivated;

    public ActivationDialog(LicenseSnapshot? licenseSnapshot = null)
    {
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14d);
        // A null snapshot counts as not activated and opens the entry form.
        _isActivated = licenseSnapshot?.IsActivated == true;
        // Must run after _isActivated is set, because every text key is chosen by that flag.
        ApplyLocalizedText();
        EmailTextBox.Text = licenseSnapshot?.LicensedEmail ?? string.Empty;
        LicenseKeyTextBox.Text = licenseSnapshot?.LicenseKey ?? string.Empty;
        ApplyActivationState();
    }

    /// <summary>
    /// Trimmed on each read, so validation and callers see the same value.
    /// </summary>
    public string Email => EmailTextBox.Text.Trim();

    public string LicenseKey => LicenseKeyTextBox.Text.Trim();

    /// <summary>
    /// Meaningful only when DialogResult is true; otherwise it keeps the enum default.
    /// </summary>
    public ActivationDialogAction SelectedAction { get; private set; }

    private void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        // In activated mode the main button deactivates, and the read-only fields are not
        // validated.
        if (_isActivated)
        {
            SelectedAction = ActivationDialogAction.Deactivate;
            DialogResult = true;
            return;
        }

        // Not setting DialogResult keeps the window open, so the user can correct the fields next
        // to the red hint.
        if (string.IsNullOrWhiteSpace(Email) || string.IsNullOrWhiteSpace(LicenseKey))
        {
            HintText.Text = LanguageCatalog.Get("activation.hint.missing_fields");
            HintText.Foreground = Brushes.IndianRed;
            return;
        }

        SelectedAction = ActivationDialogAction.Activate;
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    /// <summary>
    /// Lets the user drag the window by its title bar with the left button.
    /// </summary>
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

    private void ApplyLocalizedText()
    {
        Title = _isActivated
            ? LanguageCatalog.Get("activation.activated.window_title")
            : LanguageCatalog.Get("activation.window_title");
        DialogHeadingText.Text = _isActivated
            ? LanguageCatalog.Get("activation.activated.heading")
            : LanguageCatalog.Get("activation.heading");
        DialogIntroText.Text = _isActivated
            ? LanguageCatalog.Get("activation.activated.intro")
            : LanguageCatalog.Get("activation.intro");

        StatusTitleText.Text = _isActivated
            ? LanguageCatalog.Get("activation.status.active")
            : LanguageCatalog.Get("activation.status.ready");
        StatusDetailText.Text = _isActivated
            ? LanguageCatalog.Get("activation.status.active_detail")
            : LanguageCatalog.Get("activation.status.ready_detail");

        FormTitleText.Text = _isActivated
            ? LanguageCatalog.Get("activation.details.title")
            : LanguageCatalog.Get("activation.form.title");
        EmailLabelText.Text = LanguageCatalog.Get("activation.email");
        LicenseKeyLabelText.Text = LanguageCatalog.Get("activation.license_key");
        HintText.Text = _isActivated
            ? LanguageCatalog.Get("activation.hint.activated")
            : LanguageCatalog.Get("activation.hint.default");

        CancelActionButton.Content = _isActivated
            ? LanguageCatalog.Get("activation.close")
            : LanguageCatalog.Get("activation.cancel");
        ActivateActionButton.Content = _isActivated
            ? LanguageCatalog.Get("activation.deactivate")
            : LanguageCatalog.Get("activation.activate");
    }

    /// <summary>
    /// The fields are locked only in activated mode; the grey backgrounds and the secondary button
    /// style are applied only there.
    /// </summary>
    private void ApplyActivationState()
    {
        EmailTextBox.IsReadOnly = _isActivated;
        LicenseKeyTextBox.IsReadOnly = _isActivated;

        if (!_isActivated)
        {
            return;
        }

        EmailTextBox.Background = Brushes.WhiteSmoke;
        LicenseKeyTextBox.Background = Brushes.WhiteSmoke;
        ActivateActionButton.Style = (Style)FindResource("CompactSecondaryActionButtonStyle");
        ActivateActionButton.Width = 150;
    }
}
