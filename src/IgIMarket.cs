/// <summary>
/// Marks the store classes of each platform.
/// </summary>
public interface IgIMarket
{
}
