/*
 * Switches a SimpleSprite between two layouts. The small one uses smallSize, lowerLeftPixel, bleed
 * compensation and the renderer's material, with a unit-scale transform at the local origin. The
 * large one is 1024 by 1024 with no bleed, placed at offsetBig and scaled by the GUI manager.
 * Start applies the stored mode only while playing.
 */
using UnityEngine;

[ExecuteInEditMode]
public class IgSimpleSpriteResizer : MonoBehaviour 
{
    private SimpleSprite sprite = null;
    private MeshRenderer mrend = null;

    public Vector2 smallSize = new Vector2(880, 580);
    public Vector2 lowerLeftPixel = new Vector2(0, 100);
    public Vector2 bleedCompensation = new Vector2(72, 222);
    public Vector3 offsetBig = Vector3.zero;
    public bool ssRegim = true;
	
	void Awake()
    {
        sprite = gameObject.GetComponent<SimpleSprite>();
        mrend = gameObject.GetComponent<MeshRenderer>();
    }
	
	// Use this for initialization
	void Start()
    {
	    if (Application.isPlaying)
        {
            SetRegim(ssRegim);
 	    }
	}

    public void SetRegim(bool r)
    {
        ssRegim = r;
        // ssRegim is stored before these checks, so a call made without a sprite, renderer or
        // material still records the requested mode.
        if (sprite == null || mrend == null || mrend.material == null) return;

        if (ssRegim)
        {
            if (sprite.collider != null)
            {
                sprite.collider.enabled = true;
            }
            sprite.SetBleedCompensation(bleedCompensation);
            sprite.Setup(smallSize.x, smallSize.y, lowerLeftPixel, sprite.pixelDimensions, mrend.material);
            gameObject.transform.localPosition = Vector3.zero;
            gameObject.transform.localScale = new Vector3(1, 1, 1);
        }
        else
        {
            // The large layout turns the sprite's collider off, and the small layout turns it back
            // on.
            if (sprite.collider != null)
            {
                sprite.collider.enabled = false;
            }
            sprite.SetBleedCompensation(Vector2.zero);
            sprite.Setup(1024, 1024, Vector3.zero, sprite.pixelDimensions);
            gameObject.transform.localPosition = offsetBig;
            IgSingletonMonoBehaviour<IgGUIManager>.instance.SetSpriteScale(sprite);
        }
    }
}
