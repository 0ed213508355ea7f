/*
 * Plays a sprite-sheet animation by moving and scaling the material's main texture each frame.
 * Update picks the current cell from elapsed time and fps, then sets the texture offset and scale
 * to that cell. OnDestroy destroys the per-renderer material that `renderer.material` created.
 */
using UnityEngine;

public class AnimatedTextureExtendedUV : MonoBehaviour
{
	public int colCount = 4;
	public int rowCount = 4;
	public int rowNumber = 0; //Zero Indexed
	public int colNumber = 0; //Zero Indexed
	public int totalCells = 4;
	public int fps = 10;

	private Vector2 offset;

	void Update()
	{
		SetSpriteAnimation(colCount, rowCount, rowNumber, colNumber, totalCells, fps);
	}

	void SetSpriteAnimation(int colCount, int rowCount, int rowNumber, int colNumber, int totalCells, int fps)
	{
		int index = (int)(Time.time * fps);
		index = index % totalCells;

		float sizeX = 1.0f / colCount;
		float sizeY = 1.0f / rowCount;
		Vector2 size = new Vector2(sizeX, sizeY);

		int uIndex = index % colCount;
		int vIndex = index / colCount;

		float offsetX = (uIndex + colNumber) * size.x;
		// Rows are counted from the top of the texture, while UV origin is bottom-left. With 4x4
		// cells and fps 10, at time 0.75 the index is 7 % 4 = 3, which gives offset (0.75, 0.75):
		// the top row, rightmost cell.
		float offsetY = (1.0f - size.y) - (vIndex + rowNumber) * size.y;

		Vector2 offset = new Vector2(offsetX, offsetY);

		renderer.material.SetTextureOffset("_MainTex", offset);
		renderer.material.SetTextureScale("_MainTex", size);

	}

	void OnDestroy()
	{
		DestroyImmediate(renderer.material);
	}
}
