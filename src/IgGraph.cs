/*
 * Builds a graph over IgGrid cells in which each node holds up to four neighbour indices (-1 for
 * none), and answers path, line-trace and reachability queries on it. Each Build method resets the
 * nodes and the coordinate lookup, then calls its matching Update method to link neighbours. An
 * Update method can be run again after fences or locks change without rebuilding the nodes.
 * Link-time locks come from nodeLinkLockDelegate, while node and link locks are checked during
 * queries. FindPath floods integer step costs outward from the root, then walks back from the goal
 * choosing the cheapest neighbour each time.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[SerializeAll]
public class IgGraph
{
    public struct Node
    {
        public IgCoord  coord;
        public Vector3  position;

        public int  north;
        public int  east;
        public int  south;
        public int  west;

        /// <summary>
        /// Yields existing neighbours in north, east, south, west order, skipping -1. A new array
        /// is allocated on every read, so hot loops should cache it.
        /// </summary>
        public int[]    validNeighbours
        {
            get {
                int[] valid = new int[4];
                int count = 0;
                if (north != -1)
                    valid[count++] = north;
                if (east != -1)
                    valid[count++] = east;
                if (south != -1)
                    valid[count++] = south;
                if (west != -1)
                    valid[count++] = west;
                Array.Resize(ref valid, count);
                return valid;
            }
        }
        public int      Neighbour(IgSide i)
        {
            switch (i) {
                case IgSide.North: return north;
                case IgSide.East:  return east;
                case IgSide.South: return south;
                case IgSide.West:  return west;
            }
            return -1;
        }
    }

    /// <summary>
    /// A node's position in this array is its id throughout the class. nodeIdByCoordId maps
    /// IgCoord.id to that position.
    /// </summary>
    Node[]                              nodes = new Node[0];
    readonly Dictionary<int, int>       nodeIdByCoordId = new Dictionary<int, int>();

    public delegate bool NodeLockDelegate(int nodeIndex);
    public delegate bool LinkLockDelegate(int nodeIndex1, int nodeIndex2);

    /// <summary>
    /// The defaults always return false, so callers never check for null. Each setter puts the
    /// default back when it is given null.
    /// </summary>
    NodeLockDelegate    nodeLockDelegate = NodeLockDelegate_Nop;
    public void         SetNodeLockDelegate(NodeLockDelegate d)  { nodeLockDelegate = d != null ? d : NodeLockDelegate_Nop; }
    public NodeLockDelegate GetNodeLockDelegate()   { return nodeLockDelegate; }
    public bool         IsNodeLocked(int nodeIndex)  { return nodeLockDelegate(nodeIndex); }

    /// <summary>
    /// Read only while links are built: a node this delegate locks gets no links and is never
    /// linked to. Changes take effect only after UpdateMovementGraph runs again.
    /// </summary>
    NodeLockDelegate    nodeLinkLockDelegate = NodeLockDelegate_Nop;
    public void         SetNodeLinkLockDelegate(NodeLockDelegate d)  { nodeLinkLockDelegate = d != null ? d : NodeLockDelegate_Nop; }
    public NodeLockDelegate GetNodeLinkLockDelegate()   { return nodeLinkLockDelegate; }

    LinkLockDelegate    linkLockDelegate = LinkLockDelegate_Nop;
    public void         SetLinkLockDelegate(LinkLockDelegate d)  { linkLockDelegate = d != null ? d : LinkLockDelegate_Nop; }
    public LinkLockDelegate GetLinkLockDelegate()   { return linkLockDelegate; }
    public bool         IsLinkLocked(int nodeIndex1, int nodeIndex2)   { return linkLockDelegate(nodeIndex1, nodeIndex2); }

    public IgGraph() { }

    public int      nodeCount   { get { return nodes.Length; } }
    public Node     this[int i] { get { return nodes[i]; } }

    static bool     NodeLockDelegate_Nop(int nodeIndex) { return false; }
    static bool     LinkLockDelegate_Nop(int nodeIndex1, int nodeIndex2) { return false; }

    /// <summary>
    /// A duplicate coordinate id is logged and skipped, which keeps the lookup one-to-one with the
    /// array.
    /// </summary>
    void        AddNode(Node newNode)
    {
        if (!nodeIdByCoordId.ContainsKey(newNode.coord.id)) {
            nodeIdByCoordId.Add(newNode.coord.id, nodes.Length);
            IgUtils.ArrayAppend(ref nodes, newNode);
        } else
            Debug.LogError("Duplicate cell " + newNode.coord.col + "," + newNode.coord.row);
    }

    public void     BuildMovementGraph(IgGrid grid)
    {
        nodes = new Node[0];
        nodeIdByCoordId.Clear();
        IgGrid.Cell.Type type = IgGrid.Cell.Type.Walkable;
        for (int i = 0; i < grid.cellCount; ++i) {
            IgGrid.Cell cell = grid[i];
            // Only Walkable cells become movement nodes.
            if (cell.type == type) {
                Node node = new Node {
                    coord = new IgCoord(cell.id),
                    position = grid.CalcCellCenterByIndex(i),
                    north = -1, east = -1, south = -1, west = -1
                };
                AddNode(node);
            }
        }
        UpdateMovementGraph(grid);
    }
    /// <summary>
    /// Returns -1 when an enabled fence lies between the two cells, when no node exists at nc (off
    /// the grid or not included), or when the target node is link-locked. Otherwise it returns the
    /// target's index.
    /// </summary>
    int             FindNeighbour(IgGrid grid, IgCoord c, IgCoord nc)
    {
        int fenceIdx = grid.FindFence(c, nc);
        if (fenceIdx != -1 && grid.IsFenceEnabled(fenceIdx))
            return -1;
        int ni = FindNodeIndexAt(nc);
        if (ni < 0)
            return -1;
        if (nodeLinkLockDelegate(ni))
            return -1;
        return ni;
    }
    public void     UpdateMovementGraph(IgGrid grid)
    {
        for (int index = 0; index < nodes.Length; ++index) {
            Node node = nodes[index];
            node.north = -1;
            node.east = -1;
            node.south = -1;
            node.west = -1;
            // A link-locked node keeps all four sides at -1.
            if (!nodeLinkLockDelegate(index)) {
                node.north = FindNeighbour(grid, node.coord, node.coord.north);
                node.east = FindNeighbour(grid, node.coord, node.coord.east);
                node.south = FindNeighbour(grid, node.coord, node.coord.south);
                node.west = FindNeighbour(grid, node.coord, node.coord.west);
            }
            // Node is a struct, so the modified copy must be written back or the links are lost.
            nodes[index] = node;
        }        
    }
    public void     BuildVisibilityGraph(IgGrid grid)
    {
        nodes = new Node[0];
        nodeIdByCoordId.Clear();
        for (int i = 0; i < grid.cellCount; ++i) {
            IgGrid.Cell cell = grid[i];
            // NotWalkableTransparent cells are included so that sight passes over cells that
            // cannot be walked.
            if (cell.type == IgGrid.Cell.Type.Walkable || cell.type == IgGrid.Cell.Type.NotWalkableTransparent) {
                Node node = new Node {
                    coord = new IgCoord(cell.id),
                    position = grid.CalcCellCenterByIndex(i),
                    north = -1, east = -1, south = -1, west = -1
                };
                AddNode(node);
            }
        }
        UpdateVisibilityGraph(grid);
    }
    public void     UpdateVisibilityGraph(IgGrid grid)
    {
        for (int index = 0; index < nodes.Length; ++index) {
            Node node = nodes[index];
            int ef = grid.FindFence(node.coord, node.coord.north);
            // Only enabled tall fences block sight; lock delegates are not consulted for
            // visibility.
            if (ef != -1 && grid.GetFence(ef).tall && grid.IsFenceEnabled(ef))
                node.north = -1;
            else
                node.north = FindNodeIndexAt(node.coord.north);
            ef = grid.FindFence(node.coord, node.coord.east);
            if (ef != -1 && grid.GetFence(ef).tall && grid.IsFenceEnabled(ef))
                node.east = -1;
            else
                node.east = FindNodeIndexAt(node.coord.east);
            ef = grid.FindFence(node.coord, node.coord.south);
            if (ef != -1 && grid.GetFence(ef).tall && grid.IsFenceEnabled(ef))
                node.south = -1;
            else
                node.south = FindNodeIndexAt(node.coord.south);
            ef = grid.FindFence(node.coord, node.coord.west);
            if (ef != -1 && grid.GetFence(ef).tall && grid.IsFenceEnabled(ef))
                node.west = -1;
            else
                node.west = FindNodeIndexAt(node.coord.west);
            nodes[index] = node;
        }
    }

    public bool     FindPath(Vector3 startPos, Vector3 goalPos, out int[] path, out int[] cost)
    {
        int root = FindNodeIndexAt(startPos);
        int goal = FindNodeIndexAt(goalPos);
        return FindPath(root, goal, out path, out cost);
    }
    /// <summary>
    /// Returns false with an empty path when root equals goal or root is -1. An unknown goal (-1)
    /// is never matched, so it also returns false. On success, path runs from root to goal
    /// inclusive, and cost holds each node's step count from root, with Int32.MaxValue for nodes
    /// never reached.
    /// </summary>
    public bool     FindPath(int root, int goal, out int[] path, out int[] cost)
    {
        path = new int[0];
        cost = new int[0];
        if (goal == root)
            return false;
        if (root < 0)
            return false;
        cost = new int[nodes.Length];
        IgUtils.ArrayFill(ref cost, Int32.MaxValue);
        cost[root] = 0;
        bool goalFound = false;
        // The goal never gets a cost of its own, because the flood stops the moment the goal is
        // seen as a neighbour.
        FillAdjacent(ref cost, goal, 0, ref goalFound);
        if (goalFound) {
            // Walks backward from the goal to each cheapest neighbour until it reaches root, then
            // reverses the list. Example: costs root 0, A 1, B 2, goal adjacent to B gives goal,
            // B, A, root, reversed to root, A, B, goal.
            for (int n = goal; n != root; n = SelectCheapestNeighbour(cost, n, root))
                IgUtils.ArrayPush(ref path, n);
            IgUtils.ArrayPush(ref path, root);
            System.Array.Reverse(path);
            return true;
        }
        return false;
    }
    public Vector3 GetNodePosition(int index)
    {
        return nodes[index].position;
    }

    /// <summary>
    /// Breadth-first flood done in layers. Each call scans every node whose cost equals currentCost
    /// and gives currentCost+1 to neighbours not yet reached, then recurses into the next layer. It
    /// stops when the goal is touched or a layer adds nothing. Recursion depth equals the number of
    /// layers, and each layer scans the whole array.
    /// </summary>
    void        FillAdjacent(ref int[] cost, int goal, int currentCost, ref bool goalFound)
    {
        int count = 0;
        for (int i = 0; i < nodes.Length; ++i) {
            if (cost[i] == currentCost) {
                int[] nei = nodes[i].validNeighbours;
                foreach (int n in nei) {
                    // Node locks are checked before the goal test, so a locked goal is never
                    // found.
                    if (IsNodeLocked(n))
                        continue;
                    if (IsLinkLocked(i, n))
                        continue;
                    if (n == goal) {
                        goalFound = true;
                        return;
                    }
                    // Only the first assignment counts, so each node keeps its shortest step
                    // count.
                    if (cost[n] == Int32.MaxValue) {
                        cost[n] = currentCost + 1;
                        ++count;
                    }
                }
            }
        }
        if (count > 0)
            FillAdjacent(ref cost, goal, currentCost + 1, ref goalFound);
        else
            goalFound = false;
    }
    /// <summary>
    /// Used for the backward walk. It drops neighbours whose link toward node is locked and picks
    /// the one with the lowest cost. Ties go to the neighbour whose coordinate is nearest start by
    /// squared real distance. Example: two neighbours at cost 3 with distances 2 and 5 gives the
    /// first.
    /// </summary>
    int         SelectCheapestNeighbour(int[] cost, int node, int start)
    {
        int[] nei = Array.FindAll(nodes[node].validNeighbours, n => !IsLinkLocked(n, node));
        if (nei.Length == 0)
            return -1;
        int result = nei[0];
        for (int i = 1; i < nei.Length; ++i) {
            int n = nei[i];
            if (cost[n] < cost[result])
                result = n;
        }
        if (result != -1) {
            int[] bestNei = new int[] { result };
            for (int i = 1; i < nei.Length; ++i) {
                int n = nei[i];
                if (n != -1 && n != result && cost[n] == cost[result])
                    IgUtils.ArrayAppend(ref bestNei, n);
            }
            if (bestNei.Length > 1) {
                float[] dist = new float[bestNei.Length];
                for (int i = 0; i < bestNei.Length; ++i)
                    dist[i] = nodes[bestNei[i]].coord.RealDistanceSqr(nodes[start].coord);
                int bestDist = 0;
                for (int i = 1; i < bestNei.Length; ++i)
                    if (dist[i] < dist[bestDist])
                        bestDist = i;
                result = bestNei[bestDist];
            }
        }
        return result;
    }

    public int      FindNodeIndexAt(IgCoord coord)  { return FindNodeIndexAt(coord.id); }
    public int      FindNodeIndexAt(int coordId)
    {
        int idx;
        return nodeIdByCoordId.TryGetValue(coordId, out idx) ? idx : -1;
    }
    /// <summary>
    /// Maps a world position to a cell through the IgGrid singleton. Returns -1 when no grid has
    /// been created.
    /// </summary>
    public int      FindNodeIndexAt(Vector3 position)
    {
        if (!IgGrid.isInstantiated)
            return -1;
        IgCoord c = IgGrid.instance.RemapToCoord(position);
        return FindNodeIndexAt(c);
    }

    public void     DebugDraw()
    {
        // Fewer than two nodes cannot have an edge to draw.
        if (nodes == null || nodes.Length <= 1)
            return;
        // Marks nodes whose edges were already emitted, so each undirected edge is drawn once.
        // When a later node reaches an earlier one, the edge is skipped.
        bool[] drawn = new bool[nodes.Length];
        Vector3[] lines = new Vector3[0];
        // Lines are raised 0.015 units along y above the node positions.
        Vector3 z = new Vector3(0, 0.015f, 0);
        for (int i = 0; i < nodes.Length; ++i) {
            Node node = nodes[i];
            foreach (int j in node.validNeighbours)
                if (!drawn[j]) {
                    IgUtils.ArrayAppend(ref lines, node.position + z);
                    IgUtils.ArrayAppend(ref lines, nodes[j].position + z);
                }
            drawn[i] = true;
        }
        IgDebugDraw.Lines(lines, Color.yellow);
    }

    /// <summary>
    /// Fills points with the first node's position, then the midpoint of each consecutive pair,
    /// then the last position, with nodeIds kept parallel. Example: path [a,b,c] gives points [A,
    /// (A+B)/2, (B+C)/2, C] and nodeIds [a,a,b,c]. Both outputs are null for fewer than two nodes.
    /// </summary>
    public void     OptimizeMovePath(int[] path, out Vector3[] points, out int[] nodeIds)
    {
        if (path.Length < 2) {
            nodeIds = null;
            points = null;
            return;
        }
        points = new Vector3[] { GetNodePosition(path[0]) };
        nodeIds = new int[] { path[0] };
        for (int i = 0; i < path.Length - 1; ++i) {
            Vector3 pos = (GetNodePosition(path[i]) + GetNodePosition(path[i + 1])) / 2;
            IgUtils.ArrayAppend(ref points, pos);
            IgUtils.ArrayAppend(ref nodeIds, path[i]);
        }
        IgUtils.ArrayAppend(ref points, GetNodePosition(path[path.Length - 1]));
        IgUtils.ArrayAppend(ref nodeIds, path[path.Length - 1]);
    }

    public delegate void    NodeOpDelegate(int nodeIndex);
    static void             NodeOpDelegate_Nop(int nodeIndex) { }

    /// <summary>
    /// Returns the neighbour on the given side, or -1 when there is none, the neighbour is
    /// node-locked, or the link between the two is locked.
    /// </summary>
    int         TryStep(int node, IgSide step)
    {
        int nn = nodes[node].Neighbour(step);
        if (nn == -1 || IsNodeLocked(nn) || IsLinkLocked(node, nn))
            return -1;
        return nn;
    }
    /// <summary>
    /// Walks a Bresenham-style line over the graph from the start node toward coord, calling
    /// touchDelegate on each node visited. It returns the last node reached: the target's node if
    /// the line is open, otherwise where the walk stopped. A locked start returns immediately
    /// without a touch.
    /// </summary>
    public int      TraceLine(int startNodeIndex, IgCoord coord, NodeOpDelegate touchDelegate)
    {
        NodeOpDelegate t = touchDelegate ?? NodeOpDelegate_Nop;
        int node = startNodeIndex;
        if (IsNodeLocked(node))
            return node;
        t(node);
        // Offset in columns and rows from the start to the target; its signs choose the step
        // sides.
        IgCoord endCoord = coord - nodes[node].coord;
        int _dstX = Mathf.Abs(endCoord.col);
        int _dstY = Mathf.Abs(endCoord.row);
        if (_dstX == 0 && _dstY == 0)
            return node;
        IgSide xStep = endCoord.col > 0 ? IgSide.East : IgSide.West;
        IgSide yStep = endCoord.row > 0 ? IgSide.North : IgSide.South;
        // Swaps so x is the longer axis, which means the loop runs once per step along it.
        if (_dstX < _dstY) {
            IgUtils.Swap(ref _dstX, ref _dstY);
            IgUtils.Swap(ref xStep, ref yStep);
        }
        bool xBlocked = false;
        bool yBlocked = false;
        // Example: offset (3,1) starts error at -2. Step 1 goes x and error becomes 0. Step 2 is
        // the corner case: x and y, error -4. Step 3 goes x, giving 3 x steps and 1 y step in
        // total.
        int error = -_dstX + _dstY;
        for (int i = 0; i < _dstX; ++i) {
            // The line passes exactly through a cell corner, so both routes are tried: x then y,
            // and y then x. Both intermediate cells are touched. The y-first result is kept unless
            // that route is blocked. A blocked route stays blocked at later corners, and the trace
            // ends once both are.
            if (error == 0) {
                int xn = -1, yn = -1;
                if (!xBlocked) {
                    int nn = TryStep(node, xStep);
                    if (nn >= 0)
                        t(nn);
                    xn = nn < 0 ? -1 : TryStep(nn, yStep);
                    if (xn < 0)
                        xBlocked = true;
                }
                if (!yBlocked) {
                    int nn = TryStep(node, yStep);
                    if (nn >= 0)
                        t(nn);
                    yn = nn < 0 ? -1 : TryStep(nn, xStep);
                    if (yn < 0)
                        yBlocked = true;
                }
                if (xBlocked && yBlocked)
                    break;
                node = yBlocked ? xn : yn;
                error -= 2 * _dstX;
            } else if (error < 0) {
                int nn = TryStep(node, xStep);
                if (nn < 0)
                    break;
                node = nn;
            } else {
                int nn = TryStep(node, yStep);
                if (nn < 0)
                    break;
                node = nn;
                t(node);
                nn = TryStep(node, xStep);
                if (nn < 0)
                    break;
                node = nn;
                error -= 2 * _dstX;
            }
            error += 2 * _dstY;
            t(node);
        }
        return node;
    }
    public int      TraceLine(int nodeIndex1, int nodeIndex2, NodeOpDelegate touchDelegate)
    {
        return TraceLine(nodeIndex1, nodes[nodeIndex2].coord, touchDelegate);
    }
    /// <summary>
    /// Returns coord1 unchanged when it has no node; otherwise it returns the coordinate where the
    /// trace ended.
    /// </summary>
    public IgCoord  TraceLine(IgCoord coord1, IgCoord coord2, NodeOpDelegate touchDelegate)
    {
        int n1 = FindNodeIndexAt(coord1);
        if (n1 != -1) {
            int n2 = TraceLine(n1, coord2, touchDelegate);
            return nodes[n2].coord;
        }
        return coord1;
    }
    /// <summary>
    /// True only when a trace from coord1 ends on coord2's node. If either coordinate has no node
    /// the result is false, because a trace always returns a real index.
    /// </summary>
    public bool     CheckLine(IgCoord coord1, IgCoord coord2)
    {
        int n1 = FindNodeIndexAt(coord1);
        if (n1 != -1) {
            int n2 = FindNodeIndexAt(coord2);
            return TraceLine(n1, coord2, null) == n2;
        }
        return false;
    }

    /// <summary>
    /// For use in a using block: it installs d for the scope and restores the previous delegate on
    /// Dispose. A null d leaves the always-false default active during the scope.
    /// </summary>
    public class ReplaceNodeLockDelegate: IDisposable
    {
        IgGraph                 graph;
        NodeLockDelegate        storedDelegate;

        public ReplaceNodeLockDelegate(IgGraph graph, NodeLockDelegate d)
        {
            this.graph = graph;
            this.storedDelegate = graph.GetNodeLockDelegate();
            graph.SetNodeLockDelegate(d);
        }

        public void Dispose()
        {
            graph.SetNodeLockDelegate(storedDelegate);
        }
    }

    /// <summary>
    /// Breadth-first search limited to steps layers. wave[start..end) is the current frontier. The
    /// result always contains the start node, so steps 0 returns just that. The given locked
    /// predicate replaces the graph's lock delegates, and link locks are ignored. The set is empty
    /// when the start has no node or is locked.
    /// </summary>
    public IgIntSet     FindReachableNodes(IgCoord startCoord, int steps, NodeLockDelegate locked)
    {
        IgIntSet result = new IgIntSet();
        int node = FindNodeIndexAt(startCoord);
        if (node == -1)
            return result;
        if (locked(node))
            return result;
        List<int> wave = new List<int>();
        int start = 0;
        wave.Add(node);
        result.Add(node);
        for (int step = 0; step < steps; ++step) {
            int end = wave.Count;
            if (start == end)
                break;
            for (int k = start; k < end; ++k) {
                int n = wave[k];
                int[] nei = nodes[n].validNeighbours;
                foreach (int a in nei) {
                    if (locked(a))
                        continue;
                    if (result.Contains(a))
                        continue;
                    wave.Add(a);
                    result.Add(a);
                }
            }
            start = end;
        }
        return result;
    }

    public int      FindNearestAcceptableNode(int startIndex,
        Predicate<Node> isAcceptable,
        Predicate<int> validWaveNode)
    {
        return FindNearestAcceptableNode(startIndex,
            isAcceptable,
            validWaveNode,
            false);
    }

    /// <summary>
    /// Breadth-first search that returns the first node satisfying isAcceptable in order of
    /// distance, or -1 once the wave is exhausted. The start node is tested even if validWaveNode
    /// would reject it. randNei shuffles a copy of each neighbour list so that equally near results
    /// vary. wave.Contains is linear, so cost grows quadratically with the area searched.
    /// </summary>
    public int      FindNearestAcceptableNode(int startIndex,
        Predicate<Node> isAcceptable,
        Predicate<int> validWaveNode,
        bool randNei)
    {
        IgGraph graph = this;
        List<int> wave = new List<int>(){ startIndex };
        for (int k = 0; k < wave.Count; ++k) {
            int n = wave[k];
            Node node = graph[n];
            if (isAcceptable(node))
                return n;
            int[] nei = randNei ? IgUtils.ArrayClone(node.validNeighbours) : node.validNeighbours;
            if (randNei)
                IgUtils.ArrayShuffle(ref nei);
            foreach (int a in nei) {
                if (wave.Contains(a) || !validWaveNode(a))
                    continue;
                wave.Add(a);
            }
        }
        return -1;
    }
}
