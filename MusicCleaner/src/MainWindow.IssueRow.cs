using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using MusicCleaner.Core.Models;

namespace MusicCleaner;

public partial class MainWindow : Window
{
    /// <summary>
    /// The identity half of a library row: what the grid binds to besides the display texts, the
    /// record the row was built from and the drag-and-drop markers. The other half
    /// (MainWindow.IssueRowDisplay.cs) holds the display properties that read these backing fields.
    /// </summary>
    private sealed partial class IssueRow : INotifyPropertyChanged
    {
        private int _displayIndex;
        private string _filePath;
        private string _fileName;
        private string _title;
        private string _artist;
        private string _album;
        private readonly string _durationText;
        private readonly string _albumArtist;
        private readonly string _genre;
        private readonly string _yearText;
        private readonly string _trackNumberText;
        private readonly string _discNumberText;
        private readonly string _bitrateText;
        private readonly string _fileSizeText;
        private readonly string _lyricsText;
        private readonly string _coverText;
        private readonly string _modifiedText;
        private ImageSource? _coverImage;
        private string _problemBadgeText;
        private Brush _problemBadgeBackground;
        private Brush _problemBadgeBorder;
        private Brush _problemBadgeForeground;
        private string _issueMessage;
        private string _liveStatusText;
        private Brush _liveStatusForeground;
        private bool _isPreviewPlaying;
        private bool _isCurrentPreviewTrack;
        private bool _isDragSource;
        private bool _isDropTarget;
        private bool _isDropTargetAfter;

        public IssueRow(
            int displayIndex,
            MusicFileRecord sourceRecord,
            string filePath,
            string fileName,
            string title,
            string artist,
            string album,
            string durationText,
            string albumArtist,
            string genre,
            string yearText,
            string trackNumberText,
            string discNumberText,
            string bitrateText,
            string fileSizeText,
            string lyricsText,
            string coverText,
            string modifiedText,
            string searchKeywords,
            ImageSource? coverImage,
            string problemBadgeText,
            Brush problemBadgeBackground,
            Brush problemBadgeBorder,
            Brush problemBadgeForeground,
            string issueMessage,
            string liveStatusText,
            Brush liveStatusForeground)
        {
            _displayIndex = displayIndex;
            SourceRecord = sourceRecord;
            _filePath = filePath;
            _fileName = fileName;
            _title = title;
            _artist = artist;
            _album = album;
            _durationText = durationText;
            _albumArtist = albumArtist;
            _genre = genre;
            _yearText = yearText;
            _trackNumberText = trackNumberText;
            _discNumberText = discNumberText;
            _bitrateText = bitrateText;
            _fileSizeText = fileSizeText;
            _lyricsText = lyricsText;
            _coverText = coverText;
            _modifiedText = modifiedText;
            SearchKeywords = searchKeywords;
            _coverImage = coverImage;
            _problemBadgeText = problemBadgeText;
            _problemBadgeBackground = problemBadgeBackground;
            _problemBadgeBorder = problemBadgeBorder;
            _problemBadgeForeground = problemBadgeForeground;
            _issueMessage = issueMessage;
            _liveStatusText = liveStatusText;
            _liveStatusForeground = liveStatusForeground;
        }

        /// <summary>
        /// The record the row shows; replaced when a repair or an edit rescans the file.
        /// </summary>
        public MusicFileRecord SourceRecord { get; set; }

        /// <summary>
        /// Lower-cased text the library search matches against. It is built once with the row.
        /// </summary>
        public string SearchKeywords { get; }

        /// <summary>
        /// One-based row number shown in the first grid column; renumbered after every reorder.
        /// </summary>
        public int DisplayIndex
        {
            get => _displayIndex;
            set => SetField(ref _displayIndex, value, nameof(DisplayIndex));
        }

        public string FilePath
        {
            get => _filePath;
            set => SetField(ref _filePath, value, nameof(FilePath));
        }

        public string FileName
        {
            get => _fileName;
            set => SetField(ref _fileName, value, nameof(FileName));
        }

        /// <summary>
        /// The folder that holds the file, for the folder column.
        /// </summary>
        public string FolderPath => Path.GetDirectoryName(_filePath) ?? string.Empty;

        public string Title
        {
            get => _title;
            set => SetField(ref _title, value, nameof(Title));
        }

        public string Artist
        {
            get => _artist;
            set => SetField(ref _artist, value, nameof(Artist));
        }

        /// <summary>
        /// The three drag markers drive the row style's triggers while rows are dragged, so each
        /// change is raised.
        /// </summary>
        public bool IsDragSource
        {
            get => _isDragSource;
            set => SetField(ref _isDragSource, value, nameof(IsDragSource));
        }

        public bool IsDropTarget
        {
            get => _isDropTarget;
            set => SetField(ref _isDropTarget, value, nameof(IsDropTarget));
        }

        public bool IsDropTargetAfter
        {
            get => _isDropTargetAfter;
            set => SetField(ref _isDropTargetAfter, value, nameof(IsDropTargetAfter));
        }

        private void SetField<T>(ref T field, T value, string propertyName)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            OnPropertyChanged(propertyName);
            if (propertyName == nameof(FilePath))
            {
                OnPropertyChanged(nameof(FolderPath));
            }
        }
    }
}
