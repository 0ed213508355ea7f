/*
 * Runs a boss upgrade effect as a one-shot AI action. Execute applies
 * SamBossAssaultAi.BossEvolutionFx for the stored upgrade, adds rage particles and a rage sound at
 * stage 3, fires a BossChangeState event carrying the stage, and marks itself completed in the
 * same call. Because of that, Update and Interrupt have nothing left to do.
 */
namespace LORROTEC.FendeTia.Ai.Units {
  using LORROTEC.FendeTia.AI;
  using LORROTEC.FendeTia.AI.Units;

  [SaveGameSerialize]
  public class SamBossEvolutionFxAction : IAiAction {

    [Serialize]
    private SamBossAssaultAi.Upgrade upgrade;

    [Serialize]
    private int stage;

    public SamBossEvolutionFxAction() {
      Grouped = false;
    }

    public SamBossEvolutionFxAction(IUnit unit, SamBossAssaultAi.Upgrade upgrade, int stage) {
      Grouped = false;
      Unit = unit;
      this.upgrade = upgrade;
      this.stage = stage;
    }

    /// <summary>
    /// Always true, so the action-selection loop in UnitAiCollection never passes this action over
    /// as unavailable.
    /// </summary>
    public bool IsAvaliableAction {
      get {
        return true;
      }
    }

    [Serialize]
    public IUnit Unit {
      get;
      private set;
    }

    [Serialize]
    public bool Grouped {
      private get;
      set;
    }

    [Serialize]
    public AiActionState State {
      get;
      private set;
    }

    /// <summary>
    /// True once State has left NotStarted and InProgress, so a failed or completed action counts as
    /// finished.
    /// </summary>
    public bool Finished {
      get {
        return State != AiActionState.NotStarted && State != AiActionState.InProgress;
      }
    }

    public void Execute() {
      SamBossAssaultAi.BossEvolutionFx(Unit, upgrade);

      if (stage == 3) {
        Unit.IgUnit.resources.PlayParticlesImpl("FX_Rage", 1);
        IgAudioSourceControl.PlayAudioSource(Unit.IgUnit.gameObject.transform, "Rage_sound");
      }

      BrideRiaEvent.Fire(new BrideRiaEvent.BossChangeState() {
        unit = Unit.IgUnit,
        stage = stage
      });

      // Set in the same call, so Finished is already true when Execute returns.
      State = AiActionState.SuccessfullyCompleted;
    }

    public void Update() { }

    public void Interrupt() { }

    public void DrawGizmos() { }

  }

}
