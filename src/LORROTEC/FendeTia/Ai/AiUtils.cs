/*
 * Static helpers for AI decisions. They pick the opposing side and choose the closest unit, point
 * or grid coordinate. They also test grid nodes for line of sight, smoke and locks through the
 * BrideRia and IgCombat singletons.
 */
using System.Collections.Generic;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;
using LORROTEC.FendeTia.AI;

namespace LORROTEC.FendeTia.Ai
{
    public class AiUtils
    {
        public AiUtils()
        {
        }

        public static IgUnit.Side GetEnemySide(IgUnit.Side side)
        {
            // Side 0 maps to 1, and every other value, not only 1, maps to 0.
            return (IgUnit.Side)((int)side == 0 ? 1 : 0);
        }

        public static IUnit SelectNearest(IUnit mainUnit, IEnumerable<IUnit> targets)
        {
            IUnit nearestTarget = null;
            float distance = float.MaxValue;
            foreach (IUnit unit in targets)
            {
                // Squared distances keep the ordering without a square root. On a tie the earlier
                // item wins, because equal distances are skipped. An empty sequence returns null.
                float currentDistance = (unit.Position - mainUnit.Position).sqrMagnitude;
                if (distance <= currentDistance)
                {
                    continue;
                }
                distance = currentDistance;
                nearestTarget = unit;
            }
            return nearestTarget;
        }

        public static Vector3 SelectNearest(IUnit unit, IEnumerable<Vector3> points)
        {
            Vector3? pos = null;
            float distance = float.MaxValue;
            foreach (Vector3 point in points)
            {
                float currentDistance = (point - unit.Position).sqrMagnitude;
                if (distance <= currentDistance)
                {
                    continue;
                }
                distance = currentDistance;
                pos = point;
            }
            // With no points, pos stays null, and reading Value throws InvalidOperationException.
            return pos.Value;
        }

        public static IgCoord SelectNearest(IUnit unit, IEnumerable<IgCoord> points)
        {
            IgCoord pos = IgCoord.invalid;
            float distance = float.MaxValue;
            foreach (var point in points)
            {
                float currentDistance = unit.Coord.RealDistanceSqr(point);
                if (distance <= currentDistance)
                {
                    continue;
                }
                distance = currentDistance;
                pos = point;
            }
            // With no points, the result is IgCoord.invalid.
            return pos;
        }


        public static bool CheckNoObstacles(IgCoord a, IgCoord b)
        {
            return BrideRia.instance.visibility.CheckLine(a, b);
        }
        public static bool UnitAt(IUnit unit, Vector3 pos)
        {
            // Compares only x and z, so a unit at a different height above the same spot still
            // counts as being at pos.
            return Vector2.Distance(new Vector2(unit.Position.x, unit.Position.z), new Vector2(pos.x, pos.z)) < 0.00001f;
        }
        public static bool IsInSmoke(IgCoord pos)
        {
            return IgCombat.instance.IsNodeVisibilityBlocked(pos);
        }
        public static bool IsInSmoke(Vector3 pos)
        {
            // Returns false without touching the grid when the BrideRia instance or its grid is
            // not available.
            if (!BrideRia.isInstantiated || BrideRia.instance.grid == null)
            {
                return false;
            }
            IgCoord c = BrideRia.instance.grid.RemapToCoord(pos);
            return IsInSmoke(c);
        }

        public static bool IsNearSmoke(IgCoord pos)
        {
            // Checks the node and its four orthogonal neighbours, stopping at the first blocked
            // one.
            return IgCombat.instance.IsNodeVisibilityBlocked(pos) ||
                   IgCombat.instance.IsNodeVisibilityBlocked(pos.east) ||
                   IgCombat.instance.IsNodeVisibilityBlocked(pos.west) ||
                   IgCombat.instance.IsNodeVisibilityBlocked(pos.north) ||
                   IgCombat.instance.IsNodeVisibilityBlocked(pos.south);
        }

        public static bool CheckNearSmokeByDifficulty(IgCoord pos)
        {
            // On EASY only the node itself counts; other difficulties also count its four
            // neighbours, so more cells are treated as smoky.
            if (AiSettings.Instance.Difficulty == IgMissionDifficulty.EASY)
            {
                return IsInSmoke(pos);
            }
            return IsNearSmoke(pos);
        }

        public static bool IsBlockedNode(int ind)
        {
            return BrideRia.instance.graph.IsNodeLocked(ind);
        }

    }

}
