/*
 * Two awareness levels: Calm is 0 and ReadyToFight is 1.
 */
namespace LORROTEC.FendeTia.Ai.Units
{
    public enum PerceptionState {
        Calm,
        ReadyToFight,
    }
}
