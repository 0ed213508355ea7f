using UnityEngine;

/// <summary>
/// StoreKit Manager to handle in-App purchases behavior.
/// </summary>
public class IgStoreKitManager: IgSingletonMonoBehaviour<IgStoreKitManager>
{
	public GameObject storeKit;
	
	/// <summary>
	/// Initializes StoreKit. 
	/// </summary>
	/// <returns>Indicates whether initialization has been successfully executed</returns>
	public override bool Awake ()
	{
		// The base reports false, for example for an extra instance, and this stops here.
		if (!base.Awake())
		{
			return false;
		}

		// Reports failure even when the base call succeeds.
		return false;
	}
}
