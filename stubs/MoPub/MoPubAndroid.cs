// Stand-in for the MoPub Unity SDK's Android entry point (MoPubAndroid): a plain ad service. Units
// load on a later frame, a shown loaded unit completes then closes, a unit not loaded fails, banners
// load when created. Results reach MoPubManager's events through a hidden ticker object. Only a
// test may make a show fail, expire or be skipped (NextShowOutcome).
using System;
using System.Collections.Generic;
using UnityEngine;

public static class MoPubAndroid
{
    public enum ShowOutcome
    {
        Complete,
        Skip,
        Fail,
        Expire
    }

    /// <summary>Test hook: how the next show of a loaded unit ends; back to Complete after one use.</summary>
    public static ShowOutcome NextShowOutcome = ShowOutcome.Complete;

    const float BannerHeight = 50f;
    static bool _initialized, _consentGranted;
    static readonly HashSet<string> _loaded = new HashSet<string>(), _loading = new HashSet<string>(), _banners = new HashSet<string>();
    static readonly List<KeyValuePair<int, Action>> _pending = new List<KeyValuePair<int, Action>>();
    static MoPubTicker _ticker;

    static MoPubAndroid()
    {
        EngineHost.Resetting += () =>
        {
            _initialized = _consentGranted = false;
            _loaded.Clear();
            _loading.Clear();
            _banners.Clear();
            _pending.Clear();
            NextShowOutcome = ShowOutcome.Complete;
        };
    }

    public static bool IsSdkInitialized => _initialized;

    public static bool CanCollectPersonalInfo => _initialized;

    public static MoPubBase.Consent.Status CurrentConsentStatus => _consentGranted ? MoPubBase.Consent.Status.Consented : MoPubBase.Consent.Status.Unknown;

    public static bool ShouldShowConsentDialog => false;

    public static class PartnerApi
    {
        public static void GrantConsent()
        {
            Debug.Log("MoPub: GrantConsent");
            if (_consentGranted)
            {
                return;
            }
            _consentGranted = true;
            Post(1, () => MoPubManager.ConsentStatusChanged(CurrentConsentStatus, CanCollectPersonalInfo));
        }
    }

    public static void InitializeSdk(MoPubBase.SdkConfiguration config)
    {
        Debug.Log("MoPub: InitializeSdk " + config.AdUnitId + " networks " + string.Join(", ", config.NetworksToInit ?? new MoPubBase.RewardedNetwork[0]));
        // Like the SDK, an initialisation after the first (a scene's new ads manager) is answered too.
        Post(1, () =>
        {
            _initialized = true;
            MoPubManager.SdkInitialized();
        });
    }

    public static void LoadBannerPluginsForAdUnits(string[] adUnitIds)
    {
        Debug.Log("MoPub: LoadBannerPluginsForAdUnits " + string.Join(", ", adUnitIds));
    }

    public static void LoadInterstitialPluginsForAdUnits(string[] adUnitIds)
    {
        Debug.Log("MoPub: LoadInterstitialPluginsForAdUnits " + string.Join(", ", adUnitIds));
    }

    public static void LoadRewardedVideoPluginsForAdUnits(string[] adUnitIds)
    {
        Debug.Log("MoPub: LoadRewardedVideoPluginsForAdUnits " + string.Join(", ", adUnitIds));
    }

    public static void RequestRewardedVideo(string adUnitId)
    {
        Debug.Log("MoPub: RequestRewardedVideo " + adUnitId);
        Load(adUnitId, true);
    }

    // A query the game makes every frame, so it prints nothing.
    public static bool HasRewardedVideo(string adUnitId)
    {
        return _loaded.Contains(adUnitId);
    }

    public static void ShowRewardedVideo(string adUnitId)
    {
        Debug.Log("MoPub: ShowRewardedVideo " + adUnitId);
        Show(adUnitId);
    }

    public static void RequestInterstitialAd(string adUnitId)
    {
        Debug.Log("MoPub: RequestInterstitialAd " + adUnitId);
        Load(adUnitId, false);
    }

    public static void ShowInterstitialAd(string adUnitId)
    {
        Debug.Log("MoPub: ShowInterstitialAd " + adUnitId);
        Show(adUnitId);
    }

    public static void CreateBanner(string adUnitId, MoPubBase.AdPosition position)
    {
        Debug.Log("MoPub: CreateBanner " + adUnitId + " " + position);
        _banners.Add(adUnitId);
        Post(1, () =>
        {
            if (_banners.Contains(adUnitId))
            {
                MoPubManager.BannerLoaded(adUnitId, BannerHeight);
            }
        });
    }

    public static void DestroyBanner(string adUnitId)
    {
        Debug.Log("MoPub: DestroyBanner " + adUnitId);
        _banners.Remove(adUnitId);
    }

    static void Load(string adUnitId, bool rewarded)
    {
        // A unit already loaded or loading is not loaded twice.
        if (_loaded.Contains(adUnitId) || !_loading.Add(adUnitId))
        {
            return;
        }
        Post(1, () =>
        {
            _loading.Remove(adUnitId);
            _loaded.Add(adUnitId);
            if (rewarded)
            {
                MoPubManager.RewardsAvailable(adUnitId, new List<MoPubBase.Reward> { new MoPubBase.Reward { Label = "reward", Amount = 1 } });
            }
            MoPubManager.AdLoaded(adUnitId);
        });
    }

    static void Show(string adUnitId)
    {
        if (!_loaded.Remove(adUnitId))
        {
            Post(1, () => MoPubManager.AdFailed("No ad loaded for " + adUnitId, adUnitId));
            return;
        }
        ShowOutcome outcome = NextShowOutcome;
        NextShowOutcome = ShowOutcome.Complete;
        switch (outcome)
        {
            case ShowOutcome.Complete:
                Post(1, () => MoPubManager.AdComplete(adUnitId));
                Post(2, () => MoPubManager.AdDismissed(adUnitId));
                break;
            case ShowOutcome.Skip:
                Post(1, () => MoPubManager.AdDismissed(adUnitId));
                break;
            case ShowOutcome.Fail:
                Post(1, () => MoPubManager.AdFailed("The ad failed to play", adUnitId));
                break;
            default:
                Post(1, () => MoPubManager.AdExpired(adUnitId));
                break;
        }
    }

    /// <summary>Queues an event for the given number of frames later.</summary>
    static void Post(int frames, Action action)
    {
        _pending.Add(new KeyValuePair<int, Action>(Time.frameCount + frames, action));
        if (_ticker == null)
        {
            GameObject go = new GameObject("[MoPub]");
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _ticker = go.AddComponent<MoPubTicker>();
        }
    }

    /// <summary>Runs the events that are due in this frame.</summary>
    internal static void Deliver()
    {
        List<KeyValuePair<int, Action>> due = _pending.FindAll(p => p.Key <= Time.frameCount);
        _pending.RemoveAll(p => p.Key <= Time.frameCount);
        foreach (KeyValuePair<int, Action> p in due)
        {
            try
            {
                p.Value();
            }
            catch (Exception e)
            {
                Debug.LogError("MoPub: an event handler failed: " + e);
            }
        }
    }
}

/// <summary>The hidden object that delivers MoPub events on later frames.</summary>
internal class MoPubTicker : MonoBehaviour
{
    void Update()
    {
        MoPubAndroid.Deliver();
    }
}
