/*
 * Runs one HTTP request per instance on HttpWebRequest's async API, and the constructor starts it
 * at once. A GET goes straight to ResponseCallback, while a POST first passes through
 * RequestCallback and WriteCallback. ReadCallback then reads 1024-byte chunks into responseResult
 * until a read returns zero. The callbacks run off the main thread, share state through volatile
 * fields and set finished on completion or failure. Wait, run as a coroutine, must end before
 * result, error, status or headers are read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using UnityEngine;

/// <summary>
/// Unity has too strange WWW.
/// http://msdn.microsoft.com/en-us/library/system.net.httpwebrequest.aspx
/// </summary>
public class IgWeb
{
	const float requestTimeout = 5;

	/// <summary>
	/// Shared by all instances and by the global validation callback, which may run on other
	/// threads, hence the lock. Hashes are only ever added.
	/// </summary>
	private static readonly List<string> pinnedCertificateHashes = new List<string>();

	private X509Certificate trustedCertificate = null;

	private HttpWebRequest request = null;
	private float timeoutTime;

	private volatile HttpWebResponse response;
	private volatile Stream postStream;
	private volatile Stream responseStream;
	private volatile bool finished = false;
	private volatile string errorMessage;
	private volatile List<byte> responseResult = new List<byte>();

	private byte[] bufferRead = new byte[1024];
	private byte[] bufferPost;

	public IgWeb(string url, byte[] postData, X509Certificate certificate, string ifModifiedSince)
	{
		errorCode = 0;
		responseHeaders = null;
		timeoutTime = Time.realtimeSinceStartup + requestTimeout;
		trustedCertificate = certificate;
		if (certificate != null)
		{
			string hash = certificate.GetCertHashString();
			lock (pinnedCertificateHashes)
			{
				if (!pinnedCertificateHashes.Contains(hash))
				{
					pinnedCertificateHashes.Add(hash);
				}
			}
		}

		// Assigns a process-wide callback, so certificate checks for all ServicePointManager-based
		// HTTPS requests in the app go through it.
		ServicePointManager.ServerCertificateValidationCallback = ServerCertificateValidationCallback;

		try
		{
			request = WebRequest.Create(url) as HttpWebRequest;
			request.CachePolicy = new System.Net.Cache.HttpRequestCachePolicy(System.Net.Cache.HttpRequestCacheLevel.NoCacheNoStore);
			if (postData != null && postData.Length > 0)
			{
				bufferPost = postData;
				request.Method = "POST";
				request.ContentType = "application/x-www-form-urlencoded";
				request.BeginGetRequestStream(RequestCallback, this);
			}
			else
			{
				if (!string.IsNullOrEmpty(ifModifiedSince))
				{
					try
					{
						// A date that fails to parse leaves the header unset, and the request
						// proceeds as a plain GET.
						request.IfModifiedSince = DateTime.Parse(ifModifiedSince);
					}
					catch { }// bad time, ignore
				}

				request.Method = "GET";
				request.Headers.Add(HttpRequestHeader.CacheControl, "no-cache");
				request.BeginGetResponse(ResponseCallback, this);
			}
		}
		catch (WebException e)
		{
			errorMessage = e.Message;
			finished = true;
		}
		catch (Exception e)
		{
			errorMessage = e.Message;
			finished = true;
		}
	}

	public static X509Certificate CreateCertificate(string data)
	{
		return new X509Certificate2(new ASCIIEncoding().GetBytes(data));
	}

	public string error { get { return errorMessage; } }
	public int errorCode { get; private set; }
	public string status { get; private set; }

	public string result
	{
		get
		{
			// Decodes as ASCII, so bytes above 127 become '?'; bytes suits binary data. Each read
			// copies the list.
			return responseResult != null ? Encoding.ASCII.GetString(responseResult.ToArray()) : null;
		}
	}

	public byte[] bytes
	{
		get
		{
			return responseResult != null ? responseResult.ToArray() : null;
		}
	}

	public WebHeaderCollection responseHeaders { get; private set; }

	public IEnumerator Wait()
	{
		while (!finished)
		{
			// Checked only between frames, so the effective limit is 5 seconds plus up to one
			// frame. It is counted from construction and includes any upload.
			if (Time.realtimeSinceStartup > timeoutTime)
			{
				errorMessage = "Timeout";
				request.Abort();
				break;
			}

			yield return null;
		}

		// When a certificate was given, a successful response must also come over a connection
		// whose certificate equals it; otherwise error becomes "Error certificate".
		if (error == null && trustedCertificate != null)
		{
			X509Certificate cert = request.ServicePoint.Certificate;
			if (cert == null || !request.ServicePoint.Certificate.Equals(trustedCertificate))
			{
				errorMessage = "Error certificate";
			}
		}

		if (postStream != null)
		{
			postStream.Close();
		}

		postStream = null;

		if (responseStream != null)
		{
			responseStream.Close();
		}

		responseStream = null;

		// Headers and status are kept only when a response was obtained. After an HTTP error they
		// stay null, and errorCode carries the status instead.
		if (response != null)
		{
			responseHeaders = response.Headers;
			status = response.StatusDescription;
			response.Close();
			response = null;
		}
	}

	private static void RequestCallback(IAsyncResult asyncResult)
	{
		IgWeb req = asyncResult.AsyncState as IgWeb;
		try
		{
			req.postStream = req.request.EndGetRequestStream(asyncResult);
			req.postStream.BeginWrite(req.bufferPost, 0, req.bufferPost.Length, WriteCallback, req);
		}
		catch (WebException e)
		{
			req.errorMessage = e.Message;
			req.finished = true;
		}
		catch (Exception e)
		{
			req.errorMessage = e.Message;
			req.finished = true;
		}
	}

	private static void WriteCallback(IAsyncResult asyncResult)
	{
		IgWeb req = asyncResult.AsyncState as IgWeb;
		try
		{
			req.postStream.EndWrite(asyncResult);
			// Closing the stream completes the body, and only then is the response requested.
			req.postStream.Close();
			req.postStream = null;
			req.request.BeginGetResponse(ResponseCallback, req);
		}
		catch (WebException e)
		{
			req.errorMessage = e.Message;
			req.finished = true;
		}
		catch (Exception e)
		{
			req.errorMessage = e.Message;
			req.finished = true;
		}
	}

	private static void ResponseCallback(IAsyncResult asyncResult)
	{
		IgWeb req = asyncResult.AsyncState as IgWeb;
		try
		{
			req.response = req.request.EndGetResponse(asyncResult) as HttpWebResponse;
			req.responseStream = req.response.GetResponseStream();
			req.responseStream.BeginRead(req.bufferRead, 0, req.bufferRead.Length, ReadCallback, req);
		}
		catch (WebException e)
		{
			req.errorMessage = e.Message;
			var response = e.Response as HttpWebResponse;
			if (response != null)
			{
				// An HTTP error such as 404 sets errorCode to 404. Failures without a response,
				// such as DNS errors, leave it at 0.
				req.errorCode = (int)response.StatusCode;
				response.Close();
			}

			req.finished = true;
		}
		catch (Exception e)
		{
			req.errorMessage = e.Message;
			req.finished = true;
		}
	}

	private static void ReadCallback(IAsyncResult asyncResult)
	{
		IgWeb req = asyncResult.AsyncState as IgWeb;
		try
		{
			int count = req.responseStream.EndRead(asyncResult);
			// A zero-byte read marks the end. An error mid-stream keeps the bytes read so far
			// alongside the message.
			if (count > 0)
			{
				for (int i = 0; i < count; i++)
				{
					req.responseResult.Add(req.bufferRead[i]);
				}

				req.responseStream.BeginRead(req.bufferRead, 0, req.bufferRead.Length, ReadCallback, req);
			}
			else
			{
				req.responseStream.Close();
				req.responseStream = null;
				req.finished = true;
			}
		}
		catch (WebException e)
		{
			req.errorMessage = e.Message;
			req.finished = true;
		}
		catch (Exception e)
		{
			req.errorMessage = e.Message;
			req.finished = true;
		}
	}

	/// <summary>
	/// Accepts a certificate that passes normal validation. Otherwise it accepts only one whose
	/// hash was pinned by any instance so far, such as a self-signed server certificate passed to
	/// an earlier constructor.
	/// </summary>
	private static bool ServerCertificateValidationCallback(System.Object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
	{
		if (sslPolicyErrors == System.Net.Security.SslPolicyErrors.None)
		{
			return true;
		}

		if (certificate == null)
		{
			return false;
		}

		string hash = certificate.GetCertHashString();
		lock (pinnedCertificateHashes)
		{
			return pinnedCertificateHashes.Contains(hash);
		}
	}
}
