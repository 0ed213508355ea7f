// Namespaces that IUnit.cs, IPathBuilder.cs and KNDR_Mission_2.cs name in a using and take nothing from.
namespace LORROTEC.FendeTia.AI.Units.Core
{
}
namespace LORROTEC.FendeTia.AI.Units.Skills
{
}
namespace LORROTEC.FendeTia.Shared.Graphics
{
}
namespace LORROTEC.FendeTia.Gui
{
}
namespace LORROTEC.FendeTia.Ai.Formations
{
}
namespace LORROTEC.FendeTia.Ai.Units.StrategicActions
{
}
