/*
 * Builds a horizontal scroll list of character icons, either from the Characters values the player
 * profile marks available or from an array of units, and turns pointer input on each icon into
 * click, drag and drop callbacks supplied by the owner. Each entry is a TeamIconButton that finds
 * its child widgets by name and keeps its own drag and highlight state. Buttons report drag start
 * and end through CheckIconsDrag, where a shared counter turns touch scrolling and the arrows off
 * while any drag is active. Most public methods call Start first, so the list is built on first
 * use once the icon manager exists. Rebuilds hand the stored delegates to the new buttons.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class IgTeamIconList : MonoBehaviour
{
	public GameObject prefabScroolComponent = null;
	public UIPanel parentPanel;
	public UIPanel rotatePanel;
	public IgPlacement plc;
	public UIScrollList scrollList = null;
	[HideInInspector]
	public IgTeamIconList.TeamIconButton[] teamIconButtons = null;
	public GameObject leftArrows = null;
	public GameObject rightArrows = null;
	/// <summary>
	/// Receives the icon's id, the screen pointer position at release, a flag that the shown code
	/// passes as false, and the icon's list index.
	/// </summary>
	public delegate void IconDropDelegate(string id, Vector3 pos, bool current, int index);
	/// <summary>
	/// Called on every drag frame with the current screen pointer position (ptr.devicePos),
	/// whatever the parameter name says.
	/// </summary>
	public delegate void IconDragDelegate(Vector3 origPos);
	public delegate void IconClickDelegate(string id, int index);
	/// <summary>
	/// Up to MaxElements icons are shown unclipped, with no scrolling. For example, 5 icons give a
	/// viewable width of 5*140 = 700, while 9 icons are capped at 7*140 = 980 and can scroll.
	/// </summary>
	public int MaxElements = 7;
	public int ElementWidth = 140;
	/// <summary>
	/// SetListTeamUnits lists these values in declaration order, filtered by availability. Their
	/// ToString names act as unit ids for profile, database and icon lookups.
	/// </summary>
	public enum Characters { CHA_Grenade_1, CHA_Assault_1, CHA_Scout_1, CHA_Sniper_1, CHA_Machinegun_1, CHA_Scout_2, CHA_Machinegun_2, CHA_Sniper_2 }
	/// <summary>
	/// Makes Start build the list only once. Restart clears it to force a rebuild.
	/// </summary>
	bool wasStarted = false;

	/// <summary>
	/// One list entry. Initial binds it to an instantiated prefab by looking up child objects named
	/// "border", "modificator", "back", "icon" and "border_white". After that it handles that
	/// icon's input, highlight, marker and fly animation.
	/// </summary>
	[Serializable]
	public class TeamIconButton
	{
		public IgTeamIconList.Characters id = IgTeamIconList.Characters.CHA_Grenade_1;
		[HideInInspector]
		public string stringId;
		[HideInInspector]
		public int index;
		SimpleSprite icon = null;
		[HideInInspector]
		public SimpleSprite border_white = null;
		[HideInInspector]
		public UIStateToggleBtn border = null;
		public bool animated {get; private set;}
		UIPanel iconPanel = null;
		IgTeamIconList.IconDropDelegate drop = null;
		IgTeamIconList.IconDragDelegate drag = null;
		IgTeamIconList.IconClickDelegate click = null;
		/// <summary>
		/// When true and dragging is off, a drag on the icon that IsDown accepts is treated as a
		/// click (see ClickFunction).
		/// </summary>
		bool DragPress = true;
		UIStateToggleBtn modificator = null;
		SpriteText modtext = null;
		SimpleSprite back = null;
		bool _istap = false;
		PackedSprite isdr_sprite = null;
		/// <summary>
		/// w and h hold the back sprite's prefab size, captured in Initial. The highlight is shown
		/// by restoring this size and hidden by shrinking the sprite to zero, not by deactivating
		/// it.
		/// </summary>
		float w;
		float h;
		/// <summary>
		/// Prefab size of isdr_sprite, saved so SetIsDrSprite can show it again after shrinking it
		/// to zero.
		/// </summary>
		float is_h;
		float is_w;
		/// <summary>
		/// Setting this updates the highlight at once.
		/// </summary>
		public bool IsTap
		{
			get {return _istap;}
			set 
			{
				_istap = value;
				UpdateSelection();
			}
		}
		/// <summary>
		/// The highlight is visible only when tapped and not flying, so an icon in flight never
		/// shows it. The null checks allow a prefab without a "back" child.
		/// </summary>
		void UpdateSelection()
		{
			if(back!=null && back.gameObject!=null)
			{
				if(_istap && !isFlying)
				{
					using(new TemporaryActivate(back.gameObject))
					{
						back.SetSize(w, h);
					}
				}
				else
				{
					using(new TemporaryActivate(back.gameObject))
					{
						back.SetSize(0, 0);
					}
				}
			}
		}

		public void SetDropDelegate(IgTeamIconList.IconDropDelegate d)
		{
			drop = d;
		}

		public void SetDragDelegate(IgTeamIconList.IconDragDelegate d)
		{
			drag = d;
		}

		public void SetClickDelegate(IgTeamIconList.IconClickDelegate d)
		{
			click = d;
		}

		/// <summary>
		/// Requires modtext, which Initial assigns.
		/// </summary>
		public void SetTeamIconModifier([LocalizationTag("TeamIconModifier")]IgLocalizationTag strid)
		{
			modtext.Text = IgSingletonClassic<IgLocalization>.instance.GetString(strid);
		}

		/// <summary>
		/// The id field must be set before this call, because stringId and the border's name come
		/// from it. The prefab needs children named "border", "back" and "icon", plus at least one
		/// PackedSprite and one UIPanel. The first PackedSprite and the first UIPanel found are the
		/// ones used.
		/// </summary>
		public void Initial(GameObject obj, int ix, UIScrollList _list, Action<bool> lcs)
		{
			index = ix;
			list = _list;
			listChangeState = lcs;
			stringId = this.id.ToString();
			// Passing true includes inactive children, so hidden parts of the prefab are found
			// too.
			UIStateToggleBtn[] listToggle = obj.GetComponentsInChildren<UIStateToggleBtn>(true);
			for(int i = 0; i < listToggle.Length; i++)
			{
				switch(listToggle[i].gameObject.name)
				{
					case "border":
						border = listToggle[i];
						break;
					case "modificator":
						modificator = listToggle[i];
						break;
				}
			}
			border.gameObject.name = this.id.ToString();
			this.modtext = obj.GetComponentInChildrenSafe<SpriteText>();
			SimpleSprite[] listSimple = obj.GetComponentsInChildren<SimpleSprite>(true);
			foreach(SimpleSprite t in listSimple)
			{
				switch(t.name)
				{
					case "back":
						back = t;
						break;
					case "icon":
						icon = t;
						break;
					case "border_white":
						border_white = t;
						break;
				}
			}
			// The first PackedSprite becomes the marker that SetIsDrSprite toggles. Its size is
			// saved before SetIsDrSprite(false) shrinks it.
			isdr_sprite = obj.GetComponentsInChildren<PackedSprite>(true)[0];
			is_w = isdr_sprite.width;
			is_h = isdr_sprite.height;
			w = back.width;
			h = back.height;
			// Tints the icon with the gradient colour of the character's class, taken from the
			// database stats for stringId.
			icon.SetColor(IgSingletonMonoBehaviour<IgIconsManager>.instance.CharacterGradientColor(IgSingletonClassic<IgDatabase>.instance.GetStatById(stringId).clas));
			iconPanel = obj.GetComponentsInChildren<UIPanel>(true)[0];
			// ClickFunction handles taps and drag-as-click. DragInputFunction moves the icon once
			// dragging is enabled, and ClickFunction ignores input while a drag is in progress.
			border.AddInputDelegate(ClickFunction);
			border.AddInputDelegate(DragInputFunction);
			border.NotDetargetOnLockInputImpl(true);
			clippingSR = obj.GetComponentsInChildren<SpriteRoot>(true);
			clippingST = obj.GetComponentsInChildren<SpriteText>(true);
			// Runs after icon, modificator and modtext are found, because it uses all three.
			SetModificator();
			IsTap = false;
			container = IgGUIManager.GetComponent<UIListItemContainer>(obj);
			SetIsDrSprite(false);
		}

		/// <summary>
		/// Reads the profile entry for the id. A dead unit gets a grayscale icon. A unit not yet
		/// bought shows the "buy" state and the hire label. Otherwise the label is cleared.
		/// UpdateModificator calls this again to refresh every icon after profile changes.
		/// </summary>
		public void SetModificator()
		{
			IgPlayerProfile.UnitInfo player = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(id.ToString());
			IgIconDesc unitIcon = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(stringId.ToUpper()+"_FULL");
			if(player.isDead)
			{
				IgIconsTools.SetupGrayscaleIcon(icon, unitIcon);
			}
			else
			{
				IgIconsTools.SetupIcon(icon, unitIcon);
			}
			if(!player.isbuy)
			{
				modificator.SetToggleState("buy");
				SetTeamIconModifier(IgLocTag.GUI_HIRE);
			}
			else
			{
				modtext.Text = String.Empty;
				modificator.SetToggleState("none");
			}
		}

		/// <summary>
		/// Variant for a list of existing units. stringId comes from unit.statId, and units whose
		/// original side isn't Team1 get a horizontally flipped icon without grayscale. Only
		/// ClickFunction is registered, so these icons never move by drag, and the modifier label
		/// stays empty.
		/// </summary>
		public void Initial(GameObject obj, IgUnit unit, int ix, UIScrollList _list, Action<bool> lcs)
		{
			index = ix;
			list = _list;
			listChangeState = lcs;
			UIStateToggleBtn[] listToggle = obj.GetComponentsInChildren<UIStateToggleBtn>(true);
			for(int i = 0; i < listToggle.Length; i++)
			{
				switch(listToggle[i].gameObject.name)
				{
					case "border":
						border = listToggle[i];
						break;
					case "modificator":
						modificator = listToggle[i];
						break;
				}
			}
			border.gameObject.name = this.id.ToString();
			this.modtext = obj.GetComponentInChildrenSafe<SpriteText>();
			SimpleSprite[] listSimple = obj.GetComponentsInChildren<SimpleSprite>(true);
			foreach(SimpleSprite t in listSimple)
			{
				switch(t.name)
				{
					case "back":
						back = t;
						break;
					case "icon":
						icon = t;
						break;
				}
			}
			isdr_sprite = obj.GetComponentsInChildren<PackedSprite>(true)[0];
			is_w = isdr_sprite.width;
			is_h = isdr_sprite.height;
			w = back.width;
			h = back.height;
			stringId = unit.statId;
			IgIconDesc unitIcon = IgSingletonMonoBehaviour<IgIconsManager>.instance.GetIcon(stringId.ToUpper()+"_FULL");
			if(unit.originalSide == IgUnit.Side.Team1)
			{
				if(unit.dead)
				{
					IgIconsTools.SetupGrayscaleIcon(icon, unitIcon);
				}
				else
				{
					IgIconsTools.SetupIcon(icon, unitIcon);
				}
			}
			else
			{
				IgIconsTools.SetupIconHFlip(icon, unitIcon);
			}
			icon.SetColor(IgSingletonMonoBehaviour<IgIconsManager>.instance.CharacterGradientColor(IgSingletonClassic<IgDatabase>.instance.GetStatById(stringId).clas));
			iconPanel = obj.GetComponentsInChildren<UIPanel>(true)[0];
			border.AddInputDelegate(ClickFunction);
			modtext.Text = String.Empty;
			clippingSR = obj.GetComponentsInChildren<SpriteRoot>(true);
			clippingST = obj.GetComponentsInChildren<SpriteText>(true);
			IsTap = false;
			container = IgGUIManager.GetComponent<UIListItemContainer>(obj);
			SetIsDrSprite(false);
		}
		
		UIScrollList list;
		/// <summary>
		/// Set to the owner's CheckIconsDrag. It is called with true when a drag starts and with
		/// false when the icon is reverted.
		/// </summary>
		Action<bool> listChangeState;
		/// <summary>
		/// Every sprite and text under the item. SetIgnoreClipping toggles them so a dragged or
		/// flying icon can be drawn outside the list's clip area.
		/// </summary>
		SpriteRoot[] clippingSR;
		SpriteText[] clippingST;
		UIListItemContainer container;
		/// <summary>
		/// When not dragging, a DRAG event that passes IsDown (argument 0.6) starts a drag, and any
		/// other drag scrolls the list if touch scrolling is on. While dragging, the border follows
		/// the pointer, and any release or tap ends the drag.
		/// </summary>
		void DragInputFunction(ref POINTER_INFO ptr)
		{
			if(!dragenable)
				return;
			switch(ptr.evt)
			{
			case POINTER_INFO.INPUT_EVENT.RELEASE:
			case POINTER_INFO.INPUT_EVENT.TAP:
			case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
			case POINTER_INFO.INPUT_EVENT.RELEASE_ALL_OFF:
				if(dragging)
				{
					RevertToBasePosition();
					if(drop!=null)
					{
						// Fired after the revert, so the icon is already back in its slot when the
						// owner handles the drop.
						drop(stringId, ptr.devicePos, false, index);
					}
				}
				break;
			case POINTER_INFO.INPUT_EVENT.DRAG:
				if(dragging)
				{
					Vector3 pos = border.RenderCamera.ScreenToWorldPoint(ptr.devicePos);
					// Holds z at the world z recorded at drag start, minus dragOffset, for the
					// whole drag.
					pos.z = defZ-border.dragOffset;
					border.gameObject.transform.position = pos;
					if(drag!=null)
					{
						drag(ptr.devicePos);
					}
				}
				else
				{
					if(IgSingletonMonoBehaviour<IgGUIManager>.instance.IsDown(ptr.inputDelta, 0.6f))
					{
						SetIgnoreClipping(true);
						dragging = true;
						if(listChangeState!=null)
						{
							listChangeState(true);
						}
						// The local position is saved while the border is still under the
						// container, so RevertToBasePosition can restore it after reparenting.
						defPos = border.gameObject.transform.localPosition;
						// Detaching lets the border move freely with the pointer, independent of
						// the list's item layout.
						border.gameObject.transform.parent = null;
						defZ = border.gameObject.transform.position.z;
						list.ScrollToItem(index, list.positionEaseDuration);
					}
					else
					{
						if(list.TouchScroll)
							list.ListDragged(ptr);
					}
				}
				break;
			}
		}

		bool dragging = false;
		bool dragenable = false;
		Vector3 defPos;
		float defZ;
		/// <summary>
		/// Puts the border back under its list item container at the saved local position, tells
		/// the owner the drag ended, restores clipping, and detargets the border in UIManager.
		/// </summary>
		public void RevertToBasePosition()
		{
			if(dragging)
			{
				// Only acts while dragging, so calling it on every icon, as OnDisable does, is
				// harmless for idle icons.
				border.gameObject.transform.parent = container.transform;
				border.gameObject.transform.localPosition = defPos;
				dragging = false;
				if(listChangeState!=null)
				{
					listChangeState(false);
				}
				SetIgnoreClipping(false);
				UIManager.instance.Detarget(border);
			}
		}
		/// <summary>
		/// Ignores all input while this icon is being dragged.
		/// </summary>
		void ClickFunction(ref POINTER_INFO ptr)
		{
			if(dragging)
			{
				return;
			}
			// With DragPress on and dragging disabled, drag events are used instead of taps. A
			// drag that IsDown accepts clicks, unless a list is scrolling. Any other drag scrolls
			// the list. The return keeps the switch below from handling the same event.
			if( DragPress && !dragenable && ptr.evt == POINTER_INFO.INPUT_EVENT.DRAG )
			{
				if(IgSingletonMonoBehaviour<IgGUIManager>.instance.IsDown(ptr.inputDelta, 0.6f) && click!=null && !IgSingletonMonoBehaviour<IgGUIManager>.instance.IsScrollingList())
				{
					border.PlayToggleAnimation();
					click(stringId, index);
				}
				else
				{
					list.ListDragged(ptr);
				}
				return;
			}
			switch(ptr.evt)
			{
			case POINTER_INFO.INPUT_EVENT.RELEASE:
			case POINTER_INFO.INPUT_EVENT.TAP:
				// A release or tap counts as a click only while the GUI manager reports no
				// scrolling list.
				if(click!=null && !IgSingletonMonoBehaviour<IgGUIManager>.instance.IsScrollingList())
				{
					border.PlayToggleAnimation();
					click(stringId, index);
				}
				break;
			}
		}
		/// <summary>
		/// animated stays true until the panel finishes bringing in. While it is true, the owner's
		/// LateUpdate re-clips the list every frame.
		/// </summary>
		public void ShowAnimation()
		{
			animated = true;
			iconPanel.onBroughtIn += () => {
				animated = false;
			};
			iconPanel.BringIn();
		}
		bool isFlying = false;
		/// <summary>
		/// Detaches the border while keeping its world position, then forces it active and
		/// renderable. It then points the panel's first DismissForward animation at end, pushed
		/// forward by dragOffset, with no delay and a 0.7 s duration. When the dismissal finishes,
		/// the lambda puts everything back, replays the bring-in animation and invokes onEndFly.
		/// </summary>
		public void ShowFlyTo(Vector3 end, Action onEndFly)
		{
			Vector3 beg = iconPanel.gameObject.transform.localPosition;
			Vector3 btnPos = border.gameObject.transform.position;
			border.gameObject.transform.parent = null;
			border.gameObject.transform.position = btnPos;
			Util.SetActiveRecursivelySafe(border.gameObject, true);
			border.gameObject.SetRenderableRecursively(true);
			// Clears earlier panel actions before lambda is added to onDismissed.
			iconPanel.AllActionsToNull();
			AnimParams prms = iconPanel.GetTransition(UIPanelManager.SHOW_MODE.DismissForward).animParams[0];
			isFlying = true;
			UpdateSelection();
			prms.vec = end + new Vector3(0, 0, -border.dragOffset);
			prms.delay = 0;
			prms.duration = 0.7f;
			SetIgnoreClipping(true);
			Action lambda = () => {
				border.gameObject.transform.parent = container.transform;
				iconPanel.gameObject.transform.localPosition = beg;
				SetIgnoreClipping(false);
				ShowAnimation();
				isFlying = false;
				UpdateSelection();
				if(onEndFly!=null)
				{
					onEndFly();
				}
			};
			iconPanel.onDismissed += lambda;
			iconPanel.Dismiss();
		}
		/// <summary>
		/// Shows or hides the marker by size (saved size or zero) rather than by activation.
		/// </summary>
		public void SetIsDrSprite(bool state)
		{
			if(state)
			{
				isdr_sprite.SetSize(is_w, is_h);
			}
			else
			{
				isdr_sprite.SetSize(0, 0);
			}
			isdr_sprite.Clipped = isdr_sprite.Clipped;
		}
		/// <summary>
		/// Turning dragging off also ends any drag in progress on this icon.
		/// </summary>
		public void SetDraggable(bool state, bool dragPress)
		{
			DragPress = dragPress;
			dragenable = state;
			if(!dragenable)
			{
				RevertToBasePosition();
			}
		}
		/// <summary>
		/// For each sprite and text, ignoreClipping is switched off before calling Unclip (when
		/// true) or CalcSize (when false), and only then set to the requested value.
		/// </summary>
		void SetIgnoreClipping(bool clip)
		{
			for(int i = 0; i < clippingSR.Length; i++)
			{
				clippingSR[i].ignoreClipping = false;
				if(clip)
					clippingSR[i].Unclip();
				else
					clippingSR[i].CalcSize();
				clippingSR[i].ignoreClipping = clip;
			}
			for(int i = 0; i < clippingST.Length; i++)
			{
				clippingST[i].ignoreClipping = false;
				if(clip)
					clippingST[i].Unclip();
				else
					clippingST[i].CalcSize();
				clippingST[i].ignoreClipping = clip;
			}
		}
	}

	/// <summary>
	/// Rebuilds the list from units with index i for units[i]. Size is set before items are added,
	/// and every icon starts non-draggable. dragcol is reset because the buttons whose drags it
	/// counted are cleared. If called before Start, it first builds the character list and then
	/// replaces it.
	/// </summary>
	public void SetListState(IgUnit[] units)
	{
		if(!wasStarted)
		{
			Start();
		}
		using(new TemporaryActivate(scrollList.gameObject))
		{
			bool scrollListAllInView = scrollList.AllInView;
			scrollList.ClearList(true);
			int numUnits = units.Length;
			teamIconButtons = new IgTeamIconList.TeamIconButton[numUnits];
			SetListSize(numUnits);
			for(int i = 0; i < numUnits;i++)
			{
				GameObject newObj = Radical.AddChild(gameObject, prefabScroolComponent.transform);
				IgTeamIconList.TeamIconButton newButton = new IgTeamIconList.TeamIconButton();
				newButton.Initial(newObj, units[i], i, scrollList, CheckIconsDrag);
				teamIconButtons[i] = newButton;
				newButton.SetDropDelegate(dropDelegate);
				newButton.SetDragDelegate(dragDelegate);
				newButton.SetClickDelegate(clickDelegate);
				scrollList.AddItem(newObj);
			}
			scrollList.ReScan();
			// Calls the list's per-frame update directly, so layout runs now instead of on the
			// next frame.
			scrollList.LateUpdate();
			SetDraggable(false, false);
		}
		dragcol = 0;
	}
	/// <summary>
	/// Uses only characters the profile reports as available. For example, if only CHA_Grenade_1
	/// and CHA_Sniper_1 are available, two buttons with indices 0 and 1 are built. Unlike
	/// SetListState, sizing happens after the items are added and draggability is left unchanged.
	/// </summary>
	public void SetListTeamUnits()
	{
		Characters[] chs = Enum.GetValues(typeof(Characters)) as Characters[];
		IgUtils.ArrayRemoveIf<Characters>(ref chs, obj => {
			return !IgSingletonClassic<IgPlayerProfile>.i.IsCharacterAvailable(obj.ToString());
		});
		using(new TemporaryActivate(scrollList.gameObject))
		{
			bool scrollListAllInView = scrollList.AllInView;
			scrollList.ClearList(true);
			int numUnits = chs.Length;
			teamIconButtons = new IgTeamIconList.TeamIconButton[numUnits];
			for(int i = 0; i < numUnits;i++)
			{
				TeamIconButton newButton = new IgTeamIconList.TeamIconButton();
				newButton.id = chs[i];
				GameObject newObj = Radical.AddChild(gameObject, prefabScroolComponent.transform);
				newButton.Initial(newObj, i, scrollList, CheckIconsDrag);
				teamIconButtons[i] = newButton;
				newButton.SetDropDelegate(dropDelegate);
				newButton.SetDragDelegate(dragDelegate);
				newButton.SetClickDelegate(clickDelegate);
				scrollList.AddItem(newObj);
			}
			scrollList.ReScan();
			scrollList.LateUpdate();
			SetListSize(numUnits);
		}
		dragcol = 0;
	}

	/// <summary>
	/// Six icons with MaxElements 7 give an unclipped width of 840, with no touch scroll or arrows.
	/// Eight icons give a clipped width of 980 with scrolling and arrows.
	/// </summary>
	void SetListSize(int num)
	{
		if(num <= MaxElements)
		{
			scrollList.clipContents = false;
			scrollList.clipWhenMoving = false;
			scrollList.viewableArea.x = num*ElementWidth;
			scrollList.TouchScroll = false;
			ArrowsEnabled = false;
		}
		else
		{
			scrollList.clipContents = true;
			scrollList.clipWhenMoving = true;
			scrollList.viewableArea.x = MaxElements*ElementWidth;
			scrollList.TouchScroll = true;
			ArrowsEnabled = true;
		}
		scrollList.SetupCameraAndSizes();
	}

	bool arrowsEnabled = false;
	/// <summary>
	/// Set to true during each assignment so UpdateArrows runs once, even to hide both arrows.
	/// Afterwards it equals the new value, so scroll events do nothing while the arrows are
	/// disabled.
	/// </summary>
	bool arrowsEnabledCheck = true;
	public bool ArrowsEnabled
	{
		get{ return arrowsEnabled;}
		set
		{
			arrowsEnabled = value;
			arrowsEnabledCheck = true;
			UpdateArrows();
			arrowsEnabledCheck = value;
		}
	}
	void UpdateArrows()
	{
		if(!arrowsEnabledCheck)
			return;
		if(!arrowsEnabled)
		{
			IgGUIManager.SetEnableEZGUI(leftArrows, false);
			IgGUIManager.SetEnableEZGUI(rightArrows, false);
		}
		else
		{
			// The left arrow shows past 0.15 and the right arrow below 0.85. At 0.5 both are
			// visible; at 0.1 only the right one is.
			IgGUIManager.SetEnableEZGUI(leftArrows, !scrollList.AllInView && scrollList.ScrollPosition > 0.15f);
			IgGUIManager.SetEnableEZGUI(rightArrows, !scrollList.AllInView && scrollList.ScrollPosition < 0.85f);
		}
	}

	/// <summary>
	/// Forces Start to run again, which rebuilds the character list.
	/// </summary>
	public void Restart()
	{
		if(!wasStarted)
		{
			Start();
			return;
		}
		wasStarted = false;
		Start();
	}

	/// <summary>
	/// If the icon manager isn't instantiated yet, this returns without setting wasStarted, so a
	/// later call tries again. Once started, it registers the scroll list, builds the character
	/// list, and hooks UpdateArrows to scroll changes.
	/// </summary>
	public void Start()
	{
		if(wasStarted)
			return;
		if(!IgSingletonMonoBehaviour<IgIconsManager>.isInstantiated)
			return;
		wasStarted = true;
		dragcol = 0;
		IgSingletonMonoBehaviour<IgGUIManager>.instance.AddScroll(scrollList);
		SetListTeamUnits();
		scrollList.scrollPosChanged += UpdateArrows;
		plc.UpdateAlign();
		rotatePanel.CheckActive = false;
	}

	/// <summary>
	/// Stored so lists rebuilt later pass the same delegate to their new buttons.
	/// </summary>
	IgTeamIconList.IconDropDelegate dropDelegate;
	public void SetIconDropDelegate(IgTeamIconList.IconDropDelegate del)
	{
		if(!wasStarted)
		{
			Start();
		}
		dropDelegate = del;
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			teamIconButtons[i].SetDropDelegate(del);
		}
	}
	
	IgTeamIconList.IconDragDelegate dragDelegate;
	public void SetIconDragDelegate(IgTeamIconList.IconDragDelegate del)
	{
		if(!wasStarted)
		{
			Start();
		}
		dragDelegate = del;
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			teamIconButtons[i].SetDragDelegate(del);
		}
	}
	
	IgTeamIconList.IconClickDelegate clickDelegate;
	public void SetIconClickDelegate(IgTeamIconList.IconClickDelegate del)
	{
		if(!wasStarted)
		{
			Start();
		}
		clickDelegate = del;
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			teamIconButtons[i].SetClickDelegate(del);
		}
	}

	/// <summary>
	/// Animates only the first icon whose id matches.
	/// </summary>
	public void ShowBackIconAnimation(string id)
	{
		if(!wasStarted)
		{
			Start();
		}
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			if(teamIconButtons[i].stringId == id)
			{
				teamIconButtons[i].ShowAnimation();
				break;
			}
		}
	}

	public void FlyIconTo(string id, Vector3 end, Action onEndFly)
	{
		if(!wasStarted)
		{
			Start();
		}
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			if(teamIconButtons[i].stringId == id)
			{
				teamIconButtons[i].ShowFlyTo(end, onEndFly);
				break;
			}
		}
	}

	/// <summary>
	/// Highlights every icon whose id matches and scrolls to the last match, but only when the list
	/// holds more than MaxElements items. While the parent panel is transitioning and the rotate
	/// panel isn't, the scroll waits until the parent has been brought in.
	/// </summary>
	public void SetTapIcon(string id)
	{
		if(!wasStarted)
		{
			Start();
		}
		int ix = -1;
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			if(teamIconButtons[i].stringId == id)
			{
				ix = i;
				teamIconButtons[i].IsTap = true;
			}
			else
			{
				teamIconButtons[i].IsTap = false;
			}
		}
		if(ix >= 0 && ix < scrollList.Count && MaxElements < scrollList.Count)
		{
			Util.SetActiveSafe(scrollList.gameObject, true);
			if(parentPanel!=null && parentPanel.IsTransitioning && !rotatePanel.IsTransitioning)
			{
				parentPanel.onBroughtIn += () => {scrollList.ScrollToItem(ix, 0.5f);};
			}
			else
			{
				scrollList.ScrollToItem(ix, 0.5f);
			}
		}
	}
	/// <summary>
	/// Same as the id overload, except that deferring the scroll also requires the parent's
	/// previous transition to be BringInForward.
	/// </summary>
	public void SetTapIcon(int index)
	{
		if(!wasStarted)
		{
			Start();
		}
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			teamIconButtons[i].IsTap = (i == index);
		}
		if(index >= 0 && index < scrollList.Count && MaxElements < scrollList.Count)
		{
			Util.SetActiveSafe(scrollList.gameObject, true);
			if(parentPanel!=null && parentPanel.IsTransitioning && parentPanel.PrevTranzitionType==UIPanelManager.SHOW_MODE.BringInForward && !rotatePanel.IsTransitioning)
			{
				parentPanel.onBroughtIn += () => {scrollList.ScrollToItem(index, 0.5f);};
			}
			else
			{
				scrollList.ScrollToItem(index, 0.5f);
			}
		}
	}

	public void SetDraggable(bool state, bool dp)
	{
		if(!wasStarted)
		{
			Start();
		}
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			teamIconButtons[i].SetDraggable(state, dp);
		}
	}

	/// <summary>
	/// Shows the marker on icons whose id is in ids and hides it on the rest.
	/// </summary>
	public void SetTriangles(List<string> ids)
	{
		if(!wasStarted)
		{
			Start();
		}
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			teamIconButtons[i].SetIsDrSprite(ids.Contains(teamIconButtons[i].stringId));
		}
	}
	
	/// <summary>
	/// Listed icons become non-draggable and show the marker. Other icons become draggable unless
	/// their profile entry says not bought; an icon with no profile entry becomes draggable.
	/// </summary>
	public void SetDraggableFalse(List<string> ids, bool drp)
	{
		if(!wasStarted)
		{
			Start();
		}
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			if(ids.Contains(teamIconButtons[i].stringId))
			{
				teamIconButtons[i].SetDraggable(false, drp);
				teamIconButtons[i].SetIsDrSprite(true);
			}
			else
			{
				IgPlayerProfile.UnitInfo unitInfo = IgSingletonClassic<IgPlayerProfile>.instance.GetUnitInfo(teamIconButtons[i].stringId);
				if(unitInfo!=null && !unitInfo.isbuy)
				{
					teamIconButtons[i].SetDraggable(false, drp);
				}
				else
				{
					teamIconButtons[i].SetDraggable(true, drp);
				}
				teamIconButtons[i].SetIsDrSprite(false);
			}
		}
	}
	
	public void RevertAllDragIconsToBasePosition()
	{
		if(!wasStarted)
		{
			Start();
		}
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			teamIconButtons[i].RevertToBasePosition();
		}
	}

	/// <summary>
	/// Makes sure no icon stays detached from the list when this component is disabled.
	/// </summary>
	void OnDisable()
	{
		RevertAllDragIconsToBasePosition();
	}

	public void UpdateModificator()
	{
		if(!wasStarted)
		{
			Start();
		}
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			teamIconButtons[i].SetModificator();
		}
	}

	/// <summary>
	/// Returns the border of each icon in list order.
	/// </summary>
	public List<SpriteRoot> GetIconsSR()
	{
		if(!wasStarted)
		{
			Start();
		}
		List<SpriteRoot> res = new List<SpriteRoot>();
		for(int i = 0; i < teamIconButtons.Length; i++)
		{
			res.Add(teamIconButtons[i].border);
		}
		return res;
	}

	/// <summary>
	/// Reports the prefab's SpriteText under the "TeamIconModifier" tag, the same tag that
	/// SetTeamIconModifier's parameter carries.
	/// </summary>
	[LocalizationTag]
	IEnumerator LocalizationTags()
	{
		SpriteText modtext = prefabScroolComponent.GetComponentInChildrenSafe<SpriteText>();
		yield return new IgLocalizationFieldInfo("TeamIconModifier", modtext);
	}

	/// <summary>
	/// While any icon is playing its bring-in animation, the list's clipping is recomputed every
	/// frame.
	/// </summary>
	void LateUpdate()
	{
		if(teamIconButtons != null)
		{
			if(teamIconButtons.Any(x => x.animated))
			{
				scrollList.ClipItems();
			}
		}
	}
	
	/// <summary>
	/// Counts active drags: up on start, down on revert, and reset to zero on every rebuild. While
	/// it is above zero, touch scrolling and arrows are off. At zero, touch scrolling returns only
	/// when there are more icons than MaxElements (for example, 9 &gt; 7 turns it on).
	/// </summary>
	int dragcol = 0;
	void CheckIconsDrag(bool dragged)
	{
		if(dragged)
		{
			dragcol++;
		}
		else
		{
			dragcol--;
		}
		if(teamIconButtons == null || teamIconButtons.Length == 0)
			return;
		if(dragcol > 0)
		{
			scrollList.TouchScroll = false;
			ArrowsEnabled = false;
		}
		else
		{
			scrollList.TouchScroll = MaxElements < teamIconButtons.Length;
			ArrowsEnabled = true;
		}
	}
}
