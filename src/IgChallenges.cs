/*
 * Scores challenge rules during combat. Each nested class has OnGameEvent overloads, one per
 * BrideRiaEvent type it reacts to, and each returns an int: a progress amount, 0 for no change, or
 * the Fail or Reset value from its base class. The static helpers at the top sort units into
 * player and enemy and inspect the current IgCombat team. Several rules keep serialized
 * per-mission arrays of units with counts and return only the rise in a running maximum, so their
 * returns add up to that maximum. Subclasses reuse a rule by overriding a virtual property or by
 * adding handlers to a base such as LONE_HERO or BOSS_SLAYER.
 */
using System;
using UnityEngine;
using System.Linq;

public static class IgChallenges
{
	//=========
	//Utilities
	//=========
	static bool IsPlayerUnit(IgUnit unit)
	{
		// Player units are Team1 units that are not of the Console class; null gives false.
		return unit != null && unit.side == IgUnit.Side.Team1 && unit.parms.clas != IgUnit.Class.Console;
	}
	
	static bool IsEnemyUnit(IgUnit unit)
	{
		// Enemies are Team2 units only, with no class exclusion; null gives false.
		return unit != null && unit.side == IgUnit.Side.Team2;
	}
	
	static bool IsBossMission()
	{
		// True when any unit in the global IgUnit.units array is flagged as a boss.
		return Array.Exists(IgUnit.units, x => x.isBoss);
	}
	
	static bool IsLoneHero()
	{
		// True only when the combat's player team has exactly one member.
		return IgSingletonMonoBehaviour<IgCombat>.i.playerTeam.Length == 1;
	}

	//==========
	//Challenges
	//==========
	public class USE_ITEM : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.ItemUse evnt)
		{
			return IsPlayerUnit(evnt.owner) ? 1 : 0;
		}
	}
	
	public class USE_SKILL_A : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.SkillUse evnt)
		{
			return evnt.skill.type == IgSkill.Type.SecondaryA && IsPlayerUnit(evnt.owner) ? 1 : 0;
		}
	}
	
	public class USE_SKILL_B : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.SkillUse evnt)
		{
			return evnt.skill.type == IgSkill.Type.SecondaryB && IsPlayerUnit(evnt.owner) ? 1 : 0;
		}
	}
	
	public class ARMOR_LOSS : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			// Returns the armor taken from a player unit; zero or negative amounts give 0, so they
			// never lower progress.
			return IsPlayerUnit(evnt.target) && evnt.armor > 0 ? evnt.armor : 0;
		}
	}
	
	public class HP_LOSS : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			// Same rule as ARMOR_LOSS, applied to hit points.
			return IsPlayerUnit(evnt.target) && evnt.hp > 0 ? evnt.hp : 0;
		}
	}
	
	public class DEATH : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			return IsPlayerUnit(evnt.victim) ? 1 : 0;
		}
	}
	
	/// <summary>
	/// Tracks how many player units each enemy has killed and returns the rise in the highest
	/// per-killer count. Example: with counts A=2 and B=1, a B kill makes B=2, which does not beat
	/// 2, so 0 is returned; a further B kill makes 3 and returns 1.
	/// </summary>
	public class DEATH_SERIE : IgChallengeCode
	{
		[SaveGameSerialize] struct Killer
		{
			public IgUnit unit;
			public int count;
		}
		
		/// <summary>
		/// Holds one entry per distinct enemy killer. ArrayAppend returns the index of the appended
		/// entry, as its use below relies on.
		/// </summary>
		[Serialize] Killer[] killers = new Killer[0];
		
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			if (IsPlayerUnit(evnt.victim) && IsEnemyUnit(evnt.killer))
			{
				// The maximum is taken before the increment, so the return is the growth of the
				// record and never more than 1.
				var max = 0;
				
				foreach (var killer in killers)
					IgMath.UpdateMax(ref max, killer.count);
				
				var i = Array.FindIndex(killers, x => x.unit == evnt.killer);
				
				if (i == -1)
					i = IgUtils.ArrayAppend(ref killers, new Killer{ unit = evnt.killer });
				
				killers[i].count++;
				
				if (killers[i].count > max)
					return killers[i].count - max;
			}
			
			return 0;
		}
	}
	
	public class KILL : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			return IsEnemyUnit(evnt.victim) ? 1 : 0;
		}
	}
	
	public class ONE_TURN_DAMAGE : IgChallengeCode
	{
		/// <summary>
		/// Holds the distinct enemies damaged since the last turn start; each newly damaged enemy
		/// adds 1.
		/// </summary>
		[Serialize] IgUnit[] targets = new IgUnit[0];
		
		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			if (IsEnemyUnit(evnt.target) && Array.IndexOf(targets, evnt.target) == -1)
			{
				IgUtils.ArrayAppend(ref targets, evnt.target);
				return 1;
			}
			
			return 0;
		}

		public int OnGameEvent(BrideRiaEvent.StartTurn evnt)
		{
			// Clears at the start of every turn, whichever side's turn it is.
			targets = new IgUnit[0];
			return Reset;
		}
	}

	public class ONE_TURN_KILL : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			return IsEnemyUnit(evnt.victim) ? 1 : 0;
		}

		public int OnGameEvent(BrideRiaEvent.StartTurn evnt)
		{
			// Resets only when Team1's turn starts, so kills made during the enemy turn still
			// count until then.
			return evnt.side == IgUnit.Side.Team1 ? Reset : 0;
		}
	}

	public class OBJECT_KILL : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			// Counts an enemy death only when the killing skill is the onEnter skill of its parent
			// skill's dropObject. The null checks short-circuit in order, so a skill with no
			// parent or object gives 0.
			return
				IsEnemyUnit(evnt.victim) &&
				evnt.skill != null &&
				evnt.skill.parent != null &&
				evnt.skill.parent.dropObject != null &&
				evnt.skill.parent.dropObject.onEnter == evnt.skill 
				? 1 : 0;
		}
	}
	
	/// <summary>
	/// Ordered enemy classes that must be killed in turn; the repeated classes matter to the
	/// fallback matching in SEQUENCE_KILL.
	/// </summary>
	private static readonly IgUnit.Class[] _sequence_kill_1 = new[]
	{
		IgUnit.Class.Scout,
		IgUnit.Class.Assault,
		IgUnit.Class.Sniper,
	};
	
	private static readonly IgUnit.Class[] _sequence_kill_2 = new[]
	{
		IgUnit.Class.Scout,
		IgUnit.Class.Scout,
		IgUnit.Class.Assault,
		IgUnit.Class.Grenade,
	};
	
	private static readonly IgUnit.Class[] _sequence_kill_3 = new[]
	{
		IgUnit.Class.Scout,
		IgUnit.Class.Scout,
		IgUnit.Class.Sniper,
		IgUnit.Class.Sniper,
		IgUnit.Class.Machinegun,
	};
	
	private static readonly IgUnit.Class[] _sequence_kill_4 = new[]
	{
		IgUnit.Class.Scout,
		IgUnit.Class.Sniper,
		IgUnit.Class.Sniper,
		IgUnit.Class.Assault,
		IgUnit.Class.Assault,
		IgUnit.Class.Grenade,
	};
	
	private static readonly IgUnit.Class[] _sequence_kill_5 = new[]
	{
		IgUnit.Class.Scout,
		IgUnit.Class.Scout,
		IgUnit.Class.Sniper,
		IgUnit.Class.Sniper,
		IgUnit.Class.Assault,
		IgUnit.Class.Grenade,
		IgUnit.Class.Machinegun,
	};

	/// <summary>
	/// Each subclass only selects one of the static class sequences above.
	/// </summary>
	public class SEQUENCE_KILL_1 : SEQUENCE_KILL
	{
		protected override IgUnit.Class[] sequence { get { return _sequence_kill_1; } }
	}
	
	public class SEQUENCE_KILL_2 : SEQUENCE_KILL
	{
		protected override IgUnit.Class[] sequence { get { return _sequence_kill_2; } }
	}
	
	public class SEQUENCE_KILL_3 : SEQUENCE_KILL
	{
		protected override IgUnit.Class[] sequence { get { return _sequence_kill_3; } }
	}
	
	public class SEQUENCE_KILL_4 : SEQUENCE_KILL
	{
		protected override IgUnit.Class[] sequence { get { return _sequence_kill_4; } }
	}
	
	public class SEQUENCE_KILL_5 : SEQUENCE_KILL
	{
		protected override IgUnit.Class[] sequence { get { return _sequence_kill_5; } }
	}
	
	/// <summary>
	/// idx counts how many leading elements of sequence have been matched by consecutive enemy
	/// kills. Subclasses must override sequence, because the base property returns null.
	/// </summary>
	public class SEQUENCE_KILL : IgChallengeCode
	{
		[Serialize]
		int idx;

		protected virtual IgUnit.Class[] sequence { get { return null;  } }

		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			// Once the whole sequence is matched, idx equals Length and later deaths return 0.
			if (IsEnemyUnit(evnt.victim) && idx < sequence.Length)
			{
				if (evnt.victim.parms.clas == sequence[idx])
				{
					idx++;
					return 1;
				}
				else
				{
					// On a mismatch, tries each shift i to find the longest n below idx where the
					// last n matched kills still equal the sequence's first n and the victim
					// matches sequence[n]. Progress is then cut back to n+1 by returning the
					// negative drop. Example with Scout,Scout,Assault,Grenade and idx=3: a Scout
					// victim fails shifts 1 and 2, matches at shift 3 with n=0, sets idx=1 and
					// returns -2.
					for (var i = 1; i <= idx; i++)
					{
						var n = idx - i;
						var j = 0;
						
						for (; j < n; j++)
							if (sequence[j] != sequence[j + i])
								break;
						
						// With sequence 2, idx=2 and a third Scout, shift 1 gives n=1 and ret=0,
						// so idx stays 2 and progress is kept.
						if (j >= n && sequence[n] == evnt.victim.parms.clas)
						{
							var ret = idx - n - 1;
							idx = n + 1;
							return -ret;
						}
					}
					
					// No shorter prefix fits the victim, so matching restarts from the first
					// element.
					idx = 0;
					return Reset;
				}
			}
			
			return 0;
		}
	}
	
	public class RETURN_FIRE_KILL : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			return IsEnemyUnit(evnt.victim) && evnt.reason == IgUnit.DieReason.ReturnFire ? 1 : 0;
		}
	}
	
	public class AROUND_KILL : DISTANCE_KILL
	{
		protected override int distance { get { return 3; } }
	}
	
	public class NEAR_KILL : DISTANCE_KILL
	{
		protected override int distance { get { return 2; } }
	}
	
	public class CLOSE_KILL : DISTANCE_KILL
	{
		protected override int distance { get { return 1; } }
	}
	
	/// <summary>
	/// Counts enemy kills by a player unit within a Manhattan distance of 'distance'. The base
	/// value -1 is below any distance, so the base class never counts. Example: killer (2,3) and
	/// victim (3,5) are 3 apart, so AROUND_KILL counts this kill and NEAR_KILL does not.
	/// </summary>
	public class DISTANCE_KILL : IgChallengeCode
	{
		protected virtual int distance { get { return -1; } }

		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			if (IsEnemyUnit(evnt.victim) && IsPlayerUnit(evnt.killer) && IgCoord.ManhattanDistance(evnt.killer.coord, evnt.victim.coord) <= distance)
				return 1;
			
			return 0;
		}
	}
	
	public class AP_THRIFTY : IgChallengeUntilMissionComplete
	{
		public int OnGameEvent(BrideRiaEvent.StartTurn evnt)
		{
			// Checked as Team2's turn starts, after Team1 has acted.
			if (evnt.side == IgUnit.Side.Team2)
			{
				// Fails if any living unit that started on Team1 and is an ally in IgDatabase has
				// fewer AP than its primary skill costs. Units with no primary are skipped.
				foreach (var unit in IgUnit.units)
					if (unit.alive && unit.originalSide == IgUnit.Side.Team1 && IgDatabase.IsUnitAlly(unit.statId))
						if (unit.parms.primary != null && unit.ap < unit.parms.primary.actualUseCost)
							return Fail;
			}
			
			return 0;
		}
	}
	
	public class AP_SPENDER : IgChallengeUntilMissionComplete
	{
		public int OnGameEvent(BrideRiaEvent.StartTurn evnt)
		{
			if (evnt.side == IgUnit.Side.Team2)
			{
				foreach (var unit in IgUnit.units)
					if (unit.alive && unit.originalSide == IgUnit.Side.Team1)
					{
						// n becomes the cheapest action among moving and each present skill.
						// Example: moveCost 2, primary 3, secondaryA 4 and 2 AP left gives n=2, so
						// the rule fails. Unlike AP_THRIFTY, there is no ally check here.
						var n = unit.moveCost;
						
						if (unit.parms.primary != null)
							IgMath.UpdateMin(ref n, unit.parms.primary.actualUseCost);
						
						if (unit.parms.secondaryA != null)
							IgMath.UpdateMin(ref n, unit.parms.secondaryA.actualUseCost);
							
						if (unit.parms.secondaryB != null)
							IgMath.UpdateMin(ref n, unit.parms.secondaryB.actualUseCost);
						
						if (unit.ap >= n)
							return Fail;
					}
			}
			
			return 0;
		}
	}
	
	public class WALKER : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Move evnt)
		{
			// Uses the event's side, not a check on the moving unit's class.
			return evnt.side == IgUnit.Side.Team1 ? evnt.steps : 0;
		}
	}
	
	public class WITHOUT_RETURN_FIRE : IgChallengeUntilMissionComplete
	{
		public int OnGameEvent(BrideRiaEvent.SkillUse evnt)
		{
			return IsPlayerUnit(evnt.owner) && evnt.returnFire ? Fail : 0;
		}
	}
	
	public class WITHOUT_PRIMARY : IgChallengeUntilMissionComplete
	{
		public int OnGameEvent(BrideRiaEvent.SkillUse evnt)
		{
			// Compares skill references, so only the owner's own primary object triggers failure.
			return IsPlayerUnit(evnt.owner) && evnt.skill == evnt.owner.parms.primary ? Fail : 0;
		}
	}
	
	public class PANIC_MARATHON : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Move evnt)
		{
			// Adds the steps walked by an enemy unit while a panic skill effect is on it.
			if (IsEnemyUnit(evnt.unit))
				if (IgSingletonMonoBehaviour<IgCombat>.i.CheckSkillEffect(evnt.unit, x => x.skill.isPanic))
					return evnt.steps;
			
			return 0;
		}
	}

	public class CONSTANT_HP : IgChallengeUntilMissionComplete
	{
		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			// Any nonzero hp value fails, whatever its sign.
			if (IsPlayerUnit(evnt.target) && evnt.hp != 0)
				return Fail;
			
			return 0;
		}
	}
	
	public class CONSTANT_ARMOR : IgChallengeUntilMissionComplete
	{
		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			if (IsPlayerUnit(evnt.target) && evnt.armor != 0)
				return Fail;
			
			return 0;
		}
	}
	
	/// <summary>
	/// For each player unit, keeps the set of distinct enemies that have damaged it; progress is
	/// the size of the largest set.
	/// </summary>
	public class DAMAGE_COLLECTOR : IgChallengeCode
	{
		[SaveGameSerialize] struct Collector
		{
			public IgUnit unit;
			public IgUnit[] attackers;
		}
		
		[Serialize] Collector[] collectors = new Collector[0];
		
		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			if (IsPlayerUnit(evnt.target) && IsEnemyUnit(evnt.attacker))
			{
				// Points is read before and after the update, so the return is the rise in the
				// largest attacker list, or 0 when it did not grow.
				var points = Points();
				
				var i = Array.FindIndex(collectors, x => x.unit == evnt.target);
				
				if (i == -1)
				{
					i = collectors.Length;
					
					IgUtils.ArrayAppend(ref collectors, new Collector
					{
						unit = evnt.target,
						attackers = new IgUnit[0],
					});
				}
				
				IgUtils.ArrayAppendUnique(ref collectors[i].attackers, evnt.attacker);
				
				var newPoints = Points();
				
				return newPoints - points;
			}
			
			return 0;
		}
		
		/// <summary>
		/// Largest attacker-list length, 0 when no unit has been hit.
		/// </summary>
		int Points()
		{
			var max = 0;
			
			foreach (var i in collectors)
				IgMath.UpdateMax(ref max, i.attackers.Length);
			
			return max;
		}
	}
	
	
	public class ONE_TURN_DAMAGE_COLLECTOR : IgChallengeCode
	{
		[Serialize] IgUnit[] attackers = new IgUnit[0];

		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			// The attacker's side is not checked, so any unit hitting a player unit counts once
			// until Team1's next turn starts.
			if (IsPlayerUnit(evnt.target) && Array.IndexOf(attackers, evnt.attacker) == -1)
			{
				IgUtils.ArrayAppend(ref attackers, evnt.attacker);
				return 1;
			}

			return 0;
		}

		public int OnGameEvent(BrideRiaEvent.StartTurn evnt)
		{
			if (evnt.side == IgUnit.Side.Team1)
			{
				attackers = new IgUnit[0];
				return Reset;
			}

			return 0;
		}
	}

	/// <summary>
	/// Counts hits on player units per attacker, from any side, and returns the rise in the highest
	/// count, with the same scheme as DEATH_SERIE.
	/// </summary>
	public class MOLESTFUL : IgChallengeCode
	{
		[SaveGameSerialize] struct Attacker
		{
			public IgUnit unit;
			public int count;
		}

		[Serialize] Attacker[] attackers = new Attacker[0];

		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			if (IsPlayerUnit(evnt.target))
			{
				var max = 0;
				
				foreach (var attacker in attackers)
					IgMath.UpdateMax(ref max, attacker.count);

				var i = Array.FindIndex(attackers, x => x.unit == evnt.attacker);
				
				if (i == -1)
					i = IgUtils.ArrayAppend(ref attackers, new Attacker{ unit = evnt.attacker });

				attackers[i].count++;
				
				if (attackers[i].count > max)
					return attackers[i].count - max;
			}

			return 0;
		}
	}
	
	/// <summary>
	/// Copies the player team at mission start and removes each member on its first Move event; the
	/// rule fails once every member has moved.
	/// </summary>
	public class STATUE : IgChallengeUntilMissionComplete
	{
		[Serialize]
		IgUnit[] team;

		public int OnGameEvent(BrideRiaEvent.MissionStart evnt)
		{
			team = new IgUnit[IgSingletonMonoBehaviour<IgCombat>.i.playerTeam.Length];
			// Array.Copy fills a separate array, so ArrayRemove on team leaves playerTeam
			// untouched.
			Array.Copy(IgSingletonMonoBehaviour<IgCombat>.i.playerTeam, team, team.Length);
			return 0;
		}
		
		public int OnGameEvent(BrideRiaEvent.Move evnt)
		{
			// team is still null before MissionStart, and those moves are ignored. A unit that is
			// already removed makes ArrayRemove return false, so its later moves give 0.
			if (team != null && IgUtils.ArrayRemove(ref team, evnt.unit))
				return team.Length == 0 ? Fail : 0;
			
			return 0;
		}
	}

	public class DAMAGE : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			if (IsPlayerUnit(evnt.attacker) && IsEnemyUnit(evnt.target) && evnt.hp > 0)
				return evnt.hp;

			return 0;
		}
	}

	/// <summary>
	/// Sums player damage per enemy and returns the rise in the largest total, which can exceed 1.
	/// Example: with totals A=10 and B=4, a 9 hp hit on B makes 13 and returns 3.
	/// </summary>
	public class PUNISHED : IgChallengeCode
	{
		[SaveGameSerialize] struct Target
		{
			public IgUnit unit;
			public int count;
		}

		[Serialize] Target[] targets = new Target[0];

		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			if (IsPlayerUnit(evnt.attacker) && IsEnemyUnit(evnt.target) && evnt.hp > 0)
			{
				var max = 0;
				
				foreach (var target in targets)
					IgMath.UpdateMax(ref max, target.count);
				
				var i = Array.FindIndex(targets, x => x.unit == evnt.target);
				
				if (i == -1)
					i = IgUtils.ArrayAppend(ref targets, new Target{ unit = evnt.target });

				targets[i].count += evnt.hp;
				
				if (targets[i].count > max)
					return targets[i].count - max;
			}
			
			return 0;
		}
	}
	
	/// <summary>
	/// Fails at mission start unless the team has one member; the subclasses inherit this and add
	/// skill bans.
	/// </summary>
	public class LONE_HERO : IgChallengeUntilMissionComplete
	{
		public int OnGameEvent(BrideRiaEvent.MissionStart evnt)
		{
			return IsLoneHero() ? 0 : Fail;
		}
	}
	
	public class STUPID_LONE_HERO : LONE_HERO
	{
		public int OnGameEvent(BrideRiaEvent.SkillUse evnt)
		{
			if (IsPlayerUnit(evnt.owner) && evnt.skill.type == IgSkill.Type.SecondaryA)
				return Fail;
			
			return 0;
		}
	}
	
	public class DUMB_LONE_HERO : LONE_HERO
	{
		public int OnGameEvent(BrideRiaEvent.SkillUse evnt)
		{
			if (IsPlayerUnit(evnt.owner))
				if (evnt.skill.type == IgSkill.Type.SecondaryA || evnt.skill.type == IgSkill.Type.SecondaryB)
					return Fail;
			
			return 0;
		}
	}
	
	public class IDIOT_LONE_HERO : LONE_HERO
	{
		public int OnGameEvent(BrideRiaEvent.SkillUse evnt)
		{
			if (IsPlayerUnit(evnt.owner) && evnt.skill.type == IgSkill.Type.Primary)
				return Fail;
			
			return 0;
		}
	}
	
	/// <summary>
	/// Works like STATUE but first requires a boss mission. Fail is returned before team is set, so
	/// on other missions team stays null and moves are ignored.
	/// </summary>
	public class POSER : IgChallengeUntilMissionComplete
	{
		[Serialize]
		IgUnit[] team;
		
		public int OnGameEvent(BrideRiaEvent.MissionStart evnt)
		{
			if (!IsBossMission())
				return Fail;
			
			team = new IgUnit[IgSingletonMonoBehaviour<IgCombat>.i.playerTeam.Length];
			Array.Copy(IgSingletonMonoBehaviour<IgCombat>.i.playerTeam, team, team.Length);
			
			return 0;
		}
		
		public int OnGameEvent(BrideRiaEvent.Move evnt)
		{
			if (team != null && IgUtils.ArrayRemove(ref team, evnt.unit))
				return team.Length == 0 ? Fail : 0;
			
			return 0;
		}
	}
	
	public class HALFDEAD : IgChallengeCode
	{
		/// <summary>
		/// A victory scores 1 only when every player team unit has health of 20 or less; a defeat
		/// fails.
		/// </summary>
		public int OnGameEvent(BrideRiaEvent.MissionEnd evnt)
		{
			if (evnt.victory)
			{
				foreach (var unit in IgSingletonMonoBehaviour<IgCombat>.i.playerTeam)
					if (unit.health > 20)
						return Fail;
				
				return 1;
			}
			else
			{
				return Fail;
			}
		}
	}
	
	public class INVINCIBLES : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			// Uses originalSide, so Console units and units whose side has changed also reset. Any
			// Damage event resets, whatever its amounts.
			if (evnt.target.originalSide == IgUnit.Side.Team1)
				return Reset;

			return 0;
		}
		
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			if (IsEnemyUnit(evnt.victim))
				return 1;

			if (IsPlayerUnit(evnt.victim))
				return Reset;

			return 0;
		}
	}
	
	/// <summary>
	/// Requires a lone hero on a boss mission, then counts every boss death, whoever dealt it.
	/// </summary>
	public class BOSS_SLAYER : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.MissionStart evnt)
		{
			return IsLoneHero() && IsBossMission() ? 0 : Fail;
		}
		
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			return evnt.victim.isBoss ? 1 : 0;
		}
	}
	
	public class DUMB_BOSS_SLAYER : BOSS_SLAYER
	{
		public int OnGameEvent(BrideRiaEvent.SkillUse evnt)
		{
			if (IsPlayerUnit(evnt.owner))
				if (evnt.skill.type == IgSkill.Type.SecondaryA || evnt.skill.type == IgSkill.Type.SecondaryB)
					return Fail;
			
			return 0;
		}
	}
	
	public class IDIOT_BOSS_SLAYER : BOSS_SLAYER
	{
		public int OnGameEvent(BrideRiaEvent.SkillUse evnt)
		{
			// A child skill is judged by its parent type, so effects spawned by a secondary still
			// count as that secondary. Any other player skill fails.
			var skill = evnt.skill.parent != null ? evnt.skill.parent : evnt.skill;
			
			if (IsPlayerUnit(evnt.owner))
				if (skill.type != IgSkill.Type.SecondaryA && skill.type != IgSkill.Type.SecondaryB)
					return Fail;
			
			return 0;
		}
	}
	
	/// <summary>
	/// Counts panic effects added to enemies since the start of the most recent turn on either
	/// side.
	/// </summary>
	public class MASS_TERROR : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.SkillEffect evnt)
		{
			if (evnt.add && evnt.skill.isPanic && IsEnemyUnit(evnt.unit))
				return 1;
			
			return 0;
		}
		
		public int OnGameEvent(BrideRiaEvent.StartTurn evnt)
		{
			return Reset;
		}
	}
	
	/// <summary>
	/// count holds player deaths from the checked skill id since Team1's turn began, and countMax
	/// holds the best such count. Each time count passes the record, 1 is returned, so progress
	/// equals the best per-turn count.
	/// </summary>
	public class MORO_IS_MORON : IgChallengeCode
	{
		[Serialize]
		int countMax;
		[Serialize]
		int count;
		
		public int OnGameEvent(BrideRiaEvent.MissionStart evnt)
		{
			return IsBossMission() ? 0 : Fail;
		}
		
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			if (IsPlayerUnit(evnt.victim) && evnt.skill != null && evnt.skill.id == "w_kor_boss_rockets")
			{
				count++;
				
				if (count > countMax)
				{
					countMax++;
					return 1;
				}
			}
			
			return 0;
		}
		
		public int OnGameEvent(BrideRiaEvent.StartTurn evnt)
		{
			if (evnt.side == IgUnit.Side.Team1)
				count = 0;
			
			return 0;
		}
	}
	
	public class TEASE : IgChallengeCode
	{
		[SaveGameSerialize] struct Entry
		{
			public IgUnit unit;
			public IgUnit[] enemies;
		}

		[Serialize] Entry[] entries = new Entry[0];

		/// <summary>
		/// When a player unit moves to a new cell, every living enemy within one row and one column
		/// of that cell is added to the unit's set. Example: an offset of (1,-1) adds the enemy,
		/// while (2,0) does not. The return is the rise in the largest set.
		/// </summary>
		public int OnGameEvent(BrideRiaEvent.UnitInCell evnt)
		{
			if (IsPlayerUnit(evnt.unit) && evnt.newCell != evnt.prevCell)
			{
				var points = Points();
				
				foreach (var enemy in IgUnit.units)
					if (IsEnemyUnit(enemy) && enemy.alive)
					{
						var d = enemy.coord - evnt.newCell;
						
						if (Math.Abs(d.row) <= 1 && Math.Abs(d.col) <= 1)
							Add(evnt.unit, enemy);
					}
				
				var newPoints = Points();
				
				return newPoints - points;
			}

			return 0;
		}

		void Add(IgUnit unit, IgUnit enemy)
		{
			var i = Array.FindIndex(entries, x => x.unit == unit);

			if (i == -1)
			{
				i = entries.Length;

				IgUtils.ArrayAppend(ref entries, new Entry
				{
					unit = unit,
					enemies = new IgUnit[0],
				});
			}

			IgUtils.ArrayAppendUnique(ref entries[i].enemies, enemy);
		}

		int Points()
		{
			var max = 0;
			
			foreach (var i in entries)
				IgMath.UpdateMax(ref max, i.enemies.Length);

			return max;
		}
	}

	public class DISARMOR : IgChallengeCode
	{
		[Serialize] IgUnit[] subjects = new IgUnit[0];

		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			// Scores an enemy that is still alive and whose armor this hit brought to zero. A -1
			// result from ArrayAppendUnique gives no point.
			if (IsEnemyUnit(evnt.target) && evnt.target.alive && evnt.armor > 0 && evnt.target.actualArmor == 0 && IgUtils.ArrayAppendUnique(ref subjects, evnt.target) != -1)
				return 1;
			
			return 0;
		}
		
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			// Death takes back the point of a listed enemy, so progress counts only living,
			// stripped enemies.
			if (IsEnemyUnit(evnt.victim) && IgUtils.ArrayRemove(ref subjects, evnt.victim))
				return -1;
			
			return 0;
		}
	}
	
	/// <summary>
	/// Counts kills by each player unit since that unit last moved; progress is the highest count.
	/// </summary>
	public class SENTRY_GUN : IgChallengeCode
	{
		[SaveGameSerialize] struct Kills
		{
			public IgUnit unit;
			public int kills;
		}
		
		[Serialize] Kills[] team = new Kills[0];
		
		public int OnGameEvent(BrideRiaEvent.MissionStart evnt)
		{
			// Every entry is overwritten below, so entries from an earlier mission do not carry
			// over.
			Array.Resize(ref team, IgSingletonMonoBehaviour<IgCombat>.i.playerTeam.Length);
			
			for (var i = 0; i < team.Length; i++)
			{
				team[i].unit = IgSingletonMonoBehaviour<IgCombat>.i.playerTeam[i];
				team[i].kills = 0;
			}
			
			return 0;
		}
		
		public int OnGameEvent(BrideRiaEvent.Move evnt)
		{
			// A move zeroes that unit's count and can lower the maximum, so a negative result is
			// returned. Example: kills A=3 and B=1; when A moves, the maximum drops to 1 and the
			// handler returns -2.
			var max = Max();
			
			var i = Array.FindIndex(team, x => x.unit == evnt.unit);
			
			if (i != -1)
				team[i].kills = 0;
			
			return Max() - max;
		}
		
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			if (IsEnemyUnit(evnt.victim))
			{
				var max = Max();
				
				var i = Array.FindIndex(team, x => x.unit == evnt.killer);
				
				if (i != -1)
					team[i].kills++;
				
				return Max() - max;
			}
			
			return 0;
		}
		
		int Max()
		{
			var max = 0;
			
			foreach (var i in team)
				IgMath.UpdateMax(ref max, i.kills);
			
			return max;
		}
	}
	
	public class NO_FRILLS_BOSS_KILLING : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.MissionStart evnt)
		{
			return IsBossMission() ? 0 : Fail;
		}
		
		public int OnGameEvent(BrideRiaEvent.SkillUse evnt)
		{
			if (IsPlayerUnit(evnt.owner))
			{
				// Using any non-primary skill on targets that include a boss fails.
				if (evnt.targets.Any(x => x.isBoss) && evnt.skill.type != IgSkill.Type.Primary)
					return Fail;
			}
			
			return 0;
		}
		
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			return evnt.victim.isBoss ? 1 : 0;
		}
	}
	
	public class KILL_WITH_GUNLAYER : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			return IsEnemyUnit(evnt.victim) && evnt.isGunlayerTarget ? 1 : 0;
		}
		
		/// <summary>
		/// The challenge is offered only when the player profile has the named character installed.
		/// </summary>
		public override bool isAvailable(int group)
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Sniper_2");
		}
	}
	
	public class KILL_WITH_ACCURACY : IgChallengeCode
	{
		public int OnGameEvent(BrideRiaEvent.Death evnt)
		{
			return
				IsEnemyUnit(evnt.victim) && 
				evnt.killer != null && 
				IgSingletonMonoBehaviour<IgCombat>.i.CheckSkillEffect(evnt.killer, "s_accuracy")
				? 1 : 0;
		}
		
		public override bool isAvailable(int group)
		{
			return IgSingletonClassic<IgPlayerProfile>.i.IsCharacterInstalled("CHA_Sniper_2");
		}
	}
	
	public class ONLY_SNIPERS : IgChallengeUntilMissionComplete
	{
		/// <summary>
		/// Every player team member must be of this class at mission start; the subclasses only
		/// swap the class.
		/// </summary>
		protected virtual IgUnit.Class unitsClass { get { return IgUnit.Class.Sniper; } }
		
		public int OnGameEvent(BrideRiaEvent.MissionStart evnt)
		{
			foreach (var unit in IgSingletonMonoBehaviour<IgCombat>.i.playerTeam)
				if (unit.parms.clas != unitsClass)
					return Fail;

			return 0;
		}
	}
	
	public class ONLY_MACHINEGUNNERS : ONLY_SNIPERS
	{
		protected override IgUnit.Class unitsClass { get { return IgUnit.Class.Machinegun; } }
	}

	public class ONLY_SCOUTS : ONLY_SNIPERS
	{
		protected override IgUnit.Class unitsClass { get { return IgUnit.Class.Scout; } }
	}

	public class ALWAYS_RETURNFIRE : IgChallengeCode
	{
		/// <summary>
		/// Set by any return-fire damage from a player unit; at mission end, one such hit scores 1
		/// and none fails.
		/// </summary>
		[Serialize]
		bool wasReturnFire;
		
		public int OnGameEvent(BrideRiaEvent.Damage evnt)
		{
			if (IsPlayerUnit(evnt.attacker) && evnt.returnFire)
				wasReturnFire = true;
			
			return 0;
		}
		
		public int OnGameEvent(BrideRiaEvent.ReturnFire evnt)
		{
			// A player unit that can't return fire fails it at once.
			return evnt.mode == BrideRiaEvent.ReturnFire.Mode.Cant && IsPlayerUnit(evnt.unit) ? Fail : 0;
		}
		
		public int OnGameEvent(BrideRiaEvent.MissionEnd evnt)
		{
			return wasReturnFire ? 1 : Fail;
		}
	}

	public class ONE_TURN_SPECIAL_ATTACKS : IgChallengeCode
	{
		/// <summary>
		/// Counts player skill uses of skillType since the start of the most recent turn on either
		/// side.
		/// </summary>
		protected virtual IgSkill.Type skillType { get { return IgSkill.Type.SecondaryA;  } }

		public int OnGameEvent(BrideRiaEvent.SkillUse evnt)
		{
			return IsPlayerUnit(evnt.owner) && evnt.skill.type == skillType ? 1 : 0;
		}
		
		public int OnGameEvent(BrideRiaEvent.StartTurn evnt)
		{
			return Reset;
		}
	}
	
	public class ONE_TURN_SPECIAL_SKILL : ONE_TURN_SPECIAL_ATTACKS
	{
		protected override IgSkill.Type skillType { get { return IgSkill.Type.SecondaryB; } }
	}
}
