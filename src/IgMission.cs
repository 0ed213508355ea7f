/*
 * Moves the game between missions and the main menu. The load methods store the mission
 * parameters, save profile, stats and achievements, then add a handler to the loading screen
 * before bringing it in, so the scene load starts only once the screen is shown. LockAndLoad waits
 * for running EZAnimator animations. It then combines clearing the current scene with the
 * asynchronous level load into one progress, used by the loading screen and the music. Parameters
 * sit in a static field that outlives the scene change and is read back by FetchMissionParameters.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[SaveGameSerialize()]
public class IgMissionParameters
{
	/// <summary>
	/// Only team and difficulty are saved; the mission is not.
	/// </summary>
	[DoNotSerialize()] public IgDatabase.Mission mission;
	[Serialize()] public IgUnitDesc[] team;
	[Serialize()] public IgMissionDifficulty difficulty = IgMissionDifficultyLim.min;
}

public class IgMissionLoader
{
	const string MainMenuScene = "MainMenu_end_version";

	 public static void LoadMission(IgMissionParameters p)
	 {
	 	IgDebug.Timer("mission").Reset("LoadMission");
	 	
		if (p == null)
			throw new ArgumentNullException("p");
		
		if (p.mission == null)
			throw new ArgumentNullException("p.mission");
		
		if (p.team == null)
			throw new ArgumentNullException("p.team");

		parameters = p;
		IgSingletonClassic<IgPlayerProfile>.i.lastMission = p.mission.ident;
		// Empty slots are saved as empty strings, so the saved team keeps its length.
		IgSingletonClassic<IgPlayerProfile>.i.team = p.team.Select(x => x != null ? x.statId : string.Empty).ToArray();
		IgSingletonClassic<IgPlayerProfile>.i.Save();
		IgSingletonClassic<IgStats>.i.Save();
		IgSingletonClassic<IgAchievementsManager>.i.Save();
		IgTutorialHacks.ResetAll();
		
		IgSingletonMonoBehaviour<IgLoadingUI>.instance.onBroughtIn += () =>
		{
			IgSingletonMonoBehaviour<IgLoadingUI>.instance.StartCoroutine(LockAndLoad(
				p.mission.scene, p.mission.sound_type, 0.0f));
		};
		IgSingletonMonoBehaviour<IgLoadingUI>.instance.
			BringIn(BrideRiaTips.GetTipsForStartMission(p));
	 }
	
	public static void LoadMainMenu(IgMissionParameters prms, BrideRiaState result)
	{
		LoadMainMenu(MainMenuScene, prms, result); 
	}
	
	public static void LoadMainMenu(string scene, IgMissionParameters prms, BrideRiaState result)
	{
		IgDebug.Timer("menu").Reset("LoadMainMenu");
		IgSingletonClassic<IgPlayerProfile>.i.Save();
		IgSingletonClassic<IgStats>.i.Save();
		IgSingletonClassic<IgAchievementsManager>.i.Save();
		Parameters = prms;

		IgSingletonMonoBehaviour<IgLoadingUI>.instance.onBroughtIn += () =>
		{
			IgTutorialHacks.ResetAll();
			IgSingletonMonoBehaviour<IgLoadingUI>.instance.StartCoroutine(
				LockAndLoad(scene, IgAudioManager.TypeSound.Menu, 0.0f));
		};
		IgSingletonMonoBehaviour<IgLoadingUI>.instance.
			BringIn(BrideRiaTips.GetTipsForMainMenu(prms, result));
	}

	/// <summary>
	/// Skips bringing in the loading screen and starts the load at once, with progress starting
	/// from initialLoadingProgress.
	/// </summary>
	public static void LoadMainMenuImmediately(float initialLoadingProgress)
	{
		IgDebug.Timer("menu").Reset("LoadMainMenuImmediately");
		BrideRia.SuccessTryContinueGame();
		IgTutorialHacks.ResetAll();
		IgSingletonMonoBehaviour<IgLoadingUI>.instance.StartCoroutine(
			LockAndLoad(MainMenuScene, IgAudioManager.TypeSound.Menu, initialLoadingProgress));
	}
	
	static IgMissionParameters parameters = null;
	public static IgMissionParameters Parameters
	{ 
		get { return parameters; }
		set { parameters = value; }
	}
	
	public static bool ParametersExists
	{ 
		get { return parameters != null; }
	}
	
	public static void LoadMissionWithDefaultParameters()
	{
		LoadMission(parameters);
	}

	/// <summary>
	/// Returns true when a load already set parameters. Returns false when they had to be built
	/// here from the current scene, the saved team and HARD difficulty. A team that is missing,
	/// empty or without any stat id is replaced by three fixed units.
	/// </summary>
	public static bool FetchMissionParameters(BrideRia game)
	{
		bool restart = true;
		
		if (parameters == null)
		{
			parameters = new IgMissionParameters();
			parameters.mission = IgSingletonClassic<IgDatabase>.i.GetMissionBySceneName(
				IgSingletonMonoBehaviourAuto<IgApp>.i.loadedLevelName);
			parameters.team = IgSingletonClassic<IgPlayerProfile>.i.teamDesc;
			parameters.difficulty = IgMissionDifficulty.HARD;
			
			if (parameters.team == null 
			    || parameters.team.Length == 0 
			    || parameters.team.All(x => x == null || string.IsNullOrEmpty(x.statId)))
			{
				parameters.team = new [] { 
					new IgUnitDesc() { statId = "CHA_Assault_1" }, 
					new IgUnitDesc() { statId = "CHA_Sniper_1" }, 
					new IgUnitDesc() { statId = "CHA_Scout_1" } 
				};
			}
			
			restart = false;
		}

		game.SetMissionParameters(parameters);

		return restart;
	}

	static IEnumerator LockAndLoad(string scene, IgAudioManager.TypeSound sound, float progress)
	{		
		// Polls once per frame until no EZAnimator animations remain.
		while (EZAnimator.Exists() && EZAnimator.GetNumAnimations() > 0)
			yield return null;
		
		IgProgressCombine prgrs = new IgProgressCombine(new IgProgress[] {
			ClearLevel(), 
			IgSingletonMonoBehaviourAuto<IgApp>.i.LoadLevelAsync(scene)});
		
		IgSingletonMonoBehaviour<IgLoadingUI>.instance.Setup(prgrs, progress);
		
		IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.LoadingSceneMusic(prgrs, sound);
	}
		
	/// <summary>
	/// Destroys every root object except those tagged dontDestroyOnLoadTag, those holding
	/// UIManager, IgGUIManager, SaveGameManager or AudioListener, and those with a Camera anywhere
	/// below them. Logs the full names of what it destroyed. Returns null when nothing is
	/// destroyed, otherwise the progress of Resources.UnloadUnusedAssets.
	/// </summary>
	static IgProgress ClearLevel()
	{
		UnityEngine.Object[] objects = GameObject.FindSceneObjectsOfType(typeof(Transform));
		if (objects == null || objects.Length == 0)
			return null;
		
		GameObject[] destroy = new GameObject[0];
		
		foreach(UnityEngine.Object o in objects)
		{
			if (!(o is Transform))
				continue;
			
			Transform tr = o as Transform;
			GameObject go = tr.gameObject;
			
	    	if (tr.parent != null || go == null)
				continue;

			if (go.tag == Util.dontDestroyOnLoadTag)
				continue;

			if (go.GetComponent(typeof(UIManager)) != null)
				continue;

			if (go.GetComponent(typeof(IgGUIManager)) != null)
				continue;

			if (go.GetComponent(typeof(SaveGameManager)) != null)
				continue;

			if (go.GetComponent(typeof(AudioListener)) != null)
				continue;

			if (go.GetComponentInChildren(typeof(Camera)) != null)
				continue;
			
			IgUtils.ArrayAppend(ref destroy, tr.gameObject);
		}
		
		if (destroy == null || destroy.Length == 0)
			return null;
		
		System.Text.StringBuilder b = new System.Text.StringBuilder();
		
		foreach(GameObject go in destroy)
		{
			b.Append(Radical.GetFullName(go) + "\n");	
			GameObject.Destroy(go);
		}
		
		Debug.Log("Cleared: \n" + b);

		return new IgAsyncOperationProgress(Resources.UnloadUnusedAssets());
	}
}
