// Stand-in for Unity IAP, part 2: the store's answers arrive on a later frame through a hidden
// object's coroutines; the store's catalogue; the one test hook that lets a purchase succeed.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public static class StoreStandIn
    {
        // The billing service's catalogue: the price in US dollars of each product id it sells.
        internal static readonly Dictionary<string, decimal> Catalogue = new Dictionary<string, decimal>
        {
            { "com.prinorix.emojicraft.weeklyvipsubscription", 4.99m },
            { "remove_ads", 5.99m },
        };

        // Stand-in only: set by a test so that the next InitiatePurchase succeeds; used once,
        // cleared on EngineHost.Reset.
        public static bool NextPurchaseSucceeds;

        static StoreTicker _ticker;
        static int _generation;

        static StoreStandIn()
        {
            EngineHost.Resetting += () =>
            {
                NextPurchaseSucceeds = false;
                _generation++;
            };
        }

        internal static void Later(Action action)
        {
            if (_ticker == null)
            {
                GameObject go = new GameObject("UnityIAPStandIn");
                go.hideFlags = HideFlags.HideAndDontSave;
                Object.DontDestroyOnLoad(go);
                _ticker = go.AddComponent<StoreTicker>();
            }
            _ticker.StartCoroutine(Run(_generation, action));
        }

        static IEnumerator Run(int generation, Action action)
        {
            yield return null;
            if (generation == _generation)
            {
                action();
            }
        }
    }

    class StoreTicker : MonoBehaviour
    {
    }
}
