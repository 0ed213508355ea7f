/*
 * Queues Google Analytics Measurement Protocol hits as WWWForm posts and sends them one at a time
 * from a pulse registered with IgApp. The constructor captures client details once, and
 * CreateCommonParameters stamps them onto every hit. StartSession must run before Event will queue
 * anything, and EndSession queues a closing hit and turns event queuing off again. EventBgn and
 * EventEnd time a token in milliseconds and report the result through Event. Process sends queued
 * forms in order, with at most one request in flight.
 */
#define ENABLE_LOG

using System;
using System.Text;
using System.Collections;
using System.Collections.Generic;


using UnityEngine;

class IgGoogleAnalytics : IgSingletonClassic<IgGoogleAnalytics>
{
    static readonly string googleURL = "http://www.google-analytics.com/collect";
    static readonly string profileId = "UA-XXXXXXXX-X";
    static readonly string applicationName = "Antisquad";
    string userAgent;
    string applicationVersion;
    string customerId;
    string screenResolution;
    string viewportSize;
    string userLanguage;

    /// <summary>
    /// Hits waiting to be sent; Process takes one only after the previous request has finished, so
    /// they go out in the order queued.
    /// </summary>
    readonly Queue<WWWForm> requestsQueue = new Queue<WWWForm>();
    /// <summary>
    /// Maps a timing token to the Time.time recorded by EventBgn.
    /// </summary>
    readonly Dictionary<string, float> beginEvents = new Dictionary<string, float>();

    /// <summary>
    /// The request currently in flight, or null when nothing is being sent.
    /// </summary>
    WWW request = null;
    bool startedSession = false;

    public IgGoogleAnalytics()
    {
        applicationVersion = IgApp.buildNumber;
        customerId = IgSteam.i.GetUserID().ToString();

        OperatingSystem os = Environment.OSVersion;
        userAgent = string.Format("Mozilla/5.0 ({0}; {1}; )", os.VersionString, os.Platform);

        if (string.IsNullOrEmpty(customerId))
        {
            // Random.Range with int arguments excludes the maximum, so the fallback id ends in a
            // number from 0 to 999999.
            customerId = "unknown-" + UnityEngine.Random.Range(0, 1000000);
        }

        screenResolution = Screen.width + "x" + Screen.height;
        viewportSize = Screen.currentResolution.width + "x" + Screen.currentResolution.height;
        userLanguage = Application.systemLanguage.ToString();

        // Hands Process to IgApp's pulse with a 0.1f argument, so the queue is drained without
        // this class being a component.
        IgSingletonMonoBehaviourAuto<IgApp>.i.AddPulse(Process, 0.1f);
    }

    WWWForm CreateCommonParameters()
    {
        WWWForm form = new WWWForm();
        form.AddField("v", 1);
        form.AddField("tid", profileId);
        form.AddField("an", applicationName);
        form.AddField("av", applicationVersion);
        form.AddField("cid", customerId);
        form.AddField("sr", screenResolution);
        form.AddField("vp", viewportSize);
        form.AddField("ul", userLanguage);

        return form;
    }

    public void Event(string category, string action, string label, Int32 value)
    {
        // Events raised outside a session are dropped silently, not queued for later.
        if (!startedSession)
        {
            return;
        }

        WWWForm form = CreateCommonParameters();
        form.AddField("t", "event");
        form.AddField("ec", category);
        form.AddField("el", label);
        form.AddField("ea", action);
        form.AddField("ev", value);

        requestsQueue.Enqueue(form);
    }

    public void EventBgn(string token)
    {
        // Beginning a token again replaces its earlier start time.
        if (beginEvents.ContainsKey(token))
        {
            beginEvents.Remove(token);
        }
        beginEvents.Add(token, Time.time);
    }

    public void EventEnd(string token)
    {
        float beginTime;
        int deltaTime = 0;

        // An unknown token still sends an event, with 0 ms; negative spans are clamped to 0.
        // Example: begin at 2.5 s and end at 3.75 s gives RoundToInt(1.25 * 1000) = 1250.
        if (beginEvents.TryGetValue(token, out beginTime))
        {
            beginEvents.Remove(token);
            deltaTime = Mathf.RoundToInt((Time.time - beginTime) * 1000);
            if (deltaTime < 0)
            {
                deltaTime = 0;
            }
        }
        Event("Timing", token, "end", deltaTime);
    }

    public void StartSession()
    {
        if (startedSession)
        {
            return;
        }

        WWWForm form = CreateCommonParameters();
        form.AddField("sc", "start");

        requestsQueue.Enqueue(form);
        startedSession = true;
    }

    public void EndSession()
    {
        if (!startedSession)
        {
            return;
        }

        WWWForm form = CreateCommonParameters();
        form.AddField("sc", "end");

        requestsQueue.Enqueue(form);
        startedSession = false;
    }


    void Process(float t)
    {
        // Waits for the in-flight request to finish and logs any error before the next hit can be
        // sent.
        if (request != null)
        {
            if (!request.isDone)
            {
                return;
            }

            if (!String.IsNullOrEmpty(request.error))
            {
                Debug.LogError("GoogleAnalytics - " + request.error);
            }
            request = null;
        }

        if (requestsQueue.Count == 0)
        {
            return;
        }

        // While offline, hits stay queued and are sent once the network is reachable again.
        if (Application.internetReachability == NetworkReachability.NotReachable)
        {
            return;
        }

        Hashtable headersTable = new Hashtable();
        headersTable["User-Agent"] = userAgent;
        request = new WWW(googleURL, requestsQueue.Dequeue().data, headersTable);
    }

    /// <summary>
    /// Returns false while offline even if hits are still queued, so callers waiting on it do not
    /// wait forever without a network.
    /// </summary>
    public bool IsProcessing()
    {
        bool hasMessages = requestsQueue.Count > 0 || request != null;
        bool internetIsReachable = Application.internetReachability != NetworkReachability.NotReachable;
        return  hasMessages && internetIsReachable;
    }

    //--------------------------------------------------------------------------------------------
    // replace ' with '1 and " with '2
    public static string ConvertStringToEvent(string s)
    {
        if (s == null)
        {
            return string.Empty;
        }

        // Quotes are escaped after apostrophes, so the apostrophe in '2 is not escaped again.
        // "a\"b" becomes "a'2b", whereas the reverse order would give "a'12b".
        // ConvertStringFromEvent undoes the two steps in the opposite order.
        return s.Replace("'", "'1").Replace("\"", "'2");
    }

    // replace '1 with ' and '2 with "
    public static string ConvertStringFromEvent(string s)
    {
        if (s == null)
        {
            return string.Empty;
        }

        return s.Replace("'2", "\"").Replace("'1", "'");
    }

    public static void Test()
    {
        string s = "id123";
        //1
        s = "id\"123"; //  id'2123
        //2
        s = "id'123"; // id'1123
        //3
        s = "id'1'2'3"; // id'11'12'13
        //4
        s = "id\"1\"2\"3"; // id'21'22'23
    }

    /// <summary>
    /// Reads the array as key/value pairs and writes them as "key"="value" joined by commas, e.g.
    /// ["Money","1","Item","0"] gives "Money"="1","Item"="0". A trailing unpaired element is
    /// ignored, and fewer than two elements give an empty string.
    /// </summary>
    public static string MakeLabel(string[] prms)
    {
        if (prms == null || prms.Length < 2)
        {
            return string.Empty;
        }

        StringBuilder sb = new StringBuilder();
        for (int i = 0; i + 1 < prms.Length; i += 2)
        {
            if (i != 0)
            {
                sb.Append(',');
            }

            // делаем строку типа:
            // "Money"="1"
            sb.Append('"');
            sb.Append(IgGoogleAnalytics.ConvertStringToEvent(prms[i]));
            sb.Append('"');
            sb.Append('=');
            sb.Append('"');
            sb.Append(IgGoogleAnalytics.ConvertStringToEvent(prms[i + 1]));
            sb.Append('"');
        }

        return sb.ToString();
    }
}
