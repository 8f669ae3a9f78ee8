/*
 * Names the outcomes TrialExpiredDialog reports through SelectedAction; None means no button
 * chose.
 */
namespace MusicCleaner;

public enum TrialExpiredAction
{
    None = 0,
    Upgrade = 1,
    EnterKey = 2,
    Close = 3
}
