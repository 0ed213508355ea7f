/*
 * Runs the turn-based combat of a mission as one scene singleton. It spawns units at mission
 * start, tracks the turn number and the side to move, and keeps, for each side, the selected ally,
 * the target enemy and the chosen cell. Skill use goes from UseSkill through CanUseSkill, which
 * returns a set of reason flags, to the owner's Attack, and then to UseSkillAffect, which applies
 * one-shot changes or creates lasting SkillEffect records. Effects, cooldowns and drop objects
 * live in saved arrays; NextTurn expires them and refills action points. Drop objects block
 * movement, fence or visibility nodes through reference-counted dictionaries, and OnDeserialized
 * rebuilds those counts and the per-unit effect index after a load.
 */
#define ENABLE_LOG

using System.Linq;
using UnityEngine;
using LORROTEC.FendeTia.AI;
using System;
using System.Collections.Generic;
using LORROTEC.FendeTia.AI.Units;

[SaveGameSerialize]
public class IgCombat : IgSingletonMonoBehaviour<IgCombat> {
    /// <summary>
    /// When set, units controlled by the player skip range checks, AP spending, path step limits
    /// and cooldowns, and a player-controlled unit that is attacked shows a balloon instead of
    /// firing back. All of this goes through IsDemoMode.
    /// </summary>
    [System.NonSerialized, Serialize]
    public bool demoMode;

    [System.NonSerialized, DoNotSerialize]
    public bool debugUI;

    /// <summary>
    /// Counts full rounds. NextTurn adds one only when Team2 hands the turn over, so each round
    /// holds one turn for each side.
    /// </summary>
    [Serialize]
    public int turn;

    /// <summary>
    /// The side whose turn it is. It is also the index into allies, enemies and cells, so the
    /// integer casts of Team1 and Team2 must fall within 0..1.
    /// </summary>
    [Serialize]
    public IgUnit.Side side;

    //The effect is a skill that was applied to some unit. For example, irradiation
    [Serialize]
    private SkillEffect[] skillEffects;

    /// <summary>
    /// Maps each unit to the effects that list it as a target. It is not saved, so OnDeserialized
    /// rebuilds it from skillEffects, and every change to skillEffects must keep it in step.
    /// </summary>
    [DoNotSerialize]
    private Dictionary<IgUnit, List<SkillEffect>> skillEffectsPerUnit;

    /// <summary>
    /// Objects that skills have placed on cells. Each one can block graph nodes and can fire its
    /// onEnter skill on a unit that steps onto its cell.
    /// </summary>
    [Serialize]
    private DropObject[] dropObjects;

    //Cooldown is a countdown that was put for a unit, depending on performed commands. For example,  I killed someone - now I have to wait 3 turns to fire again
    [Serialize]
    private SkillCooldown[] skillCooldowns;

    /// <summary>
    /// Per-side slots indexed by (int)side. They back activeAlly, targetEnemy and activeCell; a
    /// cell value of -1 means no cell is chosen.
    /// </summary>
    [Serialize]
    private IgUnit[] allies = new IgUnit[2];
    [Serialize]
    private IgUnit[] enemies = new IgUnit[2];
    [Serialize]
    private int[] cells = { -1, -1 };

    /// <summary>
    /// Reference counts keyed by movement graph node index. Each overlapping drop object adds one,
    /// a node counts as blocked while its key exists, and RemoveBlockedNodes drops the key when the
    /// count falls to zero.
    /// </summary>
    [DoNotSerialize]
    private readonly Dictionary<int, int> blockedWalkableNodes = new Dictionary<int, int>();
    /// <summary>
    /// Same counting scheme, for nodes whose fence passage is blocked; checked by
    /// IsBlockedFenceWalkableNodes.
    /// </summary>
    [DoNotSerialize]
    private readonly Dictionary<int, int> blockedFenceWalkableNodes = new Dictionary<int, int>();
    /// <summary>
    /// Same counting scheme, for nodes disabled through AddDisabledWalkableNodes rather than by
    /// drop objects.
    /// </summary>
    [DoNotSerialize]
    private readonly Dictionary<int, int> disabledWalkableNodes = new Dictionary<int, int>();
    /// <summary>
    /// Same counting scheme on visibility graph indices. CanUseSkill reads it through
    /// IsNodeVisibilityBlocked.
    /// </summary>
    [DoNotSerialize]
    private readonly Dictionary<int, int> blockedVisibilityNodes = new Dictionary<int, int>();
    /// <summary>
    /// turboMode stays off while this locker converts to true.
    /// </summary>
    [DoNotSerialize]
    public IgLocker disableTurboMode = new IgLocker();

    /// <summary>
    /// Read by CheckReturnFire. Being readonly, it keeps its initial value.
    /// </summary>
    public readonly bool returnFireEnabled = true;

    /// <summary>
    /// IsIdle reports busy while this is running.
    /// </summary>
    [DoNotSerialize]
    private readonly IgRunningCoroutine runningCoroutineIntercept = new IgRunningCoroutine();

    /// <summary>
    /// Combat-level task queue. Update advances it every frame, AffectObjects puts
    /// IgAiTaskAffectObject tasks into it, and IsIdle requires it to be empty.
    /// </summary>
    [HideInInspector, DoNotSerialize]
    public IgTaskQueue taskQueue = new IgTaskQueue();

    /// <summary>
    /// Raised once per surviving target at the end of UseSkillAffect.
    /// </summary>
    [DoNotSerialize]
    public event Action<IgSkill, IgUnit> SkillUsedEvent;

    [DoNotSerialize]
    public event Action ChangeActiveAllyEvent;
    [DoNotSerialize]
    public event Action ChangeTargetEnemyEvent;
    [DoNotSerialize]
    public event Action ChangeActiveCellEvent;
    [DoNotSerialize]
    public event Action NeedClearPath;

    /// <summary>
    /// Raised through SendChangeUnitPointsEvent, which does nothing when no handler is attached.
    /// </summary>
    [DoNotSerialize]
    public event IgUnit.ChangePointsEvent ChangeUnitPointsEvent;

    /// <summary>
    /// Pairs an enemy spawned at mission start with the difficulty of its spawn, so SetDifficulty
    /// can later remove the enemies above the chosen level.
    /// </summary>
    [DoNotSerialize]
    private struct SpawnedEnemy {
        public IgUnit enemy;
        public IgMissionDifficulty difficulty;
    }

    [DoNotSerialize]
    private readonly List<SpawnedEnemy> spawnedEnemies = new List<SpawnedEnemy>();

    /// <summary>
    /// True only on Team2's turn, with fast AI switched on in the options and no turbo lock held.
    /// </summary>
    public bool turboMode {
        get { return side == IgUnit.Side.Team2 && IgSingletonClassic<BrideRiaOptions>.i.fastAI && !disableTurboMode; }
    }

    /// <summary>
    /// Goes on only when the base singleton Awake succeeds. It registers the event relay and starts
    /// the effect, drop object and cooldown arrays empty, so appends and searches begin from empty
    /// arrays rather than null.
    /// </summary>
    public override bool Awake() {
        if (!base.Awake()) {
            return false;
        }
        // This only logs an error; Awake goes on without the component.
        if (IgSingletonMonoBehaviour<BrideRia>.isInstantiated && GetComponent<StoreInformation>() == null) {
            Debug.LogError("IgCombat \"" + gameObject.name + "\" don't have component StoreInformation");
        }
        // Every game event is passed to BrideRiaEvent.Dispatch with this object. OnDestroy removes
        // the same handler.
        BrideRiaEvent.AddHandler(OnDispatchGameEvent);
        skillEffects = new SkillEffect[0];
        skillEffectsPerUnit = new Dictionary<IgUnit, List<SkillEffect>>();
        dropObjects = new DropObject[0];
        skillCooldowns = new SkillCooldown[0];
        return true;
    }

    private void OnDispatchGameEvent(BrideRiaEvent e) {
        BrideRiaEvent.Dispatch(this, e);
    }

    /// <summary>
    /// Starts a fresh mission. The whole method is skipped while a save is being loaded, so none of
    /// this state is reset during a load.
    /// </summary>
    public void OnStart(string _missionId) {
        if (LevelSerializer.IsDeserializing) {
            return;
        }
        turn = 0;
        side = IgUnit.Side.Team1;

        var profile = IgSingletonClassic<IgPlayerProfile>.i;
        var difLevel = profile.GetMissionDifficulty(_missionId);
        // A negative stored difficulty becomes index -1. SelectSpawnEnemies then makes no level
        // random, because its test i <= -1 fails for every level, so each spawn keeps its own unit
        // id.
        var randomLevel = difLevel >= 0 ? (IgMissionDifficultyIndex)difLevel : new IgMissionDifficultyIndex(-1);

        SpawnUnits(randomLevel);

        // Units that have no parms yet are started here. Team1 units flagged includeToPlayerTeam
        // also join the player team, and ArrayAppendUnique keeps them from being added twice.
        foreach (var unit in IgUnit.units) {
            if (unit.parms == null) {
                unit.OnStart();
                if (unit.side == IgUnit.Side.Team1 && unit.includeToPlayerTeam) {
                    // playerTeam is a property, so it is read into a local, appended through ref
                    // and then written back.
                    var team = playerTeam;
                    IgUtils.ArrayAppendUnique(ref team, unit);
                    playerTeam = team;
                }
            }
        }

        // Clears the selections of both sides after spawning. The slots are written directly, so
        // no change events fire.
        for (int i = 0; i < 2; ++i) {
            allies[i] = null;
            enemies[i] = null;
            cells[i] = -1;
        }
    }

    /// <summary>
    /// Destroys every enemy recorded at mission start whose spawn difficulty is above the given
    /// one, then empties the list, so a second call removes nothing more. Example: an enemy from a
    /// spawn rated above the chosen level is removed from the game and its object destroyed; one at
    /// or below that level stays. Every remaining unit is then given the difficulty.
    /// </summary>
    public void SetDifficulty(IgMissionDifficulty difficulty) {
        foreach (var spawnedEnemy in spawnedEnemies) {
            if (spawnedEnemy.difficulty > difficulty) {
                // RemoveFromGame runs while the object still exists; DestroyImmediate then removes
                // it within the same call.
                spawnedEnemy.enemy.RemoveFromGame();
                DestroyImmediate(spawnedEnemy.enemy.gameObject);
            }
        }
        spawnedEnemies.Clear();
        foreach (var unit in IgUnit.units) {
            unit.SetDifficulty(difficulty);
        }
    }

    /// <summary>
    /// Reads every auto spawn, splits them into player spawns and the rest, spawns the team and the
    /// selected enemies, then destroys the auto spawn objects. Skipped during a load, like OnStart.
    /// </summary>
    private void SpawnUnits(IgMissionDifficultyIndex _randomLevel) {
        if (LevelSerializer.IsDeserializing) {
            return;
        }

        var spawnsTeam1 = new List<IgSpawn.SpawnParameters>();
        var spawnsTeam2 = new List<IgSpawn.SpawnParameters>();

        foreach (var spawn in IgSpawn.GetAllInstances()) {
            if (!spawn.auto) {
                continue;
            }
            if (spawn.player) {
                spawnsTeam1.Add(spawn.GetSpawnParameters());
            } else {
                spawnsTeam2.Add(spawn.GetSpawnParameters());
            }
        }

        // Per-class spawn counts indexed by (int) unit class. A class at or beyond the array's
        // length has no limit at all.
        var _limits = IgSingletonMonoBehaviour<BrideRia>.i.enemyLimits;
        for (int i = 0; i < _limits.Length; ++i) {
            // An enemy limit of zero is turned into -1, which SelectSpawnEnemies reads as "no
            // limit": the filter there only drops a variant when its limit is exactly 0, and only
            // limits above 0 are counted down. This rewrites the array held by BrideRia, so the
            // change persists after this call.
            if (_limits[i] == 0) {
                _limits[i] = -1;
            }
        }

        // Player spawns go only to the mission team through SpawnAllies; enemy selection sees only
        // the non-player spawns.
        SpawnAllies(spawnsTeam1);
        // spawnAllDiff is true here, so every difficulty level is spawned and each enemy is
        // recorded in spawnedEnemies for SetDifficulty to prune later.
        var acceptedSpawns = SelectSpawnEnemies(spawnsTeam2, _randomLevel, _limits, true);
        // onStartMission is true, so SpawnEnemy leaves out AI registration, the Spawn event and
        // the corpse handling, and SpawnEnemies skips the movement graph rebuild.
        SpawnEnemies(acceptedSpawns, true, true);

        // Only auto spawns are destroyed. Others stay in the scene; SpawnUnit(IgSpawn) destroys
        // such a spawn itself once it has been used.
        foreach (var spawn in IgSpawn.GetAllInstances()) {
            if (!spawn.auto) {
                continue;
            }
            DestroyImmediate(spawn.gameObject);
        }
    }

    /// <summary>
    /// Returns the spawns that should produce enemies and rewrites each entry's _statId to the
    /// chosen unit id; both the entries and _limits are changed in place. Spawns are grouped by
    /// difficulty and walked from the highest allowed level down. Levels at or below _randomLevel
    /// pick at random among the base id and its variants whose class limit is not zero, bosses
    /// excepted. Higher levels keep their base id and count down the class limit.
    /// </summary>
    public static List<IgSpawn.SpawnParameters> SelectSpawnEnemies(List<IgSpawn.SpawnParameters> _spawns, IgMissionDifficultyIndex _randomLevel, int[] _limits, bool spawnAllDiff) {
        var result = new List<IgSpawn.SpawnParameters>();

        // One bucket per difficulty index; a spawn's _difficulty, cast to an index, picks its
        // bucket.
        var separatedByLevel = new List<IgSpawn.SpawnParameters>[IgMissionDifficultyIndex.Count];
        for (int i = 0; i < separatedByLevel.Length; ++i) {
            separatedByLevel[i] = new List<IgSpawn.SpawnParameters>();
        }

        foreach (var it in _spawns) {
            separatedByLevel[(int)(IgMissionDifficultyIndex)it._difficulty].Add(it);
        }

        var maxLevel = separatedByLevel.Length - 1;
        // When not every difficulty is spawned, the mission difficulty caps both the highest level
        // and the random level. At the minimum difficulty both drop to EASY.
        if (!spawnAllDiff) {
            if (IgSingletonMonoBehaviour<BrideRia>.isInstantiated && IgSingletonMonoBehaviour<BrideRia>.instance.missionParams != null) {
                if (IgSingletonMonoBehaviour<BrideRia>.instance.missionParams.difficulty == IgMissionDifficultyLim.min) {
                    maxLevel = (int)(IgMissionDifficultyIndex)IgMissionDifficulty.EASY;
                    _randomLevel = new IgMissionDifficultyIndex(maxLevel);
                } else {
                    if (maxLevel > (int)(IgMissionDifficultyIndex)IgSingletonMonoBehaviour<BrideRia>.instance.missionParams.difficulty) {
                        maxLevel = (int)(IgMissionDifficultyIndex)IgSingletonMonoBehaviour<BrideRia>.instance.missionParams.difficulty;
                    }
                    if ((int)_randomLevel > maxLevel) {
                        _randomLevel = new IgMissionDifficultyIndex(maxLevel);
                    }
                }
            }
        }

        // Highest level first, so non-random spawns use up class limits before the random levels
        // below read them. Example: class limit 1, a non-random spawn of that class at a higher
        // level brings it to 0, and a lower random spawn then leaves that class out of its
        // variants.
        for (int i = maxLevel; i >= 0; --i) {
            foreach (var origSpawn in separatedByLevel[i]) {
                string statId = null;
                // A spawn whose base unit is of the Boss class is never randomized here, whatever
                // its level.
                bool isRandom = (i <= (int)_randomLevel) && IgSingletonClassic<IgDatabase>.i.GetUnitClass(origSpawn._statId) != IgUnit.Class.Boss;
                if (isRandom) {
                    // Room for the base id plus every variant; num counts how many of them passed
                    // the limit filter.
                    var variants = new string[1 + origSpawn._statIdVariants.Length];
                    int num = 0;
                    int clas = (int)IgSingletonClassic<IgDatabase>.i.GetUnitClass(origSpawn._statId);
                    // An id is kept when its class has no entry, its limit is nonzero (a positive
                    // count left, or -1 for unlimited), or the spawn ignores limits.
                    if (clas >= _limits.Length || _limits[clas] != 0 || origSpawn._ignoreSpawnLimit) {
                        variants[num++] = origSpawn._statId;
                    }
                    foreach (var id in origSpawn._statIdVariants) {
                        clas = (int)IgSingletonClassic<IgDatabase>.i.GetUnitClass(id);
                        if (clas >= _limits.Length || _limits[clas] != 0 || origSpawn._ignoreSpawnLimit) {
                            variants[num++] = id;
                        }
                    }
                    // When num is 0, statId stays null and the spawn is dropped.
                    if (num > 0) {
                        statId = variants[UnityEngine.Random.Range(0, num)];
                    }
                } else {
                    statId = origSpawn._statId;
                }
                if (statId == null) {
                    continue;
                }
                // An unknown id is logged and that spawn is dropped from the result.
                var stat = IgSingletonClassic<IgDatabase>.i.GetStatById(statId);
                if (stat != null) {
                    origSpawn._statId = stat.id;
                    result.Add(origSpawn);
                    // Only non-random picks use up a limit, and only a positive one; -1 is left as
                    // it is. Example: a limit of 2 falls to 0 after two such spawns of that class.
                    if (!isRandom) {
                        if ((int)stat.clas < _limits.Length && _limits[(int)stat.clas] > 0 && !origSpawn._ignoreSpawnLimit) {
                            _limits[(int)stat.clas] -= 1;
                        }
                    }
                } else {
                    Debug.LogError("spawn " + origSpawn._uuid + " : unknown unit id '" + statId + "'");
                }
            }
        }
        return result;
    }//SelectSpawnEnemies()

    /// <summary>
    /// Creates a unit from spawn parameters and starts it. In the middle of a mission it may also
    /// join the player team, and it is registered with the AI, announced with a Spawn event and
    /// passed to BuryDeadBodyInCell for its cell. At mission start those steps are left to the
    /// caller.
    /// </summary>
    public IgUnit SpawnEnemy(IgSpawn.SpawnParameters spawn, bool onStartMission) {
        var spawnUnit = SpawnUnit(new IgUnitDesc { statId = spawn._statId }, spawn);
        spawnUnit.OnStart();
        if (!onStartMission) {
            if (spawn._player) {
                AddToPlayerTeam(spawnUnit,  true);
            }
            IgSingletonMonoBehaviour<IgAi>.i.RegisterUnit(spawnUnit);
            BrideRiaEvent.Fire(new BrideRiaEvent.Spawn { unit = spawnUnit });
            IgSingletonMonoBehaviour<BrideRia>.i.BuryDeadBodyInCell(spawnUnit.coord);
        }
        return spawnUnit;
    }

    /// <summary>
    /// Spawns each entry and returns the units created. With spawnAllDiff the previous
    /// spawnedEnemies list is replaced by this batch. The movement graph is rebuilt once after the
    /// batch, and only in the middle of a mission.
    /// </summary>
    public IgUnit[] SpawnEnemies(List<IgSpawn.SpawnParameters> _spawns, bool spawnAllDiff, bool onStartMission) {
        var spawnUnits = new List<IgUnit>();
        if (spawnAllDiff) {
            spawnedEnemies.Clear();
        }
        foreach (var spawn in _spawns) {
            var spawnUnit = SpawnEnemy(spawn, onStartMission);
            if (spawnUnit != null) {
                spawnUnits.Add(spawnUnit);
                if (spawnAllDiff) {
                    spawnedEnemies.Add(new SpawnedEnemy { enemy = spawnUnit, difficulty = spawn._difficulty });
                }
            }
        }
        if (!onStartMission) {
            IgSingletonMonoBehaviour<BrideRia>.i.UpdateMovementGraph();
        }
        return spawnUnits.ToArray();
    }

    /// <summary>
    /// Places the mission team on player spawns. The first pass matches a team descriptor to the
    /// spawn whose _slot equals the descriptor's index. The second pass puts any descriptor still
    /// unmatched on the first free spawn. A used spawn is set to null in both passes so it can't
    /// be taken twice.
    /// </summary>
    void SpawnAllies(List<IgSpawn.SpawnParameters> _spawns) {
        var arrDescs = IgSingletonMonoBehaviour<BrideRia>.i.missionParams.team;
        var descs = new IgUnitDesc[arrDescs.Length];
        // The descriptors are copied so that nulling matched entries leaves missionParams.team
        // unchanged.
        Array.Copy(arrDescs, descs, arrDescs.Length);

        // Works on a local copy of the team array and writes it back once at the end.
        var playerTeam = this.playerTeam;

        for (int i = 0; i < descs.Length; ++i) {
            var desc = descs[i];
            // Empty team slots are skipped in both passes.
            if (desc == null || string.IsNullOrEmpty(desc.statId)) {
                continue;
            }
            for (int j = 0; j < _spawns.Count; ++j) {
                if (_spawns[j] == null) {
                    continue;
                }
                // First pass: only the spawn whose slot number equals this descriptor's index is
                // used.
                if (_spawns[j]._slot != i) {
                    continue;
                }
                var player = SpawnUnit(desc, _spawns[j]);
                if (player != null) {
                    player.OnStart();
                    IgUtils.ArrayAppend(ref playerTeam, player);
                }
                // The spawn and the descriptor are both marked as used, so neither can be matched
                // again.
                _spawns[j] = null;
                descs[i] = null;
                break;
            }
        }

        // Second pass: leftover descriptors take free spawns in list order. Example: descriptors
        // 0..2 and spawns with slots 0, 5 and 7; descriptor 0 takes slot 0 in the first pass, then
        // descriptor 1 takes slot 5 and descriptor 2 takes slot 7. With fewer spawns than
        // descriptors, the extra descriptors are not spawned.
        for (int i = 0; i < descs.Length; ++i) {
            var desc = descs[i];
            if (desc == null || string.IsNullOrEmpty(desc.statId)) {
                continue;
            }
            for (int j = 0; j < _spawns.Count; ++j) {
                if (_spawns[j] == null) {
                    continue;
                }
                var player = SpawnUnit(desc, _spawns[j]);
                if (player != null) {
                    player.OnStart();
                    IgUtils.ArrayAppend(ref playerTeam, player);
                }
                _spawns[j] = null;
                descs[i] = null;
                break;
            }
        }

        // Stores the array built from the copy.
        this.playerTeam = playerTeam;
    }

    /// <summary>
    /// Appends only when includeToGeneralTeam is set; otherwise the property is written back with
    /// the same array.
    /// </summary>
    public void AddToPlayerTeam(IgUnit unit, bool includeToGeneralTeam) {
        var playerTeam = this.playerTeam;
        if (includeToGeneralTeam) {
            IgUtils.ArrayAppend(ref playerTeam, unit);
        }

        this.playerTeam = playerTeam;
    }

    /// <summary>
    /// Saved with the combat state. The setter is private, so team changes go through this class.
    /// </summary>
    [Serialize]
    public IgUnit[] playerTeam { get; private set; }

    public static bool CheckSpawnUnit(IgSpawn spawn) {
        // A mission difficulty below zero is raised to zero first. A spawn passes when its
        // difficulty is not above the result.
        var privDifficulty = (IgMissionDifficulty) Mathf.Max((int) IgSingletonMonoBehaviour<BrideRia>.i.missionParams.difficulty, 0);
        return spawn.difficulty <= privDifficulty;
    }

    /// <summary>
    /// Spawns a unit in the middle of a mission from a spawn object. A player spawn reuses the
    /// profile's saved descriptor for that unit id when one exists. The unit is started, may join
    /// the player team, is registered with the AI, and then the spawn object is destroyed, an event
    /// fires, corpses are handled and the movement graph is rebuilt. Returns null and logs when the
    /// unit id is unknown.
    /// </summary>
    public IgUnit SpawnUnit(IgSpawn spawn) {
        var stat = IgSingletonClassic<IgDatabase>.i.GetStatById(spawn.statId);

        if (stat != null) {
            IgUnitDesc desc;
            if (spawn.player && IgSingletonClassic<IgPlayerProfile>.i.HasUnitInfo(stat.id)) {
                desc = IgSingletonClassic<IgPlayerProfile>.i.GetUnitInfo(stat.id).desc;
            } else {
                desc = new IgUnitDesc { statId = stat.id };
            }

            var unit = SpawnUnit(desc, spawn.GetSpawnParameters());
            unit.OnStart();
            if (spawn.player) {
                AddToPlayerTeam(unit, spawn.toTeam);
            }
            IgSingletonMonoBehaviour<IgAi>.i.RegisterUnit(unit);
            // The spawn object is destroyed after its parameters have been read, so it cannot be
            // used a second time.
            DestroyImmediate(spawn.gameObject);
            BrideRiaEvent.Fire(new BrideRiaEvent.Spawn { unit = unit });
            IgSingletonMonoBehaviour<BrideRia>.i.BuryDeadBodyInCell(unit.coord);
            IgSingletonMonoBehaviour<BrideRia>.i.UpdateMovementGraph();

            return unit;
        }
        Debug.LogError("spawn " + spawn.uuid + " : unknown unit id '" + spawn.statId + "'");
        return null;
    }

    /// <summary>
    /// Builds the unit from the shared template prefab. Init receives the descriptor, side,
    /// position, angle and uuid, then the behaviour fields are copied from the spawn and the object
    /// is named after it. Returns null only for a null descriptor, and callers run OnStart
    /// afterwards.
    /// </summary>
    IgUnit SpawnUnit(IgUnitDesc desc, IgSpawn.SpawnParameters spawn) {
        if (desc != null) {
            var go = IgUtils.InstantiatePrefab("Prefabs/CHA_Template");
            var unit = go.GetComponent<IgUnit>();
            unit.dropChest = spawn._dropChest;
            unit.Init(desc, spawn._side, spawn._position, spawn._angle, spawn._uuid);
            unit.behaviourType = spawn._behaviourType;
            unit.dummyMode = spawn._dummyMode;
            unit.perceptionState = spawn._perceptionState;
            unit.squad = spawn._squad;
            unit.personalRoute = spawn._personalRoute;
            unit.destinationPoints = spawn._destinationPoints;
            go.name = spawn._name;

            return unit;
        }
        return null;
    }

    public void InitAlly(IgUnit unit) {
        // Writes slot 0 directly, so ChangeActiveAllyEvent does not fire.
        allies[0] = unit;
    }

    public void InitEnemy(IgUnit unit) {
        allies[1] = unit;
    }

    // Common

    [Serialize]
    public int tick {
        // Half-turn counter: two per round plus the side index. Example: turn 3 on the side that
        // casts to 1 gives 3*2+1 = 7. Skill effect durations are measured in these ticks.
        get { return turn * 2 + (int) side; }
    }

    /// <summary>
    /// Ends the current side's turn. turn grows only when Team2 hands over; then side flips. For
    /// the new side, a dead active ally is replaced, a dead target is cleared, cooldowns and
    /// effects are updated, AP is refilled and the cell choice is reset.
    /// </summary>
    public void NextTurn() {
        if (side == IgUnit.Side.Team2) {
            ++turn;
        }
        side = enemySide;

        // change current ally
        if (activeAlly != null && !activeAlly.alive) {
            var units = IgUnit.FindPlayableUnits(side);
            // The playable unit closest to the dead one takes over; with none left,
            // FindClosestUnit gives null.
            activeAlly = FindClosestUnit(units, activeAlly);
        }

        // change target enemy
        if (targetEnemy != null && !targetEnemy.alive) {
            targetEnemy = null;
        }

        // Both run after the side change. Effects are judged against the new tick, and only
        // effects owned by the side now moving apply.
        UpdateSkillCooldowns();
        UpdateSkillEffects();
        // action points to max
        foreach (var unit in IgUnit.FindAliveUnits(side)) {
            // AP for the new turn is maxAp plus the current-AP bonus from effects, floored at
            // zero. Example: maxAp 6 with apChangeCurrent -8 gives 0, not -2.
            var ap = unit.maxAp + unit.apChangeCurrent;
            if (ap < 0) {
                ap = 0;
            }
            unit.SetupActionPoints(ap);
        }
        // Clears the new side's chosen cell and fires ChangeActiveCellEvent when it was set.
        activeCell = -1;
    }

    [DoNotSerialize]
    public IgUnit.Side allySide {
        // Always the side whose turn it is.
        get { return side; }
    }

    [DoNotSerialize]
    public IgUnit.Side enemySide {
        // The other of the two sides.
        get { return side == IgUnit.Side.Team1 ? IgUnit.Side.Team2 : IgUnit.Side.Team1; }
    }

    // Ally

    [DoNotSerialize]
    public IgUnit activeAlly {
        // Reads and writes the slot of the side to move. Setting a different unit fires
        // ChangeActiveAllyEvent; setting the same unit does nothing.
        get { return allies[(int) side]; }
        set {
            if (allies[(int) side] != value) {
                allies[(int) side] = value;
                if (ChangeActiveAllyEvent != null) {
                    ChangeActiveAllyEvent();
                }
            }
        }
    }

    public IgUnit ActiveAlly(IgUnit.Side side) {
        // Reads a given side's slot, whoever is moving.
        return allies[(int) side];
    }

    // Enemy

    [DoNotSerialize]
    public IgUnit targetEnemy {
        // Same pattern as activeAlly, for the enemies slots and ChangeTargetEnemyEvent.
        get { return enemies[(int) side]; }
        set {
            if (enemies[(int) side] != value) {
                enemies[(int) side] = value;
                if (ChangeTargetEnemyEvent != null) {
                    ChangeTargetEnemyEvent();
                }
            }
        }
    }

    public IgUnit ActiveEnemy(IgUnit.Side side) {
        return enemies[(int) side];
    }

    // Cell

    [DoNotSerialize]
    public int activeCell {
        // Same pattern for the chosen cell index, where -1 means none; fires ChangeActiveCellEvent
        // on change.
        get { return cells[(int) side]; }
        set {
            if (cells[(int) side] != value) {
                cells[(int) side] = value;
                if (ChangeActiveCellEvent != null) {
                    ChangeActiveCellEvent();
                }
            }
        }
    }

    [DoNotSerialize]
    public IgCoord targetCell {
        // The target enemy's cell when one is set, else the coordinate of the active grid cell,
        // else IgCoord.invalid. UseSkill aims resurrection skills here.
        get { return targetEnemy != null ? targetEnemy.coord : (activeCell != -1 ? IgSingletonMonoBehaviour<IgGrid>.i[activeCell].coord : IgCoord.invalid); }
    }

    // Sides

    public bool IsAlly(IgUnit unit) {
        // Measured against the side whose turn it is, not against any unit. A null unit is neither
        // ally nor enemy.
        return unit != null && unit.side == side;
    }

    public bool IsEnemy(IgUnit unit) {
        return unit != null && !IsAlly(unit);
    }

    public bool IsAi(IgUnit unit) {
        // Null counts as not AI.
        return unit != null && IsAiTeam(unit.side);
    }

    public bool IsPlayerTeam(IgUnit.Side team) {
        // A side belongs to the player when it is neither the AI team nor the tutorial's Team2.
        // Unlike IsControledByPlayer, this ignores whose turn it is.
        return !IsAiTeam(team) && !IsTutorialEnemy(team);
    }

    public bool IsAiTeam(IgUnit.Side team) {
        // Needs the AI to be enabled; otherwise no side counts as the AI team.
        return IgSingletonMonoBehaviour<IgAi>.instance.enableAi && team == LORROTEC.FendeTia.Ai.AiSettings.Instance.AiTeam;
    }

    public bool IsTutorialEnemy(IgUnit.Side team) {
        // Only Team2, and only while BrideRia is in tutorial mode.
        return team == IgUnit.Side.Team2 && BrideRia.isTutorialMode;
    }

    public bool IsControledByPlayer(IgUnit.Side team) {
        // Also requires that it is this side's turn.
        return side == team && !IsAiTeam(team) && !IsTutorialEnemy(team);
    }

    public bool IsControledByPlayer(IgUnit unit) {
        return unit != null && IsControledByPlayer(unit.side);
    }

    // Units

    public IgUnit[] FindAllies(IgUnit unit) {
        // Alive units of the unit's side, the unit itself removed.
        return Array.FindAll(IgUnit.FindAliveUnits(unit.side), u => u != unit);
    }

    public IgUnit[] FindEnemies(IgUnit unit) {
        // Alive units of the unit's opposing side.
        return IgUnit.FindAliveUnits(unit.enemySide);
    }

    /// <summary>
    /// Picks by straight-line distance between positions; on a tie the earlier unit is kept. An
    /// empty array gives null.
    /// </summary>
    public IgUnit FindClosestUnit(IgUnit[] units, IgUnit unit) {
        if (units.Length < 1) {
            return null;
        }
        var dist = Vector3.Distance(unit.position, units[0].position);
        var closest = units[0];
        for (int i = 0; i < units.Length; ++i) {
            var d = Vector3.Distance(unit.position, units[i].position);
            if (d < dist) {
                dist = d;
                closest = units[i];
            }
        }
        return closest;
    }

    // HP

    public void ChangeHealthEvents(IgUnit unit, int amount, IgSkill skill, bool thisIsReturnFire) {
        // Only reports a change; health itself is not altered here. Gains count as major and
        // losses as minor by default, unless a skill is given, in which case its major_hp flag
        // decides. The Damage event carries hp as the negated amount, so amount -5 is sent as hp
        // 5.
        if (amount == 0) {
            return;
        }
        var major = amount > 0;
        if (skill != null) {
            major = skill.raw.major_hp;
        }
        SendChangeUnitPointsEvent(unit, amount, major ? IgUnit.ChangePoints.HealthMajor : IgUnit.ChangePoints.Health);
        BrideRiaEvent.Fire(new BrideRiaEvent.Damage { attacker = skill != null ? skill.owner : null, target = unit, hp = -amount, returnFire = thisIsReturnFire });
    }

    //-------------

    public void ChangeAp(IgUnit unit, int amount, bool major, float delay) {
        // Uses a period of 1.
        ChangeAp(unit, amount, major, 1f, delay);
    }

    /// <summary>
    /// Clamps the resulting AP to 0..maxAp and applies only the difference. Example: ap 4 and maxAp
    /// 6 with amount +5 clamps to 6, so addAp is 2; amount -7 clamps to 0, so addAp is -4. Nothing
    /// changes while the tutorial blocks AP spending or for player units in demo mode.
    /// </summary>
    public void ChangeAp(IgUnit unit, int amount, bool major, float period, float delay) {
        if (IgTutorialHacks.blockSpendActionPoints) {
            return;
        }
        if (IsDemoMode(unit)) {
            return ;
        }
        var addAp = Mathf.Clamp(unit.ap + amount, 0, unit.maxAp) - unit.ap;
        if (addAp != 0) {
            // The points event fires from the completion callback and carries the clamped change,
            // not the requested amount.
            unit.ChangeActionPoints(unit.ap + addAp, period, delay, () => {
                SendChangeUnitPointsEvent(unit, addAp, major ? IgUnit.ChangePoints.ActionMajor : IgUnit.ChangePoints.Action);
            });
        }
    }

    /// <summary>
    /// Positive amounts either add extra armor through the unit or, for armor-regen skills, raise
    /// stateArmor by at most maxArmor - baseArmor. Negative amounts remove at most the current
    /// stateArmor. Fixed-armor units and a zero net change are ignored. The positive branch and the
    /// final event both read skill, so callers pass one.
    /// </summary>
    public void ChangeArmor(IgUnit unit, int amount, IgSkill skill, bool thisIsReturnFire) {
        if (amount == 0) {
            return;
        }
        if (unit.isArmorFixed) {
            return;
        }
        int add;
        if (amount > 0) {
            if (!skill.isArmorRegen) {
                add = unit.AddAdditionalArmor(amount);
            } else {
                add = Mathf.Min(amount, unit.maxArmor - unit.baseArmor);
                unit.stateArmor += add;
                unit.CheckArmor();
            }
        } else {
            // Example: stateArmor 2 and amount -5 give add = max(-5, -2) = -2, so the armor
            // removed never exceeds what there is.
            add = Mathf.Max(amount, -unit.stateArmor);
            unit.RemoveAdditinalArmor(-add);
            unit.stateArmor += add;
            unit.CheckArmor();
        }
        if (add == 0) {
            return;
        }
        SendChangeUnitPointsEvent(unit, add, IgUnit.ChangePoints.Armor);
        BrideRiaEvent.Fire(new BrideRiaEvent.Damage{attacker = skill.owner, target = unit, armor = -add, returnFire = thisIsReturnFire});
    }

    //-------------

    public void ChangeSide(IgUnit unit, IgUnit.Side newSide) {
        // A call with the unit's current side does nothing. Only alive units notify BrideRia and,
        // when the AI is enabled, the AI; both are told before the unit's side field changes, so
        // they still see the old side on it.
        if (newSide == unit.side) {
            return;
        }
        if (unit.alive) {
            IgSingletonMonoBehaviour<BrideRia>.instance.OnUnitChangeSide(unit, newSide);
            if (IgSingletonMonoBehaviour<IgAi>.isInstantiated && IgSingletonMonoBehaviour<IgAi>.instance.enableAi) {
                IgSingletonMonoBehaviour<IgAi>.instance.OnUnitChangeSide(unit, newSide);
            }
        }
        unit.side = newSide;
    }

    // Turn numbers (values of turn) on which the guide's hints come: the task panel on the first
    // turn, the unit sign on the next one.
    public static class Turn {
        public const int Plan = 0;
        public const int User = 1;
    }

    /// <summary>
    /// Bit flags, so CanUseSkill can report several reasons at once; Ok (0) means the skill is
    /// usable. Example: NotEnoughAP | OutOfRange is 2 | 16 = 18.
    /// </summary>
    public enum CantUseSkill {
        Ok = 0,
        WrongTarget = 1 << 0,
        NotEnoughAP = 1 << 1,
        Cooldown = 1 << 2,
        NoPlace = 1 << 3,
        OutOfRange = 1 << 4,
        OutOfVisibility = 1 << 5,
        OwnerIsDead = 1 << 6,
        TargetIsDead = 1 << 7,
        Useless = 1 << 8,
        Immune = 1 << 9,
        Deny = 1 << 10,
        Other = 1 << 11
    }

    /// <summary>
    /// Returns 0 when the skill may be used. Otherwise it returns every reason that applies, except
    /// for a gunlayer using its primary or a gunlayer skill, which stops early with Other alone. Branches:
    /// Custom zones skip target checks; Custom_Single needs a unit standing on the cell inside the
    /// custom zone; no target means a cell skill; otherwise the target is checked as self, ally or
    /// enemy.
    /// </summary>
    public CantUseSkill CanUseSkill(IgSkill _skill, IgUnit _target, IgCoord _cell) {
        // A null skill throws here, while UseSkill logs and returns false.
        if (_skill == null) {
            throw new ArgumentNullException("skill");
        }

        // A gunlayer owner can use neither its primary nor gunlayer skills; Other alone is
        // returned and no other check runs.
        if (_skill.owner.IsGunlayer() && (_skill.type == IgSkill.Type.Primary || _skill.isGunlayer)) {
            return CantUseSkill.Other;
        }

        var result = CantUseSkill.Ok;
        // check owner AP
        if (_skill.owner.dead && _skill.type != IgSkill.Type.Mortal) {
            result |= CantUseSkill.OwnerIsDead;
        }
        // A zero or negative use cost never raises NotEnoughAP.
        if (_skill.owner.ap < _skill.actualUseCost && _skill.actualUseCost > 0) {
            result |= CantUseSkill.NotEnoughAP;
        }
        // check cooldown
        if (IsSkillInCooldown(_skill)) {
            result |= CantUseSkill.Cooldown;
        }

        // Skills that are not used on smoke are Useless when the chosen cell's visibility node is
        // blocked by a drop object.
        if (_skill.isNotUseOnSmoke && IsNodeVisibilityBlocked(_cell)) {
            result |= CantUseSkill.Useless;
        }
        // check target
        if (_skill.zone == IgSkill.Zone.Custom) {
            // no target checks for a custom zone
        }
        else if (_skill.zone == IgSkill.Zone.Custom_Single) {
            // Custom_Single needs a unit standing exactly on the chosen cell, and that cell must
            // lie in the owner's custom zone. Either failure sets the same flag.
            if (_target == null || _target.coord != _cell) {
                result |= CantUseSkill.WrongTarget;
            }

            var zone = _skill.owner.GetSkillCustomZone(_skill);
            if (zone == null || !zone.Check(_cell)) {
                result |= CantUseSkill.WrongTarget;
            }
        }
        else if (_target == null) {
            // Cell branch: the skill must allow cell use, the cell must be valid, and it may not
            // be the owner's own cell.
            if (!_skill.useOnCell) {
                result |= CantUseSkill.WrongTarget;
            }
            else if (!_cell.isValid) {
                result |= CantUseSkill.WrongTarget;
            }
            else {
                if (_cell == _skill.owner.coord) {
                    result |= CantUseSkill.WrongTarget;
                }
                // target must be in skill range
                if (!CheckSkillRange(_skill, _skill.owner.coord, _cell)) {
                    result |= CantUseSkill.OutOfRange;
                }
                // Inside the using block the visibility graph uses the wrapped lock test: for
                // skills whose target ignores smoke every node reads as open, and other skills
                // keep the previous test.
                var nodeLock = IgSingletonMonoBehaviour<BrideRia>.i.visibility.GetNodeLockDelegate();
                using (var targetNodeLockDelegate = new IgGraph.ReplaceNodeLockDelegate(IgSingletonMonoBehaviour<BrideRia>.i.visibility, nodeId => {
                    if (_skill.targetIgnoreSmoke)
                        return false;
                    return nodeLock(nodeId);
                })) {
                    // target must be visible from actor
                    if (!_skill.ignoreVisibility && !CheckVisibility(_skill.owner, _cell)) {
                        result |= CantUseSkill.OutOfVisibility;
                    }
                }
                //this is for resurrecct. positition should contain deadbody
                if (_skill.isResurrect) {
                    if (IgSingletonMonoBehaviour<BrideRia>.i.FindUnitInCell(_cell) != null) {
                        result |= CantUseSkill.WrongTarget;
                    } else if (_skill.raw.check_useless && IgSingletonMonoBehaviour<BrideRia>.i.FindResurrectUnitInCell(_cell) == null) {
                        result |= CantUseSkill.Useless;
                    }
                }
            }
            // only one drop object allowed
            if (_skill.dropObject != null && !_skill.ignoreDropPlace && FindDropObjectAt(_cell) != null) {
                result |= CantUseSkill.NoPlace;
            }
        }
        else {
            if (_skill.owner == _target) {
                // Self use is allowed when the skill may target self or allies.
                if (!_skill.useOnSelf && !_skill.useOnAlly) {
                    result |= CantUseSkill.WrongTarget;
                }
                if (_skill.raw.check_useless) {
                    // For self and ally targets, check_useless flags a skill that would kill its
                    // owner or that brings the target no gain.
                    if (SkillCanKillOwner(_skill) || PositiveSkillIsUseless(_skill, _target)) {
                        result |= CantUseSkill.Useless;
                    }
                }
            } else if (_skill.owner.IsAlly(_target)) {
                if (!_skill.useOnAlly) {
                    result |= CantUseSkill.WrongTarget;
                }
                if (_skill.raw.check_useless) {
                    if (SkillCanKillOwner(_skill) || PositiveSkillIsUseless(_skill, _target)) {
                        result |= CantUseSkill.Useless;
                    }
                }
                // target must be in skill range
                if (!CheckSkillRange(_skill, _skill.owner.coord, _target)) {
                    result |= CantUseSkill.OutOfRange;
                }
            } else {
                // Enemy branch. The usefulness test here only asks whether the skill would kill
                // its owner.
                if (!_skill.useOnEnemy) {
                    result |= CantUseSkill.WrongTarget;
                }
                if (_skill.raw.check_useless && SkillCanKillOwner(_skill)) {
                    result |= CantUseSkill.Useless;
                }
                // target must be in skill range
                if (!CheckSkillRange(_skill, _skill.owner.coord, _target)) {
                    result |= CantUseSkill.OutOfRange;
                }
                // Same smoke override as in the cell branch, this time checking the line to every
                // cell of the target unit.
                var nodeLock = IgSingletonMonoBehaviour<BrideRia>.i.visibility.GetNodeLockDelegate();
                using (var targetNodeLockDelegate = new IgGraph.ReplaceNodeLockDelegate(IgSingletonMonoBehaviour<BrideRia>.i.visibility, nodeId => {
                    if (_skill.targetIgnoreSmoke)
                        return false;
                    return nodeLock(nodeId);
                })) {
                    // target must be visible from actor
                    if (!_skill.ignoreVisibility && !CheckVisibility(_skill.owner, _target)) {
                        result |= CantUseSkill.OutOfVisibility;
                    }
                }
            }
            // only one drop object allowed
            if (_skill.dropObject != null && !_skill.ignoreDropPlace && FindDropObjectAt(_skill.owner.coord) != null) {
                result |= CantUseSkill.NoPlace;
            }

            // target must be alive
            if (_target.dead) {
                result |= CantUseSkill.TargetIsDead;
            }
            // immune
            if (_target.isImmune(_skill)) {
                result |= CantUseSkill.Immune;
            }
            if (_target.isOtherSkillsDeny(_skill))
                result |= CantUseSkill.Deny;
            // A gunlayer skill with check_useless is Useless against a target with no armor left.
            if (_skill.isGunlayer && _skill.raw.check_useless && _target.actualArmor == 0) {
                result |= CantUseSkill.Useless;
            }
        }

        return result;
    }

    /// <summary>
    /// Only skills with positive target damage are tested. The non-splash damage the skill would
    /// deal to its own owner is added to the owner's health. Example: health 3 and damage -4 give
    /// -1, so the skill counts as able to kill the owner.
    /// </summary>
    bool SkillCanKillOwner(IgSkill skill) {
        if (skill.actualTargetDamage > 0) {
            int damage, armor;
            CalcDamage(skill, skill.owner, false, out damage, out armor);
            return skill.owner.health + damage <= 0;
        }
        // because  addictonal return fire
        return false;
    }

    /// <summary>
    /// Returns false as soon as any part of the skill would help the unit, and true only when none
    /// does. The tests are healing, negative damage on a wounded unit, an AP gain below the raised
    /// maximum, armor gain while armor can still grow, a move cost cut the unit can use, cooldown
    /// changes, extra return fire, damage or use cost changes, and any useful onAttack sub-skill.
    /// </summary>
    bool PositiveSkillIsUseless(IgSkill skill, IgUnit unit) {
        // heal
        if (skill.health_change > 0) {
            return false;
        }

        if (skill.actualTargetDamage < 0 && unit.health < unit.maxHealth) {
            return false;
        }

        // apChangeCurrent or apChange
        int adsAp = skill.ApChangeCurrent(unit);
        int maxAp = skill.ApChangeMax(unit);
        // Example: ap 5, maxAp 6, a max raise of 0 and a current gain of 2 give 6 > 5, so the gain
        // is useful; at ap 6 it is not.
        if (adsAp > 0 && unit.maxAp + maxAp > unit.ap) {
            return false;
        }

        if (skill.pierce < 0 && !unit.isArmorFixed) {
            // Once-only armor regen is judged by base armor against maxArmor; other armor gains by
            // actual armor against the global armor limit.
            if (skill.isOnceOnly && skill.isArmorRegen) {
                if (unit.baseArmor < unit.maxArmor) {
                    return false;
                }
            } else if (unit.actualArmor < IgUnitParams.limitArmor) {
                return false;
            }
        }

        // pass
        if (skill.moveChange < 0) {
            // A unit whose move cost is already lowered ends the whole test as useless, even if
            // later parts of the skill would help.
            if (unit.moveCostChange < 0) {
                return true;
            } else if (unit.ap > 0 && unit.ap >= unit.moveCost + skill.moveChange) {
                return false;
            }
        }

        // passive reload
        if (skill.raw.cooldown_change != IgExpression.zero) {
            // Once-only skills ask whether any running cooldown of the unit would change. Lasting
            // skills ask whether the expression would change the cooldown value of any of the
            // unit's skills.
            if (skill.isOnceOnly) {
                if (CheckChangeCooldownsBySkill(skill, unit)) {
                    return false;
                }
            } else {
                foreach (var s in unit.parms.skills) {
                    if (s == null || !s.hasCooldown) {
                        continue;
                    }
                    var cooldown = s.actualCooldown;
                    if (IgUnit.CalculateExpressionChangeByEffects(cooldown, "cooldown", new[] {skill.raw.cooldown_change}) != cooldown) {
                        return false;
                    }
                }
            }
        }

        if (skill.isAdditionalReturnFire) {
            return false;
        }
        if (skill.targetDamageChange != IgExpression.zero) {
            return false;
        }
        if (skill.raw.use_cost_change != IgExpression.zero) {
            return false;
        }

        if (skill.onAttack != null) {
            foreach (var onAttackSkill in skill.onAttack) {
                // Sub-skills are judged against the skill's owner, not against the unit passed in.
                if (!PositiveSkillIsUseless(onAttackSkill, skill.owner)) {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// For a multi-cell unit, moves its footprint so that unit.coord sits on source and returns the
    /// moved cell nearest to target by Manhattan distance; ties keep the first. Without a
    /// footprint, source itself is returned. Example: unit at (0,0) with cells (0,0) and (0,1),
    /// source (2,2), target (2,5): the moved cells are 3 and 2 away, so (2,3) wins.
    /// </summary>
    public static IgCoord ManhattanNearestCell(IgUnit unit, IgCoord source, IgCoord target) {
        if (unit.unitZone == null) {
            return source;
        }
        var result = unit.coord;
        var distMin = int.MaxValue;
        foreach (var srcCur in unit.unitZone.cells) {
            var srcMoved = srcCur + (source - unit.coord);
            var dist = srcMoved.ManhattanDistance(target);
            if (dist >= distMin) {
                continue;
            }
            distMin = dist;
            result = srcMoved;
        }
        return result;
    }

    /// <summary>
    /// Finds the closest pair between unit1's footprint moved to source1 and unit2's current
    /// footprint; ties keep the first pair found. When either unit has no footprint, a one-sided
    /// search from the other unit is used instead.
    /// </summary>
    public static void ManhattanNearestCells(IgUnit unit1, IgCoord source1, IgUnit unit2, out IgCoord cell1, out IgCoord cell2) {
        if (unit1.unitZone == null) {
            cell1 = source1;
            cell2 = ManhattanNearestCell(unit2, unit2.coord, cell1);
            return;
        }

        if (unit2.unitZone == null) {
            cell2 = unit2.coord;
            cell1 = ManhattanNearestCell(unit1, source1, cell2);
            return;
        }

        cell1 = unit1.coord;
        cell2 = unit2.coord;

        var distMin = int.MaxValue;
        foreach (var src1_cur in unit1.unitZone.cells) {
            foreach (var src2_cur in unit2.unitZone.cells) {
                var src1_moved = src1_cur + (source1 - unit1.coord);
                var dist = src1_moved.ManhattanDistance(src2_cur);
                if (dist >= distMin) {
                    continue;
                }
                distMin = dist;
                cell1 = src1_moved;
                cell2 = src2_cur;
            }
        }
    }

    /// <summary>
    /// Custom zones test the target against the owner's zone, shifted by the move from owner.coord
    /// to source. Other zones measure from the nearest cell of the owner's footprint placed at
    /// source. A custom skill without a zone falls through to the plain range test.
    /// </summary>
    public bool CheckSkillRange(IgSkill skill, IgCoord source, IgCoord target) {
        if (skill.zone == IgSkill.Zone.Custom || skill.zone == IgSkill.Zone.Custom_Single) {
            var zone = skill.owner.GetSkillCustomZone(skill);
            if (zone != null) {
                return zone.Check(target - (source - skill.owner.coord));
            }
        }
        var src = ManhattanNearestCell(skill.owner, source, target);
        return CheckRange(skill.owner, src, target, skill.range);
    }

    /// <summary>
    /// Like the coordinate overload, but a multi-cell target matches a custom zone when the two
    /// footprints intersect, and other zones measure between the closest cells of both footprints.
    /// </summary>
    public bool CheckSkillRange(IgSkill skill, IgCoord source, IgUnit target) {
        if (skill.zone == IgSkill.Zone.Custom || skill.zone == IgSkill.Zone.Custom_Single) {
            var zone = skill.owner.GetSkillCustomZone(skill);
            if (zone != null) {
                if (target.unitZone != null) {
                    return IgZone.CheckIntersection(zone, target.unitZone, source);
                }
                return zone.Check(target.coord - (source - skill.owner.coord));
            }
        }
        IgCoord src;
        IgCoord dst;
        ManhattanNearestCells(skill.owner, source, target, out src, out dst);
        return CheckRange(skill.owner, src, dst, skill.range);
    }

    bool CheckRange(IgUnit owner, IgCoord source, IgCoord target, int range) {
        // Player units in demo mode have unlimited range.
        if (IsDemoMode(owner)) {
            return true;
        }
        return source.IsCoordInRange(target, range);
    }

    // visibility

    public static bool CheckVisibility(IgUnit unit1, IgUnit unit2) {
        // Uses the viewer's anchor cell only, not its whole footprint.
        return CheckVisibility(unit1.coord, unit2);
    }

    public static bool CheckVisibility(IgCoord cell, IgUnit target) {
        // A multi-cell target is visible when any of its cells has a clear line from cell.
        if (target.unitZone == null) {
            return CheckVisibility(cell, target.coord);
        }
        foreach (var trg_cur in target.unitZone.cells) {
            if (CheckVisibility(cell, trg_cur)) {
                return true;
            }
        }
        return false;
    }

    public static bool CheckVisibility(IgUnit unit, IgCoord target) {
        return CheckVisibility(unit.coord, target);
    }

    public static bool CheckVisibility(IgCoord cell, IgCoord target) {
        // Every visibility check ends in the visibility graph's line test, so whichever node lock
        // is in force at that moment, such as the smoke overrides in CanUseSkill, decides the
        // result.
        return IgSingletonMonoBehaviour<BrideRia>.instance.visibility.CheckLine(cell, target);
    }

    /// <summary>
    /// Collects alive units of other sides that are within their visibility range in the ground
    /// plane and have a clear line to the cell. Returns null, not an empty array, when the cell has
    /// no visibility node or when nobody sees it.
    /// </summary>
    public IgUnit[] GetEnemiesThatSeeTarget(IgCoord target, IgUnit.Side targetSide) {
        IgUnit[] units = new IgUnit[0];
        int targetVisibilityIndex = IgSingletonMonoBehaviour<BrideRia>.i.visibility.FindNodeIndexAt(target);
        if (targetVisibilityIndex < 0) {
            return null;
        }
        var targetPos = IgSingletonMonoBehaviour<BrideRia>.i.visibility[targetVisibilityIndex].position;
        foreach (var unit in IgUnit.units) {
            if (!unit.alive) {
                continue;
            }
            if (unit.side == targetSide) {
                continue;
            }
            float range = Unit.CalculateVisibilityRange(unit);
            var diff = IgUtils.To2D(targetPos - unit.position);
            // Compares squared lengths. Example: range 5 and an offset of (3,4) give 25 < 25,
            // which is false, so a unit exactly at its range edge does not count.
            if (diff.sqrMagnitude < range * range && CheckVisibility(unit, target)) {
                IgUtils.ArrayAppendUnique(ref units, unit);
            }
        }

        if (units.Length == 0) {
            return null;
        }
        return units;
    }

    /// <summary>
    /// Returns the steps the unit can pay for: the path length minus the start node, capped by ap /
    /// moveCost with integer division. Example: ap 7, moveCost 2 and a 10-node path give min(3, 9)
    /// = 3. Gunlayers get 0; demo mode, a free move or the tutorial AP lock allow the whole path.
    /// </summary>
    int CalcMaxPathSteps(IgUnit unit, int[] path) {
        if (unit.IsGunlayer()) {
            return 0;
        }
        var stepsAvailable = path.Length - 1;
        int moveCost = unit.moveCost;
        if (IsDemoMode(unit) || moveCost <= 0 || IgTutorialHacks.blockSpendActionPoints) {
            return stepsAvailable;
        }
        return Mathf.Max(0, Mathf.Min(unit.ap / moveCost, stepsAvailable));
    }

    // skills

    public bool UseSkill(IgSkill skill, IgUnit targetUnit, bool thisIsReturnFire) {
        // Aims at the unit's current cell with wave 0.
        return UseSkill(skill, targetUnit, targetUnit.coord, thisIsReturnFire, 0);
    }

    public bool UseSkillDropObject(IgSkill skill, IgUnit targetUnit, bool thisIsReturnFire, bool useCombatQueue = false) {
        // Same as the unit overload, but passes useCombatQueue on to the owner's Attack.
        return UseSkill(skill, targetUnit, targetUnit.coord, thisIsReturnFire, 0, useCombatQueue);
    }

    public bool UseSkill(IgSkill skill, IgCoord targetCell) {
        return UseSkill(skill, targetCell, 0);
    }

    public bool UseSkill(IgSkill skill, IgCoord targetCell, int wave) {
        // Cell use: no unit, not return fire.
        return UseSkill(skill, null, targetCell, false, wave);
    }

    private bool UseSkill(IgSkill skill, IgUnit targetUnit, IgCoord targetCell, bool thisIsReturnFire) {
        return UseSkill(skill, targetUnit, targetCell, thisIsReturnFire, 0);
    }

    /// <summary>
    /// Normalizes the target, then checks a top-level skill (one with no parent) and starts its
    /// cooldown before handing the attack to the owner. Sub-skills skip CanUseSkill and cooldowns;
    /// a drop object's onEnter sub-skill is only refused for a unit that denies it.
    /// </summary>
    private bool UseSkill(IgSkill skill, IgUnit targetUnit, IgCoord targetCell, bool thisIsReturnFire, int wave, bool useCombatQueue = false) {

        if (skill == null) {
            Debug.LogWarning("Null skill try use");
            return false;
        }

        // Self-targeting and Mortal skills aim at their owner whatever was passed in.
        if (skill.useOnSelf || skill.useOnSelfAndEnemy) {
            targetUnit = skill.owner;
            targetCell = skill.owner.coord;
        }
        if (skill.type == IgSkill.Type.Mortal) {
            targetUnit = skill.owner;
            targetCell = skill.owner.coord;
        }
        // Resurrection aims at the current targetCell selection; the unit to revive is looked up
        // after the checks.
        if (skill.isResurrect) {
            targetUnit = null;
            targetCell = this.targetCell;
        }
        if (!targetCell.isValid && targetUnit != null) {
            targetCell = targetUnit.coord;
        }

        bool commit = false;
        // check if master skill
        var mode = BrideRiaEvent.ReturnFire.Mode.Normal;
        if (skill.parent == null) {
            var cant = CanUseSkill(skill, targetUnit, targetCell);
            // A failed check passes only for return fire whose sole reason is missing AP and whose
            // owner still has an additional return fire to spend. useGs selects the by-item mode
            // for the event.
            if (cant != CantUseSkill.Ok) {
                if (!thisIsReturnFire) {
                    return false;
                }
                if (cant != CantUseSkill.NotEnoughAP) {
                    return false;
                }
                bool useGs;
                if (!skill.owner.CheckAdditionalReturnFire(out useGs)) {
                    return false;
                }
                mode = useGs ? BrideRiaEvent.ReturnFire.Mode.AdditionalByItem : BrideRiaEvent.ReturnFire.Mode.Additional;
                skill.owner.SpendAdditionalReturnFire();
            } else if (skill.type != IgSkill.Type.Mortal) {
                // skill used in ai task
                commit = true;
            }
            // The cooldown starts for every top-level skill that gets this far, the additional
            // return fire path included.
            if (skill.actualCooldown > 0) {
                AddSkillCooldown(skill);
            }
        } else if (targetUnit != null && skill.parent.dropObject != null && skill.parent.dropObject.onEnter == skill && targetUnit.isOtherSkillsDeny(skill)) {
            return false;
        }

        if (skill.isResurrect) {
            targetUnit = IgSingletonMonoBehaviour<BrideRia>.i.FindResurrectUnitInCell(targetCell);
        }

        if (thisIsReturnFire) {
            BrideRiaEvent.Fire(new BrideRiaEvent.ReturnFire { unit = skill.owner, target = targetUnit, mode = mode });
        }

        // The fifth argument is true for top-level skills, and the target cell is wrapped as a
        // one-cell array.
        skill.owner.Attack(targetUnit, new[] { targetCell }, skill, skill.parent == null, thisIsReturnFire, true, wave, commit, useCombatQueue);

        // The on-attack FX plays only for top-level skills with a target unit.
        if (skill.parent == null && targetUnit != null) {
            PlayOnAttackEffect(skill, targetUnit.position);
        }

        return true;
    }

    /// <summary>
    /// The skill is usable when at least one cell passes CanUseSkill with no target unit. The
    /// attack still receives every cell, those that failed included.
    /// </summary>
    public bool UseSkill(IgSkill skill, IgCoord[] targetCells) {
        bool commit = false;
        if (skill.parent == null) {
            bool canUse = false;
            foreach (var cell in targetCells) {
                if (CanUseSkill(skill, null, cell) == CantUseSkill.Ok) {
                    canUse = true;
                }
            }
            if (!canUse) {
                return false;
            }
            if (skill.type != IgSkill.Type.Mortal) {
                // skill used in ai task
                commit = true;
            }
            if (skill.actualCooldown > 0) {
                AddSkillCooldown(skill);
            }
        }

        skill.owner.Attack(null, targetCells, skill, skill.parent == null, false, true, 0, commit, false);

        return true;
    }

    /// <summary>
    /// Applies a skill to the units it hit. Dead units are dropped first unless the skill
    /// resurrects. Lasting skills become SkillEffect records; once-only skills change AP or
    /// cooldowns, or revive. Then targets may face the owner, onAttack sub-skills run, and the
    /// SkillUse event and SkillUsedEvent fire.
    /// </summary>
    public void UseSkillAffect(IgSkill skill, IgUnit[] affectedUnits, bool thisIsReturnFire, IgCoord[] targetCells = null) {
        var targets = IgUtils.ArrayClone(affectedUnits);
        if (!skill.isResurrect) {
            IgUtils.ArrayRemoveIf(ref targets, u => u.dead);
        }

        if (skill.isContinuous) {
            AddSkillEffects(skill, targets, targetCells);
        } else if (skill.isOnceOnly) {
            if (skill.SkillCanChangeAp(false)) {
                // AP timing and the major flag come from the parent skill when there is one.
                IgSkill mainSkill = skill.parent != null ? skill.parent : skill;
                foreach (var target in targets) {
                    ChangeAp(target, skill.ApChangeCurrent(target), mainSkill.raw.major_ap, mainSkill.damageDelay);
                }
            }
            if (skill.raw.cooldown_change != IgExpression.zero) {
                foreach (var target in targets) {
                    ChangeCooldownsBySkill(skill, target);
                }
            }
            if (skill.isResurrect) {
                foreach (var target in targets) {
                    // Passes the negated target_damage, so a skill with target_damage -3 passes 3.
                    target.Resurrect(-skill.target_damage);
                }
            }
        }
        if (skill.raw.look_at_attacker) {
            foreach (var target in targets) {
                target.FaceTarget(IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(skill.owner.coord));
            }
        }
        if (skill.onAttack != null) {
            foreach (var onAttack in skill.onAttack) {
                // Sub-skills that place drop objects on cells run once per target cell that passes
                // their own check. Self sub-skills run once on the owner; all others run on each
                // target.
                if (onAttack.dropObject != null && onAttack.useOnCell && targetCells != null && targetCells.Length > 0) {
                    for (int i = 0; i < targetCells.Length; i++) {
                        if (CanUseSkill(onAttack, null, targetCells[i]) == CantUseSkill.Ok) {
                            UseSkill(onAttack, targetCells[i]);
                        }
                    }
                }
                else if (onAttack.useOnSelf) {
                    UseSkill(onAttack, skill.owner, thisIsReturnFire);
                } else {
                    foreach (var target in targets) {
                        UseSkill(onAttack, target, thisIsReturnFire);
                    }
                }
            }
        }
        BrideRiaEvent.Fire(new BrideRiaEvent.SkillUse{skill = skill, owner = skill.owner, targets = targets, returnFire = thisIsReturnFire});
        foreach (var target in targets) {
            if (SkillUsedEvent != null) {
                SkillUsedEvent(skill, target);
            }
        }
    }

    /// <summary>
    /// Objects not flagged affectedBySkills are never affected, and a null skill affects every
    /// flagged object. Two particular skill ids affect only one particular object kind; any other
    /// skill affects every flagged object.
    /// </summary>
    bool AffectedBy(DropObject obj, IgSkill affectorSkill) {
        if (!obj.desc.affectedBySkills) {
            return false;
        }
        if (affectorSkill == null) {
            return true;
        }
        if (affectorSkill.id == "w_flameturret_1" || affectorSkill.id == "p_kor_boss_nova") {
            return obj.desc.id == "obj_rocketbomb";
        }
        return true;
    }

    /// <summary>
    /// Sorts the drop objects on the given cells. Skipped ones are already processed, unaffected
    /// (unless affectAll) or off the cells. Removed ones have no usable onEnter, or have no
    /// affector while affectAll is off. Objects whose onEnter does not affect other objects fire it
    /// at once. The rest are marked processed and handed to an IgAiTaskAffectObject, which is
    /// merged with a queued task of the same wave.
    /// </summary>
    public void AffectObjects(IgUnit affector, IgCoord[] cells, int wave, bool affectAll, IgSkill affectorSkill) {
        var objects = IgUtils.ArrayClone(dropObjects);
        int count = objects.Length;
        // objectId moves on only for kept objects. Every other branch swaps the current entry with
        // the last live one and shrinks count, so the swapped-in entry is checked next. Example:
        // [A,B,C] with A skipped becomes [C,B,A] with count 2, and C is tested at index 0.
        for (int objectId = 0; objectId < count;) {
            var obj = objects[objectId];
            if (obj.processed || (!AffectedBy(obj, affectorSkill) && !affectAll) || Array.IndexOf(cells, obj.coord) == -1) {
                IgUtils.ArraySwap(objects, objectId, --count);
            } else if ((affector == null && !affectAll) || obj.skill == null || obj.skill.dropObject == null || obj.skill.dropObject.onEnter == null) {
                IgSingletonMonoBehaviour<IgCombat>.i.RemoveDropObject(obj, false);
                IgUtils.ArraySwap(objects, objectId, --count);
            } else if (!obj.skill.dropObject.onEnter.raw.affect_objects) {
                ProcessDropObjectOnCell(obj, obj.coord, 0);
                IgUtils.ArraySwap(objects, objectId, --count);
            } else {
                obj.processed = true;
                ++objectId;
            }
        }
        if (count > 0) {
            // Trims the array to the kept objects before queuing them.
            Array.Resize(ref objects, count);
            var task = taskQueue.FindByType<IgAiTaskAffectObject>();
            if (task != null && task.wave == wave) {
                task.AddObjects(objects);
            } else {
                taskQueue.AddTask(new IgAiTaskAffectObject(objects, wave));
            }
        }
    }

    /// <summary>
    /// A lasting effect that deals damage or splash attacks each alive target again from the
    /// effect's owner, as a plain attack without commit. The owner's task queue is stepped three
    /// times with zero time after each attack. A positive useCount drops by one per use; -1 stays
    /// unlimited.
    /// </summary>
    void UseSkillEffects(SkillEffect skillEffect) {
        var skill = skillEffect.skill;
        if (skill.actualTargetDamage != 0 || skill.splash_damage > 0) {
            foreach (var target in skillEffect.targets) {
                if (target.alive) {
                    var owner = skillEffect.skill.owner;
                    owner.Attack(target, new[] { target.coord }, skill, false, false, false, 0, false, false);
                    owner.taskQueue.Update(0);
                    owner.taskQueue.Update(0);
                    owner.taskQueue.Update(0);
                }
            }
        }
        if (skillEffect.useCount > 0) {
            --skillEffect.useCount;
        }
    }

    /// <summary>
    /// Outputs signed changes: negative damage lowers health. Skills aimed at ally or self, other
    /// than the all-target kinds, return the negated damage plus any positive health_change, and
    /// armor -pierce. Otherwise health damage applies only when armor is ignored or the target has
    /// none, and armor loss is pierce clamped to 0..actualArmor. Example: pierce 3 against armor 2
    /// gives armor -2 and damage 0.
    /// </summary>
    public void CalcDamage(IgSkill skill, IgUnit target, bool splash, out int damage, out int armor) {
        damage = 0;
        armor = 0;
        var skillDamage = splash ? skill.splash_damage : skill.actualTargetDamage;
        // Lasting skills never pierce armor.
        var pierce = skill.isContinuous ? 0 : skill.pierce;

        if ((skill.useOnAlly || skill.useOnSelf) && skill.raw.target != IgDatabase.Skill.Target.CellAll && skill.raw.target != IgDatabase.Skill.Target.All) {
            // Example: target damage -4 (a heal) with health_change 0 gives damage +4.
            damage = -skillDamage + Mathf.Max(skill.health_change, 0);
            armor = -pierce;
            return;
        }

        if (skill.ignore_armor || target.actualArmor < 1) {
            damage = -skillDamage;
        }
        armor = -Mathf.Clamp(pierce, 0, target.actualArmor);
    }

    /// <summary>
    /// Returns the visibility node indices of the cells a skill's zone covers. Single and
    /// Custom_Single add nothing, and Custom asks the owner's zone. The other zones scan a square
    /// and filter each cell through IsCellInZone: Line uses the owner's range, Cross and Square the
    /// 3x3 block around the target, Area the primary's range around the owner. Example: Square at
    /// (5,5) tests rows and columns 4..6.
    /// </summary>
    public int[] FindSplashDamageCells(IgSkill skill, IgCoord target) {
        int[] cells = new int[0];

        var zone = IgCoord.invalid;
        var range = 0;
        switch (skill.zone) {
            case IgSkill.Zone.Single:
                return cells;

            case IgSkill.Zone.Line:
                if (!target.isValid) {
                    return cells;
                }
                zone = skill.owner.coord;
                range = skill.range;
                break;

            case IgSkill.Zone.Cross:
            case IgSkill.Zone.Square:
                zone = target;
                range = 1;
                break;

            case IgSkill.Zone.Area:
                zone = skill.owner.coord;
                // An owner without a primary falls back to the skill's range here, but
                // IsCellInZone then rejects every cell for the Area zone.
                range = skill.owner.parms.primary != null ? skill.owner.parms.primary.range : skill.range;
                break;

            case IgSkill.Zone.Custom:
                var zoneObj = skill.owner.GetSkillCustomZone(skill);
                if (zoneObj == null) {
                    return cells;
                }

                return zoneObj.GraphNodes(IgSingletonMonoBehaviour<BrideRia>.i.visibility);

            case IgSkill.Zone.Custom_Single:
                return cells;

        }

        if (!zone.isValid) {
            return cells;
        }

        for (int row = zone.row - range; row <= zone.row + range; ++row) {
            for (int col = zone.col - range; col <= zone.col + range; ++col) {
                var c = new IgCoord(row, col);
                var index = IgSingletonMonoBehaviour<BrideRia>.i.visibility.FindNodeIndexAt(c);
                if (index < 0) {
                    continue;
                }

                if (!IsCellInZone(c, skill, target)) {
                    continue;
                }
                IgUtils.ArrayAppend(ref cells, index);
            }
        }

        return cells;
    }

    /// <summary>
    /// Graph node indices a zone covers at center, used for drop object blocking. Line covers
    /// nothing, and a center without a node gives an empty array. Single is the center alone; the
    /// other zones add the node's valid neighbours, and Square also adds the four diagonals.
    /// </summary>
    public int[] FindZoneCells(IgCoord center, IgSkill.Zone zone, IgGraph graph, bool ignoreCenter) {
        if (zone == IgSkill.Zone.Line) {
            return new int[0];
        }

        var cells = new int[0];

        var index = graph.FindNodeIndexAt(center);
        if (index == -1) {
            return cells;
        }

        // ignoreCenter leaves the center node out; the neighbours are still added.
        if (!ignoreCenter) {
            IgUtils.ArrayAppend(ref cells, index);
        }

        if (zone == IgSkill.Zone.Single) {
            return cells;
        }

        var node = graph[index];

        foreach (var validNeighbour in node.validNeighbours) {
            IgUtils.ArrayAppend(ref cells, validNeighbour);
        }

        if (zone == IgSkill.Zone.Square) {
            // Each diagonal is tried through one orthogonal neighbour and then through the other,
            // so a single missing side node does not lose the corner when the other path exists.
            if (node.north != -1 && graph[node.north].east != -1) {
                IgUtils.ArrayAppend(ref cells, graph[node.north].east);
            } else if (node.east != -1 && graph[node.east].north != -1) {
                IgUtils.ArrayAppend(ref cells, graph[node.east].north);
            }

            if (node.east != -1 && graph[node.east].south != -1) {
                IgUtils.ArrayAppend(ref cells, graph[node.east].south);
            } else if (node.south != -1 && graph[node.south].east != -1) {
                IgUtils.ArrayAppend(ref cells, graph[node.south].east);
            }

            if (node.south != -1 && graph[node.south].west != -1) {
                IgUtils.ArrayAppend(ref cells, graph[node.south].west);
            } else if (node.west != -1 && graph[node.west].south != -1) {
                IgUtils.ArrayAppend(ref cells, graph[node.west].south);
            }

            if (node.west != -1 && graph[node.west].north != -1) {
                IgUtils.ArrayAppend(ref cells, graph[node.west].north);
            } else if (node.north != -1 && graph[node.north].west != -1) {
                IgUtils.ArrayAppend(ref cells, graph[node.north].west);
            }
        }

        return cells;
    }

    public IgUnit[] FindDamageUnits(IgSkill skill, IgUnit targetUnit, IgCoord targetCell) {
        // Uses the owner's current cell as the origin of the zone.
        return FindDamageUnits(skill, targetUnit, targetCell, skill.owner.coord);
    }

    /// <summary>
    /// Filters the playable units in place by side and zone: passing units stay before unitsLength
    /// and others are swapped past it, so order is not kept. The given target is then moved to the
    /// front, or removed for self-and-enemy skills, and for target-all skills the owner is removed.
    /// Example: [X,T,Y] with all passing and target T gives [T,X,Y].
    /// </summary>
    public IgUnit[] FindDamageUnits(IgSkill skill, IgUnit targetUnit, IgCoord targetCell, IgCoord ownerPos) {
        IgUnit[] units = IgUnit.FindPlayableUnits();
        var unitsLength = units.Length;
        for (int j = 0; j < unitsLength; ) {
            if (skill.IsTargetSide(units[j].side) && IsUnitInZone(units[j], skill, targetCell, ownerPos)) {
                ++j;
            } else {
                IgUtils.Swap(ref units[j], ref units[--unitsLength]);
            }
        }

        if (targetUnit != null) {
            // find targetUnit in result buffer
            int index = Array.IndexOf(units, targetUnit, 0, unitsLength);
            if (index != -1) {
                if (skill.useOnSelfAndEnemy) {
                    IgUtils.Swap(ref units[index], ref units[--unitsLength]);
                } else if (index != 0) {
                    IgUtils.Swap(ref units[0], ref units[index]);
                }
            }
        }

        if (skill.targetAll) {
            int index = Array.IndexOf(units, skill.owner, 0, unitsLength);
            if (index != -1) {
                IgUtils.Swap(ref units[index], ref units[--unitsLength]);
            }
        }

        Array.Resize(ref units, unitsLength);
        return units;
    }

    /// <summary>
    /// Same in-place filter, keeping only units in the zone other than the main target and, for
    /// target-all skills, other than the owner.
    /// </summary>
    public IgUnit[] FindSplashDamageUnits(IgSkill skill, IgUnit targetUnit, IgCoord targetCell) {
        IgUnit[] units = IgUnit.FindPlayableUnits();
        var unitsLength = units.Length;
        for (int j = 0; j < unitsLength; ) {
            if (units[j] == targetUnit || !skill.IsTargetSide(units[j].side) || !IsUnitInZone(units[j], skill, targetCell, skill.owner.coord) ||
                skill.targetAll && skill.owner == units[j]) {
                IgUtils.Swap(ref units[j], ref units[--unitsLength]);
            } else {
                ++j;
            }
        }

        Array.Resize(ref units, unitsLength);
        return units;
    }

    /// <summary>
    /// The union of the units hit by the skill and, recursively, by its onAttack sub-skills. Self
    /// sub-skills aim at their own owner; the others aim at targetUnit, so those need a non-null
    /// targetUnit. Inner calls keep the owner, and only the outermost call removes it when asked.
    /// </summary>
    public IgUnit[] FindDamageUnitsRecursively(IgSkill skill, IgUnit targetUnit, IgCoord targetCell, IgCoord ownerPos, bool removeSkillOwner) {
        var units = FindDamageUnits(skill, targetUnit, targetCell, ownerPos);
        if (skill.onAttack != null && skill.onAttack.Length > 0) {
            for (int i = 0; i < skill.onAttack.Length; i++) {
                if (skill.onAttack[i].useOnSelf) {
                    var recursiveUnits = FindDamageUnitsRecursively(skill.onAttack[i], skill.onAttack[i].owner, skill.onAttack[i].owner.coord, ownerPos, false);
                    IgUtils.ArrayAppendUnique(ref units, recursiveUnits);
                } else {
                    var recursiveUnits = FindDamageUnitsRecursively(skill.onAttack[i], targetUnit, targetUnit.coord, ownerPos, false);
                    IgUtils.ArrayAppendUnique(ref units, recursiveUnits);
                }
            }
        }
        if (removeSkillOwner) {
            IgUtils.ArrayRemove(ref units, skill.owner);
        }
        return units;
    }

    public bool IsUnitInZone(IgUnit unit, IgSkill skill, IgCoord targetCell, IgCoord ownerPos) {
        // A single-cell unit is tested at its anchor; a multi-cell unit is inside when any of its
        // cells is.
        if (unit.unitZone == null) {
            return IsCellInZone(unit.coord, skill, targetCell, ownerPos);
        }
        foreach (var unit_cell in unit.unitZone.cells) {
            if (IsCellInZone(unit_cell, skill, targetCell, ownerPos)) {
                return true;
            }
        }
        return false;
    }

    public bool IsCellInZone(IgCoord cell, IgSkill skill, IgCoord targetCell) {
        // A null skill gives false; otherwise the owner's current cell is the origin.
        return skill != null && IsCellInZone(cell, skill, targetCell, skill.owner.coord);
    }

    public bool IsCellInZone(IgCoord cell, IgSkill skill, IgCoord targetCell, IgCoord ownerPos) {
        if (skill == null) {
            return false;
        }

        switch (skill.zone) {
            case IgSkill.Zone.Single: {
                    // Single: only the target cell, and only when it is within range of ownerPos.
                    return cell.Equals(targetCell) && ownerPos.IsCoordInRange(targetCell, skill.range);
                }

            // Line: the owner's own cell is never included.
            case IgSkill.Zone.Line: {
                    if (cell.Equals(ownerPos))
                        return false;

                    if (ownerPos.IsCoordInRange(cell, skill.range)) {
                        // no dependenance on smoke, pass through
                        Vector2 a = ownerPos.AsVector2();
                        Vector2 b = targetCell.AsVector2();
                        Vector2 c = cell.AsVector2();
                        // A cell in range counts when its distance from the ray from owner to
                        // target is below targetRadius and it has a clear line from the owner.
                        // Example: owner (0,0), target (0,4), radius 0.5: cell (0,2) lies on the
                        // ray and counts, cell (1,2) is 1 away and does not.
                        var distance = IgMath.DistanceToRay(a, b, c);
                        if (distance < skill.targetRadius && CheckVisibility(ownerPos, cell)) {
                            return true;
                        }
                    }
                    return false;
                }

            // Cross: the target cell and its four orthogonal neighbours, with the target in range
            // and a line from the target to the cell under the splash smoke override.
            case IgSkill.Zone.Cross: {
                    var nodeLock = IgSingletonMonoBehaviour<BrideRia>.i.visibility.GetNodeLockDelegate();
                    using (var splashNodeLockDelegate = new IgGraph.ReplaceNodeLockDelegate(IgSingletonMonoBehaviour<BrideRia>.i.visibility, nodeId => {
                        if (skill.splashIgnoreSmoke) {
                            return false;
                        }
                        return nodeLock(nodeId);
                    })) {
                        return targetCell.ManhattanDistance(cell) <= 1 && ownerPos.IsCoordInRange(targetCell, skill.range) && CheckVisibility(targetCell, cell);
                    }
                }

            // Square: the 3x3 block around the target, under the same range and line tests as
            // Cross.
            case IgSkill.Zone.Square: {
                    var nodeLock = IgSingletonMonoBehaviour<BrideRia>.i.visibility.GetNodeLockDelegate();
                    using (var splashNodeLockDelegate = new IgGraph.ReplaceNodeLockDelegate(IgSingletonMonoBehaviour<BrideRia>.i.visibility, nodeId => {
                        if (skill.splashIgnoreSmoke) {
                            return false;
                        }
                        return nodeLock(nodeId);
                    })) {
                        IgCoord dist = cell - targetCell;
                        return Mathf.Abs(dist.col) <= 1 && Mathf.Abs(dist.row) <= 1 && ownerPos.IsCoordInRange(targetCell, skill.range) && CheckVisibility(targetCell, cell);
                    }
                }

            // Area uses the primary's range around ownerPos, not this skill's own range; an owner
            // without a primary covers nothing.
            case IgSkill.Zone.Area: {
                    var mainSkill = skill.owner.parms.primary;
                    if (mainSkill == null) {
                        return false;
                    }
                    var nodeLock = IgSingletonMonoBehaviour<BrideRia>.i.visibility.GetNodeLockDelegate();
                    using (var splashNodeLockDelegate = new IgGraph.ReplaceNodeLockDelegate(IgSingletonMonoBehaviour<BrideRia>.i.visibility, nodeId => {
                        if (skill.splashIgnoreSmoke) {
                            return false;
                        }
                        return nodeLock(nodeId);
                    })) {
                        return ownerPos.ManhattanDistance(cell) <= mainSkill.range && CheckVisibility(targetCell, cell);
                    }
                }

            // Custom: the owner's zone, shifted by the move from owner.coord to ownerPos.
            case IgSkill.Zone.Custom: {
                    var zone = skill.owner.GetSkillCustomZone(skill);
                    if (zone != null && zone.Check(cell - (ownerPos - skill.owner.coord))) {
                        return true;
                    }
                    return false;
                }

            // Custom_Single: only the target cell, and only when the shifted zone contains it.
            case IgSkill.Zone.Custom_Single: {
                    var zone = skill.owner.GetSkillCustomZone(skill);
                    if (zone != null && cell == targetCell && zone.Check(cell - (ownerPos - skill.owner.coord))) {
                        return true;
                    }
                    return false;
                }

            default: {
                    return false;
                }
        }
    }

    /// <summary>
    /// A path as graph node indices from start (index 0) to goal, with the steps the unit can
    /// afford and the steps before the first harmful drop object. stepsToDropObject is filled by
    /// BuildPath. mTag is bumped on every Clear and returned by ModTag.
    /// </summary>
    [SaveGameSerialize]
    public class PathDetails : IgModTagged {
        public IgUnit unit;
        public int[] path;
        public int stepsAvailable;
        public int stepsToDropObject;

        private IgModTag mTag;

        public PathDetails() {
            Clear();
        }

        public int startNode {
            get { return path != null && path.Length > 0 ? path[0] : -1; }
        }

        public int goalNode {
            get { return path != null && path.Length > 0 ? path[path.Length - 1] : -1; }
        }

        public IgModTag ModTag() {
            return mTag;
        }

        public void Clear() {
            unit = null;
            path = null;
            stepsAvailable = 0;
            mTag++;
        }

        public int blockCount;
        public int firstBlock = -1;

        public bool IsValid() {
            return unit != null && path != null && path.Length > 0;
        }
    }

    /// <summary>
    /// Ignores empty details and details built for another unit. Walks min(stepsAvailable,
    /// stepsToDropObject) steps: the whole path when that covers every step, else a copy holding
    /// the start node plus that many steps. Example: a 6-node path with 3 affordable steps follows
    /// nodes 0..3.
    /// </summary>
    public static void FollowPath(IgUnit unit, IgCombat.PathDetails pathDetails, bool dontSpendAP = false) {
        if (!pathDetails.IsValid() || pathDetails.unit != unit) {
            return;
        }
        int stepsAvailable = Mathf.Min(pathDetails.stepsAvailable, pathDetails.stepsToDropObject);
        if (stepsAvailable >= pathDetails.path.Length - 1) {
            unit.FollowPath(pathDetails.path, dontSpendAP);
        } else {
            var availablePath = new int[stepsAvailable + 1];
            Array.Copy(pathDetails.path, availablePath, stepsAvailable + 1);
            unit.FollowPath(availablePath, dontSpendAP);
        }
    }

    public void OnPathStart(IgUnit unit) {
        // Drop objects on the starting cell are checked too. When a contact was handled on the AI
        // team's turn, BrideRia.StartWaitingCoroutine(2) is started.
        IgSingletonMonoBehaviour<IgSceneUI>.instance.OnStartMoving(unit);

        if (unit.UnitInGame || unit.parms.clas == IgUnit.Class.Hostage) {
            if (ProcessDropObjectsContact(unit, unit.coord, true) && IsAiTeam(side)) {
                IgSingletonMonoBehaviour<BrideRia>.i.StartWaitingCoroutine(2);
            }
        }
    }

    public void OnPathNodeEnter(int nodeIndex, IgUnit unit) {
        IgSingletonMonoBehaviour<IgCameraOutline>.i.ForseUpdate();

        IgCoord coord = IgSingletonMonoBehaviour<BrideRia>.i.graph[nodeIndex].coord;
        IgSingletonMonoBehaviour<IgSceneUI>.instance.OnPathNodeEnter(coord, unit);
        // When OnNodeEnter returns true, the unit forgets the drop object it last touched, so that
        // object can fire again later.
        if (unit.OnNodeEnter(coord)) {
            unit.checkedDropObject = null;
        }
        if (unit.UnitInGame || unit.parms.clas == IgUnit.Class.Hostage) {
            if (ProcessDropObjectsContact(unit, coord, false) && IsAiTeam(side)) {
                IgSingletonMonoBehaviour<BrideRia>.i.StartWaitingCoroutine(2);
            }
        }
    }

    /// <summary>
    /// Fires the Move event, rebuilds the movement graph, clears the drawn path and ends the UI
    /// movement, in that order, then checks drop objects at the final cell. A null unit does
    /// nothing.
    /// </summary>
    public void OnPathGoalReach(IgUnit unit, int nodesPassed, bool special = false) {
        if (unit == null) {
            return;
        }

        BrideRiaEvent.Fire(new BrideRiaEvent.Move { unit = unit, side = unit.side, steps = nodesPassed, special = special });

        IgSingletonMonoBehaviour<BrideRia>.instance.UpdateMovementGraph();
        ClearPath();
        IgSingletonMonoBehaviour<IgSceneUI>.instance.OnEndMoving(unit);

        if (unit.UnitInGame || unit.parms.clas == IgUnit.Class.Hostage) {
            if (ProcessDropObjectsContact(unit, unit.coord, false) && IsAiTeam(side)) {
                IgSingletonMonoBehaviour<BrideRia>.i.StartWaitingCoroutine(2);
            }
        }
    }

    /// <summary>
    /// Uses |= so every object on the cell is processed, even after one has returned true.
    /// </summary>
    public bool ProcessDropObjectsContact(IgUnit unit, IgCoord unitCell, bool startMoving) {
        bool result = false;
        foreach (var obj in CheckDropObjectContact(unit, unitCell)) {
            result |= ProcessDropObjectContact(obj, unit);
        }
        return result;
    }

    public void ClearPath() {
        // Only raised when a handler is attached.
        if (NeedClearPath != null) {
            NeedClearPath();
        }
    }

    // cooldowns
    //Cooldown is a countdown that was put for a unit, depending on performed commands. For example,  I killed someone - now I have to wait 3 turns to fire again
    [SaveGameSerialize]
    public struct SkillCooldown {
        /// <summary>
        /// One record per skill; a reuse overwrites lastUseTurn.
        /// </summary>
        public IgSkill skill;
        public int lastUseTurn;
        /// <summary>
        /// Computed on every read from the skill's current cooldown, so a later change to that
        /// cooldown moves the end as well. Example: used on turn 4 with cooldown 3, the end is turn
        /// 7, CooldownTurnsLeft is 3 on turn 4 and 0 from turn 7.
        /// </summary>
        [DoNotSerialize]
        public int validUntilTurn { get { return lastUseTurn + skill.actualCooldown; } }
    }

    public bool IsSkillInCooldown(IgSkill skill) {
        return CooldownTurnsLeft(skill) > 0;
    }

    public int CooldownTurnsLeft(IgSkill skill) {
        // A skill without a record has 0 turns left, and values are floored at 0.
        int index = Array.FindIndex(skillCooldowns, e => e.skill == skill);
        if (index != -1) {
            return Mathf.Max(0, skillCooldowns[index].validUntilTurn - turn);
        }
        return 0;
    }

    /// <summary>
    /// In demo mode this only shows a balloon for player units and records nothing. Otherwise the
    /// skill's record is found or appended, and its lastUseTurn set to the current turn.
    /// </summary>
    void AddSkillCooldown(IgSkill skill) {
        if (IsDemoMode(skill.owner)) {
            IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(skill.owner, new IgLocString(new IgLocalizationTag("Demo mode!\nWithout cooldown!")));
            return;
        }
        int index = Array.FindIndex(skillCooldowns, e => e.skill == skill);
        if (index == -1) {
            index = IgUtils.ArrayAppend(ref skillCooldowns, new SkillCooldown { skill = skill });
        }
        skillCooldowns[index].lastUseTurn = turn;
    }

    /// <summary>
    /// Removes ended records. The index moves on only when nothing was removed, because a removal
    /// shifts the next record into position i.
    /// </summary>
    void UpdateSkillCooldowns() {
        for (int i = 0; i < skillCooldowns.Length; ) {
            var info = skillCooldowns[i];
            if (turn >= info.validUntilTurn) {
                // remove item
                IgUtils.ArrayRemoveAt(ref skillCooldowns, i);
            } else {
                ++i;
            }
        }
    }

    /// <summary>
    /// Counts only cooldowns of skills owned by target that are still running. The cooldown_change
    /// expression is evaluated with the variable cooldown (any case) bound to the turns left; any
    /// other variable name logs an error and reads 0. The rounded result is what gets added to
    /// lastUseTurn.
    /// </summary>
    int CalculateChangeCooldownBySkill(SkillCooldown cooldown, IgSkill skill, IgUnit target) {
        if (cooldown.skill.owner != target) {
            return 0;
        }

        int val = cooldown.validUntilTurn - turn;
        if (val <= 0) {
            return 0;
        }

        int cooldown_change = Mathf.RoundToInt(skill.raw.cooldown_change.Evaluate((variableName) => {
            if (variableName.ToLower() == "cooldown") {
                return val;
            }
            Debug.LogError("Unknown variable in formula: " + variableName);
            return 0;
        }));

        return cooldown_change;
    }

    /// <summary>
    /// True when at least one of the target's cooldowns would change.
    /// </summary>
    bool CheckChangeCooldownsBySkill(IgSkill skill, IgUnit target) {
        if (skillCooldowns == null) {
            return false;
        }
        for (int i = 0; i < skillCooldowns.Length; i++) {
            if (CalculateChangeCooldownBySkill(skillCooldowns[i], skill, target) != 0) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Moving lastUseTurn moves the end turn by the same amount, and UpdateSkillCooldowns then
    /// drops records that have ended. Example: lastUseTurn 4, cooldown 3 and change -2 make it end
    /// on turn 5 instead of 7.
    /// </summary>
    void ChangeCooldownsBySkill(IgSkill skill, IgUnit target) {
        if (skillCooldowns == null) {
            return;
        }

        for (int i = 0; i < skillCooldowns.Length; i++) {
            int change = CalculateChangeCooldownBySkill(skillCooldowns[i], skill, target);
            if (change == 0) {
                continue;
            }

            target.Modified();
            skillCooldowns[i].lastUseTurn += change;
            SendChangeUnitPointsEvent(target, change, IgUnit.ChangePoints.Cooldown);
        }
        UpdateSkillCooldowns();
    }

    // skill effects
    [SaveGameSerialize]
    public class SkillEffect {
        /// <summary>
        /// The units the effect still applies to; RemoveSkillEffectFromUnit takes them out one at a
        /// time.
        /// </summary>
        public IgUnit[] targets;
        public IgCoord cell;
        public IgSkill skill;
        /// <summary>
        /// Measured in ticks, two per round; int.MaxValue means the effect does not end on its own.
        /// </summary>
        public int validUntilTick;
        /// <summary>
        /// Remaining periodic uses; -1 means unlimited, and 0 stops UseSkillEffects from running.
        /// </summary>
        public int useCount;
        /// <summary>
        /// The drop object this effect placed, if any; it is removed when the effect is removed.
        /// </summary>
        public DropObject dropObject;
    }

    /// <summary>
    /// Returns the stored list itself, so callers that remove effects while looping take a ToArray
    /// copy first. A unit with no effects gets a new empty list that is not stored.
    /// </summary>
    public List<SkillEffect> GetSkillEffects(IgUnit unit) {
        List<SkillEffect> effects;
        if (skillEffectsPerUnit.TryGetValue(unit, out effects)) {
            return effects;
        }

        return new List<SkillEffect>();
    }

    public bool CheckSkillEffect(IgUnit unit, Predicate<SkillEffect> check) {
        List<SkillEffect> effects;

        if (skillEffectsPerUnit.TryGetValue(unit, out effects) && effects.Exists(check)) {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Matches by the skill's database record.
    /// </summary>
    public bool CheckSkillEffect(IgUnit unit, IgDatabase.Skill effect) {
        return CheckSkillEffect(unit, x => x.skill.raw == effect);
    }

    public bool CheckSkillEffect(IgUnit unit, string effect) {
        // Matches by skill id, ignoring case.
        return CheckSkillEffect(unit, x => x.skill.id.Equals(effect, StringComparison.InvariantCultureIgnoreCase));
    }

    /// <summary>
    /// Drops dead targets and those that deny the skill. On each remaining target, existing effects
    /// that the database marks for removal alongside this skill are removed first. With no targets
    /// left, a cell skill that places a drop object still goes ahead with its owner as the nominal
    /// target and one effect per target cell; anything else is dropped.
    /// </summary>
    void AddSkillEffects(IgSkill skill, IgUnit[] targets, IgCoord[] targetCells) {
        var affectedTargets = targets.Clone() as IgUnit[];
        IgUtils.ArrayRemoveIf(ref affectedTargets, u => u.dead || u.isDeny(skill));

        bool useDropObject = false;
        if (affectedTargets != null && affectedTargets.Length > 0) {
            foreach (var target in affectedTargets) {
                // Copied, because removal changes the list being read.
                foreach (SkillEffect effect in GetSkillEffects(target).ToArray()) {
                    if (IgSingletonClassic<IgDatabase>.i.CheckSkillsCoexistence(skill.name, effect.skill.name) == IgDatabase.SkillsCoexistenceMode.Remove) {
                        RemoveSkillEffectFromUnit(effect, target);
                    }
                }
            }
        } else {
            if (skill.owner != null && skill.useOnCell && skill.dropObject != null && targetCells != null && targetCells.Length > 0) {
                affectedTargets = new[] {skill.owner};
                useDropObject = true;
            } else {
                return;
            }
        }

        // Only the unit case goes through OnAddSkillEffect and its stat changes; the cell case
        // just creates records and drop objects.
        if (!useDropObject) {
            OnAddSkillEffect(CreateSkillEffect(skill, affectedTargets, IgCoord.invalid));
        } else {
            for (int i = 0; i < targetCells.Length; i++) {
                CreateSkillEffect(skill, affectedTargets, targetCells[i]);
            }
        }
    }

    /// <summary>
    /// Duration 0 means no end and unlimited uses. Otherwise the effect lasts limitedDuration
    /// rounds, counted in ticks. Example: created on tick 7 with duration 2, it is valid until tick
    /// 11 with 2 uses. A valid cell places a drop object tied to the effect, and the record is
    /// added to skillEffects and to each target's list.
    /// </summary>
    SkillEffect CreateSkillEffect(IgSkill skill, IgUnit[] effectTargets, IgCoord cell) {
        var skillEffect = new SkillEffect();
        skillEffect.skill = skill;
        skillEffect.targets = effectTargets;
        if (skill.limitedDuration == 0) {
            skillEffect.validUntilTick = int.MaxValue;
            skillEffect.useCount = -1;
        } else {
            skillEffect.validUntilTick = tick + skill.limitedDuration * 2;
            skillEffect.useCount = skill.limitedDuration;
        }

        if (cell.isValid) {
            skillEffect.dropObject = AddDropObject(skillEffect.skill, cell);
        }

        IgUtils.ArrayAppend(ref skillEffects, skillEffect);
        foreach (var target in effectTargets) {
            List<SkillEffect> effects;
            if (!skillEffectsPerUnit.TryGetValue(target, out effects)) {
                skillEffectsPerUnit.Add(target, effects = new List<SkillEffect>());
            }
            effects.Add(skillEffect);
        }

        return skillEffect;
    }

    /// <summary>
    /// Runs after the side change. Ended effects finish; the index stays put, because
    /// FinishSkillEffect removes the entry at it. The others apply once when owned by the side now
    /// moving and uses remain (positive or -1).
    /// </summary>
    void UpdateSkillEffects() {
        for (int effectId = 0; effectId < skillEffects.Length; ) {
            if (tick >= skillEffects[effectId].validUntilTick) {
                FinishSkillEffect(skillEffects[effectId]);
            } else {
                if (skillEffects[effectId].skill.owner.side == allySide && skillEffects[effectId].useCount != 0) {
                    UseSkillEffects(skillEffects[effectId]);
                }
                ++effectId;
            }
        }
    }

    /// <summary>
    /// Reverts the effect on every target, removes its drop object, then takes it out of every
    /// unit's list and out of skillEffects.
    /// </summary>
    public void FinishSkillEffect(SkillEffect effect) {
        OnRemoveSkillEffect(effect);
        foreach (var pair in skillEffectsPerUnit) {
            pair.Value.Remove(effect);
        }
        IgUtils.ArrayRemove(ref skillEffects, effect);
    }

    /// <summary>
    /// Applies the effect to each target: the health change with a clamp, AP, move cost, range,
    /// skill changes, FX for sub-skills, a side change for team-change skills, the idle lock and an
    /// event. OnRemoveSkillEffect reverses the same fields.
    /// </summary>
    void OnAddSkillEffect(SkillEffect skillEffect) {
        var mainSkill = skillEffect.skill.parent != null ? skillEffect.skill.parent : skillEffect.skill;
        for (int i = 0; i < skillEffect.targets.Length; ++i) {
            var target = skillEffect.targets[i];
            target.healthChange += skillEffect.skill.health_change;
            target.ClampHealth();
            var apChangeMax = skillEffect.skill.ApChangeMax(target);
            var apChangeCurrent = skillEffect.skill.ApChangeCurrent(target);
            // When the skill raises max AP, the max is raised and current AP adjusted now.
            // Otherwise the bonus is also stored in apChangeCurrent, which NextTurn adds to every
            // refill.
            if (apChangeMax != 0) {
                target.apChange += apChangeMax;
                if (apChangeCurrent != 0) {
                    ChangeAp(target, apChangeCurrent, mainSkill.raw.major_ap, mainSkill.damageDelay);
                }
            } else {
                target.apChangeCurrent += apChangeCurrent;
                ChangeAp(target, apChangeCurrent, mainSkill.raw.major_ap, mainSkill.damageDelay);
            }
            target.moveCostChange += skillEffect.skill.moveChange;
            target.rangeChanged += skillEffect.skill.rangeChange;
            target.AddSkillEffectChanges(skillEffect);
            if (skillEffect.skill.parent != null && !string.IsNullOrEmpty(skillEffect.skill.raw.use_effect_target)) {
                target.AddSkillFX(skillEffect.skill, skillEffect.skill.raw.use_effect_target);
            }
            if (skillEffect.skill.isTeamChange) {
                target.sideChanged = true;
                ChangeSide(target, skillEffect.skill.owner.side);
            }
            if (skillEffect.skill.raw.disable_special_idle) {
                target.animator.disableSpecialIdle += skillEffect;
            }
            BrideRiaEvent.Fire(new BrideRiaEvent.SkillEffect {
                unit = target, skill = skillEffect.skill, add = true
            });
        }

        if (skillEffect.skill.dropObject != null) {
            // The drop object goes on the first target's cell.
            skillEffect.dropObject = AddDropObject(skillEffect.skill, skillEffect.targets[0].coord);
        }

        if (skillEffect.skill.isAdditionalReturnFire) {
            foreach (var target in skillEffect.targets) {
                SendChangeUnitPointsEvent(target, 1, IgUnit.ChangePoints.ReturnFire);
            }
        }
        if (skillEffect.skill.targetDamageChange != IgExpression.zero) {
            foreach (var target in skillEffect.targets) {
                // Reports, for display, the difference the change expression makes to the
                // primary's target damage. Example: an old damage of 5 and an expression result of
                // 7 send +2.
                var oldDamage = target.parms.primary == null ? 0 : target.parms.primary.target_damage;
                var newDamage = IgUnit.CalculateExpressionChangeByEffects(oldDamage, "target_damage", new[] { skillEffect.skill.targetDamageChange }) - oldDamage;
                SendChangeUnitPointsEvent(target, newDamage, IgUnit.ChangePoints.Damage);
            }
        }
    }

    public void RemoveSkillEffectsFromUnit(IgUnit unit) {
        // Works on a copy, since each removal edits the unit's list.
        var effects = GetSkillEffects(unit).ToArray();
        foreach (var effect in effects) {
            RemoveSkillEffectFromUnit(effect, unit);
        }
    }
    public void RemoveSkillEffectFromUnit(IgUnit unit, IgSkill skill) {
        // Removes only the effects of this exact skill, again from a copy.
        var effects = GetSkillEffects(unit).ToArray();
        foreach (var effect in effects) {
            if (effect.skill == skill) {
                RemoveSkillEffectFromUnit(effect, unit);
            }
        }
    }

    /// <summary>
    /// Reverts every target, clears the owner's FX for this skill, and removes any drop object,
    /// clearing the effect's link to it.
    /// </summary>
    void OnRemoveSkillEffect(SkillEffect skillEffect) {
        for (int i = 0; i < skillEffect.targets.Length; i++) {
            var target = skillEffect.targets[i];
            OnRemoveSkillEffect(skillEffect, target);
        }
        skillEffect.skill.owner.RemoveSkillFX(skillEffect.skill);
        if (skillEffect.skill.dropObject != null) {
            RemoveDropObject(ref skillEffect, true);
        }
    }

    /// <summary>
    /// Mirrors OnAddSkillEffect field by field. The AP branch is picked by the same ApChangeMax
    /// test, evaluated again now, so the sums only cancel when it gives the same result as at add
    /// time. Team-change effects restore the unit's original side.
    /// </summary>
    void OnRemoveSkillEffect(SkillEffect skillEffect, IgUnit target) {
        target.healthChange -= skillEffect.skill.health_change;
        target.ClampHealth();
        var apChangeMax = skillEffect.skill.ApChangeMax(target);
        var apChangeCurrent = skillEffect.skill.ApChangeCurrent(target);
        if (apChangeMax != 0) {
            target.apChange -= skillEffect.skill.ApChangeMax(target);
        } else {
            target.apChangeCurrent -= apChangeCurrent;
        }
        target.moveCostChange -= skillEffect.skill.moveChange;
        target.rangeChanged -= skillEffect.skill.rangeChange;
        target.RemoveSkillEffectChanges(skillEffect);
        if (skillEffect.skill.isTeamChange) {
            var origSide = target.originalSide;
            target.sideChanged = false;
            ChangeSide(target, origSide);
        }
        if (skillEffect.skill.raw.disable_special_idle) {
            target.animator.disableSpecialIdle -= skillEffect;
        }
        target.RemoveSkillFX(skillEffect.skill);
        if (!string.IsNullOrEmpty(skillEffect.skill.raw.on_remove_skill_effect)) {
            // The removal FX plays unless the skill has that one particular id and the target is
            // dead.
            if (skillEffect.skill.id != "s_gunlayer" || target.alive) {
                IgUtils.PlayParticleEffect(target, "Prefabs/FX/" + skillEffect.skill.raw.on_remove_skill_effect, "RemoveSkillEffect " + skillEffect.skill.id, target.position, Vector3.forward);  
            }
        }
        BrideRiaEvent.Fire(new BrideRiaEvent.SkillEffect {
            unit = target, skill = skillEffect.skill
        });
    }

    /// <summary>
    /// Detaches one target; nothing happens when the target was not listed. The record leaves
    /// skillEffects only once it has no targets and no drop object. For gunlayer skills the paired
    /// record with a single target is removed too, whichever side of the pair was removed first.
    /// The first record has already lost its target by then, so the nested call stops after the
    /// partner.
    /// </summary>
    public void RemoveSkillEffectFromUnit(SkillEffect skillEffect, IgUnit target) {
        if (!IgUtils.ArrayRemoveIf(ref skillEffect.targets, x => x == target)) {
            return;
        }
        if (skillEffect.targets.Length == 0 && skillEffect.dropObject == null) {
            IgUtils.ArrayRemove(ref skillEffects, skillEffect);
        }
        OnRemoveSkillEffect(skillEffect, target);
        if (skillEffect.skill.owner == target) {
            skillEffect.skill.owner.RemoveSkillFX(skillEffect.skill);
        }
        List<SkillEffect> effects;
        if (skillEffectsPerUnit.TryGetValue(target, out effects)) {
            effects.Remove(skillEffect);
        }
        if (skillEffect.skill.isGunlayer && skillEffects != null) {
            // remove the second effect, if there are two (for one person, one is a mortal skill)
            if (skillEffect.skill.parent != null) {
                var tmp = Array.Find(skillEffects, x => x != null && x.skill != null && x.skill.isGunlayer && x.skill.parent == null && x.skill.owner == target);
                if (tmp != null && tmp.targets != null && tmp.targets.Length == 1) {
                    var unit = tmp.targets[0];
                    // A busy target of the top-level gunlayer effect has its movement interrupted
                    // and is given a 1.5 wait before the record goes.
                    if (unit.IsBusy()) {
                        unit.InterruptFollowPath();
                        unit.InterruptMoveSpecial();
                        unit.taskQueue.AddTask(new IgAiTaskWait(unit, 1.5f));
                    }
                    RemoveSkillEffectFromUnit(tmp, tmp.targets[0]);
                }
            } else {
                var tmp = Array.Find(skillEffects, x => x != null && x.skill != null && x.skill.isGunlayer && x.skill.parent == skillEffect.skill);
                if (tmp != null && tmp.targets != null && tmp.targets.Length == 1) {
                    RemoveSkillEffectFromUnit(tmp, tmp.targets[0]);
                }
            }
        }
    }

    /// <summary>
    /// Finds the top-level gunlayer effect owned by the given unit and returns its only target.
    /// Null when there is no such effect or it does not have exactly one target.
    /// </summary>
    public IgUnit FindGunlayerTarget(IgUnit gunlayer) {
        if (skillEffects == null) {
            return null;
        }
        var tmp = Array.Find(skillEffects, x => x != null && x.skill != null && x.skill.isGunlayer && x.skill.parent == null && x.skill.owner == gunlayer);
        if (tmp == null) {
            return null;
        }
        if (tmp.targets == null || tmp.targets.Length != 1) {
            return null;
        }
        return tmp.targets[0];
    }

    // drop objects
    [SaveGameSerialize]
    public class DropObject {
        public IgSkill skill;
        public Vector3 position;
        public IgCoord coord;

        /// <summary>
        /// Scene objects are not saved; CreateDropModel rebuilds them.
        /// </summary>
        [DoNotSerialize]
        public GameObject model;
        [DoNotSerialize]
        public GameObject fx;

        /// <summary>
        /// Index into the descriptor's prefabs; -1 until a model is chosen.
        /// </summary>
        public int modelIndex = -1;

        /// <summary>
        /// Set when the onEnter skill targets enemies; CheckPathDropObjects stops paths on such
        /// objects.
        /// </summary>
        public bool damageEnemy;

        /// <summary>
        /// The node indices this object counted into the blocking dictionaries, kept so removal and
        /// loading undo or redo exactly those counts.
        /// </summary>
        public int[] blockedWalkable;
        public int[] blockedFenceWalkable;
        public int[] blockedVisibility;

        /// <summary>
        /// Set once the onEnter skill was used, or when AffectObjects queued the object;
        /// AffectObjects skips objects with it set.
        /// </summary>
        public bool processed;

        public int turns;

        public IgSkill.DropObject desc {get { return skill.dropObject; }}

        /// <summary>
        /// Picks a random prefab when there are several, index 0 when there is one, and -1 when
        /// there are none.
        /// </summary>
        public void SelectDropModel() {
            var desc = skill.dropObject;

            modelIndex = -1;
            if (desc.prefabs == null) {
                return;
            }
            if (desc.prefabs.Length <= 0) {
                return;
            }
            if (desc.prefabs.Length > 1) {
                modelIndex = UnityEngine.Random.Range(0, desc.prefabs.Length);
            } else {
                modelIndex = 0;
            }
        }

        /// <summary>
        /// Does nothing when a model already exists. A saved index that is still in range is kept;
        /// otherwise a new one is picked. A Single-zone object is one prefab at position. Other
        /// zones build an empty parent with one copy per blocked visibility node, placed relative
        /// to the centre cell, and play sounds only on the copy at the object's own cell.
        /// </summary>
        public void CreateDropModel(bool onDeserialize) {
            if (model) {
                return;
            }

            var desc = skill.dropObject;
            
            if (desc.prefabs == null) {
                return;
            }
            if (modelIndex < 0 || modelIndex >= desc.prefabs.Length) {
                SelectDropModel();
            }
            if (modelIndex < 0) {
                return;
            }
            
            var modelName = "Prefabs/Objects/" + desc.prefabs[modelIndex];
            if (desc.zone != IgSkill.Zone.Single) {
                model = new GameObject("DropObject_" + desc.id);
                model.transform.position = position;
                var center = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(coord);
                if (blockedVisibility != null) {
                    foreach (var i in blockedVisibility) {
                        var cellModel = IgUtils.InstantiatePrefab(modelName, "zone_cell");
                        if (!cellModel) {
                            continue;
                        }
                        var pos = IgSingletonMonoBehaviour<BrideRia>.i.visibility[i].coord;
                        Radical.SetParent(cellModel, model);
                        cellModel.transform.localPosition = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenter(pos) - center;
                        if (pos == coord) {
                            PlaySounds(cellModel, onDeserialize);
                        }
                    }
                }
            } else {
                model = IgUtils.InstantiatePrefab(modelName, "DropObject_" + desc.id);
                if (model) {
                    model.transform.position = position;
                    PlaySounds(model, onDeserialize);
                }
            }
        }

        /// <summary>
        /// Destroys any previous fx first, and needs a model to attach the new one to.
        /// </summary>
        public void CreateFX(string fxName, Vector3 pos) {
            IgUtils.SafeDestroy(ref fx);
            if (model == null) {
                return;
            }
            if (fxName == null) {
                return;
            }
            var path = "Prefabs/FX/" + fxName;
            fx = IgUtils.InstantiatePrefab(path, "FX");
            if (fx == null) {
                return;
            }
            Radical.SetParent(fx, model);
            fx.transform.localPosition = pos;
        }

        /// <summary>
        /// Looping sources always start. Others start only when they do not play on awake
        /// themselves and the model is not being rebuilt after a load, so loading does not replay
        /// one-shot sounds.
        /// </summary>
        static void PlaySounds(GameObject obj, bool onDeserialize) {
            var audioSources = obj.GetComponentsInChildren<AudioSource>();
            if (audioSources != null) {
                foreach (var s in audioSources) {
                    if (s.loop || (!s.playOnAwake && !onDeserialize)) {
                        s.Play();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Registers the object and, for each blocking flag, stores the covered nodes and counts them
    /// into the matching dictionary before updating that graph. The same lists are what
    /// RemoveDropObject and OnDeserialized use later. Objects whose onEnter skill targets enemies
    /// get damageEnemy.
    /// </summary>
    public DropObject AddDropObject(IgSkill skill, IgCoord coord) {
        var dropObject = new DropObject();
        dropObject.skill = skill;
        dropObject.coord = coord;
        dropObject.position = IgSingletonMonoBehaviour<IgGrid>.i.CalcCellCenterWithHeight(dropObject.coord);
        IgUtils.ArrayAppend(ref dropObjects, dropObject);

        var desc = skill.dropObject;

        if (desc.noPass) {
            dropObject.blockedWalkable = FindZoneCells(dropObject.coord, desc.zone, IgSingletonMonoBehaviour<BrideRia>.instance.graph, false);
            AddBlockedNodes(blockedWalkableNodes, dropObject.blockedWalkable);
            IgSingletonMonoBehaviour<BrideRia>.instance.UpdateMovementGraph();
        }
        if (desc.noFencePass) {
            dropObject.blockedFenceWalkable = FindZoneCells(dropObject.coord, desc.zone, IgSingletonMonoBehaviour<BrideRia>.instance.graph, false);
            AddBlockedNodes(blockedFenceWalkableNodes, dropObject.blockedFenceWalkable);
            IgSingletonMonoBehaviour<BrideRia>.instance.OnUpdateFences();
        }
        if (desc.noShoot) {
            dropObject.blockedVisibility = FindZoneCells(dropObject.coord, desc.zone, IgSingletonMonoBehaviour<BrideRia>.instance.visibility, false);
            AddBlockedNodes(blockedVisibilityNodes, dropObject.blockedVisibility);
            IgSingletonMonoBehaviour<BrideRia>.instance.UpdateVisibilityGraph();
        }

        if (desc.onEnter != null && desc.onEnter.useOnEnemy) {
            dropObject.damageEnemy = true;
        }

        dropObject.CreateDropModel(false);

        OnAddDropObject(dropObject);
        // Both arguments are the object's own cell, so only corpses there get their fade updated.
        UpdateResurrectUnits(dropObject.coord, dropObject.coord);

        return dropObject;
    }

    void RemoveDropObject(ref SkillEffect skillEffect, bool used) {
        // Also clears the effect's link, so the object is not removed twice.
        RemoveDropObject(skillEffect.dropObject, used);
        skillEffect.dropObject = null;
    }

    /// <summary>
    /// Ignores null. Undoes the blocking counts and graph updates from AddDropObject, destroys the
    /// model and removes the object. used means a skill consumed it, in which case no removal FX
    /// plays.
    /// </summary>
    public void RemoveDropObject(DropObject obj, bool used) {
        if (obj != null) {
            if (obj.blockedWalkable != null) {
                RemoveBlockedNodes(blockedWalkableNodes, obj.blockedWalkable);
                IgSingletonMonoBehaviour<BrideRia>.instance.UpdateMovementGraph();
            }
            if (obj.blockedFenceWalkable != null) {
                RemoveBlockedNodes(blockedFenceWalkableNodes, obj.blockedFenceWalkable);
                IgSingletonMonoBehaviour<BrideRia>.instance.OnUpdateFences();
            }
            if (obj.blockedVisibility != null) {
                RemoveBlockedNodes(blockedVisibilityNodes, obj.blockedVisibility);
                IgSingletonMonoBehaviour<BrideRia>.instance.UpdateVisibilityGraph();
            }
            if (obj.model) {
                DestroyImmediate(obj.model);
                obj.model = null;
                //if object destroied by skill, don't play fx
                if (!used) {
                    var fx = obj.desc.raw.on_remove_fx;
                    if (!string.IsNullOrEmpty(fx)) {
                        IgUtils.PlayParticleEffect(this, "Prefabs/FX/" + fx, "OnRemoveEffect_" + fx, obj.position, Vector3.forward);
                    }
                }
            }
            OnRemoveDropObject(obj);
            IgUtils.ArrayRemove(ref dropObjects, obj);
            UpdateResurrectUnits(obj.coord, obj.coord);
        }
    }

    /// <summary>
    /// Cells without a movement graph node are dropped before counting, so Add and Remove calls
    /// with the same cells stay balanced.
    /// </summary>
    public void AddDisabledWalkableNodes(IgCoord[] cells) {
        AddBlockedNodes(disabledWalkableNodes, cells.Select(c => IgSingletonMonoBehaviour<BrideRia>.i.graph.FindNodeIndexAt(c)).Where(c => c >= 0).ToArray());
    }

    public void RemoveDisabledWalkableNodes(IgCoord[] cells) {
        RemoveBlockedNodes(disabledWalkableNodes, cells.Select(c => IgSingletonMonoBehaviour<BrideRia>.i.graph.FindNodeIndexAt(c)).Where(c => c >= 0).ToArray());
    }

    /// <summary>
    /// Example: two objects covering node 12 give it a count of 2; removing one leaves 1 and the
    /// node stays blocked.
    /// </summary>
    void AddBlockedNodes(Dictionary<int, int> dict, int[] nodeIndices) {
        foreach (var index in nodeIndices) {
            int value;
            if (dict.TryGetValue(index, out value)) {
                dict[index] = value + 1;
            } else {
                dict[index] = 1;
            }
        }
    }

    /// <summary>
    /// Indices that are not present are ignored, so an extra removal cannot push a count below
    /// zero.
    /// </summary>
    void RemoveBlockedNodes(Dictionary<int, int> dict, int[] nodeIndices) {
        foreach (var index in nodeIndices) {
            int value;
            if (dict.TryGetValue(index, out value)) {
                if (value == 1) {
                    dict.Remove(index);
                } else {
                    dict[index] = value - 1;
                }
            }
        }
    }

    public bool IsNodeVisibilityBlocked(IgCoord coord) {
        // A coordinate without a visibility node gives index -1, which AddBlockedNodes is never
        // given from FindZoneCells.
        var index = IgSingletonMonoBehaviour<BrideRia>.instance.visibility.FindNodeIndexAt(coord);
        return blockedVisibilityNodes.ContainsKey(index);
    }

    public bool IsNodeVisibilityBlocked(int nodeIndex) {
        return blockedVisibilityNodes.ContainsKey(nodeIndex);
    }

    void OnAddDropObject(DropObject dropObject) {
    }

    void OnRemoveDropObject(DropObject dropObject) {
    }

    public DropObject[] GetDropObjects() {
        return dropObjects;
    }

    /// <summary>
    /// Objects on that cell whose descriptor targets the unit's side; a dead unit touches nothing.
    /// </summary>
    public DropObject[] CheckDropObjectContact(IgUnit unit, IgCoord unitCell) {
        DropObject[] result = new DropObject[0];
        if (unit.alive) {
            foreach (DropObject obj in dropObjects) {
                if (obj.coord == unitCell) {
                    if (obj.desc.IsTargetSide(unit.side)) {
                        IgUtils.ArrayAppend(ref result, obj);
                    }
                }
            }
        }
        return result;
    }

    /// <summary>
    /// The alive units on the object's cell whose side its descriptor targets.
    /// </summary>
    public IgUnit[] CheckDropObjectContact(DropObject obj) {
        IgUnit[] result = new IgUnit[0];
        IgCoord cell = obj.coord;
        foreach (IgUnit unit in IgUnit.units) {
            if (unit.alive && unit.coord == cell && obj.desc.IsTargetSide(unit.side)) {
                IgUtils.ArrayAppend(ref result, unit);
            }
        }
        return result;
    }

    /// <summary>
    /// Fires an object's onEnter skill for a unit on its cell. A unit does not trigger the same
    /// object twice in a row, because the object is remembered on the unit unless its skill
    /// destroys the object. Returns true whenever there is an onEnter skill the unit has not just
    /// checked; an object without one clears the unit's memory and returns false.
    /// </summary>
    public bool ProcessDropObjectContact(DropObject obj, IgUnit unit, bool useCombatQueue = false) {
        if (obj == null || unit == null) {
            return false;
        }

        var skill = obj.skill.dropObject.onEnter;

        if (unit.checkedDropObject == obj) {
            return false;
        }
        if (skill != null && !skill.destroyParent) {
            unit.checkedDropObject = obj;
        }

        if (skill != null) {
            // A singleton skill already active on the unit is not applied again.
            if (!skill.raw.singleton || !CheckSkillEffect(unit, skill.raw)) {
                if (skill.raw.bonus != IgDatabase.Skill.BonusType.NONE) {
                    if (unit.side == IgUnit.Side.Team1) {
                        // Bonus skills show the pickup dialog for Team1 units and the destroy
                        // dialog for others, each only when it still needs showing.
                        if (IgGuideDialog.NeedShowPickupBonusDialog(skill)) {
                            IgGuideDialog.ShowPickupBonusDialog(skill);
                        }
                    } else {
                        if (IgGuideDialog.NeedShowDestroyBonusDialog()) {
                            IgGuideDialog.ShowDestroyBonusDialog(skill);
                        }
                    }
                }

                if (skill.IsTargetSide(unit.side)) {
                    var useSkill = true;
                    // A bonus is used only when the unit matches the skill's ally or enemy
                    // setting, the bonus is useful when checked, and the unit is neither immune
                    // nor denying it.
                    if (skill.raw.bonus != IgDatabase.Skill.BonusType.NONE) {
                        if (skill.useOnAlly == true && skill.owner.IsAlly(unit) == false) {
                            useSkill = false;
                        } else if (skill.useOnEnemy == true && skill.owner.IsEnemy(unit) == false) {
                            useSkill = false;
                        } else if (skill.raw.check_useless == true && PositiveSkillIsUseless(skill, unit)) {
                            useSkill = false;
                        } else if (unit.isImmune(skill)) {
                            useSkill = false;
                        } else if (unit.isOtherSkillsDeny(skill)) {
                            useSkill = false;
                        }
                    }

                    var used = false;
                    if (useSkill) {
                        if (UseSkillDropObject(skill, unit, false, useCombatQueue)) {
                            ProcessDropObjectEffects(obj);
                            obj.processed = true;
                            used = true;
                        }
                    }
                    // Records the bonus as used or lost, but only in a mission.
                    if (IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission != null) {
                         IgStatistics.Event("Bonus",
                             "id", skill.id,
                             "act", used ? "used" : "loosed",
                             "mission", IgSingletonMonoBehaviour<BrideRia>.i.missionParams.mission.ident,
                             "mission_uuid", BrideRia.GameUUID());
                    }
                    if (used) {
                        return true;
                    }
                }
            }
            // Reached when the skill was not used. A self-destroying object is removed without the
            // used flag, so its removal FX plays. A used object was handled by
            // ProcessDropObjectEffects.
            if (skill.destroyParent) {
                RemoveDropObject(obj, false);
                obj.processed = true;
            }
            return true;
        } else {
            unit.checkedDropObject = null;
        }
        return false;
    }

    /// <summary>
    /// Uses the onEnter skill on a cell rather than a unit, with the given wave. Returns false only
    /// when there is no onEnter skill.
    /// </summary>
    public bool ProcessDropObjectOnCell(DropObject obj, IgCoord cell, int wave) {
        if (obj.skill == null || obj.skill.dropObject == null || obj.skill.dropObject.onEnter == null) {
            return false;
        }
        UseSkill(obj.skill.dropObject.onEnter, cell, wave);
        ProcessDropObjectEffects(obj);
        obj.processed = true;
        return true;
    }

    /// <summary>
    /// For self-destroying objects, the effect that placed the object is finished (its changes
    /// reverted and the object removed); an object without such an effect is removed directly.
    /// Either way it goes as used, so no removal FX plays. Then the attack FX plays at the object,
    /// and a pending IgAiTaskDoDamage of the skill owner plays its skill effects.
    /// </summary>
    public void ProcessDropObjectEffects(DropObject obj) {
        var skill = obj.skill.dropObject.onEnter;
        if (skill == null) {
            return;
        }

        if (skill.destroyParent) {
            var effect = Array.Find(skillEffects, x => x.dropObject == obj);
            if (effect != null) {
                OnRemoveSkillEffect(effect);
                foreach (var pair in skillEffectsPerUnit) {
                    pair.Value.Remove(effect);
                }
                IgUtils.ArrayRemove(ref skillEffects, effect);
            } else {
                RemoveDropObject(obj, true);
            }
        }

        PlayOnAttackEffect(skill, obj.position);
        var taskDoDamage = skill.owner.taskQueue.FindByType<IgAiTaskDoDamage>();
        if (taskDoDamage != null) {
            taskDoDamage.PlaySkillEffects();
        }
    }

    private void PlayOnAttackEffect(IgSkill skill, Vector3 pos) {
        if (!String.IsNullOrEmpty(skill.onAttackEffect)) {
            // The FX is attached to the skill owner, or to this combat object when there is no
            // owner.
            MonoBehaviour owner = skill.owner != null ? (MonoBehaviour)skill.owner : (MonoBehaviour)this;
            IgUtils.PlayParticleEffect(owner, "Prefabs/FX/" + skill.onAttackEffect, "OnAttackEffect_" + skill.onAttackEffect, pos, Vector3.forward);
        }
    }

    /// <summary>
    /// The first object on that grid cell, including noPlace ones, unlike FindDropObjectAt. A
    /// negative index gives null.
    /// </summary>
    public DropObject GetDropObjectAtCell(int cellIdx) {
        if (cellIdx < 0) {
            return null;
        }
        IgCoord c = IgSingletonMonoBehaviour<IgGrid>.i[cellIdx].coord;
        for (int i = 0; i < dropObjects.Length; ++i) {
            DropObject o = dropObjects[i];
            if (o.coord == c) {
                return o;
            }
        }
        return null;
    }

    /// <summary>
    /// Raycasts against each model's own collider and keeps the nearest hit; objects without a
    /// model or collider cannot be hit.
    /// </summary>
    public DropObject TraceDropObject(Ray ray) {
        DropObject closestDrop = null;
        float closestDist = float.PositiveInfinity;
        RaycastHit hit;
        foreach (DropObject drop in dropObjects) {
            if (drop.model != null && drop.model.collider != null && drop.model.collider.Raycast(ray, out hit, float.PositiveInfinity) && IgMath.UpdateMin(ref closestDist, hit.distance)) {
                closestDrop = drop;
            }
        }
        return closestDrop;
    }

    public int[] GetBlockedWalkableNodes() {
        // Keys only, so each blocked node appears once whatever its count.
        Dictionary<int, int>.KeyCollection values = blockedWalkableNodes.Keys;
        int[] result = new int[values.Count];
        values.CopyTo(result, 0);

        return result;
    }

    public bool IsBlockedFenceWalkableNodes(int nodeId) {
        return blockedFenceWalkableNodes.ContainsKey(nodeId);
    }

    public int[] GetDisabledWalkableNodes() {
        Dictionary<int, int>.KeyCollection values = disabledWalkableNodes.Keys;
        int[] result = new int[values.Count];
        values.CopyTo(result, 0);

        return result;
    }

    public bool IsDisabledWalkableNode(int nodeId) {
        return disabledWalkableNodes.ContainsKey(nodeId);
    }

    public bool TryUseSkill(IgSkill skill, IgUnit targetUnit) {
        // No target cell; UseSkill fills it in from the unit.
        return TryUseSkill(skill, targetUnit, IgCoord.invalid);
    }

    public bool TryUseSkill(IgSkill skill, IgCoord targetCoord) {
        return TryUseSkill(skill, null, targetCoord);
    }

    public bool TryUseSkill(IgSkill skill, IgUnit targetUnit, IgCoord targetCoord) {
        // Not return fire, wave 0, no queue flag.
        return UseSkill(skill, targetUnit, targetCoord, false, 0);
    }

    /// <summary>
    /// Uses the item on its own user. Only when that succeeds is the slot emptied, the profile's
    /// stored items refreshed from the unit, the shop item spent and an ItemUse event fired; a
    /// failed use leaves everything in place.
    /// </summary>
    public bool TryUseItem(IgUnit user, int idx) {
        var item = user.parms.items[idx];
        if (!UseSkill(item, user, false)) {
            return false;
        }
        user.SetItem(null, idx);
        IgPlayerProfile.UnitInfo unitInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(user.statId);
        unitInfo.desc.items = user.GetUnitItems();
        IgSingletonClassic<IgPlayerProfile>.instance.SpentShopItem(item.id);
        user.Modified();

        BrideRiaEvent.Fire(new BrideRiaEvent.ItemUse { item = item, owner = user, target = user });
        return true;
    }

    // path

    public bool TryFollowPath(IgUnit unit, IgCombat.PathDetails pathDetails) {
        // Returns true whatever FollowPath did, including when the details did not belong to this
        // unit.
        FollowPath(unit, pathDetails);
        return true;
    }

    /// <summary>
    /// Clears the details first, so a false return leaves them invalid. Missing or stationary units
    /// fail. Without a target or a found path, the path becomes just the unit's own node, which
    /// still returns true with no steps; only a unit off the graph fails. FollowPath later takes
    /// the smaller of the two step counts set here.
    /// </summary>
    public bool BuildPath(IgUnit unit, int targetCellIndex, PathDetails pathDetails) {
        pathDetails.Clear();

        if (unit == null || unit.parms.raw.stationary) {
            return false;
        }

        var graph = IgSingletonMonoBehaviour<BrideRia>.instance.graph;
        var grid = IgSingletonMonoBehaviour<BrideRia>.instance.grid;

        int[] path = new int[0];
        int[] cost;
        var found = false;
        if (targetCellIndex != -1) {
            found = graph.FindPath(unit.position, grid.CalcCellCenterByIndex(targetCellIndex), out path, out cost);
        }
        if (!found) {
            var unitCellIndex = graph.FindNodeIndexAt(unit.position);
            if (unitCellIndex != -1) {
                path = new[] { unitCellIndex };
            } else {
                return false;
            }
        }
        pathDetails.unit = unit;
        pathDetails.path = path;
        pathDetails.stepsToDropObject = CheckPathDropObjects(path);
        pathDetails.stepsAvailable = CalcMaxPathSteps(unit, path);

        return true;
    }

    /// <summary>
    /// Index of the first path node after the start that holds a harmful drop object of the side
    /// not moving, or path.Length when there is none; with nonunit, occupied cells are not counted.
    /// Example: a 6-node path with such an object at node 3 gives 3, so FollowPath walks nodes 0..3
    /// and stops on the object.
    /// </summary>
    public int CheckPathDropObjects(int[] path, bool nonunit = false) {
        int result = path.Length;
        foreach (var obj in dropObjects) {
            if (!obj.damageEnemy || obj.skill.owner.side != enemySide) {
                continue;
            }
            // The loop bound is the best result so far, so later objects can only shorten it.
            for (int i = 1; i < result; i++) {
                if (obj.coord == IgSingletonMonoBehaviour<BrideRia>.instance.graph[path[i]].coord) {
                    if (nonunit && IgSingletonMonoBehaviour<BrideRia>.i.FindUnitInCell(obj.coord) != null) {
                        continue;
                    }
                    result = Mathf.Min(result, i);
                    break;
                }
            }
        }
        return result;
    }

    public DropObject FindDropObjectAt(IgCoord coord) {
        // Objects flagged noPlace are ignored; this is the placement test in CanUseSkill.
        return Array.Find(dropObjects, e => e.coord == coord && !e.skill.dropObject.noPlace);
    }

    /// <summary>
    /// Only attacks on a unit not of the moving side can be answered. When CheckReturnFire allows
    /// it, the attacker gets an IgAiTaskReturnFire task unless the attacked unit is in demo mode.
    /// When it does not, a ReturnFire event still fires, without a mode set.
    /// </summary>
    public void OnAttackFinished(IgUnit attacker, IgUnit attackee) {
        if (attackee != null && IsEnemy(attackee)) {
            if (CheckReturnFire(attackee, attacker)) {
                if (!IsDemoMode(attackee)) {
                    attacker.taskQueue.AddTask(new IgAiTaskReturnFire(attacker, attackee));
                } else {
                    IgSingletonMonoBehaviour<IgCombatUI>.i.ShowUnitBalloon(attackee, new IgLocString(new IgLocalizationTag("Demo mode!\nNo return fire!")));                  
                }
            } else {
                BrideRiaEvent.Fire(new BrideRiaEvent.ReturnFire { unit = attackee, target = attacker });
            }
        }
    }

    /// <summary>
    /// The first argument is the unit that would fire back and the second the unit it would hit. It
    /// fires with special_rf when set, else its primary, which must be a top-level enemy skill.
    /// Missing AP alone is accepted when an additional return fire is available. A unit under a
    /// panic effect does not fire back.
    /// </summary>
    public bool CheckReturnFire(IgUnit attacker, IgUnit attackee) {
        if (!returnFireEnabled || IgTutorialHacks.blockReturnFire || attacker.dead || attackee.dead || attacker.dummyMode || attacker.parms.raw.no_return_fire || attacker == attackee) {
            return false;
        }
        var skill = attacker.parms.special_rf != null ? attacker.parms.special_rf : attacker.parms.primary;
        if (skill == null) {
            return false;
        }
        if (!skill.useOnEnemy || skill.parent != null) {
            return false;
        }
        // Custom_Single needs the real cell, since CanUseSkill requires the target to stand on it;
        // other zones get an invalid cell.
        var targetCell = skill.zone == IgSkill.Zone.Custom_Single ? attackee.coord : IgCoord.invalid;
        var cant = CanUseSkill(skill, attackee, targetCell);
        if (cant != CantUseSkill.Ok) {
            if (cant != CantUseSkill.NotEnoughAP) {
                return false;
            }
            bool checkGs;
            if (!skill.owner.CheckAdditionalReturnFire(out checkGs)) {
                return false;
            }
        }

        return !CheckSkillEffect(attacker, e => e.skill.isPanic);
    }

    /// <summary>
    /// A unit that is not AI-controlled sees everything here. For an AI unit, both units must be
    /// known to the AI and the other must be within the AI unit's visibility range.
    /// </summary>
    public bool CheckAiVisibility(IgUnit aiUnit, IgUnit otherUnit) {
        if (!IsAi(aiUnit)) {
            return true;
        }

        var aiPlayerUnit = IgSingletonMonoBehaviour<IgAi>.i.GetUnitByIgUnit(aiUnit);
        var otherPlayerUnit = IgSingletonMonoBehaviour<IgAi>.i.GetUnitByIgUnit(otherUnit);

        return aiPlayerUnit != null && otherPlayerUnit != null && aiPlayerUnit.CheckInVisibilityRange(otherPlayerUnit);
    }

    /// <summary>
    /// Rebuilds what is not saved: drop models (without one-shot sounds), the blocking counts from
    /// each object's stored node lists, the three graphs, and the per-unit effect index from
    /// skillEffects. Invalid cells then refresh the fade of every corpse.
    /// </summary>
    void OnDeserialized() {
        for (int i = 0; i < dropObjects.Length; i++) {
            var dropObj = dropObjects[i];
            dropObj.CreateDropModel(true);
            if (dropObj.blockedWalkable != null) {
                AddBlockedNodes(blockedWalkableNodes, dropObj.blockedWalkable);
            }
            if (dropObj.blockedFenceWalkable != null) {
                AddBlockedNodes(blockedFenceWalkableNodes, dropObj.blockedFenceWalkable);
            }
            if (dropObj.blockedVisibility != null) {
                AddBlockedNodes(blockedVisibilityNodes, dropObj.blockedVisibility);
            }
        }
        IgSingletonMonoBehaviour<BrideRia>.instance.OnUpdateFences();
        IgSingletonMonoBehaviour<BrideRia>.instance.UpdateMovementGraph();
        IgSingletonMonoBehaviour<BrideRia>.instance.UpdateVisibilityGraph();

        foreach (var effect in skillEffects) {
            foreach (var target in effect.targets) {
                List<SkillEffect> effects;
                if (!skillEffectsPerUnit.TryGetValue(target, out effects)) {
                    skillEffectsPerUnit.Add(target, effects = new List<SkillEffect>());
                }
                effects.Add(effect);
            }
        }
        UpdateResurrectUnits(IgCoord.invalid, IgCoord.invalid);
        IgSingletonMonoBehaviour<IgCombatUI>.i.DeadBodyFX.Update();
    }

    public bool IsIdle() {
        // Only the intercept coroutine and the combat queue are checked; unit task queues are not.
        return !runningCoroutineIntercept && taskQueue.IsEmpty;
    }

    /// <summary>
    /// Nodes the unit can reach and still fire its primary from. Empty when there is no primary, it
    /// is in cooldown, or the AP (current, or max when maxap) is below the use cost. The start node
    /// is never treated as locked, so the search can leave it; other nodes follow the graph's lock
    /// test.
    /// </summary>
    public IgIntSet getPossibleAttackNodes(IgUnit unit, bool maxap) {
        IgIntSet result = new IgIntSet();

        var skill = unit.parms.primary;
        if (skill == null) {
            return result;
        }

        if (IsSkillInCooldown(skill)) {
            return result;
        }

        int curActionPoints = maxap ? unit.maxAp : unit.ap;
        if (curActionPoints < skill.actualUseCost) {
            return result;
        }

        var graph = IgSingletonMonoBehaviour<BrideRia>.instance.graph;
        int startIndex = graph.FindNodeIndexAt(unit.coord);
        result = graph.FindReachableNodes(unit.coord, maxap ? unit.maxAvailableStepsForAttack : unit.availableStepsForAttack, id => id != startIndex && graph.GetNodeLockDelegate()(id));

        return result;
    }

    public void OnGameEvent(BrideRiaEvent.SkillEffect ev) {
        // Effects that change move cost ask the UI to refresh the active ally or target enemy,
        // with amount 0 and type Update.
        if (ev.skill.moveChange != 0) {
            if (ev.unit == activeAlly || ev.unit == targetEnemy) {
                SendChangeUnitPointsEvent(ev.unit, 0, IgUnit.ChangePoints.Update);
            }
        }
    }

    private bool IsDemoMode(IgUnit unit) {
        // Applies only to units whose side is moving and is controlled by the player.
        return demoMode && IsControledByPlayer(unit);
    }

    /// <summary>
    /// Both cells need graph nodes, the neighbour node must not be locked and the link between the
    /// two must not be locked.
    /// </summary>
    private bool IsNeighbourNodeReachable(IgCoord center, IgCoord coord) {
        var centerNode = IgSingletonMonoBehaviour<BrideRia>.i.graph.FindNodeIndexAt(center);
        if (centerNode == -1) {
            return false;
        }

        var coordNode = IgSingletonMonoBehaviour<BrideRia>.i.graph.FindNodeIndexAt(coord);
        if (coordNode == -1) {
            return false;
        }

        if (IgSingletonMonoBehaviour<BrideRia>.i.graph.IsNodeLocked(coordNode)) {
            return false;
        }

        if (IgSingletonMonoBehaviour<BrideRia>.i.graph.IsLinkLocked(centerNode, coordNode)) {
            return false;
        }

        return true;
    }

    public IgCoord[] CloseAttackCells(IgCoord center) {
        // Four neighbours, with smoke ignored.
        return CloseAttackCells(center, true);
    }

    /// <summary>
    /// Neighbour cells from which center can be attacked in close combat: four orthogonal ones, or
    /// eight with special. A cell is kept when it is on the grid, reachable from center under the
    /// current movement blocking, and has a clear line from center. insmoke makes the line test
    /// ignore every node lock, and both overrides last only for their using blocks.
    /// </summary>
    public IgCoord[] CloseAttackCells(IgCoord center, bool insmoke, bool special = false) {
        var nodeLock = IgSingletonMonoBehaviour<BrideRia>.instance.visibility.GetNodeLockDelegate();
        using (var targetNodeLockDelegate = new IgGraph.ReplaceNodeLockDelegate(IgSingletonMonoBehaviour<BrideRia>.instance.visibility, nodeId => {
            if (insmoke) {
                return false;
            }
            return nodeLock(nodeId);
        })) {
            var blockedNodes = IgSingletonMonoBehaviour<BrideRia>.i.MakeBlockedMovementNodes(false, true);

            using (var moveNodeLockDelegate = new IgGraph.ReplaceNodeLockDelegate(IgSingletonMonoBehaviour<BrideRia>.i.graph, blockedNodes.Contains)) {
                var closeAttackCells = special
                    ? new[] { center.north, center.west, center.south, center.east, center.northEast, center.northWest, center.southEast, center.southWest }
                    : new[] { center.north, center.west, center.south, center.east };

                for (int i = 0; i < closeAttackCells.Length; ++i) {
                    if (IgSingletonMonoBehaviour<BrideRia>.i.grid.FindCellIndexById(closeAttackCells[i].id) != -1 && this.IsNeighbourNodeReachable(center, closeAttackCells[i]) && CheckVisibility(center, closeAttackCells[i])) {
                        continue;
                    }
                    // Rejected cells are marked invalid and removed at the end, so the order of
                    // the survivors is kept.
                    closeAttackCells[i] = IgCoord.invalid;
                }
                IgUtils.ArrayRemoveIf(ref closeAttackCells, i => !i.isValid);
                return closeAttackCells;
            }
        }
    }
    
    public void SendChangeUnitPointsEvent(IgUnit unit, int amount, IgUnit.ChangePoints type) {
        if (ChangeUnitPointsEvent == null) {
            return;
        }
        ChangeUnitPointsEvent(unit, amount, type);
    }

    public override void OnDestroy() {
        // Removes the handler registered in Awake before the base teardown.
        BrideRiaEvent.RmHandler(OnDispatchGameEvent);
        base.OnDestroy();
    }

    /// <summary>
    /// True when any playable unit of the moving side can still act.
    /// </summary>
    public bool AllyHaveActionPoints() {
        foreach (var unit in IgUnit.FindPlayableUnits(side)) {
            if (unit.CanAct()) {
                return true;
            }
        }
        return false;
    }

    void Update() {
        // Advances the combat task queue by the frame time.
        taskQueue.Update(Time.deltaTime);
    }

    public void OnGameEvent(BrideRiaEvent.UnitInCell e) {
        // Refreshes the fades on the cell a unit left and the cell it entered.
        UpdateResurrectUnits(e.newCell, e.prevCell);
        IgSingletonMonoBehaviour<IgCombatUI>.i.DeadBodyFX.Update();
    }

    public void OnGameEvent(BrideRiaEvent.StartTurn e) {
        IgSingletonMonoBehaviour<IgCombatUI>.i.DeadBodyFX.Update();
    }

    /// <summary>
    /// Sets corpse fading for units that can be resurrected. With a valid cell1 only units on cell1
    /// or cell2 are updated; with an invalid cell1, all of them are. A unit that can be revived now
    /// gets 0.3 when a corpse-hiding drop object or a unit found by FindUnitInCell is on its cell,
    /// else 1; others get 0. The delay is 0.3 divided by the run speed, e.g. 0.15 at speed 2.
    /// </summary>
    public void UpdateResurrectUnits(IgCoord cell1, IgCoord cell2) {
        const float FADE_TIME_RES = 0.3f;
        const float FADE_TIME_RES_TIME = 0.3f;
            
        var speedFactor = IgSingletonClassic<BrideRiaOptions>.instance.runSpeed;
        float delayFade = FADE_TIME_RES_TIME / speedFactor;

        foreach (var unit in IgUnit.units) {
            if (!unit.canResurrect) {
                continue;
            }
            // if not movement cells, nothing changes
            if (cell1.isValid && unit.coord != cell1 && unit.coord != cell2) {
                continue;
            }
            var fade = 0f;
            if (unit.canResurrectNow) {
                var obj = Array.Find(dropObjects, e => e.coord == unit.coord && !e.skill.dropObject.notHideCorpse);
                fade = (obj != null || IgSingletonMonoBehaviour<BrideRia>.i.FindUnitInCell(unit.coord) != null) ? FADE_TIME_RES : 1f;
            }
            unit.Fade(fade, delayFade);
        }
    }
}
