// Part of the replacement for the sprite GUI toolkit (EZ GUI): the UI manager, which hands
// pointer events to controls, and its camera settings.
using System;
using System.Collections.Generic;
using UnityEngine;

// A camera the UI manager casts pointer rays from, with the layers it hits and how far.
[Serializable]
public class EZCameraSettings
{
	public Camera camera;
	public LayerMask mask = -1;
	public float rayDepth = float.PositiveInfinity;
}

public class UIManager : MonoBehaviour
{
	public delegate bool InputFilter(POINTER_INFO ptr);

	static UIManager s_instance;

	public EZCameraSettings[] uiCameras = new EZCameraSettings[0];
	public Camera rayCamera;

	InputFilter inputFilter;
	int inputLockCount;
	bool drawDebugInfo;
	// The control that took the PRESS of the pointer, while it is down.
	IUIObject pressObject;
	bool pointerDown;

	// A pointer event that reached no control.
	public event Action<POINTER_INFO> onMissUIHit;

	public static UIManager instance
	{
		get
		{
			if (s_instance == null)
			{
				s_instance = (UIManager)FindObjectOfType(typeof(UIManager));
				if (s_instance == null)
					s_instance = new GameObject("UIManager").AddComponent<UIManager>();
			}
			return s_instance;
		}
	}

	public static bool IsInstantiated
	{
		get { return s_instance != null; }
	}

	public void Awake()
	{
		if (s_instance == null)
			s_instance = this;
	}

	public void OnDestroy()
	{
		if (s_instance == this)
			s_instance = null;
	}

	public bool blockInput
	{
		get { return inputLockCount > 0; }
	}

	public bool DrawDebugInfo
	{
		get { return drawDebugInfo; }
		set { drawDebugInfo = value; }
	}

	// Locks pair with unlocks; input is dropped while any lock is held. A lock lets go of the
	// pressed control unless that control asked to keep it.
	public void LockInput()
	{
		inputLockCount++;
		AutoSpriteControlBase c = pressObject as AutoSpriteControlBase;
		if (c == null || !c.NotDetargetOnLockInput)
			pressObject = null;
	}

	public void UnlockInput()
	{
		if (inputLockCount > 0)
			inputLockCount--;
	}

	public void SetInputFilter(InputFilter filter)
	{
		inputFilter = filter;
	}

	public InputFilter GetInputFilter()
	{
		return inputFilter;
	}

	public void RemoveInputFilter()
	{
		inputFilter = null;
	}

	public bool IsAnyPointerActive()
	{
		return pointerDown;
	}

	// The pointer lets go of the control: it gets no more of this press.
	public void Detarget(IUIObject obj)
	{
		if (obj != null && pressObject == obj)
			pressObject = null;
	}

	public void Detarget(GameObject go)
	{
		if (go != null && pressObject != null && pressObject.gameObject == go)
			pressObject = null;
	}

	// Hands one pointer event on: dropped while input is locked or when the filter refuses it,
	// else given to its target control, or reported as a miss when it has none.
	public void DispatchInput(POINTER_INFO ptr)
	{
		if (blockInput)
			return;
		if (inputFilter != null && !inputFilter(ptr))
			return;
		switch (ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.PRESS:
		case POINTER_INFO.INPUT_EVENT.PRESS_RIGHT:
			pointerDown = true;
			pressObject = ptr.targetObj;
			break;
		}
		ptr.pressObject = pressObject;
		ptr.active = pointerDown;
		if (ptr.targetObj != null)
			ptr.targetObj.OnInput(ptr);
		else if (onMissUIHit != null)
			onMissUIHit(ptr);
		switch (ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.TAP:
		case POINTER_INFO.INPUT_EVENT.RELEASE:
		case POINTER_INFO.INPUT_EVENT.RELEASE_OFF:
		case POINTER_INFO.INPUT_EVENT.RELEASE_RIGHT:
		case POINTER_INFO.INPUT_EVENT.RELEASE_OFF_RIGHT:
		case POINTER_INFO.INPUT_EVENT.RELEASE_ALL_OFF:
		case POINTER_INFO.INPUT_EVENT.CANCEL:
			pointerDown = false;
			pressObject = null;
			break;
		}
	}

	public void AddCamera(Camera cam, LayerMask mask, float depth, int index)
	{
		var list = new List<EZCameraSettings>(uiCameras);
		list.Insert(Mathf.Clamp(index, 0, list.Count), new EZCameraSettings { camera = cam, mask = mask, rayDepth = depth });
		uiCameras = list.ToArray();
	}

	public void RemoveCamera(Camera cam)
	{
		var list = new List<EZCameraSettings>(uiCameras);
		list.RemoveAll(s => s.camera == cam);
		uiCameras = list.ToArray();
	}

	public EZCameraSettings FindCameraSettings(Camera cam)
	{
		foreach (EZCameraSettings s in uiCameras)
		{
			if (s.camera == cam)
				return s;
		}
		return null;
	}

	// Input goes by the UI cameras alone: an explicit camera changes nothing here.
	public void AddExplicitCamera(Camera cam)
	{
	}

	public void RemoveExplicitCamera(Camera cam)
	{
	}

	// The UI camera that sees the object's layer, else the fallback.
	public static Camera FindCamera(GameObject go, Camera fallback)
	{
		if (s_instance != null && go != null)
		{
			foreach (EZCameraSettings s in s_instance.uiCameras)
			{
				if (s.camera != null && (s.mask.value & (1 << go.layer)) != 0)
					return s.camera;
			}
		}
		return fallback;
	}
}

// Keeps an object at a place on the screen, given in pixels from a screen edge or from another
// object.
public class EZScreenPlacement : MonoBehaviour, IUseCamera
{
	public enum HORIZONTAL_ALIGN
	{
		NONE,
		SCREEN_LEFT,
		SCREEN_RIGHT,
		SCREEN_CENTER,
		OBJECT
	}

	public enum VERTICAL_ALIGN
	{
		NONE,
		SCREEN_TOP,
		SCREEN_BOTTOM,
		SCREEN_CENTER,
		OBJECT
	}

	[Serializable]
	public class RelativeTo
	{
		public HORIZONTAL_ALIGN horizontal = HORIZONTAL_ALIGN.SCREEN_LEFT;
		public VERTICAL_ALIGN vertical = VERTICAL_ALIGN.SCREEN_TOP;
	}

	public Camera renderCamera;
	// Pixels from the edge (or object) the placement is relative to; z is the distance from the camera.
	public Vector3 screenPos = new Vector3(0f, 0f, 1f);
	public bool ignoreZ;
	public RelativeTo relativeTo = new RelativeTo();
	public Transform relativeObject;
	// The offset in use, taken from screenPos.
	public Vector3 realScreenPos;

	public virtual void Start()
	{
		if (renderCamera == null)
			renderCamera = UIManager.FindCamera(gameObject, Camera.main);
		UpdateRealScreenPos();
		PositionOnScreen();
	}

	public void UpdateRealScreenPos()
	{
		realScreenPos = screenPos;
	}

	public Camera RenderCamera
	{
		get { return renderCamera; }
		set { SetCamera(value); }
	}

	public void SetCamera()
	{
		SetCamera(renderCamera);
	}

	public void SetCamera(Camera c)
	{
		renderCamera = c;
		PositionOnScreen();
	}

	// Places this object, then the placed objects under it, which may be placed relative to it.
	public void PositionOnScreenRecursively()
	{
		PositionOnScreen();
		foreach (EZScreenPlacement p in GetComponentsInChildren<EZScreenPlacement>(true))
		{
			if (p != this)
				p.PositionOnScreen();
		}
	}

	public void PositionOnScreen()
	{
		if (renderCamera == null)
			return;
		Vector3 obj = relativeObject != null ? renderCamera.WorldToScreenPoint(relativeObject.position) : Vector3.zero;
		Vector3 p = realScreenPos;
		switch (relativeTo.horizontal)
		{
		case HORIZONTAL_ALIGN.SCREEN_RIGHT:
			p.x = Screen.width + realScreenPos.x;
			break;
		case HORIZONTAL_ALIGN.SCREEN_CENTER:
			p.x = Screen.width * 0.5f + realScreenPos.x;
			break;
		case HORIZONTAL_ALIGN.OBJECT:
			p.x = obj.x + realScreenPos.x;
			break;
		}
		switch (relativeTo.vertical)
		{
		case VERTICAL_ALIGN.SCREEN_TOP:
			p.y = Screen.height + realScreenPos.y;
			break;
		case VERTICAL_ALIGN.SCREEN_CENTER:
			p.y = Screen.height * 0.5f + realScreenPos.y;
			break;
		case VERTICAL_ALIGN.OBJECT:
			p.y = obj.y + realScreenPos.y;
			break;
		}
		if (relativeTo.horizontal == HORIZONTAL_ALIGN.OBJECT || relativeTo.vertical == VERTICAL_ALIGN.OBJECT)
			p.z = obj.z + realScreenPos.z;
		Vector3 world = renderCamera.ScreenToWorldPoint(p);
		if (ignoreZ)
			world.z = transform.position.z;
		transform.position = world;
	}
}
