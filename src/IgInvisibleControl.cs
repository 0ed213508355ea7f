using UnityEngine;

/// <summary>
/// A control with no picture: its collider is a hit area for taps and drags.
/// </summary>
public class IgInvisibleControl : ControlBase
{
	EZDragDropDelegate dragDropDelegate;
	bool dragging;
	Vector3 dragStartPos;

	public void AddDragDropDelegate(EZDragDropDelegate del)
	{
		dragDropDelegate += del;
	}

	public override void OnInput(ref POINTER_INFO ptr)
	{
		// A drag moves the control with the pointer; the listeners hear its start, moves and end.
		if (m_controlIsEnabled && isDraggable)
			EZControl.Drag(transform, ref dragging, ref dragStartPos, ref dropHandled, ptr, RaiseDragDrop);
		base.OnInput(ref ptr);
	}

	void RaiseDragDrop(EZDragDropEvent evt, POINTER_INFO ptr)
	{
		if (dragDropDelegate != null)
			dragDropDelegate(new EZDragDropParams(evt, this, ptr));
	}

	/// <summary>
	/// Ends a drag and puts the control back where it began.
	/// </summary>
	public void CancelDrag()
	{
		if (!dragging)
			return;
		dragging = false;
		transform.localPosition = dragStartPos;
		RaiseDragDrop(EZDragDropEvent.CANCEL, new POINTER_INFO());
	}

	/// <summary>
	/// Fits the box collider to the new size of the sprite it covers.
	/// </summary>
	public void UpdateColliderBySprite(float width, float height, SpriteRoot sprite)
	{
		BoxCollider box = GetComponent<BoxCollider>();
		if (box == null)
			return;
		box.size = new Vector3(width, height, box.size.z);
	}
}
