/*
 * Holds the shop's panel references and four static store error localization tags. On start it
 * dismisses the loading, parent and input-blocking panels at once and passes otherElements to
 * IgGUIManager.SetStatePanels with false and true.
 */
using UnityEngine;
using System;

public class IgMoneyShop : IgSingletonMonoBehaviour<IgMoneyShop>
{
	public readonly static IgLocalizationTag storeKitErrorItem = IgLocTag.STOREKIT_ERROR_ITEM;
	public readonly static IgLocalizationTag storeKitErrorPurchase = IgLocTag.STOREKIT_ERROR_PURCHASE;
	public readonly static IgLocalizationTag storeKitErrorBuy = IgLocTag.STOREKIT_ERROR_BUY;
	public readonly static IgLocalizationTag storeKitTitleMessage = IgLocTag.STOREKIT_TITLE_MESSAGE;

	public UIPanel parentPanel;
	public UIPanel[] otherElements;
	public UIScrollList scroll;
	public GameObject buttonPrefab;
	public IgGUIInputHelper backButton;
	public IgFullscreenPanel notClickPanel;
	public UIPanel LoadingPanel;
	public Action onClose;
	public GameObject tSAPrefab;
	public GameObject scrollArrowsParent_1;
	public GameObject scrollArrowsParent_2;
	private GameObject scrollArrows_1;
	private GameObject scrollArrows_2;

	public void Start ()
	{
		LoadingPanel.DismissImmediate();

		parentPanel.DismissImmediate();
		notClickPanel.DismissImmediate();
		IgGUIManager.SetStatePanels(otherElements, false, true);

	}

	public void Show ()
	{

	}


	public void Hide (bool call_on_close)
	{

	}
	
	public override bool Awake ()
	{
		// Destroys its own game object during Awake and reports false to the base singleton's
		// Awake.
		Destroy(gameObject);
		return false;
	}

}
