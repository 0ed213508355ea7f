using System;
using UnityEngine;
using System.Collections.Generic;
using LORROTEC.FendeTia.AI;
using System.Linq;

namespace LORROTEC.FendeTia.AI
{
    public static class AiExtensions
    {
        /// <summary>
        /// AP needed to walk the available part of the path, for example 3 steps at a move cost of
        /// 2 gives 6.
        /// </summary>
        public static int GetCostFor(this IgCombat.PathDetails pathDetails, LORROTEC.FendeTia.AI.Units.IUnit unit)
        {
            return pathDetails.stepsAvailable * unit.MoveCost;
        }

        public static IgGraph.Node GetLastAvailableNode(this IgCombat.PathDetails pathDetails)
        {
            // This indexes path at stepsAvailable, so the path array must hold at least
            // stepsAvailable + 1 entries.
            return BrideRia.instance.graph[pathDetails.path[pathDetails.stepsAvailable]];
        }
        /// <summary>
        /// Find neighbour node that is farthermost from given point (origin). Locked nodes and node in <paramref name="excluded"/> are ignored.
        /// </summary>
        /// <param name="graph"></param>
        /// <param name="nodeIndex">Central point.</param>
        /// <param name="from">Hypotetical center of circle around which <paramref name="nodeIndex"/> "rotate"</param>
        /// <param name="excluded">Indeces of nodes that cannot be selected.</param>
        /// <returns>Index of farthermost node. "-1" if no suitable node found</returns>
        public static int FindFarthermostNeighbour(this IgGraph graph, int nodeIndex, Vector3 from, IEnumerable<int> excluded)
        {
            // Starting maxDist at 0 with a strict comparison means a neighbour sitting exactly on
            // from can never be chosen.
            float maxDist = 0f;
            int maxIndex = -1;
            foreach (int neughbour in graph[nodeIndex].validNeighbours)
            {
                if (graph.IsNodeLocked(neughbour))
                {
                    continue;
                }
                if (excluded.Contains(neughbour))
                {
                    continue;
                }
                // Squared distances are compared, which keeps the same order as real distances
                // while skipping the square root.
                float dist = (from - graph[neughbour].position).sqrMagnitude;
                if (dist > maxDist)
                {
                    maxDist = dist;
                    maxIndex = neughbour;
                }
            }
            return maxIndex;
        }

    }

}
