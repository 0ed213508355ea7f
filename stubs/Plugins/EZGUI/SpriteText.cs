// Part of the replacement for the sprite GUI toolkit (EZ GUI and its sprite core): the text
// object. Nothing is drawn; it keeps its text, split into lines, with the colour tags taken out.
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

public class SpriteText : MonoBehaviour, IUseCamera
{
	public enum Alignment_Type
	{
		Left,
		Center,
		Right
	}

	public enum Anchor_Pos
	{
		Upper_Left,
		Upper_Center,
		Upper_Right,
		Middle_Left,
		Middle_Center,
		Middle_Right,
		Lower_Left,
		Lower_Center,
		Lower_Right
	}

	// Width of one character as a share of characterSize: there is no font, so text is measured as
	// if every character had this width.
	const float charWidth = 0.5f;

	public string text = "";
	public Color color = Color.white;
	public float characterSize = 1f;
	public float lineSpacing = 1.1f;
	public float maxWidth;
	public Alignment_Type alignment = Alignment_Type.Left;
	public Anchor_Pos anchor = Anchor_Pos.Upper_Left;
	public Vector3 offset;
	public Camera renderCamera;
	public bool useAutoRenderCam;
	public bool ignoreClipping;

	// The plain lines of the last text, and the colours of its tags with the plain-text offsets
	// where they stood.
	string[] lines = new string[0];
	public Color[] cols_r = new Color[0];
	public int[] colorInserts_r = new int[0];

	Rect3D clippingRect;
	float displayWidth;

	public virtual void Start()
	{
		if (renderCamera == null && useAutoRenderCam)
			renderCamera = Camera.main;
		Text = text;
	}

	public string Text
	{
		get { return text; }
		set
		{
			text = value == null ? "" : value;
			ProcessText();
		}
	}

	public string[] Lines
	{
		get { return lines; }
	}

	public Color Color
	{
		get { return color; }
		set { SetColor(value); }
	}

	public void SetColor(Color c)
	{
		color = c;
	}

	public void SetCharacterSize(float size)
	{
		characterSize = size;
		ProcessText();
	}

	public void SetAlignment(Alignment_Type a)
	{
		alignment = a;
	}

	public void SetAnchor(Anchor_Pos a)
	{
		anchor = a;
	}

	// Height of one line.
	public float LineSpan
	{
		get { return characterSize * lineSpacing; }
	}

	public float TotalHeight
	{
		get { return lines.Length * LineSpan; }
	}

	public Vector3 TopLeft
	{
		get { return new Vector3(AnchorX(), AnchorY(), 0f) + offset; }
	}

	public Vector3 BottomRight
	{
		get { return new Vector3(AnchorX() + displayWidth, AnchorY() - TotalHeight, 0f) + offset; }
	}

	float AnchorX()
	{
		switch (anchor)
		{
		case Anchor_Pos.Upper_Center:
		case Anchor_Pos.Middle_Center:
		case Anchor_Pos.Lower_Center:
			return -displayWidth * 0.5f;
		case Anchor_Pos.Upper_Right:
		case Anchor_Pos.Middle_Right:
		case Anchor_Pos.Lower_Right:
			return -displayWidth;
		}
		return 0f;
	}

	float AnchorY()
	{
		switch (anchor)
		{
		case Anchor_Pos.Middle_Left:
		case Anchor_Pos.Middle_Center:
		case Anchor_Pos.Middle_Right:
			return TotalHeight * 0.5f;
		case Anchor_Pos.Lower_Left:
		case Anchor_Pos.Lower_Center:
		case Anchor_Pos.Lower_Right:
			return TotalHeight;
		}
		return 0f;
	}

	public void CalcSize()
	{
		ProcessText();
	}

	public Rect3D ClippingRect
	{
		get { return clippingRect; }
		set
		{
			if (ignoreClipping)
				return;
			clippingRect = value;
		}
	}

	public void Unclip()
	{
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

	public void SetCamera(Camera c)
	{
		renderCamera = c;
	}

	// Takes the colour tags ("[#rrggbb]" or "[#rrggbbaa]") out of the text, then splits it into
	// lines at line breaks and, when maxWidth is set, wraps at the last space that fits.
	void ProcessText()
	{
		var plain = new StringBuilder();
		var cols = new List<Color>();
		var inserts = new List<int>();
		string s = text;
		int i = 0;
		while (i < s.Length)
		{
			if (s[i] == '[' && i + 1 < s.Length && s[i + 1] == '#')
			{
				int close = s.IndexOf(']', i);
				Color c;
				if (close > 0 && ParseColor(s.Substring(i + 2, close - i - 2), out c))
				{
					cols.Add(c);
					inserts.Add(plain.Length);
					i = close + 1;
					continue;
				}
			}
			plain.Append(s[i]);
			i++;
		}
		cols_r = cols.ToArray();
		colorInserts_r = inserts.ToArray();

		var result = new List<string>();
		float perChar = characterSize * charWidth;
		int maxChars = (maxWidth > 0f && perChar > 0f) ? Mathf.Max(1, (int)(maxWidth / perChar)) : int.MaxValue;
		foreach (string para in plain.ToString().Split('\n'))
		{
			string rest = para;
			while (rest.Length > maxChars)
			{
				int cut = rest.LastIndexOf(' ', maxChars);
				if (cut <= 0)
					cut = maxChars;
				result.Add(rest.Substring(0, cut));
				rest = rest.Substring(cut).TrimStart(' ');
			}
			result.Add(rest);
		}
		lines = result.ToArray();
		int longest = 0;
		foreach (string l in lines)
			longest = Mathf.Max(longest, l.Length);
		displayWidth = longest * perChar;
	}

	static bool ParseColor(string hex, out Color c)
	{
		c = Color.white;
		if (hex.Length != 6 && hex.Length != 8)
			return false;
		int v;
		if (!int.TryParse(hex.Substring(0, 6), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out v))
			return false;
		float a = 1f;
		if (hex.Length == 8)
		{
			int av;
			if (!int.TryParse(hex.Substring(6, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out av))
				return false;
			a = av / 255f;
		}
		c = new Color(((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f, a);
		return true;
	}
}
