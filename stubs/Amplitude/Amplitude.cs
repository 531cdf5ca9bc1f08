// Stand-in for the Amplitude analytics SDK for Unity: the shared instance, events and revenue,
// printed through Debug.Log.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class Amplitude
{
    static Amplitude _instance;

    public static Amplitude Instance
    {
        get { return _instance ?? (_instance = new Amplitude()); }
    }

    public void logEvent(string eventName, IDictionary<string, object> eventProperties)
    {
        string props = eventProperties == null || eventProperties.Count == 0 ? "" : " {" + string.Join(", ", eventProperties.Select(p => p.Key + ": " + p.Value)) + "}";
        Debug.Log("Amplitude> event " + eventName + props);
    }

    public void logRevenue(double amount)
    {
        Debug.Log("Amplitude> revenue " + amount);
    }
}
