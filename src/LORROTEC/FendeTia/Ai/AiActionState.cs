/*
 * Action states: not started, in progress, or one of four endings.
 */
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
    public enum AiActionState
    {
        NotStarted,
        InProgress,
        SuccessfullyCompleted,
        NoMoreAp,
        UnitKilled,
        Interrupted,
    }
}
