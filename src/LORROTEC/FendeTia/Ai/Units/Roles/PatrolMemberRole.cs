/*
 * Patrol member role that records the unit acting as its leader, marked with attributes for
 * save-game serialization.
 */
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Roles
{
    [SaveGameSerialize]
    public class PatrolMemberRole : IUnitRole
    {
        /// <summary>
        /// Leaves Leader null; only the other constructor assigns it.
        /// </summary>
        public PatrolMemberRole() {}

        public PatrolMemberRole(IUnit leader)
        {
            Leader = leader;
        }

        [Serialize]
        public IUnit Leader { get; private set; }

        public override string ToString()
        {
            return "Patrol member";
        }
    }
}
