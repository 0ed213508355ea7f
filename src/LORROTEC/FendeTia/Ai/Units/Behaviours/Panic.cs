/*
 * Makes a panicking unit flee. From its current graph node it walks as many steps as its AP can
 * pay for, each time to the neighbour farthest from a threat point, and orders a single move to
 * the last node reached. The threat is the nearest known target, or a random point within 5 units
 * when no target is known. Nodes visited are kept in a saved exclusion list, cut to the latest ten
 * before each walk, so flight on later turns avoids nodes it has just left.
 */
using System.Collections.Generic;
using System.Linq;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.AI.Units;
using UnityEngine;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using Serialization;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public class Panic : AbstractBehaviour, IServiceCreator
    {
        private const int RandomVectorLen = 5;
        private const int MaxPathToExclude = 10;

        [Serialize]
        private List<int> _excluded = new List<int>();

        public override BehaviourType BehaviourType
        {
            get
            {
                return BehaviourType.Panic;
            }
        }

        public override IAiAction SelectAction()
        {
            AbstractBehaviour.Logger.Debug("Unit #" + this.UnitAi.Unit.Id + " is in panic state");
            IUnit unit = this.UnitAi.Unit;
            if (unit.Ap < unit.MoveCost)
            {
                return null;
            }
            
            // Example: Ap 7 with MoveCost 2 gives 3 steps.
            Vector3 dest = this.GetEscapeDestination(unit.Ap / unit.MoveCost);
            if (AiUtils.UnitAt(unit, dest))
            {
                return null;
            }
            IAiAction action = ActionFactory.CreateMoveAction(unit, dest);
            if (action == null || !action.IsAvaliableAction)
                return null;
            return action;
        }

        private Vector3 GetEscapeDestination(int stepCount)
        {
            Vector3 threatPos = this.GetThreatPos();
            IgGraph graph = IgSingletonMonoBehaviour<BrideRia>.instance.graph;
            int currentIndex = graph.FindNodeIndexAt(this.UnitAi.Unit.Position);
            // Keeps only the last MaxPathToExclude entries; the walk below may add more
            // afterwards.
            if (_excluded.Count() > MaxPathToExclude)
            {
                _excluded = _excluded.Skip(_excluded.Count - MaxPathToExclude).ToList();
            }
            
            for (int i = 0; i < stepCount; i++)
            {
                // The current node is excluded before the search so the walk cannot return to it.
                // A result of -1 means no neighbour is left, and the unit flees only as far as it
                // got.
                _excluded.Add(currentIndex);
                int neighbourIndex = graph.FindFarthermostNeighbour(currentIndex, threatPos, _excluded);
                if (neighbourIndex == -1)
                {
                    break;
                }
                currentIndex = neighbourIndex;
            }

            return graph[currentIndex].position;
        }

        private Vector3 GetThreatPos()
        {
            Vector3 result;
            if (UnitAi.Perception.HasAnyTarget())
            {
                IgCoord lastKnownCoord;
                IUnit target = UnitAi.Perception.GetNearestKnownTarget(out lastKnownCoord);
                // The target's current position is used as the threat.
                result = target.Position;
            }
            else
            {
                // A random horizontal offset of up to RandomVectorLen, so a unit with no known
                // threat runs from an arbitrary direction.
                Vector2 randomInCircle = Random.insideUnitCircle * RandomVectorLen;
                result = UnitAi.Unit.Position + new Vector3(randomInCircle.x, 0, randomInCircle.y);
            }
            return result;
        }
    }
}
