/*
 * Builds movement paths for AI units on top of IgCombat's pathfinder by swapping the graph's
 * global node-lock delegate for one search and then restoring it. Most public builders compute a
 * normal path, which respects locks except possibly on the destination node. They also compute a
 * dumb path, which is planned through every lock and cut before the first locked node.
 * SelectBestPath chooses between the two, and the caller then trims stepsAvailable to stop near a
 * point, next to a unit, or at the first firing position. The overloads taking IgnoreRule and
 * StopRule instead lock only nodes occupied by chosen units, and they record where the path first
 * runs into a block.
 */
using System;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Services;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai
{
    public class PathBuilder : IPathBuilder, IInitializableService
    {
        public PathBuilder()
        {
        }

        public void Init(IServiceLocator locator)
        {
        }

        /// <summary>
        /// The destination node's lock is respected by the normal path here, unlike in the other
        /// builders.
        /// </summary>
        public IgCombat.PathDetails BuildPath(IUnit unit, Vector3 destination)
        {
            IgCombat.PathDetails normalPath = BuildPathSimple(unit, destination);
            IgCombat.PathDetails dumbPath = BuildDumbPath(unit, destination);
            return SelectBestPath(normalPath, dumbPath);
        }

        /// <summary>
        /// Cuts the path at the first node closer than distance to destination, with index 0
        /// skipped. Example: distance 2 and nodes 1..3 at 5, 3 and 1.5 give stepsAvailable 3. If no
        /// node is close enough, the path is returned unchanged.
        /// </summary>
        public IgCombat.PathDetails BuildPathAt(IUnit unit, Vector3 destination, float distance)
        {
            IgCombat.PathDetails path = BuildPathIgnoreDestLock(unit, destination);
            IgCombat.PathDetails dumbPath = BuildDumbPath(unit, destination);
            path = SelectBestPath(path, dumbPath);

            if (path == null)
                return path;

            for (int i = 1; i <= path.stepsAvailable; i++)
            {
                var position = BrideRia.instance.graph.GetNodePosition(path.path[i]);
                if (Vector3.Distance(position, destination) < distance)
                {
                    path.stepsAvailable = i;
                    return path;
                }
            }

            return path;
        }

        /// <summary>
        /// The target's own node is unlocked so a path can reach it. When every node including the
        /// last one is reachable, one step is removed so the unit stops beside the target. Example:
        /// 4 nodes with 3 steps gives 2 steps. Fewer than one step yields null.
        /// </summary>
        public IgCombat.PathDetails BuildPathToUnit(IUnit unit, IUnit target)
        {
            IgCombat.PathDetails path = BuildPathIgnoreDestLock(unit, target.Position);
            IgCombat.PathDetails dumbPath = BuildDumbPath(unit, target.Position);
            path = SelectBestPath(path, dumbPath);

            if (path == null) return null;
            if (path.stepsAvailable == path.path.Length - 1) path.stepsAvailable--;
            if (path.stepsAvailable < 1) return null;

            return path;
        }

        /// <summary>
        /// Scans nodes 0..stepsAvailable for the first one from which the target is in
        /// primary-attack range. Index 0 can give stepsAvailable 0, meaning firing without moving.
        /// A path through the target's cell yields null. If no node qualifies, the whole path is
        /// returned.
        /// </summary>
        public IgCombat.PathDetails BuildPathToFirePosition(IUnit unit, IUnit target)
        {
            IgCombat.PathDetails path = BuildPathIgnoreDestLock(unit, target.Position);
            IgCombat.PathDetails dumbPath = BuildDumbPath(unit, target.Position);
            path = SelectBestPath(path, dumbPath);

            if (path == null)
                return null;

            bool inSmoke = target.IsInSmoke();

            for (int i = 0; i <= path.stepsAvailable; i++)
            {
                var position = BrideRia.instance.graph.GetNodePosition(path.path[i]);
                var coord = IgGrid.instance.RemapToCoord(position);

                if (coord == target.Coord)
                    return null;

                bool isInRange = false;

                if (unit.IgUnit.parms.primary != null && 
                   (unit.IgUnit.parms.primary.zone == IgSkill.Zone.Custom || 
                    unit.IgUnit.parms.primary.zone == IgSkill.Zone.Custom_Single))
                {
                    // The custom zone is tested as if the unit stood at coord: the target is
                    // shifted back by the unit's offset from its current cell.
                    IgZone zone = unit.IgUnit.GetSkillCustomZone(unit.IgUnit.parms.primary);
                    if (zone != null)
                        isInRange = zone.Check(target.Coord - (coord - unit.Coord));
                }
                else
                    isInRange = coord.IsCoordInRange(target.Coord, unit.PrimaryAttackRange);

                if(isInRange)
                    if ((inSmoke && !unit.IgnoreSmoke()) ||
                        (AiUtils.CheckNoObstacles(coord, target.Coord)))
                    {
                        path.stepsAvailable = i;
                        return path;
                    }
            }

            return path;
        }

        /// <summary>
        /// Prefers the dumb path when the normal one is more than DumbPathCriteria times longer.
        /// Example: criteria 1.5 with 10 normal nodes and 6 dumb nodes gives 10 &gt; 9, so the dumb
        /// path wins. A dumb path with 0 steps then yields null rather than the normal path.
        /// </summary>
        private static IgCombat.PathDetails SelectBestPath(IgCombat.PathDetails normalPath, IgCombat.PathDetails dumbPath)
        {
            if (normalPath == null)
                return dumbPath;

            if (dumbPath == null)
                return normalPath;

            if(normalPath.path.Length > dumbPath.path.Length * AiSettings.Instance.DumbPathCriteria)
            {
                if (dumbPath.stepsAvailable == 0)
                    return null;
                return dumbPath;
            }

            return normalPath;
        }

        /// <summary>
        /// Returns null if the pathfinder fails, returns fewer than 2 nodes, or allows no step.
        /// Callers rely on a non-null result having at least one step.
        /// </summary>
        public IgCombat.PathDetails BuildPathSimple(IUnit unit, Vector3 destination)
        {
            int cell_index = BrideRia.instance.grid.FindCellIndexAt(destination);
            IgCombat.PathDetails path = new IgCombat.PathDetails();

            if (!IgCombat.instance.BuildPath(unit.IgUnit, cell_index, path))
            {
                return null;
            }

            if (path.path.Length < 2 || path.stepsAvailable < 1)
            {
                return null;
            }

            return path;
        }

        /// <summary>
        /// The wrapper unlocks only the destination node and defers every other node to the
        /// previous delegate. The finally block restores the global delegate even if path building
        /// throws.
        /// </summary>
        private IgCombat.PathDetails BuildPathIgnoreDestLock(IUnit unit, Vector3 destination)
        {
            IgGraph graph = BrideRia.instance.graph;
            IgGraph.NodeLockDelegate prevDelegate = graph.GetNodeLockDelegate();
            int targetNodeIndex = graph.FindNodeIndexAt(destination);

            graph.SetNodeLockDelegate((index) =>
            {
                return index != targetNodeIndex && prevDelegate(index);
            });

            IgCombat.PathDetails result;

            try
            {
                result = BuildPathSimple(unit, destination);
            }
            finally
            {
                graph.SetNodeLockDelegate(prevDelegate);
            }

            return result;
        }

        /// <summary>
        /// Because the locks have been restored by this point, the scan sees the real locks. It
        /// cuts one node before the first locked one, so a lock at node 1 leaves 0 steps.
        /// </summary>
        private IgCombat.PathDetails BuildDumbPath(IUnit unit, Vector3 destination)
        {
            IgCombat.PathDetails path = BuildPathIgnoreAllLocks(unit, destination);

            if (path == null)
                return null;

            var graph = BrideRia.instance.graph;

            for (int i = 1; i <= path.stepsAvailable; i++)
            {
                if(graph.IsNodeLocked(path.path[i]))
                {
                    path.stepsAvailable = i - 1;
                    return path;
                }
            }

            return path;
        }

        private IgCombat.PathDetails BuildPathIgnoreAllLocks(IUnit unit, Vector3 destination)
        {
            IgGraph graph = BrideRia.instance.graph;
            IgGraph.NodeLockDelegate prevDelegate = graph.GetNodeLockDelegate();
            graph.SetNodeLockDelegate((index) => false);

            IgCombat.PathDetails result;

            try
            {
                result = BuildPathSimple(unit, destination);
            }
            finally
            {
                graph.SetNodeLockDelegate(prevDelegate);
            }

            return result;
        }

        public IgCombat.PathDetails BuildPath(IUnit unit, Vector3 destination, IUnit[] ignoreUnits)
        {
            // Every listed unit blocks its node, and the path stops one node before the first
            // block.
            return BuildPath(unit, destination, ignoreUnits, (u) => true, (u) => 1);
        }

        /// <summary>
        /// Positions match when they are within 0.5 on each axis.
        /// </summary>
        private bool ComparePositions(Vector3 a, Vector3 b)
        {
            return Math.Abs(a.x - b.x) < 0.5 && 
                   Math.Abs(a.y - b.y) < 0.5 && 
                   Math.Abs(a.z - b.z) < 0.5;
        }

        public IgCombat.PathDetails BuildPath(IUnit unit, Vector3 destination, IUnit[] allUnits, IgnoreRule irule, StopRule srule)
        {
            int cell_index = BrideRia.instance.grid.FindCellIndexAt(destination);

            return BuildPathByCellIndex(unit, cell_index, allUnits, irule, srule);
        }

        public IgCombat.PathDetails BuildPath(IUnit unit, int cellDestination, IUnit[] allUnits, IgnoreRule irule, StopRule srule)
        {
            // Converts a cell id to the cell index the pathfinder expects.
            int cell_index = BrideRia.instance.grid.FindCellIndexById(cellDestination);

            return BuildPathByCellIndex(unit, cell_index, allUnits, irule, srule);
        }

        private IgCombat.PathDetails BuildPathByCellIndex(IUnit unit, int cellIndex, IUnit[] allUnits, IgnoreRule irule, StopRule srule)
        {
            var graph = BrideRia.instance.graph;
            IgGraph.NodeLockDelegate prevDelegate = graph.GetNodeLockDelegate();

            // Locks a node only when a unit from allUnits stands on it and irule accepts that
            // unit. With no units, nothing is locked.
            graph.SetNodeLockDelegate((index) =>
            {
                if (allUnits == null || allUnits.Length == 0)
                    return false;

                IUnit unitNear = GetUnitNearPosition(allUnits, graph.GetNodePosition(index));
                if (unitNear != null)
                    return irule(unitNear);
                return false;
            });

            IgCombat.PathDetails path = new IgCombat.PathDetails();

            // The return value is not used. The checks below decide from the path object.
            IgCombat.instance.BuildPath(unit.IgUnit, cellIndex, path);

            graph.SetNodeLockDelegate(prevDelegate);

            if (path == null || path.path.Length < 2 || path.stepsAvailable < 1)
            {
                return null;
            }

            // The scan covers the whole path, not just the reachable part, and it uses the
            // restored delegate. Example: first lock at node 4 with srule returning 1 gives 3
            // steps if that is shorter. The value is clamped at 0. srule receives null when none
            // of allUnits is near that node.
            bool first = true;
            path.blockCount = 0;
            for (int i = 1; i < path.path.Length; i++)
            {
                if (graph.IsNodeLocked(path.path[i]))
                {
                    if(first)
                    {
                        var unit2 = GetUnitNearPosition(allUnits, graph.GetNodePosition(path.path[i]));
                        var newStepsAvailable = i - srule(unit2);
                        if (newStepsAvailable < path.stepsAvailable)
                        {
                            path.stepsAvailable = i - srule(unit2);
                            path.firstBlock = i;
                        }
                        if (path.stepsAvailable < 0) path.stepsAvailable = 0;
                        first = false;
                    }
                    path.blockCount++;
                }
            }

            return path;
        }

        private IUnit GetUnitNearPosition(IUnit[] units, Vector3 pos)
        {
            // Returns the first unit in array order within the ComparePositions tolerance.
            if (units == null || units.Length == 0)
                return null;

            for (int i = 0; i < units.Length; i++)
            {
                if(ComparePositions(units[i].Position, pos))
                {
                    return units[i];
                }
            }
            return null;
        }
    }
}
