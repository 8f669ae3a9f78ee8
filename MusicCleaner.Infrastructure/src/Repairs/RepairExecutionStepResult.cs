using MusicCleaner.Core.Models;

namespace MusicCleaner.Infrastructure.Repairs;

/// <summary>
/// The outcome of one repair step on one file. Changed=false means the file was left as it was
/// (skipped); NewFilePath is set when the step renamed or moved the file.
/// </summary>
internal sealed record RepairExecutionStepResult(
    bool Changed,
    string Message,
    string? NewFilePath = null,
    string? DetailMessage = null,
    RepairOnlineMatchSuggestion? OnlineMatchSuggestion = null);
