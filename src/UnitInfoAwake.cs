/*
 * Gives iu the stat id CHA_Sniper_1, initializes it, then shows it in ui two seconds later.
 */
using UnityEngine;

public class UnitInfoAwake : MonoBehaviour {
	public UnitInfoNew ui;
	public IgUnit iu;
	public void Start () {
		iu.SetStatId("CHA_Sniper_1");

		iu.InitComponents();
		Invoke("fff",2f);
	}
	void fff(){
		ui.StandartShow(iu, false, "AP", null, true);
	}
}
