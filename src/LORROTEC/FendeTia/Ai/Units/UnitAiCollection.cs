/*
 * Keeps the list of unit AIs for the AI team and picks which one acts next. Init fills the list
 * from live units unless a save is being loaded. Update drops dead agents, refreshes perceptions
 * when flagged and lets each agent switch behaviour. GetNextAction prefers the last acting unit,
 * otherwise walking agents by squad and turn priority and taking squad actions before a unit's
 * own. NeedUpdatePerceptions re-arms the perception pass, which runs once per flag.
 */
namespace LORROTEC.FendeTia.Ai.Units {
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using AI.Units;
  using Services;

  [SaveGameSerialize]
  public class UnitAiCollection : IInitializableService, IServiceCreator, IUnitAiCollection {

    [Serialize]
    private readonly List<IUnitAi> _agents = new List<IUnitAi>();
    [DoNotSerialize]
    private ILogger _logger;
    [DoNotSerialize]
    private IServiceLocator _locator;
    /// <summary>
    /// Starts true so the first Update runs a perception pass, and is cleared at the end of each
    /// pass.
    /// </summary>
    [DoNotSerialize]
    private bool _needUpdatePerceptions = true;
    [DoNotSerialize]
    private TurnPriorityCalculator _calculator;
    [DoNotSerialize]
    private IUnitCollection _units;
    [DoNotSerialize]
    private IAttackRegistry _attacks;
    public UnitAiCollection() { }

    public IEnumerable<IUnitAi> Agents {
      get {
        return _agents;
      }
    }

    public void Init(IServiceLocator locator) {
      _locator = locator;
      _logger = locator.FindService<ILogger>();
      _calculator = locator.FindService<TurnPriorityCalculator>();
      _units = locator.FindService<IUnitCollection>();
      _attacks = locator.FindService<IAttackRegistry>();
      // On load the agent list comes from the save, so only the service references are refreshed
      // here.
      if (locator.IsDeserialization()) {
        return;
      }
      IgUnit.Side team = AiSettings.Instance.AiTeam;
      foreach (IUnit u in _units.GetAliveUnitsBySide(team)) {
        AddUnit(u);
      }
      _logger.Debug("Found " + _agents.Count + " units in " + team);
    }

    /// <summary>
    /// Throws if the unit already has an agent, so each unit maps to at most one AI.
    /// </summary>
    public IUnitAi AddUnit(IUnit unit) {
      IUnitAi agent = _agents.FirstOrDefault(a => a.Unit == unit);
      if (agent != null) {
        throw new AiException("Unit #" + unit.Id + " already added");
      }
      agent = CreateUnitAi(unit);
      _agents.Add(agent);
      return agent;
    }

    /// <summary>
    /// Boss and turret stat ids get dedicated AI classes; any other stat id gets the default
    /// UnitAi.
    /// </summary>
    private IUnitAi CreateUnitAi(IUnit unit) {
      if (unit.StatId == "MEX_BOSS_Machinegun") {
        return new MexBossMachinegunAi(unit, _locator);
      }
      if (unit.StatId == "KOR_BOSS_grenade") {
        return new KorBossGrenadeAi(unit, _locator);
      }
      if (unit.StatId == "KOR_FlameTurret") {
        return new KorFlameTurretAi(unit, _locator);
      }
      if (unit.StatId == "SAM_BOSS_Assault") {
        return new SamBossAssaultAi(unit, _locator);
      }
      return new UnitAi(unit, _locator);
    }

    /// <summary>
    /// Throws for a unit not under AI control. After removal, every remaining agent is told, so its
    /// perception can drop the unit.
    /// </summary>
    public void RemoveUnit(IUnit unit) {
      IUnitAi agent = _agents.FirstOrDefault(a => a.Unit == unit);
      if (agent == null) {
        throw new AiException("Unit #" + unit.Id + " is not under AI control");
      }
      _agents.Remove(agent);
      foreach (var ai in _agents) {
        ai.OnRemoveUnit(unit);
      }
    }

    public IUnitAi GetUnitAi(IUnit unit) {
      return _agents.FirstOrDefault(a => a.Unit == unit);
    }

    public void OnNewTurn() {
      foreach (var ai in _agents) {
        ai.OnNewTurn();
      }
    }

    public void OnDeserialized(IServiceLocator locator) {
      foreach (IUnitAi ai in _agents) {
        ai.OnDeserialized(locator);
      }
      _logger.Debug("Deserialized " + _agents.Count + " units in " + AiSettings.Instance.AiTeam);
    }

    public void Update() {
      RemoveDeadUnits();
      if (_needUpdatePerceptions) {
        UpdatePerceptions();
        // The attack registry is cleared only on updates that ran a perception pass.
        _attacks.Clear();
      }
      for (int i = 0; i < _agents.Count; i++) {
        _agents[i].Update();
      }
    }

    /// <summary>
    /// Keeps the same unit acting while it still yields an available action. Otherwise agents are
    /// ordered by the unit's squad string, then by priority formatted as 8 zero-padded digits so
    /// string order matches numeric order; for example, 12 as 00000012 sorts before 100 as
    /// 00000100. The last unit is skipped because it was just tried. The ref is set to the unit
    /// that acted, or to null when none did.
    /// </summary>
    public IAiAction GetNextAction(ref IUnitAi _lastUnit) {
      IAiAction act = null;
      if (_lastUnit != null) {
        act = GetNextActionFor(_lastUnit);
        if (act != null && act.IsAvaliableAction) {
          return act;
        }
      }
      var sorted = _agents.OrderBy(ai => ai.Unit.Squad).ThenBy(ai => _calculator.GetPriority(ai.Unit).ToString("D8"));
      foreach (var agent in sorted) {
        if (agent == _lastUnit) {
          continue;
        }
        act = GetNextActionFor(agent);
        if (act != null && act.IsAvaliableAction) {
          _lastUnit = agent;
          return act;
        }
      }
      _lastUnit = null;
      return null;
    }

    /// <summary>
    /// Null, detached or dead agents get no action. A squad action wins over the unit's own, and
    /// only the unit's own action activates its unit. Any exception is logged as a warning and
    /// treated as no action, so one failing agent does not stop the selection loop.
    /// </summary>
    public IAiAction GetNextActionFor(IUnitAi unitAi) {
      if (unitAi == null || unitAi.Unit == null || unitAi.Unit.IgUnit == null || unitAi.Unit.IsDead) {
        return null;
      }
      try {
        IAiAction act = null;
        if (unitAi.Squad != null) {
          act = unitAi.Squad.GetNextAction();
          if (act != null && act.IsAvaliableAction) {
            _logger.Debug("Squad #" + unitAi.Squad.Name + " created action \"" + act.GetType().Name + "\"");
            return act;
          }
        }
        act = unitAi.GetNextAction();
        if (act != null && act.IsAvaliableAction) {
          _logger.Debug("Unit #" + unitAi.Unit.Id + " created action \"" + act.GetType().Name + "\"");
          act.Unit.Activate();
          return act;
        }
      } catch (Exception e) {
        _logger.Warn("Handled exception in MainAi.GetNextAction(): " + e);
      }
      return null;
    }

    public void DrawGizmos() {
      foreach (IUnitAi agent in _agents) {
        agent.DrawGizmos();
      }
    }

    private void RemoveDeadUnits() {
      _agents.RemoveAll(u => u.Unit.IsDead);
    }

    private void UpdatePerceptions() {
      UnityEngine.Debug.Log("Update AI Perceptions");
      IEnumerable<IUnit> enemies = _units.GetAliveUnitsBySide(AiUtils.GetEnemySide(AiSettings.Instance.AiTeam));
      for (int i = 0; i < _agents.Count; i++) {
        IUnitAi agent = _agents[i];
        IUnit unit = agent.Unit;
        if (unit.IsDead) {
          continue;
        }
        if (agent.Perception == null) {
          continue;
        }
        agent.Perception.Update();
        // Each pair is visited once (j > i) and checked both ways. A unit not yet ReadyToFight
        // that has an ally in view range who is panicking or burning escalates to ReadyToFight.
        // Line of sight is tested once, from unit toward unit2, and serves both directions.
        for (int j = i + 1; j < _agents.Count; j++) {
          IUnitAi agent2 = _agents[j];
          IUnit unit2 = agent2.Unit;
          if (unit2.IsDead) {
            continue;
          }
          if (agent2.Perception == null) {
            continue;
          }
          bool c1 = false;
          if (unit.PerceptionState != PerceptionState.ReadyToFight && unit.CheckInVisibilityRange(unit2)) {
            if (unit2.IsInPanic() || unit2.IsBurning()) {
              c1 = true;
            }
          }
          bool c2 = false;
          if (unit2.PerceptionState != PerceptionState.ReadyToFight && unit2.CheckInVisibilityRange(unit)) {
            if (unit.IsInPanic() || unit.IsBurning()) {
              c2 = true;
            }
          }
          if (c1 || c2) {
            if (unit.CheckNoObstacles(unit2)) {
              if (c1) {
                agent.Perception.EscalateState(PerceptionState.ReadyToFight);
              }
              if (c2) {
                agent2.Perception.EscalateState(PerceptionState.ReadyToFight);
              }
            }
          }
        }
        // Enemies just added to this perception are skipped; the others, if within range and
        // unobstructed, are marked visible.
        foreach (IUnit enemy in enemies) {
          if (!agent.Perception.EnemyJustAdded(enemy) && unit.CheckInVisibilityRange(enemy)) {
            if (unit.CheckNoObstacles(enemy)) {
              agent.Perception.SetVisible(enemy);
            }
          }
        }
      }
      _needUpdatePerceptions = false;
    }

    public void NeedUpdatePerceptions() {
      _needUpdatePerceptions = true;
    }

  }

}
