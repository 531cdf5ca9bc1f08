// Stand-in for the MoPub Unity SDK's event hub (MoPubManager): the events the game listens to,
// raised by the MoPubAndroid stand-in on later frames.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each internal method writes a "MoPub event:" line through Debug.Log and then raises the matching
/// event, which does nothing more when no handler is attached; a handler that throws reaches
/// MoPubAndroid.Deliver, which logs it and carries on.
/// </summary>
public static class MoPubManager
{
    public static event Action OnSdkInitializedEvent;
    public static event Action<MoPubBase.Consent.Status, bool> OnConsentStatusChangedEvent;
    public static event Action<string, float> OnBannerLoadedEvent;
    public static event Action<string, List<MoPubBase.Reward>> OnRewardsAvailableEvent;
    public static event Action<string> OnAdLoadedEvent;
    public static event Action<string, string> OnAdFailedEvent;
    public static event Action<string> OnAdDismissedEvent;
    public static event Action<string> OnAdExpiredEvent;
    public static event Action<string> OnAdCompleteEvent;

    internal static void SdkInitialized() => Raise("SdkInitialized", () => OnSdkInitializedEvent?.Invoke());

    internal static void ConsentStatusChanged(MoPubBase.Consent.Status status, bool canCollectPersonalInfo) => Raise("ConsentStatusChanged " + status + " " + canCollectPersonalInfo, () => OnConsentStatusChangedEvent?.Invoke(status, canCollectPersonalInfo));

    internal static void BannerLoaded(string adUnitId, float height) => Raise("BannerLoaded " + adUnitId + " " + height, () => OnBannerLoadedEvent?.Invoke(adUnitId, height));

    internal static void RewardsAvailable(string adUnitId, List<MoPubBase.Reward> rewards) => Raise("RewardsAvailable " + adUnitId + " " + rewards.Count, () => OnRewardsAvailableEvent?.Invoke(adUnitId, rewards));

    internal static void AdLoaded(string adUnitId) => Raise("AdLoaded " + adUnitId, () => OnAdLoadedEvent?.Invoke(adUnitId));

    internal static void AdFailed(string errorMessage, string adUnitId) => Raise("AdFailed " + adUnitId + " (" + errorMessage + ")", () => OnAdFailedEvent?.Invoke(errorMessage, adUnitId));

    internal static void AdDismissed(string adUnitId) => Raise("AdDismissed " + adUnitId, () => OnAdDismissedEvent?.Invoke(adUnitId));

    internal static void AdExpired(string adUnitId) => Raise("AdExpired " + adUnitId, () => OnAdExpiredEvent?.Invoke(adUnitId));

    internal static void AdComplete(string adUnitId) => Raise("AdComplete " + adUnitId, () => OnAdCompleteEvent?.Invoke(adUnitId));

    static void Raise(string text, Action invoke)
    {
        Debug.Log("MoPub event: " + text);
        invoke();
    }
}
