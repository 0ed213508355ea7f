/*
 * Displays an integer as a row of count armor sprites. The component's own PackedSprite is the
 * first, and Awake clones the rest, each placed by an EZScreenPlacement relative to the first at
 * offset × i. Setting value stores its absolute value, and the next Update redraws the sprites to
 * match.
 */
using UnityEngine;

[RequireComponent(typeof(PackedSprite))]
public class IgUnitInfoArmor : MonoBehaviour
{
	public int count = 5;
	public Vector3 offset = new Vector3(20, 10, 0.01f);

	private PackedSprite[] sprites;
	private int val;
	private bool needUpdate;
	
	void Awake () {
		IgMath.UpdateMax(ref count, 1);
		sprites = new PackedSprite[count];
		sprites[0] = GetComponent<PackedSprite>();
		for (int i = 1; i < count; i++) {
			sprites[i] = MakeSprite(sprites[0], offset * i);
		}
	}
	
	public bool visible {
		set {
			IgUtils.ForeachRecursively(gameObject, o => { if (o.renderer != null) o.renderer.enabled = value; });
		}
	}

	public bool isFloating {
		// True when this object carries no EZScreenPlacement.
		get { return GetComponent<EZScreenPlacement>() == null; }
	}

	public int value {
		set {
			// Negative and positive values show the same. For example, value -3 with count 5 shows
			// sprites 0–2 full and 3–4 empty.
			val = Mathf.Abs(value);
			needUpdate = true;
		}
	}

	void Update() {
		if (!needUpdate) {
			return;
		}
		needUpdate = false;
		for (int i = 0; i < sprites.Length; i++) {
			bool normFrag = (val > i);
			// normal sprites are animated as 2 frames: empty(show=false), full(show=true)
			if (sprites[i].animations.Length > 0 && sprites[i].animations[0].GetFrameCount() > 1) {
				var anim = sprites[i].animations[0];
				sprites[i].SetUVs(anim.GetFrame((normFrag) ? 1 : 0).uvs);
				sprites[i].SetRenderableRecursively(true);
			}
			// old sprites are static spritesheets
			else {
				sprites[i].SetRenderableRecursively(normFrag);
			}
			// Each refresh copies the first sprite's render camera onto the clones.
			if (i > 0) {
				sprites[i].SetCamera(sprites[0].RenderCamera);
			}
		}
	}

	private static PackedSprite MakeSprite(PackedSprite baseSprite, Vector3 offset) {
		var go = new GameObject
		{
			transform =
			{
				parent = baseSprite.transform,
				localPosition = new Vector3(0, 0, offset.z),
				localScale = Vector3.one,
				localRotation = Quaternion.identity,
			},
			layer = baseSprite.gameObject.layer,
		};
		var ps = (PackedSprite) go.AddComponent(baseSprite.GetType());
		ps.Copy(baseSprite);
		ps.SetMaterial(baseSprite.renderer.sharedMaterial);
		ps.RenderCamera = baseSprite.RenderCamera;

		var placement = go.AddComponent<EZScreenPlacement>();
		placement.ignoreZ = true;
		placement.relativeTo.horizontal = EZScreenPlacement.HORIZONTAL_ALIGN.OBJECT;
		placement.relativeTo.vertical = EZScreenPlacement.VERTICAL_ALIGN.OBJECT;
		placement.relativeObject = baseSprite.transform;
		placement.realScreenPos = offset;
		placement.SetCamera(baseSprite.RenderCamera);
		return ps;
	}
}
