/*
 * Moves a unit toward another unit, its leader, while keeping a gap between them. The constructor
 * builds a path with IPathBuilder.BuildPathToUnit and shortens stepsAvailable before handing the
 * path to ExecutePathAction, which then carries out the movement. A missing path, or one with no
 * steps, is passed on as null, so the base action reports itself unavailable.
 */
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Actions
{
    [SaveGameSerialize]
    public class FollowUnitAction : ExecutePathAction
    {
        /// <summary>
        /// Horizontal distance inside which a path node counts as too close to the leader.
        /// </summary>
        [DoNotSerialize]
        public readonly static float AcceptableDistance = 5f;
        
        public FollowUnitAction() 
        {
        }

        public FollowUnitAction(AI.Units.IUnit unit, AI.Units.IUnit leader, IPathBuilder builder) : base(unit, BuildPath(builder, unit, leader))
        {
        }

        private static IgCombat.PathDetails BuildPath(IPathBuilder pathBuilder, AI.Units.IUnit unit, AI.Units.IUnit leader)
        {
            var path = pathBuilder.BuildPathToUnit(unit, leader);
            if (path == null || path.stepsAvailable < 1)
                return null;

            CutPath(path, leader);

            return path;
        }
        /// <summary>
        /// Walks the allowed steps in order and stops before the first node that lies within
        /// AcceptableDistance of the leader. For example, if node 3 is 4 units away, stepsAvailable
        /// becomes 3. If node 0 is that close, stepsAvailable becomes 0 and the base action treats
        /// the path as unavailable.
        /// </summary>
        private static void CutPath(IgCombat.PathDetails pathDetails, AI.Units.IUnit leader)
        {
            var leaderPos = new Vector2(leader.Position.x, leader.Position.z);
            for (var i = 0; i < pathDetails.stepsAvailable; i++)
            {
                var node = IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodePosition(pathDetails.path[i]);
                if (Vector2.Distance(new Vector2(node.x, node.z), leaderPos) < AcceptableDistance)
                {
                    pathDetails.stepsAvailable = i;
                    return;
                }
            }

            //If last node was reached - cut a node to avoid collision!
            if (pathDetails.stepsAvailable == pathDetails.path.Length - 1)
                pathDetails.stepsAvailable = pathDetails.stepsAvailable - 1;
        }
    }
}
