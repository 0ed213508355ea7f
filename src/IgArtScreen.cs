/*
 * Shows a full-screen art image loaded from "Art/" plus its name, sized to the render camera. Show
 * puts the texture on a per-instance material copy and brings the panel in. Hide dismisses the
 * panel and unloads the texture once dismissal finishes. The shown and dismissing flags let a Show
 * during dismissal cancel that unload.
 */
#define ENABLE_LOG

using UnityEngine;
using SF;

public class IgArtScreen : IgSingletonMonoBehaviour<IgArtScreen>, IUseCamera
{
	[SerializeField]
	private UIPanelBase		panel;

	[SerializeField]
	private SimpleSprite	artSprite = null;

	[SerializeField]
	private SimpleSprite	background = null;

	[SerializeField]
	private IgGUIInputHelper control = null;

	private bool			shown = false;

	private bool			dismissing = false;

	private Camera			renderCamera = null;

	private Material		materialClone = null;

	private Texture			artTexture = null;

	public bool isShown { get { return shown; } }

	public override bool Awake()
	{
		if (!base.Awake())
		{
			return false;
		}

		// Copying the material lets mainTexture change here without altering the shared asset.
		materialClone = new Material(artSprite.renderer.sharedMaterial);

		artSprite.renderer.sharedMaterial = materialClone;

		return true;
	}

	private void Start()
	{
		FindCamera();

		ResizeSprites();
	}

	public override void OnDestroy()
	{
		base.OnDestroy();

		UnloadTexture();

		if (materialClone != null)
		{
			UnityEngine.Object.DestroyImmediate(materialClone);

			materialClone = null;
		}
	}

	private void UnloadTexture()
	{
		if (artTexture == null)
		{
			return;
		}

		materialClone.mainTexture = null;

		IgSingletonClassic<IgResources>.i.Unload(artTexture);

		artTexture = null;
	}

	public void Show(string artName)
	{
		// Releases any earlier texture before loading the next.
		UnloadTexture();

		artTexture = IgSingletonClassic<IgResources>.i.Load("Art/" + artName) as Texture;

		if (artTexture == null)
		{
			Debug.LogWarning("Not found art texture " + artName);

			return;
		}

		materialClone.mainTexture = artTexture;

		ResizeSprites();

		// A second Show while visible only swaps the texture; the panel is brought in only when
		// hidden or dismissing.
		if (!shown || dismissing)
		{
			panel.BringIn();
		}

		dismissing = false;

		shown = true;
	}

	public void SetHideByClick()
	{
		control.Clicked = Hide;
	}

	public void Hide()
	{
		control.Clicked = null;

		if (shown)
		{
			dismissing = true;

			panel.Dismiss();

			panel.onDismissed += delegate
			{
				// A Show after this Hide clears dismissing, so the late callback keeps the new
				// texture loaded.
				if (!dismissing)
				{
					return;
				}

				dismissing = false;

				UnloadTexture();

				shown = false;
			};
		}
	}

	private void ResizeSprite(SimpleSprite sprite, float textureRatio, bool inner)
	{
		if (renderCamera == null)
		{
			return;
		}

		var texture = sprite.renderer.sharedMaterial.mainTexture;

		if (texture != null)
		{
			sprite.SetPixelToUV(texture.width, texture.height);

			sprite.SetPixelDimensions(new Vector2(texture.width, texture.height));

			sprite.SetLowerLeftPixel(new Vector2(0, texture.height));
		}

		float height = renderCamera.orthographicSize * 2;

		float width = renderCamera.orthographicSize * 2 * renderCamera.aspect;

		// Inner true fits the sprite inside the screen, false covers it. At aspect 2.0 the 16:9
		// art matches screen height; the square background at aspect 1.78 takes screen width for
		// both sides.
		if ((renderCamera.aspect >= textureRatio) == inner)
		{
			sprite.SetSize(height * textureRatio, height);
		}
		else
		{
			sprite.SetSize(width, width / textureRatio);
		}
	}

	private void ResizeSprites()
	{
		ResizeSprite(artSprite, 16.0f / 9.0f, true);

		ResizeSprite(background, 1.0f, false);
	}

	private void FindCamera()
	{
		if (renderCamera == null)
		{
			// Prefers a camera held by another IUseCamera component on this object, then falls
			// back to UIManager.
			foreach (UnityEngine.Component com in GetComponents(typeof(IUseCamera)))
			{
				var use = com as IUseCamera;

				if (use != this && use.RenderCamera != null)
				{
					renderCamera = use.RenderCamera;

					break;
				}
			}
		}

		if (renderCamera == null)
		{
			renderCamera = UIManager.FindCamera(gameObject, Camera.mainCamera);
		}
	}

	public Camera RenderCamera
	{
		get { return renderCamera; }

		set { SetCamera(value); }
	}

	public void UpdateCamera()
	{
		SetCamera(renderCamera);
	}

	public void SetCamera()
	{
		SetCamera(renderCamera);
	}

	public void SetCamera(Camera c)
	{
		// A null camera leaves the current one in place.
		if (c == null)
		{
			return;
		}

		renderCamera = c;

		ResizeSprites();
	}
}
