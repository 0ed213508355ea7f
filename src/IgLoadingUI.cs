/*
 * Drives a loading screen that persists across scene loads. BringIn turns on its own camera, mutes
 * sound effects and resets the bar, then after one frame brings in the main panel and the
 * background; once both report in, onBroughtIn fires a single time. While active, Update moves the
 * bar toward the progress of the operation given to Setup, by at most speed per second. Tips, a
 * tap-to-continue prompt, difficulty choice or a data error can then be shown, but each only while
 * active. Dismiss counts every visible panel, and only after all have reported does it fire
 * onDismissed, turn off the camera and clear isActive.
 */
#define ENABLE_LOG

using UnityEngine;
using System.Collections;
using System.Collections.Generic;

/// <summary>
/// Unified GUI loading class.
/// </summary>
public class IgLoadingUI : IgSingletonMonoBehaviour<IgLoadingUI>
{
	/// <summary>
	/// Upper limit on how fast the bar moves, per second, in the same units as opProgress, which
	/// ends at 1; with 2.0 a full 0-to-1 fill takes at least half a second.
	/// </summary>
	public float speed = 2.0f;
	public UIProgressBar progress;
	public UIPanel panel;
	public IgFullscreenPanel back;
	public UIPanel difficulty;
	public UIPanel difficultyLabel;
	public UIPanel tapToContinue;
	public UIPanel errorGameData;
	public UIPanel newHintPanel;
	public IgLocalized tipsHelpText;
	public IgSpeechBalloon tipsText;
	public IgSpeechBalloon skillsTipsText;
	public SimpleSprite tipsIcon;
	public SimpleSprite[] skillsTipsIcons;
	public AudioSource sound;
	public Camera selfCamera;
	/// <summary>
	/// These three arrays are indexed by difficulty index; ShowDifficultySelection reads element i
	/// for every difficulty, so each inspector array needs that many entries.
	/// </summary>
	public UIButton[] diffBtns = new UIButton[IgMissionDifficultyIndex.Count];
	public GameObject[] diffBullets = new GameObject[IgMissionDifficultyIndex.Count];
	public IgAutoSetupIcon[] completeIcons = new IgAutoSetupIcon[IgMissionDifficultyIndex.Count];

	/// <summary>
	///  Was controller activated
	/// </summary>
	public bool isActive
	{
		// Set in Awake and in BringIn, and cleared only when the last dismiss transition finishes
		// in OnDismissed; the other public methods do nothing but warn while it is false.
		get;
		private set;
	}

	/// <summary>
	/// Progress for ugly one-time operation.
	/// </summary>
	private IgProgress operation;
	/// <summary>
	/// Progress of <c>operation</c>
	/// </summary>
	private float opProgress;
	/// <summary>
	/// Counter of processes on in transition.
	/// </summary>
	private int transitionInCounter;
	/// <summary>
	/// Counter of processes on out transition.
	/// </summary>
	private int transitionOutCounter;
	/// <summary>
	/// Stored by ShowDifficultySelection and ShowTapToContinue, invoked at most once by the
	/// matching button handler, then cleared.
	/// </summary>
	private System.Action<IgMissionDifficulty> onDifficulty;
	private System.Action onContinue;

	private BrideRiaTips[] currentTips;
	/// <summary>
	/// Index into currentTips of the hint on screen, or -1 when there is none.
	/// </summary>
	private int currentHint = -1;
	private bool canShowNewHintButton;

	/// <summary>
	/// Reused buffer of per-difficulty availability, refilled on each ShowDifficultySelection.
	/// </summary>
	private bool[] avlblDiffs = new bool[IgMissionDifficultyIndex.Count];

	/// <summary>
	/// Both events are set to null after they fire, so each subscription lasts for one transition
	/// only.
	/// </summary>
	public event System.Action onBroughtIn;
	public event System.Action onDismissed;

	public override bool Awake()
	{
		if (!base.Awake())
			return false;

		Util.DontDestroyOnLoad(gameObject);

		// Active from the start, so a Dismiss must finish before the first BringIn, which would
		// otherwise only warn.
		isActive = true;

		transform.parent = null;
		// As a root object, this is a position in world space.
		transform.position = new Vector3(10000.0f, 10000.0f, 10000.0f);

		tipsText.SetRenderableRecursively(false);
		skillsTipsText.SetRenderableRecursively(false);

		ClockMode(true);

		return true;
	}

	private void ClockMode(bool show)
	{
		// Without a cursor manager instance the clock is neither shown nor hidden.
		if (IgSingletonMonoBehaviourAuto<IgCursorManager>.isInstantiated)
		{
			if (show)
				IgSingletonMonoBehaviourAuto<IgCursorManager>.i.ClockShow(this);
			else
				IgSingletonMonoBehaviourAuto<IgCursorManager>.i.ClockHide(this);
		}
	}

	private void Start()
	{
		IgUIUtils.StartSprites(gameObject, selfCamera);

		DismissPanels();
	}

	/// <summary>
	/// BringIn sets the bar and opProgress back to 0, so Setup must come after BringIn if
	/// startValue is to survive.
	/// </summary>
	public void Setup(IgProgress op, float startValue)
	{
		progress.Value = startValue;
		opProgress = startValue;
		operation = op;

		if (operation != null && startValue > 0.0f)
		{
			// With a nonzero start, Update reads progress through an IgProgressRange over
			// startValue..1.0 instead of from the raw operation.
			operation = new IgProgressRange(operation, startValue, 1.0f);
		}
	}

	public void BringIn(BrideRiaTips[] _tips = null)
	{
		if (isActive)
		{
			Debug.LogWarning("Double Bring In");
			return;
		}
		IgSingletonMonoBehaviourAuto<IgAudioManager>.i.StopSfxSounds();
		// Sound effects stay muted for the whole screen; Dismiss restores the volume from the
		// options.
		IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.setSfxVolume(0);

		isActive = true;

		Util.SetActiveSafe(selfCamera.gameObject, true);
		selfCamera.enabled = true;

		progress.Value = 0.0f;
		opProgress = 0.0f;

		DismissPanels();

		tipsText.SetRenderableRecursively(false);
		skillsTipsText.SetRenderableRecursively(false);
		tipsIcon.SetRenderableRecursively(false);
		progress.SetRenderableRecursively(true);

		ClockMode(true);

		StartCoroutine(BringInInvoke(_tips));

		IgStatistics.EventBgn("GUI Loading");
	}

	private void DismissPanels()
	{
		difficulty.DismissImmediate();
		difficultyLabel.DismissImmediate();
		tapToContinue.DismissImmediate();
		newHintPanel.DismissImmediate();
		errorGameData.DismissImmediate();
	}

	/// <summary>
	/// After one frame, applies the tips and starts the panel and background transitions; the
	/// counter is 2 because each of the two calls OnBroughtIn once when done.
	/// </summary>
	private IEnumerator BringInInvoke(BrideRiaTips[] _tips)
	{
		// primitive sync point
		yield return new WaitForEndOfFrame();

		SetTips(_tips);

		this.transitionInCounter = 2;
		this.panel.onBroughtIn += OnBroughtIn;
		this.panel.BringIn();
		this.back.onBroughtIn += OnBroughtIn;
		this.back.BringIn();
	}

	public void SetOneTips(BrideRiaTips _tips)
	{
		SetTips(new BrideRiaTips[] { _tips });
	}

	/// <summary>
	/// A Skills tip in slot 0 is always shown first; otherwise a random tip is picked.
	/// </summary>
	public void SetTips(BrideRiaTips[] _tips)
	{
		if (!isActive)
		{
			Debug.LogWarning("IgLoadingUI.SetTips : unexpected call");
			return;
		}

		currentTips = _tips;

		if (currentTips != null && currentTips.Length > 0)
		{
			if (currentTips[0].type == BrideRiaTips.Type.Skills)
			{
				currentHint = 0;
			}
			else
			{
				currentHint = IgMath.RandomItem(currentTips);
			}
			SetOneHint(currentTips[currentHint]);
		}
		else
		{
			currentHint = -1;
			SetOneHint(null);
		}
	}

	private void SetOneHint(BrideRiaTips _tips)
	{
		if (_tips != null)
		{
			switch (_tips.type)
			{
			case BrideRiaTips.Type.Big:
				tipsText.SetRenderableRecursively(true);
				tipsText.text = IgSingletonClassic<IgLocalization>.i.GetString(_tips.id);
				tipsIcon.SetRenderableRecursively(false);
				skillsTipsText.SetRenderableRecursively(false);
				tipsHelpText.SetRenderableRecursively(false);
				break;
			case BrideRiaTips.Type.Small:
				tipsText.SetRenderableRecursively(true);
				tipsText.text = IgSingletonClassic<IgLocalization>.i.GetString(_tips.id);
				if (!string.IsNullOrEmpty(_tips.icon) && IgSingletonMonoBehaviour<IgIconsManager>.isInstantiated)
				{
					tipsIcon.SetRenderableRecursively(true);
					IgIconDesc icon = IgSingletonMonoBehaviour<IgIconsManager>.i.GetIcon(_tips.icon);
					IgIconsTools.SetupIcon(tipsIcon, icon);
				}
				else
				{
					tipsIcon.SetRenderableRecursively(false);
				}
				skillsTipsText.SetRenderableRecursively(false);
				tipsHelpText.SetRenderableRecursively(true);
				break;
			case BrideRiaTips.Type.Skills:
				tipsText.SetRenderableRecursively(false);
				skillsTipsText.SetRenderableRecursively(true);
				skillsTipsText.SetText(skillsTipsText.text); // yeah, it's strange, but it FORCES reposition!

				{
					// Skill icons fill the slots from 0 upward and any slots left over are hidden;
					// with 4 slots and 3 icons, slot 3 is hidden.
					var icons = IgSingletonClassic<BrideRiaTipsManager>.i.SelectSkillIcons(skillsTipsIcons.Length);
					int j = 0;
					foreach (var i in icons)
						IgIconsTools.SetupIcon(skillsTipsIcons[j++], IgSingletonMonoBehaviour<IgIconsManager>.i.GetIcon(i));
					while (j < skillsTipsIcons.Length)
						skillsTipsIcons[j++].SetRenderableRecursively(false);
				}

				tipsHelpText.SetRenderableRecursively(false);
				break;
			}

			// Runs after the text is set, because placement measures the current text mesh.
			PlaceNewHintButton();
		}
		else
		{
			tipsText.SetRenderableRecursively(false);
			skillsTipsText.SetRenderableRecursively(false);
			tipsHelpText.SetRenderableRecursively(false);
		}
	}

	public void ShowTapToContinue(System.Action _btnHandler)
	{
		if (!isActive)
		{
			Debug.LogWarning("IgLoadingUI.ShowTapToContinue : unexpected call");
			return;
		}

		this.onContinue = _btnHandler;
		EnableUICamera();
		progress.SetRenderableRecursively(false);
		tapToContinue.BringIn();
		PlaySound();
		// The Skills hint is swapped out before the button check, so that check sees the
		// replacement hint.
		SkipSkillsHint();
		ShowNewHintButton();
		ClockMode(false);
	}

	private void PlaceNewHintButton()
	{
		// Mesh center moved down by half the mesh height gives the bottom-center of the tip text
		// in its local space.
		Vector2 center = tipsText.GetMeshCenter() + new Vector2(0, -tipsText.GetMeshSize().y * 0.5f);
		Vector3 worldCenter = tipsText.transform.TransformPoint(new Vector3(center.x, center.y, 0));
		// Only the height follows the text; the panel keeps its own x and z, and is put 57.5 units
		// below the text bottom.
		worldCenter.x = newHintPanel.transform.position.x;
		worldCenter.z = newHintPanel.transform.position.z;
		newHintPanel.transform.position = worldCenter + new Vector3(0, -27.5f - 30.0f, 0);

		canShowNewHintButton = false;

		if (selfCamera != null)
		{
			// The button is allowed only when a point 27.5 units below the panel lands above the
			// bottom edge of the screen.
			Vector3 screenPoint = selfCamera.WorldToScreenPoint(newHintPanel.transform.position + new Vector3(0, -27.5f, 0));
			canShowNewHintButton = screenPoint.y > 0.0f;
		}
	}

	private void ShowNewHintButton()
	{
		if (!isActive)
		{
			Debug.LogWarning("IgLoadingUI.ShowNewHintButton : unexpected call");
			return;
		}

		if (!canShowNewHintButton)
			return;

		// Requires a visible tipsText (Big or Small tips; Skills hides it), at least two tips to
		// cycle through, and a valid current index.
		if (!tipsText.renderer.enabled)
			return;

		if (currentTips == null || currentTips.Length < 2 || currentHint < 0)
			return;

		EnableUICamera();
		progress.SetRenderableRecursively(false);
		newHintPanel.BringIn();
	}

	private void OnNewHint()
	{
		PlaySound();
		ShowNewHint();
	}

	private void SkipSkillsHint()
	{
		// The Skills tip is removed from the array for good, and currentHint is reset to -1 before
		// another tip is picked.
		if (currentHint >= 0 && currentTips[currentHint].type == BrideRiaTips.Type.Skills)
		{
			IgUtils.ArrayRemoveAt(ref currentTips, currentHint);
			currentHint = -1;
			ShowNewHint();
		}
	}

	private void ShowNewHint()
	{
		if (currentTips == null || currentTips.Length == 0)
			return;

		// If a negative index comes back, nothing is redrawn and currentHint stays negative, which
		// keeps the new-hint button hidden.
		currentHint = IgMath.RandomExcept(0, currentTips.Length, currentHint);
		
		if (currentHint < 0)
			return;

		SetOneHint(currentTips[currentHint]);
	}

	private void PlaySound()
	{
		IgGUIManager.PlayGUIAudioSource(sound);
	}

	public void ShowGameDataError()
	{
		if (!isActive)
		{
			Debug.LogWarning("IgLoadingUI.ShowGameDataError : unexpected call");
			return;
		}

		EnableUICamera();
		progress.SetRenderableRecursively(false);
		errorGameData.BringIn();
		PlaySound();
	}

	public void ShowDifficultySelection(IgMissionParameters missionParams, System.Action<IgMissionDifficulty> _btnHandler)
	{
		if (!isActive)
		{
			Debug.LogWarning("IgLoadingUI.ShowDifficultySelection : unexpected call");
			return;
		}

		// With no mission every difficulty is enabled, and the completion lookup below gets an
		// empty ident.
		string ident = string.Empty;
		if (missionParams != null && missionParams.mission != null)
		{
			ident = missionParams.mission.ident;
			for (int i = 0; i < avlblDiffs.Length; i++)
				avlblDiffs[i] = IgSingletonClassic<IgPlayerProfile>.i.IsDifficultyAvailable(ident, (IgMissionDifficulty)new IgMissionDifficultyIndex(i));
		}
		else
		{
			for (int i = 0; i < avlblDiffs.Length; i++)
				avlblDiffs[i] = true;
		}

		for (int i = 0; i < avlblDiffs.Length; i++)
		{
			PackedSprite[] bullets = diffBullets[i].GetComponentsInChildren<PackedSprite>(true);
			foreach (PackedSprite bullet in bullets)
				bullet.SetState(avlblDiffs[i] ? 1 : 0);

			diffBtns[i].SetControlState(avlblDiffs[i] ? UIButton.CONTROL_STATE.NORMAL : UIButton.CONTROL_STATE.DISABLED);

			if (completeIcons[i] != null)
				completeIcons[i].SetupIcon(IgSingletonClassic<IgPlayerProfile>.i.IsMissionDifficultyVictoried(ident, (IgMissionDifficulty)new IgMissionDifficultyIndex(i)) ?
					"CHALLENGE_COMPLETE" :
					"CHALLENGE_UNCOMPLETE");
		}
		this.onDifficulty = _btnHandler;

		EnableUICamera();
		progress.SetRenderableRecursively(false);

		difficulty.BringIn();
		difficultyLabel.BringIn();
		SkipSkillsHint();
		ShowNewHintButton();
		ClockMode(false);
	}

	public void Dismiss()
	{
		if (!isActive)
		{
			Debug.LogWarning("IgLoadingUI.Dismiss : unexpected call");
			return;
		}

		// Base count 2 covers panel and back; each visible extra panel adds one. With difficulty
		// and the new-hint panel showing, the count is 4. difficultyLabel is dismissed with
		// difficulty but not counted.
		this.transitionOutCounter = 2;
		if (difficulty.gameObject.IsActiveSafe())
			transitionOutCounter++;
		if (tapToContinue.gameObject.IsActiveSafe())
			transitionOutCounter++;
		if (newHintPanel.gameObject.IsActiveSafe())
			transitionOutCounter++;
		if (errorGameData.gameObject.IsActiveSafe())
			transitionOutCounter++;

		panel.onDismissed += OnDismissed;
		panel.Dismiss();
		back.onDismissed += OnDismissed;
		back.Dismiss();
		if (difficulty.gameObject.IsActiveSafe())
		{
			difficulty.onDismissed += OnDismissed;
			difficulty.Dismiss();
			difficultyLabel.Dismiss();
		}
		if (tapToContinue.gameObject.IsActiveSafe())
		{
			tapToContinue.onDismissed += OnDismissed;
			tapToContinue.Dismiss();
		}
		if (newHintPanel.gameObject.IsActiveSafe())
		{
			newHintPanel.onDismissed += OnDismissed;
			newHintPanel.Dismiss();
		}
		if (errorGameData.gameObject.IsActiveSafe())
		{
			errorGameData.onDismissed += OnDismissed;
			errorGameData.Dismiss();
		}
		// Volume is restored at once, without waiting for the transitions to finish.
		IgSingletonMonoBehaviourAuto<IgAudioManager>.instance.setSfxVolume(IgSingletonClassic<BrideRiaOptions>.instance.sfxVolume);
	}

	private void Update()
	{
		if (!isActive)
			return;

		if (operation != null)
		{
			// A finished operation is dropped and the target pinned at 1, so the bar fills
			// completely.
			if (operation.isDone)
			{
				operation = null;
				opProgress = 1.0f;
			}
			else
			{
				opProgress = operation.progress;
			}
		}

		// A forward gap moves by the smaller of speed*dt and the gap: with speed 2 and dt 0.016
		// the step is 0.032, or 0.01 if only 0.01 remains. A backward gap snaps at once.
		float delta = opProgress - progress.Value;
		float dtime = Time.deltaTime;
		if (delta > 0.0f)
			progress.Value += Mathf.Min(speed * dtime, delta);
		else if (delta < 0.0f)
			progress.Value = opProgress; // for special occasions only!
	}

	private void OnBroughtIn()
	{
		this.transitionInCounter--;
		if (transitionInCounter == 0 && onBroughtIn != null)
		{
			onBroughtIn();
			onBroughtIn = null;
		}
	}

	/// <summary>
	/// Only the last of the counted transitions to finish runs the shutdown below.
	/// </summary>
	private void OnDismissed()
	{
		this.transitionOutCounter--;
		if (transitionOutCounter == 0)
		{
			if (onDismissed != null)
			{
				onDismissed();
				onDismissed = null;
			}

			DisableUICamera();
			ClockMode(false);

			Util.SetActiveSafe(selfCamera.gameObject, false);
			selfCamera.enabled = false;
			
			isActive = false;
			
			IgStatistics.EventEnd("GUI Loading");
		}
	}

	void OnCasual()
	{
		SelectDifficulty(IgMissionDifficulty.CASUAL);
	}

	void OnEasy()
	{
		SelectDifficulty(IgMissionDifficulty.EASY);
	}

	void OnNormal()
	{
		SelectDifficulty(IgMissionDifficulty.NORMAL);
	}

	void OnHard()
	{
		SelectDifficulty(IgMissionDifficulty.HARD);
	}

	/// <summary>
	/// The handler runs once and is cleared before the screen is dismissed.
	/// </summary>
	private void SelectDifficulty(IgMissionDifficulty diff)
	{
		PlaySound();
		if (onDifficulty != null)
			onDifficulty(diff);
		onDifficulty = null;
		Dismiss();
	}

	void OnContinue()
	{
		PlaySound();
		if (onContinue != null )
			onContinue();
		onContinue = null;
		Dismiss();
	}

	private void EnableUICamera()
	{
		// Appended after the existing UI cameras, at index uiCameras.Length, using this camera's
		// own culling mask.
		UIManager.instance.AddCamera(selfCamera, selfCamera.cullingMask, float.PositiveInfinity, UIManager.instance.uiCameras.Length);
	}

	private void DisableUICamera()
	{
		UIManager.instance.RemoveCamera(selfCamera);
	}
}
