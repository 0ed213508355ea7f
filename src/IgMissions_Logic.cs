/*
 * Drives the mission-selection screen. It shows a row of pack buttons, a scrolling list of mission
 * buttons for the selected pack, and an info panel with a map, a description, a Go button and a
 * buy/unlock panel. ShowMissions runs Start on first use, picks a pack and a mission, and brings
 * the panels in. HideMissions dismisses them. Selection lives in selectedPackId and
 * selectedMissionId, and GoOk turns that selection plus the player profile into a
 * MissionClickException, which decides what the info panel shows and whether Go is enabled. Most
 * redraws attach a handler to a panel's onDismissed, dismiss the panel, and rebuild content inside
 * that handler before the panel is brought back in.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class IgMissions_Logic: MonoBehaviour
{
	/// <summary>
	/// Pack buttons set up in the inspector. Each one is initialised in Start, and
	/// ArrangePackButtons repositions only those whose pack is installed.
	/// </summary>
	public PackButton[] packButtons;
	public UIScrollList missionlist;
	/// <summary>
	/// Kept index-aligned with the missionlist items: entry i wraps list item i, and PackClick adds
	/// or removes entries in both lists together.
	/// </summary>
	List<MissionButton> missionButtons;
	public GameObject prefabMB;
	/// <summary>
	/// Guards Start against running twice, since ShowMissions can call it before Unity does.
	/// </summary>
	bool wasStarted= false;
	/// <summary>
	/// Horizontal spacing between the centres of neighbouring installed pack buttons, in local
	/// units.
	/// </summary>
	public float packButtonsInterval= 160;

	/// <summary>
	/// Result of GoOk. Any value other than ALL_RIGHT disables Go, and for a selected mission its
	/// name picks the localization tag GUI_MISSION_EXC_&lt;name&gt; shown as the description.
	/// </summary>
	public enum MissionClickException
	{
		ALL_RIGHT,
		PREV_NO_COMPLITE,
		PACK_NO_BUY,
		PACK_CAP,
		NOT_SELECT_MISSION,
		CONTENT_MISSION
	}

	public UIPanel goPanel;
	public IgGUIInputHelper goButton;
	public IgGUIInputHelper backButton;
	public UIPanel				listpanel;
	public UIPanel				listUpdatePanel;
	public UIPanel				updateInfoPanel;
	public UIPanel				infoPanel;

	public UIPanel				allpackspanel;
	public UIPanel				allpacksEffectPanel;
	public IgGUIInputHelper		bigpackbtn;
	public IgGUIInputHelper		bigpacknamebtn;
	public SpriteText			bigpackname;
	public UIStateToggleBtn		imaps;
	public IgListText			idesc;
	public SpriteText			ititle;
	/// <summary>
	/// Name colour for selectable missions. missionCapColor is used instead when the mission shows
	/// the CAP icon.
	/// </summary>
	public Color32				missionUnCapColor= new Color32 ( 255, 225, 0, 255 );
	public Color32				missionCapColor= new Color32 ( 128, 128, 128, 255 );
	public UIPanel				updateBigPackPanel;
	public UIPanel[]			labelPanels;
	/// <summary>
	/// An empty value means pack view: no mission is selected, so the info panel describes the
	/// pack.
	/// </summary>
	string						selectedMissionId= string.Empty;
	IgDatabase.MissionPack.Ident selectedPackId;

	[Serializable()]
	public class PackButton
	{
		public GameObject		obj;
		IgGUIInputHelper		btn;
		IgAutoSetupIcon			mod_l;
		IgAutoSetupIcon			mod_r;
		public IgAutoSetupIcon 	mod_d { get; private set; }
		SimpleSprite			tap_back;
		public IgDatabase.MissionPack.Ident id;
		IgDatabase.MissionPack		pack;
		SmallPackClickDelegate	del;
		bool					en= false;

		public bool Enabled { get { return en; } }

		public void Initial ()
		{
			// The three icons are fetched by child name and assigned only when the lookup returns
			// an array. Their order follows the name arguments.
			IgAutoSetupIcon[] comps= IgGUIManager.GetComponent<IgAutoSetupIcon> ( obj, "mod_l", "mod_r", "mod_d" );
			if (comps != null) {
				mod_l= comps[0];
				mod_r= comps[1];
				mod_d= comps[2];
			}
			btn= IgGUIManager.GetComponent<IgGUIInputHelper> ( obj );
			// On a click, the boolean returned by the profile call decides whether the button
			// redraws itself. The owner's delegate is told about the click either way.
			btn.Clicked+= () => {
				if ( IgSingletonClassic<IgPlayerProfile>.instance.SetMissionPackProgress ( id, false, false, true ) )
					SetState ();
				if (del != null) del ( id );
			};
			tap_back= IgGUIManager.GetComponent<SimpleSprite> ( obj, "tap_back" );
			// Starts unhighlighted; the owner sets the highlight later through SetTap.
			SetTap ( false );
			pack= IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator ( id );
		}

		public void SetState ()
		{
			en= false;
			// SetRenderableRecursively below toggles the renderers under obj, including the tap
			// highlight. Its state is therefore saved first and restored for installed packs.
			var lastTap= tap_back.gameObject.renderer.enabled;
			var installed= IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled ( id );
			obj.SetRenderableRecursively ( installed );
			btn.block= !installed;
			// A pack that is not installed stays invisible and blocked, with Lock false.
			if (!installed) {
				btn.Lock= en;
				return;
			}
			tap_back.gameObject.renderer.enabled= lastTap;
			mod_l.renderer.enabled= false;
			// A pack that is not bought shows the SHOP badge, and one that is bought but not
			// unlocked shows CAP. Either case sets en, which also locks the button, so Enabled is
			// true exactly when the pack still needs buying or unlocking.
			if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackWasBuy ( id ) == false ) {
				mod_d.renderer.enabled= true;
				mod_d.SetupIcon ( "SHOP" );
				en= true;
			} else if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackWasUnlocked ( id ) == false ) {
				mod_d.renderer.enabled= true;
				mod_d.SetupIcon ( "CAP" );
				en= true;
			} else mod_d.renderer.enabled= false;
			btn.Lock= en;
			// The right badge is NEW_GREEN for a pack not yet marked old. For an old pack it is
			// NEW_RED only if some mission is both unplayed and available; otherwise it is hidden.
			if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackOld ( id ) == false ) {
				mod_r.renderer.enabled= true;
				mod_r.SetupIcon ( "NEW_GREEN" );
			} else {
				var newId= false;
				for (var i= 0; i < pack.missions.Length; i++) {
					if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPlayed ( pack.missions[i].ident ) ) continue;
					if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable ( pack.missions[i].ident ) == false ) continue;
					newId= true;
					break;
				}
				mod_r.renderer.enabled= newId;
				if (newId)
					mod_r.SetupIcon ( "NEW_RED" );
			}
		}

		public void SetDelegate ( SmallPackClickDelegate d )
		{
			del= d;
		}

		public void SetTap ( bool tap )
		{
			tap_back.gameObject.renderer.enabled= tap;
		}

		/// <summary>
		/// Runs the same Clicked handlers as a real tap; MexClick uses this.
		/// </summary>
		public void EmulateClick ()
		{
			btn.Click ();
		}
	}

	public delegate void SmallPackClickDelegate ( IgDatabase.MissionPack.Ident pack );

	public delegate void ClickMissionButtonDelegate ( string id, bool withUnUpdate );

	/// <summary>
	/// Wraps one list item created from prefabMB. Initial binds the controls once, and SetInfo is
	/// called again whenever the item is reused for another mission.
	/// </summary>
	public class MissionButton
	{
		IgGUIInputHelper 	btn;
		SpriteText			nam;
		public IgAutoSetupIcon	mod { get; private set; }
		string				id;
		public string		Id { get { return id; } }
		IgDatabase.Mission	mis;
		UIPanel				hideeffect;
		Color32				cUC;
		Color32				cC;

		public ClickMissionButtonDelegate del;

		public UIListItemContainer Initial ( GameObject obj, Color32 _cUC, Color32 _cC )
		{
			cUC= _cUC;
			cC= _cC;
			// Takes the first matching component under obj, inactive children included, so the
			// prefab's hierarchy order decides which control is used.
			btn= obj.GetComponentsInChildren<IgGUIInputHelper> ( true )[0];
			btn.Clicked+= () => {
				// Ignores taps on the already-selected item and on missions of an unavailable
				// pack. The true argument marks a user click, so ClickMissionButton animates the
				// info panel.
				if (del != null && btn.Tap == false && IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable ( mis.pack.ident ))
					del ( id, true );
			};
			nam= IgGUIManager.GetComponent<SpriteText> ( obj, "_name" );
			mod= obj.GetComponentsInChildren<IgAutoSetupIcon> ( true )[0];
			hideeffect= obj.GetComponentsInChildren<UIPanel> ( true )[0];
			// The container is returned so the caller can add it to the scroll list.
			return obj.GetComponent<UIListItemContainer> ();
		}

		public void SetInfo ( string i )
		{
			id= i;
			mis= IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator ( id );
			nam.Text= IgSingletonClassic<IgLocalization>.instance.GetString ( mis.GetNameTag() );
			// Icon choice, first match wins: CAP when the mission is unavailable, and EMPTY when
			// it was played but not completed. A completed tutorial mission gets SHIELD_COMPL or
			// BULLET depending on pack_progress. Any other completed mission gets BULLETS_ plus
			// the difficulty name, so NORMAL gives BULLETS_NORMAL. A mission never played gets
			// NEW_RED.
			string	mod_d= string.Empty;
			if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable ( mis.ident ) == false ) {
				mod_d= "CAP";
			} else if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPlayed ( id ) ) {
				if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionComplete ( id ) == false )
					mod_d= "EMPTY";
				else {
					if (mis.isTutorial) {
						if ( mis.pack_progress == 0 )
							mod_d= "SHIELD_COMPL";
						else mod_d= "BULLET";
					} else mod_d= "BULLETS_" + IgSingletonClassic<IgPlayerProfile>.instance.GetMissionDifficulty ( id ).ToString ();
				}
			} else mod_d= "NEW_RED";
			if ( string.IsNullOrEmpty ( mod_d ) == false )
				mod.SetupIcon ( mod_d );
			// A CAP mission is locked and its name uses the grey cap colour.
			btn.Lock= mod_d == "CAP";
			nam.SetColor ( mod_d == "CAP" ? cC : cUC );
		}

		public void SetTapped ( bool tap )
		{
			btn.Tap= tap;
		}

		public void Hide ()
		{
			// Dismisses only the item's effect panel, instantly; the item itself stays in the
			// list.
			hideeffect.DismissImmediate ();
		}
	}

	public delegate void	MissionsNextClickDelegate ();

	/// <summary>
	/// Raised by OnGOClick, after IgMissionLoader.Parameters is set, for missions that are not
	/// auto-loaded.
	/// </summary>
	public MissionsNextClickDelegate	MissionsNextClick;
	public delegate void				MissionBackClickDelegate ();

	public MissionBackClickDelegate		MissionBackClick;
	/// <summary>
	/// When a pack has more missions than this, the list can be drag-scrolled. With the default of
	/// 6, a 7-mission pack scrolls and a 6-mission pack does not.
	/// </summary>
	public int			maxMissionListDragSize= 6;

	/// <summary>
	/// True between ShowMissions and HideMissions, so the statistics event is ended once for each
	/// one begun.
	/// </summary>
	bool				isShow= false;

	[Serializable()]
	public class PackPriceInfo
	{
		public GameObject		obj;
		public SpriteText		count;
		public IgAutoSetupIcon	icon;
	}
	public PackPriceInfo		priceBuy;
	public PackPriceInfo		priceUnlock;
	public PackPriceInfo		priceUnlockSmall;
	public GameObject			downFull;
	public GameObject			downCompact;
	public UIPanel				buyPanel;
	public IgGUIInputHelper		buyButton;
	public IgLocalized			buyLocalize;
	public IgNoMoneyMessage		noMoneyMessage;

	/// <summary>
	/// One-time setup. Pack buttons are initialised, wired to SmallPackClick and drawn before
	/// ArrangePackButtons lays out the installed ones. Then the content panels are dismissed
	/// instantly so ShowMissions can bring them in.
	/// </summary>
	void Start ()
	{
		if (wasStarted) return;
		wasStarted= true;

		IgSingletonMonoBehaviour<IgGUIManager>.instance.AddScroll ( missionlist );
		// Pack progress is refreshed before the first SetState reads it.
		IgSingletonClassic<IgPlayerProfile>.instance.UpdatePackProgress ();

		for (int i= 0; i < packButtons.Length; i++) {
			packButtons[i].Initial ();
			packButtons[i].SetDelegate ( SmallPackClick );
			packButtons[i].SetState ();
		}

		ArrangePackButtons ();

		// imaps.Start is called directly here, wrapped in a TemporaryActivate scope on its object.
		using ( new TemporaryActivate(imaps.gameObject) )
			imaps.Start ();

		IgGUIManager.SetEnableEZGUI ( priceBuy.obj, false );
		IgGUIManager.SetEnableEZGUI ( priceUnlock.obj, false );
		IgGUIManager.SetEnableEZGUI ( priceUnlockSmall.obj, false );

		missionButtons= new List<MissionButton>();

		listpanel.DismissImmediate ();
		updateInfoPanel.DismissImmediate ();
		infoPanel.DismissImmediate ();
		updateBigPackPanel.DismissImmediate ();
		allpackspanel.DismissImmediate ();

		bigpacknamebtn.Clicked+= PackButtonClick;
		bigpackbtn.Clicked+= PackButtonClick;
		// No pack is selected yet, because ShowMissions chooses one on its first run. The
		// profile's last mission becomes the initial mission id.
		selectedPackId= IgDatabase.MissionPack.Ident.NONE;
		selectedMissionId= IgSingletonClassic<IgPlayerProfile>.instance.lastMission;

		goPanel.DismissImmediate ();

		buyButton.Clicked+= BuyClick;
		buyPanel.DismissImmediate ();
		noMoneyMessage.Hide ();
	}

	/// <summary>
	/// Redraws each pack button from the profile and re-centres the installed ones. Called on each
	/// show, after purchases and after DLC installs.
	/// </summary>
	void UpdatePacksState ()
	{
		for (var i= 0; i < packButtons.Length; i++)
			packButtons[i].SetState ();
		ArrangePackButtons ();
	}

	public GameObject packs_arrowplace;
	public GameObject missionlist_arrowplace;
	public GameObject misdesc_arrowplace;
	public GameObject go_arrowplace;
	public GameObject diff_arrowplace;

	/// <summary>
	/// Set once the first ShowMissions has chosen the starting pack and mission; later shows keep
	/// the current selection.
	/// </summary>
	bool wasDefolt= false;

	public void ShowMissions ()
	{
		// Start has to run before anything else here, because it creates missionButtons and
		// initialises the pack buttons.
		if (wasStarted == false)
			Start ();
		else UpdatePacksState ();

		UpdatePacksState ();

		// The Back and Go actions are reassigned on every show.
		backButton.SetClickedAction ( () => {
			MissionBackClick ();
		} );

		goButton.SetClickedAction ( OnGOClick );

		// While the challenge panel is hidden, the rotation of the effect panel is reset to
		// identity.
		if ( IgSingletonMonoBehaviour<IgChallengePanel>.isInstantiated &&
			IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState == IgChallengePanel.StateOther.HIDE ) {
			allpacksEffectPanel.gameObject.transform.localRotation= Quaternion.identity;
		}

		allpackspanel.BringIn ();

		listpanel.BringIn ();

		// First show only. A mission from the loader parameters wins if it is available. Otherwise
		// the pack of the profile's last mission is used if that mission is available, else TUTOR,
		// and GetMissionId picks the mission.
		if (wasDefolt == false) {
			// mission from send message
			if ( IgMissionLoader.Parameters != null && IgMissionLoader.Parameters.mission != null &&
				IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable ( IgMissionLoader.Parameters.mission.ident ))
				{
				selectedPackId= IgMissionLoader.Parameters.mission.pack.ident;
				selectedMissionId= IgMissionLoader.Parameters.mission.ident;
			}
			// defolt mission
			if (selectedPackId == IgDatabase.MissionPack.Ident.NONE) {
				var m= IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator ( IgSingletonClassic<IgPlayerProfile>.instance.lastMission );
				if ( m != null && IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable ( m.ident ) )
					selectedPackId= m.pack.ident;
				else selectedPackId= IgDatabase.MissionPack.Ident.TUTOR;
				selectedMissionId= GetMissionId ( selectedPackId );
			}
			wasDefolt= true;
		}

		// With a mission, the list is rebuilt without the pack-info view and that mission is
		// selected. Without one, PackClick() shows the pack info instead.
		if ( string.IsNullOrEmpty ( selectedMissionId ) == false ) {
			PackClick ( false );
			ClickMissionButton ( selectedMissionId, false );
		} else PackClick ();

		infoPanel.BringIn ();
		goPanel.BringIn ();

		for (var i= 0; i < labelPanels.Length; i++)
			labelPanels[i].BringIn ();

		isShow= true;

		IgStatistics.EventBgn ( "GUI Missions" );

		IgGuideDialog.ShowMissionsAbout ( packs_arrowplace, missionlist_arrowplace, misdesc_arrowplace );
		if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable ( IgDatabase.MissionPack.Ident.MEX ))
			IgGuideDialog.ShowMissionsMexPack ( packs_arrowplace );

		// The difficulty guide appears only once the first MEX mission is complete. A missing MEX
		// pack or one with no missions is skipped.
		var mexPack= IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator ( IgDatabase.MissionPack.Ident.MEX );
		if ( mexPack != null && mexPack.missions.Length > 0 && IgSingletonClassic<IgPlayerProfile>.instance.IsMissionComplete ( mexPack.missions[0].ident ) )
			IgGuideDialog.ShowMissionDifficultyAbout ( missionlist.gameObject );
	}

	/// <summary>
	/// Simulates a tap on the MEX pack button, running its full click path. Does nothing if no
	/// button has that id.
	/// </summary>
	void MexClick ()
	{
		for (int i= 0; i < packButtons.Length; i++) {
			if (packButtons[i].id == IgDatabase.MissionPack.Ident.MEX) {
				packButtons[i].EmulateClick ();
				return;
			}
		}
	}

	/// <summary>
	/// The statistics event is closed only when ShowMissions began one; all other panels here are
	/// dismissed with their transitions.
	/// </summary>
	public void HideMissions ()
	{
		if (isShow) IgStatistics.EventEnd ( "GUI Missions" );
		isShow= false;

		allpackspanel.Dismiss ();
		listpanel.Dismiss ();
		updateInfoPanel.Dismiss ();
		infoPanel.Dismiss ();
		updateBigPackPanel.Dismiss ();
		for (int i= 0; i < labelPanels.Length; i++)
			labelPanels[i].Dismiss ();
		buyPanel.Dismiss ();
	}

	/// <summary>
	/// Selects a mission: highlights its list item and scrolls to it, clears the big pack
	/// highlight, and refreshes the info panel. An empty id returns before any state changes, which
	/// SmallPackClick relies on for unavailable packs.
	/// </summary>
	void ClickMissionButton ( string id, bool userclick )
	{
		if (string.IsNullOrEmpty ( id ))
			return;

		selectedMissionId= id;
		// Iterates over missionlist.Count while indexing missionButtons, relying on PackClick
		// keeping both lists the same length.
		for (var i= 0; i < missionlist.Count; i++) {
			if (id == missionButtons[i].Id) {
				missionButtons[i].SetTapped ( true );
				missionlist.ScrollToItem ( i, missionlist.positionEaseDuration );
			} else missionButtons[i].SetTapped ( false );
		}

		bigpacknamebtn.Tap= false;
		// A user click is animated: UpdateInfoForMission runs from onDismissed after the info
		// panel has gone out. A programmatic selection updates at once.
		if (userclick) {
			updateInfoPanel.onDismissed+= () => {
				UpdateInfoForMission ( true );
			};
			updateInfoPanel.Dismiss ();
		} else UpdateInfoForMission ( false );

		IgGUIManager.SetStatePanel ( buyPanel, false, false );
	}

	/// <summary>
	/// Fills the info panel for selectedMissionId. GoOk decides between the mission description and
	/// an exception message, and also whether Go is enabled.
	/// </summary>
	void UpdateInfoForMission (bool userclick)
	{
		var goExc= GoOk ();
		var mission= IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator ( selectedMissionId );

		// A tutorial mission with pack_progress 0 uses the "mini" map state. Any other mission
		// uses a map state named after its id.
		if (mission.isTutorial && mission.pack_progress == 0) {
			imaps.SetToggleState ( "mini" );
		} else
			imaps.SetToggleState ( selectedMissionId );
		IgSingletonMonoBehaviour<IgGUIManager>.instance.SetProporcionalSize ( imaps );

		// Resets the lower area to the full layout with prices hidden, because pack view may have
		// switched to the compact buy layout.
		IgGUIManager.SetEnableEZGUI ( imaps.gameObject, true );
		IgGUIManager.SetEnableEZGUI ( priceBuy.obj, false );
		IgGUIManager.SetEnableEZGUI ( priceUnlock.obj, false );
		IgGUIManager.SetEnableEZGUI ( priceUnlockSmall.obj, false );
		IgGUIManager.SetEnableEZGUI ( downFull, true );
		IgGUIManager.SetEnableEZGUI ( downCompact, false );
		if (goExc == MissionClickException.ALL_RIGHT) {
			idesc.SetTag ( mission.GetAboutTag () );
			if (userclick) {
				// Guide hints appear only on user clicks. If the TUTOR pack is already generally
				// completed, the hint is just marked as seen; otherwise the guide dialog is shown.
				// One hint covers completed missions and the other covers missions not yet
				// complete.
				if ( IgSingletonClassic<IgPlayerProfile>.instance.GetHint ( IgPlayerProfile.TutorialHint.MISSIONS_SELECT_COMP ) == false &&
					IgSingletonClassic<IgPlayerProfile>.instance.IsMissionComplete ( selectedMissionId ) ) {
					if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackGeneralCompleted ( IgDatabase.MissionPack.Ident.TUTOR ))
						IgSingletonClassic<IgPlayerProfile>.instance.SetHint ( IgPlayerProfile.TutorialHint.MISSIONS_SELECT_COMP );
					else IgGuideDialog.ShowMissionComplite ( go_arrowplace );
				}
				if ( IgSingletonClassic<IgPlayerProfile>.instance.GetHint ( IgPlayerProfile.TutorialHint.MISSIONS_SELECT_NEXT ) == false &&
					IgSingletonClassic<IgPlayerProfile>.instance.IsMissionComplete ( selectedMissionId ) == false) {
					if (IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackGeneralCompleted ( IgDatabase.MissionPack.Ident.TUTOR ))
						IgSingletonClassic<IgPlayerProfile>.instance.SetHint ( IgPlayerProfile.TutorialHint.MISSIONS_SELECT_NEXT );
					else {
						GameObject obj= null;
						// The first description item becomes an arrow target only when the
						// description has more than one item.
						if (idesc.puncts != null && idesc.puncts.Count > 1)
							obj= idesc.puncts[0].gameObject;
						IgGuideDialog.ShowMissionNext ( misdesc_arrowplace, go_arrowplace, obj );
					}
				}
			}
		} else {
			IgGuideDialog.ShowMissionCap ( misdesc_arrowplace );
			idesc.SetTag ( GetMissionClickExceptionTag ( goExc ) );
		}
		ititle.Text= IgSingletonClassic<IgLocalization>.instance.GetString ( mission.GetNameTag () );

		updateInfoPanel.BringIn ();
		// OnGOClick checks this state, so a disabled button also blocks starting the mission.
		if (goExc != MissionClickException.ALL_RIGHT)
			goButton.BState= UIButton.CONTROL_STATE.DISABLED;
		else goButton.BState= UIButton.CONTROL_STATE.NORMAL;
	}

	/// <summary>
	/// Builds the tag from the enum name, so PACK_CAP gives GUI_MISSION_EXC_PACK_CAP. The enum
	/// names are already upper case.
	/// </summary>
	static IgLocalizationTag GetMissionClickExceptionTag ( MissionClickException exc )
	{
		return new IgLocalizationTag ( "GUI_MISSION_EXC_" + exc.ToString ().ToUpper () );
	}

#pragma warning disable 0168 // variable declared but not used.
	/// <summary>
	/// Found through the LocalizationTag attribute. Yields the tags this screen can display: each
	/// mission's name paired with the list text and the title, each mission's about tag, each
	/// pack's name paired with the big pack label and the title, each pack's country tags, and the
	/// exception tags. ALL_RIGHT is left out because it is never turned into a tag.
	/// </summary>
	[LocalizationTag]
	IEnumerator LocalizationTags ()
	{
		var nam= IgGUIManager.GetComponent<SpriteText> ( prefabMB, "_name" );
		for (var i= 0; i < IgSingletonClassic<IgDatabase>.i.GetMissionsCount (); ++i) {
			var mis= IgSingletonClassic<IgDatabase>.i.GetMissionByIndex ( i );
			yield return new IgLocalizationTagInfo ( mis.GetNameTag (), nam );
			yield return new IgLocalizationTagInfo ( mis.GetNameTag (), ititle );
			yield return mis.GetAboutTag ();
		}
		foreach (var pack in IgSingletonClassic<IgDatabase>.i.GetMissionPacks()) {
			yield return new IgLocalizationTagInfo ( pack.GetNameTag (), bigpackname );
			yield return new IgLocalizationTagInfo ( pack.GetNameTag (), ititle );
			yield return pack.GetCountryTags ();
		}
		yield return GetMissionClickExceptionTag ( MissionClickException.CONTENT_MISSION );
		yield return GetMissionClickExceptionTag ( MissionClickException.NOT_SELECT_MISSION );
		yield return GetMissionClickExceptionTag ( MissionClickException.PACK_CAP );
		yield return GetMissionClickExceptionTag ( MissionClickException.PACK_NO_BUY );
		yield return GetMissionClickExceptionTag ( MissionClickException.PREV_NO_COMPLITE );

	}
#pragma warning restore 0168 // variable declared but not used.

	/// <summary>
	/// Switches to the pack view of ipack. The mission is cleared, and PackClick() rebuilds the
	/// list and shows the pack info once listUpdatePanel has been dismissed.
	/// </summary>
	public void UpdateInfo ( IgDatabase.MissionPack.Ident ipack )
	{
		selectedPackId= ipack;
		listUpdatePanel.onDismissed+= PackClick;
		selectedMissionId= string.Empty;
		listUpdatePanel.Dismiss ();
		updateInfoPanel.Dismiss ();
		updateBigPackPanel.Dismiss ();
	}

	/// <summary>
	/// Handler for the small pack buttons; clicking the selected pack again does nothing. An
	/// available pack jumps straight to the mission from GetMissionId, falling back to UpdateInfo
	/// if there is none. An unavailable pack shows pack info, and the following ClickMissionButton
	/// gets an empty id and returns at once.
	/// </summary>
	void SmallPackClick ( IgDatabase.MissionPack.Ident ipack )
	{
		if (selectedPackId == ipack) return;
		selectedPackId= ipack;
		for (var i= 0; i < packButtons.Length; i++)
			packButtons[i].SetTap ( packButtons[i].id == selectedPackId );

		if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable ( selectedPackId ) ) {
			selectedMissionId= GetMissionId ( selectedPackId );
			if ( string.IsNullOrEmpty ( selectedMissionId ) == false ) {
				// The rebuild and the selection run from onDismissed, after the three panels have
				// been sent out.
				listUpdatePanel.onDismissed+= () => {
					PackClick ( false );
					ClickMissionButton ( selectedMissionId, false );
				};
				listUpdatePanel.Dismiss ();
				updateInfoPanel.Dismiss ();
				updateBigPackPanel.Dismiss ();
			} else UpdateInfo ( ipack );
		} else {
			selectedMissionId= string.Empty;
			listUpdatePanel.onDismissed+= () => {
				PackClick ();
				ClickMissionButton ( selectedMissionId, false );
			};
			listUpdatePanel.Dismiss ();
			updateInfoPanel.Dismiss ();
			updateBigPackPanel.Dismiss ();
		}
	}

	/// <summary>
	/// The big pack button or its name switches from mission view to pack view. Does nothing when
	/// no mission is selected, because pack view is then already showing.
	/// </summary>
	void PackButtonClick ()
	{
		if (string.IsNullOrEmpty ( selectedMissionId ))
			return;
		for (int i= 0; i < missionButtons.Count; i++)
			missionButtons[i].SetTapped ( false );
		selectedMissionId= string.Empty;
		bigpacknamebtn.Tap= true;
		// Pack info is redrawn from onDismissed, after the info panel has gone out.
		updateInfoPanel.onDismissed+= UpdateInfoPanel;
		updateInfoPanel.Dismiss ();
	}

	/// <summary>
	/// Parameterless overload used as an onDismissed handler; it always redraws the pack info.
	/// </summary>
	void PackClick ()
	{
		PackClick ( true );
	}

	/// <summary>
	/// Rebuilds the mission list for selectedPackId and brings the list panels in. With updateinfo,
	/// the info panel shows pack details and the list scrolls to the top. Without it, only the pack
	/// highlights are updated, and the callers then select a mission. An unknown pack returns with
	/// nothing changed.
	/// </summary>
	void PackClick ( bool updateinfo )
	{
		IgDatabase.MissionPack pack= IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator ( selectedPackId );
		if (pack == null) return;

		if (selectedPackId == IgDatabase.MissionPack.Ident.MEX)
			IgGuideDialog.ShowMissionsMexPackSelected ();

		int mcount= pack.missions.Length;
		// Trims surplus items from the end of both lists and destroys their objects. For example,
		// 8 buttons with a 5-mission pack removes 3.
		if (missionButtons.Count > mcount) {
			for (int i= missionButtons.Count, j= mcount; j < i; j++) {
				missionButtons.RemoveAt ( missionButtons.Count - 1 );
				var obj= missionlist.GetItem ( missionlist.Count - 1 ).gameObject;
				missionlist.RemoveItem ( missionlist.Count - 1, false );
				IgSingletonMonoBehaviour<IgGUIManager>.instance.DestroyGameObject ( obj );
			}
		}
		// Adds items from prefabMB until the counts match, keeping missionButtons[i] paired with
		// list item i.
		if (missionButtons.Count < mcount) {
			for (int i= missionButtons.Count; i < mcount; i++) {
				missionButtons.Add ( new MissionButton () );
				missionlist.AddItem ( missionButtons[i].Initial ( Radical.AddChild ( this.gameObject, prefabMB.transform ), missionUnCapColor, missionCapColor ) );
			}
		}
		// The list can be drag-scrolled only when the pack has more missions than
		// maxMissionListDragSize.
		missionlist.TouchScroll= mcount > maxMissionListDragSize;
		bigpackbtn.State= pack.ident.ToString ();
		bigpackname.Text= IgSingletonClassic<IgLocalization>.instance.GetString ( pack.GetNameTag () );
		bigpacknamebtn.Tap= true;
		// Each item is rebound: its tap is cleared, its click is routed to ClickMissionButton, and
		// its content comes from the pack's mission at the same index.
		for (var i= 0; i < missionlist.Count; i++) {
			missionButtons[i].SetTapped ( false );
			missionButtons[i].del= ClickMissionButton;
			missionButtons[i].SetInfo ( pack.missions[i].ident );
			missionButtons[i].Hide ();
		}

		updateBigPackPanel.BringIn ();

		if (updateinfo) {
			UpdateInfoPanel ();
			// Scrolling to the top is deferred to the onBroughtIn of listUpdatePanel.
			listUpdatePanel.onBroughtIn+= () => {
				missionlist.ScrollToItem ( 0, missionlist.positionEaseDuration );
			};
		} else {
			for (var i= 0; i < packButtons.Length; i++)
				packButtons[i].SetTap ( packButtons[i].id == selectedPackId );
		}

		listUpdatePanel.BringIn ();
	}

	/// <summary>
	/// Shows details of selectedPackId in the info panel: the map of the first mission, plus either
	/// a description or the purchase UI depending on GoOk. Go always ends up disabled, because pack
	/// view has no mission selected.
	/// </summary>
	void UpdateInfoPanel ()
	{
		var pack= IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator ( selectedPackId );
		if (pack == null) return;
		for (var i= 0; i < packButtons.Length; i++)
			packButtons[i].SetTap ( packButtons[i].id == selectedPackId );

		if (pack.missions.Length > 0 )
			imaps.SetToggleState ( pack.missions[0].ident );
		IgSingletonMonoBehaviour<IgGUIManager>.instance.SetProporcionalSize ( imaps );

		var goExc= GoOk ();
		if (goExc == MissionClickException.PACK_CAP || goExc == MissionClickException.PACK_NO_BUY) {
			// Until the TUTOR pack is generally completed, an unbought or locked pack shows only
			// text, with no prices or buy panel.
			if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackGeneralCompleted ( IgDatabase.MissionPack.Ident.TUTOR ) == false ) {
				HideUnlockPackElements ();
				if (goExc == MissionClickException.PACK_NO_BUY) {
					idesc.SetTag ( pack.GetCountryTag () );
				}
				if (goExc == MissionClickException.PACK_CAP) {
					string s= IgSingletonClassic<IgLocalization>.instance.GetString ( GetMissionClickExceptionTag ( goExc ) );
					// The two profile values for pack.condition fill the first two placeholders of
					// the localized format string; 3 and 10 give {0}=3 and {1}=10.
					var complMissions= IgSingletonClassic<IgPlayerProfile>.instance.GetMissionPackCondition ( pack.condition );
					var totalMissions= IgSingletonClassic<IgPlayerProfile>.instance.GetMissionPackEntirety ( pack.condition );
					s= string.Format ( s, complMissions, totalMissions );
					idesc.SetString ( s );
				}
			} else {
				// Both prices are filled, and the checks below enable only the one matching the
				// case, together with the compact lower layout and no map.
				SetPackPriceElement ( priceBuy, IgCurrencyConverter.GetMissionPackBuyPrice ( pack ) );
				SetPackPriceElement ( priceUnlock, IgCurrencyConverter.GetMissionPackUnlockPrice ( pack ) );
				
				IgGUIManager.SetEnableEZGUI ( imaps.gameObject, false );
				IgGUIManager.SetEnableEZGUI ( downFull, false );
				IgGUIManager.SetEnableEZGUI ( downCompact, true );
				if (goExc == MissionClickException.PACK_NO_BUY) {
					idesc.SetTag ( pack.GetCountryTag () );
					IgGUIManager.SetEnableEZGUI ( priceBuy.obj, true );
					IgGUIManager.SetEnableEZGUI ( priceUnlock.obj, false );
					buyLocalize.Localize ( IgLocTag.GUI_MP_BUY );
				}
				if (goExc == MissionClickException.PACK_CAP) {
					string s= IgSingletonClassic<IgLocalization>.instance.GetString ( GetMissionClickExceptionTag ( goExc ) );
					var complMissions= IgSingletonClassic<IgPlayerProfile>.instance.GetMissionPackCondition ( pack.condition );
					var totalMissions= IgSingletonClassic<IgPlayerProfile>.instance.GetMissionPackEntirety ( pack.condition );
					s= string.Format ( s, complMissions, totalMissions );
					// The unlock case appends a second localized line below the progress text.
					s+= '\n' + IgSingletonClassic<IgLocalization>.instance.GetString ( IgLocTag.GUI_MISSION_PACK_UNL_MESS );
					idesc.SetString ( s );
					IgGUIManager.SetEnableEZGUI ( priceBuy.obj, false );
					IgGUIManager.SetEnableEZGUI ( priceUnlock.obj, true );
					buyLocalize.Localize ( IgLocTag.GUI_MP_UNLOCK );
					IgGuideDialog.ShowMissionPackCap ( misdesc_arrowplace );
				}

				// The buy panel holds buyButton, whose label was set above to buy or unlock.
				// BuyClick calls GoOk again to know which action to take.
				IgGUIManager.SetStatePanel ( buyPanel, true, false );
			}
		} else {
			IgGUIManager.SetEnableEZGUI ( imaps.gameObject, true );
			idesc.SetTag ( pack.GetCountryTag () );
	
			IgGuideDialog.ShowMissionPackInfo ( misdesc_arrowplace );
			HideUnlockPackElements ();
		}

		ititle.Text= IgSingletonClassic<IgLocalization>.instance.GetString ( pack.GetNameTag () );

		updateInfoPanel.BringIn ();
		goButton.BState= UIButton.CONTROL_STATE.DISABLED;
	}
	
	/// <summary>
	/// Restores the layout without purchase elements: prices off, the full lower area shown, and
	/// the buy panel hidden.
	/// </summary>
	void HideUnlockPackElements ()
	{
		IgGUIManager.SetEnableEZGUI ( priceBuy.obj, false );
		IgGUIManager.SetEnableEZGUI ( priceUnlock.obj, false );
		IgGUIManager.SetEnableEZGUI ( priceUnlockSmall.obj, false );
		IgGUIManager.SetEnableEZGUI ( downFull, true );
		IgGUIManager.SetEnableEZGUI ( downCompact, false );
		IgGUIManager.SetStatePanel ( buyPanel, false, false );
	}

	/// <summary>
	/// Writes the amount and the icon for the price's currency into one price display.
	/// </summary>
	void SetPackPriceElement ( PackPriceInfo ppi, IgCurrencyConverter.Price price )
	{
		ppi.count.Text= price.price.ToString ();
		ppi.icon.SetupIcon ( IgCurrencyConverter.IconTagByPrice ( price.curr ) );
	}

	/// <summary>
	/// True after the first buy click on an unbought pack, so the next click spends. The cancel
	/// action of the background or the no-money message resets it.
	/// </summary>
	bool confirmState= false;

	/// <summary>
	/// Buy-panel action. An unbought pack needs two clicks: the first checks funds and switches the
	/// label to confirm, and the second spends and records the purchase. A locked pack is unlocked
	/// in one click. In both cases UpdatePacksState runs, and the pack's first mission is selected
	/// if the pack is now available; otherwise the pack info is redrawn.
	/// </summary>
	void BuyClick ()
	{
		var goExc= GoOk ();
		var pack= IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator ( selectedPackId );
		if (pack == null) return;
		if (goExc == MissionClickException.PACK_NO_BUY) {
			var price= IgCurrencyConverter.GetMissionPackBuyPrice ( pack );
			if (confirmState) {
				IgCurrencyConverter.SpentCurrency ( price, IgReasonForSpending.BuyMissionPack );
				IgSingletonClassic<IgPlayerProfile>.instance.SetMissionPackProgress ( pack.ident, true, false, false );
				confirmState= false;

				IgSingletonMonoBehaviour<IgBackground>.instance.Hide ( buyButton );
				
				UpdatePacksState ();
				
				if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable ( pack.ident ) && pack.missions != null && pack.missions.Length > 0 ) {
					selectedMissionId= pack.missions[0].ident;
					PackClick ( false );
					ClickMissionButton ( selectedMissionId, false );
				} else
					UpdateInfoPanel ();
			} else {
				Action oncancel= () => {
					confirmState= false;
					IgSingletonMonoBehaviour<IgBackground>.instance.Hide ( buyButton );
					UpdateInfoPanel ();
				};
				// Without enough currency, the purchase UI is hidden and the no-money message is
				// shown. Its cancel action restores the pack info.
				if (IgCurrencyConverter.CheckCurrency ( price ) == false) {
					IgGUIManager.SetEnableEZGUI ( downFull, false );
					IgGUIManager.SetEnableEZGUI ( downCompact, false );
					IgGUIManager.SetEnableEZGUI ( priceBuy.obj, false );
					IgGUIManager.SetEnableEZGUI ( priceUnlock.obj, false );
					IgGUIManager.SetEnableEZGUI ( priceUnlockSmall.obj, false );
					IgSingletonMonoBehaviour<IgBackground>.instance.Hide ( buyButton );
					IgGUIManager.SetStatePanel ( buyPanel, false, false );
					noMoneyMessage.ShowMessage ( price.curr, null,	oncancel );
					return;
				}
				// The background is shown behind buyButton, and cancelling it runs oncancel, which
				// drops the confirm state.
				if ( IgSingletonMonoBehaviour<IgBackground>.isInstantiated )
					IgSingletonMonoBehaviour<IgBackground>.instance.Show ( buyButton, oncancel );

				confirmState= true;

				buyLocalize.Localize ( IgLocTag.GUI_MP_CONFIRM );
			}
		} else if (goExc == MissionClickException.PACK_CAP) {
			var price= IgCurrencyConverter.GetMissionPackUnlockPrice ( pack );
			if (IgCurrencyConverter.CheckCurrency ( price ) == false ) {
				IgGUIManager.SetEnableEZGUI ( downFull, false );
				IgGUIManager.SetEnableEZGUI ( downCompact, false );
				IgGUIManager.SetEnableEZGUI ( priceBuy.obj, false );
				IgGUIManager.SetEnableEZGUI ( priceUnlock.obj, false );
				IgGUIManager.SetEnableEZGUI ( priceUnlockSmall.obj, false );
				IgSingletonMonoBehaviour<IgBackground>.instance.Hide ( buyButton );
				IgGUIManager.SetStatePanel ( buyPanel, false, false );
				noMoneyMessage.ShowMessage ( price.curr, null, UpdateInfoPanel );
				return;
			}
			IgCurrencyConverter.SpentCurrency ( price, IgReasonForSpending.UnlockMissionPack );
			IgSingletonClassic<IgPlayerProfile>.instance.SetMissionPackProgress ( pack.ident, false, true, false );

			// The unlock is reported to statistics together with the price paid.
			IgStatistics.ItemPurchase ( pack.ident.ToString (), 1, price, IgStatistics.Purchase.Pack );

			UpdatePacksState ();
			if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable ( pack.ident ) && pack.missions != null && pack.missions.Length > 0 ) {
				selectedMissionId= pack.missions[0].ident;
				PackClick ( false );
				ClickMissionButton ( selectedMissionId, false );
			} else
				UpdateInfoPanel ();
		}
	}

	/// <summary>
	/// Becomes false once OnGOClick has started loading a mission.
	/// </summary>
	public bool isIdle {
		get { return loadMissionMode == false; }
	}

	bool loadMissionMode= false;

	/// <summary>
	/// Go action, ignored while a load is in progress or while GoOk has disabled Go. For TUTOR
	/// missions, the team is replaced with the mission's three preset members. Auto-load missions
	/// load at once; other missions get a team if it is empty, store the parameters and raise
	/// MissionsNextClick.
	/// </summary>
	void OnGOClick ()
	{
		if (loadMissionMode) return;
		if (goButton.BState == UIButton.CONTROL_STATE.DISABLED)
			return;
		IgMissionParameters par= new IgMissionParameters ();
		par.mission= IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator ( selectedMissionId );
		if (par.mission.pack.ident == IgDatabase.MissionPack.Ident.TUTOR) {
			// A fresh array of MAX_TEAM_SIZE replaces the team, so any slot past index 2 stays
			// null.
			IgSingletonClassic<IgPlayerProfile>.instance.team= new string[IgPlayerProfile.MAX_TEAM_SIZE];
			IgSingletonClassic<IgPlayerProfile>.instance.team[0]= par.mission.team_0;
			IgSingletonClassic<IgPlayerProfile>.instance.team[1]= par.mission.team_1;
			IgSingletonClassic<IgPlayerProfile>.instance.team[2]= par.mission.team_2;
			par.team= IgSingletonClassic<IgPlayerProfile>.instance.teamDesc;
		}
		if (par.mission.auto_load) {
			// Disabling the control and setting loadMissionMode keep repeated taps from starting a
			// second load.
			goButton.Control.controlIsEnabled= false;
			loadMissionMode= true;
			IgMissionLoader.LoadMission ( par );
		} else {
			// An empty team gets three default characters before moving on to the next screen.
			if (IgSingletonClassic<IgPlayerProfile>.instance.IsTeamEmpty ()) {
				IgSingletonClassic<IgPlayerProfile>.instance.team= new string[IgPlayerProfile.MAX_TEAM_SIZE];
				IgSingletonClassic<IgPlayerProfile>.instance.team[1]= "CHA_Assault_1";
				IgSingletonClassic<IgPlayerProfile>.instance.team[2]= "CHA_Sniper_1";
				IgSingletonClassic<IgPlayerProfile>.instance.team[0]= "CHA_Grenade_1";
				par.team= IgSingletonClassic<IgPlayerProfile>.instance.teamDesc;
			}
			IgMissionLoader.Parameters= par;
			if (MissionsNextClick != null)
				MissionsNextClick ();
		}
	}

	/// <summary>
	/// Checks in order, and the first failure wins: pack not bought, pack not available, no mission
	/// selected, mission not available. An unavailable mission counts as CONTENT_MISSION when its
	/// pack_progress is 0 and its pack is available, otherwise as PREV_NO_COMPLITE.
	/// </summary>
	MissionClickException GoOk ()
	{
		if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackWasBuy ( selectedPackId ) == false)
			return MissionClickException.PACK_NO_BUY;

		if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable ( selectedPackId ) == false )
			return MissionClickException.PACK_CAP;

		if (string.IsNullOrEmpty ( selectedMissionId ))
			return MissionClickException.NOT_SELECT_MISSION;

		if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable ( selectedMissionId ) == false ) {
			var mis= IgSingletonClassic<IgDatabase>.instance.GetMissionByIdentificator ( selectedMissionId );
			if ( mis != null && mis.pack_progress== 0 && IgSingletonClassic<IgPlayerProfile>.instance.IsMissionPackAvailable ( mis.pack.ident ) )
				return MissionClickException.CONTENT_MISSION;
			else return MissionClickException.PREV_NO_COMPLITE;
		}

		return MissionClickException.ALL_RIGHT;
	}

	void OnBackClick ()
	{
		if (MissionBackClick != null)
			MissionBackClick ();
	}

	/// <summary>
	/// Animates the effect panel to follow the challenge panel's state; other states change
	/// nothing.
	/// </summary>
	public void ChallengeClick ()
	{
		switch ( IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState ) {
		case IgChallengePanel.StateOther.HIDE:
			allpacksEffectPanel.BringIn ();
			break;
		case IgChallengePanel.StateOther.SHOW:
			allpacksEffectPanel.Dismiss ();
			break;
		}
	}

	/// <summary>
	/// Instant variant: brings the packs panel in before the effect panel, and dismisses them in
	/// the reverse order.
	/// </summary>
	void ChallengeClickOver ()
	{
		switch ( IgSingletonMonoBehaviour<IgChallengePanel>.instance.CurrentState ) {
		case IgChallengePanel.StateOther.HIDE:
			allpackspanel.BringInImmediate ();
			allpacksEffectPanel.BringInImmediate ();
			break;
		case IgChallengePanel.StateOther.SHOW:
			allpacksEffectPanel.DismissImmediate ();
			allpackspanel.DismissImmediate ();
			break;
		}
	}

	/// <summary>
	/// Chooses the mission to preselect for a pack, or returns empty for an unknown or empty pack.
	/// While the last mission is incomplete, the first available incomplete mission is returned. If
	/// the last mission is complete, or no mission qualifies, the difficulty scan below decides.
	/// </summary>
	string GetMissionId ( IgDatabase.MissionPack.Ident pi )
	{
		var pack= IgSingletonClassic<IgDatabase>.instance.GetMissionPackByIdentificator ( pi );
		if (pack == null || pack.missions.Length == 0)
			return string.Empty;
		if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionComplete ( pack.missions [pack.missions.Length-1].ident ) == false ) {
			for (var i= 0; i < pack.missions.Length; i++)
				if ( IgSingletonClassic<IgPlayerProfile>.instance.IsMissionAvailable ( pack.missions[i].ident ) &&
					IgSingletonClassic<IgPlayerProfile>.instance.IsMissionComplete ( pack.missions[i].ident ) == false )
					{
					return pack.missions[i].ident;
				}
		}
		// When every mission qualifies as done, it picks by the difficulty recorded in the
		// profile. The scan stops early once a CASUAL difficulty is seen, because nothing lower can
		// be found.
		int iLeft= 0;
		// iLeft holds the mission with the lowest difficulty among those with pack_progress above
		// 0, and iRight holds the last such mission the scan reached. Both default to index 0.
		int iRight= 0;
		var difLeft= IgSingletonClassic<IgPlayerProfile>.instance.GetMissionDifficulty ( pack.missions[0].ident );
		// Example: mission 0 is NORMAL, and mission 1 is CASUAL with pack_progress above 0. At
		// i=1, difLeft drops to CASUAL with iLeft=1, so the loop ends. Because CASUAL is below
		// NORMAL, missions[1] is returned.
		for (var i= 1; i < pack.missions.Length && difLeft > IgMissionDifficulty.CASUAL; i++) {
			var dif= IgSingletonClassic<IgPlayerProfile>.instance.GetMissionDifficulty ( pack.missions[i].ident );
			if (dif < difLeft && pack.missions[i].pack_progress > 0) {
				difLeft= dif;
				iLeft= i;
			}
			if (pack.missions[i].pack_progress > 0)
				iRight= i;
		}
		// good
		if (difLeft >= IgMissionDifficulty.NORMAL)
			return pack.missions[iRight].ident;
		// normal
		return pack.missions[iLeft].ident;
	}

	/// <summary>
	/// Centres the installed pack buttons around x = 0, spaced by packButtonsInterval and keeping
	/// their y and z; uninstalled buttons keep their position. Three buttons at 160 start at
	/// -(3-1)*160/2 = -160 and land at -160, 0 and 160.
	/// </summary>
	void ArrangePackButtons ()
	{
		if (packButtons == null) return;

		List<PackButton>	buttons= new List<PackButton> ();
		foreach (var pb in packButtons)
			if (IgSingletonClassic<IgPlayerProfile>.i.IsMissionPackInstalled ( pb.id ))
				buttons.Add ( pb );

		if (buttons.Count == 0) return;

		float x= -( buttons.Count - 1 ) * packButtonsInterval / 2.0f;
		foreach (var button in buttons) {
			var pos= button.obj.transform.localPosition;
			pos.x= x;
			button.obj.transform.localPosition= pos;

			x+= packButtonsInterval;
		}

	}

	/// <summary>
	/// Subscribes to DLC installs so newly installed packs appear without reopening the screen.
	/// </summary>
	void Awake ()
	{
		IgSteam.i.OnInstallDLC+= OnInstallDLC;
	}

	void OnDestroy ()
	{
		// Unsubscribes only if the IgSteam singleton still exists when this object is destroyed.
		if ( IgSteam.isInstantiated )
			IgSteam.i.OnInstallDLC-= OnInstallDLC;
	}

	/// <summary>
	/// Redraws and re-centres the pack buttons after a DLC install.
	/// </summary>
	void OnInstallDLC ()
	{
		UpdatePacksState ();
	}
}
