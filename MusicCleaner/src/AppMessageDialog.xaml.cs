/*
 * Shows a themed replacement for a standard message box: the constructor fills the title, message
 * body, icon badge and button labels, and the caller reads Result after the window closes. The
 * body uses one of two layouts. The generic layout lists paragraphs separated by blank lines and
 * turns a short trailing key: value line into a badge. The refresh-online confirmation layout is
 * chosen when the title matches that localized title. Each button handler maps the stored
 * MessageBoxButton set to a MessageBoxResult, and only the primary button also sets DialogResult
 * to true.
 */
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class AppMessageDialog : Window
{
    /// <summary>
    /// Remembers the button set so the click handlers can translate which button was pressed into a
    /// MessageBoxResult.
    /// </summary>
    private readonly MessageBoxButton _button;

    public AppMessageDialog(string message, string title, MessageBoxButton button, MessageBoxImage icon)
    {
        // Must run first, because every later step writes to named elements defined in the XAML.
        InitializeComponent();
        BorderlessWindowMaximizeHelper.Attach(this, 14d);

        _button = button;
        Title = title;
        TitleBarText.Text = title;
        MainMessageTitleText.Text = title;
        BindMessage(title, message);
        ConfigureIcon(icon);
        ConfigureButtons(button);
    }

    /// <summary>
    /// Stays MessageBoxResult.None, the enum default, if the window is closed without any of the
    /// three click handlers running.
    /// </summary>
    public MessageBoxResult Result { get; private set; }

    private void TitleBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // The title-bar close acts as the negative choice: Cancel where a Cancel exists, No for
        // YesNo, and OK for an OK-only dialog.
        Result = _button switch
        {
            MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
            MessageBoxButton.YesNo => MessageBoxResult.No,
            MessageBoxButton.YesNoCancel => MessageBoxResult.Cancel,
            _ => MessageBoxResult.OK
        };

        Close();
    }

    private void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        Result = _button switch
        {
            MessageBoxButton.OKCancel => MessageBoxResult.OK,
            MessageBoxButton.YesNo => MessageBoxResult.Yes,
            MessageBoxButton.YesNoCancel => MessageBoxResult.Yes,
            _ => MessageBoxResult.OK
        };

        // Only the primary path sets DialogResult, so ShowDialog reports true just for it; the
        // secondary and close paths leave it unset.
        DialogResult = true;
        Close();
    }

    private void SecondaryButton_Click(object sender, RoutedEventArgs e)
    {
        // For YesNoCancel the secondary button means No, so Cancel can only come from the close
        // button; an OK-only dialog hides this button but would map it to Cancel.
        Result = _button switch
        {
            MessageBoxButton.OKCancel => MessageBoxResult.Cancel,
            MessageBoxButton.YesNo => MessageBoxResult.No,
            MessageBoxButton.YesNoCancel => MessageBoxResult.No,
            _ => MessageBoxResult.Cancel
        };

        Close();
    }

    private void ConfigureButtons(MessageBoxButton button)
    {
        switch (button)
        {
            // YesNo is labelled continue and cancel rather than yes and no, while the handlers
            // still report Yes and No.
            case MessageBoxButton.YesNo:
                PrimaryButton.Content = LanguageCatalog.Get("dialog.button.continue");
                SecondaryButton.Content = LanguageCatalog.Get("dialog.button.cancel");
                SecondaryButton.Visibility = Visibility.Visible;
                break;
            case MessageBoxButton.OKCancel:
                PrimaryButton.Content = LanguageCatalog.Get("dialog.button.ok");
                SecondaryButton.Content = LanguageCatalog.Get("dialog.button.cancel");
                SecondaryButton.Visibility = Visibility.Visible;
                break;
            case MessageBoxButton.YesNoCancel:
                PrimaryButton.Content = LanguageCatalog.Get("dialog.button.yes");
                SecondaryButton.Content = LanguageCatalog.Get("dialog.button.no");
                SecondaryButton.Visibility = Visibility.Visible;
                break;
            default:
                PrimaryButton.Content = LanguageCatalog.Get("dialog.button.ok");
                // OK-only and any other value show just the primary button.
                SecondaryButton.Visibility = Visibility.Collapsed;
                break;
        }
    }

    private void BindMessage(string title, string message)
    {
        // The specialised layout replaces the generic one entirely, and the message text is then
        // used only for its track count.
        if (TryBindRefreshOnlineMessage(title, message))
        {
            GenericMessagePanel.Visibility = Visibility.Collapsed;
            RefreshConfirmPanel.Visibility = Visibility.Visible;
            return;
        }

        GenericMessagePanel.Visibility = Visibility.Visible;
        RefreshConfirmPanel.Visibility = Visibility.Collapsed;

        // Null becomes empty and CRLF becomes LF, so a blank line is always the two-character
        // separator used below.
        var normalized = (message ?? string.Empty).Replace("\r\n", "\n");
        // Entries are trimmed and empty ones dropped, so runs of several blank lines do not
        // produce empty paragraphs.
        var sections = normalized
            .Split(["\n\n"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        string? meta = null;

        // A meta line is taken only when at least one paragraph remains above it. For example,
        // "Done.\n\nFiles: 12" gives one paragraph plus the badge "Files: 12", while "Files: 12"
        // alone stays body text.
        if (sections.Count > 1)
        {
            var possibleMeta = sections[^1];
            if (LooksLikeMetaLine(possibleMeta))
            {
                meta = possibleMeta;
                sections.RemoveAt(sections.Count - 1);
            }
        }

        if (sections.Count == 0 && !string.IsNullOrWhiteSpace(normalized))
        {
            sections.Add(normalized.Trim());
        }

        MessageParagraphs.ItemsSource = sections;

        if (string.IsNullOrWhiteSpace(meta))
        {
            MessageMetaBadge.Visibility = Visibility.Collapsed;
            MessageMetaText.Text = string.Empty;
            return;
        }

        MessageMetaText.Text = meta;
        MessageMetaBadge.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Accepts a single line whose colon is neither its first nor its last character: "Files: 12"
    /// passes, but ":12" and "Files:" do not.
    /// </summary>
    private static bool LooksLikeMetaLine(string section)
    {
        if (string.IsNullOrWhiteSpace(section))
        {
            return false;
        }

        if (section.Contains('\n'))
        {
            return false;
        }

        var separatorIndex = section.IndexOf(':');
        if (separatorIndex <= 0 || separatorIndex >= section.Length - 1)
        {
            return false;
        }

        // Keep one short key: value line at the bottom, otherwise treat as body text.
        return section.Length <= 48;
    }

    /// <summary>
    /// Recognises the refresh confirmation by exact ordinal equality between the title and the
    /// current localized title, so callers must pass that same catalog string in the same language.
    /// </summary>
    private bool TryBindRefreshOnlineMessage(string title, string message)
    {
        if (!string.Equals(
                title,
                LanguageCatalog.Get("dialog.refresh_online.confirm.title"),
                StringComparison.Ordinal))
        {
            return false;
        }

        RefreshIntroText.Text = LanguageCatalog.Get("dialog.refresh_online.confirm.intro");
        RefreshFieldsTitleText.Text = LanguageCatalog.Get("dialog.refresh_online.confirm.fields_title");
        RefreshBackupText.Text = LanguageCatalog.Get("dialog.refresh_online.confirm.backup");
        // The listed field names are fixed here and do not depend on the message text.
        RefreshFieldList.ItemsSource = new[]
        {
            LanguageCatalog.Get("field.title"),
            LanguageCatalog.Get("field.artist"),
            LanguageCatalog.Get("field.album"),
            LanguageCatalog.Get("field.year"),
            LanguageCatalog.Get("field.genre"),
            LanguageCatalog.Get("field.track"),
            LanguageCatalog.Get("field.disc"),
            LanguageCatalog.Get("batch_id3.field.cover")
        };

        var trackCount = ExtractTrailingCount(message);
        RefreshTrackCountText.Text = trackCount.HasValue
            ? LanguageCatalog.Format("dialog.refresh_online.confirm.tracks_count", trackCount.Value)
            : LanguageCatalog.Get("dialog.refresh_online.confirm.tracks_unknown");

        return true;
    }

    /// <summary>
    /// Returns the last run of digits anywhere in the text, so "Refresh 3 of 120 tracks?" gives
    /// 120. A run too large for int fails TryParse and yields null, which shows the unknown-count
    /// text instead.
    /// </summary>
    private static int? ExtractTrailingCount(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        var matches = Regex.Matches(message, @"\d+");
        if (matches.Count == 0)
        {
            return null;
        }

        var raw = matches[^1].Value;
        return int.TryParse(raw, out var count) ? count : null;
    }

    private void ConfigureIcon(MessageBoxImage icon)
    {
        // Starts from the default palette and the "i" glyph. None, Information and any other value
        // keep these, while Error, Question and Warning override them. Hand and Stop share Error's
        // value, and Exclamation shares Warning's.
        var background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EAF1FD"));
        var border = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B8CAE6"));
        var foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2C5FAE"));
        var glyph = "i";

        switch (icon)
        {
            case MessageBoxImage.Error:
                background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F6EBEE"));
                border = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#D6C4CB"));
                foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B5860"));
                glyph = "!";
                break;
            case MessageBoxImage.Question:
                background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E3EDFB"));
                border = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B8CAE6"));
                foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2C5FAE"));
                glyph = "?"; 
                break;
            case MessageBoxImage.Warning:
                background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EEF3FA"));
                border = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#B8CAE6"));
                foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2C5FAE"));
                glyph = "!";
                break;
        }

        IconBadge.Background = background;
        IconBadge.BorderBrush = border;
        IconGlyphText.Foreground = foreground;
        IconGlyphText.Text = glyph;
    }
}
