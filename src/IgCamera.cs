/*
 * Drives one camera from a list of task threads, then keeps its target near a convex bound and
 * fades objects close to the lens. Each LateUpdate first queues clones of the idle tasks when no
 * thread is busy, then runs the threads, springs the target back toward the bound, eases the zoom
 * limit toward the value read from the height map, and pushes the clamped state to the camera.
 * While an exclusive thread lives, only it and the all-time thread run. Those two are tracked
 * through weak references, while the threads list holds the thread objects themselves. Awake must
 * run before ProcessCamera, because it builds the height-to-zoom curve.
 */
using UnityEngine;
using System.Collections.Generic;

[ExecuteInEditMode]
[RequireComponent(typeof(Camera))]
public class IgCamera : IgSingletonMonoBehaviour<IgCamera> {
	public bool outsideBounds { get; private set; }

	/// <summary>
	/// Threads run in insertion order, and ProcessThread drops each one once its state reaches
	/// Finished.
	/// </summary>
	private LinkedList<IgCameraThread> threads = new LinkedList<IgCameraThread>();
	/// <summary>
	/// A WeakReference built on null reports IsAlive false, which is how "no all-time thread" is
	/// stored. StopThreads skips this thread, IsIdle ignores it, and it still runs while an
	/// exclusive thread is active.
	/// </summary>
	private System.WeakReference allTimeThread = new System.WeakReference(null);
	/// <summary>
	/// These are templates that never run themselves: UpdateIdleThread runs clones of them whenever
	/// the camera is idle.
	/// </summary>
	private List<IgCameraTask> idleTasks = new List<IgCameraTask>();
	/// <summary>
	/// While this thread is alive and not finished, ProcessCamera skips every other thread except
	/// the all-time one, but leaves them in the list.
	/// </summary>
	private System.WeakReference exclusiveThread = new System.WeakReference(null);
	
	public IgCameraThread AddThread(params IgCameraTask[] tasks) {
		return AddThreadImpl(tasks);
	}

	/// <summary>
	/// The previous all-time thread is stopped first, so at most one is tracked at a time.
	/// </summary>
	public IgCameraThread AddAllTimeThread(IgCameraTask task) {
		RemoveAllTimeThread();
		IgCameraThread thread = AddThread(task);
		allTimeThread = new System.WeakReference(thread);
		return thread;
	} 
	
	public void RemoveAllTimeThread() {
		if (allTimeThread.IsAlive) {
			((IgCameraThread)allTimeThread.Target).Stop();
			allTimeThread = new System.WeakReference(null);
		}
	} 
	
	public void AddIdleTask(params IgCameraTask[] tasks) {
		foreach (IgCameraTask task in tasks) {
			idleTasks.Add(task);
		}
	}
	
	/// <summary>
	/// Removes a task from the idle templates and returns false if it was not there.
	/// </summary>
	public bool RemoveIdleThread(IgCameraTask ts) {
		return idleTasks.Remove(ts);
	}
	
	/// <summary>
	/// Stops the previous exclusive thread, so only the newest one limits which threads run.
	/// </summary>
	public IgCameraThread AddExclusiveThread(params IgCameraTask[] tasks) {
		if (exclusiveThread.IsAlive) {
			((IgCameraThread)exclusiveThread.Target).Stop();
		}
		IgCameraThread thread = AddThreadImpl(tasks);
		exclusiveThread = new System.WeakReference(thread);
		return thread;		
	}

	private IgCameraThread AddThreadImpl(IgCameraTask[] tasks) {
		IgCameraThread thread = new IgCameraThread();
		foreach (IgCameraTask task in tasks) {
			thread.Add(task);
		}
		thread.SetCamera(this);
		// Appending means a new thread runs after the existing ones within the same frame.
		threads.AddLast(thread);
		return thread;		
	}

	/// <summary>
	/// Returns this so calls can be chained; Script uses it that way.
	/// </summary>
	public IgCamera StopThreads() {
		foreach (IgCameraThread thread in threads) {
			if (allTimeThread.IsAlive && ((IgCameraThread)allTimeThread.Target) == thread) {
				continue;
			}
			thread.Stop();
		}
		return this;
	}
	
	/// <summary>
	/// Stops every running thread except the all-time one, then starts a single new thread with the
	/// given tasks.
	/// </summary>
	public static IgCameraThread Script(params IgCameraTask[] tasks) {
		IgCamera.instance.StopThreads();
		return IgCamera.instance.AddThread(tasks);			
	}
	
	/// <summary>
	/// A busy all-time thread does not count as activity, and an empty thread list counts as idle.
	/// </summary>
	public bool IsIdle() {
		foreach (IgCameraThread th in threads) {
			if (!th.IsIdle()) {
				if (!allTimeThread.IsAlive || ((IgCameraThread)allTimeThread.Target) != th) {
					return false;
				}
			}
		}
		return true;
	}

	public void SetBounds(IgConvexPolygon bounds) {
		this.bounds = bounds;
	}

	public void SetHeightMap(IgHeightMap hghMap) {
		heightMap = hghMap;
	}

	//API end
	
	private const float overBoundSpring = 100f;
	private const float overBoundDamper = 10f;
	
	[SaveGameSerialize]
	public struct State {
		public Vector3 target;
		public float zoom;
		public float yaw;
		public float pitch;
		public float zoomLimit;
		public Vector3 shift;			
	};
	
	[System.Serializable]
	public class CommonParams {
	    public float userZoom = 0.6f;		
	    public float farDistance = 40f;
	    public float farFOV = 20f;
	    public float farPitch = 60f;
	    public float nearDistance = 10f;
	    public float nearFOV = 30f;
	    public float nearPitch = 30f;
	    public float yaw = 150f;
		public float yawLimit = 30f;
	    public float overBounds = 3f;
		public float heightPrediction = 5f;
	    public float minHeight = 5f;
	    public float zoomLimitSpeed = 0.5f;
	    public float fadeDistance = 5f;
	    public float fadeTime = 1f;			
	}
	
	[System.Serializable]
	public class MotionParams {
		public float time = 0.5f;
		public AnimationCurve moveFn = AnimationCurve.EaseInOut(0,0,1,1);
		public AnimationCurve zoomFn = AnimationCurve.EaseInOut(0,0,1,1);
		public AnimationCurve pitchFn = AnimationCurve.EaseInOut(0,0,1,1);
		public AnimationCurve yawFn = AnimationCurve.EaseInOut(0,0,1,1);
	}
	
	[System.Serializable]
	public class FocusParams {
		public float marginLeft = 5;
		public float marginRight = 5;
		public float marginTop = 70;
		public float marginBottom = 5;
		
		/// <summary>
		/// Screen pixels start at the bottom, so marginTop is taken off the height. On a 1920x1080
		/// screen with the default margins this gives (5,5) to (1915,1010).
		/// </summary>
		public Rect area { get { 
			return Rect.MinMaxRect(marginLeft, marginBottom, IgCamera.i.camera.pixelWidth - marginRight, IgCamera.i.camera.pixelHeight - marginTop);
		} }		
	}
	
	[System.Serializable]
	public class UserControlParams {
		public float moveSpeed = 0.3f;
		public float keyMoveSpeed = 10f;
		public float zoomSpeed = 10f;
		public float panMaxSpeedFactor = 100f;		
		public float speedMoveDecelerate = 30f;
		public float speedMovePeriod = 0.5f;
	}	

	public CommonParams common;
	public MotionParams motion;
	public FocusParams focus;
	public UserControlParams userControl;
	public Shader fadeShader;	
	public bool debugDraw;
	public bool dragMode;
	
	[HideInInspector]
	public State state;
	[HideInInspector]
	public IgConvexPolygon bounds;	
	[HideInInspector]
	public IgHeightMap heightMap;
	[HideInInspector]
	private AnimationCurve heightToZoom;

	/// <summary>
	/// A null obj marks a free slot. time counts up toward fadeTime while the object is seen and
	/// back down once it is not.
	/// </summary>
	private struct FadeObject {
		public GameObject obj;
		public float time;
		public int frame;
		
		public Material oldMaterial;
		public Material replacedMaterial;		
	}		
	
	/// <summary>
	/// There are 128 fixed slots, and objects that arrive when every slot is taken are not faded.
	/// </summary>
	private FadeObject[] fadeObjects = new FadeObject[128];
	private int fadeLayer;

	private void LerpState(State s1, State s2, float t) {
		state.target = Vector3.Lerp(s1.target, s2.target, t);
		state.pitch = Mathf.Lerp(s1.pitch, s2.pitch, t);
		state.yaw = Mathf.Lerp(s1.yaw, s2.yaw, t);
		state.zoom = Mathf.Lerp(s1.zoom, s2.zoom, t);
	}
	
	/// <summary>
	/// For an object already tracked, only its frame stamp is refreshed. A new one gets a copy of
	/// its shared material using fadeShader, with the original kept for restoring. Children are
	/// visited even when the parent has no renderer.
	/// </summary>
	public void AddObjectToFade(GameObject go) {
		if (go.renderer != null) {
			int currentFrameIndex = Time.frameCount;			
			int idx = System.Array.FindIndex(fadeObjects, f => f.obj == go);
			if (idx != -1) {
				fadeObjects[idx].frame = currentFrameIndex;
			} else {
				idx = System.Array.FindIndex(fadeObjects, f => f.obj == null);
				if (idx != -1) {
					fadeObjects[idx].obj = go;
					fadeObjects[idx].oldMaterial = go.renderer.sharedMaterial;
					fadeObjects[idx].time = 0;
					fadeObjects[idx].frame = currentFrameIndex;																
					fadeObjects[idx].replacedMaterial = (Material)Instantiate(go.renderer.sharedMaterial);
					fadeObjects[idx].replacedMaterial.shader = fadeShader;
					go.renderer.sharedMaterial = fadeObjects[idx].replacedMaterial;
				}
			}				
		}
		for (int i = 0, e = go.transform.GetChildCount(); i != e; ++i) {
			AddObjectToFade(go.transform.GetChild(i).gameObject);
		}
	}

	/// <summary>
	/// Each slot moves between three buckets: 0 is unfaded (time 0), 1 is fading, and 2 is fully
	/// faded with the renderer off. For example, with fadeTime 1 and dt 0.1, an object seen for 10
	/// frames reaches 1 and is hidden. Once it stops being seen, it counts back down; at 0 its
	/// material is restored, the copy is destroyed and the slot is freed.
	/// </summary>
	private void FadeNearObjects() {
		int currentFrameIndex = Time.frameCount;
		float dt = Time.deltaTime;
		Collider[] colliders = Physics.OverlapSphere(camera.transform.position, common.fadeDistance);
		foreach (Collider col in colliders) {
			// LayerMask.NameToLayer returns -1 for an unknown layer name, which no collider can
			// match, so nothing is faded.
			if (col.gameObject.layer == fadeLayer) {
				AddObjectToFade(col.gameObject);
			}
		}
		Color tempColor = Color.white;
		for (int idx = 0; idx < fadeObjects.Length; ++idx) {
			if (fadeObjects[idx].obj == null) {
				continue;
			}
			int oldBucket = 1;
			if (fadeObjects[idx].time == 0) {
				oldBucket = 0;
			} else if (fadeObjects[idx].time >= common.fadeTime) {
				oldBucket = 2;
			}
			// The frame stamp equals the current frame only if the sphere test above touched the
			// object in this call.
			if (fadeObjects[idx].frame == currentFrameIndex) {
				fadeObjects[idx].time += dt;
			} else {
				fadeObjects[idx].time -= dt;
			}
			fadeObjects[idx].time = Mathf.Clamp(fadeObjects[idx].time, 0, common.fadeTime);
			int newBucket = 1;
			if (fadeObjects[idx].time == 0) {
				newBucket = 0;
			} else if (fadeObjects[idx].time >= common.fadeTime) {
				newBucket = 2;
			}
			// The renderer has to be visible again before the fade back in can show.
			if (oldBucket == 2 && newBucket != 2) {
				fadeObjects[idx].obj.renderer.enabled = true;
			}
			if (oldBucket != 0 && newBucket == 0) {
				if (fadeObjects[idx].replacedMaterial != null) {
					DestroyImmediate(fadeObjects[idx].replacedMaterial);
				}
				fadeObjects[idx].obj.renderer.sharedMaterial = fadeObjects[idx].oldMaterial;
				fadeObjects[idx].obj = null;
			}
			if (oldBucket != 2 && newBucket == 2) {
				fadeObjects[idx].obj.renderer.enabled = false;
			}
			if (newBucket == 1) {
				// For example, time 0.25 with fadeTime 1 gives alpha 0.75.
				tempColor.a = 1 - fadeObjects[idx].time / common.fadeTime;
				fadeObjects[idx].replacedMaterial.color = tempColor;
			}
		}			
	}
	
	/// <summary>
	/// If the base Awake returns false, setup stops here and the input events are never subscribed.
	/// </summary>
	override public bool Awake() {
		if (!base.Awake()) { return false; }
		
		fadeLayer = LayerMask.NameToLayer("fade");
		IgCameraUtils.CalcHeightToZoom(common, out heightToZoom);
				
		ResetState();
		UpdateCamera();
		outsideBounds = false;
		
		IgInput.instance.onTouchStart += OnPanStart;
		IgInput.instance.onTouchMove += OnPanMove;
		IgInput.instance.onTouchEnd += OnPanEnd;
		IgInput.instance.onScroll += OnScroll;
		return true;
	}

	public void ResetState() {
		state = IgCameraUtils.DefaultState(common);
	}
	
	/// <summary>
	/// Idle tasks are queued before ProcessCamera, so the new thread starts in this same frame.
	/// </summary>
	void LateUpdate () {
		if (idleTasks.Count > 0 && IsIdle()) {
			UpdateIdleThread();			
		}
		float dt = Time.deltaTime;
		ProcessCamera(dt, false);		
		FadeNearObjects();
	}

	/// <summary>
	/// Each template is cloned so it can run again the next time the camera goes idle.
	/// </summary>
	void UpdateIdleThread() {
		List<IgCameraTask> tasks = new List<IgCameraTask>();
		for (int i = 0; i < idleTasks.Count; i++) {
			tasks.Add(idleTasks[i].Clone());
		}
		AddThread(tasks.ToArray());
	}

	/// <summary>
	/// The three checks run one after another, so a thread can start, execute and be removed in a
	/// single call.
	/// </summary>
	void ProcessThread(IgCameraThread th, float dt) {
		if (th.state == IgCameraTask.State.Created) {
			th.Start();
		}
		if (th.state == IgCameraTask.State.Executing) {
			th.Execute(dt);
		}
		if (th.state == IgCameraTask.State.Finished) {
			threads.Remove(th);
		}
	}

	/// <summary>
	/// With toFinal set, the target snaps onto the bound and the zoom limit jumps straight to its
	/// goal instead of easing there.
	/// </summary>
	public void ProcessCamera(float dt, bool toFinal) {
		state.shift = Vector3.zero;
		// dragMode is cleared before the threads run, so only a thread that sets it this frame can
		// make it true for the spring test below.
		dragMode = false;

		//remove dead exclusive thread (if found)
		IgCameraThread excThread = null;
		if (exclusiveThread.IsAlive) {
			excThread = (IgCameraThread)exclusiveThread.Target;
			if (excThread.finished) {
				exclusiveThread = new System.WeakReference(null);
				excThread = null;
			}
		}

		//remove dead alltime thread (if found)
		IgCameraThread alwayThread = null;
		if (allTimeThread.IsAlive) {
			alwayThread = (IgCameraThread)allTimeThread.Target;
			if (alwayThread.finished) {
				allTimeThread = new System.WeakReference(null);
				alwayThread = null;
			}
		}

		//Process thread: if there is an exclusive thread, then pass only effect from alltime thread and exclusive one 
		for (var node = threads.First; node != null; ) {
			var th = node.Value;
			// The next node is read before ProcessThread runs, because that call may remove the
			// current node.
			node = node.Next;
			if (excThread != null) { 
				if (th != excThread && th != alwayThread) { continue; }
			}
			ProcessThread(th, dt);
		}
		Vector2 target2d = IgUtils.To2D(state.target);
		Vector2 overBoundShift = Vector3.zero;
		// Faster speeds decay more: at a speed of 5 and dt 0.02, the factor is 0.9.
		overBoundSpeed *= Mathf.Max(1 - dt * overBoundSpeed.magnitude, 0);
		// The reported point replaces an outside point in ClampInBounds; here it is the anchor the
		// target is pulled back toward.
		outsideBounds = bounds != null && bounds.IsPointOutside(target2d, out overBoundShift);
		if (outsideBounds) {
			Vector2 overBoundDelta = (target2d - overBoundShift);
			float overBoundDist = overBoundDelta.magnitude;
			overBoundDelta.Normalize();
			bool hasChanges = false;
			if (toFinal) {
				overBoundDist = 0;
				hasChanges = true;
			} else if (dt > 0 && common.overBounds > 0 && !dragMode) {
				// Acceleration points back toward the bound and grows with depth. With overBounds
				// 3, a distance of 1.5 and dt 0.02, the speed changes by 1 per second toward the
				// bound.
				overBoundSpeed -= overBoundDelta * (overBoundDist / common.overBounds * dt * overBoundSpring);
				overBoundDist += Vector2.Dot(overBoundSpeed, overBoundDelta) * dt;
				hasChanges = true;
			} else if (overBoundDist > common.overBounds) {
				overBoundDist = common.overBounds;
				hasChanges = true;
			}
			if (hasChanges) {
				overBoundDist = Mathf.Clamp(overBoundDist, 0, common.overBounds);
				state.target = IgUtils.To3D(overBoundShift + overBoundDelta * overBoundDist);
 			}	
		}
		float minHeight = IgCameraUtils.CalcMinHeight(common, state, heightMap); 
		float zoomLimit = heightToZoom.Evaluate(minHeight); 
		if (!toFinal) {
			//Smoothly adjust limit
			float diff = zoomLimit - state.zoomLimit;
			// Each frame moves by at most zoomLimitSpeed*dt. For example, from 0.5 toward 0.8 with
			// speed 0.5 and dt 0.1, it becomes 0.55.
			state.zoomLimit += Mathf.Min(common.zoomLimitSpeed * dt, Mathf.Abs(diff)) * Mathf.Sign(diff);
		} else {
			state.zoomLimit = zoomLimit;
		}
		UpdateCamera();
	}

	public Vector3 ClampInBounds(Vector3 pt) {
		Vector2 outPt;
		if (bounds != null && bounds.IsPointOutside(IgUtils.To2D(pt), out outPt)) {
			// Only the horizontal position is clamped; the height of pt is kept.
			pt = IgUtils.To3D(outPt, pt.y);
		}
		return pt;
	}

	public void UpdateCamera() {
		// The state is clamped before it is applied, so the camera never shows values outside the
		// clamp.
		IgCameraUtils.ClampState(ref state);
		IgCameraUtils.SetupCamera(this.camera, common, state); 
	}
	
	public void OnScroll(float amount) {
		// Input goes to every thread, including those paused by an exclusive thread.
		foreach (IgCameraThread th in threads) {
			th.OnZoom(amount);
		}
	}

	public void OnPanStart(Vector2 point) {
		foreach (IgCameraThread th in threads) {
			th.OnPanStart(point);
		}
	}

	public void OnPanMove(Vector2 point) {
		foreach (IgCameraThread th in threads) {
			th.OnPanMove(point);
		}
	}

	public void OnPanEnd(Vector2 point) {
		foreach (IgCameraThread th in threads) {
			th.OnPanEnd(point);
		}
	}
	
	/// <summary>
	/// Kept between frames so the spring carries its momentum from one frame to the next.
	/// </summary>
	private Vector2 overBoundSpeed = Vector3.zero;
};
