/// <summary>
/// Marks the classic (non-MonoBehaviour) singletons, so the serializer restores them into the
/// live instance (IgSingletonClassicCreator).
/// </summary>
public interface ISingletonClassic
{
}
