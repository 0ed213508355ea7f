/*
 * Contract for the set of unit AIs: add or remove by IUnit, look one up, pass on turn and update
 * calls, and pick the next action, with the last unit AI passed by ref.
 */
using System.Collections.Generic;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units
{
    public interface IUnitAiCollection
    {
        IEnumerable<IUnitAi> Agents { get; }

        IUnitAi AddUnit(IUnit unit);
        void RemoveUnit(IUnit unit);

        IUnitAi GetUnitAi(IUnit unit);
        void OnNewTurn();
        void OnDeserialized(IServiceLocator locator);
        void Update();
        IAiAction GetNextAction(ref IUnitAi _lastUnit);
        void DrawGizmos();
        void NeedUpdatePerceptions();
    }
}
