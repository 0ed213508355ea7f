/*
 * Finds a squad's patrol route by scanning all active IgPatrolRoute objects and returning the
 * first whose SquadName matches, or null if none does.
 */
namespace LORROTEC.FendeTia.Ai {
    using System.Collections.Generic;
    using System.Linq;
    using UnityEngine;

    public class SquadRouteProvider : ISquadRouteProvider {
        public IgPatrolRoute FindRouteForSquad(string squadName) {
            IEnumerable<IgPatrolRoute> patrolRoutes = Object.FindObjectsOfType(typeof (IgPatrolRoute)).Cast<IgPatrolRoute>();
            return patrolRoutes.FirstOrDefault(r => r.SquadName == squadName);
        }
    }
}
