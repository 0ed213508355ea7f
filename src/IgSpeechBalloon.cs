using System;
using UnityEngine;

/// <summary>
/// A speech balloon: a panel with a text and a frame sized around it.
/// </summary>
public class IgSpeechBalloon : MonoBehaviour
{
	// The same anchors as IgFrame, in the same order.
	public enum AnhcorMethod { UPPER_LEFT = 0, UPPER_RIGHT, BOTTOM_LEFT, BOTTOM_RIGHT, BOTTOM_CENTER, UPPER_CENTER, MIDDLE_LEFT, MIDDLE_RIGHT, MIDDLE_CENTER };

	[Serializable]
	public struct Parameters
	{
		public float ballonMaxWidth;
		public float ballonMinWidth;
		public float ballonMinHeight;
		// 0: no limit.
		public int ballonMaxNumberLines;
		public AnhcorMethod method;
		public Vector2 localPos;
	}

	public delegate void TransitionDelegate(UIPanelBase panel, EZTransition transition);

	public Parameters parameters;
	public SpriteText spriteText;
	public IgFrame frame;
	// Room between the text and the frame, on each side.
	public Vector2 margin = new Vector2(16f, 16f);

	UIPanel mPanel;
	TransitionDelegate tempTransition;

	public UIPanel panel
	{
		get
		{
			if (mPanel == null)
				mPanel = GetComponent<UIPanel>();
			return mPanel;
		}
	}

	public AnhcorMethod anchor
	{
		get { return parameters.method; }
		set
		{
			parameters.method = value;
			Layout();
		}
	}

	public string text
	{
		get { return spriteText != null ? spriteText.Text : string.Empty; }
		set
		{
			if (spriteText != null)
				spriteText.Text = value;
			Layout();
		}
	}

	public Vector2 size { get { return frame != null ? frame.size : Vector2.zero; } }

	public void SetText(string s)
	{
		text = s;
	}

	/// <summary>
	/// Places the balloon by its parameters and fits the frame to the text.
	/// </summary>
	void Layout()
	{
		transform.localPosition = new Vector3(parameters.localPos.x, parameters.localPos.y, transform.localPosition.z);
		if (frame == null)
			return;
		frame.anchor = (IgFrame.AnhcorMethod)parameters.method;
		float w = parameters.ballonMinWidth;
		float h = parameters.ballonMinHeight;
		if (spriteText != null)
		{
			if (parameters.ballonMaxWidth > 0)
				spriteText.maxWidth = parameters.ballonMaxWidth - margin.x * 2;
			w = Mathf.Max(w, spriteText.BottomRight.x - spriteText.TopLeft.x + margin.x * 2);
			h = Mathf.Max(h, spriteText.TopLeft.y - spriteText.BottomRight.y + margin.y * 2);
		}
		if (parameters.ballonMaxWidth > 0)
			w = Mathf.Min(w, parameters.ballonMaxWidth);
		frame.size = new Vector2(w, h);
	}

	public void BringIn()
	{
		Layout();
		panel.BringIn();
	}

	public void Dismiss()
	{
		panel.Dismiss();
	}

	/// <summary>
	/// done is called once the balloon is gone.
	/// </summary>
	public void Dismiss(Action done)
	{
		Action once = null;
		once = () =>
		{
			panel.onDismissed -= once;
			done();
		};
		panel.onDismissed += once;
		panel.Dismiss();
	}

	public void DismissImmediate()
	{
		panel.DismissImmediate();
	}

	/// <summary>
	/// del is called once, when the running transition ends.
	/// </summary>
	public void AddTempTransitionDelegate(TransitionDelegate del)
	{
		tempTransition += del;
		panel.onDismissed -= TransitionEnded;
		panel.onBroughtIn -= TransitionEnded;
		panel.onDismissed += TransitionEnded;
		panel.onBroughtIn += TransitionEnded;
	}

	void TransitionEnded()
	{
		panel.onDismissed -= TransitionEnded;
		panel.onBroughtIn -= TransitionEnded;
		TransitionDelegate del = tempTransition;
		tempTransition = null;
		if (del != null)
			del(panel, null);
	}

	// The centre and size of the frame, in the balloon's own space.
	public Vector2 GetMeshCenter()
	{
		if (frame == null)
			return Vector2.zero;
		Vector3 c = transform.InverseTransformPoint(frame.transform.position);
		return new Vector2(c.x, c.y);
	}

	public Vector2 GetMeshSize()
	{
		return size;
	}

	/// <summary>
	/// The text field of the balloon for the localization check, laid out as p gives.
	/// </summary>
	public IgLocalizationFieldInfo GetTagsField(string name, Parameters p, IgLocalizationFieldInfo.TagMode mode)
	{
		parameters = p;
		return new IgLocalizationFieldInfo(name, this, mode);
	}
}
