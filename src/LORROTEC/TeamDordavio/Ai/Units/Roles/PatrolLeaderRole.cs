/*
 * Role marking a unit as patrol leader, holding the squad and patrol route passed to its
 * constructor; both are saved and have private setters.
 */
using LORROTEC.FendeTia.Ai.Squad;

namespace LORROTEC.FendeTia.Ai.Units.Roles
{
	[SaveGameSerialize]
	public class PatrolLeaderRole: IUnitRole
	{
		public PatrolLeaderRole()
		{
		}

		public PatrolLeaderRole(SquadAi squad, IgPatrolRoute route)
		{
			Squad = squad;
			Route = route;
		}

		[Serialize]	
		public SquadAi Squad
		{
			get;
			private set;
		}

		[Serialize]	
		public IgPatrolRoute Route
		{
			get;
			private set;
		}

		public override string ToString()
		{
			return "Patrol leader";
		}
	}}
