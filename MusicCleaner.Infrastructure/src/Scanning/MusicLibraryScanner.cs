using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Core.Scanning;
using MusicCleaner.Core.Services;
using MusicCleaner.Infrastructure.Library;
using MusicCleaner.Infrastructure.Repairs;
using MusicCleaner.Localization;

namespace MusicCleaner.Infrastructure.Scanning;

/// <summary>
/// Reads the tags of every supported audio file under a folder, of one file or of a given list,
/// and turns each into a MusicFileRecord with its issues; cue sheets found beside them become
/// CueAlbumCandidates. With a library store, a file that has not changed since its last scan is
/// taken from the store instead of being read again.
/// </summary>
public sealed class MusicLibraryScanner
{
    /// <summary>
    /// Finished records are handed to the progress reporter in groups of this size, so the library
    /// view grows in steps rather than one row per report.
    /// </summary>
    private const int CompletedRecordBatchSize = 50;

    private readonly LocalMusicLibraryStore? _libraryStore;

    /// <summary>
    /// Without a store every file is read live and nothing is remembered, as the quick-repair
    /// rescans need.
    /// </summary>
    public MusicLibraryScanner()
    {
    }

    public MusicLibraryScanner(LocalMusicLibraryStore libraryStore)
    {
        _libraryStore = libraryStore;
    }

    /// <summary>
    /// The path may be a folder, searched with its sub-folders for audio files and cue sheets, or a
    /// single file, which gives at most one record (none when it is unsupported or cannot be read)
    /// and no cue albums.
    /// </summary>
    public Task<ScanResult> ScanAsync(
        string path,
        MusicLibraryScanOptions options,
        IProgress<ScanProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            if (File.Exists(path))
            {
                return Scan(path, [path], [], options, progress, cancellationToken);
            }

            if (!Directory.Exists(path))
            {
                throw new DirectoryNotFoundException(path);
            }

            ReportPrepare(progress, path);
            var files = Directory.EnumerateFiles(path, "*", SearchOptions(recurse: true))
                .Where(SupportedAudioFileCatalog.IsSupported)
                .Order(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var cueSheets = Directory.EnumerateFiles(path, "*.cue", SearchOptions(recurse: true)).ToList();
            return Scan(path, files, cueSheets, options, progress, cancellationToken);
        }, cancellationToken);
    }

    /// <summary>
    /// Scans the given files; sourceLabel becomes the result's SourcePath. Unsupported paths are
    /// left out. Cue sheets are looked for in the folders that hold the files, since a folder
    /// import reaches the scanner as its list of files.
    /// </summary>
    public Task<ScanResult> ScanFilesAsync(
        IReadOnlyList<string> files,
        string sourceLabel,
        MusicLibraryScanOptions options,
        IProgress<ScanProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            ReportPrepare(progress, sourceLabel);
            var supportedFiles = files.Where(SupportedAudioFileCatalog.IsSupported).ToList();
            var cueSheets = supportedFiles
                .Select(Path.GetDirectoryName)
                .Where(Directory.Exists)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .SelectMany(folder => Directory.EnumerateFiles(folder!, "*.cue", SearchOptions(recurse: false)))
                .ToList();
            return Scan(sourceLabel, supportedFiles, cueSheets, options, progress, cancellationToken);
        }, cancellationToken);
    }

    private ScanResult Scan(
        string sourcePath,
        IReadOnlyList<string> files,
        IReadOnlyList<string> cueSheets,
        MusicLibraryScanOptions options,
        IProgress<ScanProgressInfo>? progress,
        CancellationToken cancellationToken)
    {
        var result = new ScanResult { SourcePath = sourcePath, TotalFiles = files.Count };
        var batch = new List<MusicFileRecord>();
        // One save of the store at the end instead of one per remembered file.
        using (_libraryStore?.DeferSaves())
        {
            for (var index = 0; index < files.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var record = ScanFile(files[index], options);
                if (record is not null)
                {
                    result.Files.Add(record);
                    batch.Add(record);
                }

                var handOver = batch.Count >= CompletedRecordBatchSize || (index == files.Count - 1 && batch.Count > 0);
                progress?.Report(new ScanProgressInfo
                {
                    Phase = "Scan",
                    Message = LanguageCatalog.Format("scan.progress.tracks_progress", index + 1, files.Count),
                    ProcessedFiles = index + 1,
                    TotalFiles = files.Count,
                    CurrentItem = Path.GetFileName(files[index]),
                    CompletedRecords = handOver ? batch : null
                });
                if (handOver)
                {
                    batch = [];
                }
            }
        }

        progress?.Report(new ScanProgressInfo
        {
            Phase = "Finalize",
            Message = LanguageCatalog.Get("scan.finalizing.title"),
            ProcessedFiles = files.Count,
            TotalFiles = files.Count
        });
        result.Summaries.AddRange(MusicLibraryAnalyzer.BuildSummaries(result.Files));
        foreach (var cueSheet in cueSheets)
        {
            cancellationToken.ThrowIfCancellationRequested();
            result.CueAlbums.Add(CueSheetParser.Parse(cueSheet));
        }

        return result;
    }

    /// <summary>
    /// The count is not known while files and cue sheets are being looked for, so TotalFiles stays
    /// zero.
    /// </summary>
    private static void ReportPrepare(IProgress<ScanProgressInfo>? progress, string currentItem)
    {
        progress?.Report(new ScanProgressInfo
        {
            Phase = "Prepare",
            Message = LanguageCatalog.Get("scan.progress.preparing"),
            CurrentItem = currentItem
        });
    }

    /// <summary>
    /// Unreadable folders are skipped, and "*.cue" matches ".CUE" on every platform.
    /// </summary>
    private static EnumerationOptions SearchOptions(bool recurse)
    {
        return new EnumerationOptions
        {
            RecurseSubdirectories = recurse,
            IgnoreInaccessible = true,
            MatchCasing = MatchCasing.CaseInsensitive
        };
    }

    /// <summary>
    /// Gives the remembered record when the store still holds a matching one, else reads the file.
    /// Null when the file cannot be opened or TagLib does not understand it.
    /// </summary>
    private MusicFileRecord? ScanFile(string filePath, MusicLibraryScanOptions options)
    {
        var fullPath = Path.GetFullPath(filePath);
        if (_libraryStore is not null && _libraryStore.TryGetReusableScanRecord(fullPath, options, out var remembered) && remembered is not null)
        {
            return remembered;
        }

        MusicFileRecord record;
        try
        {
            record = ReadRecord(fullPath, options);
        }
        catch
        {
            // A file that is gone, locked or not understood by TagLib is left out, so one bad
            // file never ends the scan of the rest.
            return null;
        }

        MusicLibraryAnalyzer.PopulateIssues(record, options);
        if (_libraryStore is not null)
        {
            _libraryStore.RememberScanRecord(record, options);
            // Skips and repairs remembered for this file hide their issues on a fresh read too.
            _libraryStore.ApplyRememberedScanState(record, options);
        }

        return record;
    }

    private static MusicFileRecord ReadRecord(string filePath, MusicLibraryScanOptions options)
    {
        var info = new FileInfo(filePath);
        using var file = TagLib.File.Create(filePath);
        var tag = file.Tag;
        var record = new MusicFileRecord
        {
            FilePath = filePath,
            FileName = info.Name,
            Title = NullIfBlank(tag.Title),
            Artist = NullIfBlank(tag.FirstPerformer),
            Album = NullIfBlank(tag.Album),
            AlbumArtist = NullIfBlank(tag.FirstAlbumArtist),
            Genre = NullIfBlank(tag.FirstGenre),
            Year = tag.Year > 0 ? tag.Year : null,
            TrackNumber = tag.Track > 0 ? tag.Track : null,
            DiscNumber = tag.Disc > 0 ? tag.Disc : null,
            Duration = file.Properties?.Duration > TimeSpan.Zero ? file.Properties.Duration : null,
            AudioBitrateKbps = file.Properties?.AudioBitrate > 0 ? file.Properties.AudioBitrate : null,
            FileSizeBytes = info.Length,
            LastModifiedUtc = new DateTimeOffset(info.LastWriteTimeUtc),
            MusicBrainzRecordingId = NullIfBlank(tag.MusicBrainzTrackId),
            MusicBrainzReleaseId = NullIfBlank(tag.MusicBrainzReleaseId),
            HasLyrics = !string.IsNullOrWhiteSpace(tag.Lyrics)
        };
        record.HasTitleMetadata = record.Title is not null;
        record.HasArtistMetadata = record.Artist is not null;
        record.HasAlbumMetadata = record.Album is not null;

        // The front cover counts first; any other embedded picture stands in when there is none.
        var picture = tag.Pictures.FirstOrDefault(item => item.Type == TagLib.PictureType.FrontCover)
            ?? tag.Pictures.FirstOrDefault();
        record.HasCoverArt = picture?.Data is { Count: > 0 };
        if (record.HasCoverArt && options.IncludeCoverDimensions
            && CoverLookupService.TryReadImageDimensions(picture!.Data.Data, out var width, out var height))
        {
            record.CoverWidth = width;
            record.CoverHeight = height;
        }

        if (options.IncludeReplayGainData)
        {
            record.HasReplayGainData = !double.IsNaN(tag.ReplayGainTrackGain);
        }

        if (options.CheckDuplicateSongs)
        {
            record.ContentHashSha256 = LocalMusicLibraryStore.TryComputeContentHash(filePath);
        }

        return record;
    }

    private static string? NullIfBlank(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}
