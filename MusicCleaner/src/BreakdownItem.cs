using MusicCleaner.Core.Models;

namespace MusicCleaner;

/// <summary>
/// One line of the queue-card breakdown: the action whose track count it shows and the catalog
/// key that formats that count.
/// </summary>
internal sealed record BreakdownItem(RepairActionType ActionType, string TextKey);
