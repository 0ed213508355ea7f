/*
 * Contract for all units keyed by IgUnit: indexed and counted access, whole and alive-only
 * enumerations, filtering by side, and adding or removing by IgUnit.
 */
using System.Collections.Generic;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units
{
    public interface IUnitCollection
    {
        IEnumerable<IUnit> AllUnits { get; }
        IUnit this[int idx] { get; }
        int Count { get; }

        IEnumerable<IUnit> GetAllUnitsBySide( IgUnit.Side side );
        
        IEnumerable<IUnit> AliveUnits { get; }
        IEnumerable<IUnit> GetAliveUnitsBySide( IgUnit.Side side );

         IUnit GetUnitByIgUnit(IgUnit igUnit);
         IUnit AddUnit(IgUnit igUnit);
        void RemoveUnit(IgUnit igUnit);
    }
}
