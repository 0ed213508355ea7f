/*
 * Wraps an IgUnit as an IUnit for the AI. Most properties read straight through to the wrapped
 * unit or its parms, and a few derive values such as movement and attack reach. The methods
 * forward perception checks, path following, attacks and skill use to the combat and grid
 * singletons. Perception state, patrol route and destination points are written back to the IgUnit
 * rather than held here. Ids come from a static counter shared by every Unit built from an IgUnit.
 */
namespace LORROTEC.FendeTia.AI.Units {
  using System;
  using System.Collections.Generic;
  using System.Text;
  using LORROTEC.FendeTia.Ai.Units;
  using LORROTEC.FendeTia.Ai.Units.Behaviours;
  using UnityEngine;
  using Ai;

  [SaveGameSerialize]
  public class Unit : IUnit {

    /// <summary>
    /// Multiplier chosen by perception state index: index 0 halves the base range and index 1 keeps
    /// it. The cast of the state to int must stay within these two entries.
    /// </summary>
    [DoNotSerialize]
    private static readonly float[] _visibilityKoeff = new[] { 0.5f, 1.0f };

    [DoNotSerialize]
    private static readonly float[] _audibilityKoeff = new[] { 0.5f, 1.0f };
    /// <summary>
    /// Shared by every Unit; each wrapping constructor takes its current value and then increments
    /// it.
    /// </summary>
    [Serialize]
    private static int _counter = 0;
    [Serialize]
    private readonly IgUnit _unit;

    /// <summary>
    /// Leaves Id at -1 with no wrapped unit; only the IgUnit constructor draws an id from the
    /// counter.
    /// </summary>
    public Unit() {
      Id = -1;
    }

    /// <summary>
    /// Post-increment: the first unit wrapped gets Id 0, the next gets 1, and so on.
    /// </summary>
    public Unit(IgUnit unit) {
      Id = _counter++;
      _unit = unit;
    }

    [Serialize]
    public int Id { get; private set; }

    public IgUnit IgUnit {
      get {
        return _unit;
      }
    }

    public Vector3 Position {
      get {
        return _unit.position;
      }
    }

    public IgCoord Coord {
      get {
        return _unit.coord;
      }
    }

    public float Angle {
      get {
        return _unit.angle;
      }
    }

    public int Ap {
      get {
        return _unit.ap;
      }
    }

    public int MaxAp {
      get {
        return _unit.maxAp;
      }
    }

    public int Hp {
      get {
        return _unit.health;
      }
    }

    public int MaxHp {
      get {
        return _unit.maxHealth;
      }
    }

    public int Armor {
      get {
        return _unit.actualArmor;
      }
    }

    public int MaxArmor {
      get {
        return _unit.maxArmor;
      }
    }

    public bool IsDead {
      get {
        return _unit.dead;
      }
    }

    public IgUnit.Side Side {
      get {
        return _unit.side;
      }
    }

    /// <summary>
    /// Empty string rather than null when the unit has no primary skill; the primary cost and range
    /// below fall back to 0 the same way.
    /// </summary>
    public string PrimaryAttackName {
      get {
        return _unit.parms.primary == null ? string.Empty : _unit.parms.primary.id;
      }
    }

    public IgUnit.Class UnitClass {
      get {
        return _unit.parms.clas;
      }
    }

    public string StatId {
      get {
        return _unit.statId;
      }
    }

    public int MoveCost {
      get {
        return _unit.moveCost;
      }
    }

    /// <summary>
    /// Available movement distance
    /// </summary>
    public int MovementDistanceAvailable {
      // Integer division of current AP by move cost, so leftover AP is dropped: 7 AP at cost 2
      // gives 3 moves.
      get {
        return Ap / MoveCost;
      }
    }

    public int PrimaryAttackCost {
      get {
        return _unit.parms.primary == null ? 0 : _unit.parms.primary.actualUseCost;
      }
    }

    public int SecondaryACost {
      get {
        return _unit.parms.secondaryA.actualUseCost;
      }
    }

    public int SecondaryBCost {
      get {
        return _unit.parms.secondaryB.actualUseCost;
      }
    }

    public int PrimaryAttackRange {
      get {
        return _unit.parms.primary == null ? 0 : _unit.parms.primary.range;
      }
    }

    /// <summary>
    /// Reach over a whole turn, starting from max AP rather than current AP. It subtracts the
    /// primary attack cost (clamped at 0), turns the rest into whole moves and adds the attack
    /// range. With maxAp 10, cost 4, move cost 2 and range 5: 6/2 = 3 moves, and 3 + 5 = 8.
    /// </summary>
    public int TurnAttackRange {
      get {
        int remainingAp = Mathf.Max(0, _unit.maxAp - PrimaryAttackCost);
        int moveCount = remainingAp / MoveCost;
        return moveCount + PrimaryAttackRange;
      }
    }

    /// <summary>
    /// Scales the live unit's base range by its current perception state and clamps a negative
    /// result to 0; VisibilityRange and CheckInVisibilityRange both go through this. A range of 10
    /// in state index 0 gives 5.
    /// </summary>
    public static float CalculateVisibilityRange(IgUnit unit) {
      float v = unit.visibilityRange * _visibilityKoeff[(int)unit.perceptionState];
      return v < 0 ? 0 : v;
    }

    /// <summary>
    /// Same formula for a unit known only as stat data; the base range is picked from the stat's
    /// per-difficulty array by the mission difficulty index.
    /// </summary>
    public static float CalculateVisibilityRange(IgDatabase.Stat unitStat, IgMissionDifficulty md, PerceptionState ps) {
      float v = unitStat.visibility_range[(int)(IgMissionDifficultyIndex)md] * _visibilityKoeff[(int)ps];
      return v < 0 ? 0 : v;
    }

    public float VisibilityRange { get { return CalculateVisibilityRange(_unit); } }

    /// <summary>
    /// Mirrors the visibility formula, using the audibility base range and its own multipliers.
    /// </summary>
    public float AudibilityRange {
      get {
        float v = _unit.audibilityRange * _audibilityKoeff[(int)PerceptionState];
        return v < 0 ? 0 : v;
      }
    }

    public BehaviourType BehaviourType {
      get {
        return _unit.behaviourType;
      }
    }

    public bool DummyMode {
      get {
        return _unit.dummyMode;
      }
    }

    [Serialize]
    public IgUnit AttackUnit { get; set; }

    public string Squad {
      get {
        return _unit.squad;
      }
    }

    /// <summary>
    /// Stored on the wrapped IgUnit, so setting it here changes the game unit directly and this
    /// wrapper keeps no copy.
    /// </summary>
    [DoNotSerialize]
    public PerceptionState PerceptionState {
      get {
        return _unit.perceptionState;
      }
      set {
        _unit.perceptionState = value;
      }
    }

    [DoNotSerialize]
    public IgPatrolRoute Route {
      get {
        return _unit.personalRoute;
      }
      set {
        _unit.personalRoute = value;
      }
    }

    [DoNotSerialize]
    public IgDestinationPoints DestinationPoints {
      get {
        return _unit.destinationPoints;
      }
      set {
        _unit.destinationPoints = value;
      }
    }

    public bool IsBurning() {
      return IgCombat.i.CheckSkillEffect(_unit, "p_burn");
    }

    public bool IsInPanic() {
      return IgCombat.i.CheckSkillEffect(_unit, x => x.skill.isPanic);
    }

    public bool IsInSmoke() {
      return AiUtils.IsInSmoke(Coord);
    }

    public bool IgnoreSmoke() {
      return IgUnit.parms.primary != null ? IgUnit.parms.primary.targetIgnoreSmoke : false;
    }

    public IEnumerable<IgCombat.SkillEffect> GetSkillEffects() {
      return IgCombat.instance.GetSkillEffects(_unit);
    }

    public void Activate() {
      BrideRia.instance.SelectAlly(_unit, true);
    }

    /// <summary>
    /// Returns whether path following started. The camera tracks the moving unit only when turbo
    /// mode is off, and nothing is tracked when the path is refused.
    /// </summary>
    public bool TryToFollowPath(IgCombat.PathDetails pathDetails) {
      if (IgCombat.instance.TryFollowPath(_unit, pathDetails)) {
        if (!IgCombat.i.turboMode) {
          BrideRia.instance.TrackUnitWhileFollowPath(_unit);
        }
        return true;
      }
      return false;
    }

    public void InterruptFollowPath() {
      _unit.InterruptFollowPath();
    }

    public void LookAt(Vector3 pos) {
      _unit.FaceTarget(pos);
    }

    public bool CheckNoObstacles(IUnit otherUnit) {
      return IgCombat.CheckVisibility(_unit, otherUnit.IgUnit);
    }

    /// <summary>
    /// Uses a two-step test: a cheap square box of cells first, then the exact distance. The box
    /// half-width is the range in cells, truncated, plus one cell of margin. For example, range 7.5
    /// with cellSize 2 gives 4 cells, so a unit 5 rows away is rejected without computing cell
    /// centres.
    /// </summary>
    public bool CheckInVisibilityRange(IUnit otherUnit) {
      IgGrid grid = BrideRia.instance.grid;
      float visibilityRange = VisibilityRange;
      int dist = (int)(visibilityRange / grid.cellSize) + 1;
      if (Mathf.Abs(_unit.coord.row - otherUnit.Coord.row) > dist ||
         Mathf.Abs(_unit.coord.col - otherUnit.Coord.col) > dist) {
        return false;
      }
      // Measures between cell centres, not actual positions, and compares squared lengths of the
      // flattened offset, so no square root is taken.
      Vector3 pos1 = grid.CalcCellCenter(Coord);
      Vector3 pos2 = grid.CalcCellCenter(otherUnit.Coord);
      Vector2 delta = (pos1 - pos2).To2D();
      return delta.sqrMagnitude <= visibilityRange * visibilityRange;
    }

    /// <summary>
    /// Same box-then-distance test as visibility, using the audibility range instead.
    /// </summary>
    public bool CheckInAudibilityRange(IUnit otherUnit) {
      IgGrid grid = BrideRia.instance.grid;
      float AudibilityRangeLoc = AudibilityRange;
      int dist = (int)(AudibilityRangeLoc / grid.cellSize) + 1;
      if (Mathf.Abs(_unit.coord.row - otherUnit.Coord.row) > dist ||
         Mathf.Abs(_unit.coord.col - otherUnit.Coord.col) > dist) {
        return false;
      }
      Vector3 pos1 = grid.CalcCellCenter(Coord);
      Vector3 pos2 = grid.CalcCellCenter(otherUnit.Coord);
      Vector2 delta = (pos1 - pos2).To2D();
      return delta.sqrMagnitude <= AudibilityRangeLoc * AudibilityRangeLoc;
    }

    /// <summary>
    /// Checks range only, with no line-of-sight test, and returns false without a primary skill;
    /// CanAttackFromHere pairs it with CheckNoObstacles.
    /// </summary>
    public bool CheckInAttackRange(IUnit target) {
      IgSkill skill = _unit.parms.primary;
      if (skill == null) {
        return false;
      }
      return IgCombat.instance.CheckSkillRange(skill, _unit.coord, target.IgUnit);
    }

    /// <summary>
    /// First asks the combat code whether the primary skill can be used on the target with no
    /// target cell (IgCoord.invalid). If so and the skill uses a custom zone, the target's
    /// coordinate must also lie inside that zone, while a unit with no zone set passes.
    /// </summary>
    public bool CanAttackNow(IUnit target) {
      bool avaliableSkill = _unit.parms.primary == null ? false :
          IgCombat.instance.CanUseSkill(_unit.parms.primary, target.IgUnit, IgCoord.invalid) == IgCombat.CantUseSkill.Ok;
      if (avaliableSkill) {
        if (_unit.parms.primary.zone == IgSkill.Zone.Custom || _unit.parms.primary.zone == IgSkill.Zone.Custom_Single) {
          IgZone zone = _unit.GetSkillCustomZone(_unit.parms.primary);
          if (zone != null) {
            return zone.Check(target.Coord);
          } else {
            return true; // no custom zone - can attack
          }
        } else {
          return true;
        }
      }
      return false;
    }

    public bool CanAttackFromHere(IUnit target) {
      return CheckInAttackRange(target) && CheckNoObstacles(target);
    }

    /// <summary>
    /// Any skill type other than the two secondaries, including unknown ones, falls through to the
    /// primary skill. A missing skill returns false without calling the combat code.
    /// </summary>
    public bool TryAttack(IUnit target, IgSkill.Type skillType) {
      switch (skillType) {
      case IgSkill.Type.SecondaryA:
        return _unit.parms.secondaryA != null && IgCombat.instance.TryUseSkill(_unit.parms.secondaryA, target.IgUnit);
      case IgSkill.Type.SecondaryB:
        return _unit.parms.secondaryB != null && IgCombat.instance.TryUseSkill(_unit.parms.secondaryB, target.IgUnit);
      case IgSkill.Type.Primary:
      default:
        return _unit.parms.primary != null && IgCombat.instance.TryUseSkill(_unit.parms.primary, target.IgUnit);
      }
    }

    /// <summary>
    /// Cell-targeted variant: logs the chosen skill and cell, and for any type outside the three
    /// known ones it logs an error and returns false.
    /// </summary>
    public bool TryAttack(IgCoord pos, IgSkill.Type skillType) {
      switch (skillType) {
      case IgSkill.Type.Primary:
        DebugLog("Unit #" + Id + " using primary skill at " + pos);
        return _unit.parms.primary != null && IgCombat.instance.TryUseSkill(_unit.parms.primary, pos);
      case IgSkill.Type.SecondaryA:
        DebugLog("Unit #" + Id + " using secondaryA skill at " + pos);
        return IgCombat.instance.TryUseSkill(_unit.parms.secondaryA, pos);
      case IgSkill.Type.SecondaryB:
        DebugLog("Unit #" + Id + " using secondaryB skill at " + pos);
        return IgCombat.instance.TryUseSkill(_unit.parms.secondaryB, pos);
      default:
        Debug.LogError("Can't attack with skill " + skillType);
        return false;
      }
    }

    /// <summary>
    /// Multi-cell variant: hands every position to a single UseSkill call, with the same logging
    /// and error fallback as the single-cell overload.
    /// </summary>
    public bool TryAttack(IgCoord[] positions, IgSkill.Type skillType) {
      switch (skillType) {
      case IgSkill.Type.Primary:
        DebugLog("Unit #" + Id + " attacking " + positions.Length + " cells with primary skill");
        return _unit.parms.primary != null && IgCombat.instance.UseSkill(_unit.parms.primary, positions);
      case IgSkill.Type.SecondaryA:
        DebugLog("Unit #" + Id + " attacking " + positions.Length + " cells with secondaryA skill");
        return IgCombat.instance.UseSkill(_unit.parms.secondaryA, positions);
      case IgSkill.Type.SecondaryB:
        DebugLog("Unit #" + Id + " attacking " + positions.Length + " cells with secondaryB skill");
        return IgCombat.instance.UseSkill(_unit.parms.secondaryB, positions);
      default:
        Debug.LogError("Can't attack with skill " + skillType);
        return false;
      }
    }

    private void DebugLog(string s) {
      Debug.Log(s);
    }

    /// <summary>
    /// When setupCamera is set, it stops the camera's threads and looks at the unit for 4 seconds.
    /// If zoom is already 0.5 or more, the same thread also zooms to 0.5; otherwise zoom is left as
    /// is. The skill is then used through UseSkill with the wrapped unit passed in.
    /// </summary>
    public bool TryUseSkill(IgSkill skill, bool setupCamera) {
      if (setupCamera) {
        IgCamera.State state = IgCamera.i.state;
        Vector3 unitPos = BrideRia.instance.grid.RemapFromUnitGrid(_unit.coord);
        const float SelectionViewZoom = 0.5f;
        const float ViewDuration = 4f;
        if (state.zoom < SelectionViewZoom) {
          IgCamera.instance.StopThreads().AddThread(
              new IgCameraLookAt(unitPos, ViewDuration)
          );
        } else {
          IgCamera.instance.StopThreads().AddThread(
              new IgCameraLookAt(unitPos, ViewDuration)
            & new IgCameraZoom(SelectionViewZoom, ViewDuration)
          );
        }
      }
      return IgCombat.instance.UseSkill(skill, _unit, false);
    }

    public bool IsBusy() {
      return _unit.IsBusy();
    }

    public IgZone GetSkillCustomZone(string skillId) {
      return _unit.GetSkillCustomZone(skillId);
    }

    public void SetSkillCustomZone(string skillId, IgZone zone) {
      _unit.SetSkillCustomZone(skillId, zone);
    }

    public void DrawGizmos() { }

    /// <summary>
    /// Multi-line debug summary; Squad shows None when it is null or empty, and the last line has
    /// no trailing newline.
    /// </summary>
    public override string ToString() {
      var sb = new StringBuilder();

      sb.AppendLine("Id: " + Id);

      sb.AppendLine("AP: " + Ap);
      sb.AppendLine("HP: " + Hp);

      sb.AppendLine("Squad: " + (string.IsNullOrEmpty(Squad) ? "None" : Squad.ToString()));

      sb.Append("State: " + PerceptionState);

      return sb.ToString();
    }

  }

}
