/*
 * Queues social posts and sends them one at a time through an IgSocial, driven by repeated Process
 * calls and spaced by real time. Process sends the head message as a picture or text post and
 * blocks further sends until OnSendResult runs. A failure keeps the message and retries after 60
 * seconds; success removes it and waits 300 seconds.
 */
using UnityEngine;
using System.Collections.Generic;

public class IgSocialMessagesQueue
{
	const float timeNextTry = 60f;
	const float timeNextMessage = 300f;

	public class UnpostedMessage
	{
		public bool linkToSite;
		public string userText;
		public string mainText;
		public byte[] picture;
		public string link;
	}

	bool inProcess = false;
	readonly List<UnpostedMessage> messagesToPost = new List<UnpostedMessage>();
	float timeToTry = -1;

	public void Add(bool linkToSite, string userText, string mainText, byte[] picture, string link)
	{
		// Only the first message added to an empty queue sets the delay, so adding more messages
		// never postpones a try that is already pending.
		if (messagesToPost.Count == 0)
			timeToTry = Time.realtimeSinceStartup + timeNextTry;

		messagesToPost.Add(new UnpostedMessage
		{
			linkToSite = linkToSite,
			userText = userText,
			mainText = mainText,
			picture = picture,
			link = link,
		});
	}

	public void Clear()
	{
		messagesToPost.Clear();
	}

	public void Process(IgSocial social)
	{
		if (inProcess)
			return;

		if (messagesToPost.Count == 0)
			return;

		if (Time.realtimeSinceStartup < timeToTry)
			return;

		inProcess = true;
		var post = messagesToPost[0];

		if (post.picture != null)
		{
			social.PostPicture(post.linkToSite, post.picture, post.userText, post.mainText, false, (result) =>
			{
				OnSendResult(result, post);
			});
		}
		else
		{
			social.PostText(post.linkToSite, post.userText, post.mainText, post.link, false, (result) =>
			{
				OnSendResult(result, post);
			});
		}
	}

	void OnSendResult(bool result, UnpostedMessage post)
	{
		inProcess = false;

		if (result == false)
		{
			timeToTry = Time.realtimeSinceStartup + timeNextTry;
			return;
		}

		messagesToPost.Remove(post);
		timeToTry = Time.realtimeSinceStartup + timeNextMessage;
	}
}
