/// <summary>
/// Names of the tags that hold the icon file names of items.
/// </summary>
public static class ObjFilenameContainer
{
	public static string GetIconFilenameTag(string id)
	{
		return "ICON_" + id.ToUpper();
	}
}
