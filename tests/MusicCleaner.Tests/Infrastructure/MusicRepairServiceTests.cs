/*
 * Drives MusicRepairService end to end on mp3 files made under a temp folder. Each test builds
 * records with RepairTestTracks and runs one action through ExecuteAsync or several through
 * ExecuteQuickRepairAsync. It then checks the files on disk, the returned items and, through
 * RestoreLatestBackupAsync, the backup session the run left. xUnit makes a new class instance for
 * each test, so _root and the BackupStore under it are never shared between tests. Progress is
 * captured by two small IProgress classes that act inside the run, so counts and cancellation are
 * in place before the awaited call returns.
 */
using System.Collections.Concurrent;
using MusicCleaner.Core.Models;
using MusicCleaner.Infrastructure.Backups;
using MusicCleaner.Infrastructure.Repairs;
using MusicCleaner.Localization;

namespace MusicCleaner.Tests.Infrastructure;

/// <summary>
/// The repair engine as the app calls it, on real files in temp folders; each test keeps its
/// backups in its own folder, so "latest backup" means this test's run.
/// </summary>
public class MusicRepairServiceTests
{
    /// <summary>
    /// Made once per test instance; the library files and the backups folder both live under it.
    /// </summary>
    private readonly string _root = TestEnvironment.CreateTempDirectory();
    private readonly MusicRepairService _service;

    public MusicRepairServiceTests()
    {
        // Every run and restore in a test goes through this one store, which is what ties
        // RestoreLatestBackupAsync to the session ExecuteAsync created.
        _service = new MusicRepairService(new BackupStore(Path.Combine(_root, "backups")));
    }

    /// <summary>
    /// Both file-moving actions share one check; only the expected target path differs between
    /// them.
    /// </summary>
    [Theory]
    [InlineData(RepairActionType.RenameFiles)]
    [InlineData(RepairActionType.OrganizeLibrary)]
    public async Task FileRepair_MovesTheFile_AndRestoreLatestBackupPutsTheOriginalBack(RepairActionType actionType)
    {
        var library = Path.Combine(_root, "library");
        // Starting in a Loose subfolder means OrganizeLibrary must move the file into Artist/Album
        // under the same root, not just rename it.
        var record = await RepairTestTracks.CreateAsync(Path.Combine(library, "Loose"), "track01.mp3", "Artist", "Title", "Album");
        var settings = new FolderOrganizationSettings { TargetRootFolderPath = library };
        // Worked example: RenameFiles keeps the folder and applies the pattern, giving
        // Loose/Artist - Title.mp3; OrganizeLibrary keeps the name track01.mp3 and puts it under
        // Artist/Album.
        var expectedTarget = actionType == RepairActionType.RenameFiles
            ? Path.Combine(library, "Loose", "Artist - Title.mp3")
            : Path.Combine(library, "Artist", "Album", "track01.mp3");
        // Checked before the run, so the true afterwards can only come from this run's session.
        Assert.False(await _service.HasLatestBackupAsync());

        // The last argument is the file name pattern; OrganizeLibrary receives it too, but by
        // expectedTarget it keeps the old name.
        var result = await _service.ExecuteAsync(actionType, [record], settings, "{artist} - {title}");

        var item = Assert.Single(result.Items);
        Assert.Equal(RepairExecutionStatus.Succeeded, item.Status);
        Assert.Equal(expectedTarget, item.TargetFilePath);
        Assert.True(File.Exists(expectedTarget));
        Assert.False(File.Exists(record.FilePath));
        Assert.NotNull(result.BackupSessionId);
        Assert.True(await _service.HasLatestBackupAsync());

        var restore = await _service.RestoreLatestBackupAsync();

        // The restore reports the same session id the run returned, so the undo is tied to that
        // run.
        Assert.Equal(result.BackupSessionId, restore.BackupSessionId);
        Assert.Equal(1, restore.RestoredCount);
        Assert.True(File.Exists(record.FilePath));
        // The target is gone after the restore, so the original is moved back rather than copied.
        Assert.False(File.Exists(expectedTarget));
    }

    [Fact]
    public async Task RestoreLatestBackup_UndoesOnlyTheLastRun()
    {
        var folder = Path.Combine(_root, "library");
        var first = await RepairTestTracks.CreateAsync(folder, "track01.mp3", "Artist", "First", "Album");
        var second = await RepairTestTracks.CreateAsync(folder, "track02.mp3", "Artist", "Second", "Album");
        // Two separate calls make two backup sessions; a single restore should undo only the
        // second one.
        await _service.ExecuteAsync(RepairActionType.RenameFiles, [first], FolderOrganizationSettings.Default, "{artist} - {title}");
        await _service.ExecuteAsync(RepairActionType.RenameFiles, [second], FolderOrganizationSettings.Default, "{artist} - {title}");

        await _service.RestoreLatestBackupAsync();

        Assert.True(File.Exists(second.FilePath));
        // The first rename stays in effect: its original name is still missing and its renamed
        // file is still there.
        Assert.False(File.Exists(first.FilePath));
        Assert.True(File.Exists(Path.Combine(folder, "Artist - First.mp3")));
    }

    [Fact]
    public async Task Rename_OntoAnExistingTarget_GivesAFailedItemWithTheTargetExistsReason()
    {
        var folder = Path.Combine(_root, "library");
        var record = await RepairTestTracks.CreateAsync(folder, "track01.mp3", "Artist", "Title", "Album");
        // A folder of the target's name is not seen as a taken file name, so the move itself
        // runs into it.
        var target = Path.Combine(folder, "Artist - Title.mp3");
        Directory.CreateDirectory(target);

        // A blocked move still produces a result item instead of an exception; its message is the
        // localized text for the key.
        var result = await _service.ExecuteAsync(RepairActionType.RenameFiles, [record], FolderOrganizationSettings.Default, "{artist} - {title}");

        var item = Assert.Single(result.Items);
        Assert.Equal(RepairExecutionStatus.Failed, item.Status);
        Assert.Equal(LanguageCatalog.Get("repair.filename.target_exists"), item.Message);
        Assert.Equal(target, item.TargetFilePath);
        // A failed move leaves the source file where it was.
        Assert.True(File.Exists(record.FilePath));
    }

    [Fact]
    public async Task WriteLimit_CapsTheFilesChanged_AndProgressEndsOnOneFinalReportPerFile()
    {
        var folder = Path.Combine(_root, "library");
        var records = new List<MusicFileRecord>();
        for (var number = 1; number <= 3; number++)
        {
            records.Add(await RepairTestTracks.CreateAsync(folder, $"track0{number}.mp3", "Artist", $"Title {number}", "Album"));
        }

        var reports = new ConcurrentQueue<RepairProgressInfo>();

        // Worked example: three records with writeLimit 2 give two changed files and no item at
        // all for the third, so Items.Count is 2, not 3.
        var result = await _service.ExecuteAsync(
            RepairActionType.RenameFiles,
            records,
            FolderOrganizationSettings.Default,
            "{artist} - {title}",
            writeLimit: 2,
            progress: new CollectingProgress(reports));

        Assert.Equal(2, result.SucceededCount);
        Assert.Equal(2, result.Items.Count);
        Assert.True(File.Exists(records[2].FilePath));
        // Intermediate reports may also arrive. Only those flagged IsFinal are counted, one per
        // changed file, with ProcessedCount 1 and 2 in whatever order they land, hence Order().
        var finalReports = reports.Where(report => report.IsFinal).ToList();
        Assert.Equal(2, finalReports.Count);
        Assert.Equal([1, 2], finalReports.Select(report => report.ProcessedCount).Order());
        // TotalCount is the capped count, 2, not the three records passed in.
        Assert.All(reports, report => Assert.Equal(2, report.TotalCount));
    }

    [Fact]
    public async Task QuickRepair_RunsTheSelectedActionsInCanonicalOrder()
    {
        var library = Path.Combine(_root, "library");
        var record = await RepairTestTracks.CreateAsync(Path.Combine(library, "Loose"), "track01.mp3", "Artist", "Title", "Album");
        var settings = new FolderOrganizationSettings { TargetRootFolderPath = library };

        // The actions are given out of order and with a duplicate; the result holds one entry per
        // distinct action, with RenameFiles first.
        var result = await _service.ExecuteQuickRepairAsync(
            [record],
            [RepairActionType.OrganizeLibrary, RepairActionType.RenameFiles, RepairActionType.OrganizeLibrary],
            settings,
            "{artist} - {title}");

        Assert.Equal(
            [RepairActionType.RenameFiles, RepairActionType.OrganizeLibrary],
            result.Entries.Select(entry => entry.ActionType));
        Assert.All(result.Entries, entry => Assert.Equal(RepairExecutionStatus.Succeeded, entry.Result.Status));
        // Rename then organize gives the combined path: first renamed to Artist - Title.mp3, then
        // moved into Artist/Album.
        Assert.True(File.Exists(Path.Combine(library, "Artist", "Album", "Artist - Title.mp3")));
        // A single backup session id covers the whole quick repair.
        Assert.NotNull(result.BackupSessionId);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Cancelling_AfterAFileChanged_KeepsARestorePointForIt(bool quickRepair)
    {
        var folder = Path.Combine(_root, "library");
        var records = new List<MusicFileRecord>();
        // Four files, so some are still untouched when the cancellation fires.
        for (var number = 1; number <= 4; number++)
        {
            records.Add(await RepairTestTracks.CreateAsync(folder, $"track0{number}.mp3", "Artist", $"Title {number}", "Album"));
        }

        using var cancellation = new CancellationTokenSource();
        // Cancels on the first final report, so at least one file has already changed when the
        // token fires.
        var progress = new CancelOnFirstFinalReport(cancellation);
        // The same cancellation check runs through both entry points.
        Task run = quickRepair
            ? _service.ExecuteQuickRepairAsync(records, [RepairActionType.RenameFiles], FolderOrganizationSettings.Default, "{artist} - {title}", progress: progress, cancellationToken: cancellation.Token)
            : _service.ExecuteAsync(RepairActionType.RenameFiles, records, FolderOrganizationSettings.Default, "{artist} - {title}", progress: progress, cancellationToken: cancellation.Token);

        // ThrowsAnyAsync also accepts subclasses such as TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => run);

        // Even though the run threw, a backup session was kept, and restoring it brings the
        // changed files back.
        var restore = await _service.RestoreLatestBackupAsync();
        Assert.True(restore.RestoredCount > 0);
        // Files the run never reached were never moved, and the changed ones are restored, so
        // every original path exists.
        Assert.All(records, record => Assert.True(File.Exists(record.FilePath)));
    }

    /// <summary>
    /// Reports synchronously, unlike Progress&lt;T&gt;, so every report is in before the run returns.
    /// </summary>
    private sealed class CollectingProgress(ConcurrentQueue<RepairProgressInfo> reports) : IProgress<RepairProgressInfo>
    {
        public void Report(RepairProgressInfo value) => reports.Enqueue(value);
    }

    private sealed class CancelOnFirstFinalReport(CancellationTokenSource cancellation) : IProgress<RepairProgressInfo>
    {
        public void Report(RepairProgressInfo value)
        {
            // Intermediate reports are ignored; only a final one triggers the cancel.
            if (value.IsFinal)
            {
                cancellation.Cancel();
            }
        }
    }
}
