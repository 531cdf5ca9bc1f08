// Stand-in for the Tenjin attribution SDK for Unity (BaseTenjin and its Android tracker): Init and
// events, printed through Debug.Log with the API key.
using UnityEngine;

public abstract class BaseTenjin : MonoBehaviour
{
    public string ApiKey { get; protected set; }
    public string SharedSecret { get; protected set; }

    public abstract void Init(string apiKey);
    public abstract void Init(string apiKey, string sharedSecret);
    public abstract void SendEvent(string eventName);
}

public class AndroidTenjin : BaseTenjin
{
    public override void Init(string apiKey)
    {
        ApiKey = apiKey;
        Debug.Log("Tenjin> init key " + apiKey);
    }

    public override void Init(string apiKey, string sharedSecret)
    {
        ApiKey = apiKey;
        SharedSecret = sharedSecret;
        Debug.Log("Tenjin> init key " + apiKey + " with shared secret");
    }

    public override void SendEvent(string eventName)
    {
        Debug.Log("Tenjin> event " + eventName + " key " + ApiKey);
    }
}
