// Part of the replacement for the sprite GUI toolkit (EZ GUI and its sprite core): pointer data,
// input delegates and the interfaces the controls share.
using UnityEngine;

public delegate void EZInputDelegate(ref POINTER_INFO ptr);
public delegate void EZValueChangedDelegate(IUIObject obj);
public delegate void EZDragDropDelegate(EZDragDropParams parms);

// One pointer event as the toolkit hands it to controls.
public struct POINTER_INFO
{
	public enum INPUT_EVENT
	{
		NO_CHANGE,
		PRESS,
		RELEASE,
		TAP,
		MOVE,
		MOVE_OFF,
		RELEASE_OFF,
		DRAG,
		DRAG_END,
		CANCEL,
		HOVER_IN,
		HOVER_OVER,
		HOVER_OUT,
		PRESS_INSIDE,
		PRESS_RIGHT,
		RELEASE_RIGHT,
		RELEASE_OFF_RIGHT,
		RELEASE_ALL_OFF
	}

	public enum POINTER_TYPE
	{
		MOUSE,
		TOUCHPAD,
		RAY,
		KEYBOARD
	}

	public POINTER_TYPE type;
	public INPUT_EVENT evt;
	public bool active;
	public Vector3 devicePos;
	public Vector3 origPos;
	public Vector3 inputDelta;
	public Ray ray;
	public float rayDepth;
	public int layerMask;
	public Camera camera;
	public IUIObject targetObj;
	// The control that got the PRESS of this pointer.
	public IUIObject pressObject;
}

public enum EZDragDropEvent
{
	START_DRAG,
	DRAG,
	DROP,
	CANCEL,
	FINISH_DRAG
}

public struct EZDragDropParams
{
	public EZDragDropEvent evt;
	public IUIObject dragObj;
	public POINTER_INFO ptr;

	public EZDragDropParams(EZDragDropEvent e, IUIObject obj, POINTER_INFO p)
	{
		evt = e;
		dragObj = obj;
		ptr = p;
	}
}

public interface IEZDragDrop
{
	bool IsDraggable { get; set; }
	bool DropHandled { get; set; }
	float DragOffset { get; set; }
}

public interface IUIObject : IEZDragDrop
{
	GameObject gameObject { get; }
	Transform transform { get; }
	void OnInput(POINTER_INFO ptr);
	void AddInputDelegate(EZInputDelegate del);
}

public interface IUIContainer : IUIObject
{
	void AddSubject(GameObject go);
	void RemoveSubject(GameObject go);
}

public interface IUIListObject : IUIObject
{
	int Index { get; set; }
}

public interface IUseCamera
{
	Camera RenderCamera { get; set; }
	void SetCamera();
	void SetCamera(Camera c);
}
