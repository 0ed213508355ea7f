/*
 * Scripts a boss mission in turn-based combat. An intro cutscene plays dialog, upgrades the boss
 * and records its armor, then combat starts. Entering a cell trigger activates the boss, and from
 * then on reinforcements come out through a saloon door at turn starts, cycling through
 * spawnPeriod spawn steps. Damage, death and trigger events set serialized one-shot flags that
 * unlock boss abilities, and they queue cutscene coroutines through Exec. The boss's death runs
 * the victory sequence, and the death of the last player ally ends the mission in defeat.
 */
using System.Linq;

[SaveGameCoroutineSerialize]
public class MEX_Mission_5 : IgMissionScript {
	BrideRia ig { get { return BrideRia.i; } }

	[DoNotSerialize]
	public IgUnit desperado;
	
	[DoNotSerialize]
	public UnityEngine.GameObject explosion;
	
	[DoNotSerialize]
	public IgCellTrigger trigger;
	
	[Serialize]
	private bool desperadoPrimaryEnabled;
	
	[Serialize]
	private bool desperadoSecondaryBEnabled;
	
	/// <summary>
	/// Armor captured right after UpgradeBoss; half of it, by integer division, is the threshold
	/// for mine throwing. For example, 25 gives a threshold of 12.
	/// </summary>
	[Serialize]
	private int desperadoMaxArmor = 0;
	
	/// <summary>
	/// Index into the spawn cycle, wrapping modulo spawnPeriod; with period 3 it runs 0,1,2,0. Each
	/// time it is 0, the auto-spawn base parameters are reset first.
	/// </summary>
	[Serialize]
	private int spawnTurn;
	
	/// <summary>
	/// Set only by EnableDesperadoPrimary; no spawning happens until it is true.
	/// </summary>
	[Serialize]
	private bool bossActivated;
	
	/// <summary>
	/// Latch so the squad-wiped cutscene runs at most once.
	/// </summary>
	[Serialize]
	private bool fistSquadDie = false;
	
	[DoNotSerialize]
	public IgDoor saloonDoor;

	/// <summary>
	/// Spawning is skipped while this many living non-Team1, non-MaxiBoss units exist.
	/// </summary>
	[DoNotSerialize]
	public int unitsLimit = 15;
	
	/// <summary>
	/// Serialized countdown of qualifying turn starts before spawning begins.
	/// </summary>
	[Serialize]
	public int spawnDelay = 1;

	[DoNotSerialize]
	public string fistSquad = "Zulu";

	[DoNotSerialize]
	public int spawnPeriod = 3;
	
	public override System.Collections.IEnumerator OnMissionStart() {
		// hide counter for Mex missions
		IgSingletonMonoBehaviour<IgCombatUI>.instance.HideCounterPanel(this);

		using(new IgMissionScript.Cutscene(false)) {
			desperado.animator.disableSpecialIdle += this;
			yield return Wait(1.0f);

			// Saved so the camera can be restored after the close-up.
			IgCamera.State camState = IgSingletonMonoBehaviour<IgCamera>.i.state;

			Phrase despPhrase;
			// The last random phrase is held back and played only after the camera has moved onto
			// the boss. The array is shrunk to drop it, so with 5 phrases, 4 play now and the
			// fifth plays later.
			if(CheckRandomDialogRegim()) {
				Phrase[] phrases = RandomDialogPhrases("mex5_dialog1");
				despPhrase = phrases[phrases.Length - 1];
				System.Array.Resize(ref phrases, phrases.Length - 1);
				yield return SkipableDialog(phrases);
			} else {
				yield return SkipableDialog(
					new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISSION_5_A_BUCKET),
					new Phrase(sunnyDlg,  IgLocTag.DLG_MEX_MISSION_5_A_SUNNY),
					new Phrase(roseDlg,   IgLocTag.DLG_MEX_MISSION_5_A_ROSE),
					new Phrase(teddyDlg,  IgLocTag.DLG_MEX_MISSION_5_A_TEDDY)
					);

				despPhrase = new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_A_DESPERADO);
			}

			yield return Camera(
				new IgCameraLookAt (desperado, 1.0f) &
				new IgCameraZoom (0.8f, 1.0f)
				);

			yield return Wait(0.5f);

			yield return SkipableDialog(despPhrase);

			// Waits for the special idle animation's length plus half a second, or a tap.
			yield return WaitOrTap (0.5f + desperado.animator.PlaySpecialIdle(0));

			if(CheckRandomDialogRegim())
				yield return RandomSkipableDialog("mex5_dialog2");
			else
				yield return SkipableDialog(
					new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_B_DESPERADO)
				);

			yield return Camera(
				new IgCameraChangeState(camState)
				);

			UpgradeBoss(
				desperado,
				"",
				"",
				"p_mex_boss_difficulty_normal",
				"p_mex_boss_difficulty_hard"
				);
				
			
			
			// Read after UpgradeBoss so the threshold reflects the upgraded armor.
			desperadoMaxArmor = desperado.actualArmor;
			
			// The string matches the name of the ShowDesperado coroutine below.
			ShowTask(IgLocTag.TASK_MEX_MISSION_5_01, "ShowDesperado");



		}

		// Runs after the cutscene scope has been disposed.
		StartCombat();
	}

	public override System.Collections.IEnumerator OnTurnStart (int turn, IgUnit.Side side) {
		// Spawns only happen at the turn starts of sides other than Team2, and only once the boss
		// is active.
		if((int)ig.missionParams.difficulty >= 0 && side != IgUnit.Side.Team2 && bossActivated) {
			// With spawnDelay 1, the first qualifying turn only decrements it to 0, and the next
			// one spawns.
			if(spawnDelay == 0) {
				// True from CheckSpawnLimit means the cap is reached. Units standing near the door
				// also block spawning.
				if(CheckSpawnLimit() == false && saloonDoor.zone.CheckUnitsNear() == false) {

					// при необходимости вызываем функцию подготовки к генерации юнитов
					if(spawnTurn == 0) {
						IgAutoSpawn.SetBaseParameters();
					}

					// рандомизируем порядок юнитов в сквадах
					IgAutoSpawn.Shuffle();

					IgAutoSpawn.PreparedSpawn[] ps = IgAutoSpawn.PrepareSpawnParameters(spawnTurn);
					// spawnTurn advances even when the prepared set turns out empty.
					spawnTurn = (spawnTurn + 1) % spawnPeriod;

					if(ps != null && ps.Length > 0) {

						using(new IgMissionScript.Cutscene(true)) {
							// The door is unlocked and its fences dropped only for the duration of
							// the spawn, then restored in reverse order.
							saloonDoor.Unlock();
							saloonDoor.SetFencesState(false);
							yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(saloonDoor, 1.0f));
							yield return IgAutoSpawn.SpawnCoroutine(ps, SpawnAnimation);
							saloonDoor.SetFencesState(true);
							saloonDoor.Lock();
						}
					}
				}
			}
			else {
				spawnDelay--;
			}
		}
		// Reached on every path, so the turn always proceeds whether or not anything spawned.
		StartTurn();
	}

	/// <summary>
	/// Per-unit callback for SpawnCoroutine. It follows the unit with the camera, walks it to its
	/// end point and waits until it is no longer busy. Then it stops the camera thread and closes
	/// the door if the zone is clear, waiting for the door animation to finish.
	/// </summary>
	System.Collections.IEnumerator SpawnAnimation(IgAutoSpawn aspawn, IgUnit unit, IgCoord endPoind) {
		IgCameraThread thr = IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(unit, true));
		yield return null;


		UnitWalkSeriously(unit, endPoind, 2);
		while(unit.IsBusy()) {
			yield return null;
		}
		if(thr != null) {
			thr.Stop();
		}

		if(saloonDoor.zone.CheckUnitsNear() == false) {
			saloonDoor.Close();
		}
		while(saloonDoor.animation.isPlaying == true) {
			yield return null;
		}
	}

	/// <summary>
	/// Counts living units not on Team1 and not MaxiBoss, and reports whether the count has reached
	/// unitsLimit. A null or empty list counts as under the limit.
	/// </summary>
	private bool CheckSpawnLimit() {
		IgUnit[] list = IgUnit.units;
		if(list == null || list.Length == 0)
			return false;

		int cnt = 0;
		for(int i = 0; i < list.Length; i++) {
			if(list[i] != null) {
				if(list[i].alive && list[i].side != IgUnit.Side.Team1) {
					if(list[i].isMaxiBoss == false) {
						cnt++;
					}
				}
			}
		}

		return cnt >= unitsLimit;
	}
	
	private System.Collections.IEnumerator ShowDesperado ()
	{
		yield return LookAtTarget(desperado);
	}
	
	/// <summary>
	/// Only armor or HP damage to the living boss counts. Mines turn on once, when armor falls to
	/// half the recorded maximum or any health is lost.
	/// </summary>
	public void OnGameEvent (BrideRiaEvent.Damage e) {

		if(e.target == desperado && desperado.alive == true) {
			if(e.armor > 0 || e.hp > 0) {

				if(desperadoSecondaryBEnabled == false) {
					if(desperado.actualArmor <= desperadoMaxArmor/2 || desperado.health < desperado.maxHealth) {
						EnableDesperadoSecondaryB();
						Exec(DesperadoSaysAboutArmorLoss());
					}
				}
			}
		}
	}

	/// <summary>
	/// The checks below run independently for each death, so one death can queue several
	/// coroutines.
	/// </summary>
	public override void OnGameEvent (BrideRiaEvent.Death e) {
		if(e.victim == desperado) {
			Exec(Final());
		}
		else if(e.victim.originalSide == IgUnit.Side.Team1) {
				Exec(OnPlayerUnitDie());
		}

		// When no living Team2 unit of fistSquad is left, apart from the boss, the boss's reaction
		// plays once.
		if(fistSquadDie == false && IgUnit.FindUnits(IgUnit.Side.Team2).Any(x => x != desperado && x.alive == true && x.squad == fistSquad) == false) {
			 fistSquadDie = true;
			 Exec(CheckDummies());
		}

		// Closes the saloon door once the last unit near it has died.
		if(saloonDoor.isOpen == true && saloonDoor.zone.CheckUnitsNear() == false) {
			Exec(CloseSaloonDoor());
		}
	}

	System.Collections.IEnumerator CloseSaloonDoor() {
		using(new IgMissionScript.Cutscene(true)) {
			saloonDoor.Close();
			while(saloonDoor.animation.isPlaying == true) {
				yield return null;
			}
		}
	}
	
	/// <summary>
	/// Waits for units to settle and aborts if the boss died meanwhile, since the close-up and
	/// animation need a living boss.
	/// </summary>
	System.Collections.IEnumerator CheckDummies() {
		
		yield return Wait(0.5F);
		yield return ig.WaitUnitsIdle();
		if(desperado.dead)
			yield break;

		IgCamera.State camState = IgSingletonMonoBehaviour<IgCamera>.i.state;
		yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraLookAt(desperado, 1.0f) & new IgCameraZoom(0.7f, 1f));

		if(CheckRandomDialogRegim()) {
			yield return SkipableDialogWithArt("Desperado01", RandomDialogPhrases("mex5_dialog7"));

		} else {
			yield return SkipableDialogWithArt(
				"Desperado01",
				new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_F_DESPERADO)
				);
		}

		yield return WaitOrTap(0.5f + desperado.animator.PlaySpecialIdle(1));
		yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(camState));
	}
	
	/// <summary>
	/// The boss threat plays on every entry, while activation itself is guarded against repeats.
	/// </summary>
	public void OnGameEvent (BrideRiaEvent.Trigger e) {
		if(e.enter == true && e.trigger == trigger) {
			e.unit.InterruptFollowPath();
			Exec(DesperadoThreatens());
			EnableDesperadoPrimary();
		}
	}
	
	/// <summary>
	/// Holds off until units are idle and the game is unpaused before showing any reaction.
	/// </summary>
	System.Collections.IEnumerator OnPlayerUnitDie ()
	{
		yield return Wait(0.5F);
		yield return ig.WaitUnitsIdle();
		while(ig.isPaused)
			yield return null;
		
		// Built up front and only run inside the cutscene scope below.
		System.Collections.IEnumerator dialog;
		
		if(CheckRandomDialogRegim()) {
			dialog = RandomSkipableDialog("mex5_dialog6");
		} else {		
			dialog = SkipableDialog(
				new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_E_DESPERADO)
			);
		}
		
		using (new IgMissionScript.Cutscene(true)) {
			// Defeat is declared before the taunt, and the mission stops only if StopCombat
			// succeeded.
			if(AllAlliesIsDead()) {
				yield return StopCombat(BrideRiaState.DEFEAT);
				if(!successStopCombat)
					yield break;

				if(!desperado.dead)
					yield return dialog;
				
				StopMission();
			} else {
				if(!desperado.dead)
					yield return dialog;

				if(!desperado.dead)
					yield return dialog;
			}
		}
	}
	
	System.Collections.IEnumerator DesperadoThreatens ()
	{
		using (new IgMissionScript.Cutscene(true)) {
			IgCamera.State camState = IgSingletonMonoBehaviour<IgCamera>.i.state;
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
					new IgCameraLookAt (desperado, 1.0f) &
					new IgCameraZoom (0.7f, 1.0f)
			);
			
			// Length of the special idle animation, used to time the wait.
			float tt = desperado.animator.PlaySpecialIdle(1);
			
			yield return WaitOrTap(tt + 1.0f);
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(camState));
		}
	}
	
	System.Collections.IEnumerator DesperadoSaysAboutArmorLoss ()
	{
		using (new IgMissionScript.Cutscene(true)) {
			IgCamera.State state = IgSingletonMonoBehaviour<IgCamera>.i.state;
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(
					new IgCameraLookAt (desperado, 1.0f) &
					new IgCameraZoom (0.7f, 1.0f)
			);
			
			desperado.animator.PlaySpecialIdle(0);
			
			if(CheckRandomDialogRegim()) {
				yield return RandomSkipableDialog("mex5_dialog3");
			} else {				
				yield return SkipableDialog(
					new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_C_DESPERADO)
				);
			}
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread(new IgCameraChangeState(state));
		}
	}
	
	/// <summary>
	/// One-shot. It starts the boss AI and sets bossActivated, which enables reinforcement
	/// spawning.
	/// </summary>
	void EnableDesperadoPrimary() {
		if(!desperadoPrimaryEnabled) {
			desperadoPrimaryEnabled = true;
			
			LORROTEC.FendeTia.Ai.Units.MexBossMachinegunAi aiMao = 
				IgSingletonMonoBehaviour<IgAi>.i.GetUnitAIByIgUnit(desperado) as LORROTEC.FendeTia.Ai.Units.MexBossMachinegunAi;
			aiMao.ActivateBoss();
			
			bossActivated = true;
		}
	}
	
	/// <summary>
	/// One-shot switch that enables the boss AI's mine throwing.
	/// </summary>
	void EnableDesperadoSecondaryB() {
		if(!desperadoSecondaryBEnabled) {
			desperadoSecondaryBEnabled = true;
			
			LORROTEC.FendeTia.Ai.Units.MexBossMachinegunAi aiMao = 
				IgSingletonMonoBehaviour<IgAi>.i.GetUnitAIByIgUnit(desperado) as LORROTEC.FendeTia.Ai.Units.MexBossMachinegunAi;
			aiMao.ActivateThrowMines();
		}
	}
	
	/// <summary>
	/// Victory flow: stop combat, vibrate, zoom onto the boss, run the two dialog blocks, and end
	/// the mission after the cutscene closes.
	/// </summary>
	System.Collections.IEnumerator Final ()
	{
		using (new IgMissionScript.Cutscene(true)) {
			yield return StopCombat(BrideRiaState.VICTORY);
			if(!successStopCombat)
				yield break;

			IgApp.Vibrate();
			yield return IgSingletonMonoBehaviour<IgCamera>.i.AddThread (
				new IgCameraLookAt (desperado, 1.0f) &
				new IgCameraZoom (0.8f, 1.0f)
			);
			
			yield return WaitForIdle();
			if(CheckRandomDialogRegim()) {
				yield return RandomSkipableDialog("mex5_dialog4");
			} else {
				yield return SkipableDialog(
					new Phrase(desperadoDlg, IgLocTag.DLG_MEX_MISSION_5_D_DESPERADO)
				);
			}	
			yield return Wait(1.0f);
			
			if(CheckRandomDialogRegim()) {
				yield return RandomSkipableDialogWithArt("mex5_dialog5", "Desperado02var");
			} else {
				yield return SkipableDialogWithArt("Desperado02var",
					new Phrase(cactusDlg, IgLocTag.DLG_MEX_MISSION_5_D_CACTUS),
					new Phrase(bucketDlg, IgLocTag.DLG_MEX_MISSION_5_D_BUCKET),
					new Phrase(roseDlg, IgLocTag.DLG_MEX_MISSION_5_D_ROSE),
					new Phrase(sunnyDlg, IgLocTag.DLG_MEX_MISSION_5_D_SUNNY),
					new Phrase(radioDlg, IgLocTag.DLG_MEX_MISSION_5_D_RADIO),
					new Phrase(teddyDlg, IgLocTag.DLG_MEX_MISSION_5_D_TEDDY)
				);
			}
		}
		
		StopMission();
	}
	
	
	/// <summary>
	/// Adds nothing beyond the base; fields marked DoNotSerialize keep whatever values they are
	/// given elsewhere.
	/// </summary>
	protected override void OnDeserialized() {
		base.OnDeserialized();

	}

}
