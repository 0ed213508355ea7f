/// <summary>
/// Abstract base for achievements: each subclass supplies Points(), and its id is built from the
/// concrete class name.
/// </summary>
public abstract class IgAchievement
{
    public enum Icon
    {
        Ally,
        Challenge,
        Enemy,
        Item,
        Mission,
        Unsorted
    }

    public int score;

    public int condition { get; protected set; }

    public bool commitOnPointsChange;
    public IgStats.EntryType mask;
    public Icon icon = Icon.Unsorted;

    public string id
    {
        // For a subclass named Foo, id is ACH_Foo.
        get { return "ACH_" + GetType().Name; }
    }

    public abstract int Points();

    public virtual bool isAvailable()
    {
        return true;
    }
}
