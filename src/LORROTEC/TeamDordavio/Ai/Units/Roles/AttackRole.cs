/*
 * Role telling a unit to attack one target from a firepoint; both are saved, and the parameterless
 * constructor leaves Target null and Firepoint default.
 */
namespace LORROTEC.FendeTia.Ai.Units.Roles
{
	[SaveGameSerialize]
	public class AttackRole: IUnitRole
	{
		[Serialize]
		public IgCoord Firepoint;

		public AttackRole()
		{
		}

		public AttackRole(FendeTia.AI.Units.IUnit target, IgCoord firepoint)
		{
			Target = target;
			Firepoint = firepoint;
		}

		[Serialize]	
		public FendeTia.AI.Units.IUnit Target
		{
			get;
			private set;
		}

		public override string ToString()
		{
			return Target != null ? "Attack unit #" + Target.Id : string.Empty;
		}
	}}
