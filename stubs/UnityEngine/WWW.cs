// Part of the stand-in for the Unity engine: WWW (file:// read at once, http(s) asked for real), WWWForm, AssetBundle.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class WWW : IDisposable
	{
		static readonly HttpClient client = new HttpClient();
		byte[] data;
		string errorText;
		Task request;

		public WWW(string url) : this(url, null, null)
		{
		}

		public WWW(string url, byte[] postData, Hashtable headers)
		{
			this.url = url;
			if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
			{
				string path = url.Substring(5);
				while (path.StartsWith("//"))
					path = path.Substring(1);
				if (File.Exists(path))
					data = File.ReadAllBytes(path);
				else
					errorText = "Couldn't open file " + path;
				return;
			}
			request = Ask(url, postData, headers);
		}

		async Task Ask(string url, byte[] postData, Hashtable headers)
		{
			try
			{
				HttpRequestMessage message = new HttpRequestMessage(postData != null ? HttpMethod.Post : HttpMethod.Get, url);
				if (postData != null)
					message.Content = new ByteArrayContent(postData);
				if (headers != null)
					foreach (DictionaryEntry h in headers)
						if (!message.Headers.TryAddWithoutValidation(h.Key.ToString(), h.Value.ToString()) && message.Content != null)
							message.Content.Headers.TryAddWithoutValidation(h.Key.ToString(), h.Value.ToString());
				HttpResponseMessage response = await client.SendAsync(message).ConfigureAwait(false);
				byte[] body = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
				if (!response.IsSuccessStatusCode)
					errorText = (int)response.StatusCode + " " + response.ReasonPhrase;
				data = body;
			}
			catch (Exception e)
			{
				errorText = e.Message;
			}
		}

		public static WWW LoadFromCacheOrDownload(string url, int version)
		{
			// The version is ignored and nothing is cached; Unity caches downloads by url and
			// version.
			return new WWW(url);
		}

		public string url { get; private set; }

		public bool isDone
		{
			get { return request == null || request.IsCompleted; }
		}

		public float progress
		{
			// Jumps from 0 to 1 when the request ends; Unity reports the fraction downloaded
			// meanwhile.
			get { return isDone ? 1f : 0f; }
		}

		public string error
		{
			get { return isDone ? errorText : null; }
		}

		public byte[] bytes
		{
			get { return isDone && data != null ? data : new byte[0]; }
		}

		public string text
		{
			get { return Encoding.UTF8.GetString(bytes); }
		}

		// No bundle format is read here: a download never holds a bundle.
		public AssetBundle assetBundle
		{
			get { return null; }
		}

		public void Dispose()
		{
		}
	}

	public class WWWForm
	{
		readonly List<string> fields = new List<string>();

		public void AddField(string fieldName, string value)
		{
			fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value ?? ""));
		}

		public void AddField(string fieldName, int i)
		{
			AddField(fieldName, i.ToString());
		}

		public byte[] data
		{
			get { return Encoding.UTF8.GetBytes(string.Join("&", fields)); }
		}
	}

	public class AssetBundle : Object
	{
		public bool Contains(string name)
		{
			// Always false here, and both Load overloads give null; Unity looks the name up in the
			// bundle.
			return false;
		}

		public Object Load(string name)
		{
			return null;
		}

		public Object Load(string name, Type type)
		{
			return null;
		}
	}
}
