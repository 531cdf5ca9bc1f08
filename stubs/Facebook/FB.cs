// Stand-in for the Facebook SDK for Unity (Facebook.Unity.FB): Init and the app events this
// project logs, printed through Debug.Log.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Facebook.Unity
{
    public static class FB
    {
        static FB()
        {
            EngineHost.Resetting += () => IsInitialized = false;
        }

        public static bool IsInitialized { get; private set; }

        public static void Init()
        {
            // Init completes at once here, with no app id or callback; the SDK initialises
            // asynchronously and throws on app events logged before FB.Init is called.
            IsInitialized = true;
            Debug.Log("FB> initialized");
        }

        public static void LogAppEvent(string logEvent, float? valueToSum = null, Dictionary<string, object> parameters = null)
        {
            if (Ready("LogAppEvent"))
            {
                Debug.Log("FB> event " + logEvent + (valueToSum.HasValue ? " value=" + valueToSum.Value : "") + Format(parameters));
            }
        }

        public static void LogPurchase(float logPurchase, string currency = null, Dictionary<string, object> parameters = null)
        {
            if (Ready("LogPurchase"))
            {
                Debug.Log("FB> purchase " + logPurchase + " " + (currency ?? "USD") + Format(parameters));
            }
        }

        static bool Ready(string call)
        {
            if (!IsInitialized)
            {
                Debug.LogWarning("FB> " + call + " before FB.Init: dropped");
            }
            return IsInitialized;
        }

        internal static string Format(Dictionary<string, object> parameters)
        {
            return parameters == null || parameters.Count == 0 ? "" : " {" + string.Join(", ", parameters.Select(p => p.Key + ": " + p.Value)) + "}";
        }
    }
}
