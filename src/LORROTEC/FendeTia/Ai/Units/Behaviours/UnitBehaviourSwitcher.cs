/*
 * Chooses which behaviour a unit's AI should run by testing its state in a fixed priority order.
 * It asks the behaviour factory for a new instance only when the chosen type differs from the one
 * the AI already runs. Init must run before CheckForBehaviourUpdate, because the factory is looked
 * up there and is not saved with the game. UnitAi must also be set.
 */
#define ENABLE_LOG

using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Units.Roles;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
	[SaveGameSerialize]
	public class UnitBehaviourSwitcher : IInitializableService, IServiceCreator
	{
		[DoNotSerialize] private IBehaviourFactory _factory;
		
		#region Interfaces

		[Serialize]
		public IUnitAi UnitAi { get; set; }

		#endregion

		#region Methods

		public void Init(IServiceLocator locator)
		{
			_factory = locator.FindService<IBehaviourFactory>();
		}
		
		/// <summary>
		/// A null result means the current behaviour already matches, so the caller keeps it.
		/// Otherwise a fresh behaviour of the new type is returned.
		/// </summary>
		public IBehaviour CheckForBehaviourUpdate()
		{
			var type = DetermineBehaviourType();
			if (UnitAi.Behaviour != null && UnitAi.Behaviour.BehaviourType == type)
				return null;
			return _factory.CreateBehaviourByType(type);
		}

		/// <summary>
		/// The first matching rule wins. For example, a panicking unit that also sees targets gets
		/// Panic, and a beacon-controlled unit ignores its targets.
		/// </summary>
		private BehaviourType DetermineBehaviourType()
		{
			if (UnitAi.Unit.IsInPanic())
				return BehaviourType.Panic;

			if (UnitAi.Perception.IsControlledByBeacon())
				return BehaviourType.InvestigateBeacon;

			if (UnitAi.Unit.BehaviourType == BehaviourType.Depredator)
				return BehaviourType.Depredator;

			// Targets or an attack role only trigger combat when the unit is not in dummy mode and
			// has no destination points. A Hunter is switched to StraightforwardAttack.
			if ((UnitAi.Perception.HasAnyTarget() || UnitAi.Role is AttackRole)
			    && !UnitAi.Unit.DummyMode && UnitAi.Unit.DestinationPoints == null)
			{
				if (UnitAi.Unit.BehaviourType == BehaviourType.Hunter)
					return BehaviourType.StraightforwardAttack;
				if (UnitAi.Unit.BehaviourType == BehaviourType.Depredator)
					return BehaviourType.StraightforwardAttack;
				
				return UnitAi.Unit.BehaviourType;
			}

			if (UnitAi.Perception.HasAnySuspiciousPoint())
				return BehaviourType.InvestigateSuspiciousPoint;
			
			if(UnitAi.Unit.BehaviourType == BehaviourType.Hunter)
				return BehaviourType.Hunter;
			
			if (UnitAi.Unit.DestinationPoints != null)
				return BehaviourType.MoveToDestinationPoint;
			
			var route = UnitAi.Unit.Route;
			if (UnitAi.Role is PatrolLeaderRole || route != null)
				return BehaviourType.Patrol;
			if (UnitAi.Role is PatrolMemberRole)
				return BehaviourType.FollowLeader;
			
			// Fallback when nothing else applies: the unit's own configured behaviour type.
			return UnitAi.Unit.BehaviourType;
		}
		
		#endregion
	}
}
