/// <summary>
/// Set-up that differs between platforms, run when a mission starts.
/// </summary>
public static class IgPlatform
{
	/// <summary>
	/// The standalone build needs none.
	/// </summary>
	public static void Init()
	{
	}
}
