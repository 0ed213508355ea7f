/*
 * Base for AI behaviours: each one is tied to a single UnitAi and supplies SelectAction for it.
 * The UnitAi setter throws once a unit is attached, so ClearUnitAi must be called before the same
 * behaviour is attached again. ActionFactory and Logger are static, so the first Init fills them
 * for all behaviours and later calls keep those instances.
 */
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.AI.Units;

namespace LORROTEC.FendeTia.Ai.Units.Behaviours
{
    [SaveGameSerialize]
    public abstract class AbstractBehaviour : IInitializableService, IBehaviour
    {
        [Serialize]
        private UnitAi _unit;

        public abstract BehaviourType BehaviourType { get; }

        public abstract IAiAction SelectAction();

        protected AbstractBehaviour()
        {
        }

        public void ClearUnitAi()
        {
            _unit = null;
        }

        [DoNotSerialize]
        public virtual UnitAi UnitAi
        {
            // Subclasses can read the attached unit; outside code can only set it.
            protected get { return _unit; }

            set
            {
                if (_unit != null)
                    throw new AiException("Behaviour already initialized!");
                _unit = value;
            }
        }

        public virtual void OnNewTurn()
        {
        }

        public virtual void OnActionInterrupted(IAiAction action)
        {
        }

        [DoNotSerialize]
        protected static ActionFactory ActionFactory { get; set; }

        [DoNotSerialize]
        protected static ILogger Logger { get; set; }

        public virtual void Init(IServiceLocator locator)
        {
            if (ActionFactory == null)
            {
                ActionFactory = locator.FindService<ActionFactory>();
            }
            if (Logger == null)
            {
                Logger = locator.FindService<ILogger>();
            }
        }
    }
}
