namespace MusicCleaner.Infrastructure.Repairs;

/// <summary>
/// Handed to each repair step so it can report which stage of one file's repair is running (for
/// example a lyrics lookup). The owner turns each report into a non-final progress report.
/// </summary>
internal sealed class RepairItemProgressReporter
{
    private readonly Action<string?> _report;

    public RepairItemProgressReporter(Action<string?> report)
    {
        _report = report;
    }

    public void Report(string stageDetail)
    {
        _report(stageDetail);
    }
}
