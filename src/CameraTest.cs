/*
 * Camera scripting test: it records the starting camera state and runs two IgCamera.Script
 * sequences that look at three named characters with zoom, pitch and yaw steps, then starts
 * combat.
 */
using UnityEngine;
using System.Collections;

public class CameraTest : IgMissionScript
{
    /// <summary>
    /// Curve handed to IgCameraZoomFn in the second sequence.
    /// </summary>
    [DoNotSerialize] public AnimationCurve zoom1;

    //--------------------------------------------------------------------------
    public override IEnumerator OnMissionStart()
    {
        // GameObject.Find returns null when no active object has that name.
        GameObject char1 = GameObject.Find("CHA_Rose2");
        GameObject char2 = GameObject.Find("CHA_Rose1");
        GameObject char3 = GameObject.Find("CHA_Rose3");

        // Read before any scripted move, so the closing steps can return pitch and yaw to their
        // starting values.
        IgCamera.State oldstate = IgCamera.instance.state;
        print("Start: " + Time.time.ToString());

        yield return IgCamera.Script(
            new IgCameraLookAt(char1, 1.0f) & new IgCameraZoom(1.0f, 1.0f),
            new IgCameraPitch(1.0f, 1.0f),
            new IgCameraPitch(oldstate.pitch, 1.0f));

        print("Char 1");

        yield return new WaitForSeconds(2.0f);

        yield return IgCamera.Script(
            new IgCameraLookAt(char2, 2.0f) & new IgCameraThread(
                new IgCameraZoom(0.1f, 1.0f),
                new IgCameraZoom(1.0f, 1.0f)),
            new IgCameraWait(2.0f),
            new IgCameraLookAt(char3, 2.0f) & new IgCameraZoomFn(zoom1, 2.0f),
            new IgCameraYaw(1.0f, 1.0f) & new IgCameraPitch(-1.0f, 1.0f),
            new IgCameraYaw(oldstate.yaw, 1.0f) & new IgCameraPitch(oldstate.pitch, 1.0f));

        BrideRia.instance.StartCombat();
    }
}
