/*
 * Keeps the registry of AI units, each Unit wrapping one IgUnit, in a serialized array that is
 * saved with the game. On a fresh start, Init registers every unit listed in IgUnit.units. When a
 * save is being loaded, Init skips this step and keeps the serialized array. Queries filter that
 * array by side and by whether the unit is alive.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units
{
    [SaveGameSerialize]
    public class UnitCollection : IInitializableService, IServiceCreator, IUnitCollection
    {
        [Serialize]
        IUnit[] _units = new IUnit[0];

        public void Init(IServiceLocator locator)
        {
            // Skipped when deserializing, so the units already held in the serialized array are
            // not registered a second time.
            if (locator.IsDeserialization())
                return;

            foreach (var unit in IgUnit.units)
                AddUnit(unit);
        }

        public IEnumerable<IUnit> AllUnits
        {
            get { return _units; }
        }

        public IUnit this[int idx]
        {
            get { return _units[idx]; }
        }

        public int Count
        {
            get { return _units.Length; }
        }

        public IEnumerable<IUnit> AliveUnits
        {
            get { return _units.Where(u => !u.IsDead); }
        }

        public IEnumerable<IUnit> GetAllUnitsBySide(IgUnit.Side side)
        {
            return _units.Where(u => u.Side == side);
        }

        public IEnumerable<IUnit> GetAliveUnitsBySide(IgUnit.Side side)
        {
            return _units.Where(u => !u.IsDead && u.Side == side);
        }

        public IUnit AddUnit(IgUnit igUnit)
        {
            if (igUnit == null)
                throw new AiException("You are trying to add null reference");
            // The duplicate check goes through GetUnitByIgUnit, which keeps at most one Unit per
            // IgUnit.
            if (GetUnitByIgUnit(igUnit) != null)
                throw new AiException("This unit already registered!");
            var unit = new Unit(igUnit);
            IgUtils.ArrayAppend<IUnit>(ref _units, unit);
            return unit;
        }

        public void RemoveUnit(IgUnit igUnit)
        {
            if (igUnit == null)
                throw new AiException("You are trying to remove null reference");
            // This uses the same == match on IgUnit as GetUnitByIgUnit, so it removes the wrapper
            // that AddUnit created.
            IgUtils.ArrayRemoveIf<IUnit>(ref _units, u => u.IgUnit == igUnit);
        }

        public IUnit GetUnitByIgUnit(IgUnit igUnit)
        {
            // Array.Find returns null when no Unit wraps igUnit, and AddUnit relies on that null
            // for its duplicate check.
            return Array.Find(_units, u => u.IgUnit == igUnit);
        }
    }
}
