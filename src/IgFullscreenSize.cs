using UnityEngine;

/// Utility Class to convert local scale into world scale for fullscreen sprites
/// It's not useful in practice since 1.6 IgFullscreenPanel takes care 
/// of automaticly sticking to the camera view of any size.
[AddComponentMenu("EZ GUI/Utility/Fullscreen Size")]
[System.Serializable]
public class IgFullscreenSize : MonoBehaviour, IUseCamera {
	/// The camera that will be used to render this sprite.
	/// In orthographic mode, the camera view must entirely cover the panel.
	public Camera renderCamera;
	
	/// update collider in the editor
	public bool continousUpdate = false;
	
	/// offset z position
	public float offsetZ = 0.01f;
	
/// <summary>
/// Unlike the panel, any layer mismatch replaces the camera, with no flag needed.
/// </summary>
public void Start() {
 		// automatically register this control with the camera specified.
		if (renderCamera == null || // fall back if no render camera has been set
		renderCamera.gameObject.layer != this.gameObject.layer)			
			renderCamera = UIManager.FindCamera(gameObject, Camera.mainCamera);
		
		// if the user specified no colliders, provide a collider for sprite clip.
		AddCollider();
		
		// AddCollider has already fitted the box to the camera view, so the sprite takes the
		// view's size.
		SpriteRoot root = GetComponent(typeof(SpriteRoot)) as SpriteRoot;
		if (root != null) {
			BoxCollider box = collider as BoxCollider;
			if (box != null) {
				// use the collider to update the sprite size
				root.SetSize(box.size.x, box.size.y);
				// set the new collider offset and update it
				root.SetOffset(new Vector3(0,0,offsetZ));
				UpdateCollider();
			}
		}
	}
	
	// must have a collider so this panel can receive OnInput messages
	// adds a collider if one has not been created yet.
	private void AddCollider() {
		// ensure this collider is of type box (calc dependent)
		if (!(collider is BoxCollider))
			DestroyImmediate(collider);
		
		// Non-box colliders were destroyed above, so only a BoxCollider can remain here.
		if (collider == null)
			gameObject.AddComponent(typeof(BoxCollider));
		
		// update dimensions of the box collider
		UpdateCollider();
	}
	
	
	public virtual void UpdateCollider() {
		
		if (!(collider is BoxCollider)) return;
		
		// Without a camera, the collider keeps its current size.
		if (renderCamera == null) return;
				
		BoxCollider col = (BoxCollider)collider;

		// find the center of the camera view, in world space,
		// and transform it to local panel space
		Vector3 coll_center = renderCamera.ViewportToWorldPoint(new Vector3(0.5f,0.5f, 0));
		coll_center.z = 0;
		coll_center = transform.InverseTransformPoint(coll_center);
		// set the z component to make the rendering overlay happen correctly
		coll_center.z = offsetZ;
		
		
		// set the size/center of the collider
		Vector3 coll_size;
		// The exact view size with no margin. orthoSize 5 and aspect 1.6 give 16 by 10.
		coll_size.x = renderCamera.orthographicSize*renderCamera.aspect*2f;
		coll_size.y = renderCamera.orthographicSize*2f;
		coll_size.z = 0f;
		
		col.center = coll_center;
		col.size = coll_size;
		
		// force the collider to be a trigger
		col.isTrigger = true;
	}
	
	
	void Update() {
		// Refits every frame, for example while the view size changes.
		if (continousUpdate) UpdateCollider();
	}
	
  // IUseCamera Interface
  public Camera RenderCamera {
    get {return renderCamera;}
    set {SetCamera(value);}	
  }
  public void SetCamera() { SetCamera(this.renderCamera); }
  public void SetCamera(Camera c) {
    // A null camera is ignored and the current one is kept.
    if (c == null) return;
    renderCamera = c;
    UpdateCollider();
  }
}
