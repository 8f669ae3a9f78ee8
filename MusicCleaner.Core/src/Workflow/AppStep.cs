/*
 * Lists the three workflow steps, with explicit values 1 through 3.
 */
namespace MusicCleaner.Core.Workflow;

public enum AppStep
{
    Scan = 1,
    Fix = 2,
    Results = 3
}
