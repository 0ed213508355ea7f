/*
 * Singleton that draws a four-corner frame around a sprite or mesh under the pointer.
 * SetSelectionImpl and HideSelectionImpl only record a request: the target, the frame index, the
 * inversion and needChange. LateUpdate then applies that request at most once per frame: it hides
 * the frame that was shown and places the new one through SelectionClass.Set. The selection is
 * cleared in any frame where there is no target, where UIManager blocks input, or where the scroll
 * wheel moves. SelectionerInfo keeps the target's bounds and its source object, so a hide request
 * removes the frame only when it comes from the same source.
 */
using System;
using UnityEngine;

public class IgGUISelection : IgSingletonMonoBehaviour<IgGUISelection>
{
	public enum SelectionType
	{
		TYPE_0,
		TYPE_1,
		TYPE_2,
		TYPE_3,
		TYPE_4,
		TYPE_5,
		TYPE_6,
		TYPE_7,
		TYPE_8,
		TYPE_9,
		TYPE_10,
		TYPE_11,
		TYPE_12,
		TYPE_13,
		TYPE_14,
		TYPE_15,
		TYPE_16,
		TYPE_17,
		TYPE_18,
		TYPE_19,
		TYPE_20
	}

	public enum SelectionInversion
	{
		NONE,
		ONX,
		ONY,
		ONXY
	}

	/// <summary>
	/// Snapshot of a target's bounds (Set adds these to the object's position), its object and its
	/// camera; comparator holds the source and is used for identity matching.
	/// </summary>
	public class SelectionerInfo
	{
		public Vector3 TopLeft;

		public Vector3 BottomRight;

		public GameObject gameObject;

		public Camera RenderCamera;

		private object comparator;

		public SelectionerInfo()
		{
		}

		public SelectionerInfo(SpriteRoot sr)
		{
			TopLeft = sr.TopLeft;
			BottomRight = sr.BottomRight;
			gameObject = sr.gameObject;
			RenderCamera = sr.RenderCamera;
			comparator = sr;
		}

		/// <summary>
		/// Starting from zero, TopLeft tracks the smallest x and the largest y, and BottomRight the
		/// largest x and the smallest y.
		/// </summary>
		public SelectionerInfo(MeshFilter mf, Camera rc)
		{
			RenderCamera = rc;
			gameObject = mf.gameObject;
			// On a missing mesh the bounds stay zero and comparator stays null, so Compare treats
			// any two such infos as equal.
			if (mf.sharedMesh == null || mf.sharedMesh.vertices == null)
			{
				return;
			}
			Vector3[] vertices = mf.sharedMesh.vertices;
			foreach (Vector3 vector in vertices)
			{
				if (vector.x < TopLeft.x)
				{
					TopLeft.x = vector.x;
				}
				if (vector.x > BottomRight.x)
				{
					BottomRight.x = vector.x;
				}
				if (vector.y > TopLeft.y)
				{
					TopLeft.y = vector.y;
				}
				if (vector.y < BottomRight.y)
				{
					BottomRight.y = vector.y;
				}
			}
			comparator = mf;
		}

		/// <summary>
		/// Compares the source objects by reference, not the bounds; two infos built from the same
		/// SpriteRoot match.
		/// </summary>
		public static bool Compare(SelectionerInfo a, SelectionerInfo b)
		{
			if (a == null && b == null)
			{
				return true;
			}
			if (a == null || b == null)
			{
				return false;
			}
			return a.comparator == b.comparator;
		}
	}

	/// <summary>
	/// One frame style: a parent whose children named "0" to "3" are the corner objects.
	/// </summary>
	[Serializable]
	public class SelectionClass
	{
		public GameObject parent;

		public SelectionType selectionType;

		[NonSerialized]
		private GameObject[] corners = new GameObject[4];

		/// <summary>
		/// The frame stays enabled only when the bounds are strictly larger than these; a target
		/// exactly 64 wide is hidden.
		/// </summary>
		public int minHeight = 32;

		public int minWidth = 64;

		/// <summary>
		/// Must run before Set; the owner calls it from Start.
		/// </summary>
		public void Initial()
		{
			for (int i = 0; i < corners.Length; i++)
			{
				corners[i] = IgGUIManager.GetComponent<Transform>(parent, i.ToString()).gameObject;
			}
		}

		public void Hide()
		{
			IgGUIManager.SetEnableEZGUI(parent, false, true);
		}

		public void Set(SelectionerInfo sr, SelectionInversion inv)
		{
			// The bool cast follows Unity's object truth test, so a destroyed camera also skips
			// the whole placement.
			if (sr != null && (bool)sr.RenderCamera)
			{
				IgGUIManager.SetEnableEZGUI(parent, true, true);
				Vector3 topLeft = sr.TopLeft;
				Vector3 bottomRight = sr.BottomRight;
				Quaternion rotation = Quaternion.identity;
				rotation = sr.RenderCamera.gameObject.transform.rotation * sr.gameObject.transform.rotation;
				// The rotation is reset so corner offsets are laid out unrotated; the combined
				// camera and target rotation is applied at the end.
				parent.gameObject.transform.rotation = Quaternion.identity;
				Vector3 position = sr.gameObject.transform.position;
				// Puts the frame just beyond the camera's near clip plane, measured from the
				// camera's z.
				position.z = sr.RenderCamera.gameObject.transform.position.z + 0.2f + sr.RenderCamera.nearClipPlane;
				parent.gameObject.transform.position = position;
				Vector3 cornerScale = Vector3.one;
				if (inv == SelectionInversion.ONX || inv == SelectionInversion.ONXY)
				{
					cornerScale.x = -1f;
				}
				if (inv == SelectionInversion.ONY || inv == SelectionInversion.ONXY)
				{
					cornerScale.y = -1f;
				}
				// A mirrored corner graphic is moved to the opposite slot; ONX swaps 0 with 3 and
				// 1 with 2, and ONXY swaps 0 with 2 and 1 with 3.
				int lowerLeft = 0;
				int upperLeft = 1;
				int upperRight = 2;
				int lowerRight = 3;
				if (inv == SelectionInversion.ONX)
				{
					lowerLeft = 3;
					upperLeft = 2;
					upperRight = 1;
					lowerRight = 0;
				}
				if (inv == SelectionInversion.ONY)
				{
					lowerLeft = 1;
					upperLeft = 0;
					upperRight = 3;
					lowerRight = 2;
				}
				if (inv == SelectionInversion.ONXY)
				{
					lowerLeft = 2;
					upperLeft = 3;
					upperRight = 0;
					lowerRight = 1;
				}
				// Min and Max make the result independent of which bound holds the larger value.
				corners[lowerLeft].transform.position = position + new Vector3(Mathf.Min(topLeft.x, bottomRight.x), Mathf.Min(topLeft.y, bottomRight.y));
				corners[upperLeft].transform.position = position + new Vector3(Mathf.Min(topLeft.x, bottomRight.x), Mathf.Max(topLeft.y, bottomRight.y));
				corners[upperRight].transform.position = position + new Vector3(Mathf.Max(topLeft.x, bottomRight.x), Mathf.Max(topLeft.y, bottomRight.y));
				corners[lowerRight].transform.position = position + new Vector3(Mathf.Max(topLeft.x, bottomRight.x), Mathf.Min(topLeft.y, bottomRight.y));
				// Children take the target's layer so the target's camera renders the frame.
				IgUtils.ForeachChildrenRecursively(parent, delegate(GameObject obj)
				{
					obj.layer = sr.gameObject.layer;
				});
				IgGUIManager.SetRenderCamera(parent, sr.RenderCamera);
				for (int i = 0; i < corners.Length; i++)
				{
					corners[i].transform.localScale = cornerScale;
				}
				parent.gameObject.transform.rotation = rotation;
				// Decides the final visibility by the size threshold, overriding the enable at the
				// start of this method.
				IgGUIManager.SetEnableEZGUI(parent, Mathf.Abs(topLeft.x - bottomRight.x) > (float)minWidth && Mathf.Abs(topLeft.y - bottomRight.y) > (float)minHeight, true);
			}
		}
	}

	public SelectionClass[] selections;

	/// <summary>
	/// Current or pending target; null means no frame should be shown.
	/// </summary>
	private SelectionerInfo selectionSprite;

	private SelectionInversion invers;

	private bool needChange;

	/// <summary>
	/// Index into selections of the frame now shown, or -1 for none; nextSelection is the index
	/// waiting for LateUpdate.
	/// </summary>
	private int currentSelection = -1;

	private int nextSelection = -1;

	public override bool Awake()
	{
		return base.Awake();
	}

	private void Start()
	{
		for (int i = 0; i < selections.Length; i++)
		{
			selections[i].Initial();
		}
		// Keeps the whole object hidden until the first selection.
		IgGUIManager.SetEnableEZGUI(base.gameObject, false, false);
	}

	public void SetSelection(SpriteRoot sr, SelectionType st, SelectionInversion si)
	{
		if (sr == null)
		{
			SetSelectionImpl(null, st, si);
		}
		else
		{
			SetSelectionImpl(new SelectionerInfo(sr), st, si);
		}
	}

	/// <summary>
	/// A null target becomes a hide request; otherwise the first SelectionClass with a matching
	/// type is used, and index 0 if none matches.
	/// </summary>
	public void SetSelectionImpl(SelectionerInfo sr, SelectionType st, SelectionInversion si)
	{
		if (sr == null)
		{
			HideSelection(null);
			return;
		}
		nextSelection = Array.FindIndex(selections, (SelectionClass obj) => obj.selectionType == st);
		if (nextSelection == -1)
		{
			nextSelection = 0;
		}
		selectionSprite = sr;
		invers = si;
		needChange = true;
	}

	public void HideSelection(SpriteRoot sr)
	{
		if (!(sr == null))
		{
			HideSelectionImpl(new SelectionerInfo(sr));
			return;
		}
		HideSelectionImpl(null);
	}

	/// <summary>
	/// Clears only when the request matches the current target, so one control's hide does not
	/// remove another control's frame.
	/// </summary>
	public void HideSelectionImpl(SelectionerInfo sr)
	{
		if (SelectionerInfo.Compare(sr, selectionSprite) && selectionSprite != null)
		{
			selectionSprite = null;
			needChange = true;
		}
	}

	private void LateUpdate()
	{
		// Scrolling or blocked input drops the selection at once, even when a change is pending.
		if (selectionSprite == null || (UIManager.IsInstantiated && UIManager.instance.blockInput) || CheckMouseScrollWheel())
		{
			selectionSprite = null;
			needChange = false;
			if (currentSelection != -1)
			{
				selections[currentSelection].Hide();
				currentSelection = -1;
				nextSelection = -1;
			}
		}
		else if (needChange)
		{
			needChange = false;
			if (currentSelection != -1)
			{
				selections[currentSelection].Hide();
			}
			// Consumes the pending index so a later needChange without a new request hides the
			// frame.
			currentSelection = nextSelection;
			nextSelection = -1;
			if (currentSelection != -1)
			{
				selections[currentSelection].Set(selectionSprite, invers);
			}
		}
	}

	private bool CheckMouseScrollWheel()
	{
		// Any scroll-wheel movement that is not about zero counts.
		float axis = Input.GetAxis("Mouse ScrollWheel");
		return !Mathf.Approximately(axis, 0f);
	}
}
