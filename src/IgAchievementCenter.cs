/*
 * Drives a two-tab screen listing achievements and challenges, with a description of the selected
 * entry and a share button. Start builds both scroll lists once, from the achievements manager and
 * the player profile, and wires each button's click to ClickAchievement or ClickChallenge;
 * ShowAchievementCenter refreshes them and opens the achievements tab. currentState,
 * lastAchievement and lastChallenge are shared by tab switching, selection and sharing, and
 * GetShareText reads them to decide whether the share button is enabled. A DLC install event only
 * sets a flag, and the lists are rebuilt at the next show.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;

public class IgAchievementCenter : IgSingletonMonoBehaviour<IgAchievementCenter>
{
	[Serializable]
	public enum State
	{
		ACHIEVEMENTS,
		CHALLENGES,
		/// <summary>
		/// HIDE shows no tab panels, and it is also written as a reset value so that ChangeTabState
		/// does not treat the tab it is given as already current.
		/// </summary>
		HIDE
	}

	/// <summary>
	/// Pairs a state with panels that are shown only while currentState equals it; the currentState
	/// setter toggles every entry.
	/// </summary>
	[Serializable]
	public class StatePanels
	{
		public State state;
		
		public UIPanel[] panels;
	}
	
	public delegate void ClickAchievementDelegate(string id);

	public delegate void ClickChallengeDelegate(string id);

	public delegate void TabClickDelegate(State st);
	
	/// <summary>
	/// Tab button bound to one state: after Initial, each click passes tabState to the delegate,
	/// and SetState marks whether it is the selected tab.
	/// </summary>
	[Serializable]
	public class Tab
	{
		public IgGUIInputHelper btn;

		public State tabState;

		private TabClickDelegate del;
		
		public void Initial(TabClickDelegate _del)
		{
			del = _del;
			btn.Clicked += delegate
			{
				if (del != null)
				{
					del(tabState);
				}
			};
			btn.Tap = true;
		}
		
		public void SetState(bool tap)
		{
			btn.Tap = tap;
		}
	}

	/// <summary>
	/// One achievement cell: achIdx is the manager index used by SetInfo, id is refreshed from that
	/// entry on each SetInfo, and clicks report id through del.
	/// </summary>
	[ComponentsAllToGet]
	private class AchievementButton : IgPrefabClassConstructor
	{
		private string id;

		private IgGUIInputHelper btn;

		private SimpleSprite icon;

		private SpriteText progress;
		
		public SpriteText aname;

		private SpriteText score;

		private IgAutoSetupIcon money_icon;

		public ClickAchievementDelegate del;

		private int achIdx = -1;

		/// <summary>
		/// -1 before the first SetInfo, 0 while the EMPTY icon is set, 1 while the achievement's
		/// own icon is set; SetInfo redoes icon setup only when this value would change.
		/// </summary>
		private int isEmptyIcon = -1;

		public string Id
		{
			get
			{
				return id;
			}
		}

		public void Initial(GameObject obj, int aid)
		{
			// An index into the manager's achievements, taken from availableAchievements by
			// CreateAchievementsList.
			achIdx = aid;
			if (!Initialization(obj))
			{
				return;
			}

			// Starts unselected; ClickAchievement later marks only the matching button as tapped.
			btn.Tap = false;
			btn.Clicked += delegate
			{
				if (del != null)
				{
					del.Invoke(id);
				}
			};
		}

		public void SetInfo()
		{
			IgAchievementInfo achievement = IgSingletonClassic<IgAchievementsManager>.i.GetAchievement(achIdx);
			id = achievement.id;
			// Incomplete achievements show the EMPTY icon and a percentage, e.g. perc 40 gives
			// "40%".
			if (!achievement.complete)
			{
				if (isEmptyIcon != 0)
				{
					IgIconDesc emptyDesc = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon("EMPTY");
					IgIconsTools.SetupIcon(icon, emptyDesc);
					isEmptyIcon = 0;
				}
				progress.Text = achievement.perc + "%";
			}
			else
			{
				// Completed ones show their own icon with both back borders shrunk to zero size
				// and no progress text; the icon work is done once, since isEmptyIcon then stays
				// 1.
				if (isEmptyIcon != 1)
				{
					IgIconDesc achievementDesc = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(achievement.iconName);
					SpriteRoot border = IgGUIManager.GetComponent<SpriteRoot>(btn.gameObject, "back_border_1");
					IgSingletonMonoBehaviour<IgGUIManager>.instance.SetSpriteRootDimensionsToZero(border);
					
					border = IgGUIManager.GetComponent<SpriteRoot>(btn.gameObject, "back_border_2");
					IgSingletonMonoBehaviour<IgGUIManager>.instance.SetSpriteRootDimensionsToZero(border);
					IgIconsTools.SetupIcon(icon, achievementDesc);
					isEmptyIcon = 1;
				}
				progress.Text = string.Empty;
			}
			// Achievements with NeedShare set show the money icon; the others get the EMPTY icon.
			if (!achievement.NeedShare)
			{
				money_icon.SetupEmptyIcon();
			}
			else
			{
				money_icon.SetupCurrencyIcon(IgCurrency.Money);
			}
			string text = IgSingletonClassic<IgLocalization>.instance.GetString(achievement.name);
			// Texts are assigned only when they differ from what is already shown.
			if (text != aname.Text)
			{
				aname.Text = text;
			}
			// A score of zero or less is shown as "-".
			text = ((achievement.score <= 0) ? "-" : achievement.score.ToString());
			if (text != score.Text)
			{
				score.Text = text;
			}
		}

		public void SetTap(bool tap)
		{
			btn.Tap = tap;
		}
	}
	
	/// <summary>
	/// One challenge row; UpdateInfo may run repeatedly and caches the last difficulty and marker
	/// icon tags in _df and _mo to skip unchanged icon setup.
	/// </summary>
	[ComponentsAllToGet]
	private class ChallengeBtn : IgPrefabClassConstructor
	{
		private IgGUIInputHelper btn;

		private SimpleSprite mod;

		private SpriteText ctime;
		
		public IgLocalized cname;
		
		public IgLocalized status;

		private SimpleSprite diff;

		private IgAutoSetupIcon money_icon;

		private string _df = string.Empty;

		private string _mo = string.Empty;

		[ComponentNotToGet]
		private UIListItemContainer cont;

		private string id;

		public ClickChallengeDelegate del;

		public string Id
		{
			get
			{
				return id;
			}
		}

		/// <summary>
		/// Returns the row's list container for the caller to add to challengesList, or null when
		/// initialization fails.
		/// </summary>
		public UIListItemContainer Initial(GameObject go)
		{
			if (!Initialization(go))
			{
				return null;
			}

			btn.Clicked += delegate
			{
				if (del != null)
				{
					del.Invoke(id);
				}
			};
			cont = IgGUIManager.GetComponent<UIListItemContainer>(go);
			return cont;
		}

		public void UpdateInfo(IgChallengeInfo _nfo)
		{
			id = _nfo.id;
			if (_nfo.iconName != _df)
			{
				IgIconDesc icon = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(_nfo.iconName);
				IgIconsTools.SetupIcon(diff, icon);
				_df = _nfo.iconName;
			}
			if (!_nfo.NeedShare)
			{
				money_icon.SetupEmptyIcon();
			}
			else
			{
				money_icon.SetupCurrencyIcon(IgCurrency.Money);
			}
			string modTag;
			// A current challenge gets the NEW_RED marker and the given status, a completed one
			// the complete marker and executed status, any other an EMPTY marker and a blank
			// status.
			if (_nfo.current)
			{
				modTag = "NEW_RED";
				SetStatusText(IgLocTag.GUI_CHALLENGE_GIVEN);
			}
			else if (_nfo.complete)
			{
				SetStatusText(IgLocTag.GUI_CHALLENGE_EXECUTED);
				modTag = "CHALLENGE_COMPLETE";
			}
			else
			{
				SetStatusText(IgLocalizationTag.space);
				modTag = "EMPTY";
			}
			if (modTag != _mo)
			{
				IgIconDesc modIcon = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(modTag);
				IgIconsTools.SetupIcon(mod, modIcon);
				_mo = modTag;
			}

			cname.Localize(IgChallengeInfo.IdToName(id));
			// Pending challenges show points and condition, e.g. points 50 with condition 3 gives
			// "50 : 3"; given or completed ones show the timestamp as a short date, whose format
			// follows the current culture.
			if (!_nfo.current && !_nfo.complete)
			{
				string pointsText = _nfo.points + " : " + _nfo.condition;
				if (pointsText != ctime.Text)
				{
					ctime.Text = pointsText;
				}
			}
			else
			{
				string dateText = _nfo.timestamp.ToString("d");
				if (dateText != ctime.Text)
				{
					ctime.Text = dateText;
				}
			}
		}
		
		private void SetStatusText([LocalizationTag("AchievementStatus")] IgLocalizationTag strId)
		{
			status.Localize(strId);
		}

		public void SetTap(bool tap)
		{
			btn.Tap = tap;
		}
	}
	
	/// <summary>
	/// Backing field, written directly in Start, OnShare and OnExitShare where the panel toggling
	/// of the setter is not wanted.
	/// </summary>
	private State _currentState;

	public UIPanel[] generalPanels;

	public UIPanel parentPanel;

	public IgGUIInputHelper backBtn;

	public IgGUIInputHelper shareButton;

	public StatePanels[] statePanels;

	public SpriteText achDesc;

	public UIScrollList achList;

	public GameObject tripleAchPrefab;

	public GameObject btnAchPrefab;

	/// <summary>
	/// Buttons in availableAchievements order, two per list row, so button i lies in row i / 2.
	/// </summary>
	private List<AchievementButton> achButtons = new List<AchievementButton>();

	private string lastAchievement = string.Empty;

	public SpriteText achievements_score;

	public SpriteText kill_score;
	
	private bool wasStarted;

	public Tab[] tabs;

	public GameObject prefabChallengeBtn;

	public UIScrollList challengesList;

	private List<ChallengeBtn> challengeBtns;

	public SpriteText chalDesc;

	public GameObject[] challengeBtnObjects;

	private string lastChallenge = string.Empty;

	public BrideRiaCenterButtonSpawner gc_arrowplace_1;

	public BrideRiaCenterButtonSpawner gc_arrowplace_2;

	public GameObject tSAPrefab;

	public GameObject scrollArrowsParent;

	private GameObject scrollArrows;

	public IgGUIInputHelper debugButton;

	/// <summary>
	/// Set by OnInstallDLC; ShowAchievementCenter clears it and rebuilds both lists.
	/// </summary>
	private bool needUpdateLists;

	public State currentState
	{
		get
		{
			return _currentState;
		}
		set
		{
			// Setting the same state does nothing; otherwise each StatePanels entry is shown only
			// if its state is the new one.
			if (_currentState == value)
			{
				return;
			}
			
			_currentState = value;
			if (statePanels != null && statePanels.Length > 0)
			{
				for (int i = 0; i < statePanels.Length; i++)
				{
					IgGUIManager.SetStatePanels(statePanels[i].panels, currentState == statePanels[i].state, false);
				}
			}
		}
	}

	/// <summary>
	/// Listeners run at the next HideAchievementCenter, which then clears them.
	/// </summary>
	public event Action onHide;

	private void CreateAchievementsList()
	{
		int[] availableAchievements = IgSingletonClassic<IgAchievementsManager>.i.availableAchievements;
		int count = availableAchievements.Length;
		// With no available achievements the old list is kept and achButtons is not rebuilt.
		if (count == 0)
		{
			return;
		}

		IgSingletonMonoBehaviour<IgGUIManager>.i.DestroyListElements(achList);
		achButtons = new List<AchievementButton>();
		// Two buttons per row, rounded up: 5 achievements give 2 + 1 = 3 rows, the last holding
		// only a left button.
		int rowCount = count / 2 + ((count % 2 <= 0) ? 0 : 1);
		int index = 0;
		for (int i = 0; i < rowCount; i++)
		{
			GameObject row = Radical.AddChild(base.gameObject, tripleAchPrefab.transform);
			UIListItemContainer container = row.GetComponentsInChildren<UIListItemContainer>(true)[0];
			GameObject leftPlace = null;
			GameObject rightPlace = null;
			// The button slots are found by object name "left" and "right" among the row's
			// children, inactive ones included.
			Transform[] children = row.GetComponentsInChildren<Transform>(true);
			for (int j = 0; j < children.Length; j++)
			{
				switch (children[j].gameObject.name)
				{
				case "left":
					leftPlace = children[j].gameObject;
					break;
				case "right":
					rightPlace = children[j].gameObject;
					break;
				}
			}
			// index advances once per placed button, so the final row of an odd count leaves the
			// right slot empty.
			if (index < count)
			{
				GameObject leftObj = Radical.AddChild(leftPlace, btnAchPrefab.transform);
				AchievementButton leftButton = new AchievementButton();
				leftButton.Initial(leftObj, availableAchievements[index]);
				leftButton.del = ClickAchievement;
				achButtons.Add(leftButton);
				index++;
			}
			if (index < count)
			{
				GameObject rightObj = Radical.AddChild(rightPlace, btnAchPrefab.transform);
				AchievementButton rightButton = new AchievementButton();
				rightButton.Initial(rightObj, availableAchievements[index]);
				rightButton.del = ClickAchievement;
				achButtons.Add(rightButton);
				index++;
			}
			achList.AddItem(container);
		}

		// The list is activated before UpdateAchievements fills in each button's texts and icons.
		Util.SetActiveSafe(achList.gameObject, true);
		achList.LateUpdate();
		UpdateAchievements();
	}

	private void ClickAchievement(string id)
	{
		// Clicks arriving while a list is being scrolled are ignored, so a drag does not change
		// the selection.
		if (IgSingletonMonoBehaviour<IgGUIManager>.instance.IsScrollingList())
		{
			return;
		}

		// An empty id, as on first opening, falls back to the first button.
		if (string.IsNullOrEmpty(id) && achButtons.Count > 0)
		{
			id = achButtons[0].Id;
		}
		lastAchievement = id;
		if (string.IsNullOrEmpty(id))
		{
			achDesc.Text = string.Empty;
		}
		else
		{
			achDesc.Text = IgSingletonClassic<IgLocalization>.instance.GetString(IgAchievementInfo.Desc(id));
		}
		// Scrolls to the selected button's row, e.g. button 3 is in row 1; if no button matches,
		// row 0 is used.
		int scrollIndex = 0;
		for (int i = 0; i < achButtons.Count; i++)
		{
			achButtons[i].SetTap(id == achButtons[i].Id);
			if (id == achButtons[i].Id)
			{
				scrollIndex = i / 2;
			}
		}

		achList.ScrollToItem(scrollIndex, achList.positionEaseDuration);
		// The selection changed, so the share button is re-evaluated for the new entry.
		UpdateShareButton();
	}

	private void UpdateAchievements()
	{
		for (int i = 0; i < achButtons.Count; i++)
		{
			achButtons[i].SetInfo();
		}
		achievements_score.Text = GetAchievementsScore().ToString();
		kill_score.Text = IgSingletonClassic<IgAchievementsManager>.instance.GetKillingScore().points.ToString();
	}

	private void UpdateChallenges()
	{
		for (int i = 0; i < challengeBtns.Count; i++)
		{
			challengeBtns[i].UpdateInfo(IgSingletonClassic<IgChallengesManager>.instance.GetChallengeInfo(challengeBtns[i].Id));
		}
	}

	private int GetAchievementsScore()
	{
		return IgSingletonClassic<IgAchievementsManager>.instance.totalScore;
	}

	private void Restart()
	{
		// Clearing the flag lets Start run its whole setup again.
		wasStarted = false;
		Start();
	}

	private void Start()
	{
		// Start can be reached from Unity, ShowAchievementCenter and Restart; the flag limits
		// setup to one run until Restart clears it.
		if (wasStarted)
		{
			return;
		}
		wasStarted = true;
		
		backBtn.SetClickedAction(HideAchievementCenter);
		shareButton.SetClickedAction(OnShare);

		if (debugButton != null)
		{
			debugButton.SetClickedAction(OnDebug);
			IgGUIManager.SetEnableEZGUI(debugButton.gameObject, false);
		}
		
		IgSingletonMonoBehaviour<IgGUIManager>.instance.AddScroll(achList);
		CreateAchievementsList();
		IgSingletonMonoBehaviour<IgGUIManager>.instance.AddScroll(challengesList);
		CreateChallengeList();
		
		// Set directly to HIDE because the field's default is ACHIEVEMENTS, and
		// ChangeTabState(ACHIEVEMENTS) in ShowAchievementCenter would otherwise return early and
		// select nothing.
		_currentState = State.HIDE;
		for (int i = 0; i < tabs.Length; i++)
		{
			tabs[i].Initial(ChangeTabState);
		}
		if (statePanels != null && statePanels.Length > 0)
		{
			for (int j = 0; j < statePanels.Length; j++)
			{
				IgGUIManager.SetStatePanels(statePanels[j].panels, false, true);
			}
		}

		// The scroll-arrow object is created only once, even across Restart.
		if (tSAPrefab != null && scrollArrowsParent != null && scrollArrows == null)
		{
			scrollArrows = Radical.AddChild(scrollArrowsParent, tSAPrefab.transform);
		}
		if (scrollArrowsParent != null)
		{
			IgUtilsExtensions.SetRenderableRecursively(scrollArrowsParent, false);
		}

		// The first slider movement marks the slider hint as seen; the handler then unsubscribes
		// itself.
		achList.slider.AddValueChangedDelegate(TutorialHelperSliderMoved);

		IgGUIManager.SetStatePanels(generalPanels, false, true);
		parentPanel.DismissImmediate();
	}

	public void HideAchievementCenter()
	{
		// Listeners are invoked and cleared, so each registration fires at most once.
		if (this.onHide != null)
		{
			this.onHide();
			this.onHide = null;
		}
		
		currentState = State.HIDE;
		// Closing the screen also marks the slider hint as seen and hides the arrows.
		TutorialHelperSliderMoved(null);

		IgGUIManager.SetStatePanels(generalPanels, false, false);
		if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
		{
			IgSingletonMonoBehaviour<IgBackground>.i.Hide(this);
		}
		parentPanel.Dismiss();
	}

	public void ShowAchievementCenter()
	{
		if (!wasStarted)
		{
			Start();
		}

		if (IgSingletonMonoBehaviour<IgBackground>.isInstantiated)
		{
			// The background is given HideAchievementCenter as its callback.
			IgSingletonMonoBehaviour<IgBackground>.i.Show(this, new Action(HideAchievementCenter));
		}
		IgGUIManager.SetStatePanels(generalPanels, true, false);
		IgGUIManager.SetStatePanel(parentPanel, !IgSingletonMonoBehaviour<BrideRiaPauseMenu>.isInstantiated, IgSingletonMonoBehaviour<BrideRiaPauseMenu>.isInstantiated);
	
		// After a DLC install the lists are rebuilt before the refresh below.
		if (needUpdateLists)
		{
			needUpdateLists = false;
			CreateAchievementsList();
			CreateChallengeList();
		}
	
		UpdateAchievements();
		UpdateChallenges();
		// Always opens on the achievements tab, restoring lastAchievement's selection.
		ChangeTabState(State.ACHIEVEMENTS);
		
		SetChallengeButton();

		// Arrow places that have not spawned are passed as null.
		GameObject arrow1 = gc_arrowplace_1.gameObject;
		if (!gc_arrowplace_1.Spawned)
		{
			arrow1 = null;
		}
		GameObject arrow2 = gc_arrowplace_2.gameObject;
		if (!gc_arrowplace_2.Spawned)
		{
			arrow2 = null;
		}
		IgGuideDialog.ShowAchievementsAbout(arrow1, arrow2, achievements_score.gameObject, kill_score.gameObject);
		
		UpdateShareButton();
	}

	private void ChangeTabState(State st)
	{
		// Re-selecting the current tab does nothing; callers that must re-apply a tab first set
		// _currentState to HIDE.
		if (currentState == st)
		{
			return;
		}
		
		// The challenges tab stays closed until the TUTOR mission pack is completed;
		// SetChallengeButton also locks its button.
		if (!ChallengesEnabled() && st == State.CHALLENGES)
		{
			return;
		}
		
		switch (st)
		{
		case State.ACHIEVEMENTS:
			SetScrollArrows();
			break;
		}
		
		// Switching to a non-achievements tab while the screen is shown marks the slider hint as
		// seen.
		if (st != State.ACHIEVEMENTS && currentState != State.HIDE)
		{
			TutorialHelperSliderMoved(null);
		}
		
		// The state changes before the click below because UpdateShareButton reads currentState
		// through GetShareText.
		currentState = st;
		for (int i = 0; i < tabs.Length; i++)
		{
			tabs[i].SetState(tabs[i].tabState == st);
		}

		switch (currentState)
		{
		case State.ACHIEVEMENTS:
			ClickAchievement(lastAchievement);
			break;
		case State.CHALLENGES:
			ClickChallenge(lastChallenge);
			break;
		}
	}

	private void ClickChallenge(string id)
	{
		// As in ClickAchievement, an empty id selects the first row, but here clicks during
		// scrolling are not ignored and the scroll index is the row itself.
		if (string.IsNullOrEmpty(id) && challengeBtns.Count > 0)
		{
			id = challengeBtns[0].Id;
		}
		lastChallenge = id;
		chalDesc.Text = IgSingletonClassic<IgLocalization>.instance.GetString(IgChallengeInfo.IdToDesc(id));
		
		int scrollIndex = 0;
		for (int i = 0; i < challengeBtns.Count; i++)
		{
			challengeBtns[i].SetTap(id == challengeBtns[i].Id);
			if (id == challengeBtns[i].Id)
			{
				scrollIndex = i;
			}
		}
		challengesList.ScrollToItem(scrollIndex, challengesList.positionEaseDuration);
		
		UpdateShareButton();
	}

	private void CreateChallengeList()
	{
		// The profile's challenge list is refreshed before it is read.
		IgSingletonClassic<IgChallengesManager>.i.UpdateProfileChallengesList();
		IgSingletonMonoBehaviour<IgGUIManager>.i.DestroyListElements(challengesList);
		challengeBtns = new List<ChallengeBtn>();
		IgPlayerProfile profile = IgSingletonClassic<IgPlayerProfile>.instance;
		IgChallengesManager cmgr = IgSingletonClassic<IgChallengesManager>.instance;
		// Current challenges, nulls removed, are listed first, newest timestamp first because the
		// comparer takes y before x.
		IgPlayerProfile.Challenge[] currentList = IgUtils.ArraySlice<IgPlayerProfile.Challenge>(profile.currentChallenges, (IgPlayerProfile.Challenge x) => x != null);
		Array.Sort<IgPlayerProfile.Challenge>(currentList, (IgPlayerProfile.Challenge x, IgPlayerProfile.Challenge y) => DateTimeOffset.Compare(y.timestamp, x.timestamp));
		foreach (IgPlayerProfile.Challenge challenge in currentList)
		{
			IgChallengeInfo challengeInfo = cmgr.GetChallengeInfo(challenge.id);
			if (challengeInfo != null)
			{
				ChallengeBtn childBtn = new ChallengeBtn();
				challengesList.AddItem(childBtn.Initial(Radical.AddChild(base.gameObject, prefabChallengeBtn.transform)));
				childBtn.UpdateInfo(challengeInfo);
				childBtn.del = ClickChallenge;
				challengeBtns.Add(childBtn);
			}
		}
		IgPlayerProfile.Challenge[] completeList = IgUtils.ArrayClone<IgPlayerProfile.Challenge>(profile.completeChallenges);
		Array.Sort<IgPlayerProfile.Challenge>(completeList, (IgPlayerProfile.Challenge x, IgPlayerProfile.Challenge y) => DateTimeOffset.Compare(y.timestamp, x.timestamp));
		// Completed challenges follow, also newest first, skipping those with no definition or
		// whose definition is not available.
		foreach (IgPlayerProfile.Challenge completed in completeList)
		{
			IgChallenge challengeDef = cmgr.GetChallenge(completed.id);
			if (challengeDef == null || !challengeDef.IsAvailable())
			{
				continue;
			}
			
			IgChallengeInfo completeInfo = cmgr.GetChallengeInfo(challengeDef);
			if (completeInfo != null)
			{
				ChallengeBtn completeBtn = new ChallengeBtn();
				challengesList.AddItem(completeBtn.Initial(Radical.AddChild(base.gameObject, prefabChallengeBtn.transform)));
				completeBtn.UpdateInfo(completeInfo);
				completeBtn.del = ClickChallenge;
				challengeBtns.Add(completeBtn);
			}
		}
	}

	private bool ChallengesEnabled()
	{
		return IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackGeneralCompleted(IgDatabase.MissionPack.Ident.TUTOR);
	}

	private void SetChallengeButton()
	{
		if (challengeBtnObjects == null || challengeBtnObjects.Length == 0)
		{
			return;
		}
		
		bool isEnabled = ChallengesEnabled();
		for (int i = 0; i < challengeBtnObjects.Length; i++)
		{
			IgUtilsExtensions.SetRenderableRecursively(challengeBtnObjects[i], isEnabled);
		}
		
		for (int j = 0; j < tabs.Length; j++)
		{
			if (tabs[j].tabState == State.CHALLENGES)
			{
				// While challenges are disabled the tab is locked and does not take clicks.
				tabs[j].btn.Lock = !isEnabled;
				tabs[j].btn.enableClick = isEnabled;
			}
		}
	}
	
	private void SetScrollArrows()
	{
		IgPlayerProfile profile = IgSingletonClassic<IgPlayerProfile>.instance;
		// Arrows are shown and animated only until the slider hint has been recorded.
		bool arrowsHint = profile.GetHint(IgPlayerProfile.TutorialHint.ACHIEVEMENTCENTER_SLIDER);
		if (scrollArrowsParent != null)
		{
			IgUtilsExtensions.SetRenderableRecursively(scrollArrowsParent, !arrowsHint);
		}
		if (scrollArrows != null)
		{
			if (!arrowsHint)
			{
				scrollArrows.animation.Play();
			}
			else
			{
				scrollArrows.animation.Stop();
			}
		}
	}

	private void TutorialHelperSliderMoved(IUIObject obj)
	{
		IgPlayerProfile profile = IgSingletonClassic<IgPlayerProfile>.instance;
		profile.SetHint(IgPlayerProfile.TutorialHint.ACHIEVEMENTCENTER_SLIDER);
		
		// Removing the handler makes it fire once; Start adds it again only after Restart.
		achList.slider.RemoveValueChangedDelegate(TutorialHelperSliderMoved);
		SetScrollArrows();
	}

	/// <summary>
	/// Lists every localization key this screen can use: achievement and challenge names and
	/// descriptions, and the two status tags.
	/// </summary>
	[LocalizationTag]
	private IEnumerator LocalizationTags()
	{
		AchievementButton ach = new AchievementButton();
		for (int i = 0; i < IgSingletonClassic<IgAchievementsManager>.i.allAchievementsCount; i++)
		{
			IgAchievementInfo info = IgSingletonClassic<IgAchievementsManager>.i.GetAchievement(i);
			yield return info.name;
			yield return IgAchievementInfo.Desc(info.id);
		}
		
		List<IgChallengeInfo> infos = new List<IgChallengeInfo>();
		IgSingletonClassic<IgChallengesManager>.i.ForeachChallenge(infos.Add);

		foreach (IgChallengeInfo info2 in infos)
		{
			yield return info2.name;
			yield return info2.desc;
		}

		yield return IgLocTag.GUI_CHALLENGE_GIVEN;
		yield return IgLocTag.GUI_CHALLENGE_EXECUTED;
	}

	private void OnDebug()
	{
	}

	/// <summary>
	/// Returns the share text for the selected entry of the open tab, with its icon and id; an
	/// incomplete, unknown or unselected entry, or the HIDE state, yields the empty tag with null
	/// outputs, which UpdateShareButton and OnShare treat as not shareable.
	/// </summary>
	private IgLocalizationTag GetShareText(out string icon, out string reasonid)
	{
		icon = null;
		reasonid = null;
		switch (currentState)
		{
		case State.ACHIEVEMENTS:
		{
			IgAchievementInfo achievement = IgSingletonClassic<IgAchievementsManager>.i.GetAchievement(IgSingletonClassic<IgAchievementsManager>.i.Find(lastAchievement));
			if (achievement == null || !achievement.complete)
			{
				return IgLocalizationTag.empty;
			}
			
			icon = achievement.iconName;
			reasonid = achievement.id;
			
			return IgShareDialog.FormatAchievementTag(lastAchievement);
		}
		case State.CHALLENGES:
		{
			IgChallengeInfo challengeInfo = IgSingletonClassic<IgChallengesManager>.i.GetChallengeInfo(lastChallenge);
			if (challengeInfo == null || !challengeInfo.complete)
			{
				return IgLocalizationTag.empty;
			}
			
			icon = challengeInfo.iconName;
			reasonid = challengeInfo.id;
			
			return IgShareDialog.FormatChallengeTag(lastChallenge);
		}
		}
		
		return IgLocalizationTag.empty;
	}

	private void OnShare()
	{
		// Stops if the network is not reachable, showing the share dialog's error texts.
		if (!IgWWWInputHelper.CheckReachability(new IgLocalizationTag(IgSingletonMonoBehaviour<IgShareDialog>.instance.err_netw_title), new IgLocalizationTag(IgSingletonMonoBehaviour<IgShareDialog>.instance.err_netw_message)))
		{
			return;
		}
		
		string icon;
		string reasonid;
		IgLocalizationTag shareText = GetShareText(out icon, out reasonid);
		if (shareText.IsEmpty())
		{
			return;
		}

		parentPanel.Dismiss();
		TutorialHelperSliderMoved(null);
		IgGUIManager.SetStatePanels(generalPanels, false, false);

		// currentState is set to HIDE to hide the tab panels, then the field is restored so the
		// dialog branch below and OnExitShare still know which tab was open.
		State stt = currentState;
		currentState = State.HIDE;
		_currentState = stt;

		if (IgSingletonMonoBehaviour<IgShareDialog>.isInstantiated)
		{
			switch (currentState)
			{
			case State.ACHIEVEMENTS:
				IgSingletonMonoBehaviour<IgShareDialog>.instance.ShowWithMoneyCheck(shareText, icon, OnExitShare, IgShareDialog.ShowReason.ACHIEVEMENT, reasonid);
				break;
			case State.CHALLENGES:
				IgSingletonMonoBehaviour<IgShareDialog>.instance.ShowWithMoneyCheck(shareText, icon, OnExitShare, IgShareDialog.ShowReason.CHALLENGE, reasonid);
				break;
			}
		}
	}

	private void OnExitShare()
	{
		IgGUIManager.SetStatePanel(parentPanel, !IgSingletonMonoBehaviour<BrideRiaPauseMenu>.isInstantiated, IgSingletonMonoBehaviour<BrideRiaPauseMenu>.isInstantiated);
		IgGUIManager.SetStatePanels(generalPanels, true, false);
		// Resetting the field to HIDE keeps ChangeTabState from returning early, so it re-shows
		// the tab panels and the previous selection.
		State curState = currentState;
		_currentState = State.HIDE;
		ChangeTabState(curState);
		UpdateAchievements();
		UpdateChallenges();
	}
	
	private void UpdateShareButton()
	{
		using (new TemporaryActivate(shareButton.gameObject))
		{
			string icon;
			string reasonid;
			shareButton.Control.controlIsEnabled = !GetShareText(out icon, out reasonid).IsEmpty();
		}
	}

	public override bool Awake()
	{
		if (!base.Awake())
		{
			return false;
		}
		
		// Subscribes to the DLC install event; OnDestroy unsubscribes only if that object still
		// exists.
		IgSteam.i.OnInstallDLC += OnInstallDLC;
		
		return true;
	}

	public override void OnDestroy()
	{
		if (IgSteam.isInstantiated)
		{
			IgSteam.i.OnInstallDLC -= OnInstallDLC;
		}
		
		base.OnDestroy();
	}

	private void OnInstallDLC()
	{
		// Only flags the change; the lists are rebuilt at the next ShowAchievementCenter.
		needUpdateLists = true;
	}
}
