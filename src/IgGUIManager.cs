/*
 * Holds a scene-wide GUI helper that scales sprites, routes button taps and the Escape key, shows
 * and hides panels with an optional callback after their transitions, plays click sounds, and
 * defers destruction of GUI objects. Panel transitions with a callback are timed from the longest
 * transition; a coroutine then locks UIManager input, waits real time, runs the callback and
 * unlocks. DestroyGameObject disables, tags and reparents an object under trash and queues it.
 * LateUpdate counts down the queue and destroys at most one expired object per frame. Scroll lists
 * and delegates registered through AddScroll let IsButtonClick ignore taps made while any list is
 * scrolling.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode()]
public class IgGUIManager : IgSingletonMonoBehaviour<IgGUIManager>
{
	/// <summary>
	/// Reference width used by Scale; changing it rescales every caller of Scale.
	/// </summary>
	public static int defWidth = 1024;

	/// <summary>
	/// Rounds height * defWidth / (2 * width); for a 1024x768 screen this is 768 * 1024 / 2048 =
	/// 384.
	/// </summary>
	public float Scale
	{
		get
		{
			int height = Screen.height;
			int width = Screen.width;
			return Mathf.RoundToInt((float)height * defWidth / (2f * (float)width));
		}
	}

	public void SetSpriteScale(SpriteRoot sr)
	{
		float num = sr.width;
		float orthographicSize = sr.RenderCamera.orthographicSize;
		// Scale that fills the screen width with the sprite: 2 * orthoSize * screenW /
		// (spriteWidth * screenH). With orthoSize 384, a 1024x768 screen and a sprite 1024 wide: 2
		// * 384 * 1024 / (1024 * 768) = 1.
		float num2 = 2f * orthographicSize * (float)Screen.width / (num * (float)Screen.height);
		sr.gameObject.transform.localScale = new Vector3(num2, num2, 1f);
	}

	/// <summary>
	/// Mirrors Time.timeScale so the value can be read back and reset in OnDestroy.
	/// </summary>
	private float _timeScale = 1f;

	public float TimeScale
	{
		get
		{
			return this._timeScale;
		}
		set
		{
			this._timeScale = value;
			Time.timeScale = this._timeScale;
		}
	}

	/// <summary>
	/// True when delta points up within the cone given by tan: y must be positive and x near zero
	/// or |y/x| above tan. With tan 1, (1, 2) gives 2 &gt; 1, so it is up; (2, 1) gives 0.5, so it
	/// is not.
	/// </summary>
	public bool IsUp(Vector3 delta, float tan)
	{
		return delta.y > 0f && ((delta.x < 0.001 && delta.x > -0.001) || delta.y / delta.x > tan || delta.y / delta.x < -tan);
	}

	/// <summary>
	/// Same test with the axes swapped: x positive and |x/y| above tan, or y within 0.001 of zero.
	/// </summary>
	public bool IsRight(Vector3 delta, float tan)
	{
		return delta.x > 0f && ((delta.y < 0.001 && delta.y > -0.001) || delta.x / delta.y > tan || delta.x / delta.y < -tan);
	}

	/// <summary>
	/// Mirror of IsUp for negative y; the y/x ratio is compared against tan in both signs.
	/// </summary>
	public bool IsDown(Vector3 delta, float tan)
	{
		return delta.y < 0f && ((delta.x < 0.001 && delta.x > -0.001) || delta.y / delta.x > tan || delta.y / delta.x < -tan);
	}

	private void Start()
	{
		// Applies the stored GUI volume to the click sources once the component starts.
		this.SetGUISoundVolume(IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolume);
	}

	public override void OnDestroy()
	{
		// Restores the global time scale so a paused or slowed GUI does not outlive this manager.
		this.TimeScale = 1f;
		base.OnDestroy();
	}

	/// <summary>
	/// Raised from Update once per Escape press while UIManager input is not blocked.
	/// </summary>
	public event Action OnPressBack;

	/// <summary>
	/// Escape state from the previous unblocked Update; a handler fires only on a false-to-true
	/// change.
	/// </summary>
	private bool wasPressedBack;

	private List<UIScrollList> listOfScroll;

	private List<IgGUIManager.IsScrollingDelegate> listOfScrollDelegate;

	/// <summary>
	/// Registers a scroll list once; the list is created on first use. A null list is still added,
	/// but IsScrollingList skips null entries.
	/// </summary>
	public void AddScroll(UIScrollList sc)
	{
		if (this.listOfScroll == null)
		{
			this.listOfScroll = new List<UIScrollList>();
			this.listOfScroll.Add(sc);
			return;
		}
		if (!this.listOfScroll.Contains(sc))
		{
			this.listOfScroll.Add(sc);
		}
	}

	/// <summary>
	/// Delegate form of AddScroll; null delegates and duplicates are ignored.
	/// </summary>
	public void AddScroll(IgGUIManager.IsScrollingDelegate del)
	{
		if (del == null)
		{
			return;
		}
		if (this.listOfScrollDelegate == null)
		{
			this.listOfScrollDelegate = new List<IgGUIManager.IsScrollingDelegate>();
			this.listOfScrollDelegate.Add(del);
			return;
		}
		if (!this.listOfScrollDelegate.Contains(del))
		{
			this.listOfScrollDelegate.Add(del);
		}
	}

	/// <summary>
	/// Lists are checked before delegates and the search stops at the first hit, so later delegates
	/// are not called once something reports scrolling. A list counts only if it is non-null,
	/// scrolling and its object is active.
	/// </summary>
	public bool IsScrollingList()
	{
		if (this.listOfScroll != null && this.listOfScroll.Count != 0)
		{
			for (int i = 0; i < this.listOfScroll.Count; i++)
			{
				if (this.listOfScroll[i] != null && this.listOfScroll[i].IsScrolling && Util.IsActiveSafe(this.listOfScroll[i].gameObject))
				{
					return true;
				}
			}
		}
		if (this.listOfScrollDelegate != null && this.listOfScrollDelegate.Count != 0)
		{
			for (int j = 0; j < this.listOfScrollDelegate.Count; j++)
			{
				if (this.listOfScrollDelegate[j] != null && this.listOfScrollDelegate[j]())
				{
					return true;
				}
			}
		}
		return false;
	}

	public void DeletePanelsActions(GameObject parent)
	{
		// Passing true includes inactive children, so hidden panels lose their actions too.
		UIPanel[] componentsInChildren = parent.GetComponentsInChildren<UIPanel>(true);
		if (componentsInChildren == null || componentsInChildren.Length == 0)
		{
			return;
		}
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			componentsInChildren[i].AllActionsToNull();
		}
	}

	public static void SetStatePanels(UIPanel[] panels, bool bringin, bool immediate = true)
	{
		if (panels == null || panels.Length == 0)
		{
			return;
		}
		for (int i = 0; i < panels.Length; i++)
		{
			IgGUIManager.SetStatePanel(panels[i], bringin, immediate);
		}
	}

	/// <summary>
	/// With immediate false, a call is skipped when the panel is already transitioning in the same
	/// direction. This stops a repeated BringIn or Dismiss from restarting a running transition; a
	/// transition in the opposite direction is still interrupted.
	/// </summary>
	public static void SetStatePanel(UIPanel panel, bool bringin, bool immediate)
	{
		if (panel != null)
		{
			if (immediate)
			{
				if (bringin)
				{
					panel.BringInImmediate();
				}
				else
				{
					panel.DismissImmediate();
				}
			}
			else
			{
				if (bringin && (!panel.IsTransitioning || (panel.prevMode != UIPanelManager.SHOW_MODE.BringInBack && panel.prevMode != UIPanelManager.SHOW_MODE.BringInForward)))
				{
					panel.BringIn();
				}
				if (!bringin && (!panel.IsTransitioning || (panel.prevMode != UIPanelManager.SHOW_MODE.DismissBack && panel.prevMode != UIPanelManager.SHOW_MODE.DismissForward)))
				{
					panel.Dismiss();
				}
			}
		}
	}

	/// <summary>
	/// Immediate, null or empty input runs the action at once. Without an action the plain version
	/// is used. Otherwise the action waits for the slowest transition started here.
	/// </summary>
	public static void SetStatePanels(UIPanel[] panels, bool bringin, bool immediate, Action action)
	{
		if (immediate || panels == null || panels.Length == 0)
		{
			IgGUIManager.SetStatePanels(panels, bringin, immediate);
			if (action != null)
			{
				action();
			}
			return;
		}
		if (action == null)
		{
			IgGUIManager.SetStatePanels(panels, bringin, immediate);
			return;
		}
		float num = 0f;
		for (int i = 0; i < panels.Length; i++)
		{
			// Null panels are skipped and add nothing to the wait time.
			if (!(panels[i] == null))
			{
				UIPanel panel = panels[i];
				if (bringin)
				{
					if (!panel.IsTransitioning || (panel.prevMode != UIPanelManager.SHOW_MODE.BringInBack && panel.prevMode != UIPanelManager.SHOW_MODE.BringInForward))
					{
						// Only the Forward transition is read for timing, even if the panel plays
						// a Back one. The wait is the longest among the panels actually started.
						float transitionTime = IgGUIManager.GetTransitionTime(panel.GetTransition(UIPanelManager.SHOW_MODE.BringInForward));
						if (transitionTime > num)
						{
							num = transitionTime;
						}
						panel.BringIn();
					}
				}
				if (!bringin)
				{
					if (!panel.IsTransitioning || (panel.prevMode != UIPanelManager.SHOW_MODE.DismissBack && panel.prevMode != UIPanelManager.SHOW_MODE.DismissForward))
					{
						float transitionTime2 = IgGUIManager.GetTransitionTime(panel.GetTransition(UIPanelManager.SHOW_MODE.DismissForward));
						if (transitionTime2 > num)
						{
							num = transitionTime2;
						}
						panel.Dismiss();
					}
				}
			}
		}
		// Runs the wait as a coroutine, so this method returns before the action is called.
		RadicalRoutine radicalRoutine = RadicalRoutine.Create(IgGUIManager.WaitAction(num, action));
		radicalRoutine.dontSerialize = true;
		radicalRoutine.Run();
	}

	/// <summary>
	/// Longest delay + duration over the transition's animations; entries 0.2 + 0.3 and 0.5 + 0.1
	/// give 0.6. Null or empty input gives 0.
	/// </summary>
	private static float GetTransitionTime(EZTransition trans)
	{
		float num = 0f;
		if (trans == null)
		{
			return num;
		}
		AnimParams[] animParams = trans.animParams;
		if (animParams == null || animParams.Length == 0)
		{
			return num;
		}
		for (int i = 0; i < animParams.Length; i++)
		{
			if (!(animParams[i] == null))
			{
				float num2 = animParams[i].delay + animParams[i].duration;
				if (num2 > num)
				{
					num = num2;
				}
			}
		}
		return num;
	}

	private static IEnumerator WaitAction(float time, Action action)
	{
		// Input stays locked for the whole wait, so the user cannot start other GUI actions before
		// the callback.
		if (UIManager.IsInstantiated)
		{
			UIManager.instance.LockInput();
		}
		// Real time is used, so a TimeScale of 0 does not stall the callback.
		float endTime = Time.realtimeSinceStartup + time;
		while (Time.realtimeSinceStartup < endTime)
		{
			yield return null;
		}
		if (action != null)
		{
			action();
		}
		if (UIManager.IsInstantiated)
		{
			UIManager.instance.UnlockInput();
		}
		yield break;
	}

	public void SetPlacements(GameObject parent)
	{
		if (parent == null)
		{
			return;
		}
		// Realigns every IgPlacement under parent, including inactive ones.
		IgPlacement[] componentsInChildren = parent.GetComponentsInChildren<IgPlacement>(true);
		if (componentsInChildren == null || componentsInChildren.Length == 0)
		{
			return;
		}
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			componentsInChildren[i].UpdateAlign();
		}
	}

	/// <summary>
	/// Default events that count as a click: a release or a tap.
	/// </summary>
	public static POINTER_INFO.INPUT_EVENT[] sinvokes = new POINTER_INFO.INPUT_EVENT[]
	{
		POINTER_INFO.INPUT_EVENT.RELEASE,
		POINTER_INFO.INPUT_EVENT.TAP
	};

	/// <summary>
	/// Defaults to the RELEASE/TAP events with scroll filtering on.
	/// </summary>
	public void AddInput(IUIObject obj, Action act)
	{
		this.AddInput(IgGUIManager.sinvokes, obj, act, true);
	}

	public void AddInput(IUIObject obj, Action act, bool notscroll)
	{
		this.AddInput(IgGUIManager.sinvokes, obj, act, notscroll);
	}

	public void AddInput(POINTER_INFO.INPUT_EVENT[] invokes, IUIObject obj, Action act, bool notscroll)
	{
		if (invokes == null || invokes.Length == 0 || obj == null || act == null)
		{
			return;
		}
		// The wrapper runs on every pointer event of obj and calls act only when IsButtonClick
		// accepts it.
		obj.AddInputDelegate(delegate(ref POINTER_INFO ptr)
		{
			if (this.IsButtonClick(invokes, ref ptr, obj, notscroll))
			{
				act();
			}
		});
	}

	public bool IsButtonClick(POINTER_INFO.INPUT_EVENT[] invokes, ref POINTER_INFO ptr, IUIObject obj, bool notscroll)
	{
		if (invokes == null || obj == null)
		{
			return false;
		}
		bool flag = false;
		for (int i = 0; i < invokes.Length; i++)
		{
			if (invokes[i] == ptr.evt)
			{
				flag = true;
				break;
			}
		}
		// A click needs a listed event, no active scroll when notscroll is set, and a press that
		// started and ended on the same object.
		return flag && !(notscroll && this.IsScrollingList()) && !(ptr.pressObject == null) && !(ptr.targetObj != ptr.pressObject);
	}

	/// <summary>
	/// Pairs each click kind with its AudioSource; filled in the inspector.
	/// </summary>
	public IgGUIManager.SoundClick[] clicks;

	/// <summary>
	/// When now is true every source is stopped and the matching ones replayed. When false, sources
	/// that are still playing are left alone, including a matching one, so a sound is not cut off.
	/// </summary>
	public void PlaySoundClick(IgGUIManager.CLICKS click, bool now)
	{
		if (this.clicks == null || this.clicks.Length == 0)
		{
			return;
		}
		for (int i = 0; i < this.clicks.Length; i++)
		{
			if (this.clicks[i].source != null && (now || !this.clicks[i].source.isPlaying))
			{
				this.clicks[i].source.Stop();
				if (this.clicks[i].click == click)
				{
					this.clicks[i].source.Play();
				}
			}
		}
	}

	public void SetGUISoundVolume(int val)
	{
		if (this.clicks == null || this.clicks.Length == 0)
		{
			return;
		}
		// Volume = min + val / (max - min); with min 0, max 10 and val 5 this gives 0.5.
		float num = IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolumeMin + (float)val / (float)(IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolumeMax - IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolumeMin);
		for (int i = 0; i < this.clicks.Length; i++)
		{
			if (!(this.clicks[i].source == null))
			{
				// Ignoring the listener volume keeps GUI clicks independent of the global audio
				// volume.
				this.clicks[i].source.ignoreListenerVolume = true;
				this.clicks[i].source.volume = num;
			}
		}
	}

	public void PlaySoundClick(IgGUIManager.CLICKS click)
	{
		this.PlaySoundClick(click, true);
	}

	/// <summary>
	/// Plays any GUI source at the stored GUI volume, using the same formula as SetGUISoundVolume,
	/// and restarts it from the beginning.
	/// </summary>
	public static void PlayGUIAudioSource(AudioSource source)
	{
		if (source == null || source.clip == null)
		{
			return;
		}
		source.ignoreListenerVolume = true;
		float num = IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolumeMin + (float)IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolume / (float)(IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolumeMax - IgSingletonClassic<BrideRiaOptions>.instance.guiSoundVolumeMin);
		source.volume = num;
		source.Stop();
		source.Play();
	}

	public void SetProporcionalSize(UIStateToggleBtn btn)
	{
		if (btn == null)
		{
			Debug.LogWarning("empty StateButton to resize");
			return;
		}
		// Aspect of the current state's first frame, UV height over width. With a UV width of 0.25
		// and height of 0.5 the factor is 2, so a height of 100 gives a width of 50.
		float num = btn.states[btn.StateNum].spriteFrames[0].uvs.height / btn.states[btn.StateNum].spriteFrames[0].uvs.width;
		if (Mathf.Approximately(0f, num))
		{
			Debug.LogWarning("uncorrect size factor on StateButton");
			return;
		}
		// Both sizes are truncated to whole numbers before they are set.
		btn.SetSize((float)((int)(btn.height / num)), (float)((int)btn.height));
	}

	public void SetProporcionalSize(PackedSprite pd)
	{
		if (pd == null)
		{
			Debug.LogWarning("empty PackedSprite to resize");
			return;
		}
		float num = pd.States[pd.CurAnimIndex].spriteFrames[0].uvs.height / pd.States[pd.CurAnimIndex].spriteFrames[0].uvs.width;
		if (Mathf.Approximately(0f, num))
		{
			Debug.LogWarning("uncorrect size factor on PackedSprite");
			return;
		}
		pd.SetSize((float)((int)(pd.height / num)), (float)((int)pd.height));
	}

	public void SetSpriteRootDimensionsToZero(SpriteRoot sr)
	{
		if (sr == null)
		{
			Debug.LogWarning("empty SpriteRoot to resize");
			return;
		}
		sr.SetSize(0f, 0f);
	}

	public void SetSpriteRootDimensionsToZero(SpriteRoot[] sr)
	{
		this.SetSpriteRootDimensionsToZero(sr, null);
	}

	/// <summary>
	/// Entries equal to xor are skipped. With xor null this also skips null entries.
	/// </summary>
	public void SetSpriteRootDimensionsToZero(SpriteRoot[] sr, SpriteRoot xor)
	{
		if (sr == null || sr.Length == 0)
		{
			Debug.LogWarning("empty SpriteRoots to resize");
			return;
		}
		for (int i = 0; i < sr.Length; i++)
		{
			if (!(sr[i] == xor))
			{
				sr[i].SetSize(0f, 0f);
			}
		}
	}

	/// <summary>
	/// Objects tagged DEST are already queued for destruction and are left untouched here.
	/// </summary>
	public static void SetEnableEZGUI(MonoBehaviour parent, bool _enabled)
	{
		if (parent == null || parent.gameObject == null || parent.tag == "DEST")
		{
			return;
		}
		IgGUIManager.SetEnableEZGUI(parent.gameObject, _enabled);
	}

	public static void SetEnableEZGUI(GameObject parent, bool _enabled)
	{
		IgGUIManager.SetEnableEZGUI(parent, _enabled, false);
	}

	public static void SetEnableEZGUI(GameObject parent, bool _enabled, bool setActive)
	{
		if (parent == null)
		{
			Debug.LogWarning("empty parent to setEnabled");
			return;
		}
		// When activating, the hierarchy is switched on before renderers and colliders are
		// enabled. When deactivating, it is switched off only after they are disabled.
		if (setActive && _enabled)
		{
			Util.SetActiveRecursivelySafe(parent, true);
		}
		// True includes inactive children, so the whole subtree is toggled whatever its active
		// state.
		SpriteRoot[] componentsInChildren = parent.GetComponentsInChildren<SpriteRoot>(true);
		SpriteText[] componentsInChildren2 = parent.GetComponentsInChildren<SpriteText>(true);
		if (componentsInChildren != null && componentsInChildren.Length > 0)
		{
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				componentsInChildren[i].enabled = _enabled;
			}
		}
		if (componentsInChildren2 != null && componentsInChildren2.Length > 0)
		{
			for (int j = 0; j < componentsInChildren2.Length; j++)
			{
				componentsInChildren2[j].enabled = _enabled;
			}
		}
		MeshRenderer[] componentsInChildren3 = parent.GetComponentsInChildren<MeshRenderer>(true);
		if (componentsInChildren3 != null && componentsInChildren3.Length > 0)
		{
			for (int k = 0; k < componentsInChildren3.Length; k++)
			{
				componentsInChildren3[k].enabled = _enabled;
			}
		}
		BoxCollider[] componentsInChildren4 = parent.GetComponentsInChildren<BoxCollider>(true);
		if (componentsInChildren4 != null && componentsInChildren4.Length > 0)
		{
			for (int l = 0; l < componentsInChildren4.Length; l++)
			{
				componentsInChildren4[l].enabled = _enabled;
			}
		}
		if (setActive && !_enabled)
		{
			Util.SetActiveRecursivelySafe(parent, false);
		}
	}

	public static void SetEnableEZGUI(GameObject[] parents, bool _enabled, bool setActive)
	{
		if (parents == null || parents.Length == 0)
		{
			return;
		}
		for (int i = 0; i < parents.Length; i++)
		{
			IgGUIManager.SetEnableEZGUI(parents[i], _enabled, setActive);
		}
	}

	public static void SetEnableEZGUI(GameObject[] parents, bool _enabled)
	{
		IgGUIManager.SetEnableEZGUI(parents, _enabled, false);
	}

	/// <summary>
	/// Scroll lists get the camera first and stop choosing one automatically. Then every component
	/// implementing IUseCamera is collected and given the camera.
	/// </summary>
	public static void SetRenderCamera(GameObject obj, Camera cam)
	{
		UIScrollList[] componentsInChildren = obj.GetComponentsInChildren<UIScrollList>(true);
		foreach (UIScrollList uiscrollList in componentsInChildren)
		{
			uiscrollList.renderCamera = cam;
			uiscrollList.UseAutoRenderCamera = false;
			uiscrollList.UpdateCamera();
		}
		List<IUseCamera> list = new List<IUseCamera>();
		Component[] componentsInChildren2 = obj.GetComponentsInChildren<Component>(true);
		if (componentsInChildren2 != null)
		{
			foreach (Component component in componentsInChildren2)
			{
				IUseCamera useCamera = component as IUseCamera;
				if (useCamera != null)
				{
					list.Add(useCamera);
				}
			}
		}
		foreach (IUseCamera useCamera2 in list)
		{
			SpriteRoot spriteRoot = useCamera2 as SpriteRoot;
			if (spriteRoot != null)
			{
				// Auto camera selection is turned off and Start rerun before SetCamera, so the
				// explicit camera is the one applied last.
				spriteRoot.useAutoRenderCam = false;
				spriteRoot.Start();
			}
			SpriteText spriteText = useCamera2 as SpriteText;
			if (spriteText != null)
			{
				spriteText.useAutoRenderCam = false;
				spriteText.Start();
			}
			useCamera2.SetCamera(cam);
		}
	}

	/// <summary>
	/// First matching component in parent or its children, inactive ones included; null when parent
	/// is null or nothing matches.
	/// </summary>
	public static T GetComponent<T>(GameObject parent) where T : Component
	{
		if (parent == null)
		{
			return null;
		}
		T[] componentsInChildren = parent.GetComponentsInChildren<T>(true);
		if (componentsInChildren == null || componentsInChildren.Length == 0)
		{
			return null;
		}
		return componentsInChildren[0];
	}

	/// <summary>
	/// First component whose GameObject is named cname.
	/// </summary>
	public static T GetComponent<T>(GameObject parent, string cname) where T : Component
	{
		if (parent == null)
		{
			return null;
		}
		T[] componentsInChildren = parent.GetComponentsInChildren<T>(true);
		if (componentsInChildren == null || componentsInChildren.Length == 0)
		{
			return null;
		}
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			if (componentsInChildren[i].gameObject.name == cname)
			{
				return componentsInChildren[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Result is aligned with cnames and holds null where no object has that name. If several
	/// objects share a name, the last one found wins. A repeated name fills only its first slot.
	/// </summary>
	public static T[] GetComponent<T>(GameObject parent, params string[] cnames) where T : Component
	{
		if (cnames == null || parent == null)
		{
			return null;
		}
		T[] array = new T[cnames.Length];
		T[] componentsInChildren = parent.GetComponentsInChildren<T>(true);
		for (int i = 0; i < componentsInChildren.Length; i++)
		{
			int num = Array.FindIndex<string>(cnames, (string obj) => obj == componentsInChildren[i].gameObject.name);
			if (num != -1)
			{
				array[num] = componentsInChildren[i];
			}
		}
		return array;
	}

	/// <summary>
	/// Pending destructions, created on first use and drained by LateUpdate.
	/// </summary>
	private List<IgGUIManager.GOD> objects_to_destroy;

	/// <summary>
	/// Parent under which queued objects wait until they are destroyed.
	/// </summary>
	public GameObject trash;

	/// <summary>
	/// Base delay in seconds for DestroyGameObject without an explicit time.
	/// </summary>
	private float time_to_destroy = 0.5f;

	public void DestroyGameObject(GameObject goToDest)
	{
		// Delay grows with the queue: 0.5 * max(1, count / 5). With 3 pending it is 0.5 s; with 12
		// pending, 12 / 5 = 2, so it is 1 s.
		this.DestroyGameObject(goToDest, this.time_to_destroy * (float)((this.objects_to_destroy == null || this.objects_to_destroy.Count / 5 == 0) ? 1 : (this.objects_to_destroy.Count / 5)));
	}

	public void DestroyGameObject(GameObject goToDest, float time)
	{
		// Outside play mode nothing is queued, because LateUpdate does not run there.
		if (goToDest == null || !Application.isPlaying)
		{
			return;
		}
		if (this.objects_to_destroy == null)
		{
			this.objects_to_destroy = new List<IgGUIManager.GOD>();
		}
		// The DEST tag makes SetEnableEZGUI(MonoBehaviour) and SetUnclip ignore the object from
		// now on.
		goToDest.tag = "DEST";
		IgGUIManager.SetEnableEZGUI(goToDest, false);
		Radical.SetParent(goToDest, this.trash);
		this.objects_to_destroy.Add(new IgGUIManager.GOD
		{
			go = goToDest,
			timeToLive = time
		});
	}

	public void DestroyListElements(UIScrollList sclist)
	{
		if (sclist == null || sclist.Count == 0)
		{
			return;
		}
		// Each item is queued before ClearList runs, so the items are still readable here.
		for (int i = 0; i < sclist.Count; i++)
		{
			IUIListObject item = sclist.GetItem(i);
			if (item != null)
			{
				this.DestroyGameObject(item.gameObject);
			}
		}
		sclist.ClearList(false);
	}

	private void LateUpdate()
	{
		if (this.objects_to_destroy != null && this.objects_to_destroy.Count > 0)
		{
			int num = -1;
			for (int i = 0; i < this.objects_to_destroy.Count; i++)
			{
				IgGUIManager.GOD god = this.objects_to_destroy[i];
				// GOD is a class, so decrementing the local reference updates the queued entry.
				// Real time is used, so pending objects still expire while TimeScale is 0.
				god.timeToLive -= IgUtils.RealTimeStep();
				// Only the first expired entry is picked. A burst of expirations is spread over
				// several frames, one destruction per frame.
				if (num == -1 && this.objects_to_destroy[i].timeToLive <= 0f)
				{
					num = i;
				}
			}
			if (num != -1)
			{
				if (this.objects_to_destroy[num].go != null)
				{
					UnityEngine.Object.DestroyImmediate(this.objects_to_destroy[num].go);
				}
				this.objects_to_destroy.RemoveAt(num);
			}
		}
	}

	/// <summary>
	/// Must be started as a coroutine. WaitForSeconds follows TimeScale, so the delay stretches or
	/// stalls with it.
	/// </summary>
	public IEnumerator StopAnimation(Animation anim, float delay)
	{
		if (anim != null)
		{
			yield return new WaitForSeconds(delay);
			anim.Rewind();
			// Rewind first, then wait for the end of the frame before Stop.
			yield return new WaitForEndOfFrame();
			anim.Stop();
		}
		yield break;
	}

	/// <summary>
	/// Assigns only when the default equality comparer sees a difference and returns whether it
	/// assigned.
	/// </summary>
	public bool ChangeValue<T>(ref T v, T a)
	{
		if (!EqualityComparer<T>.Default.Equals(v, a))
		{
			v = a;
			return true;
		}
		return false;
	}

	public void ChangeValue<T>(ref T v, T a, IgGUIManager.ChangeValueSuccessDelegate d)
	{
		bool changed = this.ChangeValue<T>(ref v, a);
		if (d != null)
		{
			d(changed);
		}
	}

	/// <summary>
	/// Prefix of the Resources path searched by LoadTexture.
	/// </summary>
	private string socPicPath = "SocialPictures/";

	[HideInInspector]
	public Texture2D linkTexture;

	/// <summary>
	/// Sprite currently showing linkTexture; its texture is cleared before that texture is
	/// unloaded.
	/// </summary>
	private SpriteRoot linkSprite;

	/// <summary>
	/// One-shot callback: LoadTextureAsset calls it once and then clears it, even after a load
	/// error.
	/// </summary>
	public Action loadTextureComplete;

	public void LoadTexture(SpriteRoot sprite, string id)
	{
		base.StartCoroutine(this.LoadTextureAsset(sprite, id));
	}

	/// <summary>
	/// There is no yield before yield break, so the whole body runs during the StartCoroutine call.
	/// </summary>
	private IEnumerator LoadTextureAsset(SpriteRoot sprite, string id)
	{
		try
		{
			Texture2D tt = (Texture2D)Resources.Load(this.socPicPath + id);
			// Only one loaded texture is kept: the previous one is detached from its sprite and
			// unloaded before the new one is stored.
			if (this.linkTexture != null)
			{
				if (this.linkSprite != null && this.linkSprite.renderer != null && this.linkSprite.renderer.material != null)
				{
					this.linkSprite.renderer.material.mainTexture = null;
				}
				Resources.UnloadAsset(this.linkTexture);
			}
			this.linkSprite = sprite;
			this.linkTexture = tt;
			if (this.linkSprite != null)
			{
				// The material is loaded on first use and then reused for every later sprite.
				if (this.sharedMaterial == null)
				{
					this.LoadSharedMaterial();
				}
				sprite.renderer.material = this.sharedMaterial;
				sprite.renderer.material.mainTexture = tt;
				// UVs span the whole texture, because a loaded picture is not an atlas.
				sprite.SetUVs(new Rect(0f, 0f, 1f, 1f));
				sprite.UpdateUVs();
			}
		}
		catch (Exception ex)
		{
			Debug.LogError("error load texture " + id + " " + ex.Message);
		}
		// The callback runs whether or not the load failed, since exceptions are caught above.
		if (this.loadTextureComplete != null)
		{
			this.loadTextureComplete();
			this.loadTextureComplete = null;
		}
		yield break;
	}

	private Material sharedMaterial;

	/// <summary>
	/// Detaches and unloads the current texture; linkSprite is kept.
	/// </summary>
	public void UnloadTexture()
	{
		if (this.linkTexture != null)
		{
			if (this.linkSprite != null && this.linkSprite.renderer != null && this.linkSprite.renderer.material != null)
			{
				this.linkSprite.renderer.material.mainTexture = null;
			}
			Resources.UnloadAsset(this.linkTexture);
			this.linkTexture = null;
		}
	}

	private void LoadSharedMaterial()
	{
		this.sharedMaterial = (Material)Resources.Load("Materials/GUI_LoadTextureMaterial");
		if (this.sharedMaterial == null)
		{
			Debug.LogError("error load material");
		}
	}

	private void Update()
	{
		if (UIManager.IsInstantiated && !UIManager.instance.blockInput)
		{
			bool keyDown = Input.GetKeyDown(KeyCode.Escape);
			// The handler fires only on a false-to-true change. While input is blocked, this state
			// is not updated.
			if (keyDown && !this.wasPressedBack && this.OnPressBack != null)
			{
				this.OnPressBack();
			}
			this.wasPressedBack = keyDown;
		}
	}

	public void SetUnclip(GameObject par, bool unclip)
	{
		if (par == null || par.tag == "DEST")
		{
			return;
		}
		SpriteRoot[] componentsInChildren = par.GetComponentsInChildren<SpriteRoot>(true);
		if (componentsInChildren != null && componentsInChildren.Length > 0)
		{
			for (int i = 0; i < componentsInChildren.Length; i++)
			{
				// Unclipping first clears ignoreClipping so Unclip acts on the sprite, then sets
				// the flag to true; with unclip false the flag is simply cleared.
				if (unclip)
				{
					componentsInChildren[i].ignoreClipping = false;
					componentsInChildren[i].Unclip();
				}
				componentsInChildren[i].ignoreClipping = unclip;
			}
		}
		SpriteText[] componentsInChildren2 = par.GetComponentsInChildren<SpriteText>(true);
		if (componentsInChildren2 != null && componentsInChildren2.Length > 0)
		{
			for (int j = 0; j < componentsInChildren2.Length; j++)
			{
				if (unclip)
				{
					componentsInChildren2[j].ignoreClipping = false;
					componentsInChildren2[j].Unclip();
				}
				componentsInChildren2[j].ignoreClipping = unclip;
			}
		}
	}

	[Serializable]
	public class SoundClick
	{
		public IgGUIManager.CLICKS click;

		public AudioSource source;
	}

	/// <summary>
	/// Queue entry for a deferred destruction with its remaining lifetime in seconds.
	/// </summary>
	private class GOD
	{
		public GameObject go;

		public float timeToLive;
	}

	[Serializable]
	public enum CLICKS
	{
		NONE,
		CLICK1,
		CLICK2,
		CLICK3,
		CLICK4,
		CLICK5,
		SLIDER1,
		SLIDER2,
		SLIDER3,
		SLIDER4,
		SLIDER5,
		LOCK
	}

	public delegate void ChangeValueSuccessDelegate(bool changed);

	public delegate bool IsScrollingDelegate();
}
