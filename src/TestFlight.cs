/*
 * Test session hooks whose calls are kept only where ENABLE_TESTFLIGHT is defined. StartSession
 * reports whether an API key text asset exists without printing it, and PassCheckpoint logs
 * checkpoint names.
 */
using UnityEngine;
using System.Diagnostics;

public static class TestFlight
{
    public static readonly string ApiKeyAsset = "Data/TestFlightApiKey";

    //--------------------------------------------------------------------------
    [Conditional("ENABLE_TESTFLIGHT")]
    public static void StartSession()
    {
        // Logs only "missing" or "present", never the key text.
        UnityEngine.Debug.Log ("TestFlight API Key: " + (string.IsNullOrEmpty (ReadApiKey ()) ? "missing" : "present"));
    }

    //--------------------------------------------------------------------------
    [Conditional("ENABLE_TESTFLIGHT")]
    public static void PassCheckpoint(string dummy)
    {
        UnityEngine.Debug.Log ("TestFlight checkpoint \"" + dummy + "\"");
    }


    //--------------------------------------------------------------------------
    [Conditional("ENABLE_TESTFLIGHT")]
    public static void Log(string dummy)
    {
    }

    //--------------------------------------------------------------------------
    public static string ReadApiKey()
    {
        // Resources.Load returns null when no asset exists at that path, which gives an empty
        // string; otherwise surrounding whitespace is trimmed.
        TextAsset key = (TextAsset)Resources.Load (ApiKeyAsset);
        return (key != null) ? key.text.Trim () : string.Empty;
    }
}
