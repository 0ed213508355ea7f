using System;
using UnityEngine;

/// <summary>
/// using (new TemporaryActivate(go)) { ... }: the object is active inside the block, then gets
/// its former state back.
/// </summary>
public class TemporaryActivate : IDisposable
{
	GameObject obj;
	bool wasActive;

	public TemporaryActivate(GameObject obj)
	{
		this.obj = obj;
		wasActive = Util.IsActiveSafe(obj);
		if (!wasActive)
			Util.SetActiveSafe(obj, true);
	}

	public void Dispose()
	{
		if (!wasActive)
			Util.SetActiveSafe(obj, false);
	}
}
