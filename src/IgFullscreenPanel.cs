using UnityEngine;

/// Fullscreen panel that fits the render camera view exactly each frame.
/// Useful for creating static GUI layouts where each element is a sprite.
/// Use the SpriteRoot class to access the properties of a sprite.
/// You should parent panel movements directly to the render camera.
[AddComponentMenu("EZ GUI/Panels/Fullscreen Panel")]
[System.Serializable]
public class IgFullscreenPanel : UIPanel, IUseCamera
{
    /// The camera that will be used to render this sprite.
    /// In orthographic mode, the camera view must entirely cover the panel.
    public Camera renderCamera;
	
	/// <summary>
	/// Point to a Sprite to control the texture on a camera fullscreen basis
	/// </summary>
	public SpriteRoot sprite;
	
	/// <summary>
	/// Each value is multiplied by 90 to give the z rotation in degrees. LEFT turns +90, RIGHT
	/// turns -90 and AROUND turns 180.
	/// </summary>
	[System.Serializable]
	public enum Rotation {NO = 0, LEFT = 1, RIGHT = -1, AROUND = 2}
	
	/// <summary>
	/// Used for rotations around the z axis
	/// </summary>
	public Rotation zRotation;
	
	/// <summary>
	/// Used for shifting left and right on the screen in pixels
	/// </summary>
	public int xOffset;
	
	/// <summary>
	/// Used for shifting up and down
	/// </summary>
	public int yOffset;

	/// <summary>
	/// Scales pixel offsets to world units when the camera uses a custom ortho size:
	/// 2 * orthosize / screenheight.
	/// </summary>
	private float decelcoef = 1f;

	/// z displacement of this panel.
	private static float offsetZ = 0.01f;
	
	/// <summary>
	/// Makes Start run only once. StartNow clears this flag to force a second run.
	/// </summary>
	private bool started = false;
	
	public bool useAutoSearchCamera = false;

	public bool usePixelOffset = true;

	public void SetCamera() { SetCamera(this.renderCamera); }
	public void SetCamera(Camera c)
	{
		this.renderCamera = c;
		UpdateSizeAndPosition();
	}
	
	public Camera RenderCamera
	{
		get {return renderCamera;}
		set {SetCamera(value);}	
	}
	
	public void StartNow()
	{
		started = false;
		Start();
	}
	
	public override void Start()
	{
		if (started) return;
		started = true;
		base.Start();
		
		// The camera is replaced when unset. With useAutoSearchCamera, it is also replaced when it
		// sits on a different layer than this panel.
		if (renderCamera == null 
		||(useAutoSearchCamera && gameObject.layer != renderCamera.gameObject.layer)
		)
			renderCamera = UIManager.FindCamera(gameObject, Camera.mainCamera);
		
		if (sprite == null)
			sprite = GetComponent(typeof(SpriteRoot)) as SpriteRoot;
		UpdateSizeAndPosition();
	}
	
	
	public void UpdateSizeAndPosition()
	{
		if (renderCamera != null)
		{
			// place the panel at the zero depth position, such that it fits the camera frustum exactly.
			float depth = Vector3.Dot(renderCamera.transform.forward, transform.position - renderCamera.transform.position);
			// Keeps the panel's depth along the camera's forward axis but centres it on that axis,
			// so the panel faces the view head-on.
			transform.position = renderCamera.transform.TransformPoint(new Vector3(0, 0, depth));
			transform.rotation = renderCamera.transform.rotation;
			// rotate by zRotation quarter turns
			transform.Rotate(0,0,(int) zRotation * 90);
		}
		
		// The collider must exist and be sized before the sprite reads col.size. UpdateCollider
		// also sets decelcoef, which the offsets below use.
		AddCollider();
		UpdateCollider();
		
		if (sprite != null)
		{
		// Assumes the collider is a BoxCollider. Any other collider type makes this cast throw.
		BoxCollider col = (BoxCollider)collider;
		sprite.SetSize(col.size.x, col.size.y);
		float xoff = 0f;
		float yoff = 0f;
		// Offsets are given in screen directions, so they are rotated into the panel's turned
		// local axes. With LEFT, xOffset 10 becomes local y -10.
		switch (zRotation)
		{
		case Rotation.NO:
			xoff = xOffset;
			yoff = yOffset;
			break;
		case Rotation.LEFT:
			yoff = -xOffset;
			xoff = yOffset;
			break;
		case Rotation.AROUND:
			xoff = -xOffset;
			yoff = -yOffset;
			break;
		case Rotation.RIGHT:
			yoff = xOffset;
			xoff = -yOffset;
			break;
		}
		
			// pixel correcting
			xoff *= decelcoef;
			// Converts pixels to world units. With orthoSize 5 and a screen height of 768,
			// decelcoef is 10/768 ≈ 0.013, so 100 px becomes about 1.3 units.
			yoff *= decelcoef;

		sprite.SetOffset(new Vector3(xoff, yoff, offsetZ));
		sprite.Start();
		}
	}
	
	
	public override void OnInput(POINTER_INFO ptr)
	{
		if (m_controlIsEnabled && inputDelegate != null)
			inputDelegate(ref ptr);
	}

	
	// must have a collider so this panel can receive OnInput messages
	// adds a collider if one has not been created yet.
	private void AddCollider()
	{
		if (collider == null)
			gameObject.AddComponent(typeof(BoxCollider));
	}
	
	
	// refit the collider for this panel to the render camera viewport
	// camera must be assigned first
	public virtual void UpdateCollider()
	{
		// Without a camera, offsets are applied as raw units and the collider is left as it is.
		if (renderCamera == null) {
			decelcoef = 1f;
			return;
		}
		
		// force back to camera size
		decelcoef = 2f * renderCamera.orthographicSize / Screen.height; 
		
		// auto-append collider if needed
		if (collider == null)
			gameObject.AddComponent(typeof(BoxCollider));
		
		if (!(collider is BoxCollider)) return;
		
		BoxCollider col = (BoxCollider)collider;

		

		// find the center of the camera, in world space
		Vector3 coll_center;
		coll_center.x = renderCamera.transform.position.x;
		coll_center.y = renderCamera.transform.position.y;
		coll_center.z = 0f;
		
		// transform the  world space camera position to local panel space
		// since it is intended to fit exactly in the render camera view
		coll_center = transform.InverseTransformPoint(coll_center);
		// set the z component to make the rendering overlay happen correctly
		coll_center.z = offsetZ;
		
		
		// set the size/center of the collider
		Vector3 coll_size;
	
		coll_size = new Vector3();
		switch (zRotation)
		{
		case Rotation.NO:
		case Rotation.AROUND:
			// The view size plus a 3-unit margin. orthoSize 5 and aspect 1.6 give 19 by 13.
			coll_size.x = renderCamera.orthographicSize * renderCamera.aspect * 2f + 3f;
			coll_size.y = renderCamera.orthographicSize * 2f + 3f;
			break;
		case Rotation.RIGHT:
		// A quarter turn swaps the panel's local axes, so width and height trade places.
		case Rotation.LEFT:
			coll_size.y = renderCamera.orthographicSize * renderCamera.aspect * 2f + 3f;
			coll_size.x = renderCamera.orthographicSize * 2f + 3f;
			break;
		}
		coll_size.z = offsetZ/10;
		
		col.center = coll_center;
		col.size = coll_size;
		
		// force the collider to be a trigger
		col.isTrigger = true;
	}
	
	
	/// <summary>
	/// Can run before Start, while renderCamera is still unset. In that case the collider keeps its
	/// current size.
	/// </summary>
	public void OnEnable()
	{
		UpdateSizeAndPosition();
	}
	
}
