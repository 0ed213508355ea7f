// Part of the replacement for the sprite GUI toolkit (EZ GUI and its sprite core): the sprite
// classes. Nothing is drawn; a sprite keeps the size, colour, uvs and clipping set on it.
using System.Collections.Generic;
using UnityEngine;

public delegate void SpriteResizedDelegate(float newWidth, float newHeight, SpriteRoot sprite);

// A rectangle in 3D given by three corners: top-left, top-right, bottom-left.
public struct Rect3D
{
	Vector3 m_tl;
	Vector3 m_tr;
	Vector3 m_bl;

	public Rect3D(Vector3 tl, Vector3 tr, Vector3 bl)
	{
		m_tl = tl;
		m_tr = tr;
		m_bl = bl;
	}

	public Rect3D(Rect r)
	{
		m_tl = new Vector3(r.xMin, r.yMax, 0f);
		m_tr = new Vector3(r.xMax, r.yMax, 0f);
		m_bl = new Vector3(r.xMin, r.yMin, 0f);
	}

	public Vector3 topLeft { get { return m_tl; } }
	public Vector3 bottomRight { get { return m_tr + (m_bl - m_tl); } }

	public void FromPoints(Vector3 tl, Vector3 tr, Vector3 bl)
	{
		m_tl = tl;
		m_tr = tr;
		m_bl = bl;
	}

	// Moves the three corners by the matrix (position part included).
	public void MultFast(Matrix4x4 m)
	{
		m_tl = m.MultiplyPoint3x4(m_tl);
		m_tr = m.MultiplyPoint3x4(m_tr);
		m_bl = m.MultiplyPoint3x4(m_bl);
	}
}

public struct SPRITE_FRAME
{
	public Rect uvs;
}

[System.Serializable]
public class CSpriteFrame
{
	public Rect uvs;
}

// A named state of a sprite: its frames.
[System.Serializable]
public class TextureAnim
{
	public string name;
	public CSpriteFrame[] spriteFrames = new CSpriteFrame[0];
}

// A frame animation of a sprite.
public class UVAnimation
{
	public string name;
	public int index;
	public int loopCycles;
	public SPRITE_FRAME[] frames = new SPRITE_FRAME[0];

	public int GetFrameCount()
	{
		return frames.Length;
	}

	public SPRITE_FRAME GetFrame(int frame)
	{
		return frames[frame];
	}
}

public class SpriteRoot : MonoBehaviour, IUseCamera
{
	public float width;
	public float height;
	public Color color = Color.white;
	public Vector2 pixelDimensions;
	public Vector2 lowerLeftPixel;
	public Vector2 bleedCompensation;
	public Vector3 offset;
	public Camera renderCamera;
	public bool useAutoRenderCam;
	public bool ignoreClipping;
	public Material material;
	// Whether the sprite is shown; nothing is drawn either way.
	public bool visible = true;

	protected Rect uvRect = new Rect(0f, 0f, 1f, 1f);
	protected Vector2 pixelToUV = Vector2.one;
	protected Rect3D clippingRect;
	protected bool clipped;
	protected Rect clipRect;
	// How much of each edge is cut away (0..1), by Truncate*.
	protected float truncRight;
	protected float truncTop;
	protected float truncBottom;
	protected SpriteResizedDelegate resizedDelegate;

	public virtual void Start()
	{
		if (renderCamera == null && useAutoRenderCam)
			renderCamera = Camera.main;
		clipRect = new Rect(-width * 0.5f, -height * 0.5f, width, height);
	}

	public Camera RenderCamera
	{
		get { return renderCamera; }
		set { SetCamera(value); }
	}

	public void SetCamera()
	{
		SetCamera(renderCamera);
	}

	public virtual void SetCamera(Camera c)
	{
		renderCamera = c;
	}

	public virtual void SetSize(float w, float h)
	{
		width = w;
		height = h;
		if (!clipped)
			clipRect = new Rect(-w * 0.5f, -h * 0.5f, w, h);
		if (resizedDelegate != null)
			resizedDelegate(w, h, this);
	}

	// Sizes come from the texture in the toolkit; there is none here, so the set size stays.
	public virtual void CalcSize()
	{
	}

	public virtual void SetColor(Color c)
	{
		color = c;
	}

	public void SetOffset(Vector3 o)
	{
		offset = o;
	}

	public Vector3 TopLeft
	{
		get { return new Vector3(-width * 0.5f, height * 0.5f, 0f) + offset; }
	}

	public Vector3 BottomRight
	{
		get { return new Vector3(width * 0.5f, -height * 0.5f, 0f) + offset; }
	}

	public void SetUVs(Rect uv)
	{
		uvRect = uv;
	}

	public virtual void InitUVs()
	{
	}

	public virtual void UpdateUVs()
	{
	}

	public void SetMaterial(Material mat)
	{
		material = mat;
	}

	public void SetPixelToUV(int texWidth, int texHeight)
	{
		pixelToUV = new Vector2(1f / texWidth, 1f / texHeight);
	}

	public void SetPixelDimensions(Vector2 size)
	{
		pixelDimensions = size;
		uvRect = new Rect(uvRect.x, uvRect.y, size.x * pixelToUV.x, size.y * pixelToUV.y);
	}

	public void SetLowerLeftPixel(Vector2 lowerLeft)
	{
		lowerLeftPixel = lowerLeft;
		uvRect = new Rect(lowerLeft.x * pixelToUV.x, 1f - lowerLeft.y * pixelToUV.y, uvRect.width, uvRect.height);
	}

	public void SetBleedCompensation()
	{
		SetBleedCompensation(bleedCompensation);
	}

	public void SetBleedCompensation(Vector2 b)
	{
		bleedCompensation = b;
	}

	public void Setup(float w, float h, Vector2 lowerLeft, Vector2 pixelDims)
	{
		SetSize(w, h);
		lowerLeftPixel = lowerLeft;
		pixelDimensions = pixelDims;
	}

	public void Setup(float w, float h, Vector2 lowerLeft, Vector2 pixelDims, Material mat)
	{
		Setup(w, h, lowerLeft, pixelDims);
		material = mat;
	}

	public void TruncateRight(float pct)
	{
		truncRight = 1f - Mathf.Clamp01(pct);
	}

	public void TruncateTop(float pct)
	{
		truncTop = 1f - Mathf.Clamp01(pct);
	}

	public void TruncateBottom(float pct)
	{
		truncBottom = 1f - Mathf.Clamp01(pct);
	}

	public Rect3D ClippingRect
	{
		get { return clippingRect; }
		set
		{
			if (ignoreClipping)
				return;
			clippingRect = value;
			clipped = true;
			// The visible part in the sprite's own space: the sprite rect cut by the clipping rect.
			Matrix4x4 toLocal = transform.worldToLocalMatrix;
			Vector3 tl = toLocal.MultiplyPoint3x4(value.topLeft);
			Vector3 br = toLocal.MultiplyPoint3x4(value.bottomRight);
			float xMin = Mathf.Max(-width * 0.5f, Mathf.Min(tl.x, br.x));
			float xMax = Mathf.Min(width * 0.5f, Mathf.Max(tl.x, br.x));
			float yMin = Mathf.Max(-height * 0.5f, Mathf.Min(tl.y, br.y));
			float yMax = Mathf.Min(height * 0.5f, Mathf.Max(tl.y, br.y));
			clipRect = new Rect(xMin, yMin, Mathf.Max(0f, xMax - xMin), Mathf.Max(0f, yMax - yMin));
		}
	}

	// The part of the sprite left visible by its clipping rect, in its own space.
	public Rect ClipRect
	{
		get { return clipRect; }
	}

	public bool Clipped
	{
		get { return clipped; }
		set
		{
			if (value && !clipped)
				ClippingRect = clippingRect;
			else if (!value)
				Unclip();
		}
	}

	public void Unclip()
	{
		if (ignoreClipping)
			return;
		clipped = false;
		clipRect = new Rect(-width * 0.5f, -height * 0.5f, width, height);
	}

	public void AddSpriteResizedDelegate(SpriteResizedDelegate del)
	{
		resizedDelegate += del;
	}

	public virtual void Copy(SpriteRoot s)
	{
		width = s.width;
		height = s.height;
		color = s.color;
		pixelDimensions = s.pixelDimensions;
		lowerLeftPixel = s.lowerLeftPixel;
		bleedCompensation = s.bleedCompensation;
		offset = s.offset;
		renderCamera = s.renderCamera;
		uvRect = s.uvRect;
	}
}

public class SimpleSprite : SpriteRoot
{
}

public class SpriteBase : SpriteRoot
{
	public UVAnimation[] animations = new UVAnimation[0];
	protected UVAnimation curAnim;
	protected int curAnimIndex;

	public int CurAnimIndex
	{
		get { return curAnimIndex; }
	}

	public UVAnimation GetCurAnim()
	{
		return curAnim;
	}

	public UVAnimation GetAnim(string name)
	{
		for (int i = 0; i < animations.Length; i++)
		{
			if (animations[i] != null && animations[i].name == name)
				return animations[i];
		}
		return null;
	}

	public virtual void PlayAnim(int index)
	{
		if (index < 0 || index >= animations.Length)
			return;
		curAnimIndex = index;
		curAnim = animations[index];
		curAnim.index = index;
		if (curAnim.GetFrameCount() > 0)
			SetUVs(curAnim.GetFrame(0).uvs);
	}

	public virtual void PlayAnim(string name)
	{
		PlayAnim(System.Array.FindIndex(animations, a => a != null && a.name == name));
	}

	// Frames are not stepped here, so there is nothing to stop.
	public void StopAnim()
	{
	}
}

public class AutoSpriteBase : SpriteBase
{
	// The states of the sprite, one frame set each.
	public TextureAnim[] states = new TextureAnim[0];

	public TextureAnim[] States
	{
		get { return states; }
	}

	public int GetStateIndex(string stateName)
	{
		for (int i = 0; i < states.Length; i++)
		{
			if (states[i] != null && states[i].name == stateName)
				return i;
		}
		return -1;
	}

	public virtual void SetState(int index)
	{
		if (index < 0 || index >= states.Length)
			return;
		curAnimIndex = index;
		if (index < animations.Length)
			curAnim = animations[index];
		TextureAnim st = states[index];
		if (st != null && st.spriteFrames.Length > 0 && st.spriteFrames[0] != null)
			SetUVs(st.spriteFrames[0].uvs);
	}

	public void SetState(string stateName)
	{
		SetState(GetStateIndex(stateName));
	}
}

public class PackedSprite : AutoSpriteBase
{
}

public class Sprite : SpriteBase
{
}
