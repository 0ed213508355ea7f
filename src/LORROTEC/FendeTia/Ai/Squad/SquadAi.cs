/*
 * Keeps a named group of unit AIs and re-plans their roles on each Update. It first drops dead
 * members, then pools the targets all members perceive. If there are targets, members get attack
 * roles. Otherwise, if a route exists, they get patrol leader and follower roles along it, and if
 * not their roles are cleared. Init, or OnDeserialized after a load, must run before AddRange,
 * Update or GetNextAction, since those use the logger or action factory it sets. The leader field
 * is shared by patrol assignment, AddUnit and RemoveUnit. GetNextAction only works for the
 * one-time action squad, merging members' pending actions.
 */
namespace LORROTEC.FendeTia.Ai.Squad {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Actions;
    using LORROTEC.FendeTia.AI;
    using LORROTEC.FendeTia.AI.Units;
    using UnityEngine;
    using Units;
    using Units.Roles;

    [SaveGameSerialize]
    public class SquadAi : ISquad {
        /// <summary>
        /// Not saved with the squad. The last entry is the one-time action squad name that
        /// GetNextAction checks.
        /// </summary>
        [DoNotSerialize]
        public static readonly string[] SquadNames =
        {
            "Alpha", "Bravo", "Charlie", "Delta", "Echo", "Foxtrot", "Golf", "Hotel", "India", "Juliet", "Kilo", "Lima",
            "Mike", "November", "Oscar", "Papa", "Quebec", "Romeo", "Sierra", "Tango", "Uniform", "Victor", "Whiskey",
            "X-ray", "Yankee", "Zulu", "Turretes", SquadAiCollection.OneTimeActionSquadName
        };

        /// <summary>
        /// The order of this list decides which member FirstOrDefault picks as patrol leader.
        /// </summary>
        [Serialize] private readonly List<IUnitAi> _units = new List<IUnitAi>();

        /// <summary>
        /// Rebuilt by every GatherTargets call with the units whose perception reported changed
        /// targets. AssignTargetsByPriority reads it when no single unit is given.
        /// </summary>
        [DoNotSerialize] private readonly List<IUnit> updateTargets = new List<IUnit>();

        [DoNotSerialize] private ILogger _logger;

        [DoNotSerialize] private ActionFactory _actionFactory;

        /// <summary>
        /// When this is null and no targets are known, Update clears every member's role instead of
        /// patrolling.
        /// </summary>
        [Serialize] private IgPatrolRoute _route;

        /// <summary>
        /// A null leader makes the next patrol update choose a leader and hand out fresh patrol
        /// roles.
        /// </summary>
        [Serialize] private IUnitAi _leader;

        public SquadAi() {}

        public SquadAi(string name) {
            Name = name;
        }

        [Serialize]
        public string Name { get; private set; }

        public IEnumerable<IUnitAi> Units {
            get { return _units; }
        }

        public void Init(Services.IServiceLocator locator) {
            _logger = locator.FindService<ILogger>();
            _actionFactory = locator.FindService<ActionFactory>();
            // The route is null when no route object carries this squad's name.
            SetRoute(locator.FindService<ISquadRouteProvider>().FindRouteForSquad(Name));
        }

        /// <summary>
        /// Unlike Init, this keeps the saved route and leader instead of looking the route up
        /// again.
        /// </summary>
        public void OnDeserialized(Services.IServiceLocator locator) {
            _logger = locator.FindService<ILogger>();
            _actionFactory = locator.FindService<ActionFactory>();
        }

        public void SetRoute(IgPatrolRoute route) {
            _route = route;
            _leader = null;
        }

        /// <summary>
        /// Adding a member twice throws. A unit that joins while a leader exists follows that
        /// leader at once; otherwise its role is left unchanged until roles are next assigned.
        /// </summary>
        public void AddUnit(IUnitAi unitAi) {
            if (_units.Contains(unitAi)) {
                throw new AiException("Unit #" + unitAi.Unit.Id + " already added to squad " + Name);
            }
            _units.Add(unitAi);
            unitAi.Squad = this;
            if (_leader != null) {
                unitAi.Role = new PatrolMemberRole(_leader.Unit);
            }
        }

        public void RemoveUnit(IUnitAi unitAi) {
            _units.Remove(unitAi);
            // The unit's Squad is cleared even when it was not in the list.
            unitAi.Squad = null;
            if (_leader == unitAi) {
                _leader = null;
            }
        }

        public void AddRange(IEnumerable<IUnitAi> units) {
            foreach (IUnitAi unitAi in units) {
                AddUnit(unitAi);
            }
            // The sequence is enumerated twice, once in the loop and once by Count().
            _logger.Debug(units.Count() + " units added to squad " + Name);
        }

        public void Update(IUnit lastUnit) {
            // Dead units are removed first, so they neither add targets nor get roles.
            RemoveDead();

            if (!_units.Any()) {
                return;
            }

            IEnumerable<IUnit> targets = GatherTargets();

            if (targets.Any()) {

                // With targets present, only a leader in dummy mode is kept.
                if ((_leader != null) && (_leader.Unit.DummyMode == false)) {
                    _leader = null;
                }
                if ((_leader != null) && (_leader.Unit.IsDead)) {
                    // If that dummy-mode leader has died, the dummy-mode members are regrouped
                    // under a new dummy leader. Attack assignment skips dummy-mode units, so they
                    // keep patrolling.
                    AssignPatrolRolesForDummies();
                }
                AssignTargetsByPriority(targets, lastUnit);
            }
            else if (_route != null) {
                DoPatrol();
            }
            else {
                RemoveRoles();
            }
        }

        private void RemoveRoles() {
            foreach (IUnitAi unitAi in Units) {
                unitAi.Role = null;
            }
        }

        /// <summary>
        ///     do not process patrol, if targets presents
        /// </summary>
        private void DoPatrol() {
            // Existing patrol roles stay as they are unless the leader is missing, dead, panicking
            // or in dummy mode.
            if ((_leader == null) || _leader.Unit.IsDead || _leader.Unit.IsInPanic() || _leader.Unit.DummyMode) {
                AssignPatrolRoles();
            }
        }

        private void AssignPatrolRoles() {
            // The first member in dummy mode leads; if there is none, the first member not in
            // panic leads. For example, with members [A panicking, B, C] and none in dummy mode, B
            // leads and A and C follow B. If no leader is found, no roles change.
            _leader = Units.FirstOrDefault(u => u.Unit.DummyMode);
            if (_leader == null) {
                _leader = Units.FirstOrDefault(u => !u.Unit.IsInPanic());
            }
            if (_leader == null) {
                return;
            }
            _leader.Role = new PatrolLeaderRole(this, _route);
            foreach (IUnitAi unitAi in Units.Where(u => u != _leader)) {
                unitAi.Role = new PatrolMemberRole(_leader.Unit);
            }
        }

        private void AssignPatrolRolesForDummies() {
            _leader = Units.FirstOrDefault(u => u.Unit.DummyMode);
            if (_leader == null) {
                _leader = Units.FirstOrDefault(u => !u.Unit.IsInPanic());
            }
            // Proceeds only when the chosen leader is in dummy mode. Only dummy-mode members
            // become its followers, and the other members keep their roles.
            if ((_leader == null) || (_leader.Unit.DummyMode == false)) {
                return;
            }
            _leader.Role = new PatrolLeaderRole(this, _route);
            foreach (IUnitAi unitAi in Units.Where(u => (u != _leader) && (u.Unit.DummyMode))) {
                unitAi.Role = new PatrolMemberRole(_leader.Unit);
            }
        }

        /// <summary>
        /// Members in dummy mode or with destination points keep their roles. Every other member
        /// gets an attack role on its nearest target with no fire point, unless it already attacks
        /// that same target.
        /// </summary>
        private void AssignTargets(IEnumerable<IUnit> targets) {
            foreach (IUnitAi unitAi in Units) {
                if (unitAi.Unit.DummyMode) {
                    continue;
                }
                if (unitAi.Unit.DestinationPoints != null) {
                    continue;
                }
                IUnit nearest = AiUtils.SelectNearest(unitAi.Unit, targets);
                var attackRole = unitAi.Role as AttackRole;
                if ((attackRole == null) || (attackRole.Target != nearest)) {
                    unitAi.Role = new AttackRole(nearest, IgCoord.invalid);
                }
            }
        }

        private void AssignTargetsByPriority(IEnumerable<IUnit> targets, IUnit lastUnit) {
            foreach (IUnitAi unitAi in Units) {
                IUnitAi unit = unitAi;
                // A non-null lastUnit limits the pass to that one unit.
                if (lastUnit != null && unit.Unit != lastUnit) {
                    continue;
                }
                if (unitAi.Unit.DummyMode) {
                    continue;
                }
                if (unitAi.Unit.DestinationPoints != null) {
                    continue;
                }

                IgCoord coord;
                IUnit nearest;
                // For the whole squad, the flag is true only for units listed in updateTargets by
                // the preceding GatherTargets call. For a single lastUnit it is always true.
                if (lastUnit == null) {
                    nearest = unitAi.Perception.GetPriorityKnownTarget(out coord, targets,
                        unit.Unit == lastUnit || updateTargets.Find(obj => obj == unit.Unit) != null);
                }
                else {
                    nearest = unitAi.Perception.GetPriorityKnownTarget(out coord, targets, true);
                }
                var attackRole = unitAi.Role as AttackRole;
                // The role is replaced only when the target or fire point changed, so an unchanged
                // choice keeps the same role object.
                if ((attackRole == null) || (attackRole.Target != nearest) || (coord != attackRole.Firepoint)) {
                    unitAi.Role = new AttackRole(nearest, coord);
                }
            }
        }

        /// <summary>
        /// Builds the union of all members' known targets without duplicates. A unit is listed in
        /// updateTargets if TargetsChanged is true either before or after GetKnownTargets is
        /// called.
        /// </summary>
        public IEnumerable<IUnit> GatherTargets() {
            updateTargets.Clear();
            var targets = new List<IUnit>();
            foreach (IUnitAi unitAi in Units) {
                bool haveNewT = false;
                if (unitAi.Perception.TargetsChanged) {
                    updateTargets.Add(unitAi.Unit);
                    haveNewT = true;
                }
                foreach (IUnit target in unitAi.Perception.GetKnownTargets()) {
                    if (!targets.Contains(target)) {
                        targets.Add(target);
                    }
                }
                if (!haveNewT && unitAi.Perception.TargetsChanged) {
                    updateTargets.Add(unitAi.Unit);
                }
            }
            // Targets in smoke are dropped unless every target is in smoke. For example, [A in
            // smoke, B] becomes [B], while [A in smoke] stays [A].
            List<IUnit> targetsOutOfSmoke = targets.Where(t => t.IsInSmoke() == false).ToList();
            if (targetsOutOfSmoke.Count > 0) {
                targets = targetsOutOfSmoke;
            }
            return targets;
        }

        private void RemoveDead() {
            // Squad is cleared on dead units before they are removed, so they do not keep pointing
            // at this squad.
            foreach (IUnitAi unitAi in _units) {
                if (unitAi.Unit.IsDead) {
                    unitAi.Squad = null;
                }
            }
            int count = _units.RemoveAll(u => u.Unit.IsDead);
            if (count > 0) {
                _logger.Debug(count + " dead units removed from squad " + Name);
            }
        }

        public IAiAction GetNextAction() {
            // Every other squad always returns null.
            if (Name != SquadAiCollection.OneTimeActionSquadName) {
                return null;
            }

            IAiAction[] actions = null;

            foreach (IUnitAi unitAi in Units) {
                IAiAction action = unitAi.GetNextAction();
                if (action == null) {
                    continue;
                }
                IgUtils.ArrayAppend(ref actions, action);
            }
            if (actions == null) {
                return null;
            }

            // A single action activates its unit and is returned as it is.
            if (actions.Length == 1) {
                actions[0].Unit.Activate();
                return actions[0];
            }
            // With several actions, the active ally is cleared. Unless turbo mode is on, the
            // camera looks at their average position; for example, units at (0,0,0) and (2,0,4)
            // give (1,0,2).
            IgCombat.i.activeAlly = null;

            var center = new Vector3();
            foreach (IAiAction action in actions) {
                center += action.Unit.Position;
            }
            center *= 1f / actions.Length;
            if (!IgCombat.i.turboMode) {
                IgCamera.instance.StopThreads().AddThread(new IgCameraLookAt(center), new IgCameraUserControl());
            }

            return _actionFactory.CreateGroupAction(actions);
        }
    }
}
