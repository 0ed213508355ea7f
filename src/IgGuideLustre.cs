/// <summary>
/// The guide's page about the lustre: a guide page like IgGuideInfo, with the same buttons.
/// </summary>
public class IgGuideLustre : IgGuideInfo
{
}
