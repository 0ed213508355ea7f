/*
 * Gives one AI-controlled unit its perception and behaviour. The constructor takes both services
 * from the locator, binds them to the unit and picks the first behaviour. Each Update lets the
 * switcher replace the behaviour, and GetNextAction asks the current behaviour for an action.
 * Spotting a new enemy interrupts any path the unit is following.
 */
namespace LORROTEC.FendeTia.Ai.Units {
  using System;
  using System.Linq;
  using System.Text;
  using AI.Units;
  using Behaviours;
  using LORROTEC.FendeTia.Ai.Services;
  using LORROTEC.FendeTia.Ai.Squad;
  using LORROTEC.FendeTia.Ai.Units.Roles;
  using UnityEngine;
  using Debug = UnityEngine.Debug;
  using Object = System.Object;

  [SaveGameSerialize]
  public class UnitAi : IUnitAi {

    [Serialize]
    private IPerception _perception;

    [Serialize]
    private UnitBehaviourSwitcher _switcher;

    [Serialize]
    private IBehaviour _behaviour;

    public UnitAi() { }

    public UnitAi(IUnit unit, IServiceLocator locator) {
      Unit = unit;
      Perception = locator.FindService<IPerception>();
      Perception.Unit = unit;
      Perception.NewEnemySpotted += u => { Unit.InterruptFollowPath(); };
      _switcher = locator.FindService<UnitBehaviourSwitcher>();
      _switcher.UnitAi = this;
      Behaviour = _switcher.CheckForBehaviourUpdate();
    }

    /// <summary>
    /// Attaches the same enemy-spotted handler that the constructor attaches, for an instance
    /// restored from a save rather than built by that constructor.
    /// </summary>
    public void OnDeserialized(IServiceLocator locator) {
      Perception.NewEnemySpotted += u => { Unit.InterruptFollowPath(); };
    }

    [Serialize]
    public IUnit Unit { get; private set; }

    [Serialize]
    public ISquad Squad { get; set; }

    [DoNotSerialize]
    public IBehaviour Behaviour {
      get {
        return _behaviour;
      }
      // Gives every assigned behaviour a back-reference to this AI, so the value must not be null.
      private set {
        _behaviour = value;
        _behaviour.UnitAi = this;
      }
    }

    public void ChangeBehaviour(IBehaviour beh) {
      Behaviour = beh;
    }

    [Serialize]
    public IPerception Perception { get; private set; }

    [Serialize]
    public IUnitRole Role { get; set; }

    public void OnNewTurn() {
      Perception.OnNewTurn();
      Behaviour.OnNewTurn();
    }

    public void OnRemoveUnit(IUnit removedUnit) {
      if (Perception != null) {
        Perception.OnRemoveUnit(removedUnit);
      }
    }

    /// <summary>
    /// A null result from the switcher means the current behaviour is kept.
    /// </summary>
    public void Update() {
      var b = _switcher.CheckForBehaviourUpdate();
      if (b != null) {
        Behaviour = b;
      }
    }

    public IAiAction GetNextAction() {
      return Behaviour.SelectAction();
    }

    /// <summary>
    /// Dead units draw nothing, and perception gizmos are drawn only when the settings ask for
    /// them.
    /// </summary>
    public void DrawGizmos() {
      if (Unit.IsDead) {
        return;
      }
      Unit.DrawGizmos();
      if (AiSettings.Instance.DrawPerception) {
        Perception.DrawGizmos();
      }
    }

    /// <summary>
    /// The Hunter and Depredator lines appear only while the unit's AttackUnit is set and alive.
    /// </summary>
    public override string ToString() {
      var sb = new StringBuilder();
      sb.AppendLine(Unit.ToString());
      sb.AppendLine("Behaviour: " + (Behaviour == null ? "None" : Behaviour.BehaviourType.ToString()));
      sb.AppendLine("Role: " + (Role == null ? "None" : Role.ToString()));
      sb.Append(Perception.ToString());
      sb.AppendLine(string.Empty);
      if (Unit != null && Unit.DummyMode) {
        sb.AppendLine("Dummy Mode Regim");
      }
      if (Unit != null && Unit.BehaviourType == BehaviourType.Hunter && Unit.AttackUnit != null &&
         Unit.AttackUnit.alive) {
        sb.AppendLine("Hunter for: " + Unit.AttackUnit.statId);
      }
      if (Unit != null && Unit.BehaviourType == BehaviourType.Depredator && Unit.AttackUnit != null &&
         Unit.AttackUnit.alive) {
        sb.AppendLine("Wreck target: " + Unit.AttackUnit.name);
      }
      return sb.ToString();
    }

  }

}
