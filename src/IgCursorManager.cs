/*
 * Draws a software mouse cursor with its own orthographic camera that sees only the Cursor layer,
 * and hides the system cursor. SetCursor only records the requested id. LateUpdate swaps the
 * instantiated prefab when the effective id changes, then moves it to follow the mouse. Hide/Show
 * and ClockShow/ClockHide pass a caller object to two IgLocker instances, whose bool conversions
 * hide the cursor or force the clock. The camera stays disabled and is rendered explicitly from
 * OnGUI.
 */
using UnityEngine;

public class IgCursorManager: IgSingletonMonoBehaviourAuto<IgCursorManager> {
	public static readonly IgCursor defaultSetCursor = (IgCursor)(-1);
	static readonly string[] cursorsNames = new string[]{
		"Cursors/DefaultCursor/Cursor",
		"Cursors/ClockCursor/Cursor_Clock",
	};
	 GameObject[] cursors;
	GameObject cursor;
	int layerMask;
	IgCursor newId = defaultSetCursor;
	IgCursor currentId = defaultSetCursor;
	IgLocker hide = new IgLocker();
	IgLocker clock = new IgLocker();


// Public functions

	public void SetCursor(IgCursor id) {
		Debug.Assert((int)id < cursors.Length);
		newId = id;
	}

	public void Hide(object disabler) {
		hide.Lock(disabler);
	}
	public void Show(object disabler) {
		hide.Unlock(disabler);
	}

	public void ClockShow(object disabler) {
		clock.Lock(disabler);
	}
	public void ClockHide(object disabler) {
		clock.Unlock(disabler);
	}


	bool isHidden
	{
		get { return (bool)hide; }
	}

	bool isClock
	{
		// The clock also shows while UIManager blocks input, whatever the clock locker holds.
		get { return (bool)clock || UIManager.IsInstantiated && UIManager.instance.blockInput; }
	}


	public override bool Awake()
	{
		if (!base.Awake()) return false;
		Util.DontDestroyOnLoad(gameObject);
		cursors = new GameObject[cursorsNames.Length];
		for(int i = 0; i < cursorsNames.Length; i++)
		{
			GameObject g = Resources.Load(cursorsNames[i]) as GameObject;
			if(g != null)
				cursors[i] = g;
			else 
				Debug.LogWarning("Not found cursor '" + cursorsNames[i] +"'");
		}
	
		layerMask = LayerMask.NameToLayer("Cursor");
		
		
		// Add camera
		gameObject.AddComponent<Camera>();
		camera.orthographic = true;
		// Orthographic size is half the view height, so the camera spans 768 units vertically. On
		// a 4:3 screen the half-width used in LateUpdate is 384 × 1.333 = 512.
		camera.orthographicSize = 768.0f /2;
		camera.aspect = camera.GetScreenWidth() / camera.GetScreenHeight();
		camera.cullingMask = 1 << layerMask;
		// Clearing nothing and staying disabled lets the manual Render in OnGUI draw the cursor
		// over what is already on screen.
		camera.clearFlags = CameraClearFlags.Nothing;
		camera.near = 0;
		camera.enabled = false;
		
		//hide system cursor
		Screen.showCursor = false;
		
		return true;
	}

	void LateUpdate()
	{
		if (isHidden) return;

		IgCursor id = newId;
		if (isClock) id = IgCursor.Clock;
		// Rebuilds when the effective id changes, or when the previous instance is gone or never
		// loaded.
		if(currentId != id
		   || cursor == null) {
			if (!InstantiateCursor(id)) return;
		}
		
		float cameraWidth = camera.orthographicSize * camera.aspect;
		float cameraHeight = camera.orthographicSize;

		float screenWidth = camera.GetScreenWidth();
		float screenHeight = camera.GetScreenHeight();
		
 		// Passes the pixel mouse position, the range 0..screen size and the camera half-extents to
 		// IgMath. The z of 0.01 keeps the cursor past the near plane of 0.
 		Vector3 position = new Vector3(
 			IgMath.Linear(Input.mousePosition.x, 0, screenWidth, -cameraWidth, cameraWidth),
			IgMath.LinearClamp(Input.mousePosition.y, 0, screenHeight, -cameraHeight, cameraHeight),
			0.01f);

		cursor.transform.localPosition = position;
	}


	bool InstantiateCursor(IgCursor id)
	{
		currentId = id;
		
		if(cursor != null)
			Destroy(cursor);
		
		if(cursors[(int)currentId] != null)
		{
			cursor = (GameObject)Instantiate(cursors[(int)currentId]);
			if(cursor != null)
			{
				// Sets every child's layer too, so the whole prefab passes the camera's culling
				// mask.
				IgUtils.ForeachRecursively(cursor, (x) => {
						x.layer = layerMask;
				});

				cursor.transform.parent = this.transform;
				cursor.transform.localPosition = Vector3.zero;
				cursor.transform.localRotation = Quaternion.identity;
				return true;
			}
		}
		return false;
	}
	
	void OnGUI()
	{
		if (isHidden ||
		    cursor == null)
			return;
		camera.Render();
	}
}
