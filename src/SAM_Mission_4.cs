/*
 * Runs a mission in which flipping a switch drops a container onto a zone. Entering the switch
 * trigger points the camera at the switch, and flipping it plays the fall. The fall kills and
 * buries every unit in the zone, raises loot there, puts Calm Team2 units into hunter behaviour
 * and seals the container door. The closed door marks a finished fall, so a load restores the
 * clip's last frame and removes the effect.
 */
using System.Collections;
using UnityEngine;


[SaveGameCoroutineSerialize]
public class SAM_Mission_4 : IgMissionScript
{
  [DoNotSerialize]
  public IgSwitch containerSwitch;

  [DoNotSerialize]
  public GameObject container;

  [DoNotSerialize]
  public GameObject containerFallEffect;

  /// <summary>
  /// The loot offset applied to every container-zone cell once the container has landed.
  /// </summary>
  [DoNotSerialize]
  private const float containerHeight = 2.8f;

  /// <summary>
  /// Selects the bloody or the bloodless fall clip; it is saved so that a load picks the same clip.
  /// </summary>
  [Serialize]
  private bool killedAnyoneByContainer;

  [DoNotSerialize]
  public IgZone containerZone;

  [DoNotSerialize]
  public IgDoor containerDoor;

  /// <summary>
  /// The shadow zone handle added at mission start and removed when the container lands.
  /// </summary>
  [DoNotSerialize]
  private object containerShadowZone;

  public override void OnGameEvent(BrideRiaEvent.Death e)
  {
    base.OnGameEvent(e);

    if (IsLastEnemyDied(e.victim))
    {
      Exec(this.SimpleVictoryFinal("soma4_dialog3", null));
    }
  }

  public void OnGameEvent(BrideRiaEvent.Trigger e)
  {
    if (!e.enter)
      return;
    if (e.trigger != this.containerSwitch.trigger)
      return;
    IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(this.containerSwitch));
  }

  /// <summary>
  /// Hides the switch and deactivates its trigger before the fall starts, so it fires only once.
  /// </summary>
  public void OnGameEvent(BrideRiaEvent.Switch e)
  {
    if (e.swtch != this.containerSwitch)
      return;
    this.containerSwitch.Hide(false);
    this.containerSwitch.trigger.Deactivate();
    Exec(FallingContainerScene());
  }
  
  [DoNotSerialize]
  private static readonly string fallName            = "SEA_Falling_Container_fall";
  [DoNotSerialize]
  private static readonly string fallNoBloodName     = "SEA_Falling_Container_fall_noblood";
  
  /// <summary>
  /// Victims are decided before the fall. The scene waits for the animation event "kill" or the
  /// clip end; when the clip is missing, endTime equals now and there is no wait. The "effect"
  /// event starts the particles.
  /// </summary>
  private IEnumerator FallingContainerScene()
  {
    using (new Cutscene(true))
    {
      var oldCameraState = IgSingletonMonoBehaviour<IgCamera>.i.state; 
      yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(this.container.transform.position, 1f) &
                                                                  new IgCameraZoom(0f, 1f));

      this.killedAnyoneByContainer = HaveVictims();
      string animName = this.killedAnyoneByContainer ? fallName : fallNoBloodName;
      var fall = this.container.animation[animName];
      float endTime = Time.time;
      if (fall != null)
      {
        this.container.animation.CrossFade(animName, 0.5f);
        endTime = Time.time + fall.length;
      }
      var boom = false;
      IgAnimationEventHandler.Subscribe(container, (e) =>
          {
            if (e.stringParameter == "kill")
              boom = true;
            else if (e.stringParameter == "effect")
              this.containerFallEffect.transform.particleSystem.Play(true);
          });

      while (!boom && Time.time < endTime)
        yield return null;

      IgTutorialHacks.blockHints = true;
      IgSingletonMonoBehaviour<BrideRia>.i.shadowmap.RemoveZone(containerShadowZone);
      foreach (var c in this.containerZone.cells)
        IgSingletonMonoBehaviour<BrideRia>.i.SetLootOffset(c, SAM_Mission_4.containerHeight);


      KillByContainer();
      // Objects in the zone are affected both before and after WaitForIdle, with hints blocked in
      // between.
      IgSingletonMonoBehaviour<IgCombat>.i.AffectObjects(null, containerZone.cells, 0, true, null);

      yield return IgMissionScript.WaitForIdle(); 
      
      IgSingletonMonoBehaviour<IgCombat>.i.AffectObjects(null, containerZone.cells, 0, true, null);
      IgTutorialHacks.blockHints = false;

      SetHunterMode();
      
      this.containerDoor.Close();
      this.containerDoor.Lock();

      // Waits out the rest of the clip and the particles before destroying the effect.
      while (Time.time < endTime)
        yield return null;

      while (this.containerFallEffect.transform.particleSystem.IsAlive(true))
        yield return null;
      
      IgUtils.SafeDestroy(ref this.containerFallEffect);

      yield return RandomSkipableDialog("soma4_dialog2");

      yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(oldCameraState));
      
    }
  }
  
  private bool HaveVictims()
  {
    foreach (var unit in IgUnit.units)
      if (unit.alive && this.containerZone.Check(unit.coord))
        return true;
    return false;
  }
  
  /// <summary>
  /// Units already dead in the zone also get a blood spot and are buried; only living ones get
  /// killed, splashed and voiced.
  /// </summary>
  private void KillByContainer()
  {
    foreach (var unit in IgUnit.units)
      if (this.containerZone.Check(unit.coord))
      {
        if (unit.alive)
        {
          IgUtils.PlayGeometricEffect(unit, "Prefabs/FX/Hit/CHA_Blood_Splash_03_FX", "Hit_Container",
            unit.position + new Vector3(0, 1, 0), Vector3.zero, 2f);
          unit.Kill(IgUnit.DieReason.Container, true);
          unit.resources.PlayDieSound();
        }

        unit.CreateBloodSpot(false);
        unit.BuryDeadBody(null, true);
      }
  }

  private void SetHunterMode()
  {
    foreach (var unit in IgUnit.units)
    {
      // Only Calm Team2 units switch to hunter behaviour and become ReadyToFight.
      if (unit.alive == false || unit.side != IgUnit.Side.Team2)
        continue;
      if (unit.perceptionState == LORROTEC.FendeTia.Ai.Units.PerceptionState.Calm)
      {
        IgSingletonMonoBehaviour<IgAi>.i.SwitchUnitBehavior(unit,
          LORROTEC.FendeTia.Ai.Units.Behaviours.BehaviourType.Hunter);
        unit.perceptionState = LORROTEC.FendeTia.Ai.Units.PerceptionState.ReadyToFight;
      }
    }
  }

  public override IEnumerator OnMissionStart()
  {
    IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

    this.containerShadowZone = IgSingletonMonoBehaviour<BrideRia>.i.shadowmap.AddZone(this.containerZone.cells, 0.8f); 
    
    using (new Cutscene(true))
    {
      yield return RandomSkipableDialog("soma4_dialog1");
      var oldCameraState = IgSingletonMonoBehaviour<IgCamera>.i.state; 
      yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
        new IgCameraLookAt(this.container.transform.position, 1f) &
        new IgCameraZoom(0f, 1f));
      yield return IgMissionScript.Wait(2f);

      yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(oldCameraState));
    }

    ShowTask(IgLocTag.TASK_SOMA4_KILL_ENEMIES);
    StartCombat();
  }

  protected override void OnDeserialized()
  {
    base.OnDeserialized();


    IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

    // A closed door means the fall already happened. Playing the clip and setting its time to its
    // length poses the container at the final frame.
    if (this.containerDoor.isClosed)
    {
      string animName = killedAnyoneByContainer ? fallName : fallNoBloodName;
      var fall = this.container.animation[animName];
      if (fall != null)
      {
        this.container.animation.Stop();
        this.container.animation.Play(animName);
        fall.time = fall.length;
      }

      IgUtils.SafeDestroy(ref this.containerFallEffect);
    }
  }
}
