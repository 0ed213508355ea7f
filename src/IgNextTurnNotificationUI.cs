/*
 * Shows a turn notification panel and can wait to prompt the player to end their turn.
 * ShowNextTurnNotification localizes the message, aligns the background to the text and brings the
 * panel in unless disabled; Hide dismisses it. StartWaitForEndTurnNotification runs a coroutine
 * that waits for allies to run out of action points for endTurnNotificationDelay seconds, then
 * shows the end-turn message together with a tutorial prefab. Disable and Enable lock per caller
 * object and hide or restore the panel instantly, while visible keeps recording the wanted state.
 * A tap hides the panel and, after the end-turn prompt, starts the wait again.
 */
using System.Collections;
using UnityEngine;

public class IgNextTurnNotificationUI : MonoBehaviour 
{
	public UIPanel panel;
	public Sprite background;
	public SpriteText text;
	[LocalizationField("NextTurnNotificationText")]
	public IgLocalized textLocalized;

	public IgInvisibleControl control;

	/// <summary>
	/// Don't show notification if <c>player had been inactive in a while</c>
	/// and all other scary built-in conditions.
	/// </summary>
	public float endTurnNotificationDelay = 300.0f; // seconds

	//------------------------------------------------------

	/// <summary>
	/// Is any notification showing?
	/// </summary>
	private bool visible = false;
	/// <summary>
	/// Is waiting. Special internal case ("your turn")
	/// </summary>
	private bool waitingForEndTurn = false;
	private GameObject additionalPrefab = null;

	/// <summary>
	/// Is notification disabled?
	/// </summary>
	private readonly IgLocker disabled = new IgLocker();

	//------------------------------------------------------

	void Start () 
	{
		control.AddInputDelegate(OnInput);
		HidePanel();
	}

	public void Disable(object disabler)
	{
		disabled.Lock(disabler);
		if (visible && disabled)
		{
			panel.DismissImmediate();
			HidePanel();
		}
	}

	public void Enable(object disabler)
	{
		disabled.Unlock(disabler);
		if (visible && !disabled) 
		{
			ShowPanel();
			panel.BringInImmediate();
		}
	}

	public void ShowNextTurnNotification([LocalizationTag("NextTurnNotificationText")] IgLocalizationTag msg)
	{
		if (BrideRia.isTutorialMode)
			return;

		textLocalized.Localize(msg);
		
		Vector3 bgPosition = background.transform.localPosition;
		// Right-aligns the background to the text: with maxWidth 200 and text 120 wide, it starts
		// 80 units right of the text origin.
		bgPosition.x = text.transform.localPosition.x + text.maxWidth - TextWidth();
		background.transform.localPosition = bgPosition;
		
		StopWaitForEndTurnNotification();

		if (!visible && !disabled)
		{
			// Drops a HidePanel still queued by an earlier Hide, so that dismissal cannot hide the
			// panel being shown again.
			panel.onDismissed -= HidePanel;
			ShowPanel();
			panel.BringIn();
		}
		visible = true;
		waitingForEndTurn = false;
	}

	public void Hide()
	{
		if (visible && !disabled)
		{
			IgUtils.SafeDestroy(ref additionalPrefab);
			panel.onDismissed += HidePanel;
			panel.Dismiss();
		}
		visible = false;
		
		waitingForEndTurn = false;
	}
	
	private void StopWaitForEndTurnNotification()
	{
		// Unity stops a coroutine by name only when it was started by name, which is why
		// StartWaitForEndTurnNotification starts it that way.
		StopCoroutine("WaitForEndTurnNotification");
		IgUtils.SafeDestroy(ref additionalPrefab);
	}
	
	public void StartWaitForEndTurnNotification()
	{
		StopWaitForEndTurnNotification();
		StartCoroutine("WaitForEndTurnNotification");
	}

	private IEnumerator WaitForEndTurnNotification()
	{
		do
		{
			while (IgSingletonMonoBehaviour<IgCombat>.i.AllyHaveActionPoints())
			{
				yield return null;
			}
			
			// Counts down once per second while allies have no points left; because t >= 0
			// includes 0, a delay of 300 takes about 301 waits. While disabled the countdown never
			// ends it, and regained action points restart the outer wait.
			var t = endTurnNotificationDelay;
			while ((t >= 0.0f || disabled) && !IgSingletonMonoBehaviour<IgCombat>.i.AllyHaveActionPoints())
			{
				yield return new WaitForSeconds(1);
				t -= 1;
			}
		} while (IgSingletonMonoBehaviour<IgCombat>.i.AllyHaveActionPoints());
		
		if (IgSingletonMonoBehaviour<IgCombat>.i.IsControledByPlayer(IgSingletonMonoBehaviour<IgCombat>.i.side)
			&& !BrideRia.isTutorialMode
		    && !IgTutorialHacks.blockNextTurn)
		{
			ShowNextTurnNotification(IgLocTag.MESS_END_YOUR_TURN);			
			waitingForEndTurn = true;
			
			additionalPrefab = CreateAdditionalPrefab("Tutorial_04_2", IgSingletonMonoBehaviour<IgCombatUI>.i.TutorialRight);

		}
	}

	private void ShowPanel()
	{
		panel.gameObject.SetRenderableRecursively(true);
		if( additionalPrefab != null)
			additionalPrefab.SetRenderableRecursively(true);
	}

	private void HidePanel()
	{
		panel.gameObject.SetRenderableRecursively(false);
		if( additionalPrefab != null)
			additionalPrefab.SetRenderableRecursively(false);
	}
	
	private float TextWidth()
	{
		Matrix4x4 worldMatrix = Matrix4x4.TRS(text.transform.position, text.transform.rotation, Vector3.one);
		// The width uses TopLeft and BottomRight transformed with unit scale, so the scale of the
		// text transform is ignored.
		Vector3 left =  worldMatrix.MultiplyPoint3x4(text.TopLeft);
		return Mathf.Abs(worldMatrix.MultiplyPoint3x4(text.BottomRight).x - left.x);
	}

	private GameObject CreateAdditionalPrefab(string name, GameObject parentObject)
	{
		var bg = IgUtils.InstantiatePrefab("Prefabs/Tutorial/" + name, name);
		
		if( bg == null)
			return null;
		
		if( parentObject != null)
			Radical.SetParent(bg, parentObject);
		
		StartCoroutine(AnimationSequence(bg));
		
		return bg;
	}
	
	private IEnumerator AnimationSequence(GameObject go)
	{
		// Plays each clip only after the previous one stops, and ends early if the object is
		// destroyed.
		foreach( AnimationState anim in go.animation)
		{
			while(go != null && go.animation.isPlaying)
				yield return null;

			if (go == null)
				break;

			go.animation.Play(anim.name);
			
		}
	}
	
	private void OnInput(ref POINTER_INFO info)
	{
		switch(info.evt)
		{
		case POINTER_INFO.INPUT_EVENT.TAP:
			// Read before Hide, which clears waitingForEndTurn.
			bool wait = waitingForEndTurn;
			Hide();
			if (wait)
				StartWaitForEndTurnNotification();
			break;
		default:	// avoid warning
			break;
		}
	}


}
