namespace LORROTEC.FendeTia.Ai.Units.Roles
{
	/// <summary>
	/// A unit's role in its squad (IUnitAi.Role); callers cast it to the role they expect.
	/// </summary>
	[SaveGameSerializeInterface]
	public interface IUnitRole
	{
	}
}
