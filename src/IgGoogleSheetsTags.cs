using System.Collections.Generic;

/// <summary>
/// Collects the tags that the localization sheet must hold.
/// </summary>
public static class IgGoogleSheetsTags
{
	public static List<IgLocalizationTag> tags = new List<IgLocalizationTag>();

	public static IgLocalizationTag AddTag(string tag)
	{
		return AddTag(new IgLocalizationTag(tag));
	}

	public static IgLocalizationTag AddTag(IgLocalizationTag tag)
	{
		tags.Add(tag);
		return tag;
	}
}
