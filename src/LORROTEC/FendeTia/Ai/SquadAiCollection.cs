/*
 * Owns every squad. On a fresh start it creates one squad for each distinct non-empty squad name
 * found on the unit AIs and fills each with its units. After a load it hands the locator to the
 * saved squads so they can find their services again. Update forwards to each squad, gated by a
 * flag that NeedUpdate sets.
 */
namespace LORROTEC.FendeTia.Ai {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Ai.Squad;
    using LORROTEC.FendeTia.AI;
    using Units;

    [SaveGameSerialize]
    public class SquadAiCollection : Services.IInitializableService, IServiceCreator, ISquadCollection {
        public const string OneTimeActionSquadName = "OneTimeActionSquad";

        [DoNotSerialize] private Services.IServiceLocator _locator;

        [Serialize] private readonly List<ISquad> _squads = new List<ISquad>();

        [DoNotSerialize] private bool _needUpdate = true;

        public SquadAiCollection() {}

        public void Init(Services.IServiceLocator locator) {
            // The locator is kept even during a load, because GetOrCreateSquad passes it to squads
            // created later.
            _locator = locator;
            ILogger logger = locator.FindService<ILogger>();
            IUnitAiCollection aiCollection = locator.FindService<IUnitAiCollection>();
            // On load the squads come from the save, so they are not rebuilt from the agents.
            if (locator.IsDeserialization()) {
                return;
            }
            List<string> squadNames =
                aiCollection.Agents.Select(ai => ai.Unit.Squad)
                    .Where(squadName => !string.IsNullOrEmpty(squadName))
                    .Distinct()
                    .ToList();
            if (squadNames.Any() == false) {
                logger.Debug("Nobody assigned to squad!");
            }
            else {
                logger.Debug("Found " + squadNames.Count + " squads");
            }
            foreach (string squadName in squadNames) {
                ISquad squad = GetOrCreateSquad(squadName);
                squad.AddRange(
                    aiCollection.Agents.Where(ai => ai.Unit.Squad == squadName).Cast<IUnitAi>());
            }
        }

        public void OnDeserialized(Services.IServiceLocator locator) {
            foreach (ISquad squad in _squads) {
                squad.OnDeserialized(locator);
            }
            ILogger logger = locator.FindService<ILogger>();
            logger.Debug("Deserialized " + _squads.Count + " squads");
        }

        /// <summary>
        /// Names must match exactly. A new squad is initialised with the stored locator, so Init
        /// must have run before this is called.
        /// </summary>
        public ISquad GetOrCreateSquad(string squadName) {
            if (String.IsNullOrEmpty(squadName)) {
                throw new AiException("Squad name can't be null or empty!");
            }
            ISquad squad = _squads.FirstOrDefault(s => s.Name == squadName);
            if (squad != null) {
                return squad;
            }
            var squadAi = new SquadAi(squadName);
            squadAi.Init(_locator);
            _squads.Add(squadAi);
            return squadAi;
        }

        public ISquad GetSquad(string squadName) {
            if (String.IsNullOrEmpty(squadName)) {
                throw new AiException("Squad name can't be null or empty!");
            }
            // Returns null when no squad has that name.
            return _squads.FirstOrDefault(s => s.Name == squadName);
        }

        public void Update(AI.Units.IUnit lastUnit) {
            // A null lastUnit always updates every squad. Otherwise the squads update only if
            // NeedUpdate was called since the last update. The flag starts true, so the first call
            // always runs.
            if ((!_needUpdate) && (lastUnit != null)) {
                return;
            }
            _needUpdate = false;
            foreach (ISquad squad in _squads) {
                squad.Update(lastUnit);
            }
        }

        public void NeedUpdate() {
            _needUpdate = true;
        }
    }
}
