/*
 * A unit AI with no decision-making of its own. It never produces actions or behaviours, ignores
 * behaviour changes and turn events, and keeps only the unit it was built for. The constructor
 * ignores the locator and does not assign Perception. OnRemoveUnit therefore forwards removals
 * only when a perception is present, for example one restored by deserialization. ToString labels
 * it as brainless in debug output.
 */
using LORROTEC.FendeTia.AI.Units;
using LORROTEC.FendeTia.Ai.Actions;
using LORROTEC.FendeTia.Ai.Services;
using LORROTEC.FendeTia.Ai.Squad;
using LORROTEC.FendeTia.Ai.Units.Behaviours;
using LORROTEC.FendeTia.Ai.Units.Roles;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai.Units
{
    [SaveGameSerialize]
    public class KorBossGrenadeAi : IUnitAi
    {
        public KorBossGrenadeAi()
        {
        }

        public KorBossGrenadeAi(IUnit unit, IServiceLocator locator)
            : this()
        {
            Unit = unit;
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
        }
        
        public void OnNewTurn()
        {
        }
        
        public void OnRemoveUnit(IUnit removedUnit)
        {
            if (Perception != null)
                Perception.OnRemoveUnit(removedUnit);
        }

        public void Update()
        {
        }

        /// <summary>
        /// Returns null on every call, so this AI never submits an action.
        /// </summary>
        public IAiAction GetNextAction()
        {
            return null;
        }

        public void DrawGizmos()
        {
            // Dead units draw nothing.
            if (Unit.IsDead)
                return;
            Unit.DrawGizmos();
        }

        public override string ToString()
        {
            return "<brainless>";
        }

        #endregion
    }
}
