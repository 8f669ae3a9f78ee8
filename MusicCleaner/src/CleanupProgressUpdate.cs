namespace MusicCleaner;

/// <summary>
/// One state of the repair progress panel, as queued from the repair's progress callback.
/// </summary>
internal sealed record CleanupProgressUpdate(
    string Title,
    string Detail,
    string CurrentItem,
    int Processed,
    int Total,
    bool CanCancel);
