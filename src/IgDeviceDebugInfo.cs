/*
 * Counts frames in LateUpdate and, once per accumulated second, publishes the count as FPS,
 * whether or not the display is shown. Show and Hide set isShow and copy it into
 * BrideRiaOptions.showDebugDeviceInfo. Show also restarts the count.
 */
using UnityEngine;

public class IgDeviceDebugInfo : IgSingletonMonoBehaviourAuto<IgDeviceDebugInfo>
{
	int curFPS = 0;
	float time = 0;
	/// <summary>
	/// The rect uses the screen width at Awake and is not updated when the screen resizes.
	/// </summary>
	Rect drect;
	Color gcol = Color.red;

	public override bool Awake()
	{
		if (!base.Awake())
		{
			return false;
		}

		drect = new Rect(Screen.width / 2 - 100, 0, 200, 40);
		Util.DontDestroyOnLoad(gameObject);
		return true;
	}

	public bool isShow { get; private set; }

	public bool Switch()
	{
		if (isShow)
		{
			Hide();
		}
		else
		{
			Show();
		}

		return isShow;
	}

	public void Show()
	{
		isShow = true;
		curFPS = 0;
		time = 0;
		IgSingletonClassic<BrideRiaOptions>.instance.showDebugDeviceInfo = true;
	}

	public void Hide()
	{
		isShow = false;
		IgSingletonClassic<BrideRiaOptions>.instance.showDebugDeviceInfo = false;
	}

	public int FPS { get; private set; }

	void LateUpdate()
	{
		curFPS++;
		time += Time.deltaTime;

		if (time >= 1)
		{
			// Subtracting one second keeps the overshoot, so a time of 1.03 continues from 0.03.
			time --;
			FPS = curFPS;
			curFPS = 0;
		}
	}
}
