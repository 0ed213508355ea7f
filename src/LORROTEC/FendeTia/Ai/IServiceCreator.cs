namespace LORROTEC.FendeTia.Ai
{
	/// <summary>
	/// Marks a service that the ServiceLocator saves and restores with itself.
	/// </summary>
	public interface IServiceCreator
	{
	}
}
