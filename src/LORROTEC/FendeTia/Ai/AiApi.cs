/*
 * Maps game IgUnit objects onto the AI's unit, agent and squad collections and keeps the three
 * consistent. Init must run first to fetch the collections from the service locator. Public
 * methods that take an IgUnit look the unit up and throw AiException when a required registration
 * is missing. They then delegate to private overloads that work on IUnit or IUnitAi. Joining the
 * AI team creates an agent and, when the unit names a squad, adds that agent to the squad; leaving
 * the team undoes these steps in reverse order.
 */
using System.Linq;
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.AI;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Units;
using System;

namespace LORROTEC.FendeTia.Ai
{
    public class AiApi: IAiApi, IInitializableService
    {
        IUnitCollection _units;
        IUnitAiCollection _agents;
        ISquadCollection _squads;

        public AiApi()
        {
        }
        public void Init(IServiceLocator locator)
        {
            _units = locator.FindService<IUnitCollection>();
            _agents = locator.FindService<IUnitAiCollection>();
            _squads = locator.FindService<ISquadCollection>();
        }
        public void RegisterUnit(IgUnit igUnit)
        {
            // An existing registration is reused, so registering the same IgUnit twice adds it to
            // the unit collection only once. Only units on the configured AI side become agents.
            IUnit unit = _units.GetUnitByIgUnit(igUnit) ?? _units.AddUnit(igUnit);
            if (unit.Side == AiSettings.Instance.AiTeam)
            {
                AddUnitToAiTeam(unit);
            }
        }

        public void AddUnitToAiTeam(IgUnit igUnit)
        {
            IUnit unit = _units.GetUnitByIgUnit(igUnit);
            if (unit == null)
            {
                throw new AiException("Unit is not registered in AI");
            }
            AddUnitToAiTeam(unit);
        }
        public void RemoveUnitFromAiTeam(IgUnit igUnit)
        {
            IUnit unit = _units.GetUnitByIgUnit(igUnit);
            if (unit == null)
            {
                throw new AiException("Unit is not registered in AI");
            }
            RemoveUnitFromAiTeam(unit);
        }
        
        public bool UnitInAiTeam(IgUnit unit)
        {
            IUnit u = _units.GetUnitByIgUnit(unit);
            // A unit counts as part of the AI team when it has an agent in the agent collection.
            return u != null && _agents.GetUnitAi(u) != null;
        }

        public void AddUnitToSquad(IgUnit igUnit)
        {
            IUnit unit = _units.GetUnitByIgUnit(igUnit);
            if (unit == null)
            {
                throw new AiException("IgUnit not registered!");
            }
            // The squad name comes from the unit itself; an empty or null name throws instead of
            // falling back to a default.
            if (string.IsNullOrEmpty(unit.Squad))
            {
                throw new AiException("Squad for unit #" + unit.Id + " is not specified");
            }
            IUnitAi unitAi = _agents.GetUnitAi(unit);
            if (unitAi == null)
            {
                throw new AiException("Unit is not added to Ai Team");
            }
            AddUnitToSquad(unitAi);
        }

        public void RemoveUnitFromSquad(IgUnit igUnit)
        {
            IUnit unit = _units.GetUnitByIgUnit(igUnit);
            if (unit == null)
            {
                throw new AiException("IgUnit not registered!");
            }
            if (string.IsNullOrEmpty(unit.Squad))
            {
                throw new AiException("Squad for unit #" + unit.Id + " is not specified");
            }
            IUnitAi unitAi = _agents.GetUnitAi(unit);
            if (unitAi == null)
            {
                throw new AiException("Unit is not added to Ai Team");
            }
            RemoveUnitFromSquad(unitAi);
        }

        public void AssignRouteToSquad(string squadName, IgPatrolRoute route)
        {
            Squad.ISquad squad = _squads.GetSquad(squadName);
            squad.SetRoute(route);
        }

        void AddUnitToAiTeam(IUnit unit)
        {
            IUnitAi unitAi = _agents.AddUnit(unit);
            // Squad membership is optional; units without a squad name remain agents only.
            if (!string.IsNullOrEmpty(unit.Squad))
            {
                AddUnitToSquad(unitAi);
            }
        }

        void RemoveUnitFromAiTeam(IUnit unit)
        {
            IUnitAi unitAi = _agents.GetUnitAi(unit);
            if (unitAi == null)
            {
                throw new AiException("Unit is not added to Ai Team");
            }
            if (!string.IsNullOrEmpty(unit.Squad))
            {
                RemoveUnitFromSquad(unitAi);
            }
            _agents.RemoveUnit(unit);
        }

        void AddUnitToSquad(IUnitAi unitAi)
        {
            // GetOrCreateSquad creates the squad when its first member joins. Removal and route
            // assignment use GetSquad, so they expect the squad to exist already.
            Squad.ISquad squad = _squads.GetOrCreateSquad(unitAi.Unit.Squad);
            squad.AddUnit(unitAi);
        }

        public void RemoveUnitFromSquad(IUnitAi unitAi)
        {
            Squad.ISquad squad = _squads.GetSquad(unitAi.Unit.Squad);
            squad.RemoveUnit(unitAi);
        }


        public IUnit GetUnitByIgUnit(IgUnit unit)
        {
            return _units.GetUnitByIgUnit(unit);
        }

        public IUnitAi GetUnitAIByIgUnit(IgUnit unit)
        {
            IUnit u = GetUnitByIgUnit(unit);
            return _agents.GetUnitAi(u);
        }

        /// <summary>
        /// Returns null, never an empty array, when the target is not registered or no agent knows
        /// about it.
        /// </summary>
        public IgUnit[] GetEnemiesThatSeeUnit(IgUnit target)
        {
            IUnit targetAI = GetUnitByIgUnit(target);
            if (targetAI == null)
            {
                return null;
            }
            IgUnit[] res = new IgUnit[0];
            foreach (IUnitAi u in _agents.Agents)
            {
                if (u.Unit.IgUnit == null)
                {
                    continue; // Not yet init
                }
                if(u.Unit.IsDead)
                {
                    continue; // Dead
                }
                // Sides are compared with the target IgUnit's own side field, not with the
                // registered unit's Side.
                if (u.Unit.Side == target.side)
                {
                    continue; // Friend
                }
                if (u.Perception == null)
                {
                    continue;
                }
                // Known targets are matched by reference against the target's registered IUnit;
                // ArrayAppendUnique keeps each seeing unit only once.
                if(u.Perception.GetKnownTargets().Where(t => t == targetAI).Count() > 0)
                {
                    IgUtils.ArrayAppendUnique(ref res, u.Unit.IgUnit);
                }
            }
            if (res.Length == 0)
            {
                return null;
            }
            return res;
        }


        /// <summary>
        /// Both getters copy the collection into a new array, so callers can keep the array while
        /// the collection changes.
        /// </summary>
        public IUnit[] getAllUnits()
        {
            return _units.AllUnits.ToArray();
        }


        public IUnit[] getUnitsBySide(IgUnit.Side side)
        {
            return _units.GetAllUnitsBySide(side).ToArray();
        }
    }
}
