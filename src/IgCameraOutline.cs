using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Keeps the list of units whose outline the camera draws: units in the game that draw a contour.
/// The list is rebuilt when units move or leave the game.
/// </summary>
public class IgCameraOutline : IgSingletonMonoBehaviour<IgCameraOutline>
{
	private readonly List<IgUnit> outlined = new List<IgUnit>();
	private bool dirty = true;

	public void ForseUpdate()
	{
		dirty = true;
	}

	void LateUpdate()
	{
		if (!dirty)
		{
			return;
		}
		dirty = false;
		foreach (IgUnit unit in outlined)
		{
			if (unit != null)
			{
				unit.isOutlined = false;
			}
		}
		outlined.Clear();
		foreach (IgUnit unit in IgUnit.units)
		{
			if (unit != null && unit.drawContour)
			{
				unit.isOutlined = true;
				outlined.Add(unit);
			}
		}
	}
}
