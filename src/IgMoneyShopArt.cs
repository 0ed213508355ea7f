/*
 * Shows an array of panels one at a time. StandartShow brings in panel 0, then every four seconds
 * Update dismisses the current panel and AfterDismiss brings in the next, wrapping to 0 after the
 * last. StandartHide stops the cycle, and AfterBringIn dismisses any panel that finishes arriving
 * after the hide.
 */
using UnityEngine;

public class IgMoneyShopArt : MonoBehaviour
{
	private const float timeDeltaChange = 4f;
	
	public UIPanel[] panel;
	
	private bool wasStarted = false;
	private bool isShow = false;
	
	private int numberPanel;
	private float timeLastChange;
	private bool isShowPanel = false;
	
	public void Start ()
	{
		if (wasStarted)
			return;
		
		wasStarted = true;
		
		isShow = false;
		isShowPanel = false;
		
		for (int i = 0; i < panel.Length; i++) {
			panel[i].DismissImmediate();
		}
	}
	
	public void StandartShow()
	{
		Start ();
		
		isShow = true;
		isShowPanel = false;
		
		numberPanel = 0;
		timeLastChange = Time.time;
		// Removing before adding keeps a single subscription when shown repeatedly.
		panel[0].onBringIn -= AfterBringIn;
		panel[0].onBringIn += AfterBringIn;
		panel[0].BringIn();
	}
	
	void Update ()
	{
		if (isShow && timeLastChange + timeDeltaChange <= Time.time) {
			timeLastChange = Time.time;
			int curr = numberPanel;
			// With three panels the index runs 0, 1, 2, 0.
			numberPanel = ((numberPanel+1) < panel.Length) ? (numberPanel+1) : 0;
			panel[numberPanel].onBringIn -= AfterBringIn;
			panel[numberPanel].onBringIn += AfterBringIn;
			panel[curr].onDismissed -= AfterDismiss;
			panel[curr].onDismissed += AfterDismiss;
			panel[curr].Dismiss();
		}
	}
	
	public void StandartHide ()
	{
		isShow = false;
		if (isShowPanel) {
			panel[numberPanel].Dismiss();
		}
	}
	
	private void AfterDismiss()
	{
		if (isShow)
			panel[numberPanel].BringIn();
	}
	
	private void AfterBringIn()
	{
		isShowPanel = true;
		if (!isShow) {
			panel[numberPanel].Dismiss();
		}
	}
}
