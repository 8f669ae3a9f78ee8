/*
 * Shows an upgrade offer once the trial has ended and reports which button the user pressed.
 * TrialExpiredDisplayOptions turns prices from a LicenseSnapshot, or from built-in defaults, into
 * display strings. The dialog's constructor keeps those options, builds the XAML elements,
 * attaches the window helper, and then fills every text element from LanguageCatalog and the
 * formatted prices. Each button handler records a TrialExpiredAction and sets DialogResult, which
 * ends the modal loop. The caller reads SelectedAction once the dialog has closed.
 */
using System.Windows;
using System.Windows.Input;
using MusicCleaner.Infrastructure.Licensing;
using MusicCleaner.Localization;

namespace MusicCleaner;

/// <summary>
/// 試用期截止彈窗的價格顯示選項；不依賴 WPF 視窗，可獨立建立。
/// </summary>
public sealed class TrialExpiredDisplayOptions
{
    /// <summary>
    /// These defaults apply to the parameterless dialog; FromSnapshot falls back to the same
    /// values.
    /// </summary>
    public decimal CurrentPrice { get; init; } = 39.95m;
    public decimal OriginalPrice { get; init; } = 59.95m;
    public string Currency { get; init; } = "USD";
    public string CtaText { get; init; } = string.Empty;

    public string CurrentPriceText => FormatPrice(CurrentPrice, Currency);
    public string OriginalPriceText => FormatPrice(OriginalPrice, Currency);
    /// <summary>
    /// Clamped at zero, so a current price above the original shows no saving; with the defaults,
    /// 59.95 - 39.95 gives "$20.00".
    /// </summary>
    public string SavedAmountText => FormatPrice(Math.Max(0m, OriginalPrice - CurrentPrice), Currency);

    /// <summary>
    /// Only a positive snapshot price replaces a default, so zero or negative prices fall back, and
    /// a blank currency becomes USD.
    /// </summary>
    public static TrialExpiredDisplayOptions FromSnapshot(LicenseSnapshot snapshot)
    {
        return new TrialExpiredDisplayOptions
        {
            CurrentPrice = snapshot.UpsellPriceCurrent > 0m ? snapshot.UpsellPriceCurrent : 39.95m,
            OriginalPrice = snapshot.UpsellPriceOriginal > 0m ? snapshot.UpsellPriceOriginal : 59.95m,
            Currency = string.IsNullOrWhiteSpace(snapshot.UpsellPriceCurrency) ? "USD" : snapshot.UpsellPriceCurrency,
            CtaText = snapshot.UpsellCtaText
        };
    }

    /// <summary>
    /// Invariant culture always gives two decimals with a '.' separator. The currency is trimmed
    /// and matched case-insensitively. JPY truncates, so 1234.9 becomes "JPY 1234". A one-character
    /// symbol such as "€" is joined directly, as in "€39.95". Any other code keeps its own casing,
    /// so "cad" becomes "cad 39.95".
    /// </summary>
    private static string FormatPrice(decimal price, string currency)
    {
        var normalized = string.IsNullOrWhiteSpace(currency) ? "USD" : currency.Trim();
        var amount = price.ToString("0.00", global::System.Globalization.CultureInfo.InvariantCulture);
        return normalized.ToUpperInvariant() switch
        {
            "USD" => $"${amount}",
            "EUR" => $"EUR {amount}",
            "GBP" => $"GBP {amount}",
            "JPY" => $"JPY {decimal.Truncate(price).ToString(global::System.Globalization.CultureInfo.InvariantCulture)}",
            _ when normalized.Length == 1 => $"{normalized}{amount}",
            _ => $"{normalized} {amount}"
        };
    }
}

/// <summary>
/// 試用期截止彈窗：顯示升級優惠，並回傳使用者選擇的動作。
/// </summary>
public partial class TrialExpiredDialog : Window
{
    /// <summary>
    /// Fixed at construction and read only by ApplyLocalizedText.
    /// </summary>
    private readonly TrialExpiredDisplayOptions _displayOptions;

    public TrialExpiredDialog()
        : this(new TrialExpiredDisplayOptions())
    {
    }

    public TrialExpiredDialog(LicenseSnapshot licenseSnapshot)
        : this(TrialExpiredDisplayOptions.FromSnapshot(licenseSnapshot))
    {
    }

    /// <summary>
    /// _displayOptions must be set and InitializeComponent must run before ApplyLocalizedText,
    /// which reads the options and the named XAML elements.
    /// </summary>
    private TrialExpiredDialog(TrialExpiredDisplayOptions displayOptions)
    {
        _displayOptions = displayOptions;
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14);
        ApplyLocalizedText();
    }

    /// <summary>
    /// Stays None if the window closes without going through a button handler, for example through
    /// a system close.
    /// </summary>
    public TrialExpiredAction SelectedAction { get; private set; } = TrialExpiredAction.None;

    private void UpgradeButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TrialExpiredAction.Upgrade;
        // Setting DialogResult closes the window, and WPF allows this only when the window was
        // opened with ShowDialog.
        DialogResult = true;
    }

    private void EnterKeyButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TrialExpiredAction.EnterKey;
        DialogResult = true;
    }

    /// <summary>
    /// Reports the same action and result as the title-bar close button, so callers cannot tell the
    /// two apart.
    /// </summary>
    private void LaterButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TrialExpiredAction.Close;
        DialogResult = false;
    }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        // WPF's DragMove needs the left button to be held down, so other buttons are ignored.
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        SelectedAction = TrialExpiredAction.Close;
        DialogResult = false;
        Close();
    }

    private void ApplyLocalizedText()
    {
        Title = LanguageCatalog.Get("trial_expired.window.title");
        AchievementText.Text = LanguageCatalog.Get("trial_expired.achievement");
        HeadlineText.Text = LanguageCatalog.Get("trial_expired.headline");
        BodyText.Text = LanguageCatalog.Get("trial_expired.body");
        OfferLabelText.Text = LanguageCatalog.Get("trial_expired.offer.label");
        OfferTitleText.Text = LanguageCatalog.Get("trial_expired.offer.title");
        OfferDetailText.Text = LanguageCatalog.Get("trial_expired.offer.detail");
        PriceLabelText.Text = LanguageCatalog.Get("trial_expired.price.label");
        // Prices come preformatted from FormatPrice rather than from the catalog; only the saving
        // sentence wraps its amount in a localized format.
        OriginalPriceText.Text = _displayOptions.OriginalPriceText;
        CurrentPriceText.Text = _displayOptions.CurrentPriceText;
        SaveText.Text = LanguageCatalog.Format("trial_expired.price.save", _displayOptions.SavedAmountText);
        BenefitUnlimitedText.Text = LanguageCatalog.Get("trial_expired.benefit.unlimited");
        BenefitCoverLyricsText.Text = LanguageCatalog.Get("trial_expired.benefit.cover_lyrics");
        BenefitUndoText.Text = LanguageCatalog.Get("trial_expired.benefit.undo");
        TrustText.Text = LanguageCatalog.Get("trial_expired.trust");
        LaterActionButton.Content = LanguageCatalog.Get("trial_expired.later");
        EnterKeyActionButton.Content = LanguageCatalog.Get("trial_expired.enter_key");
        UpgradeActionButton.Content = LanguageCatalog.Get("trial_expired.upgrade");
    }
}
