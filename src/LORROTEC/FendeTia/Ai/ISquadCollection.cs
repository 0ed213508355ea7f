/*
 * Contract for named squads: fetch or create by name, update around the last unit, and rebind
 * services after deserialization.
 */
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Services;

namespace LORROTEC.FendeTia.AI
{
    public interface ISquadCollection
    {
        void Update(IUnit lastUnit);
        void OnDeserialized(IServiceLocator locator);

        ISquad GetOrCreateSquad(string squadName);
        ISquad GetSquad(string squadName);
        void NeedUpdate();
    }
}
