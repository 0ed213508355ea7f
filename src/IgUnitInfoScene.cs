/*
 * Runs a close-up unit-info mode on top of the combat scene. ShowInfo starts a coroutine that
 * disables input and combat HUD, focuses the game camera on a unit, and hands rendering from the
 * game and combat cameras to a character camera, two backdrop cameras and a GUI camera. It then
 * flies the character camera to a close-up and shows the info arc and the team and enemy icon
 * lists. HideInfo runs the reverse coroutine, restoring cameras, layers, lights and the
 * notification and share-dialog placement, then re-enabling input. The State field gates entry,
 * and dead units are shown through cached contour models rather than their own meshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class IgUnitInfoScene : IgSingletonMonoBehaviour<IgUnitInfoScene>
{
	Camera gameCamera;
	Camera combatCamera;
	public Camera characterCamera;
	public Camera guiCamera;
	public Camera backCamera;
	public Camera backUnScale;
	public GameObject c_light;
	public GameObject[] guiRenderObjects;
	/// <summary>
	/// Fallback camera offset from the unit, rotated by the unit's yaw in
	/// CalculateUnitCameraLocator: x is sideways, y is height, z is distance along the unit's
	/// facing.
	/// </summary>
	public Vector3 cameraDelta = new Vector3(0, 1.25f, 8);
	/// <summary>
	/// Layers are used as bit shifts (1 &lt;&lt; layer), so each must be 0..31. The shown unit is
	/// moved to CharacterSceneInterfaceLayer and put back on CharacterLayer afterwards.
	/// </summary>
	public int CharacterLayer = 8;
	public int GuiLayer = 9;
	public int CharacterSceneInterfaceLayer = 17;

	public UIPanel backButtonPanel;
	public IgGUIInputHelper backButton;

	public Shader deadUnitsShader;
	public Shader replaceUnitsShader;

	public GameObject parentUnitInfoNew;
	UnitInfoNew uInfo;

	public GameObject parentInfoArc;
	IgInfoArc infoArc;
	public IgInfoArc InfoArc
	{
		get
		{
			return infoArc;
		}
	}

	public GameObject parentShop;
	IgShopInfo shopInfo;
	public IgShopInfo ShopInfo
	{
		get
		{
			return shopInfo;
		}
	}
	IgOpenChestInfo openChestInfo;
	public IgOpenChestInfo OpenChestInfo
	{
		get
		{
			return openChestInfo;
		}
	}
	IgChestStorage storage;
	IgTransportItem transportInfo;
	public IgTransportItem TransportInfo
	{
		get
		{
			return transportInfo;
		}
	}

	IgShopListPanel_Logic shopList;
	public IgShopListPanel_Logic ShopList
	{
		get
		{
			return shopList;
		}
	}

	public SpriteRoot centerDropElement;

	public GameObject parentMessages;

	public GameObject parentBackPanel;
	UIPanel backPanel;

	public GameObject parentArc;
	UIPanel arcPanel;

	public GameObject parentTeamList;
	UIPanel teamListPanel;
	IgTeamIconList teamList;
	public GameObject parentEnemiesList;
	UIPanel enemiesListPanel;
	IgTeamIconList enemiesList;

	public UIPanel changeListPanel;
	public IgGUIInputHelper changeToTeamBtn;
	public IgGUIInputHelper changeToEnemiesBtn;

	public UIPanel blackout;

	/// <summary>
	/// Found or created under parentBackPanel by CreateTutorialParent.
	/// </summary>
	public GameObject tutorialParent { get; private set; }

	/// <summary>
	/// Inspector field of view of the character camera, captured in Start before it is overwritten;
	/// it is the end FOV of the fly-in.
	/// </summary>
	private float characterCameraFOV;
	/// <summary>
	/// Start can run twice, once from ShowInfo and once from Unity, so this flag makes the second
	/// call return at once.
	/// </summary>
	private bool wasStarted = false;

	/// <summary>
	/// UIManager settings entry that belonged to the combat camera; it is pointed at guiCamera
	/// while the scene is open and pointed back on hide.
	/// </summary>
	EZCameraSettings replacedCamera;

	public GameObject notificationLocator;
	/// <summary>
	/// Written by ShowInfoImpl when the notification and share dialog are moved for the scene, and
	/// read back in HideInfoImpl.
	/// </summary>
	Vector3 notificationNormalPosition;
	Quaternion notificationNormalRotation;
	Vector3 shareNormalPosition;
	Quaternion shareNormalRotation;

	public override bool Awake()
	{
		base.Awake();
		// Registers guiCamera with the UI manager for objects on GuiLayer only. The index argument
		// is the current camera count, which puts it after the cameras already registered.
		UIManager.instance.AddCamera(guiCamera, 1 << GuiLayer, float.PositiveInfinity, UIManager.instance.uiCameras.Length);
		return true;
	}

	void Start()
	{
		if (wasStarted)
		{
			return;
		}
		wasStarted = true;

		CreateTutorialParent();

		// Each [0] lookup includes inactive children and needs the component to exist under its
		// parent; an empty result throws.
		backPanel = parentBackPanel.GetComponentsInChildren<UIPanel>(true)[0];
		backPanel.DismissImmediate();

		arcPanel = parentArc.GetComponentsInChildren<UIPanel>(true)[0];
		arcPanel.DismissImmediate();

		teamList = parentTeamList.GetComponentsInChildren<IgTeamIconList>(true)[0];
		teamListPanel = teamList.parentPanel;
		enemiesList = parentEnemiesList.GetComponentsInChildren<IgTeamIconList>(true)[0];
		enemiesListPanel = enemiesList.parentPanel;

		uInfo = parentUnitInfoNew.GetComponentsInChildren<UnitInfoNew>(true)[0];

		// All scene cameras and the scene light start off; ShowInfoImpl turns them on in stages
		// behind the blackout.
		guiCamera.enabled = false;
		characterCamera.enabled = false;
		backCamera.enabled = false;
		backUnScale.enabled = false;
		Util.SetActiveSafe(c_light.gameObject, false);

		// The inspector FOV must be saved before the next line copies the game camera's FOV over
		// it.
		characterCameraFOV = characterCamera.fieldOfView;
		gameCamera = IgSingletonMonoBehaviour<IgCamera>.instance.camera;
		characterCamera.fieldOfView = gameCamera.fieldOfView;

		combatCamera = IgSingletonMonoBehaviour<IgCombatUI>.instance.camera;

		backButtonPanel.DismissImmediate();

		changeToEnemiesBtn.Clicked += ChangeListToEnemies;
		changeToTeamBtn.Clicked += ChangeListToTeam;
		changeListPanel.DismissImmediate();

		infoArc = parentInfoArc.GetComponentsInChildren<IgInfoArc>(true)[0];
		infoArc.textPanels = textPanels;
		infoArc.NoMoneyMessage = parentMessages.GetComponentsInChildren<IgNoMoneyMessage>(true)[0];
		infoArc.rbmessage = parentMessages.GetComponentsInChildren<IgRightBigMessage>(true)[0];

		shopInfo = parentShop.GetComponentsInChildren<IgShopInfo>(true)[0];
		openChestInfo = parentShop.GetComponentsInChildren<IgOpenChestInfo>(true)[0];
		storage = parentShop.GetComponentsInChildren<IgChestStorage>(true)[0];
		// The chest storage button singleton is given the character camera and this scene's
		// storage.
		IgSingletonMonoBehaviour<IgChestStorageButton>.i.CharacterCamera = characterCamera;
		IgSingletonMonoBehaviour<IgChestStorageButton>.i.storage = storage;
		transportInfo = parentShop.GetComponentsInChildren<IgTransportItem>(true)[0];
		shopInfo.chestInfo = openChestInfo;
		shopInfo.transportInfo = transportInfo;
		// Called directly here, once chestInfo and transportInfo are assigned.
		shopInfo.Start();

		shopList = parentShop.GetComponentsInChildren<IgShopListPanel_Logic>(true)[0];
		shopList.AddObjectsToShopRay(centerDropElement);

		infoArc.shopInfo = shopInfo;
		infoArc.shopList = shopList;
		infoArc.SetShopListOptions();
		infoArc.infoNew = uInfo;
		uInfo.ImmediateHide();
		infoArc.backButton = backButton;
		// The arc's back action closes the whole scene through HideInfo.
		infoArc.BackFromArc = OnHideInfo;

		for (int i = 0; i < guiRenderObjects.Length; ++i)
		{
			SetRenderCamera(guiRenderObjects[i], guiCamera);
		}
		SetRenderCamera(backPanel.gameObject, backCamera);	// set unscalable panels to this camera
		// Unscaled panels are drawn by their own cameras, so their whole hierarchy is moved to
		// that camera's layer.
		SetLayerRecursively(parentBackPanel.gameObject, backCamera.gameObject.layer);	// next, set layer for all objects
		SetRenderCamera(arcPanel.gameObject, backUnScale);
		SetLayerRecursively(arcPanel.gameObject, backUnScale.gameObject.layer);

		// set notification to gui camera for using inside character scene
		SetRenderCamera(IgSingletonMonoBehaviour<IgNotificationUI>.i.gameObject, guiCamera);
		SetLayerRecursively(IgSingletonMonoBehaviour<IgNotificationUI>.i.gameObject, guiCamera.gameObject.layer);

		infoArc.StandartHide();
		Util.SetActiveRecursivelySafe(centerDropElement.gameObject, false);
		if (IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.StandartHide();
		}
		teamListPanel.DismissImmediate();
		enemiesListPanel.DismissImmediate();

		// The team/enemy switch panel stays shown in every arc state except SHOP.
		infoArc.ChangeState += (state, curr) => 
		{ 
			IgGUIManager.SetStatePanel(changeListPanel, (state != IgInfoArc.GUImenu.SHOP), false);
		};
	}

	/// <summary>
	/// Reuses an existing TutorialParent under parentBackPanel, or creates one with a zero local
	/// position and rotation, so repeated starts never make duplicates.
	/// </summary>
	void CreateTutorialParent()
	{
		string tutorialParentName = "TutorialParent";

		tutorialParent = IgUtils.FindGameObject(tutorialParentName, parentBackPanel.transform);
		if(tutorialParent == null)
		{
			tutorialParent = new GameObject(tutorialParentName);
			Radical.SetParent(tutorialParent, parentBackPanel);
			tutorialParent.transform.localPosition = Vector3.zero;
			tutorialParent.transform.localEulerAngles = Vector3.zero;
		}
	}

	void ShowTutorialParent(bool show)
	{
		tutorialParent.SetRenderableRecursively(show);
	}

	/// <summary>
	/// True during the BRINGIN and DISMISS transitions as well as ACTIVE.
	/// </summary>
	public bool isActive
	{
		get
		{
			return state != State.INACTIVE;
		}
	}

	IgUnit currentUnit;
	/// <summary>
	/// Aim target the unit had when shown; aiming is stopped while it is on display and restored on
	/// hide or when switching units, if the unit is alive.
	/// </summary>
	Vector3? currentUnitaimTarget;
	/// <summary>
	/// Snapshots built in ShowInfoImpl; the icon lists and the index fields below refer into them.
	/// </summary>
	IgUnit[] enemies;
	IgUnit[] team;

	State state = State.INACTIVE;

	int teamIndex = 0;
	int enemiesIndex = 0;

	public IgInfoArc.TextPanels[] textPanels;

	public void ShowInfo(IgUnit curu, IgInfoArc.GUImenu menu = IgInfoArc.GUImenu.NONE)
	{ 
		// Precedence makes this null OR (Team1 and not a database ally), so Team2 units pass.
		// Hidden, out-of-game and hostage units are also rejected.
		if (curu == null || curu.originalSide == IgUnit.Side.Team1 && !IgDatabase.IsUnitAlly(curu.statId))
			return;

		if (curu.IsHidden() || !curu.UnitInGame)
			return;

		if (curu.parms.clas == IgUnit.Class.Hostage)
			return;

		if (!wasStarted)
		{
			Start();
		}

		// Only one open at a time; calls during any transition are ignored.
		if (state != State.INACTIVE)
			return;

		currentUnit = curu;
		// Cancels leftover coroutines on this behaviour, including a shadow-factor fade.
		StopAllCoroutines();
		this.StartExtendedCoroutine(ShowInfoImpl(menu));
	}

	IEnumerator ShowInfoImpl(IgInfoArc.GUImenu menu)
	{
		state = State.BRINGIN;
		// pauseAimUpdate and disableSpecialIdle take this object as a key and are released by the
		// matching -= at the end of HideInfoImpl.
		IgUnit.pauseAimUpdate += this;

		// Lights that illuminate CharacterLayer also get the interface layer, so the unit stays
		// lit after its layer changes. The extra bit is removed once c_light is on.
		var lights = SetupCharacterLights();
		yield return null;

		// Allies include dead but not completely dead units, which are shown as contour models;
		// enemies include living units only.
		team = IgUnit.units.Where(x => x.originalSide == IgUnit.Side.Team1 && IgDatabase.IsUnitAlly(x.statId) && !x.completelyDead).ToArray();
		enemies = IgUnit.units.Where(x => x.originalSide == IgUnit.Side.Team2 && x.alive).ToArray();

		teamList.SetListState(team);
		teamList.SetIconClickDelegate(IconTeamClick);
		SetRenderCamera(teamList.gameObject, guiCamera);
		teamListPanel.DismissImmediate();
		teamList.SetDraggable(false, false);
		enemiesList.SetListState(enemies);
		enemiesList.SetIconClickDelegate(IconEnemiesClick);
		SetRenderCamera(enemiesList.gameObject, guiCamera);
		enemiesListPanel.DismissImmediate();
		enemiesList.SetDraggable(false, false);

		teamList.ArrowsEnabled = false;
		enemiesList.ArrowsEnabled = false;

		// IndexOf gives -1 when the unit is not in that list, clamped to 0. For an enemy,
		// teamIndex becomes 0, so switching to the team list opens the first ally.
		teamIndex = Mathf.Max(Array.IndexOf(team, currentUnit), 0);
		enemiesIndex = Mathf.Max(Array.IndexOf(enemies, currentUnit), 0);

		// Input and the main panel are keyed by this object; HideInfoImpl releases them with the
		// same key.
		IgSingletonMonoBehaviour<IgInput>.instance.Disable(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideMainPanel(this);

		IgPlacement[] pls = gameObject.GetComponentsInChildren<IgPlacement>(true);
		for (int i = 0; i < pls.Length; ++i)
		{
			pls[i].UpdateAlign();
		}

		currentUnitaimTarget = currentUnit.aimTarget;
		if (currentUnitaimTarget.HasValue)
		{
			currentUnit.StopAiming();
		}

		// Yields on the focus thread the camera returns, run over cameraFocusTime, before the game
		// camera's pose is copied into the character camera.
		currentUnit.animator.disableSpecialIdle += this;
		yield return IgSingletonMonoBehaviour<IgCamera>.i.StopThreads().AddThread(new IgCameraFocusOnUnit(currentUnit, cameraFocusTime));

		CopyGameCameraToCharacterCamera();
		characterCamera.enabled = true;

		//set on character camera and character scene
		if(currentUnit.alive)
			SetLayerRecursively(currentUnit.gameObject, CharacterSceneInterfaceLayer);
		backCamera.enabled = true;
		backPanel.DismissImmediate();
		// The camera handover below happens while the blackout covers the screen.
		blackout.BringIn();
		while (blackout.IsTransitioning)
		{
			yield return new WaitForEndOfFrame();
		}

		Util.SetActiveSafe(c_light.gameObject, true);
		RestoreCharacterLights(lights);

		IgSingletonMonoBehaviour<IgTooltipManager>.i.Hide();
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideUnitArrows(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideUnitStates(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideUnitEffectSigns(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideUnitActions(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideTaskPanel(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.HideCounterPanel(this);

		yield return new WaitForEndOfFrame();

		gameCamera.enabled = false;
		combatCamera.enabled = false;
		// UI input that went through the combat camera's settings entry now goes through
		// guiCamera.
		replacedCamera = UIManager.instance.FindCameraSettings(combatCamera);
		if (replacedCamera != null)
		{
			replacedCamera.camera = guiCamera;
		}
		UIManager.instance.rayCamera = guiCamera;

		// move notification positions for visibility in character scene
		Transform nT = IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.transform;
		notificationNormalPosition = nT.position;
		notificationNormalRotation = nT.rotation;
		nT.position = notificationLocator.transform.position;
		nT.rotation = notificationLocator.transform.rotation;
		IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.Disable(this);
		Transform sT = IgSingletonMonoBehaviour<IgShareDialog>.instance.gameObject.transform;
		shareNormalPosition = sT.position;
		shareNormalRotation = sT.rotation;
		sT.position = guiCamera.gameObject.transform.position + guiCamera.gameObject.transform.forward * 10.0f;
		sT.rotation = guiCamera.gameObject.transform.rotation;

		backPanel.BringInImmediate();
		blackout.Dismiss();

		Vector3 targetPos;
		Quaternion targetRot;
		// The fly runs from the focused game camera pose and FOV to the unit's close-up locator at
		// characterCameraFOV.
		CalculateUnitCameraLocator(currentUnit, out targetPos, out targetRot);
		FlyParams bgn, end;
		CalculateCameraFlyParameters(gameCamera.gameObject.transform.position, targetPos, gameCamera.transform.rotation, targetRot, gameCamera.fieldOfView, characterCameraFOV,
			out bgn, out end);
		EZTransition trans = blackout.Transitions.Find("Dismiss Forward");
		// The fly lasts as long as the blackout's "Dismiss Forward" transition, or 0.5 s if it has
		// none, so both end together.
		float fly_in_camera_time = trans != null ? trans.Duration() : 0.5f;

		// Fades the shadow factor to 0 in parallel with the fly.
		StartCoroutine(SmoothChangeLightFactor(fly_in_camera_time, 0.0f));

		float fly_time = 0;
		// Each step uses the time before this frame's delta is added, so the last step is below 1.
		// The call after the loop lands exactly on the end pose.
		while (fly_time < fly_in_camera_time)
		{
			yield return new WaitForEndOfFrame();
			CameraFlyStep(fly_time / fly_in_camera_time, bgn, end);
			fly_time += Time.deltaTime;
		}
		CameraFlyStep(1.0f, bgn, end);

		// Waits for the blackout if it outlasts the fly.
		while (blackout.IsTransitioning)
		{
			yield return new WaitForEndOfFrame();
		}

		if (currentUnit.dead)
		{
			UpdateModel(currentUnit, true);
		}
		PlayCurentUnitSpecialIdle();
		guiCamera.enabled = true;
		backUnScale.enabled = true;
		backButtonPanel.BringIn();
		changeListPanel.BringIn();
		arcPanel.BringIn();
		// Enemies always open on the INFO menu with the fourth flag false, as in IconEnemiesClick;
		// allies use the requested menu.
		if (currentUnit.originalSide == IgUnit.Side.Team1)
		{
			infoArc.StandartShow(currentUnit, false, true, true, true, true, menu);
			ChangeListToTeam(false);
		}
		else
		{
			infoArc.StandartShow(currentUnit, false, true, false, true, true, IgInfoArc.GUImenu.INFO);
			ChangeListToEnemies(false);
		}

		Util.SetActiveRecursivelySafe(centerDropElement.gameObject, true);
		if (IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.StandartShow();
		}
		if (IgSingletonMonoBehaviour<IgChestStorageButton>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgChestStorageButton>.i.Show();
		}

		IgSingletonMonoBehaviour<IgDialogUI>.i.ReplaceCamera(guiCamera, 5.0f);
		IgSingletonMonoBehaviour<IgGUIDialog>.i.ReplaceCamera(guiCamera, 5.0f);
		IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.Enable(this);

		// The matching PlayAll is in HideInfoImpl.
		IgSeaAnimatorChecker.StopAll();

		// Set only here, so HideInfo is ignored until the whole opening has run.
		state = State.ACTIVE;
	}

	/// <summary>
	/// Returns only the lights this call changed. Example with layers 8 and 17: mask 0x100 becomes
	/// 0x20100. Destroyed lights, lights without bit 8 and lights already having bit 17 are
	/// skipped.
	/// </summary>
	List<Light> SetupCharacterLights()
	{
		var changedLights = new List<Light>();
		foreach (Light light in IgCharacterLightRegistrator.characterLights)
		{
			if (!light || !light.gameObject)
				continue;

			if ((light.cullingMask & (1 << CharacterLayer)) == 0)
				continue;
			if ((light.cullingMask & (1 << CharacterSceneInterfaceLayer)) != 0)
				continue;

			light.cullingMask |= 1 << CharacterSceneInterfaceLayer;
			changedLights.Add(light);
		}
		return changedLights;
	}
	/// <summary>
	/// Clears the interface bit only on the listed lights, so lights that already had it keep it;
	/// destroyed lights are skipped.
	/// </summary>
	void RestoreCharacterLights(List<Light> changedLights)
	{
		foreach (Light light in changedLights)
		{
			if (!light)
				continue;
			light.cullingMask &= ~(1 << CharacterSceneInterfaceLayer);
		}
	}

	void OnHideInfo()
	{
		HideInfo();
	}

	public void HideInfo()
	{
		// This returns unless ACTIVE, so the opening coroutine always finishes before a close.
		if (state != State.ACTIVE)
			return;

		// Also stops a shadow-factor fade from the opening, so two fades do not fight over
		// shadowFactor.
		StopAllCoroutines();
		this.StartExtendedCoroutine(HideInfoImpl());
	}

	IEnumerator HideInfoImpl()
	{
		state = State.DISMISS;

		// Hides the contour model of a dead unit.
		if (currentUnit.dead)
		{
			UpdateModel(currentUnit, false);
		}
		uInfo.StandartHide();
		backButtonPanel.Dismiss();
		changeListPanel.Dismiss();
		teamListPanel.Dismiss();
		enemiesListPanel.Dismiss();
		infoArc.StandartHide();
		Util.SetActiveRecursivelySafe(centerDropElement.gameObject, false);
		arcPanel.Dismiss();
		if (IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel>.instance.StandartHide();
		}
		if (IgSingletonMonoBehaviour<IgChestStorageButton>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgChestStorageButton>.i.Hide();
		}

		// restore notification positions for visibility in combat scene		
		IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.transform.position = notificationNormalPosition;
		IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.transform.rotation = notificationNormalRotation;
		IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.Disable(this);
		IgSingletonMonoBehaviour<IgShareDialog>.instance.gameObject.transform.position = shareNormalPosition;
		IgSingletonMonoBehaviour<IgShareDialog>.instance.gameObject.transform.rotation = shareNormalRotation;

		// Only a living unit is reselected in the combat UI.
		if (currentUnit != null && currentUnit.alive)
		{
			IgSingletonMonoBehaviour<IgCombatUI>.instance.SelectUnit(currentUnit);
		}

		if(currentUnit != null)
		{
			// Runs the look-at thread and one ProcessCamera pass before the game camera's
			// transform is read below as the fly-out end pose.
			yield return IgSingletonMonoBehaviour<IgCamera>.i.StopThreads().AddThread(new IgCameraLookAt(currentUnit, 0));
			
			IgSingletonMonoBehaviour<IgCamera>.i.ProcessCamera(0, true);
			
			IgSingletonMonoBehaviour<IgCamera>.i.StopThreads();
		}

		if (currentUnitaimTarget.HasValue && currentUnit.alive)
		{
			currentUnit.Aim(currentUnitaimTarget.Value, currentUnit.parms.primary);
		}

		FlyParams bgn, end;
		// Reverse fly: from the character camera's current pose and FOV to the game camera's pose
		// and FOV.
		CalculateCameraFlyParameters(characterCamera.gameObject.transform.position, gameCamera.gameObject.transform.position, characterCamera.transform.rotation, gameCamera.gameObject.transform.rotation, characterCamera.fieldOfView, gameCamera.fieldOfView,
			out bgn, out end);
		blackout.BringIn();
		EZTransition trans = blackout.Transitions.Find("Bring In Forward");
		// The fly-out lasts as long as the blackout's "Bring In Forward" transition, or 0.5 s.
		float fly_out_camera_time = trans != null ? trans.Duration() : 0.5f;

		StartCoroutine(SmoothChangeLightFactor(fly_out_camera_time, 1.0f));

		float fly_time = 0;
		while (fly_time < fly_out_camera_time)
		{
			yield return new WaitForEndOfFrame();
			CameraFlyStep(fly_time / fly_out_camera_time, bgn, end);
			fly_time += Time.deltaTime;
		}
		CameraFlyStep(1.0f, bgn, end);

		while (blackout.IsTransitioning)
		{
			yield return new WaitForEndOfFrame();
		}

		// With the blackout fully in, every camera and UI target is handed back to the combat
		// side.
		backPanel.DismissImmediate();
		guiCamera.enabled = false;
		backUnScale.enabled = false;
		IgSingletonMonoBehaviour<IgDialogUI>.i.ReplaceCamera(IgSingletonMonoBehaviour<IgCombatUI>.i.camera, 0.2f);
		IgSingletonMonoBehaviour<IgGUIDialog>.i.ReplaceCamera(IgSingletonMonoBehaviour<IgCombatUI>.i.camera, 0.2f);

		gameCamera.enabled = true;
		combatCamera.enabled = true;
		if (replacedCamera != null)
		{
			replacedCamera.camera = combatCamera;
			replacedCamera = null;
		}
		UIManager.instance.rayCamera = combatCamera;
		
		IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowMainPanel(this);
		IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowUnitActions(this);
		IgSingletonMonoBehaviour<IgCombatUI>.instance.ShowUnitHUD(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowTaskPanel(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.ShowCounterPanel(this);

		// AFTER CREATING UNIT HUD !IMPORTANT for render card in combat GUI camera
		List<Light> lights = SetupCharacterLights();
		Util.SetActiveSafe(c_light.gameObject, false);

		// The unit is still on the interface layer here, so the lights set up above keep it lit
		// until it moves back to CharacterLayer.
		blackout.Dismiss();
		while (blackout.IsTransitioning)
		{
			yield return null;
		}
		SetRenderCamera(IgSingletonMonoBehaviour<IgNotificationUI>.i.gameObject, combatCamera);
		SetLayerRecursively(IgSingletonMonoBehaviour<IgNotificationUI>.i.gameObject, combatCamera.gameObject.layer);

		//set on main camera and character scene
		if(currentUnit.alive)
			SetLayerRecursively(currentUnit.gameObject, CharacterLayer);
		RestoreCharacterLights(lights);
		
		characterCamera.enabled = false;
		backCamera.enabled = false;

		// Camera control returns to the player only after the fly-out and the layer restore.
		IgSingletonMonoBehaviour<IgCamera>.i.StopThreads().AddThread(new IgCameraUserControl());
		IgSingletonMonoBehaviour<IgInput>.instance.Enable(this);
		IgSingletonMonoBehaviour<IgCombatUI>.i.Notification.Enable(this);

		IgSeaAnimatorChecker.PlayAll();

		IgUnit.pauseAimUpdate -= this;
		currentUnit.animator.disableSpecialIdle -= this;

		// ShowInfo is accepted again only from here.
		state = State.INACTIVE;
	}

	/// <summary>
	/// Only for a living, non-boss unit not already playing a special idle.
	/// </summary>
	void PlayCurentUnitSpecialIdle()
	{
		if (currentUnit.alive && !currentUnit.isBoss && !currentUnit.animator.IsPlayingSpecialIdle())
		{
			currentUnit.animator.PlayRandomSpecialIdle();
		}
	}

	/// <summary>
	/// Seconds given to IgCameraFocusOnUnit at the start of ShowInfoImpl.
	/// </summary>
	public float cameraFocusTime = 0.3f;
	public float fly_in_camera_time = 1.0f;

	/// <summary>
	/// Camera pose around the unit in cylindrical form: h is height above the unit, a is the angle
	/// in the XZ plane in radians, r is horizontal distance. It also holds the FOV, the unit's
	/// screen point and the world pose.
	/// </summary>
	class FlyParams
	{
		public float h;
		public float a;
		public float r;
		public float fov;
		public Vector2 scrnPt;
		public Vector3 position;
		public Quaternion rotation;
	}

	/// <summary>
	/// Computes the end first, then the begin, each by placing characterCamera at that pose,
	/// because WorldToScreenPoint needs the camera there. As a result the camera is left at the
	/// begin pose and FOV.
	/// </summary>
	void CalculateCameraFlyParameters(Vector3 bp, Vector3 ep, Quaternion bq, Quaternion eq, float bfov, float efov,
		out FlyParams flyBgn, out FlyParams flyEnd)
	{
		var ov = ep - currentUnit.position;
		characterCamera.transform.position = ep;
		characterCamera.transform.rotation = eq;
		characterCamera.fieldOfView = efov;
		flyEnd = new FlyParams()
		{
			fov = efov,
			position = ep,
			rotation = eq,
			h = ov.y, a = IgMath.AngleNormalizeRad(Mathf.Atan2(ov.z, ov.x)), r = IgUtils.To2D(ov).magnitude,
			scrnPt = characterCamera.WorldToScreenPoint(currentUnit.transform.position),
		};
		var v = bp - currentUnit.position;
		characterCamera.transform.position = bp;
		characterCamera.transform.rotation = bq;
		characterCamera.fieldOfView = bfov;
		flyBgn = new FlyParams()
		{
			fov = bfov,
			position = bp,
			rotation = bq,
			h = v.y,
			a = IgMath.AngleNormalizeRad(Mathf.Atan2(v.z, v.x)),
			r = IgUtils.To2D(v).magnitude,
			scrnPt = characterCamera.WorldToScreenPoint(currentUnit.transform.position),
		};
		// The end angle is rewritten as the begin angle plus the normalized difference, so the
		// lerp spans that difference. If it wraps to ±π, 170° to -170° sweeps 20°, not 340°.
		var da = IgMath.AngleNormalizeRad(flyEnd.a - flyBgn.a);
		flyEnd.a = flyBgn.a + da;
	}

	/// <summary>
	/// Interpolates FOV, angle, radius, height and screen point, and places the camera on that
	/// orbit around the unit. Example: from r 10, h 5 to r 2, h 1.25, t 0.5 gives r 6, h 3.125.
	/// </summary>
	void CameraFlyStep(float t, FlyParams flyBgn, FlyParams flyEnd)
	{
		// Clamped so a t slightly over 1 cannot overshoot the end pose.
		t = Mathf.Clamp01(t);
		float fov = Mathf.Lerp(flyBgn.fov, flyEnd.fov, t);
		float ang = Mathf.Lerp(flyBgn.a, flyEnd.a, t);
		float r = Mathf.Lerp(flyBgn.r, flyEnd.r, t);
		float h = Mathf.Lerp(flyBgn.h, flyEnd.h, t);
		Vector2 scrnPt = Vector2.Lerp(flyBgn.scrnPt, flyEnd.scrnPt, t);
		Vector3 p = new Vector3(Mathf.Cos(ang) * r, h, Mathf.Sin(ang) * r);
		Vector3 orgnP = currentUnit.transform.position;
		characterCamera.transform.position = orgnP + p;
		characterCamera.fieldOfView = fov;
		Vector3 cur2orgnPosDiff = -p;
		cur2orgnPosDiff.Normalize();
		characterCamera.transform.rotation = Quaternion.Slerp(flyBgn.rotation, flyEnd.rotation, t);
		Vector3 angs = characterCamera.transform.eulerAngles;
		// After the slerp, the roll is replaced by LerpAngle of the two rolls, which takes the
		// shorter way round 360°.
		angs.z = Mathf.LerpAngle(flyBgn.rotation.eulerAngles.z, flyEnd.rotation.eulerAngles.z, t);
		characterCamera.transform.eulerAngles = angs;
		Ray camDir = characterCamera.ScreenPointToRay(new Vector3(scrnPt.x, scrnPt.y, 0));
		// Turns the ray through the interpolated screen point onto the unit, so the unit slides on
		// screen from its begin point to its end point. Multiplying on the left applies it in
		// world space.
		Quaternion rot = Quaternion.FromToRotation(camDir.direction, cur2orgnPosDiff);
		characterCamera.transform.rotation = rot * characterCamera.transform.rotation;
	}

	/// <summary>
	/// With a UnitInfo anchor, the anchor's offset from its parent is rotated by the body's
	/// rotation. Otherwise cameraDelta follows the unit's yaw: yaw 0 gives offset (0, 1.25, 8), and
	/// yaw 90 gives (8, 1.25, 0), in front either way.
	/// </summary>
	void CalculateUnitCameraLocator(IgUnit unit, out Vector3 targetPos, out Quaternion targetRot)
	{
		Transform uA = unit.GetAnchorTransform(IgUnitResources.Anchor.UnitInfo);
		if (uA)
		{
			Vector3 p = uA.position - uA.parent.position; // local position
			Quaternion rot = unit.resources.bodyResources.transform.rotation;
			targetPos = rot * p + uA.parent.position;
			targetRot = rot * uA.rotation;
		}
		else
		{
			float guiAngle = -Mathf.PI * unit.gameObject.transform.eulerAngles.y / 180.0f;
			targetPos = unit.transform.position + new Vector3(
				Mathf.Cos(guiAngle) * cameraDelta.x - Mathf.Sin(guiAngle) * cameraDelta.z, cameraDelta.y,
				Mathf.Sin(guiAngle) * cameraDelta.x + Mathf.Cos(guiAngle) * cameraDelta.z);
			targetRot = Quaternion.FromToRotation(new Vector3(-Mathf.Cos(guiAngle), 0, Mathf.Sin(guiAngle)), new Vector3(1, 0, 0));
		}
	}
	/// <summary>
	/// The character camera starts from the exact game view, so the handover behind the blackout
	/// shows no jump.
	/// </summary>
	void CopyGameCameraToCharacterCamera()
	{
		characterCamera.transform.position = gameCamera.transform.position;
		characterCamera.transform.rotation = gameCamera.transform.rotation;
		characterCamera.fieldOfView = gameCamera.fieldOfView;
	}

	/// <summary>
	/// Sets the layer on every object ForeachRecursively visits under obj.
	/// </summary>
	static void SetLayerRecursively(GameObject obj, int l)
	{
		IgUtils.ForeachRecursively(obj,
			(o) => 
			{ 
				o.layer = l; 
			}
		);
	}

	void SetRenderCamera(GameObject obj, Camera cam)
	{
		IgGUIManager.SetRenderCamera(obj, cam);
	}

	void IconTeamClick(string id, int index)
	{
		IconTeamClick(id, index, true);
	}

	/// <summary>
	/// Clicking the shown unit does nothing; check is false when a list switch must force the
	/// change. A dead ally leaves the SHOP state through OnBackClick.
	/// </summary>
	void IconTeamClick(string id, int index, bool check)
	{
		if (check && team[index] == currentUnit)
		{
			return;
		}
		teamIndex = index;
		SetTeamTap();
		teamListPanel.BringIn();
		ChangeActiveUnit(currentUnit, team[index]);
		infoArc.StandartShow(currentUnit, false, true, true, true, true, IgInfoArc.GUImenu.NONE);
		if (team[index].dead && infoArc.CurrentState == IgInfoArc.GUImenu.SHOP)
		{
			infoArc.OnBackClick();
		}
	}
	void SetTeamTap()
	{
		teamList.SetTapIcon(teamIndex);
	}

	void IconEnemiesClick(string id, int index)
	{
		IconEnemiesClick(id, index, true);
	}

	void IconEnemiesClick(string id, int index, bool check)
	{
		if (check && enemies[index] == currentUnit)
		{
			return;
		}
		enemiesIndex = index;
		enemiesListPanel.BringIn();
		SetEnimiesTap();
		ChangeActiveUnit(currentUnit, enemies[index]);
		infoArc.StandartShow(currentUnit, false, true, false, true, true, IgInfoArc.GUImenu.NONE);
		// The enemy arc leaves any SHOP state, through Invoke instead of a direct call.
		if (infoArc.CurrentState == IgInfoArc.GUImenu.SHOP)
		{
			infoArc.Invoke("OnBackClick", 0);
		}
	}
	void SetEnimiesTap()
	{
		enemiesList.SetTapIcon(enemiesIndex);
	}

	/// <summary>
	/// Every caller passes currentUnit as oldU. The old unit returns to CharacterLayer or its
	/// contour is hidden, and its aim is restored before currentUnit is reassigned. The camera then
	/// snaps to the new locator without a fly.
	/// </summary>
	void ChangeActiveUnit(IgUnit oldU, IgUnit newU)
	{
		if (!oldU.dead)
		{
			SetLayerRecursively(oldU.gameObject, CharacterLayer);
		}
		else
		{
			UpdateModel(oldU, false);
		}

		if (!newU.dead)
		{
			SetLayerRecursively(newU.gameObject, CharacterSceneInterfaceLayer);
		}
		else
		{
			UpdateModel(newU, true);
		}

		currentUnit.animator.disableSpecialIdle -= this;

		if (currentUnitaimTarget.HasValue && currentUnit.alive)
		{
			currentUnit.Aim(currentUnitaimTarget.Value, currentUnit.parms.primary);
		}

		currentUnit = newU;
		currentUnitaimTarget = currentUnit.aimTarget;
		if (currentUnitaimTarget.HasValue)
		{
			currentUnit.StopAimingNow();
		}

		currentUnit.animator.disableSpecialIdle += this;
		PlayCurentUnitSpecialIdle();

		Vector3 targetPos;
		Quaternion targetRot;
		CalculateUnitCameraLocator(newU, out targetPos, out targetRot);
		characterCamera.transform.position = targetPos;
		characterCamera.transform.rotation = targetRot;
	}

	void ChangeListToTeam() { ChangeListToTeam(true); }
	/// <summary>
	/// notScroll is true from the button and false from ShowInfoImpl; button presses are ignored
	/// while a list is scrolling. Showing an enemy forces a jump to team[teamIndex].
	/// </summary>
	void ChangeListToTeam(bool notScroll)
	{
		if (notScroll && IgSingletonMonoBehaviour<IgGUIManager>.instance.IsScrollingList())
			return;
		changeToEnemiesBtn.Tap = false;
		changeToTeamBtn.Tap = true;
		if (currentUnit.originalSide == IgUnit.Side.Team2)
		{
			enemiesListPanel.Dismiss();
			IconTeamClick(team[teamIndex].statId, teamIndex, false);
		}
		else
		{
			if (!Util.IsActiveSafe(teamListPanel.gameObject))
			{
				teamListPanel.BringIn();
				teamList.SetTapIcon(teamIndex);
			}
		}

		if (infoArc != null && infoArc.infoNew != null)
		{
			infoArc.infoNew.NeedStopButtonsTransitions();
		}
	}

	void ChangeListToEnemies() { ChangeListToEnemies(true); }
	void ChangeListToEnemies(bool notScroll)
	{
		// With no living enemies the enemy button does nothing.
		if (enemies == null || enemies.Length == 0) return;
		if (notScroll && IgSingletonMonoBehaviour<IgGUIManager>.instance.IsScrollingList())
			return;
		changeToEnemiesBtn.Tap = true;
		changeToTeamBtn.Tap = false;
		if (currentUnit.originalSide == IgUnit.Side.Team1)
		{
			teamListPanel.Dismiss();
			IconEnemiesClick(enemies[enemiesIndex].statId, enemiesIndex, false);

		}
		else
		{
			if (!Util.IsActiveSafe(enemiesListPanel.gameObject))
			{
				enemiesListPanel.BringIn();
				enemiesList.SetTapIcon(enemiesIndex);
			}
		}
	}

	void MoneyShopBack()
	{
		if (currentUnit.originalSide == IgUnit.Side.Team1)
		{
			teamListPanel.BringIn();
		}
		else
		{
			enemiesListPanel.BringIn();
		}
		IgSingletonMonoBehaviour<IgNotificationUI>.instance.Enable(this);
		infoArc.StandartShow(currentUnit, false, true, currentUnit.originalSide == IgUnit.Side.Team1, true, false, IgInfoArc.GUImenu.NONE);
		Util.SetActiveRecursivelySafe(centerDropElement.gameObject, true);
		arcPanel.BringIn();
		backButtonPanel.BringIn();
		characterCamera.enabled = true;
		ShowTutorialParent(true);
	}

	#region ContourModel

	class ContourModel
	{
		public string id;
		GameObject dead_model;
		IgUnit unit;

		public void CreateCM(IgUnit un, int layer, Shader replaceShader, Shader shader)
		{
			id = un.statId;
			unit = un;
			dead_model = IgUnitResources.CreateDeadModel(unit, layer, replaceShader, shader);
			SetView(false);
		}
		public void SetPosition()
		{
			dead_model.transform.position = unit.gameObject.transform.position;
			dead_model.transform.rotation = unit.gameObject.transform.rotation;
		}
		public void SetView(bool state)
		{
			dead_model.SetRenderableRecursively(state);
		}
	}

	/// <summary>
	/// Created lazily and searched linearly by statId; one model per statId, so units sharing a
	/// statId share a model.
	/// </summary>
	List<ContourModel> cmodels;
	void UpdateModel(IgUnit unit, bool state)
	{
		if (cmodels == null)
		{
			cmodels = new List<ContourModel>();
		}
		ContourModel cmodel = null;
		for (int i = 0; i < cmodels.Count; i++)
		{
			if (cmodels[i].id == unit.statId)
			{
				cmodel = cmodels[i];
				break;
			}
		}
		if (cmodel == null)
		{
			cmodel = new ContourModel();
			cmodel.CreateCM(unit, CharacterSceneInterfaceLayer, replaceUnitsShader, deadUnitsShader);
			cmodels.Add(cmodel);
		}
		cmodel.SetPosition();
		cmodel.SetView(state);
	}
	#endregion

	/// <summary>
	/// Lerps shadowFactor from its current value to factor over duration using Time.time. Example:
	/// 1 to 0 over 0.5 s gives 0.5 at 0.25 s. The last assignment sets the exact target, and a zero
	/// duration sets it at once.
	/// </summary>
	IEnumerator SmoothChangeLightFactor(float duration, float factor)
	{
		var startFactor = IgSingletonMonoBehaviour<BrideRia>.i.shadowmap.shadowFactor;
		var startTime = Time.time;
		while (true)
		{
			float t = Time.time - startTime;
			if (t >= duration)
				break;
			IgSingletonMonoBehaviour<BrideRia>.i.shadowmap.shadowFactor = Mathf.Lerp(startFactor, factor, t / duration);
			yield return null;
		}
		IgSingletonMonoBehaviour<BrideRia>.i.shadowmap.shadowFactor = factor;
	}

	/// <summary>
	/// Cycles INACTIVE → BRINGIN → ACTIVE → DISMISS → INACTIVE.
	/// </summary>
	enum State
	{
		INACTIVE,
		BRINGIN,
		ACTIVE,
		DISMISS,
	}
}
