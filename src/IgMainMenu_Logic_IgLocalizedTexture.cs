/*
 * Shows one prefab per language under parent. Awake calls StandartShow, which maps the
 * BrideRiaOptions language to an index into lt and replaces any copy spawned earlier with a fresh
 * child of parent. The first call also sets up pressing when isButton is set. A press on parent
 * then invokes methodToInvoke by name on scriptWithMethodToInvoke. StandartHide deactivates the
 * whole parent.
 */
using UnityEngine;

/// <summary>
/// Require parent GameObject includes PackedSprite.
/// In awake invoke StandartShow ( Show by language parameter synced with BrideRiaOptions class )
/// States via PackedSprte's controls. If its -1 nothing changes, if >= 0 is change to State with number
/// Parent surface for show and hide it, normaly needs BoxCollider for pressimg.
/// </summary>
public class IgMainMenu_Logic_IgLocalizedTexture : MonoBehaviour {
	public bool isButton = false;
	public int boxColliderX = 0, boxColliderY = 0;
	public GameObject parent;
	public MonoBehaviour scriptWithMethodToInvoke;
	public string methodToInvoke;

	[System.Serializable]
	public class Localized {
		public GameObject pr;
		[HideInInspector] public GameObject go;
		public int state = -1;
	}
	public Localized[] lt;

	/// <summary>
	/// Makes the collider and input setup in myAwake run once, even when StandartShow is called
	/// again.
	/// </summary>
	bool wasAwake = false;

	void Awake(){
		StandartShow();
	}

	/// <summary>
	/// The collider uses boxColliderX and boxColliderY only when both are positive; otherwise it
	/// takes its size from the first PackedSprite found under parent.
	/// </summary>
	void myAwake(){
		if(isButton)
		{
			BoxCollider bxcl = parent.AddComponent<BoxCollider>();
			IgInvisibleControl iic = parent.AddComponent<IgInvisibleControl>();
			if(boxColliderX > 0 && boxColliderY > 0)
				bxcl.size = new Vector3(boxColliderX, boxColliderY, 1);
			else
			{
				PackedSprite ps = parent.GetComponentInChildren<PackedSprite>();
				bxcl.size = new Vector3(ps.width, ps.height, 1);
			}
			iic.AddInputDelegate(OnInput);
		}
		wasAwake = true;
	}

	public void StandartShow(){
		Debug.Log("StandartShow");
		// A language that matches none of the three strings shows nothing, but myAwake still runs
		// below.
		if( IgSingletonClassic<BrideRiaOptions>.instance.language == "ENGLISH" ) Show(0); 
		if( IgSingletonClassic<BrideRiaOptions>.instance.language == "RUSSIAN" ) Show(1);
		if( IgSingletonClassic<BrideRiaOptions>.instance.language == "FRENCH" ) Show(2);
		if(!wasAwake) myAwake();
	}

	public void StandartHide(){
		Util.SetActiveRecursivelySafe(parent, false);
	}

	public void StandartBack(){

	}

	/// <summary>
	/// The guards leave the current child in place when the index, prefab or parent is missing;
	/// otherwise every earlier spawned copy is destroyed before the new one is added.
	/// </summary>
	void Show(int i){
		if(i >= lt.Length)
		{
			Debug.Log("i >= length"); return;
		}
		if(lt[i].pr == null)
		{ 
			Debug.Log("null prefab N: " + i); return; 
		}
		if(parent == null)
		{
			Debug.Log("parent == null"); return;
		}
		for(int j = 0; j < lt.Length; j++)
			if(lt[j].go != null) Destroy(lt[j].go);
		lt[i].go = Radical.AddChild(parent, lt[i].pr.transform);
		if(lt[i].state >= 0)
			lt[i].go.GetComponentInChildren<PackedSprite>().SetState(lt[i].state);
		// Reapplies parent's active state, so the new child matches a hidden or shown parent.
		Util.SetActiveRecursivelySafe(parent, Util.IsActiveSafe(parent));
	}

	/// <summary>
	/// Only PRESS events act; Invoke with delay 0 calls the named method by name.
	/// </summary>
	void OnInput(ref POINTER_INFO ptr){
		switch(ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.PRESS:{
			if(scriptWithMethodToInvoke != null)
				scriptWithMethodToInvoke.Invoke(methodToInvoke, 0);
			break;
					}
		}
	}

	public void ExampleInvoke(){
		Debug.Log("Example button");
	}
}
