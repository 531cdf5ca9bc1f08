// Stand-in for the MoPub Unity SDK's shared types (MoPubBase) and its bundled MiniJSON namespace.
// Only the members this project uses.
namespace MoPubInternal.ThirdParty.MiniJSON
{
    /// <summary>
    /// The SDK's JSON helper. AdsManagerScript imports its namespace but calls nothing in it, so
    /// it is left empty.
    /// </summary>
    public static class Json
    {
    }
}

public static class MoPubBase
{
    public enum AdPosition
    {
        BottomCenter
    }

    public enum RewardedNetwork
    {
        AdColony,
        AdMob,
        Facebook,
        Unity,
        Vungle
    }

    public class SdkConfiguration
    {
        public string AdUnitId;
        public RewardedNetwork[] NetworksToInit;
    }

    public static class Consent
    {
        public enum Status
        {
            Unknown,
            Consented
        }
    }

    public class Reward
    {
        public string Label;
        public int Amount;
    }
}
