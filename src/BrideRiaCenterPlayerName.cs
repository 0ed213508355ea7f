/*
 * Keeps a SpriteText label showing the service's playerName. It refreshes on each enable and after
 * each authentication result, and unsubscribes on destroy only if the service instance still
 * exists.
 */
using UnityEngine;

public class BrideRiaCenterPlayerName : MonoBehaviour
{
	private SpriteText txt;

	private bool wasStarted;

	private IgSocialGameService getService
	{
		get
		{
			return IgSteam.i;
		}
	}

	private bool isServiceInstantiated
	{
		get
		{
			return IgSteam.isInstantiated;
		}
	}

	private void Start()
	{
		if (!wasStarted)
		{
			wasStarted = true;
			txt = base.gameObject.GetComponent<SpriteText>();
			getService.TryToAuthenticationCallback += UpdateName;
		}
	}

	private void OnEnable()
	{
		if (!wasStarted)
		{
			Start();
		}
		UpdateName(getService.loggedIn);
	}

	private void OnDestroy()
	{
		if (isServiceInstantiated)
		{
			getService.TryToAuthenticationCallback -= UpdateName;
		}
	}

	private void UpdateName(bool islogin)
	{
		// Skips the update when the object is inactive or the label is missing or disabled; the
		// next OnEnable refreshes it.
		if (Util.IsActiveSafe(base.gameObject) && txt != null && txt.enabled)
		{
			txt.Text = getService.playerName;
		}
	}
}
