/// <summary>
/// Makes the tags that the localization sheet must hold; the [LocalizationTag] enumerators yield them.
/// </summary>
public static class IgGoogleSheetsTags
{
	public static IgLocalizationTag AddTag(string tag)
	{
		return new IgLocalizationTag(tag);
	}

	public static IgLocalizationTag AddTag(IgLocalizationTag tag)
	{
		return tag;
	}
}
