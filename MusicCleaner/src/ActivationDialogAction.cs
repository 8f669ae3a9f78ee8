/*
 * Names the outcomes an activation dialog can report, with None as zero default.
 */
namespace MusicCleaner;

public enum ActivationDialogAction
{
    None = 0,
    Activate = 1,
    Deactivate = 2
}
