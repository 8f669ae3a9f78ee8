/*
 * Runs library repairs over scanned music records, either one action at a time or as a chained
 * quick repair, and restores the newest backup session. Single-action entry points pick target
 * records, possibly reorder them, and hand each one to the shared execution runner with a worker
 * and a parallelism cap. Quick repair clones each record, backs it up once, runs the selected
 * actions in order, rescans the file after every change and saves a manifest. Restore copies each
 * backup over its original path and deletes any moved copy.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;
using MusicCleaner.Core.Services;
using MusicCleaner.Localization;
using MusicCleaner.Infrastructure.Backups;
using MusicCleaner.Infrastructure.Scanning;

namespace MusicCleaner.Infrastructure.Repairs;

public sealed partial class MusicRepairService
{
    /// <summary>
    /// Default write cap for every public entry point; a caller can pass another value or null.
    /// Quick repair applies it with Take only when a value is present, so null there means every
    /// record is processed.
    /// </summary>
    public const int FreeWriteLimit = 20;
    /// <summary>
    /// Maximum number of records worked on at once for ID3 and online song-info runs. It is also
    /// the cap for the per-record parallel loop in quick repair.
    /// </summary>
    private const int ParallelSongInfoRepairs = 3;
    /// <summary>
    /// Lyrics and cover runs both use online lookups and share this cap.
    /// </summary>
    private const int ParallelOnlineMediaRepairs = 2;
    /// <summary>
    /// Cap for volume normalization runs.
    /// </summary>
    private const int ParallelVolumeRepairs = 2;
    /// <summary>
    /// Shared cap for rename and organize runs, which move files on disk.
    /// </summary>
    private const int ParallelFileOperations = 2;
    /// <summary>
    /// Passed to the runner as its throttle delay for online refresh runs only; no other action
    /// passes one.
    /// </summary>
    private static readonly TimeSpan OnlineRefreshThrottleDelay = TimeSpan.FromMilliseconds(1200);
    private readonly BackupStore _backupStore;
    private readonly RepairExecutionRunner _executionRunner;
    private readonly SongInfoRepairService _songInfoRepairService;
    private readonly MediaContentRepairService _mediaContentRepairService;
    /// <summary>
    /// Lookup and analysis services are built once per instance. The cover lookup service is handed
    /// to both the song-info and the media-content service, so both use the same instance.
    /// </summary>
    private readonly LyricsLookupService _lyricsLookupService = new();
    private readonly CoverLookupService _coverLookupService = new();
    private readonly ReplayGainAnalyzer _replayGainAnalyzer = new();
    private readonly FileOrganizationRepairService _fileOrganizationRepairService = new();
    /// <summary>
    /// Used by quick repair to re-read a single file after a step has changed it.
    /// </summary>
    private readonly MusicLibraryScanner _quickRepairScanner = new();

    /// <summary>
    /// Public constructor that creates its own BackupStore; the internal overload lets a caller
    /// supply one.
    /// </summary>
    public MusicRepairService()
        : this(new BackupStore())
    {
    }

    internal MusicRepairService(BackupStore backupStore)
    {
        _backupStore = backupStore;
        // The runner receives the same store that restore and quick repair use, so single-action
        // runs, quick repair and restore all go through one BackupStore instance.
        _executionRunner = new RepairExecutionRunner(_backupStore);
        _songInfoRepairService = new SongInfoRepairService(_coverLookupService);
        _mediaContentRepairService = new MediaContentRepairService(
            _lyricsLookupService,
            _coverLookupService,
            _replayGainAnalyzer);
    }

    public Task<RepairExecutionResult> ApplyId3FixesAsync(
        IEnumerable<MusicFileRecord> records,
        int? writeLimit = FreeWriteLimit,
        IProgress<RepairProgressInfo>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceSelectedRecords = false)
    {
        var targets = GetExecutionTargets(RepairActionType.FixId3Info, records, writeLimit, forceSelectedRecords);
        // Records whose core song info can be resolved locally are moved ahead of those that need
        // online lookups; see OrderSongInfoRepairs for the exact ordering.
        var orderedTargets = OrderSongInfoRepairs(targets);

        return _executionRunner.RunAsync(
            orderedTargets,
            RepairActionType.FixId3Info,
            ApplyId3FixAsync,
            progress,
            cancellationToken,
            parallelism: ParallelSongInfoRepairs);
    }

    public Task<RepairExecutionResult> ApplyOnlineRefreshAsync(
        IEnumerable<MusicFileRecord> records,
        int? writeLimit = FreeWriteLimit,
        IProgress<RepairProgressInfo>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceSelectedRecords = false)
    {
        // Unlike the ID3 run, online refresh keeps the targets in their input order.
        var targets = GetExecutionTargets(RepairActionType.RefreshSongInfo, records, writeLimit, forceSelectedRecords);

        return _executionRunner.RunAsync(
            targets,
            RepairActionType.RefreshSongInfo,
            ApplyOnlineRefreshAsync,
            progress,
            cancellationToken,
            throttleDelay: OnlineRefreshThrottleDelay,
            parallelism: ParallelSongInfoRepairs);
    }

    public Task<RepairExecutionResult> ApplyLyricsFixesAsync(
        IEnumerable<MusicFileRecord> records,
        int? writeLimit = FreeWriteLimit,
        IProgress<RepairProgressInfo>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceSelectedRecords = false)
    {
        var targets = GetExecutionTargets(RepairActionType.FixLyrics, records, writeLimit, forceSelectedRecords);

        return _executionRunner.RunAsync(
            targets,
            RepairActionType.FixLyrics,
            (record, itemProgress, token) => ApplyLyricsFixAsync(record, itemProgress, token, forceSelectedRecords),
            progress,
            cancellationToken,
            parallelism: ParallelOnlineMediaRepairs);
    }

    public Task<RepairExecutionResult> ApplyCoverFixesAsync(
        IEnumerable<MusicFileRecord> records,
        int? writeLimit = FreeWriteLimit,
        IProgress<RepairProgressInfo>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceSelectedRecords = false)
    {
        var targets = GetExecutionTargets(RepairActionType.UpgradeCoverArt, records, writeLimit, forceSelectedRecords);
        return _executionRunner.RunAsync(
            targets,
            RepairActionType.UpgradeCoverArt,
            ApplyCoverFixAsync,
            progress,
            cancellationToken,
            parallelism: ParallelOnlineMediaRepairs);
    }

    public Task<RepairExecutionResult> ApplyVolumeFixesAsync(
        IEnumerable<MusicFileRecord> records,
        int? writeLimit = FreeWriteLimit,
        IProgress<RepairProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Volume and rename runs have no force option: their targets are always filtered by the
        // catalog's eligibility rules for the action.
        var targets = RepairExecutionCatalog.GetEligibleRecords(RepairActionType.NormalizeVolume, records, writeLimit);

        return _executionRunner.RunAsync(
            targets,
            RepairActionType.NormalizeVolume,
            ApplyVolumeFixAsync,
            progress,
            cancellationToken,
            parallelism: ParallelVolumeRepairs);
    }

    public Task<RepairExecutionResult> ApplyRenameFilesAsync(
        IEnumerable<MusicFileRecord> records,
        string renameTemplate,
        int? writeLimit = FreeWriteLimit,
        IProgress<RepairProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The template is captured by the lambda and passed unchanged to the rename of every
        // record.
        var targets = RepairExecutionCatalog.GetEligibleRecords(RepairActionType.RenameFiles, records, writeLimit);

        return _executionRunner.RunAsync(
            targets,
            RepairActionType.RenameFiles,
            (record, itemProgress, token) => ApplyRenameFileAsync(record, renameTemplate, itemProgress, token),
            progress,
            cancellationToken,
            parallelism: ParallelFileOperations);
    }

    public Task<RepairExecutionResult> ApplyOrganizeLibraryAsync(
        IEnumerable<MusicFileRecord> records,
        FolderOrganizationSettings folderOrganizationSettings,
        int? writeLimit = FreeWriteLimit,
        IProgress<RepairProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Organize targets are chosen by the misorganized-path heuristic for the given settings
        // rather than by catalog eligibility. The filter runs before deduplication and capping, so
        // the write limit counts only misorganized records.
        var targets = RepairExecutionCatalog.GetDistinctRecords(
                records.Where(record => FileNameHeuristics.LooksLikeMisorganizedPath(record, folderOrganizationSettings)),
                writeLimit);

        return _executionRunner.RunAsync(
            targets,
            RepairActionType.OrganizeLibrary,
            (record, itemProgress, token) => ApplyOrganizeLibraryAsyncInternal(record, folderOrganizationSettings, itemProgress, token),
            progress,
            cancellationToken,
            parallelism: ParallelFileOperations);
    }

    public Task<RepairExecutionResult> ExecuteAsync(
        RepairActionType actionType,
        IReadOnlyList<MusicFileRecord> records,
        FolderOrganizationSettings folderOrganizationSettings,
        string? renameTemplate = null,
        int? writeLimit = FreeWriteLimit,
        IProgress<RepairProgressInfo>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceSelectedRecords = false)
    {
        // Dispatches by action type. A null rename template falls back to the default template,
        // and any other action value throws NotSupportedException. Volume, rename and organize
        // ignore forceSelectedRecords.
        return actionType switch
        {
            RepairActionType.FixId3Info => ApplyId3FixesAsync(records, writeLimit, progress, cancellationToken, forceSelectedRecords),
            RepairActionType.RefreshSongInfo => ApplyOnlineRefreshAsync(records, writeLimit, progress, cancellationToken, forceSelectedRecords),
            RepairActionType.FixLyrics => ApplyLyricsFixesAsync(records, writeLimit, progress, cancellationToken, forceSelectedRecords),
            RepairActionType.UpgradeCoverArt => ApplyCoverFixesAsync(records, writeLimit, progress, cancellationToken, forceSelectedRecords),
            RepairActionType.NormalizeVolume => ApplyVolumeFixesAsync(records, writeLimit, progress, cancellationToken),
            RepairActionType.RenameFiles => ApplyRenameFilesAsync(records, renameTemplate ?? FileNameHeuristics.DefaultFileNameTemplate, writeLimit, progress, cancellationToken),
            RepairActionType.OrganizeLibrary => ApplyOrganizeLibraryAsync(records, folderOrganizationSettings, writeLimit, progress, cancellationToken),
            _ => throw new NotSupportedException($"Unsupported repair action: {actionType}")
        };
    }

    /// <summary>
    /// With forceSelectedRecords the caller's selection is kept apart from deduplication and the
    /// write cap. Otherwise only records eligible for the action remain.
    /// </summary>
    private static IReadOnlyList<MusicFileRecord> GetExecutionTargets(
        RepairActionType actionType,
        IEnumerable<MusicFileRecord> records,
        int? writeLimit,
        bool forceSelectedRecords)
    {
        return forceSelectedRecords
            ? RepairExecutionCatalog.GetDistinctRecords(records, writeLimit)
            : RepairExecutionCatalog.GetEligibleRecords(actionType, records, writeLimit);
    }

    /// <summary>
    /// Restores every file listed in the newest manifest, one at a time, and reports a result per
    /// file. With no manifest it returns an empty result whose session id is null.
    /// </summary>
    public async Task<RestoreExecutionResult> RestoreLatestBackupAsync(CancellationToken cancellationToken = default)
    {
        var manifest = await _backupStore.LoadLatestManifestAsync(cancellationToken);
        var result = new RestoreExecutionResult
        {
            BackupSessionId = manifest?.SessionId
        };

        if (manifest is null)
        {
            return result;
        }

        foreach (var file in manifest.Files)
        {
            // Cancellation is checked only between files. Files restored before it stay restored,
            // and the exception propagates without returning the partial result.
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                // A move may have left the original folder empty or removed, so the folder is
                // recreated before copying back.
                Directory.CreateDirectory(Path.GetDirectoryName(file.OriginalFilePath)!);
                File.Copy(file.BackupFilePath, file.OriginalFilePath, overwrite: true);
                // The moved copy is deleted only after the copy back succeeds, because a throwing
                // copy jumps to the catch first. A failed delete becomes a warning in
                // DetailMessage while the item still counts as succeeded.
                var cleanupWarning = TryDeleteRestoredMoveTarget(file);

                result.Items.Add(new RepairExecutionItemResult
                {
                    FilePath = file.OriginalFilePath,
                    OriginalFilePath = file.OriginalFilePath,
                    FileName = file.FileName,
                    Status = RepairExecutionStatus.Succeeded,
                    Message = LanguageCatalog.Get("repair.restore.original_restored"),
                    DetailMessage = cleanupWarning
                });
            }
            catch (Exception ex)
            {
                // A failure on one file is recorded with its localized reason, and the loop goes
                // on with the next file.
                var friendlyReason = RepairMoveHelper.GetFriendlyFileFailureReason(ex);
                result.Items.Add(new RepairExecutionItemResult
                {
                    FilePath = file.OriginalFilePath,
                    OriginalFilePath = file.OriginalFilePath,
                    FileName = file.FileName,
                    Status = RepairExecutionStatus.Failed,
                    Message = LanguageCatalog.Get("repair.restore.failed_summary"),
                    DetailMessage = LanguageCatalog.Format("repair.restore.failed_detail", file.OriginalFilePath, friendlyReason, ex.Message)
                });
            }
        }

        return result;
    }

    /// <summary>
    /// True only when the newest manifest lists at least one backup file that still exists on disk.
    /// A missing manifest gives null, which the == true comparison turns into false.
    /// </summary>
    public async Task<bool> HasLatestBackupAsync(CancellationToken cancellationToken = default)
    {
        var manifest = await _backupStore.LoadLatestManifestAsync(cancellationToken);
        return manifest?.Files.Any(file => File.Exists(file.BackupFilePath)) == true;
    }

    /// <summary>
    /// Removes the file that a repair renamed or moved to, once the original has been restored.
    /// Returns null when there is nothing to delete or the delete worked, otherwise a localized
    /// warning naming the path.
    /// </summary>
    private static string? TryDeleteRestoredMoveTarget(BackupManifestEntry file)
    {
        // The case-insensitive match stops a rename that only changed letter case from deleting
        // the file just restored, since on a case-insensitive file system it is the same file.
        // Example: original Song.mp3 and new song.mp3 means nothing is deleted.
        if (string.IsNullOrWhiteSpace(file.NewFilePath)
            || string.Equals(file.NewFilePath, file.OriginalFilePath, StringComparison.OrdinalIgnoreCase)
            || !File.Exists(file.NewFilePath))
        {
            return null;
        }

        try
        {
            File.Delete(file.NewFilePath);
            return null;
        }
        catch (Exception ex)
        {
            return LanguageCatalog.Format("repair.restore.cleanup_failed_detail", file.NewFilePath, ex.Message);
        }
    }

    /// <summary>
    /// Thin adapters that match the worker signature expected by the runner and by quick repair;
    /// each forwards to the service that owns the action.
    /// </summary>
    private async Task<RepairExecutionStepResult> ApplyId3FixAsync(
        MusicFileRecord record,
        RepairItemProgressReporter? itemProgress,
        CancellationToken cancellationToken)
    {
        return await _songInfoRepairService.ApplyId3FixAsync(record, itemProgress, cancellationToken);
    }

    private async Task<RepairExecutionStepResult> ApplyOnlineRefreshAsync(
        MusicFileRecord record,
        RepairItemProgressReporter? itemProgress,
        CancellationToken cancellationToken)
    {
        return await _songInfoRepairService.ApplyOnlineRefreshAsync(record, itemProgress, cancellationToken);
    }

    /// <summary>
    /// overwriteExistingLyrics defaults to false. Both the lyrics run and quick repair pass
    /// forceSelectedRecords into it.
    /// </summary>
    private async Task<RepairExecutionStepResult> ApplyLyricsFixAsync(
        MusicFileRecord record,
        RepairItemProgressReporter? itemProgress,
        CancellationToken cancellationToken,
        bool overwriteExistingLyrics = false)
    {
        return await _mediaContentRepairService.ApplyLyricsFixAsync(
            record,
            itemProgress,
            cancellationToken,
            overwriteExistingLyrics);
    }

    private async Task<RepairExecutionStepResult> ApplyCoverFixAsync(
        MusicFileRecord record,
        RepairItemProgressReporter? itemProgress,
        CancellationToken cancellationToken)
    {
        return await _mediaContentRepairService.ApplyCoverFixAsync(record, itemProgress, cancellationToken);
    }

    private async Task<RepairExecutionStepResult> ApplyVolumeFixAsync(
        MusicFileRecord record,
        RepairItemProgressReporter? itemProgress,
        CancellationToken cancellationToken)
    {
        return await _mediaContentRepairService.ApplyVolumeFixAsync(record, itemProgress, cancellationToken);
    }

    private Task<RepairExecutionStepResult> ApplyRenameFileAsync(
        MusicFileRecord record,
        string renameTemplate,
        RepairItemProgressReporter? itemProgress,
        CancellationToken cancellationToken)
    {
        return _fileOrganizationRepairService.ApplyRenameFileAsync(record, renameTemplate, itemProgress, cancellationToken);
    }

    private Task<RepairExecutionStepResult> ApplyOrganizeLibraryAsyncInternal(
        MusicFileRecord record,
        FolderOrganizationSettings folderOrganizationSettings,
        RepairItemProgressReporter? itemProgress,
        CancellationToken cancellationToken)
    {
        return _fileOrganizationRepairService.ApplyOrganizeLibraryAsync(record, folderOrganizationSettings, itemProgress, cancellationToken);
    }

    /// <summary>
    /// Stable partition: records whose core song info resolves locally come first, and the rest
    /// follow in their original relative order. Example: [A online, B local, C online, D local]
    /// becomes [B, D, A, C].
    /// </summary>
    private IReadOnlyList<MusicFileRecord> OrderSongInfoRepairs(IReadOnlyList<MusicFileRecord> records)
    {
        // Zero or one record cannot be reordered, so the input list is returned as it is.
        if (records.Count <= 1)
        {
            return records;
        }

        var localFirst = new List<MusicFileRecord>(records.Count);
        var onlineRequired = new List<MusicFileRecord>(records.Count);

        foreach (var record in records)
        {
            if (_songInfoRepairService.CanResolveCoreSongInfoLocally(record))
            {
                localFirst.Add(record);
                continue;
            }

            onlineRequired.Add(record);
        }

        // When every record falls into one group the order would not change, so the original list
        // is returned instead of the copy.
        if (localFirst.Count == 0 || onlineRequired.Count == 0)
        {
            return records;
        }

        localFirst.AddRange(onlineRequired);
        return localFirst;
    }

    /// <summary>
    /// Runs several actions on each record in turn and backs each record up once into a new
    /// QuickRepair session. Records are processed in parallel, yet entries come back in input
    /// order. The manifest is saved, and BackupSessionId set, only when at least one file was
    /// backed up.
    /// </summary>
    public async Task<QuickRepairExecutionResult> ExecuteQuickRepairAsync(
        IReadOnlyList<MusicFileRecord> records,
        IReadOnlyList<RepairActionType> selectedActions,
        FolderOrganizationSettings folderOrganizationSettings,
        string renameTemplate,
        int? writeLimit = FreeWriteLimit,
        IProgress<RepairProgressInfo>? progress = null,
        CancellationToken cancellationToken = default,
        bool forceSelectedRecords = false)
    {
        var orderedActions = OrderQuickRepairActions(selectedActions);
        // The cap takes the first N records as given, with no deduplication or eligibility filter.
        // Whether each action applies is decided later, per record.
        var limitedRecords = writeLimit.HasValue
            ? records.Take(writeLimit.Value).ToList()
            : records.ToList();
        var result = new QuickRepairExecutionResult();

        // With no records or no actions it returns an empty result before any backup session is
        // created.
        if (limitedRecords.Count == 0 || orderedActions.Count == 0)
        {
            return result;
        }

        // Estimated from the records as they stand before any work, and used as TotalCount in
        // progress reports.
        var totalWork = EstimateQuickRepairWorkCount(limitedRecords, orderedActions, folderOrganizationSettings, renameTemplate);
        // The session id is a UTC timestamp down to the second, a QuickRepair tag and a 32-digit
        // GUID without hyphens, so two runs in the same second still get distinct directories.
        var sessionId = $"{DateTimeOffset.UtcNow:yyyyMMddHHmmss}-QuickRepair-{Guid.NewGuid():N}";
        var sessionDirectory = _backupStore.CreateSessionDirectory(sessionId);

        var manifest = new BackupManifest
        {
            SessionId = sessionId,
            ActionType = "QuickRepair",
            CreatedAtUtc = DateTimeOffset.UtcNow
        };

        // Lock object for the shared manifest, because every record backs up into the same
        // manifest.Files list.
        var manifestGate = new object();
        // Shared by all parallel records. It is wrapped in a class so its field can be passed by
        // ref to Interlocked and Volatile from inside async lambdas.
        var progressCounter = new QuickRepairProgressCounter();
        var scanOptions = CreateQuickRepairScanOptions(folderOrganizationSettings, renameTemplate);

        // One slot per input index, so parallel records store results without sharing a list and
        // can be read back in input order.
        var resultsByRecord = new List<QuickRepairExecutionEntry>[limitedRecords.Count];

        try
        {
            await Parallel.ForEachAsync(
                limitedRecords.Select((record, index) => (record, index)),
                new ParallelOptions
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = ParallelSongInfoRepairs
                },
                async (item, token) =>
                {
                    // Each record is cloned, so the issue removals and path updates made during
                    // the run never touch the caller's records.
                    var entries = await ExecuteQuickRepairRecordAsync(
                        CloneRecord(item.record),
                        orderedActions,
                        folderOrganizationSettings,
                        renameTemplate,
                        scanOptions,
                        progress,
                        token,
                        manifest,
                        sessionDirectory,
                        manifestGate,
                        totalWork,
                        progressCounter,
                        forceSelectedRecords);

                    resultsByRecord[item.index] = entries;
                });
        }
        catch (OperationCanceledException) when (manifest.Files.Count > 0)
        {
            // Files already backed up keep a restore point even when the run is cancelled.
            await _backupStore.SaveManifestAsync(sessionDirectory, manifest, CancellationToken.None);
            // The manifest has been saved by this point, and the cancellation still propagates to
            // the caller.
            throw;
        }

        // A slot stays null only for a record that never stored its entries; such slots are
        // skipped.
        foreach (var entries in resultsByRecord.Where(entries => entries is not null))
        {
            result.Entries.AddRange(entries);
        }

        // A run where no action was attempted still leaves the session directory created, but it
        // writes no manifest and leaves BackupSessionId null.
        if (manifest.Files.Count > 0)
        {
            await _backupStore.SaveManifestAsync(sessionDirectory, manifest, cancellationToken);
            result.BackupSessionId = sessionId;
        }

        return result;
    }

    /// <summary>
    /// Runs the ordered actions on one record and carries the record forward. After each changed
    /// step the file is rescanned, and later actions are judged against the new state and path. The
    /// first failure stops the remaining actions for this record.
    /// </summary>
    private async Task<List<QuickRepairExecutionEntry>> ExecuteQuickRepairRecordAsync(
        MusicFileRecord record,
        IReadOnlyList<RepairActionType> orderedActions,
        FolderOrganizationSettings folderOrganizationSettings,
        string renameTemplate,
        MusicLibraryScanOptions scanOptions,
        IProgress<RepairProgressInfo>? progress,
        CancellationToken cancellationToken,
        BackupManifest manifest,
        string sessionDirectory,
        object manifestGate,
        int totalWork,
        QuickRepairProgressCounter progressCounter,
        bool forceSelectedRecords)
    {
        var entries = new List<QuickRepairExecutionEntry>();
        BackupManifestEntry? backupEntry = null;
        var currentRecord = record;
        // This is the path before any action. Every entry for the record carries it, so results
        // can be grouped even after a rename or move.
        var rootOriginalPath = record.FilePath;

        foreach (var actionType in orderedActions)
        {
            cancellationToken.ThrowIfCancellationRequested();

            // Rechecked on the current record, so an earlier step can make an action due or
            // unneeded. For example, a cover fix is skipped when the refreshed record no longer
            // lists a cover issue.
            if (!ShouldAttemptQuickRepairAction(currentRecord, actionType, folderOrganizationSettings, renameTemplate))
            {
                continue;
            }

            try
            {
                // The closure reads currentRecord when it fires, so stage details name the record
                // as it stands during this step.
                var itemProgress = new RepairItemProgressReporter(stageDetail =>
                    ReportQuickRepairStartedProgress(progress, actionType, currentRecord, totalWork, progressCounter, stageDetail));

                // The start report reads the counter without raising it; only finished steps
                // advance the count.
                ReportQuickRepairStartedProgress(progress, actionType, currentRecord, totalWork, progressCounter, stageDetail: null);

                // The backup is taken once, just before the first action that is actually
                // attempted. A record whose actions are all skipped is never copied.
                if (backupEntry is null)
                {
                    // Double-checked locking keeps the manifest list mutation thread-safe
                    // when multiple records back up concurrently within the parallel loop.
                    lock (manifestGate)
                    {
                        // BackupQuickRepairRecord reads manifest.Files.Count for the file prefix
                        // and then adds to the list, so both steps have to happen under the same
                        // lock.
                        backupEntry ??= BackupQuickRepairRecord(currentRecord, sessionDirectory, manifest);
                    }
                }

                var stepResult = await ExecuteQuickRepairStepAsync(
                    currentRecord,
                    actionType,
                    folderOrganizationSettings,
                    renameTemplate,
                    itemProgress,
                    cancellationToken,
                    forceSelectedRecords);

                // A rename or move reports its new path, and the latest one is kept on the backup
                // entry so restore deletes the file at its final location. Example: rename to B,
                // then move to C, leaves NewFilePath = C.
                if (stepResult.NewFilePath is not null && backupEntry is not null)
                {
                    backupEntry.NewFilePath = stepResult.NewFilePath;
                }

                // A step that reports no change is listed as Skipped, not Failed. The file name
                // follows the new path when the step moved the file.
                var itemResult = new RepairExecutionItemResult
                {
                    FilePath = stepResult.NewFilePath ?? currentRecord.FilePath,
                    TargetFilePath = stepResult.NewFilePath,
                    OriginalFilePath = currentRecord.FilePath,
                    FileName = Path.GetFileName(stepResult.NewFilePath ?? currentRecord.FilePath),
                    Status = stepResult.Changed ? RepairExecutionStatus.Succeeded : RepairExecutionStatus.Skipped,
                    Message = stepResult.Message,
                    DetailMessage = stepResult.DetailMessage,
                    OnlineMatchSuggestion = stepResult.OnlineMatchSuggestion
                };

                entries.Add(new QuickRepairExecutionEntry
                {
                    ActionType = actionType,
                    RootOriginalFilePath = rootOriginalPath,
                    Result = itemResult
                });

                // Each finished step, whether succeeded or skipped, advances the shared counter
                // here.
                ReportQuickRepairProgress(progress, actionType, itemResult, totalWork, progressCounter, isFinal: true);

                if (stepResult.Changed)
                {
                    // Rescans the file at its possibly new path. When that gives nothing, the
                    // previous record is patched by hand instead.
                    var refreshedRecord = await RefreshQuickRepairRecordAsync(itemResult.FilePath, scanOptions, cancellationToken);
                    currentRecord = refreshedRecord ?? UpdateRecordFallback(currentRecord, actionType, itemResult);
                }
            }
            catch (OperationCanceledException ex) when (!cancellationToken.IsCancellationRequested)
            {
                // An OperationCanceledException while the run token is not cancelled, such as an
                // inner timeout, is treated as an ordinary failure of this step.
                var itemResult = CreateQuickRepairFailureResult(currentRecord, ex);
                entries.Add(new QuickRepairExecutionEntry
                {
                    ActionType = actionType,
                    RootOriginalFilePath = rootOriginalPath,
                    Result = itemResult
                });
                ReportQuickRepairProgress(progress, actionType, itemResult, totalWork, progressCounter, isFinal: true);
                // break stops only this record's remaining actions; the other records keep
                // running.
                break;
            }
            catch (OperationCanceledException)
            {
                // Real cancellation of the run propagates out of the parallel loop, where the
                // outer handler saves any backups already taken.
                throw;
            }
            catch (Exception ex)
            {
                var itemResult = CreateQuickRepairFailureResult(currentRecord, ex);
                entries.Add(new QuickRepairExecutionEntry
                {
                    ActionType = actionType,
                    RootOriginalFilePath = rootOriginalPath,
                    Result = itemResult
                });
                ReportQuickRepairProgress(progress, actionType, itemResult, totalWork, progressCounter, isFinal: true);
                break;
            }
        }

        return entries;
    }

    /// <summary>
    /// Reports a step as started. Status Skipped, an empty message and IsFinal false act as
    /// placeholders until the step's final report.
    /// </summary>
    private static void ReportQuickRepairStartedProgress(
        IProgress<RepairProgressInfo>? progress,
        RepairActionType actionType,
        MusicFileRecord record,
        int totalWork,
        QuickRepairProgressCounter progressCounter,
        string? stageDetail)
    {
        var processedCount = Volatile.Read(ref progressCounter.Value);
        // TotalCount is raised to processedCount when the estimate falls short, which happens when
        // refreshed records pick up actions the estimate did not count. Example: an estimate of 4
        // with 5 finished steps reports 5 of 5.
        progress?.Report(new RepairProgressInfo
        {
            ActionType = actionType,
            FilePath = record.FilePath,
            FileName = record.FileName,
            Status = RepairExecutionStatus.Skipped,
            Message = string.Empty,
            StageDetail = stageDetail,
            ProcessedCount = processedCount,
            TotalCount = Math.Max(totalWork, processedCount),
            IsFinal = false
        });
    }

    /// <summary>
    /// A RepairMoveFailureException supplies the target path plus its own friendly and system text.
    /// Any other exception gets the generic localized message plus the exception's own message.
    /// </summary>
    private static RepairExecutionItemResult CreateQuickRepairFailureResult(MusicFileRecord record, Exception ex)
    {
        var moveFailure = ex as RepairMoveFailureException;
        return new RepairExecutionItemResult
        {
            FilePath = record.FilePath,
            TargetFilePath = moveFailure?.TargetPath,
            OriginalFilePath = record.FilePath,
            FileName = record.FileName,
            Status = RepairExecutionStatus.Failed,
            Message = moveFailure?.FriendlyReason ?? LanguageCatalog.Get("repair.error.action_failed"),
            DetailMessage = moveFailure?.SystemDetail ?? ex.Message
        };
    }

    private static void ReportQuickRepairProgress(
        IProgress<RepairProgressInfo>? progress,
        RepairActionType actionType,
        RepairExecutionItemResult item,
        int totalWork,
        QuickRepairProgressCounter progressCounter,
        bool isFinal)
    {
        // Increment returns the new value, so the first finished step across all records reports
        // 1.
        var processedCount = Interlocked.Increment(ref progressCounter.Value);
        progress?.Report(new RepairProgressInfo
        {
            ActionType = actionType,
            FilePath = item.FilePath,
            FileName = item.FileName,
            Status = item.Status,
            Message = item.Message,
            StageDetail = null,
            ProcessedCount = processedCount,
            TotalCount = Math.Max(totalWork, processedCount),
            IsFinal = isFinal
        });
    }

    /// <summary>
    /// Maps an action to its worker. An unknown action returns an unchanged step with the localized
    /// skipped message, which the caller records as Skipped.
    /// </summary>
    private async Task<RepairExecutionStepResult> ExecuteQuickRepairStepAsync(
        MusicFileRecord record,
        RepairActionType actionType,
        FolderOrganizationSettings folderOrganizationSettings,
        string renameTemplate,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken,
        bool forceSelectedRecords)
    {
        return actionType switch
        {
            RepairActionType.FixId3Info => await ApplyId3FixAsync(record, itemProgress, cancellationToken),
            RepairActionType.FixLyrics => await ApplyLyricsFixAsync(record, itemProgress, cancellationToken, forceSelectedRecords),
            RepairActionType.UpgradeCoverArt => await ApplyCoverFixAsync(record, itemProgress, cancellationToken),
            RepairActionType.NormalizeVolume => await ApplyVolumeFixAsync(record, itemProgress, cancellationToken),
            RepairActionType.RenameFiles => await ApplyRenameFileAsync(record, renameTemplate, itemProgress, cancellationToken),
            RepairActionType.OrganizeLibrary => await ApplyOrganizeLibraryAsyncInternal(record, folderOrganizationSettings, itemProgress, cancellationToken),
            RepairActionType.RefreshSongInfo => await ApplyOnlineRefreshAsync(record, itemProgress, cancellationToken),
            _ => new RepairExecutionStepResult(false, LanguageCatalog.Get("result.status.skipped"), null, null, null)
        };
    }

    /// <summary>
    /// Re-reads one file through the scanner with the quick-repair options. It returns null when
    /// the path is blank or missing, when the scan throws, or when the scan yields no file.
    /// </summary>
    private async Task<MusicFileRecord?> RefreshQuickRepairRecordAsync(
        string filePath,
        MusicLibraryScanOptions scanOptions,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            return null;
        }

        try
        {
            var scanResult = await _quickRepairScanner.ScanAsync(filePath, scanOptions, null, cancellationToken);
            return scanResult.Files.FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the next record without a rescan. The clone takes the step's target path when one was
    /// reported. For lyrics, cover and volume fixes it sets the matching flag and removes the
    /// related issues, so later checks do not select the action again. Other actions only update
    /// the path.
    /// </summary>
    private static MusicFileRecord UpdateRecordFallback(
        MusicFileRecord record,
        RepairActionType actionType,
        RepairExecutionItemResult item)
    {
        var clone = CloneRecord(record, item.TargetFilePath);

        switch (actionType)
        {
            case RepairActionType.FixLyrics:
                clone.HasLyrics = true;
                clone.Issues.RemoveAll(issue => issue.Category == IssueCategory.MissingLyrics);
                break;
            case RepairActionType.UpgradeCoverArt:
                clone.HasCoverArt = true;
                clone.Issues.RemoveAll(issue => issue.Category is IssueCategory.MissingCoverArt or IssueCategory.LowQualityCoverArt);
                break;
            case RepairActionType.NormalizeVolume:
                clone.HasReplayGainData = true;
                clone.Issues.RemoveAll(issue => issue.Category == IssueCategory.VolumeNotUnified);
                break;
        }

        return clone;
    }

    /// <summary>
    /// Copies the file into the session's files folder and adds it to the manifest. Callers hold
    /// manifestGate because the Count-based prefix and the Add must not interleave across records.
    /// </summary>
    private static BackupManifestEntry BackupQuickRepairRecord(
        MusicFileRecord record,
        string sessionDirectory,
        BackupManifest manifest)
    {
        var filesDirectory = Path.Combine(sessionDirectory, "files");
        // The zero-padded four-digit prefix is the manifest count before this add, so records with
        // the same file name do not overwrite each other. Example: the fourth backup, of song.mp3,
        // becomes 0003_song.mp3.
        var backupPath = Path.Combine(filesDirectory, $"{manifest.Files.Count:D4}_{record.FileName}");
        File.Copy(record.FilePath, backupPath, overwrite: true);

        var manifestEntry = new BackupManifestEntry
        {
            OriginalFilePath = record.FilePath,
            BackupFilePath = backupPath,
            FileName = record.FileName
        };

        manifest.Files.Add(manifestEntry);
        return manifestEntry;
    }

    /// <summary>
    /// Sums, over all records, the actions that apply to each record at the start. At least 1 is
    /// returned so progress never has a zero total. Example: 3 records with 2 applicable actions
    /// each give 6; none at all gives 1.
    /// </summary>
    private static int EstimateQuickRepairWorkCount(
        IEnumerable<MusicFileRecord> records,
        IReadOnlyList<RepairActionType> orderedActions,
        FolderOrganizationSettings folderOrganizationSettings,
        string renameTemplate)
    {
        var count = 0;

        foreach (var record in records)
        {
            count += orderedActions.Count(action => ShouldAttemptQuickRepairAction(record, action, folderOrganizationSettings, renameTemplate));
        }

        return Math.Max(1, count);
    }

    /// <summary>
    /// Decides from the record's current issues whether an action is due. Lyrics, cover, rename and
    /// organize must also pass RepairActionDependencyPolicy, and unknown actions are never
    /// attempted.
    /// </summary>
    private static bool ShouldAttemptQuickRepairAction(
        MusicFileRecord record,
        RepairActionType actionType,
        FolderOrganizationSettings folderOrganizationSettings,
        string renameTemplate)
    {
        // Rename is due only when an available name can be built from the template in the file's
        // own folder and that name differs from the current one ignoring case. A name that matches
        // apart from letter case is left alone.
        return actionType switch
        {
            RepairActionType.FixId3Info => record.Issues.Any(issue => issue.Category == IssueCategory.MissingSongInfo),
            RepairActionType.FixLyrics => RepairActionDependencyPolicy.CanRunAction(record, actionType)
                && record.Issues.Any(issue => issue.Category == IssueCategory.MissingLyrics),
            RepairActionType.UpgradeCoverArt => RepairActionDependencyPolicy.CanRunAction(record, actionType)
                && record.Issues.Any(issue => issue.Category is IssueCategory.MissingCoverArt or IssueCategory.LowQualityCoverArt),
            RepairActionType.NormalizeVolume => record.Issues.Any(issue => issue.Category == IssueCategory.VolumeNotUnified),
            RepairActionType.RenameFiles => RepairActionDependencyPolicy.CanRunAction(record, actionType)
                && FileNameHeuristics.TryBuildAvailableRepairFileName(
                        record,
                        renameTemplate,
                        Path.GetDirectoryName(record.FilePath) ?? string.Empty,
                        out var suggestedFileName,
                        out _)
                && !string.Equals(record.FileName, suggestedFileName, StringComparison.OrdinalIgnoreCase),
            RepairActionType.OrganizeLibrary => RepairActionDependencyPolicy.CanRunAction(record, actionType)
                && FileNameHeuristics.LooksLikeMisorganizedPath(record, folderOrganizationSettings),
            RepairActionType.RefreshSongInfo => record.Issues.Any(issue => issue.Category == IssueCategory.LowConfidenceSongInfo),
            _ => false
        };
    }

    /// <summary>
    /// Duplicate-song checking is turned off for these single-file rescans. The template and folder
    /// settings are the run's own, so rescanned records are judged by the same rules.
    /// </summary>
    private static MusicLibraryScanOptions CreateQuickRepairScanOptions(
        FolderOrganizationSettings folderOrganizationSettings,
        string renameTemplate)
    {
        return new MusicLibraryScanOptions
        {
            CheckDuplicateSongs = false,
            FileNameTemplate = renameTemplate,
            FolderOrganizationSettings = folderOrganizationSettings
        };
    }

    /// <summary>
    /// Copies the record field by field and rebuilds each issue with only its Category and Message,
    /// so RemoveAll on the clone's Issues leaves the source untouched. A blank overridePath keeps
    /// the source path, and FileName is always taken from the chosen path.
    /// </summary>
    private static MusicFileRecord CloneRecord(MusicFileRecord record, string? overridePath = null)
    {
        var filePath = string.IsNullOrWhiteSpace(overridePath) ? record.FilePath : overridePath;

        var clone = new MusicFileRecord
        {
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            Title = record.Title,
            Artist = record.Artist,
            Album = record.Album,
            AlbumArtist = record.AlbumArtist,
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
    /// Holds the shared progress count in a public field so it can be updated with
    /// Interlocked.Increment and read with Volatile.Read.
    /// </summary>
    private sealed class QuickRepairProgressCounter
    {
        public int Value;
    }
}
