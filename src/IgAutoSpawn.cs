/*
 * Spawns enemy units for Team2 from scene objects. Each object holds a list of spawn entries
 * (delay, count, parameters) and a shuffled set of candidate points. Every enabled instance sits
 * in a static set. PrepareSpawnParameters gathers the entries due on a turn, lets
 * IgCombat.SelectSpawnEnemies choose the enemies that fit the class limits, gives each one an end
 * cell from its spawner's points and orders each spawner's group by that spawner's sort mode.
 * UpdateSpawnIndications shows the planned cells, and SpawnCoroutine creates the units, lowering
 * entry counts and the live class limits; SetBase restores the counts and delays saved in Start.
 */
#define ENABLE_LOG
using UnityEngine;
using System.Collections.Generic;
using System.Linq;
using System;


[SaveGameSerialize]
[RequireComponent(typeof(StoreInformation))]
[ExecuteInEditMode]
public class IgAutoSpawn : MonoBehaviour
{
    /// <summary>
    /// Spawn entries of this spawner; PrepareSpawnParameters reads each entry's delay and count,
    /// and SpawnCoroutine lowers an entry's count each time one of its enemies is created.
    /// </summary>
    [Serialize]
    public AutoSpawnParameters[] spawns;
    /// <summary>
    /// One spawn rule: it becomes due once the turn reaches spawnDelay and then yields spawnCount
    /// copies of spawnParameters; the Base fields hold the values stored by SaveBase so SetBase can
    /// undo changes made during play.
    /// </summary>
    [System.Serializable]
    [SaveGameSerialize]
    public class AutoSpawnParameters
    {
        [Serialize]
        public IgSpawn.SpawnParameters spawnParameters;

        [Serialize]
        public int spawnDelay = 1;
        [Serialize]
        int spawnDelayBase = 1;

        [Serialize]
        public int spawnCount = 1;
        [Serialize]
        int spawnCountBase = 1;

        public AutoSpawnParameters()
        {
            spawnParameters = new IgSpawn.SpawnParameters();
        }

        /// <summary>
        /// Restores delay and count to the values last stored by SaveBase, e.g. a count lowered
        /// from 3 to 1 by spawning goes back to 3.
        /// </summary>
        public void SetBase()
        {
            spawnDelay = spawnDelayBase;
            spawnCount = spawnCountBase;
        }

        public void SaveBase()
        {
            spawnDelayBase = spawnDelay;
            spawnCountBase = spawnCount;
        }
    }

    /// <summary>
    /// Order of one spawner's spawns in the prepared list: by Manhattan distance from the spawner's
    /// cell to each end cell, ascending or descending; with RANDOM the comparer returns 0.
    /// </summary>
    [DoNotSerializeAttribute]
    [SerializeAttribute]
    public SortParameters sort = SortParameters.RANDOM;

    public enum SortParameters
    {
        RANDOM,
        NEARTOFAR,
        FARTONEAR,
    }

    /// <summary>
    /// nextSpawnTime counts only delays strictly greater than this turn as upcoming.
    /// </summary>
    [Serialize]
    private int _turn = -1;

    /// <summary>
    /// Registry of enabled spawners, added in OnEnable and removed in OnDisable; every static
    /// method iterates it.
    /// </summary>
    [DoNotSerializeAttribute]
    static readonly HashSet<IgAutoSpawn> instances = new HashSet<IgAutoSpawn>();

    /// <summary>
    /// True when SelectSpawnEnemies, at the highest difficulty and under the current class limits,
    /// selects none of the copies of all entries, whatever their delay; entries whose counts sum to
    /// zero count as finished at once.
    /// </summary>
    public bool isFinishedSpawn
    {
        get
        {
            var aspars = new List<IgSpawn.SpawnParameters>();
            foreach (var asp in spawns)
            {
                for (var i = 0; i < asp.spawnCount; i++)
                {
                    aspars.Add(new IgSpawn.SpawnParameters(asp.spawnParameters));
                }
            }

            if (aspars.Count == 0)
            {
                return true;
            }

            // Works on a copy of enemyLimits, so whatever SelectSpawnEnemies does with the array
            // leaves the live limits unchanged.
            var excludes = IgSingletonMonoBehaviour<BrideRia>.instance.enemyLimits.Clone() as int[];

            var selectedSpawns = IgCombat.SelectSpawnEnemies(aspars, (IgMissionDifficultyIndex)IgMissionDifficultyLim.max, excludes, false);

            return selectedSpawns.Count == 0;
        }
    }
    /// <summary>
    /// Smallest spawnDelay above _turn among entries that still have a selectable enemy at HARD
    /// difficulty, or -1 if none; e.g. with _turn 2 and delays 1, 5 and 3 it returns 3. Side
    /// effect: an entry with no selectable enemy gets spawnCount 0, so later preparation adds no
    /// copies of it.
    /// </summary>
    public int nextSpawnTime
    {
        get
        {
            var min = -1;
            foreach (var asp in spawns)
            {
                if (asp.spawnCount == 0)
                {
                    continue;
                }

                var aspars = new List<IgSpawn.SpawnParameters>();
                for (var i = 0; i < asp.spawnCount; i++)
                {
                    aspars.Add(new IgSpawn.SpawnParameters(asp.spawnParameters));
                }

                var excludes = IgSingletonMonoBehaviour<BrideRia>.instance.enemyLimits.Clone() as int[];

                var selectedSpawns = IgCombat.SelectSpawnEnemies(aspars, (IgMissionDifficultyIndex)IgMissionDifficulty.HARD, excludes, false);

                if (selectedSpawns.Count == 0)
                {
                    asp.spawnCount = 0;
                    continue;
                }

                var spawnDelay = asp.spawnDelay;
                if (spawnDelay > _turn)
                {
                    if (min == -1 || spawnDelay < min)
                    {
                        min = spawnDelay;
                    }
                }
            }
            return min;
        }
    }
    [SerializeAttribute]
    [UnityEngine.SerializeField]
    Vector3[] _points = new Vector3[0];
    /// <summary>
    /// Candidate positions in world space; they are reshuffled in Start, SetBase and Shuffle, and
    /// PrepareSpawnParameters takes them from the end.
    /// </summary>
    public Vector3[] Points { get { return this._points; } }

    [DoNotSerializeAttribute]
    [SerializeAttribute]
    public Color dcolor = new Color32(255, 0, 255, 255);

    void OnEnable()
    {
        instances.Add(this);
    }

    void OnDisable()
    {
        instances.Remove(this);
    }

    public static IgAutoSpawn[] GetAllInstances()
    {
        return instances.ToArray();
    }

    void Start()
    {
        // Shuffling makes the points taken from the end in PrepareSpawnParameters come in random
        // order.
        IgUtils.ArrayShuffle(ref _points);

        if (spawns != null && spawns.Length > 0)
        {
            for (var i = 0; i < spawns.Length; i++)
            {
                // Stores the configured delays and counts before play changes them, so SetBase can
                // restore them later.
                spawns[i].SaveBase();
            }
        }
    }

    public void SetBase()
    {
        if (spawns == null || spawns.Length == 0)
        {
            return;
        }

        IgUtils.ArrayShuffle(ref _points);

        for (var i = 0; i < spawns.Length; i++)
        {
            spawns[i].SetBase();
        }
    }

    /// <summary>
    /// Resets every registered spawner to its saved counts and delays and reshuffles its points;
    /// spawners with no entries are left untouched.
    /// </summary>
    public static void SetBaseParameters()
    {
        if (instances == null)
        {
            return;
        }

        if (instances.Count == 0)
        {
            return;
        }

        foreach (var asp in instances)
        {
            asp.SetBase();
        }
    }

    public static void Shuffle()
    {
        foreach (var asp in instances)
        {
            IgUtils.ArrayShuffle(ref asp._points);
        }
    }

    /// <summary>
    /// One planned spawn: the enemy parameters chosen by SelectSpawnEnemies and the grid cell where
    /// the unit is to appear.
    /// </summary>
    [SaveGameSerialize]
    public class PreparedSpawn
    {
        [Serialize]
        public IgSpawn.SpawnParameters spars;
        [Serialize]
        public IgCoord endPoint;
    }

    /// <summary>
    /// Orders prepared spawns with Sort against one fixed spawner cell and that spawner's sort
    /// mode.
    /// </summary>
    class SortComparer : IComparer<PreparedSpawn>
    {
        IgCoord _s;
        SortParameters _sort;

        public SortComparer(IgCoord s, SortParameters sort)
        {
            _s = s;
            _sort = sort;
        }

        public int Compare(PreparedSpawn x, PreparedSpawn y)
        {
            return IgAutoSpawn.Sort(x, y, _s, _sort);
        }
    }

    public static PreparedSpawn[] PrepareSpawnParameters(int turn)
    {
        return PrepareSpawnParameters(turn, null);
    }

    /// <summary>
    /// Returns null when the grid or combat singletons are missing or nothing is due. Otherwise
    /// returns the selected spawns grouped by spawner, each with an end cell, and each group sorted
    /// by its spawner's mode. excludes lists cells that the first pass skips when it looks for a
    /// free point, and that UpdateSpawnParameters then moves spawns away from.
    /// </summary>
    public static PreparedSpawn[] PrepareSpawnParameters(int turn, IgCoord[] excludes)
    {
        if (!IgSingletonMonoBehaviour<BrideRia>.isInstantiated || IgSingletonMonoBehaviour<BrideRia>.instance.grid == null)
        {
            return null;
        }

        if (!IgSingletonMonoBehaviour<IgCombat>.isInstantiated)
        {
            return null;
        }

        var aspars = new List<IgSpawn.SpawnParameters>();
        foreach (var asp in instances)
        {
            // Inactive spawners and spawners without points are skipped, so every collected spawn
            // has at least one point to fall back on.
            if (asp == null || !asp.gameObject.IsActiveSafe())
            {
                continue;
            }

            var points = asp.Points;
            if (points == null || points.Length == 0)
            {
                continue;
            }

            var spawns = asp.spawns;
            foreach (var spawn in spawns)
            {
                // An entry is due once its delay is at or below the turn. A due entry adds
                // spawnCount copies, each tagged with its spawner and entry so later steps can
                // reach the spawner's points and SpawnCoroutine can lower the entry's count.
                if (spawn.spawnDelay > turn)
                {
                    continue;
                }

                for (var i = 0; i < spawn.spawnCount; i++)
                {
                    var spars = new IgSpawn.SpawnParameters(spawn.spawnParameters);
                    spars.parentAutoSpawn = asp;
                    spars.parentAutoSpawnParameters = spawn;
                    spars._side = IgUnit.Side.Team2;
                    spars._name = asp.gameObject.name;
                    spars._angle = asp.gameObject.transform.eulerAngles.y;

                    aspars.Add(spars);
                }
            }
        }

        if (aspars == null || aspars.Count == 0)
        {
            return null;
        }

        var limits = IgSingletonMonoBehaviour<BrideRia>.instance.enemyLimits.Clone() as int[];
        // Selection runs on a copy of the class limits; the live limits are lowered only when
        // units are actually created, in SpentEnemyCount.
        var selectedSpawns = IgCombat.SelectSpawnEnemies(aspars, (IgMissionDifficultyIndex)IgMissionDifficultyLim.max, limits, false);
        if (selectedSpawns == null || aspars.Count == 0)
        {
            return null;
        }

        var psps = new PreparedSpawn[selectedSpawns.Count];
        for (var i = 0; i < psps.Length; i++)
        {
            var sp = selectedSpawns[i];
            // Each selected spawn starts at its spawner's world position; its end cell is assigned
            // below.
            sp._position = sp.parentAutoSpawn.gameObject.transform.position;

            psps[i] = new PreparedSpawn();
            psps[i].spars = sp;
        }

        // Sorting by the spawner's instance id makes each spawner's spawns one contiguous run,
        // which the loop below and UpdateSpawnParameters treat as a group.
        System.Array.Sort(psps, (x, y) => x.spars.parentAutoSpawn.GetInstanceID().CompareTo(y.spars.parentAutoSpawn.GetInstanceID()));

        IgAutoSpawn asy = null;
        Vector3[] p = null;
        var offset = 0;
        var count = 0;
        // Walks the runs: entering a new run clones that spawner's points and resets count to
        // their length; leaving a run passes the finished range to IgUtils.ArrayShuffle and then
        // sorts it with that spawner's comparer.
        for (var i = 0; i < psps.Length; i++)
        {
            if (psps[i].spars.parentAutoSpawn != asy)
            {
                if (asy != null)
                {
                    if (i > 0)
                    {
                        IgUtils.ArrayShuffle(ref psps, offset, i - 1);
                    }
                    var s = IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapToCoord(asy.gameObject.transform.position);
                    var c = new SortComparer(s, asy.sort);
                    System.Array.Sort(psps, offset, i - offset, c);
                }
                asy = psps[i].spars.parentAutoSpawn;
                p = IgUtils.ArrayClone(asy.Points);
                count = p.Length;
                offset = i;
            }

            // count indexes the untried points of this run, taken from the end; e.g. with 4 points
            // the first spawn tries p[3], then p[2] if that cell holds a unit or is excluded, and
            // the next spawn continues below the last point tried.
            if (count > 0)
            {
                var found = false;
                var co = IgCoord.invalid;
                while (!found && count > 0)
                {
                    co = IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapToCoord(p[--count]);
                    if (IgSingletonMonoBehaviour<BrideRia>.instance.FindUnitInCell(co) == null)
                    {
                        if (excludes == null || System.Array.FindIndex(excludes, obj => obj == co) == -1)
                        {
                            found = true;
                        }
                    }
                }

                if (found)
                {
                    psps[i].endPoint = co;
                }
                else if (count == 0)
                {
                    // All points were tried without finding a free cell, so a random point of the
                    // spawner is used even though its cell may be occupied.
                    psps[i].endPoint = IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapToCoord(p[UnityEngine.Random.Range(0, p.Length)]);
                }
            }
            else
            {
                // Earlier spawns in this run used up all the points, so further spawns get a
                // random point and may share a cell.
                psps[i].endPoint = IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapToCoord(p[UnityEngine.Random.Range(0, p.Length)]);
            }
        }

        // The loop never closes the last run, so it is sorted here.
        if (asy != null)
        {
            var s = IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapToCoord(asy.gameObject.transform.position);
            var c = new SortComparer(s, asy.sort);
            System.Array.Sort(psps, offset, psps.Length - offset, c);
        }

        // Moves end cells that hold a unit, subject to the excludes rule, to the nearest free
        // point of the same spawner.
        UpdateSpawnParameters(ref psps, excludes);

        return psps;
    }

    /// <summary>
    /// NEARTOFAR returns the difference of Manhattan distances from s, FARTONEAR its negation, and
    /// any other mode 0. E.g. with s at (0,0), x ending at (1,2) and y at (4,0), NEARTOFAR returns
    /// 3 - 4 = -1, putting x first.
    /// </summary>
    public static int Sort(PreparedSpawn x, PreparedSpawn y, IgCoord s, SortParameters _sort)
    {
        switch (_sort)
        {
            case SortParameters.NEARTOFAR:
                return ((IgCoord.ManhattanDistance(s, x.endPoint) - IgCoord.ManhattanDistance(s, y.endPoint)));
            case SortParameters.FARTONEAR:
                return -((IgCoord.ManhattanDistance(s, x.endPoint) - IgCoord.ManhattanDistance(s, y.endPoint)));
        }

        return 0;
    }

    /// <summary>
    /// For each spawn i, asks IgUtils.ArrayMinIndexes for indexes under a comparer of the absolute
    /// difference between end-cell distances to i's end cell. When more than one index comes back,
    /// each other index is moved to the nearest unlocked node that is one of i's spawner points and
    /// no prepared spawn's end cell. Returns true if any end cell changed.
    /// </summary>
    public static bool UpdateSpawnParametersDublicate(ref PreparedSpawn[] psps)
    {
        if (psps == null || psps.Length == 0)
        {
            return false;
        }

        var result = false;
        var g = IgSingletonMonoBehaviour<BrideRia>.instance.graph;

        for (var i = 0; i < psps.Length; i++)
        {
            var c = psps[i].endPoint;
            var tmpPsps = IgUtils.ArrayMinIndexes(psps, (x, y) =>
                {
                    return Math.Abs(x.endPoint.ManhattanDistance(c) - y.endPoint.ManhattanDistance(c));
                });

            if (tmpPsps.Length == 1)
            {
                continue;
            }

            for (var j = 0; j < tmpPsps.Length; j++)
            {
                if (tmpPsps[j] == i)
                {
                    continue;
                }

                var mas = psps;
                var cc = psps[tmpPsps[j]].endPoint;
                var posits = IgUtils.ArraySlice<IgCoord, Vector3>(psps[i].spars.parentAutoSpawn.Points, v => true,
                        v => IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapToCoord(v));
                // mas is psps itself, so a cell given to one spawn counts as taken in every later
                // search.
                var mi = g.FindNearestAcceptableNode(g.FindNodeIndexAt(cc), node =>
                {
                    return (Array.FindIndex(mas, obj => obj.endPoint == node.coord) == -1 &&
                    (Array.FindIndex(posits, obj => obj == node.coord) != -1));
                }, ind => !IgSingletonMonoBehaviour<BrideRia>.instance.graph.IsNodeLocked(ind));

                if (mi == -1)
                {
                    continue;
                }

                psps[tmpPsps[j]].endPoint = g[mi].coord;
                result = true;
            }
        }
        return result;
    }

    public static bool UpdateSpawnParameters(ref PreparedSpawn[] psps)
    {
        return UpdateSpawnParameters(ref psps, null);
    }

    /// <summary>
    /// Moves each spawn whose end cell holds a unit (when excludes is given, only if that cell is
    /// also in excludes) to the nearest unlocked node. The node must not be excluded, must hold no
    /// unit, must be no other spawn's end cell and must be one of its spawner's points. Returns
    /// false if nothing moved.
    /// </summary>
    public static bool UpdateSpawnParameters(ref PreparedSpawn[] psps, params IgCoord[] excludes)
    {
        if (psps == null || psps.Length == 0)
        {
            return false;
        }

        var result = false;
        var g = IgSingletonMonoBehaviour<BrideRia>.instance.graph;

        for (var i = 0; i < psps.Length; i++)
        {
            var c = psps[i].endPoint;
            // When excludes is given, end cells outside it stay put even if occupied.
            if (excludes != null && Array.FindIndex(excludes, obj => obj == c) == -1)
            {
                continue;
            }

            if (IgSingletonMonoBehaviour<BrideRia>.instance.FindUnitInCell(psps[i].endPoint) == null)
            {
                continue;
            }

            var mas = psps;
            var posits = IgUtils.ArraySlice<IgCoord, Vector3>(psps[i].spars.parentAutoSpawn.Points, v => true,
                    v => IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapToCoord(v));
            // The search starts at the node of the current end cell; because mas is psps, cells
            // assigned earlier in this loop count as taken.
            var mi = g.FindNearestAcceptableNode(g.FindNodeIndexAt(c), node =>
            {
                return (excludes == null || Array.FindIndex(excludes, obj => obj == node.coord) == -1) &&
                (IgSingletonMonoBehaviour<BrideRia>.instance.FindUnitInCell(node.coord) == null &&
                Array.FindIndex(mas, obj => obj.endPoint == node.coord) == -1) &&
                (Array.FindIndex(posits, obj => obj == node.coord) != -1);
            }, ind => !IgSingletonMonoBehaviour<BrideRia>.instance.graph.IsNodeLocked(ind));

            if (mi == -1)
            {
                continue;
            }

            psps[i].endPoint = g[mi].coord;
            result = true;
        }

        if (result == false)
        {
            return false;
        }

        // Moved end cells change the distances, so each spawner run, still contiguous from the
        // instance-id sort, is sorted again with its spawner's comparer.
        IgAutoSpawn asy = null;
        var offset = 0;
        for (var i = 0; i < psps.Length; i++)
        {
            if (psps[i].spars.parentAutoSpawn != asy)
            {
                if (asy != null)
                {
                    var s = IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapToCoord(asy.gameObject.transform.position);
                    var c = new SortComparer(s, asy.sort);
                    System.Array.Sort(psps, offset, i - offset, c);
                }
                asy = psps[i].spars.parentAutoSpawn;
                offset = i;
            }
        }

        if (asy != null)
        {
            var s = IgSingletonMonoBehaviour<BrideRia>.instance.grid.RemapToCoord(asy.gameObject.transform.position);
            var c = new SortComparer(s, asy.sort);
            System.Array.Sort(psps, offset, psps.Length - offset, c);
        }

        return true;
    }

    /// <summary>
    /// Planned spawn cells are shown from HARD difficulty upward.
    /// </summary>
    public static bool EnableSpawnIndication
    {
        get
        {
            return IgSingletonMonoBehaviour<BrideRia>.isInstantiated && IgSingletonMonoBehaviour<BrideRia>.i.missionParams != null &&
                IgSingletonMonoBehaviour<BrideRia>.i.missionParams.difficulty >= IgMissionDifficulty.HARD;
        }
    }

    /// <summary>
    /// Sends the planned cells to the scene UI, one entry per cell id carrying the enemy class from
    /// the database. Does nothing without the database or UI, and clears the display when the list
    /// is empty, indications are off or the difficulty equals IgMissionDifficultyLim.max.
    /// </summary>
    public static void UpdateSpawnIndications(PreparedSpawn[] ps)
    {
        if (!IgSingletonClassic<IgDatabase>.isInstantiated || !IgSingletonMonoBehaviour<IgSceneUI>.isInstantiated)
        {
            return;
        }

        var enable = EnableSpawnIndication;
        if (ps == null || ps.Length == 0 || !enable)
        {
            IgSingletonMonoBehaviour<IgSceneUI>.instance.SetEnemySpawnCells(null);
            return;
        }

        if (IgSingletonMonoBehaviour<BrideRia>.isInstantiated &&
            IgSingletonMonoBehaviour<BrideRia>.instance.missionParams != null &&
            IgSingletonMonoBehaviour<BrideRia>.instance.missionParams.difficulty == IgMissionDifficultyLim.max)
        {
            IgSingletonMonoBehaviour<IgSceneUI>.instance.SetEnemySpawnCells(null);
            return;
        }

        var spawnEnemyInfos = new List<IgSceneUI.EnemySpawnInfo>();
        for (var i = 0; i < ps.Length; i++)
        {
            // Entries already spawned or stopped are null and drop out of the display.
            if (ps[i] == null)
            {
                continue;
            }

            var coordId = ps[i].endPoint.id;

            var index = spawnEnemyInfos.FindIndex(obj => obj.coordId == coordId);
            if (index != -1)
            {
                // A cell planned for a second spawn stays listed, but its class is cleared to
                // null.
                spawnEnemyInfos[index].clas = null;
                continue;
            }

            var enemyStat = IgSingletonClassic<IgDatabase>.instance.GetStatById(ps[i].spars._statId);
            if (enemyStat == null)
            {
                continue;
            }

            var sei = new IgSceneUI.EnemySpawnInfo();
            sei.coordId = coordId;
            sei.clas = enemyStat.clas;
            spawnEnemyInfos.Add(sei);
        }

        IgSingletonMonoBehaviour<IgSceneUI>.instance.SetEnemySpawnCells(spawnEnemyInfos);
    }

    public delegate bool CheckSpawnPosition(IgCoord c);

    /// <summary>
    /// Creates the prepared enemies in array order. An entry whose end cell is occupied, or for
    /// which SpawnEnemy returns null, is skipped and stays in the array. A created unit's slot is
    /// set to null so indications and StopSpawnCoroutine ignore it; without an animation the unit
    /// is placed directly and one frame passes, otherwise the animation's enumerator is yielded.
    /// </summary>
    public static System.Collections.IEnumerator SpawnCoroutine(PreparedSpawn[] ps, System.Func<IgAutoSpawn, IgUnit, IgCoord, System.Collections.IEnumerator> spawnerAnimation)
    {
        if (ps == null || ps.Length == 0)
        {
            yield break;
        }

        for (var i = 0; i < ps.Length; i++)
        {
            if (ps[i] == null)
            {
                continue;
            }

            if (IgSingletonMonoBehaviour<BrideRia>.instance.FindUnitInCell(ps[i].endPoint) != null)
            {
                continue;
            }

            var unit = IgSingletonMonoBehaviour<IgCombat>.instance.SpawnEnemy(ps[i].spars, false);
            if (unit == null)
            {
                continue;
            }

            // Each created unit lowers the live limit of its class.
            SpentEnemyCount(unit);

            var cc = ps[i].endPoint;
            var asp = ps[i].spars.parentAutoSpawn;
            // With the entry's count lowered, a later PrepareSpawnParameters call plans one fewer
            // copy of this entry.
            ps[i].spars.parentAutoSpawnParameters.spawnCount--;

            ps[i] = null;

            if (spawnerAnimation == null)
            {
                unit.SetupPositionCoord(cc);
                yield return null;
            }
            else
            {
                yield return spawnerAnimation(asp, unit, cc);
            }

            // Indications are refreshed after each unit, so its cell leaves the display.
            UpdateSpawnIndications(ps);
        }
    }

    /// <summary>
    /// Lowers the live limit of the unit's class by one, never below zero, and skips a class index
    /// outside the array; e.g. limits [2,0,1] with a class-0 unit become [1,0,1], while a class-1
    /// unit leaves them unchanged.
    /// </summary>
    public static void SpentEnemyCount(IgUnit unit)
    {
        if (!IgSingletonMonoBehaviour<BrideRia>.isInstantiated || unit == null)
        {
            return;
        }

        var enemyLimits = IgSingletonMonoBehaviour<BrideRia>.instance.enemyLimits;
        if (enemyLimits == null || enemyLimits.Length == 0)
        {
            return;
        }

        var clasNumber = (int)IgSingletonClassic<IgDatabase>.instance.GetUnitClass(unit.statId);
        if (clasNumber < 0 || clasNumber >= IgSingletonMonoBehaviour<BrideRia>.instance.enemyLimits.Length)
        {
            return;
        }

        if (enemyLimits[clasNumber] > 0)
        {
            enemyLimits[clasNumber]--;
        }
    }

    /// <summary>
    /// Nulls one spawner's entries in the shared array, so a SpawnCoroutine running over the same
    /// array skips them and the next UpdateSpawnIndications drops them.
    /// </summary>
    public static void StopSpawnCoroutine(PreparedSpawn[] ps, IgAutoSpawn asp)
    {
        if (ps == null || ps.Length == 0)
        {
            return;
        }

        for (var i = 0; i < ps.Length; i++)
        {
            if (ps[i] != null && ps[i].spars.parentAutoSpawn == asp)
            {
                ps[i] = null;
            }
        }
    }
}
