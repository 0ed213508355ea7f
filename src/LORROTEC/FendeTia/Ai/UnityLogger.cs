/*
 * Passes ILogger messages straight to Unity's console at log, warning and error levels.
 */
using LORROTEC.FendeTia.Ai.Services;
using UnityEngine;

namespace LORROTEC.FendeTia.Ai
{
    public class UnityLogger: ILogger
    {
        public UnityLogger()
        {
        }

        public void Debug(object message)
        {
            UnityEngine.Debug.Log(message);
        }

        public void Warn(object message)
        {
            UnityEngine.Debug.LogWarning(message);
        }

        public void Error(object message)
        {
            UnityEngine.Debug.LogError(message);
        }
    }
}
