/*
 * Contract that looks up a patrol route by squad name.
 */
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
    public interface ISquadRouteProvider
    {
        IgPatrolRoute FindRouteForSquad(string squadName);
    }
}
