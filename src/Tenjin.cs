using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Caches one tracker per API key, or per key plus shared secret, so repeated lookups return the
/// same component.
/// </summary>
public static class Tenjin {

    private static Dictionary<string, BaseTenjin> _instances = new Dictionary<string, BaseTenjin>();

    public static BaseTenjin getInstance(string apiKey) {
        // Return first desposited instance if it for api key exists, else creates a new one for api key and returns it
        if (!_instances.ContainsKey(apiKey))
        {
            _instances.Add(apiKey, createTenjin(apiKey, null));
        }
        return _instances[apiKey];
    }

    public static BaseTenjin getInstance(string apiKey, string sharedSecret) {
        // Return first desposited instance if it for api key exists, else creates a new one for api key and returns it
        string key = apiKey + "." + sharedSecret;
        if (!_instances.ContainsKey(key))
        {
            _instances.Add(key, createTenjin(apiKey, sharedSecret));
        }
        return _instances[key];
    }

    private static BaseTenjin createTenjin(string apiKey, string sharedSecret) {
        // Create new gameobject for instance and prevent from deletion between scene switches
        GameObject tenjinObject = new GameObject("Tenjin");
        // The object is hidden, never saved, and survives scene loads, so a cached instance stays
        // usable after a scene change.
        tenjinObject.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(tenjinObject);

        // Add platform specific script to object and initialize it, depending on whether or not a shared secret is provided
        BaseTenjin tenjin = tenjinObject.AddComponent<AndroidTenjin>();
        if (sharedSecret != null)
        {
            tenjin.Init(apiKey, sharedSecret);
        } else
        {
            tenjin.Init(apiKey);
        }
        return tenjin;
    }

    public delegate void DeferredDeeplinkDelegate(Dictionary<string, string> deferredLinkData);
}
