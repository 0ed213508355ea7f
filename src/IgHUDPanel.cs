using UnityEngine;

/// <summary>
/// Background of a skills panel: its sprite is as wide as the skill buttons it holds.
/// </summary>
public class IgHUDPanel : MonoBehaviour
{
	public SpriteRoot back;
	// Width of the empty panel, and what each button adds.
	public float baseWidth;
	public float itemWidth;

	public void UpdateMesh(int count)
	{
		back.SetSize(baseWidth + itemWidth * count, back.height);
	}
}
