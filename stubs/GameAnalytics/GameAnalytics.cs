// Stand-in for the GameAnalytics SDK for Unity: design and progression events, printed through
// Debug.Log. The enums are the project's own (src/GameAnalyticsSDK).
using UnityEngine;

namespace GameAnalyticsSDK
{
    public static class GameAnalytics
    {
        public static void NewDesignEvent(string eventName)
        {
            Debug.Log("GA> design " + eventName);
        }

        public static void NewDesignEvent(string eventName, float eventValue)
        {
            Debug.Log("GA> design " + eventName + " value=" + eventValue);
        }

        public static void NewProgressionEvent(GAProgressionStatus progressionStatus, string progression01, string progression02)
        {
            Debug.Log("GA> progression " + progressionStatus + " " + progression01 + ":" + progression02);
        }
    }
}
