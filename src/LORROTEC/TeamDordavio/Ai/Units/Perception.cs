/*
 * Tracks, for one AI unit, which enemies it knows about, which spots it treats as suspicious and
 * which beacon is near, and chooses which known enemy to attack. Update feeds this state from the
 * attack and drop-object registries, and OnNewTurn ages targets and points by counters and drops
 * the expired ones. GetPriorityKnownTarget narrows targets by smoke and by the cells they can be
 * attacked from, scores each pair in CalculatePriority and picks one in CheckPriority by
 * difficulty-dependent ranking, caching the choice in lastTarget and lastFirepos. Unit must be set
 * once and Init called before other members touch _unit or the services.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LORROTEC;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units.Roles;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units
{
	[SaveGameSerialize]
	public class Perception : IInitializableService, IServiceCreator, IPerception
	{
		/// <summary>
		/// Filled by CalculatePriority: cn is the number of damaged units left after filtering, hp
		/// their summed health, ap and ar are copied from the target's ap and actualArmor, and
		/// steps comes from the attack cell.
		/// </summary>
		private struct AttackPriority
		{
			public IgCoord coord;
			public IgUnit target;
			public int cn;
			public int ap;
			public int hp;
			public int ar;
			public int steps;
		}

		/// <summary>
		/// TurnCounter is reset to TurnsToForget on each sighting, decremented every turn and the
		/// entry removed once it drops below zero; LastCoord lets CheckTargetsChanged notice
		/// movement.
		/// </summary>
		[SaveGameSerialize]
		class Target
		{
			[Serialize]
			public LORROTEC.FendeTia.AI.Units.IUnit Unit { get; set; }
			[Serialize]
			public IgCoord LastCoord = IgCoord.invalid;
			[Serialize]
			public int TurnCounter { get; set; }
		}

		/// <summary>
		/// TurnCounter only counts down on turns the unit ends within SuspiciousPointDistance, so a
		/// point never approached is kept indefinitely; starting at 2 it is removed after the third
		/// such turn (2, 1, 0, -1).
		/// </summary>
		[SaveGameSerialize]
		class SuspiciousPoint
		{
			[Serialize]
			public Vector3 Pos { get; set; }
			[Serialize]
			public int TurnCounter { get; set; }
		}

		[DoNotSerialize]
		public static readonly float SuspiciousPointDistance = 5;
		[DoNotSerialize]
		public static readonly float BeaconDistance = 20.0f;

		[Serialize]
		List<Target> _targets = new List<Target>();
		[Serialize]
		List<SuspiciousPoint> _suspiciousPoints = new List<SuspiciousPoint>();

		[Serialize]
		LORROTEC.FendeTia.AI.Units.IUnit _unit;
		[Serialize]
		Vector3? _beacon;

		[DoNotSerialize]
		IUnitCollection _units;
		[DoNotSerialize]
		IAttackRegistry _attackRegistry;
		[DoNotSerialize]
		IDropObjectRegistry _dropObjectRegistry;
		[DoNotSerialize]
		LORROTEC.FendeTia.AI.Units.IUnit lastTarget = null;
		[DoNotSerialize]
		IgCoord lastFirepos = IgCoord.invalid;

		[DoNotSerialize]
		public event Action<LORROTEC.FendeTia.AI.Units.IUnit> NewEnemySpotted;

		/// <summary>
		/// Write-once: a second assignment throws, keeping this perception bound to a single unit.
		/// </summary>
		[DoNotSerialize]
		public LORROTEC.FendeTia.AI.Units.IUnit Unit
		{
			set
			{
				if (_unit != null)
				{
					throw new AiException("Perception already initialized!");
				}
				_unit = value;
			}
		}

		/// <summary>
		/// With 2, a target not seen again is counted 2, 1, 0 and removed on the third OnNewTurn;
		/// HARD and above keep it one turn longer.
		/// </summary>
		static int TurnsToForget { get { return AiSettings.Instance.Difficulty < IgMissionDifficulty.HARD ? 2 : 3; } }

		public void Init(IServiceLocator locator)
		{
			_units = locator.FindService<IUnitCollection>();
			_attackRegistry = locator.FindService<IAttackRegistry>();
			_dropObjectRegistry = locator.FindService<IDropObjectRegistry>();
			// Starts true so the first consumer recomputes rather than trusting an empty cache.
			TargetsChanged = true;
		}

		public bool HasAnyTarget()
		{
			return _targets.Any();
		}

		/// <summary>
		/// Returns a snapshot list and, as a side effect, refreshes TargetsChanged.
		/// </summary>
		public IEnumerable<LORROTEC.FendeTia.AI.Units.IUnit> GetKnownTargets()
		{
			CheckTargetsChanged();
			return _targets.Select(t => t.Unit).ToList();
		}

		[DoNotSerialize]
		public bool TargetsChanged
		{
			get;
			set;
		}

		/// <summary>
		/// Resets the flag before scanning, so a true value set by OnNewTurn or RemoveOldTargets is
		/// overwritten by any GetKnownTargets call and survives only if some target moved since the
		/// last check.
		/// </summary>
		void CheckTargetsChanged() 
		{
			TargetsChanged = false;
			foreach (var target in _targets)
			{
				if (target.LastCoord != target.Unit.Coord) 
				{
					TargetsChanged = true;
					target.LastCoord = target.Unit.Coord;
				}
			}
		}

		public LORROTEC.FendeTia.AI.Units.IUnit GetNearestKnownTarget(out IgCoord inval)
		{
			return GetNearestTargetFrom(out inval, GetKnownTargets());
		}

		/// <summary>
		/// Prefers targets not hidden by smoke and falls back to all of them; inval is always
		/// IgCoord.invalid here, so callers that fall back to this method get no fire position.
		/// </summary>
		public LORROTEC.FendeTia.AI.Units.IUnit GetNearestTargetFrom(out IgCoord inval, IEnumerable<LORROTEC.FendeTia.AI.Units.IUnit> targs)
		{
			inval = IgCoord.invalid;
			if (targs == null || targs.Count() == 0)
			{
				return null;
			}
			var visibleTargets = FindVisibleUnits (targs);
			if (visibleTargets.Count() > 0) 
			{
				return AiUtils.SelectNearest(_unit, visibleTargets);
			}
			return AiUtils.SelectNearest(_unit, targs);
		}

		/// <summary>
		/// A unit that ignores smoke gets the input sequence back unchanged; otherwise a
		/// materialized list without smoked units.
		/// </summary>
		public IEnumerable<LORROTEC.FendeTia.AI.Units.IUnit> FindVisibleUnits(IEnumerable<LORROTEC.FendeTia.AI.Units.IUnit> allTargets) 
		{
			if (_unit.IgnoreSmoke()) {
				return allTargets;
			}
			return allTargets.Where (t => !t.IsInSmoke ()).ToList ();
		}

		public LORROTEC.FendeTia.AI.Units.IUnit GetPriorityKnownTarget(out IgCoord firepos, IEnumerable<LORROTEC.FendeTia.AI.Units.IUnit> targets)
		{
			return GetPriorityKnownTarget (out firepos, targets, true);
		}

		/// <summary>
		/// Reuses the cached choice when wasChanged is false and that target is alive and in game;
		/// each fallback branch below uses nearest-target selection and so yields an invalid
		/// firepos.
		/// </summary>
		public LORROTEC.FendeTia.AI.Units.IUnit GetPriorityKnownTarget(out IgCoord firepos, IEnumerable<LORROTEC.FendeTia.AI.Units.IUnit> targets, bool wasChanged)
		{
			if (targets == null || targets.Count() == 0)
			{
				firepos = IgCoord.invalid;
				lastFirepos = IgCoord.invalid;
				lastTarget = null;
				return null;
			}

			if (!wasChanged && lastTarget != null && !lastTarget.IsDead && lastTarget.IgUnit.UnitInGame) 
			{
				firepos = lastFirepos;
				return lastTarget;
			}

			if (_unit.IgUnit.parms.primary == null) 
			{
				lastTarget = GetNearestTargetFrom (out firepos, targets);
				lastFirepos = firepos;
				return lastTarget;
			}

			var visibleTargets = FindVisibleUnits(targets).ToArray ();
			if (visibleTargets == null || visibleTargets.Length == 0) 
			{
				lastTarget = GetNearestTargetFrom (out firepos, targets);
				lastFirepos = firepos;
				return lastTarget;
			} else 
			{
				targets = visibleTargets;
			}

			var attackCells = BrideRia.instance.BuildCanAttackTargets (_unit.IgUnit,false);

			if (attackCells == null || attackCells.Length == 0) 
			{
				lastTarget = GetNearestTargetFrom (out firepos, targets);
				lastFirepos = firepos;
				return lastTarget;
			}

			// i only advances when a cell is kept, because removing the cell at i shifts the next
			// one into that slot.
			for (int i = 0; i < attackCells.Length; ) 
			{
				// Drops targets of this cell that are not in the visible set, so only visible
				// targets are scored.
				IgUtils.ArrayRemoveIf(ref attackCells[i].targets, obj => !targets.Any(arg => arg.IgUnit == obj));

				if (attackCells[i].targets != null && attackCells[i].targets.Length > 0) 
				{
					i++;
				} else //if there are no more favorite targets in the cell, delete it.
				{
					IgUtils.ArrayRemoveAt(ref attackCells, i);
				}
			}

			if (attackCells == null || attackCells.Length == 0)  //then all of the cells was removed
			{
				lastTarget = GetNearestTargetFrom (out firepos, targets);
				lastFirepos = firepos;
				return lastTarget;
			}

			// Starts null and grows per cell, flattening every cell's per-target priorities into
			// one array.
			AttackPriority[] attackPriority = null;

			for(int i = 0; i < attackCells.Length; i++)
			{
				IgUtils.ArrayAppend(ref attackPriority, CalculatePriority(attackCells[i]));
			}

			lastTarget = CheckPriority(attackPriority, out firepos);
			lastFirepos = firepos;
			return lastTarget;
		}

		/// <summary>
		/// Considers only an attack from the unit's current coordinate and returns null instead of
		/// falling back; it neither reads nor updates the lastTarget cache.
		/// </summary>
		public LORROTEC.FendeTia.AI.Units.IUnit GetPriorityKnownTarget()
		{
			if (!HasAnyTarget()) 
			{
				return null;
			}

			if (_unit.IgUnit.parms.primary == null) 
			{
				return null;
			}
			var targets = GetKnownTargets().ToArray ();
			var visibleTargets = FindVisibleUnits(targets).ToArray ();
			if (visibleTargets == null || visibleTargets.Length == 0) 
			{
				return null;
			} else 
			{
				targets = visibleTargets;
			}

			var cell = new BrideRia.AttackCell()
			{
				targets = BrideRia.instance.CheckAttackTargetsFrom (_unit.IgUnit, _unit.IgUnit.parms.primary, _unit.Coord, IgCombat.instance.FindEnemies (_unit.IgUnit), false),
				cellnumber = BrideRia.instance.graph.FindNodeIndexAt(_unit.Coord)
			};
			IgUtils.ArrayRemoveIf(ref cell.targets, obj => !targets.Any(arg => arg.IgUnit == obj));

			if (cell.targets == null || cell.targets.Length == 0) 
			{
				return null;
			}

			var attackPriority = CalculatePriority (cell);
			IgCoord point;

			// The fire position is discarded; only the chosen unit is returned.
			return CheckPriority (attackPriority, out point);
		}
		/// <summary>
		/// Builds one entry per target in the cell, all sharing the cell's endPoint and steps.
		/// </summary>
		private AttackPriority[] CalculatePriority (BrideRia.AttackCell ac)
		{
			var result = new AttackPriority[ac.targets.Length];
			for (var i = 0; i < result.Length; i++) 
			{
				result [i].coord = ac.endPoint;
				var sk = _unit.IgUnit.parms.primary;
				// Calculate the attack hp/damage

				// we not compare with dummy targets, we just see what unit will be damaged in the end of attack
				var units = IgCombat.instance.FindDamageUnitsRecursively (sk, ac.targets [i], sk.useOnSelf ? _unit.Coord : ac.targets [i].coord, result[i].coord, true); 
				// Counts only units outside the AI team that are in game and not hidden; if the
				// hit would reach two such enemies with 30 and 50 health plus an AI ally, cn is 2
				// and hp is 80.
				IgUtils.ArrayRemoveIf(ref units, obj => obj.side == AiSettings.Instance.AiTeam || !obj.UnitInGame || obj.IsHidden());

				result [i].cn = units.Length;
				result [i].target = ac.targets [i];
				result [i].ap = ac.targets [i].ap;
				result [i].hp = 0;
				result [i].ar = ac.targets [i].actualArmor;
				result [i].steps = ac.steps;
				for (var j = 0; j < units.Length; j++) 
				{
					result [i].hp += units [j].health;
				}
			}
			return result;
		}

		/// <summary>
		/// Each difficulty band ranks the entries by a list of comparisons and then picks randomly
		/// among the indexes returned; a comparison written x minus y favours the lower value, y
		/// minus x the higher.
		/// </summary>
		private LORROTEC.FendeTia.AI.Units.IUnit CheckPriority(AttackPriority[] attackPriority, out IgCoord firepos)
		{
			var aiD = AiSettings.Instance.Difficulty;
			// Easy favours the lowest ap, then the fewest steps.
			if (aiD <= IgMissionDifficulty.EASY)
			{
				var minIndexes = attackPriority.ArrayMinIndexes (new Comparison<AttackPriority>[] 
					{
						(x, y) => (x.ap - y.ap),
						(x, y) => (x.steps - y.steps), 
					});
				// Unity's integer Random.Range excludes its maximum, so any returned index can be
				// chosen with equal chance.
				int fr = minIndexes [UnityEngine.Random.Range (0, minIndexes.Length)];
				firepos = attackPriority [fr].coord;
				return _units.GetUnitByIgUnit (attackPriority [fr].target);

			} else if (aiD <= IgMissionDifficulty.NORMAL)
			{
				// Normal puts lowest armor ahead of ap and steps.
				var minIndexes = attackPriority.ArrayMinIndexes (new  Comparison<AttackPriority>[] 
					{
						(x, y) => (x.ar - y.ar), 
						(x, y) => (x.ap - y.ap),
						(x, y) => (x.steps - y.steps), 
					});
				int fr = minIndexes[UnityEngine.Random.Range (0, minIndexes.Length)];
				firepos = attackPriority [fr].coord;
				return _units.GetUnitByIgUnit (attackPriority [fr].target);
			} else
			{
				var ignoreArmor = _unit.IgUnit.parms.primary != null? _unit.IgUnit.parms.primary.ignore_armor : false;
				int[] minIndexes = null;
				if (ignoreArmor) 
				{
					// With ignore_armor, armor is left out: most damaged units first, then lowest
					// total health, ap and steps.
					minIndexes = attackPriority.ArrayMinIndexes(new Comparison<AttackPriority>[] 
						{
							(x, y) => (y.cn - x.cn),
							(x, y) => (x.hp - y.hp),
							(x, y) => (x.ap - y.ap),
							(x, y) => (x.steps - y.steps)
						});
				} else 
				{
					minIndexes = attackPriority.ArrayMinIndexes(new Comparison<AttackPriority>[] 
						{
							(x, y) => (x.ar != 0 && y.ar != 0)? 0 : (x.ar - y.ar),
							(x, y) => (y.cn - x.cn), 
							(x, y) => (x.ar - y.ar),
							(x, y) => (x.hp - y.hp),
							(x, y) => (x.ap - y.ap),
							(x, y) => (x.steps - y.steps)
						});
				}
				int fr = minIndexes[UnityEngine.Random.Range (0, minIndexes.Length)];
				firepos = attackPriority [fr].coord;
				return _units.GetUnitByIgUnit (attackPriority [fr].target);
			}
		}
		public IEnumerable<Vector3> GetSuspiciousPoints()
		{
			return _suspiciousPoints.Select(p => p.Pos);
		}

		public bool HasAnySuspiciousPoint()
		{
			return _suspiciousPoints.Any();
		}

		/// <summary>
		/// turnToForget becomes the point's starting counter; see SuspiciousPoint for how it counts
		/// down.
		/// </summary>
		public void AddSuspiciousPoint(Vector3 point, int turnToForget)
		{
			_suspiciousPoints.Add(new SuspiciousPoint{ Pos = point, TurnCounter = turnToForget });
		}

		public Vector3 GetNearestSuspiciousPoint()
		{
			return AiUtils.SelectNearest(_unit, _suspiciousPoints.Select(s => s.Pos));
		}

		/// <summary>
		/// Nullable Value throws when no beacon is set, so check HasBeacon first.
		/// </summary>
		public Vector3 GetBeacon()
		{
			return _beacon.Value;
		}

		public bool HasBeacon()
		{
			return _beacon.HasValue;
		}

		/// <summary>
		/// False when there is no beacon, it lies in smoke or the unit is immune; otherwise true if
		/// the flattened distance is within either visibility or audibility range.
		/// </summary>
		public bool IsControlledByBeacon()
		{
			if (!HasBeacon())
			{
				return false;
			}
			var beaconPos = GetBeacon();
			if (AiUtils.IsInSmoke(beaconPos))
			{
				return false;
			}
			if (_unit.IgUnit.isImmune("i_beacon"))
			{
				return false;
			}
			Vector2 distToBeacon = (_unit.Position - beaconPos).To2D();
			return distToBeacon.sqrMagnitude <= _unit.VisibilityRange * _unit.VisibilityRange || distToBeacon.sqrMagnitude <= _unit.AudibilityRange * _unit.AudibilityRange;
		}

		/// <summary>
		/// Targets age every turn, suspicious points only when the unit is near them.
		/// </summary>
		public void OnNewTurn()
		{
			foreach (var target in _targets)
			{
				target.TurnCounter--; 
			}
			RemoveOldTargets();
			foreach (var point in _suspiciousPoints)
			{
				if (Vector3.Distance(_unit.Position, point.Pos) < SuspiciousPointDistance)
				{
					point.TurnCounter--;
				}
			}
			RemoveOldSuspiciousPoints();
			// Forced true regardless of what RemoveOldTargets set, so every new turn counts as a
			// change.
			TargetsChanged = true;
		}

		/// <summary>
		/// Also clears the cache so GetPriorityKnownTarget cannot return the removed unit.
		/// </summary>
		public void OnRemoveUnit(LORROTEC.FendeTia.AI.Units.IUnit removedUnit)
		{
			_targets.RemoveAll(t => t.Unit == removedUnit);
			if (lastTarget == removedUnit) 
			{
				lastTarget = null;
				lastFirepos = IgCoord.invalid;
			}
		}

		void RemoveOldSuspiciousPoints()
		{
			_suspiciousPoints.RemoveAll(p => p.TurnCounter < 0);
		}

		void RemoveOldTargets()
		{
			var count = _targets.Count;
			_targets.RemoveAll(t => t.TurnCounter < 0);
			// True only when at least one target expired.
			TargetsChanged = !(count == _targets.Count);
		}

		/// <summary>
		/// Dead units and allies are pruned before new attackers are added.
		/// </summary>
		public void Update()
		{
			RemoveDeadAndAllies();
			AddAttackers();
			SelectBeacon();
		}

		/// <summary>
		/// Keeps the nearest beacon not in smoke and strictly closer than BeaconDistance (squared
		/// 400); in every other case the beacon is cleared.
		/// </summary>
		void SelectBeacon()
		{
			if (_unit.IgUnit.isImmune("i_beacon")) 
			{
				_beacon = null;
				return;
			}

			var points = _dropObjectRegistry.GetBeacons().ToArray();
			if (!points.Any())
			{
				_beacon = null;
				return;
			}
			var beacons = Array.FindAll(points, obj => !AiUtils.IsInSmoke(obj));
			if (beacons == null || beacons.Length == 0)
			{
				_beacon = null;
				return;
			}
			var pos = AiUtils.SelectNearest(_unit, beacons);
			if ((pos - _unit.Position).sqrMagnitude < BeaconDistance * BeaconDistance)
			{
				_beacon = pos;
			}
			else
			{
				_beacon = null;
			}
		}

		void RemoveDeadAndAllies()
		{
			var ourTeam = AiSettings.Instance.AiTeam;
			_targets.RemoveAll(t => t.Unit.IsDead || t.Unit.Side == ourTeam);
		}

		public bool EnemyJustAdded(LORROTEC.FendeTia.AI.Units.IUnit enemyUnit)
		{
			// A counter still at its full value means the enemy was added or refreshed since the
			// last OnNewTurn.
			return _targets.FindIndex(t => t.Unit == enemyUnit && t.TurnCounter == TurnsToForget) != -1;
		}

		/// <summary>
		/// Explosion records leave a suspicious point at the victim's position when the victim is
		/// this unit, visible without obstacles, or audible. For other attacks the attacker becomes
		/// a known target if it is alive, not already just added, and the victim is this unit or
		/// visible; above NORMAL a squad-mate's audible attacker also counts.
		/// </summary>
		void AddAttackers()
		{
			foreach (var attackRecord in _attackRegistry.GetAttacksByTargetSide(_unit.Side))
			{
				if (attackRecord.Id == "p_explosion")
				{
					if (attackRecord.Target == _unit || (_unit.CheckInVisibilityRange(attackRecord.Target) && _unit.CheckNoObstacles(attackRecord.Target)))
					{
						AddSuspiciousPoint(attackRecord.Target.Position, TurnsToForget);
						EscalateState(PerceptionState.ReadyToFight);
					}
					else if (_unit.CheckInAudibilityRange(attackRecord.Target))
					{
						AddSuspiciousPoint(attackRecord.Target.Position, TurnsToForget);
						EscalateState(PerceptionState.ReadyToFight);
					}
				}
				else
				{
					if (AiSettings.Instance.Difficulty > IgMissionDifficulty.NORMAL && InSameSquad(attackRecord.Target))
					{
						EscalateState(PerceptionState.ReadyToFight);
					} 
					if (attackRecord.Attacker.IsDead)
					{
						continue;
					}
					if (EnemyJustAdded(attackRecord.Attacker))
					{
						continue;
					}
					if (attackRecord.Target == _unit)
					{
						SetVisible(attackRecord.Attacker);
					}
					else if (_unit.CheckInVisibilityRange(attackRecord.Target) && _unit.CheckNoObstacles(attackRecord.Target))
					{
						SetVisible(attackRecord.Attacker);
					}
					else if (AiSettings.Instance.Difficulty > IgMissionDifficulty.NORMAL && InSameSquad(attackRecord.Target) && _unit.CheckInAudibilityRange(attackRecord.Attacker))
					{
						SetVisible(attackRecord.Attacker);
					} 
				}
			}
		}

		/// <summary>
		/// A null or empty squad on either unit never matches, so squadless units are not treated
		/// as squad-mates.
		/// </summary>
		bool InSameSquad(LORROTEC.FendeTia.AI.Units.IUnit unit)
		{
			if (string.IsNullOrEmpty(_unit.Squad) || string.IsNullOrEmpty(unit.Squad))
			{
				return false;
			}
			return _unit.Squad == unit.Squad;
		}

		/// <summary>
		/// Returns true only when a new target is added; an already known enemy just has its
		/// counter refreshed, and null or allied units are ignored.
		/// </summary>
		public bool SetVisible(LORROTEC.FendeTia.AI.Units.IUnit enemyUnit)
		{
			if (enemyUnit == null || enemyUnit.Side == AiSettings.Instance.AiTeam)
			{
				return false;
			}
			Target target = _targets.Find(t => t.Unit == enemyUnit);
			if (target != null)
			{
				target.TurnCounter = TurnsToForget;
				return false;
			}
			_targets.Add(new Target { Unit = enemyUnit, TurnCounter = TurnsToForget });
			NotifyNewEnemySpotted(enemyUnit);
			EscalateState(PerceptionState.ReadyToFight);
			return true;
		}

		/// <summary>
		/// Raises the local event first, then the global spotted event with both unit ids.
		/// </summary>
		void NotifyNewEnemySpotted(LORROTEC.FendeTia.AI.Units.IUnit enemyUnit)
		{
			if (NewEnemySpotted != null)
			{
				NewEnemySpotted(enemyUnit);
			}
			BrideRiaEvent.Fire(new BrideRiaEvent.Spotted
				{
					spottedId = enemyUnit.Id,
					spotterId = _unit.Id
				});
		}

		/// <summary>
		/// Only raises the state, never lowers it, relying on the enum's ordering.
		/// </summary>
		public void EscalateState(PerceptionState state)
		{
			if (_unit.PerceptionState < state)
			{
				_unit.PerceptionState = state;
			}
		}

		public void DrawGizmos()
		{
			IgGizmos.DrawCircle(_unit.Position, _unit.VisibilityRange, 20, Color.green);
			IgGizmos.DrawCircle(_unit.Position, _unit.AudibilityRange, 20, Color.blue);
			foreach (var target in _targets)
			{
				// Red marks targets at their full counter, that is, seen since the last turn.
				IgGizmos.DrawCircle(target.Unit.Position, 1, 10, target.TurnCounter == TurnsToForget ? Color.red : Color.blue);
			}
			foreach (var point in _suspiciousPoints)
			{
				IgGizmos.DrawCircle(point.Pos, 1, 10, Color.yellow);
			}
		}

		public override string ToString()
		{
			var result = new StringBuilder();
			result.AppendLine("Known enemies: " + _targets.Count());
			result.Append("Suspicious points: " + _suspiciousPoints.Count);
			foreach (var target in _targets)
			{
				result.Append(Environment.NewLine + target.Unit.Id + " : " + target.TurnCounter);
			}
			if (IsControlledByBeacon())
			{
				result.Append(Environment.NewLine + "Controlled by beacon!");
			}
			else if (HasBeacon())
			{
				result.Append(Environment.NewLine + "Receving beacon signals ))");
			}
			return result.ToString();
		}
	}
}
