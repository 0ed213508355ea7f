/*
 * Attaches to a UI control and turns its pointer events into show and hide requests on
 * IgGUISelection. Start looks for the control as a UIButton, then a UIStateToggleBtn, then an
 * AutoSpriteControlBase, then any IUIObject, and registers an input delegate on the first it
 * finds. The frame goes around overrideSprite when it is set, otherwise around the control itself.
 * Disabling the helper hides its own frame.
 */
using UnityEngine;

public class IgGUISelectionHelper : MonoBehaviour
{
	public IgGUISelection.SelectionType selectionType;

	public IgGUISelection.SelectionInversion selectionInverse;

	private IUIObject control;

	public SpriteRoot overrideSprite;

	private void Start()
	{
		control = base.gameObject.GetComponentIfExist<UIButton>();
		if (control == null)
		{
			control = base.gameObject.GetComponentIfExist<UIStateToggleBtn>();
		}
		if (control == null)
		{
			control = base.gameObject.GetComponentIfExist<AutoSpriteControlBase>();
		}
		if (control == null)
		{
			control = base.gameObject.GetComponentIfExist<IUIObject>();
		}
		if (control != null)
		{
			control.AddInputDelegate(SetWindowsSelection);
		}
	}

	private void SetWindowsSelection(ref POINTER_INFO ptr)
	{
		// When there is no override and the control is not a SpriteRoot, o is null and the static
		// method does nothing.
		SpriteRoot o = (overrideSprite == null) ? (control as SpriteRoot) : overrideSprite;
		SetWindowsSelection(o, selectionType, selectionInverse, ref ptr);
	}

	private void OnDisable()
	{
		if (IgSingletonMonoBehaviour<IgGUISelection>.isInstantiated)
		{
			SpriteRoot o = (overrideSprite == null) ? (control as SpriteRoot) : overrideSprite;
			// HideSelection matches by source object, so it removes the frame only if this sprite
			// owns it.
			IgSingletonMonoBehaviour<IgGUISelection>.i.HideSelection(o);
		}
	}

	public static void SetWindowsSelection(SpriteRoot sr, IgGUISelection.SelectionType st, IgGUISelection.SelectionInversion si, ref POINTER_INFO ptr)
	{
		if (!(sr == null))
		{
			IgGUISelection.SelectionerInfo sr2 = new IgGUISelection.SelectionerInfo(sr);
			SetWindowsSelectionImpl(sr2, st, si, ref ptr);
		}
	}

	public static void SetWindowsSelectionImpl(IgGUISelection.SelectionerInfo sr, IgGUISelection.SelectionType st, IgGUISelection.SelectionInversion si, ref POINTER_INFO ptr)
	{
		if (IgSingletonMonoBehaviour<IgGUISelection>.isInstantiated && ptr.type != POINTER_INFO.POINTER_TYPE.KEYBOARD && sr != null)
		{
			// While the pointer is pressed on the object it is over, the frame is hidden.
			if (ptr.pressObject != null && ptr.pressObject == ptr.targetObj && ptr.active)
			{
				IgSingletonMonoBehaviour<IgGUISelection>.i.HideSelectionImpl(sr);
				return;
			}
			// Events not listed here leave the current selection unchanged.
			switch (ptr.evt)
			{
			case POINTER_INFO.INPUT_EVENT.PRESS:
			case POINTER_INFO.INPUT_EVENT.HOVER_IN:
			case POINTER_INFO.INPUT_EVENT.HOVER_OVER:
				IgSingletonMonoBehaviour<IgGUISelection>.i.SetSelectionImpl(sr, st, si);
				break;
			case POINTER_INFO.INPUT_EVENT.NO_CHANGE:
			case POINTER_INFO.INPUT_EVENT.DRAG:
			case POINTER_INFO.INPUT_EVENT.PRESS_INSIDE:
			case POINTER_INFO.INPUT_EVENT.RELEASE:
			case POINTER_INFO.INPUT_EVENT.HOVER_OUT:
				IgSingletonMonoBehaviour<IgGUISelection>.i.HideSelectionImpl(sr);
				break;
			}
		}
	}
}
