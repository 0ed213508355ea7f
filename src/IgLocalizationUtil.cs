// Named by the using lines of IgNoMoneyMessage and IgOpenChestInfo; nothing is taken from it.
namespace IgLocalizationUtil
{
}
