/*
 * Drives the main menu between the demo main screen, the missions screen and the team screen. A
 * transition locks UI input, raises isFading, hides the current screen and shows the next after
 * time_fading_const (0.4 s). After twice that, input is unlocked and OutFade lowers isFading;
 * entry points return early while isFading is nonzero. Setup runs once in the first LateUpdate and
 * opens either the main screen or, when mission parameters exist and the first tutorial is
 * complete, the missions screen. It also queues achievement notifications and forwards
 * challenge-button clicks to the current screen.
 */
using UnityEngine;

public class IgMainMenu_Logic : IgSingletonMonoBehaviour<IgMainMenu_Logic> 
{
	float time_fading_const = 0.4f;
	
	//количество анимаций выцветания для контроля перехода если они еще не завершились
	int isFading = 0;
	
	public IgTeam_Logic teamLogic;
	public IgMissions_Logic missionsLogic;
	public IgDemoMainMenu_Logic demoLogic;
	
	public GameObject notification_place;
	IgNotificationUI notification;
	
	//хранит, на каком экране находимся
	public enum SCREEN
	{
		MAIN,
		MISSIONS,
		TEAM,
		COINS_SHOP,
		GEMS_SHOP
	}
	
	SCREEN state;
	SCREEN backToState;
	
	public UIPanel[] noMainPanels;

	void Start()
	{
		IgDebug.Timer("menu").Checkpoint("Start Bgn");
		
		IgDatabase temp1 = IgDatabase.instance;
		IgPlayerProfile temp2 = IgPlayerProfile.instance;
		IgLocalization temp3 = IgLocalization.instance;
		IgAchievementsManager temp5 = IgAchievementsManager.instance;

		IgChallengesManager.i.UpdateProfileChallengesList();
		IgDebug.Timer("menu").Checkpoint("Start End");
		
		IgAudioManager.i.EnableSfxSounds();
		IgCursorManager.i.SetCursor(IgCursor.Default);
		
	}
	
	private bool wasStarted = false;
	/// <summary>
	/// Setup runs here, once, instead of in Start. demoLogic.Start is called explicitly and given
	/// its play callback before a screen is chosen.
	/// </summary>
	void LateUpdate()
	{
		if(wasStarted) return;
		wasStarted = true;
		
		demoLogic.Start();
		demoLogic.OnClickPlay = GoToMissions;
		notification = notification_place.GetComponentsInChildren<IgNotificationUI>(true)[0];
		notification.Disable(this);

		IgAchievementsManager.i.onAchievement += AchievementNotification;
		IgAchievementsManager.i.ForeachUnshown(AchievementNotification);

		if(IgChallengePanel.isInstantiated)
			IgChallengePanel.instance.ChangeStateCallBack = ChallengeButtonClick;
		
		// Without mission parameters, or before the first tutorial is done, the demo opens.
		// Otherwise the missions screen opens directly, with notifications enabled 0.5 s after it
		// appears. Both paths dismiss the loading screen at 0.9 s.
		if(IgMissionLoader.Parameters == null || !IgPlayerProfile.i.IsFirstTutorialComplete())
		{
			state = SCREEN.MAIN;

			IgLoadingUI.instance.Invoke("Dismiss", time_fading_const + 0.5f);

			demoLogic.Invoke("Show", time_fading_const + 0.5f);
			HideNoMainGeneralElements(true);
			
			teamLogic.HideTeam();
			missionsLogic.HideMissions();
		}
		else
		{
			state = SCREEN.MISSIONS;
			demoLogic.wasfirst = true;
			
			IgLoadingUI.instance.Invoke("Dismiss", time_fading_const + 0.5f);
			
			HideNoMainGeneralElements(true);
			
			teamLogic.HideTeam();
			demoLogic.Hide();

			missionsLogic.MissionsNextClick = GoToTeam;
			missionsLogic.MissionBackClick = BackFromMissions;
			missionsLogic.Invoke("ShowMissions", time_fading_const + 0.5f);
			Invoke("ShowNoMainGeneralElements", time_fading_const + 0.5f);
		
			Invoke("EnableNotifications", time_fading_const + 1.0f);
		}

		if(IgAudioManager.instance.isPlaying == false)
			IgAudioManager.instance.Play(IgAudioManager.TypeSound.Menu);
	}
	
	/// <summary>
	/// Undoes one isFading increment; each call is scheduled at twice time_fading_const, the same
	/// moment input unlocks.
	/// </summary>
	void OutFade()
	{
		isFading--;
	}
	
	void BackFromTeam()
	{
		if(isFading != 0) return;
		
		state = SCREEN.MISSIONS;
		UIManager.instance.LockInput();
		isFading ++;
		teamLogic.HideTeam();
		missionsLogic.Invoke("ShowMissions", time_fading_const);
		UIManager.instance.Invoke("UnlockInput", 2 * time_fading_const);
		Invoke("OutFade", 2 * time_fading_const);
		
		if(IgChallengePanel.isInstantiated)
			IgChallengePanel.instance.HideChallengePanel(true);
	}
	
	void GoToTeam()
	{
		if(isFading != 0) return;
		
		state = SCREEN.TEAM;
		UIManager.instance.LockInput();
		isFading ++;
		
		teamLogic.backFromTeam = BackFromTeam;
		
		missionsLogic.HideMissions();
		teamLogic.Invoke("ShowTeam", time_fading_const);

		UIManager.instance.Invoke("UnlockInput", 2 * time_fading_const);
		Invoke("OutFade", 2 * time_fading_const);
		
		if(IgChallengePanel.isInstantiated)
			IgChallengePanel.instance.HideChallengePanel(true);
	}
	
	void GoToMissions()
	{
		if(isFading != 0) return;
		
		state = SCREEN.MISSIONS;
		UIManager.instance.LockInput();
		isFading ++;
		
		missionsLogic.MissionsNextClick = GoToTeam;
		missionsLogic.MissionBackClick = BackFromMissions;
		
		demoLogic.Hide();
		missionsLogic.Invoke("ShowMissions", time_fading_const);
		Invoke("ShowNoMainGeneralElements", time_fading_const);
		
		UIManager.instance.Invoke("UnlockInput", 2 * time_fading_const);
		Invoke("OutFade", 2 * time_fading_const);
		Invoke("EnableNotifications", 2 * time_fading_const);
	}
	
	void BackFromMissions()
	{
		if(isFading != 0) return;
		
		missionsLogic.HideMissions();
		
		ReturnToMain();	
	}
	
	/// <summary>
	/// Has no isFading check of its own; each caller checks before calling it.
	/// </summary>
	void ReturnToMain()
	{
		state = SCREEN.MAIN;
	
		UIManager.instance.LockInput();
		isFading ++;
		
		demoLogic.Invoke("Show", time_fading_const);
		HideNoMainGeneralElements(true);
		
		UIManager.instance.Invoke("UnlockInput", 2 * time_fading_const);
		Invoke("OutFade", 2 * time_fading_const);
		
		// Notifications stay off on the main screen until EnableNotifications or BackFromMoneyShop
		// turns them on.
		notification.Disable(this);
	}

	void BackFromTeamToMain()
	{
		if(isFading != 0) return;
		
		teamLogic.HideTeam();
		
		if(IgChallengePanel.isInstantiated)
			IgChallengePanel.instance.HideChallengePanel(true);
		
		ReturnToMain();
	}
	
	void BackFromShopToMain()
	{
		if(isFading != 0) return;
		
		ReturnToMain();	
	}
	
	void HideNoMainGeneralElements(bool hidemoneypanel)
	{
		for(int i=0;i<noMainPanels.Length;i++) (noMainPanels[i]).Dismiss();
		if(IgMainMenu_Logic_MoneyGemsPanel.isInstantiated && hidemoneypanel)
			IgMainMenu_Logic_MoneyGemsPanel.instance.StandartHide();
		
		if(IgChallengePanel.isInstantiated)
		{
			IgChallengePanel.instance.HideChallengeButton();
			IgChallengePanel.instance.HideChallengePanel(true);
		}
		
		if(IgChestStorageButton.isInstantiated)
			IgChestStorageButton.i.Hide();
	}

	void ShowNoMainGeneralElements()
	{
		// Panels named "btn" are dismissed along with the rest but are not brought back here.
		for(int i=0;i<noMainPanels.Length;i++) if(noMainPanels[i].name != "btn") (noMainPanels[i]).BringIn();
		if(IgMainMenu_Logic_MoneyGemsPanel.isInstantiated)
			IgMainMenu_Logic_MoneyGemsPanel.instance.StandartShow();
		
		if(IgChallengePanel.isInstantiated)
			IgChallengePanel.instance.ShowChallengeButton();
		
		if(IgChestStorageButton.isInstantiated)
			IgChestStorageButton.i.Show();
	}
	
	void BackFromMoneyShop()
	{
		IgNotificationUI.instance.Enable(this);
		
		// For the missions and team screens, the general elements are also brought in again after
		// time_fading_const.
		switch(backToState)
		{
		case SCREEN.MAIN:
			BackFromShopToMain();
			break;
		
		case SCREEN.MISSIONS:
			GoToMissions();
			Invoke("ShowNoMainGeneralElements", time_fading_const);
			break;
		case SCREEN.TEAM:
			GoToTeam();
			Invoke("ShowNoMainGeneralElements", time_fading_const);
			break;
		}
	}
	void ChallengeButtonClick(IgChallengePanel.StateOther st)
	{
		// Only the missions and team screens react to the challenge button.
		switch(state)
		{
		case SCREEN.MISSIONS:
			missionsLogic.ChallengeClick();
			break;
		
		case SCREEN.TEAM:
			teamLogic.ChallengeClick();
			break;
		}
	}
	
	void EnableNotifications()
	{
		notification.Enable(this);
	}
	/// <summary>
	/// Each queued achievement's callback marks its idx as shown through SetShown.
	/// </summary>
	void AchievementNotification(IgAchievementInfo a)
	{
		notification.Add(a, () => IgAchievementsManager.i.SetShown(a.idx));
	}
	
	/// <summary>
	/// The achievement handler is removed before the base singleton cleanup.
	/// </summary>
	public override void OnDestroy()
	{
		IgAchievementsManager.i.onAchievement -= AchievementNotification;

		base.OnDestroy();
	}
	
	/// <summary>
	/// False during a transition. The main and team screens defer to their logic's isIdle, and the
	/// missions screen and both shops always allow it.
	/// </summary>
	public bool canShowCloudDialog
	{
		get
		{
			if(isFading != 0)
				return false;

			switch(state)
			{
			default:			return false;
			case SCREEN.MAIN:		return demoLogic.isIdle;
			case SCREEN.MISSIONS:	return true;
			case SCREEN.TEAM:		return teamLogic.isIdle;
			case SCREEN.COINS_SHOP:		return true;
			case SCREEN.GEMS_SHOP:		return true;
			}
		}
	}
	
	/// <summary>
	/// Team logic is always told of the change; the screen then falls back to main, or the demo
	/// resets if it is already there. During a transition BackFromMissions and BackFromTeamToMain
	/// return early, so the screen stays as it is.
	/// </summary>
	public void UpdateMenuAfterProfileChange()
	{
		teamLogic.OnChangeProfile();

		switch(state)
		{
		case SCREEN.MAIN: demoLogic.ReturnToMainState(); break;
		case SCREEN.MISSIONS: BackFromMissions(); break;
		case SCREEN.TEAM: BackFromTeamToMain(); break;
		}
	}
}
