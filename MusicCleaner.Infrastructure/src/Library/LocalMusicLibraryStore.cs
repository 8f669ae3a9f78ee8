/*
 * Keeps a JSON cache of per-file scan snapshots, remembered issue choices and repair history, read
 * from disk on first use and written back whole after each change. A stored scan is reused only
 * while the file's size and last write time still match, and for single lookups also the scan
 * option signature. Before a snapshot is handed out, issues are refreshed through
 * MusicLibraryAnalyzer.PopulateIssues and then trimmed by remembered ignores and today's handled
 * repairs. Every public member that touches the database or the path index does so under _gate.
 * DeferSaves batches writes so nested callers cause one write when the last handle is disposed.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Services;
using System.Security.Cryptography;
using System.Text.Json;

namespace MusicCleaner.Infrastructure.Library;

public sealed class LocalMusicLibraryStore
{
    /// <summary>
    /// Mixed into every option signature, so raising it makes all stored signatures mismatch and
    /// every cached scan is redone.
    /// </summary>
    private const int ScanCacheSchemaVersion = 4;

    /// <summary>
    /// Upper bound on repair history entries kept per file; RememberRepairResult drops the oldest
    /// beyond it.
    /// </summary>
    private const int MaxRepairHistoryItemsPerFile = 12;

    /// <summary>
    /// Compact JSON, used for both reading and writing the cache file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false
    };

    /// <summary>
    /// Location of the cache file; its parent directory is created on each save.
    /// </summary>
    private readonly string _filePath;
    /// <summary>
    /// Guards _database, _recordsByPath and both deferral fields.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Null until the first Load; after that the in-memory copy is authoritative and the file is
    /// never read again.
    /// </summary>
    private LocalLibraryDatabase? _database;
    /// <summary>
    /// Built lazily from _database. It must be rebuilt whenever record paths change or records are
    /// removed, otherwise lookups return stale or deleted entries.
    /// </summary>
    private Dictionary<string, LocalLibraryRecord>? _recordsByPath;
    /// <summary>
    /// Count of open DeferSaves handles; Save writes to disk only while this is zero.
    /// </summary>
    private int _saveDeferralDepth;
    /// <summary>
    /// Set when a save is requested during deferral so the last handle to close writes once.
    /// </summary>
    private bool _savePending;

    /// <summary>
    /// Default cache lives at MusicCleaner/library-records.json under the local application data
    /// folder.
    /// </summary>
    public LocalMusicLibraryStore()
        : this(Path.Combine(
              Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
              "MusicCleaner",
              "library-records.json"))
    {
    }

    /// <summary>
    /// No I/O here; the file is first read by whichever call first needs the database.
    /// </summary>
    public LocalMusicLibraryStore(string filePath)
    {
        _filePath = filePath;
    }

    /// <summary>
    /// Returns true with a fresh copy when the cached scan still fits the file on disk and the same
    /// options. For example, a file that grew by one byte since it was stored gives false.
    /// </summary>
    public bool TryGetReusableScanRecord(
        string filePath,
        MusicLibraryScanOptions options,
        out MusicFileRecord? record)
    {
        record = null;

        // Identity is read before taking the lock; a missing or unreadable file gives false with
        // record left null.
        if (!TryGetFileIdentity(filePath, out var fileSize, out var lastModified))
        {
            return false;
        }

        lock (_gate)
        {
            var entry = FindRecord(filePath);
            // Any one mismatch makes the snapshot stale. The signature compare is ordinal, so even
            // a case change in a template string forces a rescan.
            if (entry?.LastScanRecord is null ||
                entry.FileSizeBytes != fileSize ||
                entry.LastModifiedUtc != lastModified ||
                !string.Equals(entry.LastScanOptionSignature, BuildScanOptionSignature(options), StringComparison.Ordinal))
            {
                return false;
            }

            // Copying keeps the caller from mutating the cached snapshot. The caller's path string
            // is used as given, not the normalized one.
            record = CloneRecord(entry.LastScanRecord, filePath);
            ApplyStoredFileIdentity(record, entry);
            // Issues are populated before remembered choices are applied so ignores and today's
            // repairs act on the refreshed issue list.
            MusicLibraryAnalyzer.PopulateIssues(record, options);
            ApplyRememberedChoices(record, entry);
            return true;
        }
    }

    /// <summary>
    /// Stores a snapshot of a finished scan together with the file's current size and write time.
    /// </summary>
    public void RememberScanRecord(MusicFileRecord record, MusicLibraryScanOptions options)
    {
        if (string.IsNullOrWhiteSpace(record.FilePath))
        {
            return;
        }

        var normalizedPath = NormalizePath(record.FilePath);
        // The result is ignored. If the file is gone, size 0 and a null time are stored, and a
        // null time never equals a real one, so the entry will not be reused.
        TryGetFileIdentity(normalizedPath, out var fileSize, out var lastModified);
        // The hash is kept only when duplicate checking was part of this scan.
        var contentHash = options.CheckDuplicateSongs ? record.ContentHashSha256 : null;

        lock (_gate)
        {
            var entry = FindOrCreateRecord(normalizedPath);
            entry.FilePath = normalizedPath;
            entry.FileSizeBytes = fileSize;
            entry.LastModifiedUtc = lastModified;
            // With duplicate checking off the entry keeps its earlier hash, which
            // ApplyStoredFileIdentity later copies back onto records, while the snapshot itself
            // gets null.
            if (options.CheckDuplicateSongs)
            {
                entry.ContentHashSha256 = contentHash;
            }
            entry.LastScannedAtUtc = DateTimeOffset.UtcNow;
            entry.LastScanOptionSignature = BuildScanOptionSignature(options);
            // Cloned so later changes to the caller's record do not alter the cache.
            entry.LastScanRecord = CloneRecord(record, normalizedPath);
            entry.LastScanRecord.FileSizeBytes = fileSize;
            entry.LastScanRecord.LastModifiedUtc = lastModified;
            entry.LastScanRecord.ContentHashSha256 = contentHash;
            // A new non-null MusicBrainz id replaces the stored one; a null keeps what was stored.
            entry.MusicBrainzRecordingId = record.MusicBrainzRecordingId ?? entry.MusicBrainzRecordingId;
            entry.MusicBrainzReleaseId = record.MusicBrainzReleaseId ?? entry.MusicBrainzReleaseId;
            // The stored snapshot is trimmed as well; reuse runs the same step again after issues
            // are repopulated.
            ApplyRememberedChoices(entry.LastScanRecord, entry);
            // Under DeferSaves this only marks a write as pending.
            Save();
        }
    }

    /// <summary>
    /// The counter rises before the handle exists. Two nested handles give depth 2: saves in
    /// between only set pending, disposing the first leaves depth 1 with no write, disposing the
    /// second writes once.
    /// </summary>
    public IDisposable DeferSaves()
    {
        lock (_gate)
        {
            _saveDeferralDepth++;
        }

        return new SaveDeferral(this);
    }

    /// <summary>
    /// Refreshes a record from stored state without comparing file identity and without saving.
    /// Stored size, time and hash overwrite the record's own values.
    /// </summary>
    public void ApplyRememberedScanState(MusicFileRecord record, MusicLibraryScanOptions options)
    {
        if (string.IsNullOrWhiteSpace(record.FilePath))
        {
            return;
        }

        lock (_gate)
        {
            var entry = FindRecord(record.FilePath);
            if (entry is null)
            {
                return;
            }

            ApplyStoredFileIdentity(record, entry);
            MusicLibraryAnalyzer.PopulateIssues(record, options);
            ApplyRememberedChoices(record, entry);
        }
    }

    /// <summary>
    /// Batch lookup that checks only size and write time per file, not the option signature, so
    /// snapshots taken with other options are also returned. Files missing on disk or without a
    /// matching snapshot are left out.
    /// </summary>
    public IReadOnlyList<MusicFileRecord> GetCurrentLastScanRecords(
        IEnumerable<string> filePaths,
        MusicLibraryScanOptions options)
    {
        var records = new List<MusicFileRecord>();
        // Inputs that normalize to the same path, ignoring case, collapse to the first original
        // string; it is normalized again below.
        var normalizedPaths = filePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .GroupBy(NormalizePath, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .ToList();
        if (normalizedPaths.Count == 0)
        {
            return records;
        }

        lock (_gate)
        {
            // Uses a local dictionary built from the records rather than _recordsByPath, so this
            // call leaves the shared index as it is. For duplicate paths the first record wins.
            var recordsByPath = Load().Records
                .Where(record => !string.IsNullOrWhiteSpace(record.FilePath))
                .GroupBy(record => NormalizePath(record.FilePath), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);

            foreach (var path in normalizedPaths)
            {
                // Disk access happens while the lock is held, once per requested path.
                if (!TryGetFileIdentity(path, out var fileSize, out var lastModified))
                {
                    continue;
                }

                var normalizedPath = NormalizePath(path);
                if (!recordsByPath.TryGetValue(normalizedPath, out var entry) ||
                    entry.LastScanRecord is null ||
                    entry.FileSizeBytes != fileSize ||
                    entry.LastModifiedUtc != lastModified)
                {
                    continue;
                }

                // Unlike TryGetReusableScanRecord, the copy carries the normalized path.
                var record = CloneRecord(entry.LastScanRecord, normalizedPath);
                ApplyStoredFileIdentity(record, entry);
                MusicLibraryAnalyzer.PopulateIssues(record, options);
                ApplyRememberedChoices(record, entry);
                records.Add(record);
            }
        }

        return records;
    }

    /// <summary>
    /// Drops only the scan snapshot; identity, hash, MusicBrainz ids, ignored keys and repair
    /// history stay. With no snapshot nothing changes and nothing is written.
    /// </summary>
    public void InvalidateScanRecord(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        lock (_gate)
        {
            var entry = FindRecord(filePath);
            if (entry?.LastScanRecord is null)
            {
                return;
            }

            entry.LastScanRecord = null;
            entry.LastScanOptionSignature = null;
            entry.LastScannedAtUtc = null;
            Save();
        }
    }

    /// <summary>
    /// Deletes whole entries and returns how many list items went, counting duplicates that share a
    /// path.
    /// </summary>
    public int RemoveRecords(IEnumerable<string> filePaths)
    {
        var removed = 0;
        var normalizedPaths = filePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(NormalizePath)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (normalizedPaths.Count == 0)
        {
            return 0;
        }

        lock (_gate)
        {
            var database = Load();
            // Walking backwards keeps RemoveAt from shifting entries that are still to be checked.
            for (var index = database.Records.Count - 1; index >= 0; index--)
            {
                if (normalizedPaths.Contains(NormalizePath(database.Records[index].FilePath)))
                {
                    database.Records.RemoveAt(index);
                    removed++;
                }
            }

            if (removed > 0)
            {
                // Without a rebuild the index would still hand out the removed entries.
                RebuildRecordIndex();
                Save();
            }
        }

        return removed;
    }

    /// <summary>
    /// Records a repair outcome and follows a move or rename. For a.mp3 moved to b/a.mp3, the entry
    /// found at a.mp3 is re-pathed to b/a.mp3 and keeps its history.
    /// </summary>
    public void RememberRepairResult(
        RepairActionType actionType,
        MusicFileRecord sourceRecord,
        RepairExecutionItemResult result)
    {
        // Falls back to the source record's path when the result has no original path.
        var originalPath = string.IsNullOrWhiteSpace(result.OriginalFilePath)
            ? sourceRecord.FilePath
            : result.OriginalFilePath;
        // Prefers the target path, else the result's own path.
        var finalPath = string.IsNullOrWhiteSpace(result.TargetFilePath)
            ? result.FilePath
            : result.TargetFilePath;

        lock (_gate)
        {
            // Looking up the original path first lets history and ignores survive the move; a new
            // entry is created at the final path only if none exists.
            var entry = FindRecord(originalPath) ?? FindOrCreateRecord(finalPath);
            // Compared ignoring case, so a rename that only changes letter case keeps the stored
            // path.
            if (!string.Equals(entry.FilePath, finalPath, StringComparison.OrdinalIgnoreCase))
            {
                entry.FilePath = NormalizePath(finalPath);
                // Any other record already at the destination is removed so one entry owns that
                // path; skipped when the two paths are equal ignoring case.
                if (!string.Equals(originalPath, finalPath, StringComparison.OrdinalIgnoreCase))
                {
                    RemoveDuplicateRecordExcept(finalPath, entry);
                }
                // The entry's key changed, so the index is rebuilt to match.
                RebuildRecordIndex();
            }

            entry.RepairHistory.Add(new LocalLibraryRepairHistory
            {
                CompletedAtUtc = DateTimeOffset.UtcNow,
                ActionType = actionType,
                Status = result.Status,
                OriginalFilePath = originalPath,
                FinalFilePath = finalPath,
                Message = result.Message,
                DetailMessage = result.DetailMessage
            });
            // Keeps the newest entries by completion time, then restores oldest-first order. With
            // 13 entries the oldest is dropped.
            if (entry.RepairHistory.Count > MaxRepairHistoryItemsPerFile)
            {
                entry.RepairHistory = entry.RepairHistory
                    .OrderByDescending(item => item.CompletedAtUtc)
                    .Take(MaxRepairHistoryItemsPerFile)
                    .OrderBy(item => item.CompletedAtUtc)
                    .ToList();
            }

            // A skip of one of these three actions is kept for good. Its issue categories are
            // hidden on every later scan of this file, not just today.
            var shouldRemember = result.Status == RepairExecutionStatus.Skipped &&
                actionType is RepairActionType.FixId3Info or
                    RepairActionType.RefreshSongInfo or
                    RepairActionType.FixLyrics;
            // Keys are stored as enum names, the same form ApplyRememberedChoices matches against.
            if (shouldRemember)
            {
                foreach (var category in GetIssueCategoriesForAction(actionType))
                {
                    entry.IgnoredIssueKeys.Add(category.ToString());
                }
            }

            // A successful refresh stores the source record's title, artist, album and ids as the
            // confirmed match and hides low-confidence song info for good.
            if (result.Status == RepairExecutionStatus.Succeeded &&
                actionType == RepairActionType.RefreshSongInfo)
            {
                // A non-null match makes ApplyStoredFileIdentity set HasConfirmedOnlineSongInfo on
                // later lookups.
                entry.ConfirmedOnlineMatch = new LocalLibraryOnlineMatch
                {
                    ConfirmedAtUtc = DateTimeOffset.UtcNow,
                    Title = sourceRecord.Title,
                    Artist = sourceRecord.Artist,
                    Album = sourceRecord.Album,
                    MusicBrainzRecordingId = sourceRecord.MusicBrainzRecordingId,
                    MusicBrainzReleaseId = sourceRecord.MusicBrainzReleaseId
                };
                entry.IgnoredIssueKeys.Add(IssueCategory.LowConfidenceSongInfo.ToString());
            }

            Save();
        }
    }

    /// <summary>
    /// Newest entry among the given action types, or among all entries when none are given; a copy
    /// is returned.
    /// </summary>
    public LocalLibraryRepairHistory? GetLatestRepairHistory(
        string filePath,
        params RepairActionType[] actionTypes)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return null;
        }

        lock (_gate)
        {
            var entry = FindRecord(filePath);
            // Also covers an entry whose history is null.
            if (entry?.RepairHistory is not { Count: > 0 } history)
            {
                return null;
            }

            IEnumerable<LocalLibraryRepairHistory> filteredHistory = history;
            if (actionTypes.Length > 0)
            {
                var allowedActions = actionTypes.ToHashSet();
                filteredHistory = filteredHistory.Where(item => allowedActions.Contains(item.ActionType));
            }

            var latest = filteredHistory
                .OrderByDescending(item => item.CompletedAtUtc)
                .FirstOrDefault();
            return latest is null ? null : CloneRepairHistory(latest);
        }
    }

    /// <summary>
    /// True when a matching entry completed on today's local date, counting qualifying skips as
    /// well as successes.
    /// </summary>
    public bool HasSuccessfulRepairToday(
        string filePath,
        params RepairActionType[] actionTypes)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return false;
        }

        // The local calendar date; stored UTC times are converted to local before comparing, so
        // 23:30 UTC may fall on the next local day.
        var today = DateTimeOffset.Now.Date;
        lock (_gate)
        {
            var entry = FindRecord(filePath);
            if (entry?.RepairHistory is not { Count: > 0 } history)
            {
                return false;
            }

            IEnumerable<LocalLibraryRepairHistory> filteredHistory = history;
            if (actionTypes.Length > 0)
            {
                var allowedActions = actionTypes.ToHashSet();
                filteredHistory = filteredHistory.Where(item => allowedActions.Contains(item.ActionType));
            }

            return filteredHistory.Any(item =>
                IsRememberedAsHandledToday(item) &&
                item.CompletedAtUtc.ToLocalTime().Date == today);
        }
    }

    /// <summary>
    /// Reads the file once; a missing file, a JSON null or any read or parse failure all lead to an
    /// empty database.
    /// </summary>
    private LocalLibraryDatabase Load()
    {
        if (_database is not null)
        {
            return _database;
        }

        try
        {
            if (File.Exists(_filePath))
            {
                var json = File.ReadAllText(_filePath);
                _database = JsonSerializer.Deserialize<LocalLibraryDatabase>(json, JsonOptions) ?? new LocalLibraryDatabase();
                return _database;
            }
        }
        catch
        {
            // Local cache is optional. A damaged cache should not block library loading.
        }

        // After a failed read the empty database is cached, and the next save replaces the damaged
        // file.
        _database = new LocalLibraryDatabase();
        return _database;
    }

    /// <summary>
    /// Callers hold _gate when calling this.
    /// </summary>
    private void Save()
    {
        if (_saveDeferralDepth > 0)
        {
            _savePending = true;
            return;
        }

        SaveImmediately();
    }

    /// <summary>
    /// Serializes the whole database each time; a failed write leaves the in-memory state unchanged
    /// and the pending flag is not restored.
    /// </summary>
    private void SaveImmediately()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
            File.WriteAllText(_filePath, JsonSerializer.Serialize(Load(), JsonOptions));
        }
        catch
        {
            // Ignore cache persistence failures. Scanning can still continue live.
        }
    }

    /// <summary>
    /// Reached only through SaveDeferral.Dispose. The guard keeps depth from going negative, and
    /// the file is written only when depth reaches zero with a save pending.
    /// </summary>
    private void EndSaveDeferral()
    {
        lock (_gate)
        {
            if (_saveDeferralDepth > 0)
            {
                _saveDeferralDepth--;
            }

            if (_saveDeferralDepth > 0 || !_savePending)
            {
                return;
            }

            _savePending = false;
            SaveImmediately();
        }
    }

    /// <summary>
    /// Normalizes first because index keys are normalized full paths, matched ignoring case.
    /// </summary>
    private LocalLibraryRecord? FindRecord(string filePath)
    {
        var normalizedPath = NormalizePath(filePath);
        return GetRecordIndex().TryGetValue(normalizedPath, out var record)
            ? record
            : null;
    }

    /// <summary>
    /// A new entry goes into both the list and the index, so no rebuild is needed.
    /// </summary>
    private LocalLibraryRecord FindOrCreateRecord(string filePath)
    {
        var entry = FindRecord(filePath);
        if (entry is not null)
        {
            return entry;
        }

        entry = new LocalLibraryRecord { FilePath = NormalizePath(filePath) };
        Load().Records.Add(entry);
        GetRecordIndex()[entry.FilePath] = entry;
        return entry;
    }

    /// <summary>
    /// Removes every other record whose normalized path matches, keeping keepRecord by reference.
    /// The index is not touched; the caller rebuilds it.
    /// </summary>
    private void RemoveDuplicateRecordExcept(string filePath, LocalLibraryRecord keepRecord)
    {
        var normalizedPath = NormalizePath(filePath);
        var database = Load();
        for (var index = database.Records.Count - 1; index >= 0; index--)
        {
            var record = database.Records[index];
            if (!ReferenceEquals(record, keepRecord) &&
                string.Equals(NormalizePath(record.FilePath), normalizedPath, StringComparison.OrdinalIgnoreCase))
            {
                database.Records.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Built on first use from the loaded database.
    /// </summary>
    private Dictionary<string, LocalLibraryRecord> GetRecordIndex()
    {
        _recordsByPath ??= BuildRecordIndex(Load());
        return _recordsByPath;
    }

    private void RebuildRecordIndex()
    {
        _recordsByPath = BuildRecordIndex(Load());
    }

    /// <summary>
    /// Rewrites each record's FilePath to its normalized form as a side effect. For duplicate paths
    /// the first record wins via TryAdd; blank-path records stay in the list but cannot be found.
    /// </summary>
    private static Dictionary<string, LocalLibraryRecord> BuildRecordIndex(LocalLibraryDatabase database)
    {
        var recordsByPath = new Dictionary<string, LocalLibraryRecord>(StringComparer.OrdinalIgnoreCase);
        foreach (var record in database.Records)
        {
            if (string.IsNullOrWhiteSpace(record.FilePath))
            {
                continue;
            }

            var normalizedPath = NormalizePath(record.FilePath);
            record.FilePath = normalizedPath;
            recordsByPath.TryAdd(normalizedPath, record);
        }

        return recordsByPath;
    }

    /// <summary>
    /// Size, time and hash are overwritten from the entry, while MusicBrainz ids only fill gaps the
    /// record leaves empty.
    /// </summary>
    private static void ApplyStoredFileIdentity(MusicFileRecord record, LocalLibraryRecord entry)
    {
        record.FileSizeBytes = entry.FileSizeBytes;
        record.LastModifiedUtc = entry.LastModifiedUtc;
        record.ContentHashSha256 = entry.ContentHashSha256;
        record.MusicBrainzRecordingId ??= entry.MusicBrainzRecordingId;
        record.MusicBrainzReleaseId ??= entry.MusicBrainzReleaseId;
        record.HasConfirmedOnlineSongInfo = entry.ConfirmedOnlineMatch is not null;
    }

    /// <summary>
    /// Permanent ignores run first so issues from earlier skips are marked as attempted before the
    /// success pass deletes matching issues without marking them.
    /// </summary>
    private static void ApplyRememberedChoices(MusicFileRecord record, LocalLibraryRecord entry)
    {
        if (entry.IgnoredIssueKeys.Count > 0)
        {
            RemoveIssuesAsAttempted(record, entry.IgnoredIssueKeys);
        }

        var repairedTodayIssueKeys = GetSuccessfulRepairIssueKeysForToday(entry);
        if (repairedTodayIssueKeys.Count > 0)
        {
            record.Issues.RemoveAll(issue => repairedTodayIssueKeys.Contains(issue.Category.ToString()));
        }

        var skippedRepairIssueKeys = GetSkippedRepairIssueKeysForToday(entry);
        if (skippedRepairIssueKeys.Count > 0)
        {
            RemoveIssuesAsAttempted(record, skippedRepairIssueKeys);
        }
    }

    /// <summary>
    /// Categories handled today, including qualifying skips. A FixLyrics success at 10:00 local
    /// today yields MissingLyrics; an UpgradeCoverArt success yields MissingCoverArt and
    /// LowQualityCoverArt.
    /// </summary>
    private static HashSet<string> GetSuccessfulRepairIssueKeysForToday(LocalLibraryRecord entry)
    {
        if (entry.RepairHistory.Count == 0)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var today = DateTimeOffset.Now.Date;
        return entry.RepairHistory
            .Where(item => IsRememberedAsHandledToday(item) &&
                item.CompletedAtUtc.ToLocalTime().Date == today)
            .SelectMany(item => GetIssueCategoriesForAction(item.ActionType))
            .Select(category => category.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static HashSet<string> GetSkippedRepairIssueKeysForToday(LocalLibraryRecord entry)
    {
        if (entry.RepairHistory.Count == 0)
        {
            return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }

        var today = DateTimeOffset.Now.Date;
        return entry.RepairHistory
            .Where(item => item.Status == RepairExecutionStatus.Skipped &&
                IsRememberedAsHandledToday(item) &&
                item.CompletedAtUtc.ToLocalTime().Date == today)
            .SelectMany(item => GetIssueCategoriesForAction(item.ActionType))
            .Select(category => category.ToString())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Matches on the enum name. Walks backwards for safe removal and adds each category to the
    /// attempted list at most once.
    /// </summary>
    private static void RemoveIssuesAsAttempted(MusicFileRecord record, IReadOnlySet<string> issueKeys)
    {
        for (var index = record.Issues.Count - 1; index >= 0; index--)
        {
            var issue = record.Issues[index];
            if (!issueKeys.Contains(issue.Category.ToString()))
            {
                continue;
            }

            if (!record.AttemptedIssueCategories.Contains(issue.Category))
            {
                record.AttemptedIssueCategories.Add(issue.Category);
            }

            record.Issues.RemoveAt(index);
        }
    }

    /// <summary>
    /// Success of any action counts. A skip counts only for the three actions whose skips are also
    /// remembered permanently in RememberRepairResult.
    /// </summary>
    private static bool IsRememberedAsHandledToday(LocalLibraryRepairHistory item)
    {
        // Every other status returns false.
        return item.Status == RepairExecutionStatus.Succeeded ||
            (item.Status == RepairExecutionStatus.Skipped &&
                item.ActionType is RepairActionType.FixId3Info or
                    RepairActionType.RefreshSongInfo or
                    RepairActionType.FixLyrics);
    }

    /// <summary>
    /// Builds a new record with the given path and a file name taken from it. Issues are rebuilt
    /// from category and message only.
    /// </summary>
    private static MusicFileRecord CloneRecord(MusicFileRecord record, string filePath)
    {
        var clone = new MusicFileRecord
        {
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            Title = record.Title,
            Artist = record.Artist,
            Album = record.Album,
            AlbumArtist = record.AlbumArtist,
            Genre = record.Genre,
            Year = record.Year,
            TrackNumber = record.TrackNumber,
            DiscNumber = record.DiscNumber,
            Duration = record.Duration,
            AudioBitrateKbps = record.AudioBitrateKbps,
            FileSizeBytes = record.FileSizeBytes,
            LastModifiedUtc = record.LastModifiedUtc,
            ContentHashSha256 = record.ContentHashSha256,
            MusicBrainzRecordingId = record.MusicBrainzRecordingId,
            MusicBrainzReleaseId = record.MusicBrainzReleaseId,
            HasConfirmedOnlineSongInfo = record.HasConfirmedOnlineSongInfo,
            HasTitleMetadata = record.HasTitleMetadata,
            HasArtistMetadata = record.HasArtistMetadata,
            HasAlbumMetadata = record.HasAlbumMetadata,
            HasLyrics = record.HasLyrics,
            HasCoverArt = record.HasCoverArt,
            CoverWidth = record.CoverWidth,
            CoverHeight = record.CoverHeight,
            HasReplayGainData = record.HasReplayGainData
        };

        foreach (var category in record.AttemptedIssueCategories)
        {
            clone.AttemptedIssueCategories.Add(category);
        }

        foreach (var issue in record.Issues)
        {
            clone.Issues.Add(new MusicFileIssue
            {
                Category = issue.Category,
                Message = issue.Message
            });
        }

        return clone;
    }

    /// <summary>
    /// A copy keeps callers from editing stored history.
    /// </summary>
    private static LocalLibraryRepairHistory CloneRepairHistory(LocalLibraryRepairHistory history)
    {
        return new LocalLibraryRepairHistory
        {
            CompletedAtUtc = history.CompletedAtUtc,
            ActionType = history.ActionType,
            Status = history.Status,
            OriginalFilePath = history.OriginalFilePath,
            FinalFilePath = history.FinalFilePath,
            Message = history.Message,
            DetailMessage = history.DetailMessage
        };
    }

    /// <summary>
    /// SHA-256 of the whole file as 64 lowercase hex characters; any open or read failure yields
    /// null.
    /// </summary>
    public static string? TryComputeContentHash(string filePath)
    {
        try
        {
            using var stream = File.OpenRead(filePath);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// On false the outs stay 0 and null; on true they carry the length and the UTC last write
    /// time.
    /// </summary>
    private static bool TryGetFileIdentity(
        string filePath,
        out long fileSize,
        out DateTimeOffset? lastModifiedUtc)
    {
        fileSize = 0;
        lastModifiedUtc = null;

        try
        {
            var info = new FileInfo(filePath);
            if (!info.Exists)
            {
                return false;
            }

            fileSize = info.Length;
            lastModifiedUtc = new DateTimeOffset(info.LastWriteTimeUtc);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Relative paths resolve against the current directory; input that cannot be resolved comes
    /// back unchanged.
    /// </summary>
    private static string NormalizePath(string filePath)
    {
        try
        {
            return Path.GetFullPath(filePath);
        }
        catch
        {
            return filePath;
        }
    }

    /// <summary>
    /// Joins the schema version and options with "|", such as "4|True|False|...". A null template
    /// becomes an empty field, and changing any listed option changes the signature.
    /// </summary>
    private static string BuildScanOptionSignature(MusicLibraryScanOptions options)
    {
        return string.Join(
            "|",
            ScanCacheSchemaVersion,
            options.CheckSongInfo,
            options.CheckLyrics,
            options.CheckDuplicateSongs,
            options.CheckCoverArt,
            options.CheckFileName,
            options.CheckFolderStructure,
            options.CheckVolume,
            options.IncludeCoverDimensions,
            options.IncludeReplayGainData,
            options.FileNameTemplate,
            options.FolderOrganizationSettings.Template,
            options.FolderOrganizationSettings.TargetRootFolderPath);
    }

    /// <summary>
    /// Action types not listed map to an empty set, so their history hides no issues.
    /// </summary>
    private static IReadOnlySet<IssueCategory> GetIssueCategoriesForAction(RepairActionType actionType)
    {
        return actionType switch
        {
            RepairActionType.FixId3Info =>
                new HashSet<IssueCategory> { IssueCategory.MissingSongInfo },
            RepairActionType.RefreshSongInfo =>
                new HashSet<IssueCategory> { IssueCategory.MissingSongInfo, IssueCategory.LowConfidenceSongInfo },
            RepairActionType.FixLyrics =>
                new HashSet<IssueCategory> { IssueCategory.MissingLyrics },
            RepairActionType.UpgradeCoverArt =>
                new HashSet<IssueCategory> { IssueCategory.MissingCoverArt, IssueCategory.LowQualityCoverArt },
            _ => new HashSet<IssueCategory>()
        };
    }

    /// <summary>
    /// One-shot handle returned by DeferSaves.
    /// </summary>
    private sealed class SaveDeferral : IDisposable
    {
        private LocalMusicLibraryStore? _store;

        public SaveDeferral(LocalMusicLibraryStore store)
        {
            _store = store;
        }

        public void Dispose()
        {
            // Clearing the reference atomically means a second Dispose, even a concurrent one,
            // does nothing.
            Interlocked.Exchange(ref _store, null)?.EndSaveDeferral();
        }
    }
}
