/*
 * Carries out two repair steps that move one music file: renaming it in place from a name
 * template, and moving it into a folder built from its tags under an organization root. Each step
 * first checks whether a move is needed and, if not, returns a result whose first value is false
 * with a localized reason. Otherwise it locks the source and target directories through
 * DirectoryOperationGate before calling File.Move. After organizing, empty source folders can be
 * pruned upward to a boundary, and that outcome is appended to the result's detail text.
 */
using MusicCleaner.Core.Models;
using MusicCleaner.Core.Parsing;

namespace MusicCleaner.Infrastructure.Repairs;

internal sealed class FileOrganizationRepairService
{
    /// <summary>
    /// On success the result carries the new full path as its third value and, when the template
    /// name had to be shortened, a detail note; a failed move is wrapped by RepairMoveHelper and
    /// thrown rather than returned.
    /// </summary>
    public async Task<RepairExecutionStepResult> ApplyRenameFileAsync(
        MusicFileRecord record,
        string? renameTemplate,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        itemProgress.Report(MusicCleaner.Localization.LanguageCatalog.Get("repair.progress.filename.preparing"));

        var currentDirectory = Path.GetDirectoryName(record.FilePath) ?? string.Empty;
        if (!FileNameHeuristics.TryBuildAvailableRepairFileName(
                record,
                renameTemplate,
                currentDirectory,
                out var targetFileName,
                out var wasShortened))
        {
            return new RepairExecutionStepResult(false, MusicCleaner.Localization.LanguageCatalog.Get("repair.filename.invalid_template"), null, null, null);
        }

        // Case-insensitive, so a target differing only in letter case counts as already clean and
        // no case-only rename is attempted.
        if (string.Equals(record.FileName, targetFileName, StringComparison.OrdinalIgnoreCase))
        {
            return new RepairExecutionStepResult(
                false,
                MusicCleaner.Localization.LanguageCatalog.Get("repair.filename.already_clean"),
                null,
                null,
                null);
        }

        var targetPath = Path.Combine(Path.GetFullPath(currentDirectory), targetFileName);
        // Compared as full strings, so this matches only when record.FilePath is already in the
        // same absolute form that Path.Combine produces here.
        if (string.Equals(record.FilePath, targetPath, StringComparison.OrdinalIgnoreCase))
        {
            return new RepairExecutionStepResult(false, MusicCleaner.Localization.LanguageCatalog.Get("repair.filename.already_target"), null, null, null);
        }

        // For a rename both entries are the same folder, which the gate collapses into one lock;
        // the lock is held until the method returns.
        using var operationLock = await DirectoryOperationGate.AcquireAsync(
            [currentDirectory, Path.GetDirectoryName(targetPath)],
            cancellationToken);

        try
        {
            File.Move(record.FilePath, targetPath);
        }
        catch (Exception exception)
        {
            throw RepairMoveHelper.CreateMoveFailureException(record.FilePath, targetPath, exception);
        }

        return new RepairExecutionStepResult(
            true,
            MusicCleaner.Localization.LanguageCatalog.Format(
                "repair.filename.renamed",
                Path.GetFileName(targetPath)),
            targetPath,
            wasShortened ? MusicCleaner.Localization.LanguageCatalog.Get("repair.move.detail.shortened_filename") : null,
            null);
    }

    /// <summary>
    /// The target is the organization root, then the tag-built relative folder, then an available
    /// name for the existing file name; e.g. with root D:\Library and relative folder Artist\Album,
    /// Song.mp3 goes to D:\Library\Artist\Album\Song.mp3 unless that name has to change.
    /// </summary>
    public async Task<RepairExecutionStepResult> ApplyOrganizeLibraryAsync(
        MusicFileRecord record,
        FolderOrganizationSettings folderOrganizationSettings,
        RepairItemProgressReporter itemProgress,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        itemProgress.Report(MusicCleaner.Localization.LanguageCatalog.Get("repair.progress.folder.preparing"));

        if (!FileNameHeuristics.TryBuildFolderPath(record, folderOrganizationSettings.Template, out var relativeDirectory))
        {
            return new RepairExecutionStepResult(false, MusicCleaner.Localization.LanguageCatalog.Get("repair.folder.missing_required_tags"), null, null, null);
        }

        var currentDirectory = Path.GetDirectoryName(record.FilePath);
        // A file with no parent directory, such as one given by a root path, cannot be organized.
        if (string.IsNullOrWhiteSpace(currentDirectory))
        {
            return new RepairExecutionStepResult(false, MusicCleaner.Localization.LanguageCatalog.Get("repair.folder.invalid_directory"), null, null, null);
        }

        var organizationRootDirectory = FileNameHeuristics.GetOrganizationRootDirectory(
            record.FilePath,
            folderOrganizationSettings.TargetRootFolderPath,
            relativeDirectory);
        var targetDirectory = Path.Combine(organizationRootDirectory, relativeDirectory);
        if (!FileNameHeuristics.TryBuildAvailableFileNameForPath(
                targetDirectory,
                record.FileName,
                record.FilePath,
                out var targetFileName,
                out var wasShortened))
        {
            return new RepairExecutionStepResult(false, MusicCleaner.Localization.LanguageCatalog.Get("repair.folder.invalid_directory"), null, null, null);
        }

        var targetPath = Path.Combine(Path.GetFullPath(targetDirectory), targetFileName);
        // The file already sits at its organized location, so nothing is moved and no folder
        // cleanup runs.
        if (string.Equals(record.FilePath, targetPath, StringComparison.OrdinalIgnoreCase))
        {
            return new RepairExecutionStepResult(
                false,
                MusicCleaner.Localization.LanguageCatalog.Get("repair.folder.already_target"),
                null,
                null,
                null);
        }

        using var operationLock = await DirectoryOperationGate.AcquireAsync(
            [currentDirectory, Path.GetDirectoryName(targetPath)],
            cancellationToken);

        // The target folder is created only after the lock is taken, just before the move that
        // needs it.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        try
        {
            File.Move(record.FilePath, targetPath);
        }
        catch (Exception exception)
        {
            throw RepairMoveHelper.CreateMoveFailureException(record.FilePath, targetPath, exception);
        }

        // Cleanup runs after the move and still under the directory lock, because the move is what
        // may have left the source folder empty.
        var folderCleanupDetail = BuildFolderCleanupDetailMessage(currentDirectory, folderOrganizationSettings);
        return new RepairExecutionStepResult(
            true,
            MusicCleaner.Localization.LanguageCatalog.Format("repair.folder.moved", targetPath),
            targetPath,
            CombineDetails(
                wasShortened ? MusicCleaner.Localization.LanguageCatalog.Get("repair.move.detail.shortened_filename") : null,
                folderCleanupDetail),
            null);
    }

    /// <summary>
    /// Returns null when cleanup is off; otherwise it returns a message naming the first removed
    /// folder, which is the source folder itself, and how many ancestors went after it. For
    /// example, removing A\B\C, then A\B, then A gives A\B\C and 2.
    /// </summary>
    private static string? BuildFolderCleanupDetailMessage(string sourceDirectory, FolderOrganizationSettings settings)
    {
        if (!settings.DeleteEmptySourceFoldersAfterOrganizing)
        {
            return null;
        }

        var cleanupBoundary = GetCleanupBoundary(sourceDirectory, settings.TargetRootFolderPath);
        var removedDirectories = DeleteEmptyDirectoriesUpward(sourceDirectory, cleanupBoundary);
        return removedDirectories.Count switch
        {
            0 => MusicCleaner.Localization.LanguageCatalog.Get("repair.folder.cleanup.nothing_removed"),
            1 => MusicCleaner.Localization.LanguageCatalog.Format("repair.folder.cleanup.removed_single", removedDirectories[0]),
            _ => MusicCleaner.Localization.LanguageCatalog.Format(
                "repair.folder.cleanup.removed_multiple",
                removedDirectories[0],
                removedDirectories.Count - 1)
        };
    }

    /// <summary>
    /// Without a target root the boundary is the parent of the source folder, so at most the source
    /// folder itself can be removed.
    /// </summary>
    private static string GetCleanupBoundary(string sourceDirectory, string? targetRootFolderPath)
    {
        return !string.IsNullOrWhiteSpace(targetRootFolderPath)
            ? Path.GetFullPath(targetRootFolderPath)
            : Path.GetDirectoryName(Path.GetFullPath(sourceDirectory)) ?? Path.GetFullPath(sourceDirectory);
    }

    private static List<string> DeleteEmptyDirectoriesUpward(string sourceDirectory, string cleanupBoundary)
    {
        var removedDirectories = new List<string>();
        var currentDirectory = Path.GetFullPath(sourceDirectory);
        // Trailing separators are trimmed so IsPathWithin appends exactly one, which makes the
        // boundary folder itself fail the check and never be deleted.
        var boundary = Path.GetFullPath(cleanupBoundary).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

        // Walks upward from the source folder, deleting each folder that exists and is empty, and
        // stops at the first missing or non-empty one or at the boundary. With target root
        // D:\Library and source D:\Library\Old\Album emptied by the move, Album and then Old are
        // removed if Old held nothing else.
        while (IsPathWithin(currentDirectory, boundary))
        {
            if (!Directory.Exists(currentDirectory) || !IsDirectoryEmpty(currentDirectory))
            {
                break;
            }

            // Non-recursive, so only a folder that is still empty is removed; an entry created in
            // the meantime makes this call throw.
            Directory.Delete(currentDirectory, recursive: false);
            removedDirectories.Add(currentDirectory);

            var parent = Path.GetDirectoryName(currentDirectory);
            if (string.IsNullOrWhiteSpace(parent))
            {
                break;
            }

            currentDirectory = parent;
        }

        return removedDirectories;
    }

    /// <summary>
    /// Prefix test with a separator appended, so D:\Library does not count as inside D:\Lib, and
    /// the boundary path itself is outside. A source folder outside the boundary is therefore never
    /// touched.
    /// </summary>
    private static bool IsPathWithin(string path, string boundary)
    {
        var normalizedBoundary = boundary.EndsWith(Path.DirectorySeparatorChar) || boundary.EndsWith(Path.AltDirectorySeparatorChar)
            ? boundary
            : boundary + Path.DirectorySeparatorChar;
        return path.StartsWith(normalizedBoundary, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDirectoryEmpty(string path)
    {
        // Reads at most one entry instead of listing the whole folder.
        using var entries = Directory.EnumerateFileSystemEntries(path).GetEnumerator();
        return !entries.MoveNext();
    }

    private static string? CombineDetails(params string?[] details)
    {
        // Blank entries are dropped and the rest are joined on separate lines; if every entry is
        // blank, null is returned so the result carries no detail.
        var combined = details.Where(detail => !string.IsNullOrWhiteSpace(detail)).ToArray();
        return combined.Length == 0 ? null : string.Join(Environment.NewLine, combined);
    }
}
