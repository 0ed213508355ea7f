/* 
 * Scale Anim. set scale and in another function change his rate  
 * Move Anim. add position in queue, play first and remove him... 
 * You also can "partialy" overlap some animation with another type (like move and scale).
 * 
 */

using System.Collections.Generic;
using UnityEngine;

public class IgMainMenu_StandartGUIAnimations : MonoBehaviour {
	/// <summary>
	/// Duration, target scale and move endpoints of the current animation; these are overwritten
	/// each time a scale or move starts.
	/// </summary>
	private float scaletimeall = 1;
	private float scaleright = 1;
	private float movetimeall = 1;
	private Vector3 moveleft = Vector3.zero;
	private Vector3 moveright = Vector3.zero;

	private GameObject go;

	private float scaletime;
	private bool scaleflag = false;
	private float scaleleft;

	private float movetime;
	private bool moveflag = false;
	[System.Serializable]
	private class moveQueueItem{
		public Vector3 right;
		public float time;
		public moveQueueItem(){}
		public moveQueueItem(Vector3 r, float t){
			right = r;
			time = t;
		}
	}

	private Queue<moveQueueItem> moveQueue;

	
	/// <summary>
	/// Also true while moves wait in the queue, even if nothing is moving this frame.
	/// </summary>
	public bool isAnimated{ 
		get{ 
			return moveflag || scaleflag || moveQueue.Count > 0;
		}
	} 

	/// <summary>
	/// Stops the queue and the scale and resets scale to 1, but leaves the object wherever the
	/// current move had reached.
	/// </summary>
	public void StopAllAnimation(){
		moveQueue.Clear ();
		scaleflag = false;
		go.transform.localScale = new Vector3(1,1,1);
		moveflag = false;
	}

	/// <summary>
	/// Quadratic ease-in: with left 0, right 10, now 0.5 and max 1, it gives 0 + 10 × 0.25 = 2.5. A
	/// near-zero duration jumps straight to right.
	/// </summary>
	float LeftToRight(float left, float right, float now, float max){
		if (max <= 0.00001f)
			return right;
		return left + (right - left) * (now / max) * (now / max);
	}

	void Awake () {
		go = this.gameObject;
		moveQueue = new Queue<moveQueueItem> ();
	}

	/// <summary>
	/// Awake is called here if moveQueue is still null, covering use before Unity's Awake.
	/// </summary>
	void Update () {
		if (moveQueue == null)
			Awake ();
		if (scaleflag) {
			scaletime += Time.deltaTime;
			go.transform.localScale = new Vector3(LeftToRight(scaleleft, scaleright,scaletime,scaletimeall), LeftToRight(scaleleft, scaleright, scaletime, scaletimeall), 1);
			// Once time passes the duration, the scale snaps exactly to scaleright on all three
			// axes, while during the animation z stays 1.
			if(scaletime >= scaletimeall){
				go.transform.localScale = new Vector3(scaleright, scaleright, scaleright);
				scaleflag = false;
			}
		}

		// A queued move starts only when none is running, and from the current position, so moves
		// chain one after another.
		if (!moveflag && moveQueue.Count > 0) {
			moveQueueItem tmp = moveQueue.Dequeue();
			movetime = 0;
			movetimeall = tmp.time;
			moveleft = go.transform.localPosition;
			moveright = tmp.right;
			moveflag = true;
		}
		
		if (moveflag) {

			movetime += Time.deltaTime;
			go.transform.localPosition = new Vector3(LeftToRight(moveleft.x, moveright.x,movetime,movetimeall),LeftToRight(moveleft.y, moveright.y,movetime,movetimeall), LeftToRight(moveleft.z, moveright.z, movetime, movetimeall));
			if(movetime >= movetimeall){
				go.transform.localPosition = moveright;
				moveflag = false;
			}
		}
	}
	
	
	/// <summary>
	/// Replaces any running scale animation and applies the start scale at once.
	/// </summary>
	public void AnimationScale(float left, float right, float time){
		if (moveQueue == null)
			Awake ();
		go.transform.localScale = new Vector3(left,left, left);
		scaletime = 0;
		scaletimeall = time;
		scaleleft = left;
		scaleright = right;
		scaleflag = true;
	}

	/// <summary>
	/// The move is only queued; Update starts it when earlier moves finish.
	/// </summary>
	public void AnimationMove(Vector3 right, float time){
		if (moveQueue == null)
			Awake ();
		moveQueue.Enqueue (new moveQueueItem (right, time));
	}
}
