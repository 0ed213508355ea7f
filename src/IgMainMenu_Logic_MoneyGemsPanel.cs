/*
 * Shows the player's coin count on a panel. It subscribes to the profile's money changes: a
 * decrease refreshes the text at once, while an increase is deferred to LateUpdate. LateUpdate
 * waits while the chest storage state is RANDOM or OPENCONF or UIManager blocks input, retrying
 * each frame because the flag stays set. StandartShow and StandartHide bring the panel in and
 * dismiss it.
 */
using UnityEngine;

public class IgMainMenu_Logic_MoneyGemsPanel : IgSingletonMonoBehaviour<IgMainMenu_Logic_MoneyGemsPanel> {

	public SpriteText coins_count;
	public SpriteText gems_count;

	public SpriteText coins_panel_count;
	public IgGUIInputHelper btn_coins, btn_gems;

	public GameObject panel_coins;

	public UIPanel parentPanel;

	public bool isShow{ get; private set;}

	private bool wasStarted = false;

	public System.Action onCoinsShopClick = null;
	public System.Action onGemsShopClick = null;
	private bool needUpdateInfo = false;

	/// <summary>
	/// The guard matters because StandartShow may call Start before Unity does; the later engine
	/// call then returns early instead of subscribing twice.
	/// </summary>
	public void Start(){
		if (wasStarted)
			return;
		wasStarted = true;
		
		IgSingletonClassic<IgPlayerProfile>.instance.onChangeMoney += NeedUpdateInfo;
		
		btn_coins.ControlToSprite ();
		btn_gems.ControlToSprite ();
		// The coins button is placed on the gems button's position.
		btn_coins.gameObject.transform.localPosition = btn_gems.gameObject.transform.localPosition;

		IgGUIManager.SetEnableEZGUI (btn_gems.gameObject, false);

		IgGUIManager.SetEnableEZGUI (panel_coins, true);
		btn_coins.SetEnableEZGUI (false);

		// The panel starts hidden until StandartShow brings it in.
		parentPanel.DismissImmediate ();
	}

	/// <summary>
	/// The unsubscribe is skipped when the profile singleton no longer exists.
	/// </summary>
	public override void OnDestroy(){
		if (IgSingletonClassic<IgPlayerProfile>.isInstantiated)
			IgSingletonClassic<IgPlayerProfile>.instance.onChangeMoney -= NeedUpdateInfo;
		base.OnDestroy ();
	}

	void NeedUpdateInfo(int val, IgCurrency curr){
		if (val == 0)
			return;
		if (val < 0)
			UpdateInfo ();
		else
			needUpdateInfo = true;
	}

	void LateUpdate () {
		if (!needUpdateInfo)
			return;

		if (IgSingletonMonoBehaviour<IgChestStorageButton>.isInstantiated) {
			if (IgSingletonMonoBehaviour<IgChestStorageButton>.i.storage != null) {
				if (IgSingletonMonoBehaviour<IgChestStorageButton>.i.storage.currentChestState == IgChestStorage.ChestState.RANDOM
					|| IgSingletonMonoBehaviour<IgChestStorageButton>.i.storage.currentChestState == IgChestStorage.ChestState.OPENCONF)
					return;
			}
		}

		if (UIManager.IsInstantiated && UIManager.instance.blockInput)
			return;

		UpdateInfo ();
	}

	void UpdateInfo(){
		needUpdateInfo = false;
		// Large amounts are divided by 1000 and shown with " k", so 1000000 appears as "1000 k".
		if (IgSingletonClassic<IgPlayerProfile>.instance.money > 999999)
			coins_panel_count.Text = IgSingletonClassic<IgPlayerProfile>.instance.money / 1000 + " k";
		else
			coins_panel_count.Text = IgSingletonClassic<IgPlayerProfile>.instance.money.ToString();
	}

	void CheckTutorial(int m, IgCurrency val){
		if (IgGuideDialog.IsMoneyShopOpen ()) {
		}
	}

	public void StandartShow(){
		if (!wasStarted)
			Start ();
		isShow = true;
		UpdateInfo ();

		parentPanel.BringIn ();
	}

	public void StandartHide(){
		isShow = false;
		// Dismiss is called only while this object is active; isShow is cleared either way.
		if (gameObject.IsActiveSafe ())
			parentPanel.Dismiss ();
	}
}
