/*
 * Moves a unit toward a world point or graph cell, building on ExecutePathAction. Each constructor
 * asks an IPathBuilder for a path, discards it when it has no usable step and clamps its usable
 * steps to maxDistance. The builder overloads differ only in which IPathBuilder method they call
 * and what they pass along, such as units to ignore or ignore and stop rules. The resulting path,
 * which may be null, becomes the action's path details.
 */
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Actions;

namespace LORROTEC.FendeTia.Ai
{
    [SaveGameSerialize()]
    public class MoveToPointAction : ExecutePathAction
    {
        public MoveToPointAction()
        {
        }
        public MoveToPointAction(IUnit unit, UnityEngine.Vector3 targetPos, int maxDistance, IPathBuilder builder)
            : base(unit, BuildPath(builder, unit, targetPos, maxDistance))
        {
        }

        /// <summary>
        /// simple selects BuildPathSimple instead of the regular builder call; both results are cut
        /// the same way.
        /// </summary>
        public MoveToPointAction(IUnit unit, UnityEngine.Vector3 targetPos, int maxDistance, IPathBuilder builder, bool simple)
            : base(unit, simple ? BuildPathSimple(builder, unit, targetPos, maxDistance) : BuildPath(builder, unit, targetPos, maxDistance))
        {
        }

        public MoveToPointAction(IUnit unit, UnityEngine.Vector3 targetPos, int maxDistance, IPathBuilder builder, IUnit[] ignoreUnits)
            : base(unit, BuildPath(builder, unit, targetPos, maxDistance, ignoreUnits))
        {
        }

        /// <summary>
        /// These two constructors set the path, unit and State themselves instead of passing the
        /// path to the base constructor.
        /// </summary>
        public MoveToPointAction(IUnit unit, UnityEngine.Vector3 targetPos, int maxDistance, IPathBuilder builder, IUnit[] allUnits, IgnoreRule irule, StopRule srule)
        {
            _pathDetails = BuildPath(builder, unit, targetPos, maxDistance, allUnits, irule, srule);
            Unit = unit;
            State = AiActionState.NotStarted;
        }

        public MoveToPointAction(IUnit unit, int cellPos, int maxDistance, IPathBuilder builder, IUnit[] allUnits, IgnoreRule irule, StopRule srule)
        {
            _pathDetails = BuildPath(builder, unit, cellPos, maxDistance, allUnits, irule, srule);
            Unit = unit;
            State = AiActionState.NotStarted;
        }

        static IgCombat.PathDetails BuildPath(IPathBuilder builder, IUnit unit, UnityEngine.Vector3 pos, int maxDistance)
        {
            IgCombat.PathDetails path = builder.BuildPath(unit, pos);
            // A path with stepsAvailable below 1 cannot move the unit at all, so it is returned as
            // null, the same as a missing path.
            if (path == null || path.stepsAvailable < 1)
            {
                return null;
            }
            CutPath(path, maxDistance);
            return path;
        }

        static IgCombat.PathDetails BuildPathSimple(IPathBuilder builder, IUnit unit, UnityEngine.Vector3 pos, int maxDistance)
        {
            IgCombat.PathDetails path = builder.BuildPathSimple(unit, pos);
            if (path == null || path.stepsAvailable < 1)
            {
                return null;
            }
            CutPath(path, maxDistance);
            return path;
        }
       
        static IgCombat.PathDetails BuildPath(IPathBuilder builder, IUnit unit, UnityEngine.Vector3 pos, int maxDistance, IUnit[] ignoreUnits)
        {
            // Only this overload rejects a maxDistance of zero or less before calling the builder.
            if (maxDistance <= 0)
            {
                return null;
            }
            IgCombat.PathDetails path = builder.BuildPath(unit, pos, ignoreUnits);
            if (path == null || path.stepsAvailable < 1)
            {
                return null;
            }
            CutPath(path, maxDistance);
            return path;
        }

        static IgCombat.PathDetails BuildPath(IPathBuilder builder, IUnit unit, UnityEngine.Vector3 pos, int maxDistance, IUnit[] allUnits, IgnoreRule irule, StopRule srule)
        {
            IgCombat.PathDetails path = builder.BuildPath(unit, pos, allUnits, irule, srule);
            if (path == null || path.stepsAvailable < 1)
            {
                return null;
            }
            CutPath(path, maxDistance);
            return path;
        }

        static IgCombat.PathDetails BuildPath(IPathBuilder builder, IUnit unit, int cellPos, int maxDistance, IUnit[] allUnits, IgnoreRule irule, StopRule srule)
        {
            IgCombat.PathDetails path = builder.BuildPath(unit, cellPos, allUnits, irule, srule);
            if (path == null || path.stepsAvailable < 1)
            {
                return null;
            }
            CutPath(path, maxDistance);
            return path;
        }

        /// <summary>
        /// Changes the builder's PathDetails in place: stepsAvailable 7 with maxDistance 4 becomes
        /// 4, while 3 with maxDistance 4 stays 3. GetCostFor multiplies stepsAvailable by MoveCost,
        /// so cutting also lowers the cost. GetLastAvailableNode then indexes the path at the new
        /// stepsAvailable.
        /// </summary>
        static void CutPath(IgCombat.PathDetails pathDetails, int maxDistance)
        {
            if (pathDetails == null || pathDetails.stepsAvailable < 1)
            {
                return;
            }
            if (pathDetails.stepsAvailable > maxDistance)
            {
                pathDetails.stepsAvailable = maxDistance;
            }
        }
    }
}
