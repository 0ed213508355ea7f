/*
 * Drives a turret that makes at most one attempt per turn to fire its primary attack at its own
 * cell. The constructor wires perception to the unit, so that spotting a new enemy interrupts path
 * following, and it fetches the action factory. Neither the event handler nor the factory is
 * serialized, so OnDeserialized must re-attach both after loading. _shotCount is saved and is
 * reset in OnNewTurn, which opens a new firing attempt.
 */
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units.Roles;

namespace LORROTEC.FendeTia.Ai.Units
{
    [SaveGameSerialize]
    public class KorFlameTurretAi : IUnitAi
    {
        [DoNotSerialize] private ActionFactory _actionFactory;
        /// <summary>
        /// Counts firing attempts this turn. Any value above zero blocks further attempts until
        /// OnNewTurn.
        /// </summary>
        [Serialize] private int _shotCount;

        public KorFlameTurretAi()
        {
        }

        public KorFlameTurretAi(IUnit unit, IServiceLocator locator)
            : this()
        {
            Unit = unit;
            Perception = locator.FindService<IPerception>();
            Perception.Unit = unit;
            Perception.NewEnemySpotted += _ => Unit.InterruptFollowPath();
            _actionFactory = locator.FindService<ActionFactory>();
        }

        #region Interfaces

        [Serialize] public IUnit Unit { get; private set; }
        [Serialize] public ISquad Squad { get; set; }
        [Serialize] public IPerception Perception { get; private set; }
        [Serialize] public IUnitRole Role { get; set; }

        [DoNotSerialize] public IBehaviour Behaviour
        {
            get { return null; }
        }

        #endregion

        #region Methods

        public void ChangeBehaviour(IBehaviour beh)
        {
        }

        public void OnDeserialized(IServiceLocator locator)
        {
            Perception.NewEnemySpotted += _ => Unit.InterruptFollowPath();
            _actionFactory = locator.FindService<ActionFactory>();
        }

        public void Update()
        {
        }

        public void OnNewTurn()
        {
            _shotCount = 0;
        }
        
        public void OnRemoveUnit(IUnit removedUnit)
        {
            if (Perception != null)
                Perception.OnRemoveUnit(removedUnit);
        }

        public IAiAction GetNextAction()
        {
            // The counter is increased before Fire runs. A turn where firing fails for lack of AP,
            // or because the action is unavailable, still uses up its single attempt.
            if (_shotCount > 0)
                return null;
            _shotCount++;
            var action = Fire();
            if (action == null || !action.IsAvaliableAction)
                return null;
            return action;
        }

        private IAiAction Fire()
        {
            if (Unit.Ap < Unit.PrimaryAttackCost)
                return null;
            // The target is the turret's own coordinate, so the shot is centred on itself.
            return _actionFactory.CreatePrimaryAttackAction(Unit, Unit.IgUnit.coord);
        }

        public void DrawGizmos()
        {
        }

        #endregion
    }
}
