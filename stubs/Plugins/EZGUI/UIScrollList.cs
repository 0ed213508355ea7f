// Part of the replacement for the sprite GUI toolkit (EZ GUI): the scroll list and its item
// container. The list keeps its items in order, lays them out top to bottom on its mover,
// scrolls over frames and hides the items that lie wholly outside its viewable area.
using System;
using System.Collections.Generic;
using UnityEngine;

public class UIListItemContainer : ControlBase, IUIListObject, IUIContainer
{
	protected int index;
	protected UIScrollList list;
	protected Rect clipRect;
	protected readonly List<GameObject> subjects = new List<GameObject>();

	public int Index
	{
		get { return index; }
		set { index = value; }
	}

	public UIScrollList List
	{
		get { return list; }
		set { list = value; }
	}

	// The corners of what the container holds (its sprites and itself), in its own space.
	public Vector2 TopLeftEdge
	{
		get { Vector2 tl, br; FindOuterEdges(out tl, out br); return tl; }
	}

	public Vector2 BottomRightEdge
	{
		get { Vector2 tl, br; FindOuterEdges(out tl, out br); return br; }
	}

	public float width
	{
		get { Vector2 tl, br; FindOuterEdges(out tl, out br); return br.x - tl.x; }
	}

	public float height
	{
		get { Vector2 tl, br; FindOuterEdges(out tl, out br); return tl.y - br.y; }
	}

	internal void FindOuterEdges(out Vector2 tl, out Vector2 br)
	{
		bool any = false;
		tl = Vector2.zero;
		br = Vector2.zero;
		Matrix4x4 toLocal = transform.worldToLocalMatrix;
		foreach (SpriteRoot s in GetComponentsInChildren<SpriteRoot>(true))
		{
			Matrix4x4 m = toLocal * s.transform.localToWorldMatrix;
			Vector3 a = m.MultiplyPoint3x4(s.TopLeft);
			Vector3 b = m.MultiplyPoint3x4(s.BottomRight);
			float xMin = Mathf.Min(a.x, b.x), xMax = Mathf.Max(a.x, b.x);
			float yMin = Mathf.Min(a.y, b.y), yMax = Mathf.Max(a.y, b.y);
			if (!any)
			{
				tl = new Vector2(xMin, yMax);
				br = new Vector2(xMax, yMin);
				any = true;
			}
			else
			{
				tl = new Vector2(Mathf.Min(tl.x, xMin), Mathf.Max(tl.y, yMax));
				br = new Vector2(Mathf.Max(br.x, xMax), Mathf.Min(br.y, yMin));
			}
		}
	}

	// The part of the container left visible by its list, in its own space.
	public Rect ClipRect
	{
		get { return clipRect; }
		set { clipRect = value; }
	}

	public void AddSubject(GameObject go)
	{
		if (go != null && !subjects.Contains(go))
			subjects.Add(go);
	}

	public void RemoveSubject(GameObject go)
	{
		subjects.Remove(go);
	}
}

public class UIScrollList : EZInputBehaviour, IUIObject
{
	public delegate void ItemSnappedDelegate(IUIListObject item);

	public Vector2 viewableArea;
	public float itemSpacing;
	public float positionEaseDuration = 0.5f;
	public float dragThreshold = 1f;
	public bool clipContents = true;
	public bool clipWhenMoving;
	public UISlider slider;
	public Camera renderCamera;

	protected bool useAutoRenderCamera = true;
	protected readonly List<IUIListObject> items = new List<IUIListObject>();
	protected GameObject mover;
	protected float scrollPos;
	protected float contentExtents;
	protected float extraEndSpacing;
	protected bool touchScroll = true;
	protected bool needRescan;
	protected ItemSnappedDelegate itemSnappedDel;

	// A scroll to an item that runs over frames.
	protected bool autoScrolling;
	protected float scrollFrom;
	protected float scrollTo;
	protected float scrollDuration;
	protected float scrollElapsed;
	protected IUIListObject snapItem;

	public event Action scrollPosChanged;
	public event Action ChangeCount;
	public event Action<bool> changeTouchScroll;

	// The object that carries the items and moves when the list scrolls.
	public GameObject Mover
	{
		get
		{
			if (mover == null)
			{
				mover = new GameObject(name + " - Mover");
				mover.layer = gameObject.layer;
				mover.transform.parent = transform;
				mover.transform.localPosition = Vector3.zero;
				mover.transform.localRotation = Quaternion.identity;
				mover.transform.localScale = Vector3.one;
			}
			return mover;
		}
	}

	public int Count
	{
		get { return items.Count; }
	}

	public bool TouchScroll
	{
		get { return touchScroll; }
		set
		{
			touchScroll = value;
			if (changeTouchScroll != null)
				changeTouchScroll(value);
		}
	}

	public bool UseAutoRenderCamera
	{
		get { return useAutoRenderCamera; }
		set { useAutoRenderCamera = value; }
	}

	public bool IsScrolling
	{
		get { return autoScrolling; }
	}

	// How far the items reach beyond the viewable area.
	public float UnviewableArea
	{
		get { return Mathf.Max(0f, contentExtents - viewableArea.y); }
	}

	public bool AllInView
	{
		get { return contentExtents <= viewableArea.y; }
	}

	public float ScrollPosition
	{
		get { return scrollPos; }
		set
		{
			autoScrolling = false;
			SetScroll(value);
		}
	}

	public void ScrollListTo(float pos)
	{
		ScrollPosition = pos;
	}

	void SetScroll(float pos)
	{
		scrollPos = Mathf.Clamp01(pos);
		Vector3 p = Mover.transform.localPosition;
		Mover.transform.localPosition = new Vector3(p.x, scrollPos * UnviewableArea, p.z);
		if (slider != null)
			slider.Value = scrollPos;
		if (clipContents)
			ClipItems();
		if (scrollPosChanged != null)
			scrollPosChanged();
	}

	public IUIListObject GetItem(int i)
	{
		if (i < 0 || i >= items.Count)
			return null;
		return items[i];
	}

	public void AddItem(IUIListObject item)
	{
		InsertItem(item, items.Count);
	}

	public void AddItem(GameObject go)
	{
		IUIListObject item = FindListObject(go);
		if (item != null)
			AddItem(item);
	}

	static IUIListObject FindListObject(GameObject go)
	{
		if (go == null)
			return null;
		foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
		{
			IUIListObject item = mb as IUIListObject;
			if (item != null)
				return item;
		}
		return null;
	}

	public void InsertItem(IUIListObject item, int pos)
	{
		if (item == null)
			return;
		pos = Mathf.Clamp(pos, 0, items.Count);
		item.transform.parent = Mover.transform;
		item.gameObject.layer = gameObject.layer;
		items.Insert(pos, item);
		UIListItemContainer c = item as UIListItemContainer;
		if (c != null)
			c.List = this;
		Reindex();
		RepositionItems();
		if (ChangeCount != null)
			ChangeCount();
	}

	public void RemoveItem(int index, bool destroy)
	{
		if (index < 0 || index >= items.Count)
			return;
		IUIListObject item = items[index];
		items.RemoveAt(index);
		if (destroy && item.gameObject != null)
			Destroy(item.gameObject);
		Reindex();
		RepositionItems();
		if (ChangeCount != null)
			ChangeCount();
	}

	public void ClearList(bool destroy)
	{
		if (destroy)
		{
			foreach (IUIListObject item in items)
			{
				if (item.gameObject != null)
					Destroy(item.gameObject);
			}
		}
		items.Clear();
		autoScrolling = false;
		contentExtents = 0f;
		SetScroll(0f);
		if (ChangeCount != null)
			ChangeCount();
	}

	void Reindex()
	{
		for (int i = 0; i < items.Count; i++)
			items[i].Index = i;
	}

	static float ItemHeight(IUIListObject item)
	{
		UIListItemContainer c = item as UIListItemContainer;
		return c != null ? c.height : 0f;
	}

	// The distance from the top of the content to the top of the item.
	float ItemOffset(int index)
	{
		float offset = 0f;
		for (int i = 0; i < index && i < items.Count; i++)
			offset += ItemHeight(items[i]) + itemSpacing;
		return offset;
	}

	// Lays the items out from the top of the viewable area down.
	public void RepositionItems()
	{
		float top = viewableArea.y * 0.5f;
		float offset = 0f;
		foreach (IUIListObject item in items)
		{
			if (item.gameObject == null)
				continue;
			float h = ItemHeight(item);
			Vector3 p = item.transform.localPosition;
			item.transform.localPosition = new Vector3(p.x, top - offset - h * 0.5f, p.z);
			offset += h + itemSpacing;
		}
		if (items.Count > 0)
			offset -= itemSpacing;
		contentExtents = offset + extraEndSpacing;
		SetScroll(scrollPos);
	}

	public void SetupExtraEndSpacing(float spacing)
	{
		extraEndSpacing = spacing;
	}

	public void SetupCameraAndSizes()
	{
		UpdateCamera();
		RepositionItems();
	}

	public void UpdateCamera()
	{
		if (renderCamera == null && useAutoRenderCamera)
			renderCamera = Camera.main;
		foreach (IUIListObject item in items)
		{
			if (item.gameObject == null)
				continue;
			foreach (SpriteRoot s in item.gameObject.GetComponentsInChildren<SpriteRoot>(true))
				s.SetCamera(renderCamera);
		}
	}

	// Drops the items whose objects are gone and lays out the rest again.
	public void ReScan()
	{
		needRescan = false;
		items.RemoveAll(i => i == null || i.gameObject == null);
		Reindex();
		RepositionItems();
	}

	public void NeedReScan()
	{
		needRescan = true;
	}

	// Hides the items that lie wholly outside the viewable area and shows the others, each
	// container told which part of it stays in view.
	public void ClipItems()
	{
		// A list without a viewable area set up has nothing to clip against.
		if (viewableArea.y <= 0f)
			return;
		float viewTop = viewableArea.y * 0.5f;
		float viewBottom = -viewTop;
		float moverY = Mover.transform.localPosition.y;
		foreach (IUIListObject item in items)
		{
			if (item.gameObject == null)
				continue;
			// The container's edges, found once for its height and width.
			UIListItemContainer c = item as UIListItemContainer;
			Vector2 tl = Vector2.zero, br = Vector2.zero;
			if (c != null)
				c.FindOuterEdges(out tl, out br);
			float h = tl.y - br.y;
			float w = br.x - tl.x;
			float y = moverY + item.transform.localPosition.y;
			float top = Mathf.Min(viewTop, y + h * 0.5f);
			float bottom = Mathf.Max(viewBottom, y - h * 0.5f);
			bool visible = !clipContents || top > bottom || (h == 0f && y <= viewTop && y >= viewBottom);
			if (!clipContents)
			{
				top = y + h * 0.5f;
				bottom = y - h * 0.5f;
			}
			if (c != null)
				c.ClipRect = visible ? new Rect(-w * 0.5f, bottom - y, w, top - bottom) : new Rect(0f, 0f, 0f, 0f);
			if (item.gameObject.activeSelf != visible)
				item.gameObject.SetActive(visible);
		}
	}

	public void ScrollToItem(int index, float scrollTime)
	{
		if (index < 0 || index >= items.Count)
			return;
		float unviewable = UnviewableArea;
		float target = unviewable > 0f ? Mathf.Clamp01(ItemOffset(index) / unviewable) : 0f;
		snapItem = items[index];
		if (scrollTime <= 0f)
		{
			ScrollPosition = target;
			Snapped();
			return;
		}
		autoScrolling = true;
		scrollFrom = scrollPos;
		scrollTo = target;
		scrollDuration = scrollTime;
		scrollElapsed = 0f;
	}

	void Snapped()
	{
		IUIListObject item = snapItem;
		snapItem = null;
		if (item != null && itemSnappedDel != null)
			itemSnappedDel(item);
	}

	public void AddItemSnappedDelegate(ItemSnappedDelegate del)
	{
		itemSnappedDel += del;
	}

	// A drag on the list scrolls it by the pointer's movement.
	public void ListDragged(POINTER_INFO ptr)
	{
		if (!touchScroll)
			return;
		float unviewable = UnviewableArea;
		if (unviewable <= 0f)
			return;
		ScrollPosition = scrollPos + ptr.inputDelta.y / unviewable;
	}

	public void Update()
	{
		if (!autoScrolling)
			return;
		scrollElapsed += Time.deltaTime;
		if (scrollElapsed >= scrollDuration)
		{
			autoScrolling = false;
			SetScroll(scrollTo);
			Snapped();
			return;
		}
		float t = scrollElapsed / scrollDuration;
		SetScroll(scrollFrom + (scrollTo - scrollFrom) * t);
		// SetScroll leaves a running scroll alone.
		autoScrolling = true;
	}

	public void LateUpdate()
	{
		if (needRescan)
			ReScan();
	}

	public override void OnInput(ref POINTER_INFO ptr)
	{
		if (m_controlIsEnabled && ptr.evt == POINTER_INFO.INPUT_EVENT.DRAG)
			ListDragged(ptr);
		base.OnInput(ref ptr);
	}
}
