using System;
using UnityEngine;

/// <summary>
/// The icons of the game by name: where each lies in which atlas, and the class colours of the
/// character portraits.
/// </summary>
public class IgIconsManager : IgSingletonMonoBehaviour<IgIconsManager>
{
	[Serializable]
	public class Icon
	{
		public string name;
		public Rect uv;
	}

	[Serializable]
	public class Atlas
	{
		public Material material;
		public Material grayscaleMaterial;
		public Icon[] icons;
	}

	[Serializable]
	public class ClassColor
	{
		public IgUnit.Class clas;
		public Color color = Color.white;
	}

	public Atlas[] atlases;
	public ClassColor[] classColors;

	// Portrait colours of an empty slot and of a dead body.
	public Color Empty = Color.white;
	public Color CharacrerDeadBody = new Color(0.5f, 0.5f, 0.5f);

	public bool CheckIcon(string name)
	{
		IgIconDesc desc;
		return Find(name, out desc);
	}

	/// <summary>
	/// An unknown name gives an icon with no material.
	/// </summary>
	public IgIconDesc GetIcon(string name)
	{
		IgIconDesc desc;
		Find(name, out desc);
		return desc;
	}

	bool Find(string name, out IgIconDesc desc)
	{
		desc = new IgIconDesc();
		if (atlases == null || string.IsNullOrEmpty(name))
			return false;
		foreach (Atlas a in atlases)
		{
			if (a.icons == null)
				continue;
			foreach (Icon icon in a.icons)
			{
				if (icon.name == name)
				{
					desc.uv = icon.uv;
					desc.material = a.material;
					desc.grayscaleMaterial = a.grayscaleMaterial;
					return true;
				}
			}
		}
		return false;
	}

	public Color CharacterGradientColor(IgUnit.Class clas)
	{
		if (classColors != null)
		{
			foreach (ClassColor c in classColors)
			{
				if (c.clas == clas)
					return c.color;
			}
		}
		return Color.white;
	}
}
