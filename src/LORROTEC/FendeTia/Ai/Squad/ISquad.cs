/*
 * Save-serialized contract for a named group of unit AIs covering membership changes, a patrol
 * route, gathering targets, updates keyed by the last unit, rebinding after deserialization, and
 * handing out the next action.
 */
using System.Collections.Generic;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Units;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Squad
{
    [SaveGameSerializeInterface]
    public interface ISquad
    {
        IEnumerable<IUnitAi> Units { get; }

        string Name { get; }

        void SetRoute( IgPatrolRoute route );
        void AddUnit( IUnitAi unit );
        void AddRange( IEnumerable< IUnitAi > units );
        IEnumerable< IUnit > GatherTargets( );

        void RemoveUnit( IUnitAi unit );
        void Update( IUnit lastUnit );
        void OnDeserialized(IServiceLocator locator);

        IAiAction GetNextAction();
    }
}
