/*
 * Drives a boss unit's turn as a small state machine that hands out one action per call. On each
 * new turn the state goes back to NONE. GetNextAction then either drains a queue of prepared
 * actions or picks a plan: evolving, a secondary-skill shot, a scripted run along MovePoints
 * (random or into the "Box" zone), a primary gun attack, or a self-targeted SecondaryB skill. Once
 * a plan's queue is empty it computes and highlights next turn's move points, then reports DONE.
 * Evolution levels come from the upgrades table by turn count, and damage milestones seen in
 * OnGameEvent bring them forward. Activate must run before any action is produced, and the
 * constructor and OnDeserialized both rebuild the unsaved references and event subscriptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units.Roles;


namespace LORROTEC.FendeTia.Ai.Units
{
    /// <summary>
    /// Saved with the game; members marked DoNotSerialize are rebuilt in OnDeserialized instead.
    /// </summary>
    [SaveGameSerialize]
    public class SamBossAssaultAi : IUnitAi
    {
        private const int gunturn = 2;
        /// <summary>
        /// From this evolution level up, OnDeserialized replays the rage particles and sound after
        /// a load.
        /// </summary>
        [DoNotSerialize]
        public const int fxEffectStartEvolution = 3;

        /// <summary>
        /// Installed as the SecondaryA return-fire skill both at construction and after
        /// deserialization.
        /// </summary>
        private const string skill_rf = "w_sam_boss_assault_rf";
        /// <summary>
        /// Animation played when evolving, and by AddAngerHealthAction when no wall direction is
        /// found.
        /// </summary>
        private const string evol = "transitional";
        /// <summary>
        /// These two animations bracket the primary attack queued by RandomGunAction.
        /// </summary>
        private const string wpnsUp = "take and reload";
        private const string wpnsDown = "trow";
        /// <summary>
        /// Yaws passed to LookAtAction before and after the gun attack in RandomGunAction.
        /// </summary>
        private const float boxAngleDown = -90;
        private const float boxAngleUp = -90;

        /// <summary>
        /// One evolution step: deltaturn adds to the cumulative turn threshold, skill names the
        /// database skill used on evolving, pulsationStrength goes to the material's "_Strength",
        /// and hairUp toggles the "plait" mixin.
        /// </summary>
        [SaveGameSerialize]
        public class Upgrade
        {
            public int deltaturn;
            public string skill;
            public float pulsationStrength;
            public bool hairUp;
        }

        /// <summary>
        /// Thresholds are cumulative. With no damage bonus, level 1 is reached at turn count 3,
        /// level 2 at 3+5=8 and level 3 at 8+5=13.
        /// </summary>
        static readonly Upgrade[] upgrades = new Upgrade[] {
        new Upgrade(){ deltaturn = 3, skill = "p_sam_boss_assault_1", pulsationStrength = 0.333f, },
        new Upgrade(){ deltaturn = 5, skill = "p_sam_boss_assault_2", pulsationStrength = 0.666f, },
        new Upgrade(){ deltaturn = 5, skill = "p_sam_boss_assault_3", pulsationStrength = 1f, hairUp = true },
        };

        /// <summary>
        /// MovePoints must be filled before SetBossVert and SetMoveContour, because both read it.
        /// </summary>
        public void Activate()
        {
            // Until this is set, OnNewTurn does not count turns and GetNextAction returns null.
            activated = true;
            MovePoints = new Vector3[] { FindMovePoint() };
            SetBossVert();
            SetMoveContour();
            bossState = BossState.NONE;
        }

        /// <summary>
        /// The service references below are not saved and are fetched again in OnDeserialized.
        /// </summary>
        [DoNotSerialize]
        ActionFactory _actionFactory;
        [DoNotSerialize]
        IUnitCollection _units;

        /// <summary>
        /// NONE means a plan is still to be chosen. The next four values name the plan that was
        /// taken and send the next call to the planning branch. DONE makes GetNextAction return
        /// null until OnNewTurn.
        /// </summary>
        public enum BossState
        {
            NONE,
            PANZER_RUN,
            SAINT_PETER,
            RANDOM_GUN,
            ANGER_HEALTH,
            DONE
        }

        /// <summary>
        /// Counts consecutive random runs. At most three are made (values 0, 1, 2), after which
        /// planning targets the Box. It is reset to 0 after a gun or anger plan, and is not
        /// incremented in test mode.
        /// </summary>
        [Serialize]
        int stateCount;
        [Serialize]
        bool activated;
        /// <summary>
        /// In test mode FindTargets returns null, stateCount is not advanced, and BossInCell does
        /// not kill enemies.
        /// </summary>
        [DoNotSerialize]
        public bool testMode;

        /// <summary>
        /// Its targetRadius sizes both the SpecialMoveAction steps and the highlighted run contour.
        /// </summary>
        [DoNotSerialize]
        IgSkill panzer_run;
        [DoNotSerialize]
        IgUnit boss;
        /// <summary>
        /// Holds the remaining steps of a multi-step plan, handed out one per GetNextAction call.
        /// It is created lazily and, since it is not saved, starts as null after a load.
        /// </summary>
        [DoNotSerialize]
        Queue<IAiAction> needActions;

        /// <summary>
        /// Planned path whose last element is the destination. Every assignment in this class gives
        /// it at least one point.
        /// </summary>
        [Serialize]
        Vector3[] MovePoints { get; set; }

        /// <summary>
        /// Main constructor
        /// </summary>
        public SamBossAssaultAi()
        {
        }

        /// <summary>
        /// Wires the same services, skill and handlers as OnDeserialized, but also resets
        /// BossEvolution to 0 and applies the level-0 visuals.
        /// </summary>
        public SamBossAssaultAi(IUnit unit, IServiceLocator locator)
            : this()
        {
            Unit = unit;

            // The perception service is bound to this unit before the spotting handler is
            // attached.
            Perception = locator.FindService<IPerception>();
            Perception.Unit = unit;
            //Subscribing to event to tackle boss's movement interruption up to some enemy entering boss's perception area
            Perception.NewEnemySpotted += u => { Unit.InterruptFollowPath(); };

            _actionFactory = locator.FindService<ActionFactory>();
            _units = locator.FindService<IUnitCollection>();
            boss = Unit.IgUnit;

            // The run skill is built from the database and registered on the boss so its
            // targetRadius is available.
            panzer_run = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.instance.FindSkill("w_sam_boss_assault_4"), IgSkill.Type.Other, null, boss);
            IgUnitParams.UpdateSkill(panzer_run, null, null);

            bossState = BossState.NONE;
            BossEvolution = 0;
            // Removed again in OnRemoveUnit when the boss itself leaves.
            BrideRiaEvent.AddHandler(OnGameEvent);

            // A null upgrade sets the pulsation strength to 0 and leaves the hair mixin untouched.
            BossEvolutionFx(Unit, null);

            IgUnitParams.SetReturnFireSkill(skill_rf, unit.IgUnit, IgSkill.Type.SecondaryA);
        }

        [Serialize]
        public int BossEvolution { get; private set; }

        [Serialize]
        public IUnit Unit { get; private set; }

        [Serialize]
        public IPerception Perception { get; private set; }

        [Serialize]
        public IUnitRole Role { get; set; }

        [Serialize]
        public ISquad Squad { get; set; }

        [DoNotSerialize]
        public IBehaviour Behaviour
        {
            get { return null; }
        }

        public void ChangeBehaviour(IBehaviour beh)
        {
        }

        /// <summary>
        /// Only the saved fields survive a load, so this rebuilds the services, the run skill, the
        /// event handler and the perception subscription. It then restores visuals from the saved
        /// BossEvolution. bossState is forced back to NONE even though it was saved.
        /// </summary>
        public void OnDeserialized(IServiceLocator locator)
        {
            this.Perception.NewEnemySpotted += u => { Unit.InterruptFollowPath(); };

            _actionFactory = locator.FindService<ActionFactory>();
            _units = locator.FindService<IUnitCollection>();
            boss = Unit.IgUnit;

            panzer_run = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.instance.FindSkill("w_sam_boss_assault_4"), IgSkill.Type.Other, null, boss);
            IgUnitParams.UpdateSkill(panzer_run, null, null);

            bossState = BossState.NONE;
            BrideRiaEvent.AddHandler(OnGameEvent);

            if (BossEvolution > 0)
            {
                // BossEvolution never exceeds upgrades.Length, because BossEvolutionAction only
                // raises it while it equals a valid index, so BossEvolution - 1 stays in range.
                BossEvolutionFx(Unit, upgrades[BossEvolution - 1]);
            }

            if (BossEvolution >= fxEffectStartEvolution)
            {
                boss.resources.PlayParticlesImpl("FX_Rage", 1);
                IgAudioSourceControl.PlayAudioSource(Unit.IgUnit.gameObject.transform, "Rage_sound");
            }

            IgUnitParams.SetReturnFireSkill(skill_rf, Unit.IgUnit, IgSkill.Type.SecondaryA);
        }

        [Serialize]
        public BossState bossState { get; private set; }

        /// <summary>
        /// Resetting to NONE lets the next GetNextAction plan again. The turn count drives the
        /// evolution thresholds.
        /// </summary>
        public void OnNewTurn()
        {
            if (!activated)
                return;

            bossState = BossState.NONE;
          
            _turnCount++;
        }

        /// <summary>
        /// When the boss itself is removed, it stops listening to game events and destroys the
        /// renderer's material instance that the pulsation code wrote to through .material.
        /// </summary>
        public void OnRemoveUnit(IUnit removedUnit)
        {
            if (Perception != null)
                Perception.OnRemoveUnit(removedUnit);

            if (removedUnit.IgUnit == boss)
            {
                BrideRiaEvent.RmHandler(OnGameEvent);
                SkinnedMeshRenderer childmesh = Unit.IgUnit.GetComponentInChildren<SkinnedMeshRenderer>();
                if (childmesh)
                    UnityEngine.Object.DestroyImmediate(childmesh.material);
            }
        }

        public void Update()
        {
        }

        [Serialize]
        int _turnCount;
        /// <summary>
        /// Subtracted from every cumulative threshold in BossEvolutionAction, so damage milestones
        /// make evolutions arrive earlier. Each milestone overwrites it rather than adding to it.
        /// </summary>
        [Serialize]
        int _turnEvolutionBonus;
        /// <summary>
        /// One flag per damage milestone, so that each milestone recomputes the bonus only once.
        /// </summary>
        [Serialize]
        bool[] eventsToUpgrade = new bool[2];

        /// <summary>
        /// Returns one action per call, or null when inactive or when the turn is DONE.
        /// </summary>
        public IAiAction GetNextAction()
        {
            if (!activated)
                return null;

            // A started plan is always finished before any new decision is made.
            if (needActions != null && needActions.Count > 0)
                return needActions.Dequeue();

            // When a run has already brought the boss into the Box, planning restarts so it can
            // take a further action this turn.
            if (bossState == BossState.PANZER_RUN && boss.GetSkillCustomZone("Box").Check(boss.coord))
                bossState = BossState.NONE;

            switch (bossState)
            {
                case BossState.NONE:
                    {
                        // Evolution outranks every other plan on the turn its threshold is
                        // reached.
                        IAiAction bossEvolutionAction = BossEvolutionAction();
                        if (bossEvolutionAction != null)
                            return bossEvolutionAction;

                        IgZone boxZone = boss.GetSkillCustomZone("Box");
                        // True when the planned destination lies in the Box and the boss is not
                        // already inside it.
                        bool goingBox = boxZone.Check(IgSingletonMonoBehaviour<IgGrid>.instance.RemapToCoord(MovePoints[MovePoints.Length - 1])) && !boxZone.Check(boss.coord);

                        // check private targets
                        IUnit[] sniperTargets = null;
                        sniperTargets = FindTargets(boss.parms.secondaryA);

                        if (sniperTargets != null && sniperTargets.Length > 0)
                        {
                            bool use = false;
                            // Three cases. With move AP and no Box run pending, it is a coin flip.
                            // With move AP and a Box run pending, it never shoots. Without move
                            // AP, it always shoots.
                            if (Unit.Ap >= Unit.MoveCost && !goingBox)
                                use = UnityEngine.Random.Range(0, 2) == 1;
                            else
                                use = !goingBox || Unit.Ap < Unit.MoveCost;

                            if (use)
                            {
                                // needActions already exists here, because BossEvolutionAction
                                // created it earlier in this call.
                                bossState = BossState.SAINT_PETER;

                                needActions.Enqueue(_actionFactory.CreateAttackTargetAction(Unit, FindPriorityTarget(sniperTargets), IgSkill.Type.SecondaryA));
                                return needActions.Dequeue();
                            }
                        }

                        // Box run: one special move per path point, then the boss faces the
                        // destination and plays an animation. The PANZER_RUN state makes
                        // OnGameEvent crush enemies on the cells it enters.
                        if (Unit.Ap >= Unit.MoveCost && goingBox)
                        {
                            // Panzer run
                            if (needActions == null)
                                needActions = new Queue<IAiAction>();

                            for (int i = 0; i < MovePoints.Length; i++)
                            {
                                needActions.Enqueue(new SpecialMoveAction(Unit, panzer_run.targetRadius, MovePoints[i]));
                            }
                            needActions.Enqueue(new LookAtAction(Unit, MovePoints[MovePoints.Length - 1]));
                            needActions.Enqueue(new PlayAnimationAction(Unit, "secondary_c", 1f));

                            bossState = BossState.PANZER_RUN;
                            return needActions.Dequeue();
                        }

                        float tmpdir;

                        // seek wall
                        bool foundWallDir = FindBestWall(boss.coord, boss.angle, out tmpdir);

                        if (Unit.Ap >= Unit.MoveCost)
                        {
                            // Random inf.turn
                            if (stateCount <= 2)
                            {
                                if (!testMode)
                                    stateCount++;

                                bossState = BossState.PANZER_RUN;

                                if (needActions == null)
                                    needActions = new Queue<IAiAction>();

                                needActions.Enqueue(new SpecialMoveAction(Unit, panzer_run.targetRadius, MovePoints[0]));

                                // One chance in three to append the anger action at the run's end,
                                // using a wall near the destination.
                                if (UnityEngine.Random.Range(0, 3) == 0)
                                {
                                    Vector3 goingBoxPoint = MovePoints[MovePoints.Length - 1];
                                    Vector3 prevPoint = MovePoints.Length == 1 ? boss.position : MovePoints[MovePoints.Length - 2];
                                    foundWallDir = FindBestWall(goingBoxPoint, 180 - Vector3.Angle(Vector3.zero, prevPoint - goingBoxPoint), out tmpdir);

                                    AddAngerHealthAction(foundWallDir, tmpdir, goingBoxPoint);
                                }

                                return needActions.Dequeue();
                            }

                            // Neither a gun plan nor an anger plan moves the boss, so the path
                            // highlights are cleared.
                            RemoveMoveContour();
                            RemoveBossVert();

                            // RandomGunAction returns null when no primary-skill target exists,
                            // and the code then falls back to the anger action.
                            IAiAction gunAction = RandomGunAction();
                            if (gunAction != null)
                            {
                                stateCount = 0;
                                bossState = BossState.RANDOM_GUN;
                                return gunAction;
                            }
                            else
                            {
                                stateCount = 0;
                                bossState = BossState.ANGER_HEALTH;

                                // AddAngerHealthAction only enqueues, so the first queued step is
                                // taken here.
                                AddAngerHealthAction(foundWallDir, tmpdir, boss.position);
                                return needActions.Dequeue();
                            }
                        }
                        else
                        {
                            stateCount = 0;

                            RemoveMoveContour();
                            RemoveBossVert();

                            // Without move AP the gun is only tried while standing in the Box.
                            // Otherwise the anger action is used.
                            if (boxZone.Check(boss.coord))
                            {
                                IAiAction gunAction = RandomGunAction();
                                if (gunAction != null)
                                {
                                    stateCount = 0;
                                    bossState = BossState.RANDOM_GUN;
                                    return gunAction;
                                }
                            }

                            bossState = BossState.ANGER_HEALTH;

                            AddAngerHealthAction(foundWallDir, tmpdir, boss.position);
                            return needActions.Dequeue();
                        }
                    }
                // Stays null until OnNewTurn resets the state.
                case BossState.DONE:
                    return null;

                // Reached on the first call after a plan's queue drains. It picks next turn's
                // path, shows it only if the boss can still afford a move, marks the turn DONE and
                // returns a final look toward the new path.
                default:
                    {

                        // After three random runs, a Box path is tried. If none exists, the
                        // counter resets and a random point is used instead.
                        if (stateCount > 2)
                        {
                            Vector3[] nextPoints = FindMovePointsToBox();
                            if (nextPoints.Length > 0)
                                MovePoints = nextPoints;
                            else
                            {
                                stateCount = 0;
                                MovePoints = new Vector3[] { FindMovePoint() };
                            }
                        }
                        else
                        {
                            MovePoints = new Vector3[] { FindMovePoint() };
                        }


                        if (Unit.Ap >= Unit.MoveCost)
                        {
                            SetMoveContour();
                            SetBossVert();
                        }
                        else
                        {
                            RemoveMoveContour();
                            RemoveBossVert();
                        }
                        bossState = BossState.DONE;

                        return new LookAtAction(Unit, MovePoints[0]);
                    }
            }
        }

        public void DrawGizmos()
        {
            if (Unit.IsDead)
                return;
        }

        public override string ToString()
        {
            var sb = new StringBuilder();

            return sb.ToString();
        }

        /// <summary>
        /// Collects destination-zone cells reachable from start in a straight graph line, with node
        /// locks disabled during the scan. It skips the start cell and any cell for which
        /// gridCorners.CheckDirection reports true.
        /// </summary>
        IgCoord[] FindMovePoints(Vector3 start)
        {
            IgCoord[] cells = boss.destinationPoints.zone.cells;

            List<IgCoord> checkPoints = new List<IgCoord>();
            IgCoord startPoint = new IgCoord(IgSingletonMonoBehaviour<IgGrid>.instance.RemapToCellId(start));

            var lockDelegate = IgSingletonMonoBehaviour<BrideRia>.i.graph.GetNodeLockDelegate();
            // The lock delegate is swapped for the scan and must be restored after the loop. Any
            // exception between the two calls would leave the graph without locks.
            IgSingletonMonoBehaviour<BrideRia>.instance.graph.SetNodeLockDelegate(x => false);
            foreach (IgCoord c in cells)
            {
                if (c == startPoint || !IgSingletonMonoBehaviour<BrideRia>.instance.graph.CheckLine(startPoint, c))
                    continue;

                if (IgSingletonMonoBehaviour<IgGrid>.instance.gridCorners != null && IgSingletonMonoBehaviour<IgGrid>.instance.gridCorners.CheckDirection(IgUtils.To2D(start), IgUtils.To2D(IgSingletonMonoBehaviour<IgGrid>.instance.CalcCellCenter(c))))
                    continue;

                checkPoints.Add(c);
            }

            IgSingletonMonoBehaviour<BrideRia>.instance.graph.SetNodeLockDelegate(lockDelegate);

            // The start cell alone stands for "nothing found", which is why callers compare
            // element 0 with the start.
            if (checkPoints.Count == 0)
                return new IgCoord[] { startPoint };

            return checkPoints.ToArray();
        }

        /// <summary>
        /// Roulette pick of a destination. The weight of each cell is its distance from the boss
        /// divided by how far enemies ahead of that direction lie from the line toward it, so paths
        /// passing close to enemies weigh more. If nothing usable or no enemy exists, it returns
        /// the boss position.
        /// </summary>
        Vector3 FindMovePoint()
        {
            if (boss.destinationPoints == null)
                return boss.position;

            IgCoord[] checkPoints = FindMovePoints(boss.position);

            // remove points in box
            IgZone boxZone = boss.GetSkillCustomZone("Box");
            IgUtils.ArrayRemoveIf(ref checkPoints, (IgCoord obj) => { return boxZone.Check(obj); });
            // Cells within Manhattan distance 3 are dropped only when at least one farther cell
            // exists.
            if (Array.FindIndex(checkPoints, (IgCoord obj) => { return obj.ManhattanDistance(boss.coord) > 3; }) != -1)
            {
                // remove init/current position if other points far away
                IgUtils.ArrayRemoveIf(ref checkPoints, (IgCoord obj) => { return obj.ManhattanDistance(boss.coord) <= 3; });
            }

            if (checkPoints == null || checkPoints.Length == 0 || checkPoints[0] == boss.coord)
                return boss.position;

            float[] metrics = new float[checkPoints.Length];
            IgUnit[] enemies = IgSingletonMonoBehaviour<IgCombat>.instance.FindEnemies(boss);
            if (enemies == null || enemies.Length == 0)
                return boss.position;

            Vector2 bossPos = IgUtils.To2D(boss.position);

            float sumMetric = 0;

            IgMissionDifficulty dif = AiSettings.Instance.Difficulty;
            // The comparer is negated, so this picks the enemy with the largest maxMoveCost, and
            // mapk holds that value.
            int mapk = enemies[IgUtils.ArrayMinIndex(enemies, (IgUnit x, IgUnit y) => -(x.parms.maxMoveCost - y.parms.maxMoveCost))].parms.maxMoveCost;

            for (int i = 0; i < checkPoints.Length; i++)
            {
                Vector2 tvector = IgUtils.To2D(IgSingletonMonoBehaviour<IgGrid>.instance.CalcCellCenter(checkPoints[i])) - bossPos;
                metrics[i] = tvector.magnitude;
                tvector.Normalize();

                float? mind = null;

                for (int j = 0; j < enemies.Length; j++)
                {
                    if (!enemies[j].alive)
                        continue;

                    Vector2 v1 = IgUtils.To2D(enemies[j].position) - bossPos;
                    // md is the enemy's projection on the direction. Enemies more than 0.05 behind
                    // it are ignored.
                    float md = Vector2.Dot(v1, tvector);
                    if (md > -0.05f)
                    {
                        if (!mind.HasValue)
                            mind = 0;

                        // This is the enemy's perpendicular distance to the line, divided by 100.
                        // Above EASY, snipers count half at NORMAL or below, and otherwise the
                        // most mobile enemies count a quarter, which makes paths near them weigh
                        // more.
                        float tmind = (v1 - md * tvector).magnitude / 100;

                        if (dif > IgMissionDifficulty.EASY)
                        {
                            if (dif <= IgMissionDifficulty.NORMAL && enemies[j].parms.clas == IgUnit.Class.Sniper)
                                tmind /= 2;
                            else if (enemies[j].parms.maxMoveCost == mapk)
                                tmind /= 4;
                        }

                        mind += tmind;
                    }
                }

                // coef
                if (mind.HasValue)
                {
                    // Guards the division below against zero. With no enemy ahead, 1000 gives the
                    // cell a very small weight.
                    if (Mathf.Approximately(mind.Value, 0))
                        mind = 0.001f;
                }
                else
                    mind = 1000;

                metrics[i] /= mind.Value;

                sumMetric += metrics[i];
            }

            for (int i = 0; i < checkPoints.Length; i++)
                metrics[i] /= sumMetric;

            // Example: normalized weights 0.5, 0.3 and 0.2 with a roll of 0.6. The running sum is
            // 0.5, then 0.8 ≥ 0.6, so index 1 is picked. Weights under 0.01 are skipped, and if no
            // sum reaches the roll, index 0 is used.
            float criticalSpot = UnityEngine.Random.Range(0f, 1f);
            float sumSpot = 0;
            int bestJ = 0;

            for (int j = 0; j < checkPoints.Length; j++)
            {
                if (metrics[j] < 0.01f)
                    continue;

                sumSpot += metrics[j];

                if (sumSpot >= criticalSpot)
                {
                    bestJ = j;
                    break;
                }
            }

            return IgSingletonMonoBehaviour<IgGrid>.instance.CalcCellCenter(checkPoints[bestJ].id);
        }

        /// <summary>
        /// Returns either the current position if already in the Box, one Box cell reachable
        /// directly (the nearest by Manhattan distance), or an intermediate cell followed by a Box
        /// cell reachable from it. An empty array means no path was found.
        /// </summary>
        Vector3[] FindMovePointsToBox()
        {
            IgZone boxZone = boss.GetSkillCustomZone("Box");
            if (boxZone.Check(boss.coord))
                return new Vector3[] { boss.position };

            IgCoord[] checkPointsBox = IgUtils.ArrayClone(boxZone.cells);
            IgCoord[] checkPoints = FindMovePoints(boss.position);

            int i = 0;

            // Keeps only Box cells that are reachable in a straight line from the boss.
            while (i < checkPointsBox.Length)
            {
                if (!IgUtils.ArrayContains(checkPoints, checkPointsBox[i]))
                {
                    IgUtils.ArrayRemoveAt(ref checkPointsBox, i);
                }
                else
                    i++;
            }

            int goingPointIndex = IgUtils.ArrayMinIndex(checkPointsBox, (x, y) => { return IgCoord.ManhattanDistance(x, boss.coord) - IgCoord.ManhattanDistance(y, boss.coord); });
            if (goingPointIndex >= 0)
                return new Vector3[] { IgSingletonMonoBehaviour<IgGrid>.instance.CalcCellCenter(checkPointsBox[goingPointIndex]) };

            checkPointsBox = IgUtils.ArrayClone(boss.GetSkillCustomZone("Box").cells);

            // Two-step search: the first Box cell whose own reachable set shares a cell with the
            // boss's reachable set wins.
            for (i = 0; i < checkPointsBox.Length; i++)
            {
                IgCoord[] checkPoints2 = FindMovePoints(IgSingletonMonoBehaviour<IgGrid>.instance.CalcCellCenter(checkPointsBox[i]));

                if (checkPoints2 == null || checkPoints2.Length == 0 || checkPoints2[0] == checkPointsBox[i])
                    continue;

                for (int j = 0; j < checkPoints2.Length; j++)
                {
                    int goingPointIndex2 = Array.FindIndex(checkPoints, (obj) => obj == checkPoints2[j]);
                    if (goingPointIndex2 < 0)
                        continue;

                    return new Vector3[] { IgSingletonMonoBehaviour<IgGrid>.instance.CalcCellCenter(checkPoints[goingPointIndex2]), IgSingletonMonoBehaviour<IgGrid>.instance.CalcCellCenter(checkPointsBox[i]) };
                }
            }

            return new Vector3[0];
        }

        /// <summary>
        /// Reports the deduplicated graph nodes of all path points as the boss attack cells.
        /// RemoveBossVert clears them with an empty array.
        /// </summary>
        void SetBossVert()
        {
            int[] cells = new int[0];
            for (int i = 0; i < MovePoints.Length; i++)
                IgUtils.ArrayAppendUnique(ref cells, IgSingletonMonoBehaviour<BrideRia>.instance.graph.FindNodeIndexAt(MovePoints[i]));
            IgSingletonMonoBehaviour<BrideRia>.instance.SetBossAttackCells(cells);
        }

        void RemoveBossVert()
        {
            IgSingletonMonoBehaviour<BrideRia>.instance.SetBossAttackCells(new int[0]);
        }

        /// <summary>
        /// Rebuilds the run highlight zone and switches the primary skill to the Custom zone. From
        /// HARD up the zone is left empty. Below that it holds every cell on the run nodes from the
        /// unit through each path point.
        /// </summary>
        void SetMoveContour()
        {
            IgZone contour = boss.GetSkillCustomZone("w_sam_boss_assault_1");
            contour.Clear();

            boss.parms.primary.raw.zone = IgSkill.Zone.Custom;

            // heavy
            if (AiSettings.Instance.Difficulty >= IgMissionDifficulty.HARD)
                return;

            var runNodes = IgAiTaskSpecialMove.GetRunNodes(Unit.Position, MovePoints[0], panzer_run.targetRadius);
            for (int i = 1; i < MovePoints.Length; i++)
            {
                IgUtils.ArrayAppendUnique(ref runNodes, IgAiTaskSpecialMove.GetRunNodes(MovePoints[i - 1], MovePoints[i], panzer_run.targetRadius));
            }

            for (int i = 0; i < runNodes.Length; i++)
            {
                contour.Add(new IgCoord(IgSingletonMonoBehaviour<IgGrid>.instance.RemapToCellId(IgSingletonMonoBehaviour<BrideRia>.instance.graph.GetNodePosition(runNodes[i].nodeIndex))));
            }
        }

        /// <summary>
        /// Undoes SetMoveContour, with the primary skill zone returning to Single.
        /// </summary>
        void RemoveMoveContour()
        {
            IgZone contour = boss.GetSkillCustomZone("w_sam_boss_assault_1");
            contour.Clear();

            boss.parms.primary.raw.zone = IgSkill.Zone.Single;
        }

        /// <summary>
        /// Handles three events: the boss's death stops the rage particles; the boss entering a
        /// cell during PANZER_RUN crushes an enemy there; damage to a living boss can set an
        /// evolution bonus.
        /// </summary>
        public void OnGameEvent(BrideRiaEvent ev)
        {
            BrideRiaEvent.Death death = ev as BrideRiaEvent.Death;
            if (death != null && death.victim == boss)
            {
                boss.resources.StopParticlesImpl("FX_Rage", 1);
                return;
            }

            BrideRiaEvent.UnitInCell unitInCell = ev as BrideRiaEvent.UnitInCell;
            if (unitInCell != null && unitInCell.unit == boss && bossState == BossState.PANZER_RUN)
            {
                BossInCell(unitInCell.newCell, boss, !testMode);
                return;
            }

            BrideRiaEvent.Damage damage = ev as BrideRiaEvent.Damage;
            if (damage != null && damage.target == boss && boss.alive && eventsToUpgrade != null && eventsToUpgrade.Length >= 2)
            {

                // upgrade if : when boss lost 1st armor OR when boss lost 2nd armor
                if (!eventsToUpgrade[0] && boss.actualArmor >= boss.maxArmor && boss.health < boss.maxHealth)
                {
                    eventsToUpgrade[0] = true;
                    _turnEvolutionBonus = GetEvolutionNextTurnBonus();
                    return;
                }
                else if (!eventsToUpgrade[1] && boss.actualArmor == 0)
                {
                    eventsToUpgrade[1] = true;
                    _turnEvolutionBonus = GetEvolutionNextTurnBonus();
                    return;
                }
            }
        }

        /// <summary>
        /// Turns left until the next level, counted from now. Example at level 0 with _turnCount 1
        /// during the player's turn: 3 - 1 - 1 = 1, so the threshold becomes 3 - 1 = 2, the next AI
        /// turn. In the AI turn while still planning, the result is 2, so the threshold 3 - 2 = 1
        /// fires at this turn's next NONE planning.
        /// </summary>
        private int GetEvolutionNextTurnBonus()
        {
            int collectionupturn = 0;
            for (int i = 0; i <= BossEvolution && i < upgrades.Length; i++)
                collectionupturn += upgrades[i].deltaturn;

            return collectionupturn - _turnCount - (AiSettings.Instance.IsAiTurn && bossState == BossState.NONE ? 0 : 1);
        }

        /// <summary>
        /// Crushes the first living enemy on the given cell. The boss's current special-move (or
        /// follow-path) task is saved, the task queue is cleared for the kill and its effects, and
        /// the saved task is re-added so the run continues.
        /// </summary>
        public static void BossInCell(IgCoord cell, IgUnit boss, bool killEnemies)
        {
            IgUnit[] enemies = IgSingletonMonoBehaviour<IgCombat>.instance.FindEnemies(boss);

            if (enemies == null || enemies.Length == 0)
                return;

            for (int i = 0; i < enemies.Length; i++)
            {
                if (enemies[i].alive && enemies[i].coord == cell && killEnemies)
                {
                    IgTask make_again = boss.taskQueue.FindByType<IgAiTaskSpecialMove>(); //lets find task in array
                    if (make_again == null)
                    {
                        make_again = boss.taskQueue.FindByType<IgAiTaskFollowPath>();
                    }

                    boss.taskQueue.Clear();
                    enemies[i].Kill(IgUnit.DieReason.PanzerRun, true);
                    IgAudioSourceControl.PlayAudioSource(boss.transform, "PanzerKill_sound");
                    enemies[i].CreateBloodSpot(false);
                    enemies[i].BuryDeadBody(boss, true);
                    enemies[i].SetRenderableRecursively(false);

                    if (make_again != null)
                        boss.taskQueue.AddTask(make_again);

                    break;
                }
            }
        }

        /// <summary>
        /// Returns null in test mode or for a null skill. Otherwise it returns a possibly empty
        /// array of living enemies for which CanUseSkill reports 0. Custom_Single skills are
        /// checked against the target's own cell.
        /// </summary>
        IUnit[] FindTargets(IgSkill skill)
        {
            if (testMode)
                return null;

            if (skill == null)
                return null;

            IgUnit.Side enemySide = AiUtils.GetEnemySide(Unit.Side);

            IUnit[] availableTargets = new IUnit[0];
            IUnit[] targets = _units.GetAliveUnitsBySide(enemySide).ToArray();

            for (int i = 0; i < targets.Length; i++)
            {
                IgCoord target_info = ((skill.zone == IgSkill.Zone.Custom_Single) ? targets[i].IgUnit.coord : IgCoord.invalid);

                if (IgSingletonMonoBehaviour<IgCombat>.instance.CanUseSkill(skill, targets[i].IgUnit, target_info) != 0)
                    continue;

                IgUtils.ArrayAppend(ref availableTargets, targets[i]);

            }

            return availableTargets;
        }

        /// <summary>
        /// Above NORMAL, targets with close attacks are narrowed to with a 76-in-100 chance, and
        /// the sniper step is skipped. At NORMAL, or when no close attacker exists, snipers are
        /// narrowed to with a 67-in-100 chance. The final ranking prefers lower armor. Among
        /// equals, unarmored targets rank by lower Hp and armored ones by greater Manhattan
        /// distance from the boss. One of the tied best targets is picked at random.
        /// </summary>
        IUnit FindPriorityTarget(IUnit[] targets)
        {
            IUnit[] availableTargets = IgUtils.ArrayClone(targets);
            if (availableTargets == null || availableTargets.Length == 0)
                return null;

            if (AiSettings.Instance.Difficulty > IgMissionDifficulty.EASY)
            {
                bool f = false;

                if (AiSettings.Instance.Difficulty > IgMissionDifficulty.NORMAL)
                {
                    // check combatclass
                    if (Array.FindIndex(availableTargets, (arg) => { return arg.IgUnit.parms.HasCloseAttack(); }) != -1)
                    {
                        if (UnityEngine.Random.Range(0, 100) <= 75)
                        {
                            IUnit[] slicedArray = IgUtils.ArraySlice(availableTargets, (arg) => { return arg.IgUnit.parms.HasCloseAttack(); });
                            if (slicedArray != null && slicedArray.Length > 0)
                                availableTargets = slicedArray;
                        }

                        f = true;
                    }
                }

                if (!f || AiSettings.Instance.Difficulty <= IgMissionDifficulty.NORMAL)
                {
                    // check combatclass
                    if (Array.FindIndex(availableTargets, (arg) => { return arg.IgUnit.parms.clas == IgUnit.Class.Sniper; }) != -1)
                    {
                        if (UnityEngine.Random.Range(0, 100) <= 66)
                        {
                            IUnit[] slicedArray = IgUtils.ArraySlice(availableTargets, (arg) => { return arg.IgUnit.parms.clas == IgUnit.Class.Sniper; });
                            if (slicedArray != null && slicedArray.Length > 0)
                                availableTargets = slicedArray;
                        }
                    }
                }
            }

            int[] minIndexes = IgUtils.ArrayMinIndexes(availableTargets, (x, y) => { return x.Armor - y.Armor; }, (x, y) => { return x.Armor == 0 ? x.Hp - y.Hp : (y.Coord.ManhattanDistance(boss.coord) - x.Coord.ManhattanDistance(boss.coord)); });
            int goalIndex = UnityEngine.Random.Range(0, minIndexes.Length);

            return availableTargets[minIndexes[goalIndex]];
        }

        /// <summary>
        /// Queues face, raise weapon, primary attack, face and lower weapon, and returns the first
        /// step. It returns null when no target exists, so callers can fall back.
        /// </summary>
        IAiAction RandomGunAction()
        {
            IUnit[] targets = FindTargets(boss.parms.primary);
            if (targets == null || targets.Length == 0)
                return null;

            IUnit goalTarget = FindPriorityTarget(targets);

            if (needActions == null)
                needActions = new Queue<IAiAction>();

            needActions.Enqueue(new LookAtAction(Unit, boxAngleDown));
            needActions.Enqueue(new PlayAnimationAction(Unit, wpnsUp, 0.1f));
            needActions.Enqueue(new AttackTargetAction(Unit, goalTarget, IgSkill.Type.Primary));
            needActions.Enqueue(new LookAtAction(Unit, boxAngleUp));
            needActions.Enqueue(new PlayAnimationAction(Unit, wpnsDown, 0.1f));

            return needActions.Dequeue();
        }

        public static bool FindBestWall(Vector3 pos, float bestAngle, out float bestDirection, bool useauto = true)
        {
            return FindBestWall(IgSingletonMonoBehaviour<IgGrid>.instance.RemapToCoord(pos), bestAngle, out bestDirection, useauto);
        }

        /// <summary>
        /// Looks at the four sides of the cell that have no graph neighbour, no visibility node and
        /// a tall fence. With useauto, the first such wall is taken, and later ones replace it only
        /// if their yaw is closer to bestAngle. If no wall is found, bestDirection stays equal to
        /// bestAngle.
        /// </summary>
        public static bool FindBestWall(IgCoord cell, float bestAngle, out float bestDirection, bool useauto = true)
        {
            IgGraph.Node n = IgSingletonMonoBehaviour<BrideRia>.instance.graph[IgSingletonMonoBehaviour<BrideRia>.instance.graph.FindNodeIndexAt(cell)];
            Vector3 bossposition = IgSingletonMonoBehaviour<IgGrid>.instance.CalcCellCenter(cell);

            bestDirection = bestAngle;
            bool foundWallDir = false;

            for (int i = 0; i < 4; i++)
            {
                int nb = n.Neighbour((IgSide)i);
                if (nb != -1)
                    continue;

                IgCoord neighboorCoord = cell.NeighbourCoord((IgSide)i);

                int nv = IgSingletonMonoBehaviour<BrideRia>.instance.visibility.FindNodeIndexAt(neighboorCoord);
                if (nv != -1)
                    continue;

                IgGrid.Fence f = IgSingletonMonoBehaviour<IgGrid>.instance.FindFenceData(cell, neighboorCoord);
                if (f == null || !f.tall)
                    continue;

                Vector3 pos = IgSingletonMonoBehaviour<IgGrid>.instance.CalcCellCenter(neighboorCoord);
                float yaw = IgMath.DirectionToYaw(pos - bossposition);

                if ((!foundWallDir && useauto) || Mathf.Abs(IgMath.AngleDiff(bestAngle, yaw)) < Mathf.Abs(IgMath.AngleDiff(bestAngle, bestDirection)))
                {
                    foundWallDir = true;
                    bestDirection = yaw;
                }
            }

            return foundWallDir;
        }

        /// <summary>
        /// Enqueues the steps without dequeuing. With a wall, the boss faces a point 5 units along
        /// that yaw and plays one of two idle animations at random. Otherwise it plays the
        /// evolution animation. Either way, it ends by using SecondaryB on itself.
        /// </summary>
        void AddAngerHealthAction(bool foundDirection, float bestDirection, Vector3 point)
        {
            if (needActions == null)
                needActions = new Queue<IAiAction>();

            string animation = String.Empty;
            if (foundDirection)
            {
                needActions.Enqueue(new LookAtAction(Unit, point + IgMath.YawToDirection(bestDirection) * 5));
                animation = (UnityEngine.Random.Range(0, 2) == 0 ? "special_idle_1" : "special_idle_2");
            }
            else
                animation = evol;

            needActions.Enqueue(new PlayAnimationAction(Unit, animation, 0.1f));
            needActions.Enqueue(_actionFactory.CreateAttackTargetAction(Unit, Unit, IgSkill.Type.SecondaryB));
        }

        /// <summary>
        /// Level i+1 fires only when _turnCount equals the cumulative threshold minus the bonus and
        /// the boss is exactly at level i, so at most one level is gained per call. BossEvolution
        /// rises at once, and the animation, FX, skill use and wait are queued.
        /// </summary>
        IAiAction BossEvolutionAction()
        {
            IgSkill ug = null;
            if (needActions == null)
                needActions = new Queue<IAiAction>();

            int collectionupturn = 0;
            for (int i = 0; i < upgrades.Length; i++)
            {
                collectionupturn += upgrades[i].deltaturn;

                //lets check if its good for increase upgrade
                if (collectionupturn - _turnEvolutionBonus == _turnCount && BossEvolution == i)
                {
                    Debug.Log("Boss Evolution: " + (i + 1).ToString() + " on turn " + _turnCount.ToString());
                    BossEvolution++;

                    ug = IgSkill.CreateSkill(IgSingletonClassic<IgDatabase>.instance.FindSkill(upgrades[i].skill), IgSkill.Type.Other, null, boss);
                    IgUnitParams.UpdateSkill(ug, null, null);

                    IgAudioSourceControl.PlayAudioSource(Unit.IgUnit.gameObject.transform, "Upgrade_sound");

                    needActions.Enqueue(new PlayAnimationAction(Unit, evol, 0.2f));
                    needActions.Enqueue(new SamBossEvolutionFxAction(Unit, upgrades[i], i + 1));
	            	needActions.Enqueue(new UseSkillAction(Unit, ug));
                    needActions.Enqueue(new WaitAction(Unit, 2));

                    return needActions.Dequeue();
                }
            }

            return null;
        }

        /// <summary>
        /// Sets the pulsation on the boss's skinned mesh material, with 0 for a null upgrade. A
        /// non-null upgrade also plays or stops the hair mixin according to hairUp.
        /// </summary>
        public static void BossEvolutionFx(IUnit unit, Upgrade upgrade)
        {
            SkinnedMeshRenderer childmesh = unit.IgUnit.GetComponentInChildren<SkinnedMeshRenderer>();
            if (childmesh != null)
            {
                float pulsationStrength = (upgrade != null ? upgrade.pulsationStrength : 0);
                childmesh.material.SetFloat("_Strength", pulsationStrength);
            }
            else
            {
                Debug.LogWarning("SamBossAssaultAi.SamBossAssaultAi() : can't find SkinnedMeshRenderer");
            }

            if (upgrade != null)
            {
                if (upgrade.hairUp)
                    unit.IgUnit.animator.PlayMixin("plait", "Hair_M", 1.0f,WrapMode.ClampForever);
                else
                    unit.IgUnit.animator.StopMixin("plait");
            }
        }

        /// <summary>
        /// Logs a warning for every destination cell where FindBestWall finds no wall.
        /// </summary>
        private void CheckDestinationPoints()
        {
            IgCoord[] cells = boss.destinationPoints.zone.cells;
            foreach (IgCoord c in cells)
            {
                float dir;
                if (!SamBossAssaultAi.FindBestWall(c, 0, out dir, true))
                    Debug.LogWarning(String.Format("No wall cell at {0}x{1}", c.row, c.col));
            }
        }
    }
}
