// Named by the using line of IgOpenChestInfo; nothing is taken from it.
namespace IgEventSystem
{
}
