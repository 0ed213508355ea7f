/*
 * Drives a unit's info screen as a small state machine over GUImenu: NONE shows the stat and skill
 * icons, INFO hands the unit to infoNew, and SHOP opens the shop list beside a row of item slots.
 * Start wires every button and slot to the handlers here and must succeed before StandartShow does
 * anything else; StandartShow calls it if needed. Outside a game, item changes are written to the
 * player profile through SetUnitSlotItem; in a game they go through Transport, which hands them to
 * shopInfo. Each state change goes through the ChangeState delegate, which updates the text panels
 * and stops slot dragging. Ammunition dropped on the unit is only applied to it, and
 * RestoreUnitAmmunition later either reapplies the profile's ammunition or saves the unit's
 * ammunition to the profile.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Fields marked SerializeField are set in the inspector; the code here treats most of them as
/// non-null once Start has run, and checks only infoNew, shopList and shopInfo in some places.
/// </summary>
public class IgInfoArc : MonoBehaviour {
	/// <summary>
	/// One item slot button with its icon sprites, tap handling and a drag-to-remove gesture. A
	/// slot can be inactive, active and empty, active with an item, or in transport mode. Clicks
	/// and finished drags are reported by slot index through slotCallBack and slotTrashCallBack.
	/// </summary>
	[Serializable]
	[ComponentsAllToGet]
	public class Slot: IgPrefabClassConstructor {

		// SlotButton
		[ComponentNotToGet]
		public GameObject		obj;
		[HideInInspector]
		public IgGUIInputHelper	button;
		/// <summary>
		/// Panel played by TrashIcon; nothing here assigns it, so it is expected to be filled by
		/// Initialization.
		/// </summary>
		private UIPanel			trashpanel;
		
		private SimpleSprite	icon;
		private SimpleSprite	green;
		private PackedSprite[]	eqs;
		/// <summary>
		/// World position captured in Initial; the button snaps back here whenever a drag ends or
		/// is cancelled.
		/// </summary>
		private Vector3			orignPos;

		private int				index;
		private bool			isActive;
		private bool			hasItem;

		/// <summary>
		/// True after SetTransportIcon shows a grayscale pending item. The next SetIcon call clears
		/// it.
		/// </summary>
		private bool			transportMode;

		public int Index {
			get { return index; }
		}

		/// <summary>
		/// Item id shown in the slot, or empty when the slot holds nothing or is inactive.
		/// </summary>
		private string			_state = string.Empty;
		public string State {
			get { return _state; }
		}

		public bool IsActive {
			get { return isActive; }
		}

		/// <summary>
		/// Applies one of three looks. If act is false, all sprites are hidden and the slot becomes
		/// "notactive". If act is true with an empty state, the slot is "active" and empty. If act
		/// is true with an item id, the background and item icons are shown and the slot is
		/// "equipped". Only the equipped case can enable dragging (isdrag). In every case dead sets
		/// the button lock.
		/// </summary>
		public void SetIcon( string state, bool act, bool isdrag, bool dead )
		{
			transportMode = false;
			if( act ) {		
				if( string.IsNullOrEmpty( state ) ) {
					icon.gameObject.renderer.enabled = false;
					for( int i = 0; i < eqs.Length; i++)
						eqs[i].gameObject.renderer.enabled = false;
					green.gameObject.renderer.enabled = false;

					button.State = "active";
					_state = string.Empty;
					// Setting isDragable to false here also cancels any drag in progress through
					// its setter.
					isDragable = false;

					isActive = true;
					hasItem = false;
				} else {
					for( int i = 0; i < eqs.Length; i++)
						eqs[i].gameObject.renderer.enabled = true;
					green.gameObject.renderer.enabled = true;

					// The background sprite is set up from the "BACK_ON_ITEM" icon before the item
					// icon itself.
					IgIconDesc desc = IgIconsManager.instance.GetIcon( "BACK_ON_ITEM" );
					IgIconsTools.SetupIcon( green, desc );

					icon.gameObject.renderer.enabled = true;
					
					desc = IgIconsManager.instance.GetIcon( state );
					IgIconsTools.SetupIcon( icon, desc );

                    _state = state;
					button.State = "equipped";
					isDragable = isdrag;

					isActive = true;
					hasItem = true;
				}
			} else {
				for(int i = 0; i < eqs.Length; i++)
					eqs[i].gameObject.renderer.enabled = false;
				green.gameObject.renderer.enabled = false;
				icon.gameObject.renderer.enabled = false;

				button.State = "notactive";
				_state = string.Empty;
				isDragable = false;

				isActive = false;
			}
			button.Lock = dead;
		}

		public bool TransportMode {
			get { return transportMode; }
		}
		
		/// <summary>
		/// Shows the pending item in grayscale, with the same background, while a transport started
		/// by Transport is pending. It does nothing on an inactive slot. _state is kept, so
		/// TrashIcon and later SetIcon calls restore the previous item.
		/// </summary>
		public void SetTransportIcon( string trid )
		{
			if( !isActive )
				return;

			transportMode = true;
			IgIconDesc desc = IgIconsManager.instance.GetIcon( trid );
			IgIconsTools.SetupGrayscaleIcon( icon, desc );
			
			desc = IgIconsManager.instance.GetIcon( "BACK_ON_ITEM" );
			IgIconsTools.SetupGrayscaleIcon( green, desc );
			green.renderer.enabled = true;

			for( int i = 0; i < eqs.Length; i++)
				eqs[i].gameObject.renderer.enabled = true;

			icon.gameObject.renderer.enabled = true;

			button.State = "equipped";
		}
		
		/// <summary>
		/// Plays the trash panel and, once it has been brought in, dismisses it and calls SetIcon
		/// with the slot's stored state, lock and drag setting. This leaves transport mode and
		/// shows the real item again.
		/// </summary>
		public void TrashIcon()
		{
			if( !isActive )
				return;

			trashpanel.onBroughtIn += delegate() {
				trashpanel.DismissImmediate();
				SetIcon( _state, isActive, _isDragable, button.Lock );
			};
			trashpanel.BringIn();
		}

		public bool IsEmptyAndActive()
		{
			return isActive && !hasItem;
		}

		/// <summary>
		/// Must run before any other Slot method: it resolves the components, hooks both input
		/// delegates and records orignPos and the index. The control's own dragging is turned off,
		/// so moving the button is done only in DragnDropFunction. Slot dragging is allowed only
		/// when BrideRia is not instantiated.
		/// </summary>
		public void Initial(int ind)
		{
			Initialization( obj );

			using( new TemporaryActivate( green.gameObject ) ) {}
			button.Control.AddInputDelegate( ClickFunction );
			button.Control.AddInputDelegate( DragnDropFunction );

			button.gameObject.name = "sb" + ind.ToString();
			orignPos = button.gameObject.transform.position;

			isDragable = !BrideRia.isInstantiated;
			((IEZDragDrop)button.Control).IsDraggable = false;

			// Includes inactive children (true), so every PackedSprite is toggled together with
			// the icon.
			eqs = obj.GetComponentsInChildren<PackedSprite>( true );
			index = ind;
		}

		//------------------------------------------ Logic --------------------------------

		public IgInfoArc.SlotClickDelegate		slotCallBack;
		public IgInfoArc.SlotClickDelegate		slotTrashCallBack;
		private bool			_isDragable			= false;
		private bool			_isDragging			= false;
		/// <summary>
		/// Drag distance threshold in world units; it is compared squared in DragnDropFunction.
		/// </summary>
		private float			dist = 100f;

		/// <summary>
		/// A tap or release counts as a click only when the press began on this slot's own control,
		/// and never during a drag. The index is then passed to slotCallBack.
		/// </summary>
		private void ClickFunction( ref POINTER_INFO ptr )
		{
			if( isDragging )
				return;

			if( ptr.evt == POINTER_INFO.INPUT_EVENT.TAP || ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE ) {
				if( ptr.pressObject == button.Control ) {
					if( slotCallBack != null )
						slotCallBack( index );
				}
			}
		}

		/// <summary>
		/// Clearing the flag also ends any drag in progress, which snaps the button home.
		/// </summary>
		public bool isDragable {
			get { return _isDragable; }
			set {
				_isDragable = value;
				if( !_isDragable )
					isDragging = false;
			}
		}

		/// <summary>
		/// Setting this to false moves the button back to orignPos and detargets the control in
		/// UIManager. Any path that stops a drag returns the slot to its place.
		/// </summary>
		private bool isDragging {
			get { return _isDragging; }
			set {
				_isDragging = value;
				if( !_isDragging ) {
					button.gameObject.transform.position = orignPos;
					UIManager.instance.Detarget( button.Control );
				}
			}
		}

		/// <summary>
		/// The first DRAG event only starts the drag; later DRAG events move the button under the
		/// pointer. Any end event (tap, release, move off, drag end) that finishes a drag compares
		/// the squared 2D distance from orignPos with dist squared. For example, a move of (60, 80)
		/// gives 3600 + 6400 = 10000 &gt;= 10000, so slotTrashCallBack fires before the button
		/// snaps back.
		/// </summary>
		private void DragnDropFunction( ref POINTER_INFO ptr )
		{
			if( !isDragable )
				return;

			switch( ptr.evt ) {
				case POINTER_INFO.INPUT_EVENT.TAP:
				case POINTER_INFO.INPUT_EVENT.RELEASE:
				case POINTER_INFO.INPUT_EVENT.MOVE_OFF:
				case POINTER_INFO.INPUT_EVENT.DRAG_END:
					if( isDragging ) {
						float x = button.gameObject.transform.position.x;
						float y = button.gameObject.transform.position.y;
						float x2 = orignPos.x;
						float y2 = orignPos.y;
						
						if( ( x - x2 ) * ( x - x2 ) + ( y - y2 ) * ( y - y2 ) >= dist * dist )
							slotTrashCallBack( index );

						isDragging = false;
					}
					break;
				case POINTER_INFO.INPUT_EVENT.DRAG:
					if( isDragging ) {
						// The pointer's screen position is converted through the control's render
						// camera. z is set DragOffset in front of the original depth so the button
						// draws over its neighbours.
						Vector3 pos = ( button.Control as SpriteRoot ).RenderCamera.ScreenToWorldPoint( ptr.devicePos );
						pos.z = orignPos.z - ((IEZDragDrop)button.Control).DragOffset;
						button.gameObject.transform.position = pos;
					} else
						isDragging = true;
					break;
			}
		}
	}
	[SerializeField]
	public UIPanel						generalIconsPanel;
	[SerializeField]
	public IgGUIInputHelper				damButton;
	[SerializeField]
	public IgGUIInputHelper				armorButton;
	[SerializeField]
	public IgGUIInputHelper				healthButton;
	[SerializeField]
	public SpriteText					countDAM;
	[SerializeField]
	public SpriteText					countARMOR;
	[SerializeField]
	public SpriteText					countHEALTH;

	[SerializeField]
	public UIPanel						secondaryIconsPanel;
	[SerializeField]
	public IgGUIInputHelper				sAButton;
	[SerializeField]
	public IgGUIInputHelper				sBButton;
	[SerializeField]
	public SimpleSprite					iconSA;
	[SerializeField]
	public SimpleSprite					iconSB;

	[SerializeField]
	public UIPanel						charNamePanel;
	[SerializeField]
	public IgGUIInputHelper				unitButton;
	[SerializeField]
	public SpriteText					cnText;

	[SerializeField]
	public UIPanel						enemyPanel;
	[SerializeField]
	public IgGUIInputHelper				enButton;
	[SerializeField]
	public SpriteText					enemyText;

	/// <summary>
	/// Item id remembered by StoreState. The next StandartShow that opens the shop uses it once,
	/// then sets it back to null.
	/// </summary>
	private string						storedShopItemId;

	[SerializeField]
	public UIPanel						shopPanel;
	[SerializeField]
	public Slot[]						slots;
	[SerializeField]
	public IgGUIInputHelper				equipButton;
	[SerializeField]
	public UIPanel						equipPanel;
	[SerializeField]
	public IgGUIInputHelper				upButton;
	[SerializeField]
	public UIPanel						upPanel;
	[SerializeField]
	public IgShopListPanel_Logic		shopList;
	[SerializeField]
	public IgShopInfo					shopInfo;

	[SerializeField]
	public UnitInfoNew					infoNew;

	[SerializeField]
	public IgGUIInputHelper				backButton;

	[SerializeField]
	public IgInfoArc.TextPanels[]		textPanels;
	
	/// <summary>
	/// NONE is 0, INFO 1 and SHOP 2.
	/// </summary>
	public enum GUImenu {
		NONE,
		INFO = 1,
		SHOP
	};
	/// <summary>
	/// Current screen mode. Every change is followed by a ChangeState call so that the text panels
	/// and slot dragging follow it.
	/// </summary>
	IgInfoArc.GUImenu					currentState;
	public IgInfoArc.GUImenu CurrentState {
		get { return currentState; }
	}

	/// <summary>
	/// Set only once Start has found IgIconsManager and infoNew. Until then Start returns early and
	/// can be tried again.
	/// </summary>
	private bool						wasStarted			= false;
	private bool						shopListOptionsSetted;
	private IgUnit						unit;

	public IgInfoArc.ChangeStateDelegate	ChangeState;

	private bool						isGame				= false;
	/// <summary>
	/// Set when StandartShow is opened straight into SHOP. Back in a game then leaves through
	/// BackFromArc instead of returning to INFO.
	/// </summary>
	private bool						fastQuitFromShop	= false;
	/// <summary>
	/// Shop tab saved by StoreState together with storedShopItemId.
	/// </summary>
	private IgShopListPanel_Logic.ShopListState	storedShopState = IgShopListPanel_Logic.ShopListState.ITEMS_ALL;

	public delegate void ChangeStateDelegate( GUImenu state, bool curr );
	public delegate void UpdateTeamListDelegate();
	public delegate void BackFromArcDelegate();
	public IgNoMoneyMessage NoMoneyMessage;
	public IgRightBigMessage rbmessage;
	public IgInfoArc.BackFromArcDelegate BackFromArc;
	public IgInfoArc.UpdateTeamListDelegate UpdateTeamList;

	// - - - - - - - - - - - - - - - - - - - - - Implementation - - - - - - - - - - - - - - - - - - - - - - - - 
	void Start()
	{
		// Start is also called from StandartShow, so this guard keeps the handlers from being
		// added twice.
		if( wasStarted )
			return;
		if( !IgIconsManager.isInstantiated || infoNew == null )
			return;
		wasStarted = true;

		damButton.Clicked += OnDAMClick;
		healthButton.Clicked += OnHEALTHClick;
		armorButton.Clicked += OnARMORClick;
		sAButton.Clicked += OnSAClick;
		sBButton.Clicked += OnSBClick;

		enButton.NState = 1;
		enButton.Clicked += OnCharNameUpgradeClick;
		unitButton.NState = 1;
		unitButton.Clicked += OnCharNameUpgradeClick;

		if( infoNew != null )
			infoNew.ImmediateHide();
		// Each slot is numbered by its array position, and that index is what the slot callbacks
		// report.
		for( int i=0; i<slots.Length; i++) {
			slots[i].Initial(i);
			slots[i].slotCallBack = OnShopClick;
			slots[i].slotTrashCallBack = OnShopTrash;
		}
		equipButton.Clicked += OnEquipClick;
		upButton.Clicked += OnUpClick;
		// ThisChangeState is always added to ChangeState, so the delegate is never null after
		// Start.
		ChangeState += ThisChangeState;
		if( shopList != null )
			SetShopListOptions();
	}

	/// <summary>
	/// Hooks the shop list's drop and restore events once. It then hides the list with
	/// StandartHide.
	/// </summary>
	public void SetShopListOptions()
	{
		if( shopListOptionsSetted )
			return;

		shopListOptionsSetted = true;

		shopList.DropToSlot += DropToSlot;
		shopList.DropToUnit += DropToUnit;
		shopList.OnRestoreUnitAmmunition += RestoreUnitAmmunition;

		shopList.StandartHide();
	}
	
	/// <summary>
	/// Adds each slot's control to the shop list's ray objects.
	/// </summary>
	public void SetShopRayElements()
	{
		for( int i = 0; i < slots.Length; i++ )
			shopList.AddObjectsToShopRay( slots[i].button.Control as SpriteRoot );
	}

	public void SetBack()
	{
		backButton.SetClickedAction( OnBackClick );
	}

	/// <summary>
	/// Main entry point that shows everything for unit u. It applies init_state, then shows the
	/// stats icons only in NONE outside a game, or shows the INFO or SHOP content for the current
	/// state. The name panel depends on whether the unit is a team character, and the slot row with
	/// the equip and upgrade buttons depends on showShops and isGame. Units without a body are
	/// ignored.
	/// </summary>
	public void StandartShow( IgUnit u, bool showStats, bool showName, bool showShops, bool _isGame, bool immediate, IgInfoArc.GUImenu init_state = GUImenu.NONE )
	{
		if( !wasStarted )
			Start();

		if( u.body == null )
			return;

		// Only an explicit SHOP init_state allows the fast exit. A NONE init_state keeps the
		// previous currentState.
		fastQuitFromShop = false;
		if( init_state != GUImenu.NONE ) {
			currentState = init_state;
			if( init_state == GUImenu.SHOP )
				fastQuitFromShop = true;
		}

		
		SetShopRayElements();

		isGame = _isGame;
		SetBack();
		if( isGame ) {
			if( currentState == GUImenu.NONE )
				currentState = GUImenu.INFO;
			if( ChangeState != null )
				ChangeState( currentState, false );
		}

		// Showing the same unit again first undoes any ammunition tried on in the shop, through
		// RestoreUnitAmmunition.
		bool trying = unit == u;

		if( trying && unit != null )
			RestoreUnitAmmunition( unit );

		unit = u;
		if( unit == null )
			return;
		
		if( infoNew != null ) {
			infoNew.delegateUpgrade = CurrentUnitUpgrade;
			infoNew.nomoneyMessage = NoMoneyMessage;
		}

		if( shopList != null && shopInfo != null ) {
			shopList.TapCallBack = ShopListCallback;
			shopInfo.UpdateShopInfo = shopList.UpdateInfo;
			shopList.ChestClickCallBack = shopInfo.OnChestClick;
			shopInfo.message = NoMoneyMessage;
		}


		// The stat icon panels belong only to NONE outside a game. In every other case they are
		// hidden.
		if( showStats && currentState == IgInfoArc.GUImenu.NONE && !isGame ) {
			if( immediate ) {
				generalIconsPanel.BringInImmediate();
			} else {
				generalIconsPanel.BringIn();
			}

			countDAM.Text = (unit.parms.primary.actualTargetDamage).ToString();
			countARMOR.Text = unit.maxArmor.ToString();
			countHEALTH.Text = unit.maxHealth.ToString();

			IgDatabase.Stat stat = IgDatabase.instance.GetStatById( unit.statId );
			// Both secondary skills must exist for the secondary panel to appear.
			if( stat.secondary_skill_a == null || stat.secondary_skill_b == null ) {
				secondaryIconsPanel.DismissImmediate();
			} else {
				if( immediate ) {
					secondaryIconsPanel.BringInImmediate();
				} else {
					secondaryIconsPanel.BringIn();
				}

				IgIconDesc desc = IgIconsManager.instance.GetIcon( stat.secondary_skill_a.id );
				IgIconsTools.SetupIcon( iconSA, desc );
				
				desc = IgIconsManager.instance.GetIcon( stat.secondary_skill_b.id );
				IgIconsTools.SetupIcon( iconSB, desc );
			}

			if( IgPlayerProfile.instance.UnitWasBuy( unit.statId ))			
				IgGuideDialog.ShowUnitSkinInfo();

		} else
			StandartHide( true, false, false );

		// In INFO or SHOP the stat icons are always hidden at once, whatever showStats asked for.
		if( currentState != IgInfoArc.GUImenu.NONE ) {
			generalIconsPanel.DismissImmediate();
			secondaryIconsPanel.DismissImmediate();

			switch( currentState ) {
				case IgInfoArc.GUImenu.INFO:
					if( infoNew != null ) {
						string mainChar = "UNIT";
						if( !string.IsNullOrEmpty( infoNew.MainCharacter ) )
							mainChar = infoNew.MainCharacter;
						// The expression !isGame || (isGame && IsTeamCharacter()) amounts to
						// !isGame || IsTeamCharacter(). Allies and everything outside a game use
						// unitButton; enemies in a game use enButton.
						infoNew.StandartShow( unit, isGame, mainChar, ( !isGame || (isGame && IsTeamCharacter()) ) ? unitButton : enButton, false );
					}
					break;
				case IgInfoArc.GUImenu.SHOP:
					if( !shopList.IsShow )
					{
						// With no stored selection the shop opens on the full item list. Otherwise
						// it reopens the stored tab and item, and storedShopItemId is cleared so
						// this happens only once.
						if( storedShopItemId == null )
						{
							shopList.StandartShow( IgShopListPanel_Logic.ShopListState.ITEMS_ALL, unit );
						}
						else
						{
							shopList.StandartShow( false, storedShopState, storedShopItemId, unit );
							storedShopItemId = null;
						}
					}
					else if( trying && IgPlayerProfile.instance.UnitWasBuy( unit.statId ) )
						shopList.StandartShow( shopList.currentState, unit );
					break;
			}
		}

		if( showName ) {
			// Team characters, and every unit outside a game, get the character name panel.
			// Enemies in a game get the enemy panel instead, with the same localized name.
			if( !isGame || (isGame && IsTeamCharacter()) ) {
				charNamePanel.BringIn();
				
				cnText.Text = IgLocalization.instance.GetString( IgUnit.GetNameTag( unit.statId ) );
				if( immediate ) {
					enemyPanel.DismissImmediate();
				} else {
					enemyPanel.Dismiss();
				}
			} else {
				if( immediate ) {
					charNamePanel.DismissImmediate();
					enemyPanel.BringInImmediate();
				} else {
					charNamePanel.Dismiss();
					enemyPanel.BringIn();
				}
				enemyText.Text = IgLocalization.instance.GetString( IgUnit.GetNameTag( unit.statId ) );
			}
		}

		if( showShops ) {
			if( !isGame ) {
				bool unwasbuy = IgPlayerProfile.instance.UnitWasBuy( unit.statId );
				bool isdead = IgPlayerProfile.instance.IsUnitDead( unit.statId );

				// Outside a game, slots can be dragged only in SHOP. The equip button is hidden in
				// SHOP and for units that are unbought or dead.
				SetSlots( CurrentState == GUImenu.SHOP );
				shopPanel.BringIn();

				if( currentState == GUImenu.SHOP )
					ShowEquipPanel( false, true, immediate );
				else 
					ShowEquipPanel( true, !unwasbuy || isdead, immediate );
				
				ShowUpPanel( currentState != GUImenu.INFO, infoNew.endUpgrade( unit ), !unwasbuy || isdead, immediate );
			}
			else {
				
				// The upgrade panel is always hidden during a game.
				ShowUpPanel( false, true, true, true );

				if( IsTeamCharacter() ) {
				
					bool unwasbuy = IgPlayerProfile.instance.UnitWasBuy( unit.statId );
					bool isdead = IgPlayerProfile.instance.IsUnitDead( unit.statId ) || unit.dead;
					
					SetSlots( false );
					shopPanel.BringIn();
					
					if( currentState == GUImenu.SHOP ) {
						ShowEquipPanel( false, true, immediate );
						if( shopInfo.transportInfo != null && shopInfo.transportInfo.currentState != IgTransportItem.State.HIDE )
							shopInfo.StandartShow( unit, trying, shopList.currentState, shopList.IsFreeList( shopList.currentState ));
					}
					else 
						ShowEquipPanel( true, !unwasbuy || isdead, immediate );

				    if( unit.alive ) {
						// The empty-slot hint runs only for a living team unit and is skipped when
						// the active mission is a tutorial. Tapping the hint acts like tapping
						// that slot.
						if( !BrideRia.isInstantiated || BrideRia.instance.missionParams == null || BrideRia.instance.missionParams.mission == null || !BrideRia.instance.missionParams.mission.isTutorial ) {
							Slot emptyItemSlot = FindEmptyItemSlot();
							Camera camera = null;
							if( IgUnitInfoScene.isInstantiated )
								camera = IgUnitInfoScene.instance.guiCamera;
							if( emptyItemSlot != null ) {
								IgGuideDialog.ShowItemSlot( emptyItemSlot.button.gameObject, delegate() { OnShopClick( emptyItemSlot.Index ); }, camera );
							}
						}
				    }
				}
				else {
					IgGUIManager.SetStatePanel( shopPanel, false, immediate );
					ShowEquipPanel( false, true, immediate );
				}
			}
		} else {
			IgGUIManager.SetStatePanel( shopPanel, false, immediate );
			ShowEquipPanel( false, true, immediate );
			ShowUpPanel( false, true, true, immediate );
		}
	}

	private bool IsTeamCharacter()
	{
		return (unit.originalSide == IgUnit.Side.Team1) && IgDatabase.IsUnitAlly( unit.statId );
	}

	public void StandartHide()
	{
		generalIconsPanel.Dismiss();
		secondaryIconsPanel.Dismiss();

		charNamePanel.Dismiss();
		enemyPanel.Dismiss();

		ShowEquipPanel( false, true, false );
		ShowUpPanel( false, true, true, false );
		
		shopPanel.Dismiss();

		if (currentState == GUImenu.INFO)
			infoNew.StandartHide();
		if( currentState == GUImenu.SHOP ) {
			shopInfo.StandartHide();
			shopList.StandartHide();
		}

		if( textPanels != null && textPanels.Length > 0 ) {
			for( int i = 0; i < textPanels.Length; i++ ) {
				textPanels[i].Dismiss();
			}
		}
	}

	/// <summary>
	/// Hides only the chosen groups. Hiding the shop also hides the equip and upgrade buttons.
	/// </summary>
	public void StandartHide( bool hideStats, bool hideName, bool hideShop )
	{
		if( hideStats ) {
			generalIconsPanel.Dismiss();
			secondaryIconsPanel.Dismiss();
		}
			
		if( hideName ) {
			charNamePanel.Dismiss();
			enemyPanel.Dismiss();
		}
	    if( hideShop ) {
			shopPanel.Dismiss();

			ShowEquipPanel( false, true, false );
			ShowUpPanel( false, true, true, false );
		}
	}

	/// <summary>
	/// The five stat and skill handlers (DAM, HEALTH, ARMOR, SA, SB) follow the same path. Outside
	/// a game, a guide dialog may take the click and stop it. Otherwise the state becomes INFO, the
	/// stat icons and upgrade button are hidden, and infoNew opens on the matching page.
	/// </summary>
	void OnDAMClick()
	{
		if (!isGame && IgGuideDialog.ShowPrimaryAbout(generalIconsPanel.gameObject))
			return;

		currentState = IgInfoArc.GUImenu.INFO;
		if (ChangeState != null)
			ChangeState(currentState, false);

		StandartHide( true, false, false );
		ShowUpPanel( false, true, true, false );
		infoNew.StandartShow( unit, isGame, "DAMAGE", ( !isGame || (isGame && IsTeamCharacter()) ) ? unitButton : enButton, true );
	}

	void OnHEALTHClick()
	{
		if (!isGame && IgGuideDialog.ShowPrimaryAbout(generalIconsPanel.gameObject))
			return;

		currentState = IgInfoArc.GUImenu.INFO;
		if (ChangeState != null)
			ChangeState(currentState, false);

		StandartHide( true, false, false );
		ShowUpPanel( false, true, true, false );
		infoNew.StandartShow( unit, isGame, "HEALTH", ( !isGame || (isGame && IsTeamCharacter()) ) ? unitButton : enButton, true );
	}

	void OnARMORClick()
	{
		if (!isGame && IgGuideDialog.ShowPrimaryAbout(generalIconsPanel.gameObject))
			return;

		currentState = IgInfoArc.GUImenu.INFO;
		if (ChangeState != null)
			ChangeState(currentState, false);

		StandartHide( true, false, false );
		ShowUpPanel( false, true, true, false );
		infoNew.StandartShow( unit, isGame, "ARMOR", ( !isGame || (isGame && IsTeamCharacter()) ) ? unitButton : enButton, true );
	}

	void OnSAClick()
	{
		if (!isGame && IgGuideDialog.ShowSecondaryAbout(secondaryIconsPanel.gameObject))
			return;

		currentState = IgInfoArc.GUImenu.INFO;
		if (ChangeState != null)
			ChangeState(currentState, false);

		StandartHide( true, false, false );
		ShowUpPanel( false, true, true, false );
		infoNew.StandartShow( unit, isGame, "SA", ( !isGame || (isGame && IsTeamCharacter()) ) ? unitButton : enButton, true );
	}

	void OnSBClick()
	{
		if (!isGame && IgGuideDialog.ShowSecondaryAbout(secondaryIconsPanel.gameObject))
			return;

		currentState = IgInfoArc.GUImenu.INFO;
		if (ChangeState != null)
			ChangeState(currentState, false);

		StandartHide( true, false, false );
		ShowUpPanel( false, true, true, false );
		infoNew.StandartShow( unit, isGame, "SB", ( !isGame || (isGame && IsTeamCharacter()) ) ? unitButton : enButton, true );
	}

	/// <summary>
	/// Acts by state. From NONE it opens INFO on the "UNIT" page. In INFO it forwards the press to
	/// infoNew. In SHOP, for a team character, it leaves the shop, restoring ammunition, and opens
	/// INFO on "UNIT".
	/// </summary>
	public void OnCharNameUpgradeClick()
	{
		if( CurrentState == GUImenu.NONE && infoNew != null ) {
			ShowUpPanel( false, true, true, false );
			infoNew.StandartShow( unit, isGame, "UNIT", ( !isGame || (isGame && IsTeamCharacter()) ) ? unitButton : enButton, true );
			StandartHide( true, false, false );
			currentState = IgInfoArc.GUImenu.INFO;
			if (ChangeState != null)
				ChangeState(currentState, false);
			return;
		}
		if( CurrentState == GUImenu.INFO && infoNew != null ) {
			infoNew.OnInput( ( !isGame || (isGame && IsTeamCharacter()) ) ? unitButton : enButton );
		}
		if( CurrentState == GUImenu.SHOP && IsTeamCharacter() ) {
			IgPlayerProfile.UnitInfo uinfo = IgPlayerProfile.instance.GetUnitInfo( unit.statId );
			ShowEquipPanel( true, !uinfo.isbuy || uinfo.isDead, false );
			QuitShopMode();

			currentState = IgInfoArc.GUImenu.INFO;
			if (ChangeState != null)
				ChangeState(currentState, false);
			StandartHide( true, false, false );
			ShowUpPanel( false, true, true, false );
			infoNew.StandartShow( unit, isGame, "UNIT", ( !isGame || (isGame && IsTeamCharacter()) ) ? unitButton : enButton, true );
		}
	}

	/// <summary>
	/// Every path returns true. Before the tutorial is completed, an item that differs from the one
	/// stored for that slot only shows the change-item guide.
	/// </summary>
	private bool CheckCanSetUnitSlotItem( IgPlayerProfile.UnitInfo uInfo, string item, int slotId )
	{
		if( !IgGuideDialog.BeforeUncompletedTutorialMode() )
			return true;

		if( uInfo.desc.items == null || uInfo.desc.items.Length <= slotId || uInfo.desc.items[slotId] != item ) {
			IgGuideDialog.ShowChangeItemInfo();
			return true;
		}
		return true;
	}

	/// <summary>
	/// Stores the item in the player profile first. If the shown unit is the same one, its item and
	/// slot icon are updated too, and the slot can be dragged only when it now holds an item.
	/// Returns false when uInfo is null or the check refuses the change.
	/// </summary>
	private bool SetUnitSlotItem( IgPlayerProfile.UnitInfo uInfo, string item, int slotId )
	{
		if( uInfo == null )
			return false;
	
		if( !CheckCanSetUnitSlotItem( uInfo, item, slotId ))
			return false;

		IgPlayerProfile.instance.SetShopItemToUnit( uInfo.id, item, slotId );

		if( unit != null && unit.statId == uInfo.id ) {
			unit.SetItem( item, slotId );
			slots[slotId].SetIcon( item, true, !string.IsNullOrEmpty( item ), false );
		}

		return true;
	}

	/// <summary>
	/// Handles a slot tap, or the equip button, which passes -2. Out-of-range indices mean "no
	/// particular slot". Outside SHOP, a bought unit enters the shop. In SHOP, an inactive slot
	/// explains the missing slot, a tab other than the item tabs is switched to the item tabs, and
	/// otherwise the slot is filled or cleared (outside a game) or a transport is started (in a
	/// game).
	/// </summary>
	public void OnShopClick( int index )
	{
		if (IgTutorialHacks.blockShop) {
			IgTutorialHacks.TryBlocked();
			return;
		}

		if (unit.dead) {
			IgTutorialHacks.TryBlocked();
			return;
		}

		if( !isGame && index >= 0 && index < slots.Length ) {
			if( slots[index].IsActive ) {
				if (IgGuideDialog.ShowSlotOnAbout(slots[index].button.gameObject))
					return;
			} else {
				if (IgGuideDialog.ShowSlotOffAbout(slots[index].button.gameObject))
					return;
			}
		}

		// When the list shows a non-item tab such as the bodies tabs, a tap only switches the list
		// to items, either all items or the owned items focused on that slot's item.
		if (currentState == GUImenu.SHOP && shopList != null && shopList.currentState != IgShopListPanel_Logic.ShopListState.ITEMS_ALL && shopList.currentState != IgShopListPanel_Logic.ShopListState.ITEMS_IS ) {
			if( index < 0 || index >= slots.Length ) {
				shopList.StandartShow( IgShopListPanel_Logic.ShopListState.ITEMS_ALL, unit );
				shopList.NeedStopTabTransitions( IgShopListPanel_Logic.ShopListState.ITEMS_ALL );
			} else {
				shopList.StandartShow( false, IgShopListPanel_Logic.ShopListState.ITEMS_IS, slots[index].State, unit );
				shopList.NeedStopTabTransitions( IgShopListPanel_Logic.ShopListState.ITEMS_IS );
			}
			return;
		}

		IgPlayerProfile.UnitInfo uinfo = IgPlayerProfile.instance.GetUnitInfo( unit.statId );

		if( currentState == GUImenu.SHOP ) {
			if( !slots[index].IsActive ) {
				if( IgTutorialHacks.blockInactiveSlotMessage )
					return;

				bool isMissionPackGeneralCompleted = IgPlayerProfile.i.IsMissionPackGeneralCompleted( IgDatabase.MissionPack.Ident.TUTOR );
				// Outside a game, with the tutorial pack completed, the player is sent to
				// ammunition that adds slots. Otherwise a plain "not enough slots" message is
				// shown.
				if( !isGame && isMissionPackGeneralCompleted )
					RedirectToBetterAmmunition( unit );
				else
					ShowNotEnoughSlotsMessage();
				
				return;
			}
			
			shopList.StopButtonsDrag();
			
			if( !isGame ) {
				if( !uinfo.isbuy )
					return;

				string sel = shopList.GetSelectedItem();
				// Acts as a toggle. Tapping with nothing selected, or with the slot's own item
				// selected, clears the slot. If every owned copy is already on units (owned minus
				// on units <= 0, e.g. 3 - 3 = 0), the slot is cleared too. Otherwise the selection
				// goes into the slot.
				if( sel == slots[index].State || string.IsNullOrEmpty( sel ) ) {
					if( !SetUnitSlotItem( uinfo, string.Empty, index ) )
						return;
				} else if( IgPlayerProfile.instance.GetShopItemCount( sel ) - IgPlayerProfile.instance.GetShopItemCountFromUnits( sel ) <= 0 ) {
					if( !SetUnitSlotItem( uinfo, string.Empty, index ) )
						return;
				} else if( !SetUnitSlotItem( uinfo, sel, index ) )
					return;
				
				shopList.UpdateInfo( false, sel );
			}
			else {
				if( !IsTeamCharacter() )
					return;

				// In a game the slot must be within the unit's computed slot count and must
				// receive a different, spare item from a living unit before Transport runs.
				if( index < 0 || index >= unit.CalculateItemSlotsCount() )
					return;

				string id = shopList.GetSelectedItem();

				if( string.IsNullOrEmpty( id ) )
					return;

				if( slots[index].State == id )
					return;

				if( IgPlayerProfile.instance.GetShopItemCount( id ) - IgPlayerProfile.instance.GetShopItemCountFromUnits( id ) <= 0 )
					return;

				if( unit.dead )
					return;
				
				Transport( index, id );
			}
		}
		else if( uinfo.isbuy ){
			if( infoNew != null )
				infoNew.StandartHide();
			
			currentState = IgInfoArc.GUImenu.SHOP;
			if (ChangeState != null)
				ChangeState(currentState, false);
			
			StandartHide( true, false, false );
			ShowEquipPanel( false, true, false );
			ShowUpPanel( !isGame, infoNew.endUpgrade( unit ), false, false );

			// Index -2 (equip button) opens the owned-items tab when the player owns any shop item
			// and the full list otherwise. Other out-of-range indices open the full list, and a
			// real slot opens owned items focused on that slot's item.
			if( index < 0 || index >= slots.Length ) {
				if( index == -2 ) {
					if( IgPlayerProfile.i.GetShopItemsCount() > 0 ) {
						shopList.StandartShow( IgShopListPanel_Logic.ShopListState.ITEMS_IS, unit );
					} else {
						shopList.StandartShow( IgShopListPanel_Logic.ShopListState.ITEMS_ALL, unit );
					}
				} else {
					shopList.StandartShow( IgShopListPanel_Logic.ShopListState.ITEMS_ALL, unit );
				}
			} else
				shopList.StandartShow( IgShopListPanel_Logic.ShopListState.ITEMS_IS, slots[index].State, unit );

			if( !isGame ) {
				SetSlots( CurrentState == GUImenu.SHOP );
				shopPanel.BringIn();
			}
		}
	}

	/// <summary>
	/// Called when a slot is dragged far enough. Only outside a game and in SHOP does it clear the
	/// slot, then refresh the list entry for the item that was removed.
	/// </summary>
	private void OnShopTrash( int index )
	{
		if( isGame )
			return;
		if( currentState != IgInfoArc.GUImenu.SHOP )
			return;

		IgPlayerProfile.UnitInfo uinfo = IgPlayerProfile.instance.GetUnitInfo( unit.statId );
			
		string sel = slots[index].State;
		
		this.SetUnitSlotItem( uinfo, string.Empty, index );

		shopList.UpdateInfo( false, sel );
	}

	/// <summary>
	/// Handles a shop item dropped on a slot, or on the unit when index is -1. Ammunition ids are
	/// ignored here because they go to DropToUnit. Out-of-stock items and dead or unbought units
	/// are ignored too. A drop on the unit or an inactive slot looks for the first empty slot
	/// instead.
	/// </summary>
	private void DropToSlot( int index, string id )
	{
		if( currentState != IgInfoArc.GUImenu.SHOP )
			return;
		
		if( IgDatabase.instance.FindAmmunitionById( id ) != null )
			return;
		if( IgPlayerProfile.instance.GetAvailableShopItemCount( id ) <= 0 )
			return;
		
		IgPlayerProfile.UnitInfo uinfo = IgPlayerProfile.instance.GetUnitInfo( unit.statId );
		if( isGame && unit.dead )
			return;
		if( uinfo.isDead )
			return;
		if( !uinfo.isbuy )
			return;
		
		if( index == -1 || !slots[index].IsActive ) {
			int ind = index ;
			index = FindEmptySlot( uinfo );
			if( index == -1 ) {
				if( IgTutorialHacks.blockInactiveSlotMessage )
					return;

				bool isMissionPackGeneralCompleted = IgPlayerProfile.i.IsMissionPackGeneralCompleted( IgDatabase.MissionPack.Ident.TUTOR );
				int itemSoltCount = uinfo.desc.ItemsCount;
				// When no slot is free, a drop on the unit may still replace slot 0. This needs
				// the tutorial pack completed, an item different from slot 0's, and either a
				// single-slot unit or play outside a game.
				if ( ind == -1 && isMissionPackGeneralCompleted && id != slots[0].State && (itemSoltCount == 1 || !isGame) ) {
						index = 0;
				} else {
					if( !isGame && isMissionPackGeneralCompleted )
						RedirectToBetterAmmunition( unit );
					else
						ShowNotEnoughSlotsMessage();

					return;
				}
			}
		}

		// Outside a game the change is saved to the profile right away. In a game it goes through
		// Transport, unless the slot is out of range, already holds the item, or a message box is
		// open.
		if( !isGame ) {
			if( SetUnitSlotItem( uinfo, id, index ) ) {
				IgPlayerProfile.instance.Save();
				shopList.UpdateInfo( false, id );
			}
		}
		else {
			if( index < 0 || index >= unit.CalculateItemSlotsCount() )
				return;
			
			if( slots[index].State == id )
				return;
				
			if( rbmessage != null && rbmessage.IsShow || NoMoneyMessage != null && NoMoneyMessage.IsShow )
				return;
			
			Transport( index, id );
		}
	}

	/// <summary>
	/// Returns the ammunition for unitId with the smallest slot_change strictly greater than k.
	/// With bought set, ammunition that was not bought is skipped. For example, with k = 2 and
	/// candidates at 3 and 4, the one at 3 is chosen; if only the one at 4 was bought and bought is
	/// true, that one is chosen.
	/// </summary>
	private static IgDatabase.Ammunition FindSlotIncAmmunition( string unitId, int k, bool bought )
	{
		IgDatabase.Ammunition result = null;
		foreach( IgDatabase.Ammunition i in IgDatabase.i.ammunitions ) {
			if( i != null && i.IsAmmunitionFor( unitId ) && i.slot_change > k ) {
				if( result == null || i.slot_change < result.slot_change ) {
					if( !bought || IgPlayerProfile.i.AmmunitionWasBuyed( i.id ) ) {
						result = i;
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Looks for ammunition that would give more item slots than the unit now has. It prefers
	/// bought ammunition (BODIES_IS tab) and falls back to any (BODIES_ALL). When one is found, a
	/// message is shown whose first callback opens the shop list on it and whose second shows shop
	/// info again. Returns whether a message was shown.
	/// </summary>
	private bool RedirectToBetterAmmunition( IgUnit unit )
	{
		IgPlayerProfile.UnitInfo uinfo = IgPlayerProfile.instance.GetUnitInfo( unit.statId );
		if( uinfo == null )
			return false;

		int itemsCount = uinfo.desc.ItemsCount;

		IgShopListPanel_Logic.ShopListState listState = IgShopListPanel_Logic.ShopListState.BODIES_IS;

		IgDatabase.Ammunition amm = FindSlotIncAmmunition( unit.statId, itemsCount , true );

		if( amm == null ) {
			amm = FindSlotIncAmmunition( unit.statId, itemsCount, false );
			listState = IgShopListPanel_Logic.ShopListState.BODIES_ALL;
		}

		if( amm != null ) {
			shopInfo.StandartHide();
			rbmessage.ShowRightBigMessage( IgLocTag.GUI_BAD_SLOT_TITLE, IgLocTag.GUI_BAD_SLOT_MESS, () => {
				shopList.StandartShow( listState, amm.id, unit );
			}, () => {
					shopInfo.StandartShow( unit, shopList.currentState, shopList.IsFreeList( shopList.currentState ));
			}
			);

			return true;
		}

		return false;
	}
	
	private void ShowNotEnoughSlotsMessage()
	{
		shopInfo.StandartHide();
		rbmessage.ShowRightBigMessage( IgLocTag.GUI_BAD_SLOT_TITLE, IgLocTag.GUI_BAD_SLOT_MESS_GAME, null, () => {
			shopInfo.StandartShow( unit, shopList.currentState, shopList.IsFreeList( shopList.currentState ));
		}
		);
	}

	/// <summary>
	/// Non-ammunition ids are treated as a drop on the unit with no slot (-1). Ammunition is put on
	/// the unit from its description only, keeping the current animations. The weapon switched to
	/// matches the ammunition type, and a source pose is played when it has one.
	/// </summary>
	private void DropToUnit( string id )
	{
		IgDatabase.Ammunition amm = IgDatabase.instance.FindAmmunitionById( id );
		if( amm == null ) {
			DropToSlot( -1, id );
			return;
		}
		
		IgUnitAnimator.StoreData[] similiarAnims = unit.animator.StoreCurrentAnimations();
		if( unit.parms != null )
			unit.RemoveAmmunition();
		
		unit.SetDescAmmunition( amm.id, amm.type );
		unit.UpdateParams();
		unit.ApplyAmmunition();
		unit.InitComponents();
		
		unit.animator.ForceState( IgUnitAnimator.State.Idle, IgUnitAnimator.AimSide.None, false );
		unit.animator.RestoreCurrentAnimations( similiarAnims );
		
		switch( amm.type ) {
		case IgDatabase.Ammunition.AmmunitionType.WEAPON_SA:
			unit.resources.SwitchWeapon( IgSkill.Type.SecondaryA );
			break;
		case IgDatabase.Ammunition.AmmunitionType.WEAPON_SB:
			unit.resources.SwitchWeapon( IgSkill.Type.SecondaryB );
			break;
		default:
			unit.resources.SwitchWeapon( IgSkill.Type.Primary );
			break;
		}
		
		IgDatabase.AmmunitionSource amms = IgDatabase.i.FindAmmunitionSource( amm.id );
		if( amms != null && amms.pose.IsValuable() ) {
			// The object is added to disableSpecialIdle while a special pose is shown, and removed
			// again when the ammunition has no pose.
			unit.animator.disableSpecialIdle += this;
			if( !unit.animator.animation.IsPlaying( amms.pose ) )
				unit.animator.animation.CrossFade( amms.pose, 0.2f, PlayMode.StopAll );
		} else {
			unit.animator.disableSpecialIdle -= this;
			if( !unit.animator.animation.IsPlaying( IgUnitAnimator.a_idle ) )
				unit.animator.animation.CrossFade( IgUnitAnimator.a_idle, 0.2f, PlayMode.StopAll );
		}
		
		SetSlots( CurrentState == GUImenu.SHOP );
	}


	/// <summary>
	/// Returns the first empty item index below the unit's ItemsCount. If the stored items array is
	/// shorter than ItemsCount, the first missing index is returned: for example, length 2 with
	/// ItemsCount 3 gives 2. Returns -1 when no slot is usable.
	/// </summary>
	private int FindEmptySlot( IgPlayerProfile.UnitInfo ui )
	{
		if( ui == null || ui.desc.items == null)
			return -1;
		
		int itemsCount = ui.desc.ItemsCount;
		if( itemsCount <= 0 )
			return -1;
		
		if( ui.desc.items.Length < itemsCount )
			return ui.desc.items.Length;
		
		for( int i = 0; i < itemsCount; i++ )
		{
			if( string.IsNullOrEmpty( ui.desc.items[i] ))
				return i;
		}

		return -1;
	}

	private Slot FindEmptyItemSlot()
	{
		if( slots == null )
			return null;

		for( int i = 0; i < slots.Length; i++ ) {
			if( slots[i].IsEmptyAndActive() ) {
				return slots[i];
			}
		}
		return null;
	}

	/// <summary>
	/// Shows the tapped item in shopInfo. Outside a game, an item the user tapped that has exactly
	/// three packs and its buy flag set also brings up the shop-item guide.
	/// </summary>
	public void ShopListCallback( string id, bool byUser, bool freeList, IgShopListPanel_Logic.ShopListState _state ) {
		shopInfo.StandartShow( unit, id, _state, freeList );

		IgDatabase.ShopItem item = IgDatabase.instance.FindShopItemById( id );

		if( !isGame && byUser && item != null && item.packs != null && item.packs.Count == 3 && item.buy == true ) {
			IgGuideDialog.ShowShopItem( shopInfo.arrowdesc_place, shopInfo.arrowpacks_place, shopList.dialogleft_place );
		}
	}

	/// <summary>
	/// Ignored while the button is inactive or not rendered. Outside SHOP it opens the shop through
	/// OnShopClick(-2).
	/// </summary>
	void OnEquipClick() {
		if (!Util.IsActiveSafe(equipButton.gameObject) || !equipButton.gameObject.renderer.enabled)
			return;

		if( currentState != GUImenu.SHOP )
			OnShopClick( -2 );

	}

	/// <summary>
	/// Leaves the shop, restoring tried-on ammunition, and opens INFO on the "HEALTH" page. It is
	/// ignored while a list is scrolling or while the button is hidden.
	/// </summary>
	public void OnUpClick() {
		if (!Util.IsActiveSafe(upButton.gameObject) || !upButton.gameObject.renderer.enabled)
			return;

		if( IgGUIManager.instance.IsScrollingList() )
			return;

		QuitShopMode();

		currentState = IgInfoArc.GUImenu.INFO;
		if (ChangeState != null)
			ChangeState(currentState, false);
		StandartHide( true, false, false );
		ShowEquipPanel( true, false, false );
		ShowUpPanel( false, true, true, false );
		infoNew.StandartShow( unit, isGame, "HEALTH", ( !isGame || (isGame && IsTeamCharacter()) ) ? unitButton : enButton, true );
	}

	/// <summary>
	/// Does something only in SHOP; the caller still has to set currentState.
	/// </summary>
	private void QuitShopMode() {
		if( currentState == GUImenu.SHOP ) {
			RestoreUnitAmmunition( unit );
			shopInfo.StandartHide();
			shopList.StandartHide();
		}
	}

	/// <summary>
	/// Back steps out one level. INFO returns to NONE outside a game, or leaves through BackFromArc
	/// in a game. NONE always leaves through BackFromArc. SHOP restores ammunition and then either
	/// reopens NONE outside a game, goes back to the shop info when a transport is showing, or
	/// exits or returns to INFO in a game depending on fastQuitFromShop.
	/// </summary>
	public void OnBackClick() {
		switch( currentState ) {
		case IgInfoArc.GUImenu.INFO:
			if( infoNew != null ) {
				if( !isGame ) {
					currentState = IgInfoArc.GUImenu.NONE;
					infoNew.StandartHide();
					if (ChangeState != null)
						ChangeState(currentState, false);

					// After returning to NONE the overview is shown again only for a bought unit.
					if( IgPlayerProfile.instance.UnitWasBuy( unit.statId ) ) {
						StandartShow( unit, true, true, true, isGame, false, IgInfoArc.GUImenu.NONE );
					}
				} else {
					if( BackFromArc != null )
						BackFromArc();
				}
			}
			break;
		case IgInfoArc.GUImenu.NONE:
			if( BackFromArc != null )
				BackFromArc();
			break;
		case IgInfoArc.GUImenu.SHOP:
			IgPlayerProfile.UnitInfo uinfo = IgPlayerProfile.instance.GetUnitInfo( unit.statId );
			if( uinfo == null )
				return;

			RestoreUnitAmmunition( unit );
			if( !isGame ) {
				ShowEquipPanel( true, !uinfo.isbuy || uinfo.isDead, false );
				ShowUpPanel( true, infoNew.endUpgrade( unit ), !uinfo.isbuy || uinfo.isDead, false );
				currentState = IgInfoArc.GUImenu.NONE;
				shopInfo.StandartHide();
				shopList.StandartHide();
				if (ChangeState != null)
					ChangeState(currentState, false);

				StandartShow( unit, true, true, true, isGame, false, IgInfoArc.GUImenu.NONE );
			}
			else if( shopInfo.transportInfo != null && shopInfo.transportInfo.currentState != IgTransportItem.State.HIDE ) {
				shopInfo.StandartShow( unit, shopList.currentState, shopList.IsFreeList( shopList.currentState ) );
			}
			else {
				if( fastQuitFromShop ) {
					if( BackFromArc != null )
						BackFromArc();
				} else {
					ShowEquipPanel( IsTeamCharacter(), !uinfo.isbuy || unit.dead, false );
					ShowUpPanel( false, true, true, false );
				
					currentState = IgInfoArc.GUImenu.INFO;
					shopInfo.StandartHide();
					shopList.StandartHide();
				
					if (ChangeState != null)
						ChangeState(currentState, false);

					string mainChar = "UNIT";
					if( !string.IsNullOrEmpty( infoNew.MainCharacter ) )
						mainChar = infoNew.MainCharacter;
					infoNew.StandartShow( unit, isGame, mainChar, ( !isGame || (isGame && IsTeamCharacter()) ) ? unitButton : enButton, true );
				}
			}
			break;
		}
	}

	/// <summary>
	/// The equip panel appears only when it is asked for and the unit can be bought into.
	/// </summary>
	private void ShowEquipPanel( bool show, bool canNotBuy, bool immediate )
	{
		IgGUIManager.SetStatePanel( equipPanel, show && !canNotBuy, immediate );
	}

	/// <summary>
	/// The upgrade panel also needs the unit not fully upgraded (endup false) and the tutorial pack
	/// completed.
	/// </summary>
	private void ShowUpPanel( bool show, bool endup, bool canNotBuy, bool immediate )
	{
		IgGUIManager.SetStatePanel( upPanel, show && !canNotBuy && !endup && IsTutorialComplete(), immediate );
	}

	/// <summary>
	/// Runs on every state change. Each text panel group is shown only for its own state, and every
	/// slot stops dragging, which also snaps a dragged slot back.
	/// </summary>
	private void ThisChangeState( IgInfoArc.GUImenu state, bool curr ) {
		for( int i=0; i<textPanels.Length; i++)
			textPanels[i].SetState( state );
		for( int i = 0; i < slots.Length; i++ )
			slots[i].isDragable = false;
	}

	/// <summary>
	/// Called by infoNew after an upgrade. It refreshes the team list, the slot row and the equip
	/// button.
	/// </summary>
	public void CurrentUnitUpgrade()
	{
		if( UpdateTeamList != null )
			UpdateTeamList();
		SetSlots( CurrentState == GUImenu.SHOP );
		shopPanel.BringIn();

		if( currentState == GUImenu.SHOP )
			ShowEquipPanel( false, true, false );
		else 
			ShowEquipPanel( true, !IgPlayerProfile.instance.UnitWasBuy( unit.statId ), false );
	}

	/// <summary>
	/// Hands the change to shopInfo's transport view. The target slot shows the new item grayed
	/// out. Slots left in transport from an earlier request play the trash panel and then restore
	/// themselves. All other slots are redrawn unlocked with their current item.
	/// </summary>
	private void Transport( int index, string id )
	{
		shopInfo.ShowTransportInfo( index, id, unit, slots, shopList );
		for( int i = 0; i < slots.Length; i++ ) {
			if( i == index ) {
				slots[index].SetTransportIcon( id );
			} else {
				if( slots[i].TransportMode )
					slots[i].TrashIcon();
				else
					slots[i].SetIcon( slots[i].State, slots[i].IsActive, slots[i].isDragable, false );
			}
		}
	}

	private bool IsTutorialComplete()
	{
		return IgPlayerProfile.instance.IsMissionPackGeneralCompleted( IgDatabase.MissionPack.Ident.TUTOR );
	}

	/// <summary>
	/// Fills the first items.Length slots from the unit's items; these are active only if the unit
	/// was bought. All later slots are made inactive. For example, with 2 items and 4 slots, slots
	/// 0 and 1 show items or empty, and slots 2 and 3 are inactive. During a game, death comes from
	/// the unit; otherwise it comes from the profile.
	/// </summary>
	private void SetSlots( bool isdrag )
	{
		int i = 0;
		bool isbuy = IgPlayerProfile.instance.UnitWasBuy( unit.statId );
		bool dead = isGame ? unit.dead : IgPlayerProfile.i.IsUnitDead( unit.statId );
		string[] items = unit.GetUnitItems();
		int itemCount = items.Length;
			for( i = 0; i < itemCount; i++ ) {
				if( !string.IsNullOrEmpty( items[i] ) ) {
					slots[i].SetIcon( items[i], isbuy, isdrag, dead );
				} else {
					slots[i].SetIcon( string.Empty, isbuy, isdrag, dead );
				}
			}
		for( int k = i; k < slots.Length; k ++ ) {
			slots[k].SetIcon( string.Empty, false, isdrag, dead );
		}
	}
    
	/// <summary>
	/// Called with onChange false, so the slots and the shop list are refreshed as well.
	/// </summary>
	public void RestoreUnitAmmunition( IgUnit _unit )
	{
		RestoreUnitAmmunition( _unit, false );
	}
	
	/// <summary>
	/// Outside a game only. If CheckAmmunition is true, the profile's ammunition is put back on the
	/// unit, keeping its current animations. Otherwise, a unit whose description differs from the
	/// profile has its ammunition saved to the profile. onChange suppresses the slot and list
	/// refresh. A unit that was not idle is returned to idle at the end.
	/// </summary>
	public void RestoreUnitAmmunition( IgUnit _unit, bool onChange )
	{
		if( _unit == null )
			return;

		if( isGame )
			return;
			
		unit.resources.SwitchWeapon( IgSkill.Type.Primary );
		bool notIdle = !unit.animator.animation.IsPlaying( IgUnitAnimator.a_idle );
		
		if( _unit.CheckAmmunition() ) {

			IgUnitAnimator.StoreData[] similiarAnims = _unit.animator.StoreCurrentAnimations();
			if( _unit.parms != null )
				_unit.RemoveAmmunition();
			
			_unit.SetProfileAmmunition();
			_unit.UpdateParams();
			_unit.ApplyAmmunition();
			_unit.InitComponents();

			_unit.animator.disableSpecialIdle -= this;
			
			_unit.animator.ForceState( IgUnitAnimator.State.Idle, IgUnitAnimator.AimSide.None, false );
			_unit.animator.RestoreCurrentAnimations( similiarAnims );

			if( !onChange && _unit == unit )
				SetSlots( CurrentState == GUImenu.SHOP );
		} else {
			IgPlayerProfile.UnitInfo uinfo = IgPlayerProfile.instance.GetUnitInfo( _unit.statId );
			if( uinfo == null )
				return;
			
			if( !_unit.CompareDesc( uinfo.desc ) ) {
				_unit.SaveAmmunitionToProfile();
				if( !onChange && shopList != null && currentState == GUImenu.SHOP ) {
					if( shopList.currentState == IgShopListPanel_Logic.ShopListState.ITEMS_ALL ||
					   shopList.currentState == IgShopListPanel_Logic.ShopListState.ITEMS_IS )
						shopList.UpdateInfo( false, shopList.GetSelectedItem() );
				}
			}
		}
		if( notIdle )
			unit.animator.animation.CrossFade( IgUnitAnimator.a_idle, 0.2f, PlayMode.StopAll );
	}

	/// <summary>
	/// Remembers the shop tab and selected item while in SHOP, so the next StandartShow can reopen
	/// them.
	/// </summary>
	public void StoreState()
	{
		if( CurrentState != IgInfoArc.GUImenu.SHOP )
			return;

		storedShopState = shopList.currentState;
		storedShopItemId = shopList.GetAnySelectedItem();
	}

	[LocalizationTag]
	private IEnumerator LocalizationTags()
	{
		if (LocalizationTag.usedUnits == null)
			yield break;
		
		foreach (var id in LocalizationTag.usedUnits) {
			var stat = IgDatabase.i.GetStatById(id);
			if (stat == null)
				continue;

			if (IgDatabase.IsUnitAlly(id))
				yield return new IgLocalizationTagInfo(IgUnit.GetNameTag(id), new Component[] { cnText });
			else
				yield return new IgLocalizationTagInfo(IgUnit.GetNameTag(id), new Component[] { enemyText });
		}
	}

	[Serializable]
	public class TextPanels {
		public UIPanel[]		panels;
		public IgInfoArc.GUImenu		id;
		
		public void SetState( IgInfoArc.GUImenu state ) {
			for( int i=0; i<panels.Length; i++)
				if( panels[i] != null ) {
				if( id == state )
					panels[i].BringIn();
				else
					panels[i].Dismiss();
			}
		}

		public void Dismiss()
		{
			for( int i = 0; i < panels.Length; i++) {
				if( panels[i] != null ) {
					panels[i].Dismiss();
				}
			}
		}
	}


	/// <summary>
	/// Receives the slot's index as set in Initial.
	/// </summary>
	public delegate void SlotClickDelegate( int index );
}
