/*
 * Moves a unit along a polyline of path points, each tagged with a graph node id. The constructor
 * precomputes segment lengths and directions. Each update advances a committed path distance,
 * converts it to a point and a segment index, charges AP and reports node entry when the index
 * grows, and steers the unit toward a point targetOffset further along the path. Dead bodies found
 * on path points in OnStart make the walker pause until each burial ends. Interrupt cuts the path
 * so it ends at the next point.
 */
using UnityEngine;

public class IgAiTaskFollowPath : IgAiTask
{
    /// <summary>
    /// A dead body on a path point. node is that point's index, and distance is the path length up
    /// to the point before it.
    /// </summary>
    private struct DeadUnitOnPath
    {
        public float distance;

        public IgUnit unit;

        public int node;
    }

    /// Initialization
    public IgAiTaskFollowPath(IgUnit unit, Vector3[] pathPoints, int[] nodeIds, float offset, bool dontSpendAP) : base(unit)
    {
        this.pathPoints = pathPoints;
        this.pathLength = 0f;
        this.nodeIds = nodeIds;
        this.dontSpendAP = dontSpendAP;

        // N points give N-1 segments. segmentsDir holds unit vectors, and pathLength is the sum of
        // all segment lengths.
        int segmentNum = pathPoints.Length - 1;
        this.segmentsLen = new float[segmentNum];
        this.segmentsDir = new Vector3[segmentNum];
        for (int i = 0; i < pathPoints.Length - 1; i++)
        {
            this.segmentsDir[i] = pathPoints[i+1] - pathPoints[i];
            this.segmentsLen[i] = this.segmentsDir[i].magnitude;
            this.segmentsDir[i].Normalize();
            this.pathLength += segmentsLen[i];
        }
        this.targetPathPosition = 0f;
        this.targetOffset = offset;
    }

    /// Get the number of nodes passed
    public int nodesPassed
    {
        get
        {
            // The index of the segment the unit is on, which equals the last path point it has
            // passed.
            return currentNodeIndex;
        }
    }

    /// Follow the path
    public override void OnExecute(float dt)
    {
        base.OnExecute(dt);

        // Movement and turning are scaled by the global runSpeed factor.
        dt *= IgSingletonClassic<BrideRiaOptions>.instance.runSpeed;

        if (pathPoints.Length == 0)
        {
            ChangeState(IgTask.State.Finished);
        }

        var endPos = pathPoints[pathPoints.Length - 1];

        float distToEnd = Vector3.Distance(endPos, unit.position);
        // Within 0.05 of the last point, the unit snaps to it and the task finishes.
        if (distToEnd < 0.05f)
        {
            unit.SetupPosition(endPos);

            ChangeState(IgTask.State.Finished);
            return;
        }

        float pathPos;
        Vector3 newPos;
        int newNodeIdx;
        if (!unit.turboMode)
        {
            // The committed distance grows by moveSpeed times dt and is capped at the end of the
            // path. Turbo mode instead jumps one point per update.
            pathPos = Mathf.Min(pathLength, targetPathPosition + unit.moveSpeed * dt);
            
            GetPathPointAndNode(pathPos, out newPos, out newNodeIdx);
        }
        else
        {
            newNodeIdx = Mathf.Min(currentNodeIndex + 1, pathPoints.Length - 1);
            newPos = pathPoints[newNodeIdx];
            pathPos = PathLengthToNode(newNodeIdx);
        }

        // ретерь надо определить - убитые ли юниты на нашем пути...
        if (nextDeadUnitIdx != -1 && nextDeadUnitIdx < deadUnits.Length && nextDeadUnitIdx != deadUnitIdx)
        {
            var deadUnit = deadUnits[nextDeadUnitIdx];
            var dui = deadUnit.node;
            if (!unit.turboMode)
            {
                // Burial starts halfway between the two points before the body. For a body at
                // point 3, that is the middle of the segment from point 1 to point 2.
                var ed = Mathf.Lerp(PathLengthToNode(dui - 1), PathLengthToNode(dui - 2), 0.5f);
                if (pathPos >= ed)
                {
                    deadUnitIdx = nextDeadUnitIdx;
                    deadUnit.unit.BuryDeadBody(unit);
                    // If the buried unit is busy, the walker goes idle. Resetting startRunDelay to
                    // -1 restarts the run animation afterward.
                    if (!deadUnit.unit.IsIdling())
                    {
                        unit.animator.SwitchToIdle();
                        startRunDelay = -1;
                    }
                }
            }
            else
            {
                // In turbo mode bodies are buried without waiting, and the walker moves on to the
                // next one.
                deadUnit.unit.BuryDeadBody(unit);
                nextDeadUnitIdx++;
            }
        }
        // The walker stands still until the buried unit is idling again, then targets the next
        // body.
        if (deadUnitIdx != -1)
        {
            var unitToBury = deadUnits[deadUnitIdx].unit;
            if (unitToBury.IsIdling())
            {
                nextDeadUnitIdx = deadUnitIdx + 1;
                deadUnitIdx = -1;
            }
            else
            {
                return;
            }
        }

        // startRunDelay holds three states: -1 means the run animation has not started, a positive
        // value counts down before movement begins, and 0 means running.
        if (startRunDelay < 0f && !unit.turboMode)
        {
            unit.animator.SwitchToRun();
            startRunDelay = 0.1f;
        }

        if (startRunDelay > 0f && !unit.turboMode)
        {
            startRunDelay -= dt;
            if (startRunDelay > 0f)
                return;
            startRunDelay = 0f;
        }

        targetPathPosition = pathPos;

        if (newNodeIdx > currentNodeIndex)
        {
            // AP is charged for the points from the old next point through the new next point,
            // spread over the time needed for the next segment.
            ChangeMoveAP(currentNodeIndex + 1, newNodeIdx + 1, GetTimeToNextNode(currentNodeIndex + 1));
            var oldNodeIndex = currentNodeIndex;
            currentNodeIndex = newNodeIdx;
            // check - may be next node is (almost) same...
            if (currentNodeIndex + 1 < nodeIds.Length)
            {
                var oldNodeId = nodeIds[oldNodeIndex + 1];
                var curNodeId = nodeIds[currentNodeIndex + 1];
                if (curNodeId != oldNodeId)
                {
                    OnNodeEnter(curNodeId);
                }
            }
        }

        // The look-ahead point sets the heading. The unit itself trails behind it.
        GetPathPointAndNode(targetPathPosition + targetOffset, out newPos, out newNodeIdx);

        // only direction matters
        var dir = newPos - unit.position;
        if (dir.sqrMagnitude > 0.001f)
        {
            var targetAngle = IgMath.DirectionToYaw(dir);
            var angleDiff = IgMath.AngleDiff(unit.angle, targetAngle);
            if (!unit.turboMode)
            {
                // rotate
                if (Mathf.Abs(angleDiff) < 0.05f)
                {
                    unit.angle = targetAngle;
                }
                else
                {
                    unit.angle = unit.angle + Mathf.Sign(angleDiff) * Mathf.Min(Mathf.Abs(angleDiff), unit.parms.rotationSpeed * dt);
                }
                
                // move
                float dist = dir.magnitude;
                // A step never goes past the look-ahead point and never exceeds moveSpeed times
                // dt.
                unit.MoveUnit(unit.position + dir.normalized * Mathf.Min(dist, unit.moveSpeed * dt));
            }
            else
            {
                unit.angle = targetAngle;
                unit.MoveUnit(newPos);
            }
        }
    }

    /// <summary>
    /// Counts id changes after index 1 up to index 2. Example: ids [5,5,7,7,9] from 1 to 4 gives 2,
    /// from 5 to 7 and from 7 to 9.
    /// </summary>
    private int CountDifferentNodes(int nodeIndex1, int nodeIndex2)
    {
        var nodeId = nodeIds[nodeIndex1];
        int numDifferent = 0;
        for (int i = nodeIndex1 + 1; i <= nodeIndex2 && i < nodeIds.Length; ++i)
        {
            if (nodeIds[i] != nodeId)
            {
                nodeId = nodeIds[i];
                ++numDifferent;
            }
        }
        return numDifferent;
    }

    private void ChangeMoveAP(int nodeIndex1, int nodeIndex2, float period)
    {
        if (dontSpendAP)
        {
            return;
        }
        int differentNodes = CountDifferentNodes(nodeIndex1, nodeIndex2);
        // Each id change costs one moveCost. With dontSpendAP set, nothing is charged.
        int apCost = differentNodes * unit.moveCost;
        Debug.Assert(apCost <= unit.ap);
        if (apCost != 0)
        {
            IgSingletonMonoBehaviour<IgCombat>.instance.ChangeAp(unit, -apCost, false, period);
        }
    }

    public override void OnStart()
    {
        IgSingletonMonoBehaviour<IgCombat>.instance.OnPathStart(unit);
        float curLen = 0f;
        // Each point after the first is checked for bodies, with the length of the path before it.
        for (int i = 0; i < pathPoints.Length - 1; ++i)
        {
            AddDeadUnits(i + 1, curLen);
            curLen += segmentsLen[i];
        }

        if (deadUnits.Length > 0)
        {
            nextDeadUnitIdx = 0;
        }
    }

    public override void OnFinish()
    {
        unit.animator.SwitchToIdle();

        // Reports how many points were passed. Cancel does not report this.
        IgSingletonMonoBehaviour<IgCombat>.instance.OnPathGoalReach(unit, nodesPassed);
    }

    public override void OnCancel()
    {
        unit.animator.SwitchToIdle();
    }

    /// Get interpolated point and current node
    private int GetPathPointAndNode(float f, out Vector3 point, out int nodeIndex)
    {
        // Distances at or before the start, and at or past the end, map to the first and last
        // points.
        if (f <= 0f)
        {
            point = pathPoints[0];
            nodeIndex = 0;
            return 0;
        }

        if (f >= pathLength)
        {
            point = pathPoints[pathPoints.Length - 1];
            nodeIndex = pathPoints.Length - 1;
            return pathPoints.Length - 1;
        }

        float accLen = f;

        int i;
        for (i = 0; i < pathPoints.Length - 1; ++i)
        {
            // Example: segmentsLen [2, 3] and f 3.5 give segment 1 with 1.5 left. f 2 stays at the
            // end of segment 0, because the test is strict.
            if (accLen > segmentsLen[i])
            {
                accLen -= segmentsLen[i];
            }
            else
            {
                break;
            }
        }

        point = pathPoints[i] + accLen * segmentsDir[i];
        nodeIndex = i;
        return i;
    }

    /// Get path segments
    public Vector3[] pathSegments
    {
        get
        {
            return pathPoints;
        }
    }

    /// <summary>
    /// Example: length 2, moveSpeed 4, runSpeed 1 give 0.5 s. An index out of range, or a speed of
    /// 0.01 or less, gives 0.
    /// </summary>
    private float GetTimeToNextNode(int nodeId)
    {
        if (nodeId < 0 || nodeId >= segmentsLen.Length)
        {
            return 0f;
        }
        float len = segmentsLen[nodeId];
        float speed = unit.moveSpeed * IgSingletonClassic<BrideRiaOptions>.instance.runSpeed;
        if (speed <= 0.01f)
        {
            return 0;
        }
        return len / speed;
    }

    private int FindNextDifferentNodePoint(int currentIndex)
    {
        for (int i = currentIndex + 1; i < nodeIds.Length; ++i)
        {
            if (nodeIds[i] != nodeIds[currentIndex])
            {
                return i;
            }
        }
        return -1;
    }

    public void Interrupt()
    {
        // Cuts the path so it ends at the point after the current segment. It does nothing when
        // the unit is already on the last segment.
        int newLastPointIdx = currentNodeIndex + 1;
        if (newLastPointIdx != -1 && newLastPointIdx < pathPoints.Length - 1)
        {
            System.Array.Resize(ref pathPoints, newLastPointIdx + 1);
            System.Array.Resize(ref segmentsLen, newLastPointIdx);
            System.Array.Resize(ref segmentsDir, newLastPointIdx);
            if (newLastPointIdx > 0)
            {
                // The new last point moves to its graph node's position, and the last segment is
                // recomputed to reach it.
                pathPoints[newLastPointIdx] = IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodePosition(nodeIds[newLastPointIdx]);
                segmentsDir[newLastPointIdx - 1] = pathPoints[newLastPointIdx] - pathPoints[newLastPointIdx-1];
                segmentsLen[newLastPointIdx - 1] = segmentsDir[newLastPointIdx - 1].magnitude;
                segmentsDir[newLastPointIdx - 1].Normalize();

                System.Array.Resize(ref nodeIds, newLastPointIdx + 1);
                // и последний мертвый...
                int i = 0;
                // Bodies are kept up to the first one whose node lies beyond the new end.
                for (; i < deadUnits.Length; ++i)
                {
                    if (deadUnits[i].node > newLastPointIdx + 1)
                    {
                        break;
                    }
                }
                System.Array.Resize(ref deadUnits, i);                
            }

            // pathLength is rebuilt from the shortened segments.
            pathLength = 0;
            for (int i = 0; i < pathPoints.Length - 1; ++i)
            {
                pathLength += segmentsLen[i];
            }
        }
    }

    private void OnNodeEnter(int node)
    {
        IgSingletonMonoBehaviour<IgCombat>.instance.OnPathNodeEnter(node, unit);
    }

    private void AddDeadUnits(int node, float distance)
    {
        // первая и последняя точки пропускаются!

        var nodeCoord = IgSingletonMonoBehaviour<BrideRia>.i.graph[nodeIds[node]].coord;

        // A unit qualifies if it is on this point's cell, is not alive and still needs burial.
        foreach (var u in IgUnit.units)
        {
            if (u.coord != nodeCoord)
            {
                continue;
            }
            if (u.alive)
            {
                continue;
            }
            if (!u.isBuryNeed)
            {
                continue;
            }

            // ну. это намерянный юнит!
            // теренько его похоронить можно уже давно
            // но если мы уехали с тайла - то он станет проходимым.
            // мы в этом случае закопаем мертвого
            DeadUnitOnPath pathUnit;
            pathUnit.distance = distance;
            pathUnit.unit = u;
            pathUnit.node = node;
            IgUtils.ArrayAppend(ref deadUnits, pathUnit);
        }
    }

    /// <summary>
    /// The sum of the first node segments, so the result is the path distance to that point.
    /// Example: lengths [2, 3, 4] and node 2 give 5.
    /// </summary>
    private float PathLengthToNode(int node)
    {
        float len = 0;
        for (int i = 0; i < node && i < segmentsLen.Length; ++i)
        {
            len += segmentsLen[i];
        }
        return len;
    }

    private void BuryDeadUnits(float distance)
    {
        // более стабильный метод - переход от ноды к ноде...
        // потому как347 когда он отъехал - остальные юниты должны закапывать свои трупы.
        // а теперь смысла уже нет.
        float targetDistance = distance;
        foreach (var dU in deadUnits)
        {
            if (dU.distance <= targetDistance)
            {
                if (dU.unit.isBuried && dU.unit.IsIdling())
                {
                    continue;
                }
                dU.unit.BuryDeadBody(unit);
            }
        }
    }

    private Vector3[] pathPoints;
    private float pathLength;
    private int[] nodeIds; // original point index -> node array indices (pathpointIdx = nodeIds[node_idx])

    private int currentNodeIndex;

    private float[] segmentsLen;
    private Vector3[] segmentsDir;

    /// <summary>
    /// The committed distance along the path. The unit's real position follows it.
    /// </summary>
    private float targetPathPosition;
    private float targetOffset;

    private Vector3[] debugPath;
    private bool dontSpendAP;

    private float startRunDelay = -1;
    
    DeadUnitOnPath[] deadUnits = new DeadUnitOnPath[0];
    /// <summary>
    /// deadUnitIdx is the body now being buried, or -1. nextDeadUnitIdx is the next body to
    /// approach, or -1 when there are none.
    /// </summary>
    private int deadUnitIdx = -1;
    private int nextDeadUnitIdx = -1;
}
