using UnityEngine;

/// <summary>
/// Puts an icon of the icon atlases on a sprite: its material and its UV rectangle.
/// </summary>
public static class IgIconsTools
{
	public static void SetupIcon(SpriteRoot sprite, IgIconDesc desc)
	{
		Setup(sprite, desc, desc.material, false);
	}

	// The grey version, for what can't be used.
	public static void SetupGrayscaleIcon(SpriteRoot sprite, IgIconDesc desc)
	{
		Setup(sprite, desc, desc.grayscaleMaterial != null ? desc.grayscaleMaterial : desc.material, false);
	}

	// Mirrored left to right.
	public static void SetupIconHFlip(SpriteRoot sprite, IgIconDesc desc)
	{
		Setup(sprite, desc, desc.material, true);
	}

	static void Setup(SpriteRoot sprite, IgIconDesc desc, Material material, bool hflip)
	{
		if (sprite == null)
			return;
		if (material != null && sprite.renderer != null)
			sprite.renderer.sharedMaterial = material;
		Rect uv = desc.uv;
		if (hflip)
			uv = new Rect(uv.xMax, uv.y, -uv.width, uv.height);
		sprite.SetUVs(uv);
	}
}
