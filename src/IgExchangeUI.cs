using UnityEngine;

public class IgExchangeUI : IgSingletonMonoBehaviour<IgExchangeUI> 
{
	/// <summary>
	///  Main pannel, includes all others
	/// </summary>
	public UIPanel parentPanel;

	/// <summary>
	/// All panels besides the main one
	/// </summary>
	public UIPanel[] otherElements;


	/// <summary>
	///  Scroll list for sprites that like buttons
	/// </summary>
	public UIScrollList scroll;


	/// <summary>
	/// Prefab button for our scroll list. TuterGardenTreasureButton
	/// </summary>
	public GameObject buttonPrefab;


	public IgGUIInputHelper backButton;
	public IgGUIInputHelper exchangeButton;

	public GameObject tSAPrefab;
	public GameObject scrollArrowsParent_1;


	/// <summary>
	/// The exchange screen destroys itself on creation, and returning false reports that Awake did
	/// not complete.
	/// </summary>
	public override bool Awake ()
	{
		Destroy(this.gameObject);
		return false;
	}
}
