/*
 * Holds the bindable properties of one issue row in the main window's library list, plus small
 * records for repair display state, executed repair items and per-track action buttons, and a
 * progress reporter that moves callbacks onto the UI thread. Each settable property compares the
 * incoming value with the stored one and raises PropertyChanged only when it differs, so bound
 * controls refresh only on real changes. Strings are compared ordinally, brushes and images by
 * reference, and flags by value. The metadata text properties have only getters here and raise no
 * notifications from this code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using MusicCleaner.Core.Models;
using MusicCleaner.Localization;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    private sealed partial class IssueRow : INotifyPropertyChanged
    {
        public string Album
        {
            get => _album;
            set
            {
                // The comparison is ordinal, so a case-only edit such as "live" to "Live" still
                // counts as a change and notifies.
                if (string.Equals(_album, value, StringComparison.Ordinal))
                {
                    return;
                }

                _album = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// This and the following text properties have no setter and never call OnPropertyChanged,
        /// so nothing here tells a binding that their values changed.
        /// </summary>
        public string DurationText
        {
            get => _durationText;
        }

        public string AlbumArtist
        {
            get => _albumArtist;
        }

        public string Genre
        {
            get => _genre;
        }

        public string YearText
        {
            get => _yearText;
        }

        public string TrackNumberText
        {
            get => _trackNumberText;
        }

        public string DiscNumberText
        {
            get => _discNumberText;
        }

        public string BitrateText
        {
            get => _bitrateText;
        }

        public string FileSizeText
        {
            get => _fileSizeText;
        }

        public string LyricsText
        {
            get => _lyricsText;
        }

        public string CoverText
        {
            get => _coverText;
        }

        public string ModifiedText
        {
            get => _modifiedText;
        }

        public System.Windows.Media.ImageSource? CoverImage
        {
            get => _coverImage;
            set
            {
                // The check is by reference: the same image instance assigned twice raises
                // nothing, but a new instance with identical pixels does notify.
                if (ReferenceEquals(_coverImage, value))
                {
                    return;
                }

                _coverImage = value;
                OnPropertyChanged();
            }
        }

        public bool IsPreviewPlaying
        {
            get => _isPreviewPlaying;
            set
            {
                if (_isPreviewPlaying == value)
                {
                    return;
                }

                _isPreviewPlaying = value;
                OnPropertyChanged();
                // PreviewTooltip is computed from this flag and has no setter to announce itself.
                // Without this second notification, the tooltip would keep showing the old play or
                // stop text.
                OnPropertyChanged(nameof(PreviewTooltip));
            }
        }

        public bool IsCurrentPreviewTrack
        {
            get => _isCurrentPreviewTrack;
            set
            {
                if (_isCurrentPreviewTrack == value)
                {
                    return;
                }

                _isCurrentPreviewTrack = value;
                OnPropertyChanged();
            }
        }

        public string ProblemBadgeText
        {
            get => _problemBadgeText;
            set
            {
                if (string.Equals(_problemBadgeText, value, StringComparison.Ordinal))
                {
                    return;
                }

                _problemBadgeText = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The text is looked up on every read, so it follows the catalog's current language
        /// whenever a binding re-reads it.
        /// </summary>
        public string PreviewTooltip => LanguageCatalog.Get(IsPreviewPlaying ? "library.preview.stop" : "library.preview.play");

        public System.Windows.Media.Brush ProblemBadgeBackground
        {
            get => _problemBadgeBackground;
            set
            {
                // Brushes are compared by reference, so a new brush of the same colour still
                // triggers a notification.
                if (ReferenceEquals(_problemBadgeBackground, value))
                {
                    return;
                }

                _problemBadgeBackground = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Media.Brush ProblemBadgeBorder
        {
            get => _problemBadgeBorder;
            set
            {
                if (ReferenceEquals(_problemBadgeBorder, value))
                {
                    return;
                }

                _problemBadgeBorder = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Media.Brush ProblemBadgeForeground
        {
            get => _problemBadgeForeground;
            set
            {
                if (ReferenceEquals(_problemBadgeForeground, value))
                {
                    return;
                }

                _problemBadgeForeground = value;
                OnPropertyChanged();
            }
        }

        public string IssueMessage
        {
            get => _issueMessage;
            set
            {
                if (string.Equals(_issueMessage, value, StringComparison.Ordinal))
                {
                    return;
                }

                _issueMessage = value;
                OnPropertyChanged();
            }
        }

        public string LiveStatusText
        {
            get => _liveStatusText;
            set
            {
                if (string.Equals(_liveStatusText, value, StringComparison.Ordinal))
                {
                    return;
                }

                _liveStatusText = value;
                OnPropertyChanged();
            }
        }

        public System.Windows.Media.Brush LiveStatusForeground
        {
            get => _liveStatusForeground;
            set
            {
                if (ReferenceEquals(_liveStatusForeground, value))
                {
                    return;
                }

                _liveStatusForeground = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        private void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            // CallerMemberName fills in the calling setter's property name. The null-conditional
            // call skips raising when nothing is subscribed.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Bundles the badge look, the issue message and the sets of completed actions and issue
    /// categories. RequiresManualReview is false unless given. Record equality compares the two
    /// sets by reference, not by their contents.
    /// </summary>
    private sealed record RepairDisplayState(
        string ProblemBadgeText,
        Brush ProblemBadgeBackground,
        Brush ProblemBadgeBorder,
        Brush ProblemBadgeForeground,
        IReadOnlySet<RepairActionType> CompletedActions,
        IReadOnlySet<IssueCategory> CompletedIssueCategories,
        string IssueMessage,
        bool RequiresManualReview = false);

    /// <summary>
    /// Links one executed repair action to the file path it started from and to its execution
    /// result.
    /// </summary>
    private sealed record RepairSessionItem(
        RepairActionType ActionType,
        string OriginalFilePath,
        RepairExecutionItemResult Result);

    /// <summary>
    /// Describes one action button for the selected track: its texts, the repair action it runs and
    /// whether it can be pressed.
    /// </summary>
    private sealed record SelectedTrackIssueActionItem(
        string Label,
        string Description,
        string SecondaryDescription,
        string ButtonText,
        RepairActionType ActionType,
        bool IsEnabled);

    /// <summary>
    /// Adapts a plain delegate to IProgress&lt;T&gt; and delivers each reported value to it on the
    /// application's dispatcher thread.
    /// </summary>
    private sealed class CallbackProgress<T> : IProgress<T>
    {
        private readonly Action<T> _callback;

        public CallbackProgress(Action<T> callback)
        {
            _callback = callback;
        }

        public void Report(T value)
        {
            // Application.Current is null when no WPF application object exists, and then there is
            // no dispatcher to marshal to.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;

            // With no dispatcher, or when the caller is already on the UI thread, the callback
            // runs synchronously before Report returns.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                _callback(value);
                return;
            }

            // The call is queued at Background priority, below input and rendering, and is not
            // awaited. Report therefore returns at once, and reports of equal priority are run in
            // the order they were queued.
            _ = dispatcher.InvokeAsync(() => _callback(value), DispatcherPriority.Background);
        }
    }
}
