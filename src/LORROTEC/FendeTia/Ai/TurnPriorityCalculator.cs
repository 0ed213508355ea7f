using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai
{
    public class TurnPriorityCalculator : IInitializableService
    {
        private ILogger _logger;

        public TurnPriorityCalculator()
        {
        }

        public void Init(IServiceLocator locator)
        {
            _logger = locator.FindService<ILogger>();
        }

        /// <summary>
        /// HARD adds current HP to the class priority, so units of the same class are ordered by
        /// health. NORMAL uses the class alone, and lower difficulties fall back to unit Id.
        /// </summary>
        public int GetPriority(IUnit unit)
        {
            var diff = AiSettings.Instance.Difficulty;
            if (diff >= IgMissionDifficulty.HARD)
            {
                var priority = GetPriorityByClass(unit);
                return priority + unit.Hp;
            }
            if (diff >= IgMissionDifficulty.NORMAL)
            {
                return GetPriorityByClass(unit);
            }
            return unit.Id;
        }

        /// <summary>
        /// Spaced in steps of 1000 so that adding HP on HARD normally keeps the class order, as
        /// long as HP stays under the gap between classes.
        /// </summary>
        private int GetPriorityByClass(IUnit unit)
        {
            var unitClass = unit.UnitClass;
            switch (unitClass)
            {
                case IgUnit.Class.Scout:
                    return 1;

                case IgUnit.Class.Sniper:
                    return 1000;

                case IgUnit.Class.Assault:
                    return 2000;

                case IgUnit.Class.Grenade:
                    return 3000;

                case IgUnit.Class.Machinegun:
                    return 4000;

                case IgUnit.Class.Boss:
                    return 5000;

                case IgUnit.Class.Suicide:
                    return 10;

                case IgUnit.Class.Medico:
                    return 4500;

                case IgUnit.Class.Everyman:
                case IgUnit.Class.Console:
                    return 100000;

                case IgUnit.Class.Hostage:
                    return 2000;
                
                // Any class not listed gets 10000 and a debug log entry.
                default:
                    _logger.Debug("Can't find priority for class " + unitClass);
                    return 10000;
            }
        }
    }
}
