using System;
using UnityEngine;

#if ENABLE_LOG
using Log = IgDebug;
#endif

//! 画面がタップされるまで待つ
public class IgCameraWaitTapScreen : IgCameraTask
{
	bool tap;
	Action onTap;

	public IgCameraWaitTapScreen() { }

	public IgCameraWaitTapScreen(Action _onTap) : base()
	{
		onTap = _onTap;
	}

	public override void OnStart()
	{
		UIManager.instance.onMissUIHit += OnTap;
		IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack += OnTap;
	}

	public override void OnExecute(float dt)
	{
		if (IgSingletonMonoBehaviour<IgInput>.isInstantiated && IgSingletonMonoBehaviour<IgInput>.i.IsEnabled && Input.GetButtonDown("End Turn"))
		{
			tap = true;
		}

		if (tap)
		{
			Finish();

			if (onTap != null) onTap();
		}
	}

	public override void OnFinish()
	{
		UIManager.instance.onMissUIHit -= OnTap;
		IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= OnTap;
	}

	public override void OnCancel()
	{
		UIManager.instance.onMissUIHit -= OnTap;
		IgSingletonMonoBehaviour<IgGUIManager>.i.OnPressBack -= OnTap;
	}

	private void OnTap(POINTER_INFO ptr)
	{
		switch (ptr.evt)
		{
		case POINTER_INFO.INPUT_EVENT.RELEASE:
		case POINTER_INFO.INPUT_EVENT.TAP:
		case POINTER_INFO.INPUT_EVENT.DRAG:
			OnTap();
			break;
		}
	}

	private void OnTap()
	{
		tap = true;
	}
}
