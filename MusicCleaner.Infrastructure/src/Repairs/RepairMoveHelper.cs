using MusicCleaner.Localization;

namespace MusicCleaner.Infrastructure.Repairs;

/// <summary>
/// Turns file-system failures of the file repairs and of restore into localized reasons.
/// </summary>
internal static class RepairMoveHelper
{
    private const int SharingViolation = 32;
    private const int LockViolation = 33;

    /// <summary>
    /// A target that already exists gets the rename or folder reason the app compares against: a
    /// move within the same folder is a rename, any other move is a folder move.
    /// </summary>
    public static RepairMoveFailureException CreateMoveFailureException(string sourcePath, string targetPath, Exception innerException)
    {
        var friendlyReason = File.Exists(targetPath) || Directory.Exists(targetPath)
            ? LanguageCatalog.Get(string.Equals(
                    Path.GetDirectoryName(Path.GetFullPath(sourcePath)),
                    Path.GetDirectoryName(Path.GetFullPath(targetPath)),
                    StringComparison.OrdinalIgnoreCase)
                ? "repair.filename.target_exists"
                : "repair.folder.target_exists")
            : GetFriendlyFileFailureReason(innerException);
        var systemDetail = LanguageCatalog.Format("repair.move.detail.system", sourcePath, targetPath, innerException.Message);
        return new RepairMoveFailureException(friendlyReason, systemDetail, targetPath, innerException);
    }

    /// <summary>
    /// The derived IO exceptions are matched before IOException itself; on Windows the low word of
    /// HResult tells a file held open by another program.
    /// </summary>
    public static string GetFriendlyFileFailureReason(Exception exception)
    {
        return LanguageCatalog.Get(exception switch
        {
            FileNotFoundException => "repair.move.reason.source_missing",
            DirectoryNotFoundException => "repair.move.reason.folder_missing",
            PathTooLongException => "repair.move.reason.path_too_long",
            UnauthorizedAccessException => "repair.move.reason.access_denied",
            IOException ioException when (ioException.HResult & 0xFFFF) is SharingViolation or LockViolation => "repair.move.reason.file_in_use",
            _ => "repair.move.reason.unknown"
        });
    }
}
