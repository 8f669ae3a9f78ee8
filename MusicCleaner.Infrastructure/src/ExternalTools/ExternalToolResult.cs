namespace MusicCleaner.Infrastructure.ExternalTools;

/// <summary>
/// What one run of an outside program left behind: its exit code and everything it printed.
/// </summary>
internal sealed record ExternalToolResult(int ExitCode, string StandardOutput, string StandardError);
