namespace MusicCleaner.Infrastructure.Repairs;

/// <summary>
/// A rename or move that failed on disk. It carries a short reason for the user and the system's
/// own text, so the runner can turn it into a Failed item without losing either.
/// </summary>
internal sealed class RepairMoveFailureException : Exception
{
    public RepairMoveFailureException(string friendlyReason, string systemDetail, string? targetPath, Exception innerException)
        : base(systemDetail, innerException)
    {
        FriendlyReason = friendlyReason;
        SystemDetail = systemDetail;
        TargetPath = targetPath;
    }

    public string? TargetPath { get; }

    public string FriendlyReason { get; }

    public string SystemDetail { get; }
}
