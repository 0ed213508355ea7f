/// <summary>
/// A phrase tag with its format arguments; text is the localized phrase with the arguments filled in.
/// </summary>
public class IgLocString
{
	public IgLocalizationTag tag;
	public object[] args;

	public IgLocString(IgLocalizationTag tag, params object[] args)
	{
		this.tag = tag;
		this.args = args;
	}

	public string text
	{
		get
		{
			string s = IgSingletonClassic<IgLocalization>.i.GetString(tag);
			return args.Length == 0 ? s : string.Format(s, args);
		}
	}
}
