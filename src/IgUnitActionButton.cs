/*
 * Turns raw pointer events from a sprite button control into tap, double-tap, swipe or long-tap
 * callbacks, and drives the button's icon, its gray copies, and its action-point and cooldown
 * labels. Start must run before the icon setup methods, because it finds the control, creates the
 * gray copies and registers InputHandler. InputHandler records press and tap times, and Update
 * turns them into delayed callbacks once a period from IgInput has passed. The SetupActions
 * overload called last chooses between the double-tap path and the long-tap path.
 */
using UnityEngine;

public class IgUnitActionButton : MonoBehaviour
{
	public Sprite icon;
	public Sprite iconBack;
	public SpriteText ap;
	public PackedSprite apBack;
	public SpriteText cooldown;

	/// <summary>
	/// Long-tap state: 0 is idle, 1 is pressed and waiting for IgInput.longTapPeriod, and 2 is held
	/// long enough; any release sets it back to 0.
	/// </summary>
	int startLong = 0;
	private float timeBeginLong =0f;
	
	public Vector2 size
	{
		get
		{
			return new Vector2(button.width, button.height);
		}
	}
	
	AutoSpriteControlBase button;
	
	Sprite iconGray;
	Sprite iconBackGray;
	
	System.Action tapAction;
	System.Action<bool> longTapAction;
	System.Action doubleTapAction;
	System.Func<Vector3, bool> swipeAction;
	
	bool onPressAction
	{
		get
		{
			return doubleTapAction == null && swipeAction == null;
		}
	}
	
	/// <summary>
	/// pressTime is the realtime of the press being held, or 0 when none is held; tapTime is the
	/// press that is still waiting to become a single tap, or 0.
	/// </summary>
	float pressTime = 0;
	float tapTime = 0;
	
	bool swiped = false;
	Vector3 swipePos = new Vector3();
	
	bool rightPressed = false;

	public UIPanel pressPanelTransition = null;
	bool longMode = false;
	
	public void Start()
	{
		button = GetComponent<AutoSpriteControlBase>();
		iconGray = CreateGrayCopy(icon);
		if(iconBack!=null)
		{
			iconBackGray = CreateGrayCopy(iconBack);
		}
		button.NotDetargetOnLockInputImpl(true);
		button.AddInputDelegate(InputHandler);
	}

	/// <summary>
	/// Clones the sprite under the same parent with the same local transform so the copy lies
	/// exactly over the original; Start is called on the clone at once rather than waiting for
	/// Unity to call it.
	/// </summary>
	Sprite CreateGrayCopy(Sprite sp)
	{
		GameObject iconCopy = Instantiate(sp.gameObject) as GameObject;
		Radical.SetParent(iconCopy.transform, sp.transform.parent);
		iconCopy.transform.localPosition = sp.transform.localPosition;
		iconCopy.transform.localRotation = sp.transform.localRotation;
		iconCopy.transform.localScale = sp.transform.localScale;
		var grayIcon = iconCopy.GetComponent<Sprite>();
		grayIcon.Start();
		return grayIcon;
	}
	public void Show(bool _show)
	{
		Util.SetActiveRecursivelySafe(gameObject,_show);
		if(!_show)
		{
			// Clearing both times drops a tap that Update has not yet fired, so a hidden button
			// never fires a late tap.
			pressTime = 0;
			tapTime = 0;
		}
	}
	
	/// <summary>
	/// Double-tap mode: a single tap fires only after IgInput.doubleTapPeriod has passed with no
	/// second press.
	/// </summary>
	public void SetupActions(System.Action tapAction,System.Action doubleTapAction, System.Func<Vector3,bool> swipeAction = null)
	{
		this.tapAction = tapAction;
		this.doubleTapAction = doubleTapAction;
		this.swipeAction = swipeAction;
		this.longTapAction = null;
		this.isDoubleNotLongTap = true;
	}
	
	/// <summary>
	/// Long-tap mode: longTapAction gets true when a hold reaches IgInput.longTapPeriod or the
	/// right button goes down, and false when that ends.
	/// </summary>
	public void SetupActions(System.Action tapAction,System.Action<bool> longTapAction, System.Func<Vector3, bool> swipeAction=null)
	{
		this.tapAction = tapAction;
		this.swipeAction = swipeAction;
		this.longTapAction = longTapAction;
		this.doubleTapAction = null;
		this.isDoubleNotLongTap = false;
	}

	void Sound()
	{
		if(IgGUIManager.isInstantiated)
		{
			IgGUIManager.i.PlaySoundClick(IgGUIManager.CLICKS.CLICK2);
		}
	}
	void InputHandler(ref POINTER_INFO _ptr)
	{
		// check press
		if(pressPanelTransition != null && _ptr.evt == POINTER_INFO.INPUT_EVENT.PRESS && Util.IsActiveSafe(gameObject))
		{
			pressPanelTransition.BringIn();
		}
		// Any end of the press stops the transition that the press started.
		if(pressPanelTransition != null)
		{
			if( _ptr.evt == POINTER_INFO.INPUT_EVENT.TAP
				|| _ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE
				|| _ptr.evt == POINTER_INFO.INPUT_EVENT.RELEASE_OFF)
			{
				pressPanelTransition.StopSafeTransition();
			}
		}

		if(isDoubleNotLongTap)
		{
			switch(_ptr.evt)
			{
			case POINTER_INFO.INPUT_EVENT.PRESS:
				pressTime = Time.realtimeSinceStartup;
				
				
				// A second press within doubleTapPeriod counts as a double tap, and clearing
				// tapTime stops Update from also firing a single tap; with a period of 0.3,
				// presses at 10.0 and 10.2 differ by 0.2, so they count.
				if(tapTime>0 && (pressTime-tapTime)<IgInput.doubleTapPeriod)
				{
					tapTime = 0;
					if(doubleTapAction!=null)
					{
						doubleTapAction();
						pressTime = 0;
					}
				}
				else
				{
					// Starts a new tap candidate and records the point that swipe offsets are
					// measured from.
					tapTime = pressTime;
					swiped = false;
					
					swipePos = _ptr.devicePos;
				}
				Sound();
				break;
			case POINTER_INFO.INPUT_EVENT.RELEASE:
			case POINTER_INFO.INPUT_EVENT.TAP:
			case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
				pressTime = 0;
				break;
			case POINTER_INFO.INPUT_EVENT.DRAG:
				// A swipe is tried only while the button is pressed and at most once per press; if
				// swipeAction returns true, the waiting tap is cancelled.
				if(pressTime!=0
					&& swipeAction!=null
					&& !swiped
					&& swipeAction(_ptr.devicePos-swipePos))
				{
					swiped=true;
					tapTime = 0;
				}
				break;
			case POINTER_INFO.INPUT_EVENT.PRESS_RIGHT://ПКМ
				if(doubleTapAction!=null)
				{
					doubleTapAction();
					pressTime = 0;
				}
				break;
			}
		}
		else
		{
			// While the right button is held, taps are suppressed and long mode is reported as on.
			switch(_ptr.evt)
			{
			case POINTER_INFO.INPUT_EVENT.PRESS_RIGHT://ПКМ
				rightPressed = true;
				break;
			case POINTER_INFO.INPUT_EVENT.RELEASE_RIGHT:
			case POINTER_INFO.INPUT_EVENT.RELEASE_OFF_RIGHT:
				rightPressed = false;
				break;
			}
			switch(_ptr.evt)
			{
			case POINTER_INFO.INPUT_EVENT.PRESS:
				if(startLong == 0)
				{
					startLong = 1;
					timeBeginLong = Time.realtimeSinceStartup;
				}
				break;
			}
			// A release before the hold became long (state 1) fires the tap.
			if(startLong==1)
			{
				switch(_ptr.evt)
				{
				case POINTER_INFO.INPUT_EVENT.RELEASE:
				case POINTER_INFO.INPUT_EVENT.TAP:
					startLong = 0;
					if(tapAction != null)
					{
						if(!rightPressed)
						{
							tapAction();
						}
					}
					break;
				}
			}
			if(startLong==1)
			{
				switch(_ptr.evt)
				{
				case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
					startLong = 0;
					break;
				}
			}
			// After a long hold, any release only resets the state, so no tap fires.
			if(startLong==2)
			{
				switch(_ptr.evt)
				{
				case POINTER_INFO.INPUT_EVENT.RELEASE:
				case POINTER_INFO.INPUT_EVENT.TAP:
				case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
					startLong = 0;
					break;
				}
			}
		}
	}

	private bool isDoubleNotLongTap = true;
	
	void Update()
	{
		if(isDoubleNotLongTap)
		{
			// Fires the single tap once the press has ended and doubleTapPeriod has passed since
			// it began.
			if(tapTime>0 && pressTime==0 &&  Time.realtimeSinceStartup-tapTime>=IgInput.doubleTapPeriod)
			{
				tapTime = 0;
				if(tapAction!=null)
				{
					if(!rightPressed)
					{
						tapAction();
					}
				}
			}
		}
		if(!isDoubleNotLongTap)
		{
			// This runs every frame rather than on input, so state 2 is reached even while the
			// pointer does not move.
			if(startLong == 1 && (Time.realtimeSinceStartup - timeBeginLong >= IgInput.longTapPeriod))
			{
				startLong=2;
			}
			if(longTapAction!=null)
			{	
				bool isLong = (startLong==2 || rightPressed);
				// The callback fires only on a change, so it gets one true when long mode starts
				// and one false when it ends.
				if(isLong!=longMode)
				{
					longMode = isLong;
					longTapAction(isLong);
				}
			}
		}
	}
	
	public void SetupIcon(IgIconDesc _desc)
	{
		IgIconsTools.SetupIcon(icon,_desc);
		IgIconsTools.SetupGrayscaleIcon(iconGray,_desc);
		if(iconBack!=null)
		{
			iconBack.SetRenderableRecursively(false);
		}
	}
	
	public void SetupIconColor(Color color)
	{
		Color colorIcon = color;
		colorIcon.a = icon.color.a;
		icon.SetColor(colorIcon);
		colorIcon = color;
		colorIcon.a = iconGray.color.a;
		iconGray.SetColor(colorIcon);
	}

	public void SetupIcon(IgIconDesc _icon,IgIconDesc _back)
	{
		IgIconsTools.SetupIcon(icon,_icon);
		IgIconsTools.SetupGrayscaleIcon(iconGray,_icon);
		iconBack.SetRenderableRecursively(true);
		IgIconsTools.SetupIcon(iconBack,_back);
		IgIconsTools.SetupGrayscaleIcon(iconBackGray,_back);
	}
	
	/// <summary>
	/// Splits the icon between the colored sprite and its gray copy by _ratio; a part that is
	/// nearly empty is deactivated, so 0.005 shows only gray and 0.995 shows only color.
	/// </summary>
	public void SetupIconRatio(float _ratio)
	{
		Util.SetActiveSafe(icon.gameObject,_ratio>0.01f);
		icon.TruncateTop(_ratio);
		Util.SetActiveSafe(iconGray.gameObject,_ratio<0.99f);
		iconGray.TruncateBottom(1f-_ratio);
		if(iconBack!=null)
		{
			Util.SetActiveSafe(iconBack.gameObject,_ratio>0.01f);
			iconBack.TruncateTop(_ratio);
			Util.SetActiveSafe(iconBackGray.gameObject,_ratio<0.99f);
			iconBackGray.TruncateBottom(1f-_ratio);
		}
	}
	
	public void ShowAP(bool _show)
	{
		ap.SetActiveRecursivelySafe(_show);
		apBack.SetActiveRecursivelySafe(_show);
	}
	public void ShowCooldown(int v)
	{		
		if(cooldown==null)
		{
			return;
		}
		cooldown.SetActiveRecursivelySafe(v>0);
		cooldown.Text = v.ToString();
	}
	public void SetupAP(bool _show,int _ap,bool _gray)
	{
		
		if(!_show)
		{
			ShowAP(false);
		}
		else
		{
			ShowAP(true);
			ap.Text = _ap.ToString();
			if(_gray)
			{
				apBack.PlayAnim(0);
			}
			else
			{
				apBack.PlayAnim(1);
			}
		}
	}

	public void SetupType(string type)
	{
		if(button is UIStateToggleBtn)
		{
			if(string.IsNullOrEmpty(type))
				type = "Normal";
			UIStateToggleBtn toggle = (UIStateToggleBtn)button;
			toggle.SetToggleState(type);
		}
	}
}
