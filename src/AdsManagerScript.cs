/*
 * Runs the ad lifecycle for banners, interstitials and rewarded videos through the MoPub Android
 * bridge. initMopub arms the interstitial cool-down, builds the placement-to-unit maps from
 * ConfigManager and initializes the SDK. The SDK's initialized event leads to StartMopub, which
 * loads network plugins, requests every distinct unit and may create the banner. Each Show call
 * stores one in-flight ad (callback, placement, unit). The MoPub event handlers resolve that ad,
 * clear it and then request a fresh ad for the unit. A pause counter lets nested callers hide the
 * banner, and a timestamp throttles interstitials.
 */
using System;
using System.Collections.Generic;
using MoPubInternal.ThirdParty.MiniJSON;

using Opencoding.CommandHandlerSystem;
using Opencoding.Commons;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using Assets;

/// <summary>
/// Awake publishes the object as Instance, so if several are awakened, the last one wins.
/// </summary>
public class AdsManagerScript : MonoBehaviour
{
    public AdsManagerScript()
    {
    }

    public GameObject AdErrorPopup;
    public Text AdErrorMessage;
    /// <summary>
    /// Only AdComplete passes true. Every failure, skip, expiry, cool-down refusal or unknown
    /// placement reports false, either at once or when the error popup's OK button is tapped.
    /// </summary>
    public delegate void AdCompleteCallback(bool success);

    /// <summary>
    /// Consent snapshot, refreshed by SdkInitialized and ConsentStatusChanged.
    /// </summary>
    private bool _canCollectPersonalInfo;

    /// <summary>
    /// Maps a placement name such as "starRewarded" to an ad unit id. Several placements can share
    /// one unit, so code that requests, loads or logs units goes through UniqueValues.
    /// </summary>
    public Dictionary<string, string> AdUnitsRewarded = new Dictionary<string, string>();
    public Dictionary<string, string> AdUnitsInterstitial = new Dictionary<string, string>();
    public Dictionary<string, string> AdUnitsBanner = new Dictionary<string, string>();

    private MoPubBase.Consent.Status _currentConsentStatus;
    private bool _shouldShowConsentDialog;
    private static AdsManagerScript _instance;
    /// <summary>
    /// Reward list per ad unit, replaced on each rewards-available event.
    /// </summary>
    private readonly Dictionary<string, List<MoPubBase.Reward>> _adUnitToRewardsMapping = new Dictionary<string, List<MoPubBase.Reward>>();
    /// <summary>
    /// Reference time for the interstitial cool-down. ResetInterstitialCoolDown(true) can place it
    /// in the past so the first interstitial comes sooner.
    /// </summary>
    private DateTime _lastAdSeen = DateTime.Now;

    public static AdsManagerScript Instance
    {
        get { return _instance; }
    }

    /// <summary>
    /// Nesting depth of PauseBanner calls. The banner is only created while this is zero.
    /// </summary>
    private int _bannerPauseCpt = 0;
    /// <summary>
    /// Time of the last request per unit. IsRewardedAdAvailable uses it to re-request a rewarded
    /// unit that is still unfilled two minutes later.
    /// </summary>
    private Dictionary<string, DateTime> _unitsRequestTime = new Dictionary<string, DateTime>();

    /// <summary>
    /// Callback held while the error popup is open, invoked by ErrorPopupOkButton.
    /// </summary>
    private AdCompleteCallback _errorCallback;
    /// <summary>
    /// One ad is in flight at a time: a second Show call overwrites these three fields. The event
    /// handlers use _currentAdUnit to decide whether a callback is owed.
    /// </summary>
    private AdCompleteCallback _currentAdCallback;
    private string _currentAdPlacement;
    private string _currentAdUnit;
    private bool _isInRewarded = false;

    void Awake()
    {
        _instance = this;
    }

    void OnEnable()
    {
        // The same handlers are removed in OnDisable, so a disabled manager reacts to no SDK
        // events.
        MoPubManager.OnSdkInitializedEvent += SdkInitialized;
        MoPubManager.OnConsentStatusChangedEvent += ConsentStatusChanged;
        MoPubManager.OnBannerLoadedEvent += BannerLoaded;
        MoPubManager.OnRewardsAvailableEvent += LoadAvailableRewards;
        MoPubManager.OnAdLoadedEvent += AdLoaded;
        MoPubManager.OnAdFailedEvent += AdFailed;
        MoPubManager.OnAdDismissedEvent += AdDismissed;
        MoPubManager.OnAdExpiredEvent += AdExpired;
        MoPubManager.OnAdCompleteEvent += AdComplete;
    }

    void OnDisable()
    {
        MoPubManager.OnSdkInitializedEvent -= SdkInitialized;
        MoPubManager.OnConsentStatusChangedEvent -= ConsentStatusChanged;
        MoPubManager.OnBannerLoadedEvent -= BannerLoaded;
        MoPubManager.OnRewardsAvailableEvent -= LoadAvailableRewards;
        MoPubManager.OnAdLoadedEvent -= AdLoaded;
        MoPubManager.OnAdFailedEvent -= AdFailed;
        MoPubManager.OnAdDismissedEvent -= AdDismissed;
        MoPubManager.OnAdExpiredEvent -= AdExpired;
        MoPubManager.OnAdCompleteEvent -= AdComplete;
    }

    /// <summary>
    /// Only the first pause (count 0 to 1) destroys the banner; nested pauses just increment. The
    /// banner is always the first distinct value of AdUnitsBanner.
    /// </summary>
    public void PauseBanner()
    {
        if (_bannerPauseCpt == 0)
            if (MoPubAndroid.IsSdkInitialized && AdUnitsBanner.Count > 0)
            {
                string unit = UniqueValues(AdUnitsBanner)[0];
                MoPubAndroid.DestroyBanner(unit);
            }
        _bannerPauseCpt++;
    }

    /// <summary>
    /// Each ResumeBanner pairs with one PauseBanner. The banner returns only when the count reaches
    /// zero, banners are enabled in the panel config and NoAds is off. Example: Pause, Pause,
    /// Resume leaves the count at 1 and no banner; the second Resume recreates it.
    /// </summary>
    public void ResumeBanner()
    {
        _bannerPauseCpt--;
        if (_bannerPauseCpt == 0)
            if (MoPubAndroid.IsSdkInitialized && ConfigManager.Panel.showAdBanner && !GameScript.Instance.NoAds && AdUnitsBanner.Count > 0)
            {
                string unit = UniqueValues(AdUnitsBanner)[0];
                MoPubAndroid.CreateBanner(unit, MoPubBase.AdPosition.BottomCenter);
            }
    }

    void OnDestroy()
    {
        CommandHandlers.UnregisterCommandHandlers(this);
    }


    void Start()
    {
        // Exposes the [CommandHandler] methods below while this object exists; OnDestroy removes
        // them.
        CommandHandlers.RegisterCommandHandlers(this);
    }

    
    private bool _initialized = false;
    private bool _mopubStarted = false;

    /// <summary>
    /// Must run before any ad is shown. It applies the shorter first-interstitial delay, then
    /// starts SDK initialization, whose completion arrives later through SdkInitialized.
    /// </summary>
    public void initMopub()
    {
        ResetInterstitialCoolDown(true);

        InitMopubSDK();
    }


    /// <summary>
    /// LoadConfig has to run first because the SDK is configured with the first rewarded unit. If
    /// no rewarded placement has a non-empty unit, adUnits[0] throws.
    /// </summary>
    private void InitMopubSDK()
    {
        LoadConfig();

        MoPubBase.SdkConfiguration config;

        config = new MoPubBase.SdkConfiguration();

        MoPubBase.RewardedNetwork[] networksToInit = new MoPubBase.RewardedNetwork[]{
            MoPubBase.RewardedNetwork.AdColony,
            MoPubBase.RewardedNetwork.AdMob,
            MoPubBase.RewardedNetwork.Facebook,
            MoPubBase.RewardedNetwork.Unity,
            MoPubBase.RewardedNetwork.Vungle
        };

        List<string> adUnits = new List<string>(AdUnitsRewarded.Values);

        config.AdUnitId = adUnits[0]; // Update with your ad unit ID from the app landing page
        config.NetworksToInit = networksToInit;

        Debug.Log("Initializing Mopub");
        MoPubAndroid.InitializeSdk(config);
    }

    void LoadConfig()
    {
        // Default placements are added only when a config list is empty, so lists from the loaded
        // config are used as they are.
        if (ConfigManager.Common.rewarded.Count == 0)
        {
            // rewarded
            ConfigManager.Common.rewarded.Add(new AdPlacement("doubleRewarded", "REWARDED_AD_UNIT_ID_A", "REWARDED_AD_UNIT_ID_B"));
            ConfigManager.Common.rewarded.Add(new AdPlacement("starRewarded", "REWARDED_AD_UNIT_ID_A", "REWARDED_AD_UNIT_ID_B"));
            ConfigManager.Common.rewarded.Add(new AdPlacement("mushroomRewarded", "REWARDED_AD_UNIT_ID_A", "REWARDED_AD_UNIT_ID_B"));
            ConfigManager.Common.rewarded.Add(new AdPlacement("awayRewarded", "REWARDED_AD_UNIT_ID_A", "REWARDED_AD_UNIT_ID_B"));

            ConfigManager.Common.rewarded.Add(new AdPlacement("levelUpRewarded", "REWARDED_AD_UNIT_ID_A", "REWARDED_AD_UNIT_ID_B"));
            ConfigManager.Common.rewarded.Add(new AdPlacement("powerRewarded", "REWARDED_AD_UNIT_ID_A", "REWARDED_AD_UNIT_ID_B"));
            ConfigManager.Common.rewarded.Add(new AdPlacement("frenzyRewarded", "REWARDED_AD_UNIT_ID_A", "REWARDED_AD_UNIT_ID_B"));
            ConfigManager.Common.rewarded.Add(new AdPlacement("unlockRewarded", "REWARDED_AD_UNIT_ID_A", "REWARDED_AD_UNIT_ID_B"));
            ConfigManager.Common.rewarded.Add(new AdPlacement("upgradeRewarded", "REWARDED_AD_UNIT_ID_A", "REWARDED_AD_UNIT_ID_B"));
            ConfigManager.Common.rewarded.Add(new AdPlacement("fillRewarded", "REWARDED_AD_UNIT_ID_A", "REWARDED_AD_UNIT_ID_B"));
            ConfigManager.Common.rewarded.Add(new AdPlacement("addTimeRewarded", "REWARDED_AD_UNIT_ID_A", "REWARDED_AD_UNIT_ID_B"));
        }
        if (ConfigManager.Common.interstitials.Count == 0)
        {
            // interstitial
            ConfigManager.Common.interstitials.Add(new AdPlacement("starInterstitial", "INTERSTITIAL_AD_UNIT_ID_A", "INTERSTITIAL_AD_UNIT_ID_B"));
            ConfigManager.Common.interstitials.Add(new AdPlacement("mushroomInterstitial", "INTERSTITIAL_AD_UNIT_ID_A", "INTERSTITIAL_AD_UNIT_ID_B"));
            ConfigManager.Common.interstitials.Add(new AdPlacement("awayInterstitial", "INTERSTITIAL_AD_UNIT_ID_A", "INTERSTITIAL_AD_UNIT_ID_B"));
            ConfigManager.Common.interstitials.Add(new AdPlacement("levelUpInterstitial", "INTERSTITIAL_AD_UNIT_ID_A", "INTERSTITIAL_AD_UNIT_ID_B"));
            ConfigManager.Common.interstitials.Add(new AdPlacement("powerInterstitial", "INTERSTITIAL_AD_UNIT_ID_A", "INTERSTITIAL_AD_UNIT_ID_B"));
        }
        if (ConfigManager.Common.banners.Count == 0)
        {
            // banner
            ConfigManager.Common.banners.Add(new AdPlacement("banner", "BANNER_AD_UNIT_ID_A", "BANNER_AD_UNIT_ID_B"));
        }

        // Existing keys are kept, so calling LoadConfig again never replaces a unit. Placements
        // whose PlatformAdUnit is null or empty are left out, and CheckPlacement then rejects
        // them.
        foreach (AdPlacement placement in ConfigManager.Common.rewarded)
        {
            if (!AdUnitsRewarded.ContainsKey(placement.placement) && !string.IsNullOrEmpty(placement.PlatformAdUnit))
            {
                AdUnitsRewarded[placement.placement] = placement.PlatformAdUnit;
            }
        }
        foreach (AdPlacement placement in ConfigManager.Common.interstitials)
        {
            if (!AdUnitsInterstitial.ContainsKey(placement.placement) && !string.IsNullOrEmpty(placement.PlatformAdUnit))
            {
                AdUnitsInterstitial[placement.placement] = placement.PlatformAdUnit;
            }
        }
        foreach (AdPlacement placement in ConfigManager.Common.banners)
        {
            if (!AdUnitsBanner.ContainsKey(placement.placement) && !string.IsNullOrEmpty(placement.PlatformAdUnit))
            {
                AdUnitsBanner[placement.placement] = placement.PlatformAdUnit;
            }
        }

    }

    /// <summary>
    /// Returns the distinct unit ids in first-seen order. Example: {starRewarded:U1,
    /// mushroomRewarded:U1, awayRewarded:U2} gives [U1, U2]. That is why [0] picks the same banner
    /// unit in Pause, Resume, Start and Stop.
    /// </summary>
    string[] UniqueValues(Dictionary<string, string> adUnits)
    {
        List<string> result = new List<string>();
        foreach (string s in adUnits.Values)
        {
            if (!result.Contains(s))
                result.Add(s);
        }
        return result.ToArray();
    }

    /// <summary>
    /// Shows the popup and only stores the callback. The caller hears false when the player taps
    /// OK, not here.
    /// </summary>
    public void ShowErrorPopup(string message, AdCompleteCallback callback)
    {
        _errorCallback = callback;
        AdErrorPopup.SetActive(true);
        AdErrorMessage.SetLocText(message);
    }

    /// <summary>
    /// Bound to the popup's OK button. It reports false to the callback saved by ShowErrorPopup.
    /// </summary>
    public void ErrorPopupOkButton()
    {
        AdErrorPopup.SetActive(false);
        _errorCallback.Invoke(false);
    }

    /// <summary>
    /// Logs and returns false when the placement has no unit, so callers can report false instead
    /// of throwing on the indexer.
    /// </summary>
    bool CheckPlacement(string placementId, Dictionary<string, string> units)
    {
        if (!units.ContainsKey(placementId))
        {
            UnityEngine.Debug.LogError("Invalid ad unit " + placementId);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Initialize interstitial cool down.
    /// </summary>
    /// <param name="startOrResume">
    /// Is considered started or resuming, allows first interstitial to be shown after ConfigManager.Panel.secondsBeforeFirstInterstitial seconds.
    /// Is not considered as started or resuming, prevents locking interstitials cool down.
    /// </param>
    public void ResetInterstitialCoolDown(bool startOrResume = false)
    {
        // Example with secondsBeforeFirstInterstitial 60 and secondsBeetweenInterstitials 180:
        // _lastAdSeen becomes now minus 120 s, so the elapsed time passes 180 s after 60 s.
        if (startOrResume)
        {
            _lastAdSeen = DateTime.Now.AddSeconds(ConfigManager.Panel.secondsBeforeFirstInterstitial - ConfigManager.Panel.secondsBeetweenInterstitials);
            return;
        }
        _lastAdSeen = DateTime.Now;
    }

    public void ShowInstertitial(string placement, AdCompleteCallback callback, bool force = false)
    {
        DateTime now = DateTime.Now;
        // Strict comparison, bypassed by force. On success the cool-down restarts before the SDK
        // and placement checks, so a refused attempt still starts a new cool-down.
        if ((now - _lastAdSeen).TotalSeconds > ConfigManager.Panel.secondsBeetweenInterstitials || force)
        {            
            ResetInterstitialCoolDown();
            // Normalizes the caller's name: "Star" becomes "starInterstitial". An empty name
            // throws in Substring.
            placement = placement.Substring(0, 1).ToLower() + placement.Substring(1) + "Interstitial";
            if (!MoPubAndroid.IsSdkInitialized)
            {
                callback.Invoke(false);
                return;
            }
            if (CheckPlacement(placement, AdUnitsInterstitial))
            {
                _currentAdCallback = callback;
                _currentAdPlacement = placement;
                _currentAdUnit = AdUnitsInterstitial[placement];
                // The outcome arrives later through AdComplete, AdDismissed, AdFailed or
                // AdExpired, which invoke the stored callback.
                MoPubAndroid.ShowInterstitialAd(_currentAdUnit);
                GameScript.LogAppEvent("Interstitial_attempt", "Ads", null, new Dictionary<string, object> { { "placement", _currentAdPlacement } }, false);
            }
            else
            {
                callback.Invoke(false);
            }
        }
        else
        {
            Debug.Log("Interstitial cooldown " + _lastAdSeen.ToLongTimeString());
            callback.Invoke(false);
        }
    }


    /// <summary>
    /// Needs both SDK initialization and StartMopub. When no video is loaded and the unit's last
    /// request is over two minutes old, RefreshAd re-requests it and resets the timestamp, so the
    /// next retry waits another two minutes. This call still returns false.
    /// </summary>
    public bool IsRewardedAdAvailable(string placement)
    {
        if (!MoPubAndroid.IsSdkInitialized)
            return false;
        if (!_mopubStarted)
            return false;

        placement = placement.Substring(0, 1).ToLower() + placement.Substring(1) + "Rewarded";

        if (CheckPlacement(placement, AdUnitsRewarded))
        {
            string unitId = AdUnitsRewarded[placement];
            if (MoPubAndroid.HasRewardedVideo(unitId))
                return true;
            if (_unitsRequestTime.ContainsKey(unitId) && DateTime.Now > _unitsRequestTime[unitId].AddMinutes(2))
            {
                // expired
                Debug.LogWarning("Force refresh rewarded ads");
                RefreshAd(unitId);
            }
            return false;
        }
        return false;
    }

    public bool IsInRewarded { get { return _isInRewarded; } }

    /// <summary>
    /// Pass the raw name such as "star". IsRewardedAdAvailable adds the suffix on its own copy, and
    /// the suffix is added again here.
    /// </summary>
    public void ShowRewarded(string placement, AdCompleteCallback callback)
    {
        if (!IsRewardedAdAvailable(placement))
        {
            callback.Invoke(false);
            return;
        }
        // Stays true until one of the ad event handlers clears it.
        _isInRewarded = true;
        placement = placement.Substring(0, 1).ToLower() + placement.Substring(1) + "Rewarded";
        if (CheckPlacement(placement, AdUnitsRewarded))
        {
            _currentAdCallback = callback;
            _currentAdPlacement = placement;
            _currentAdUnit = AdUnitsRewarded[placement];
            MoPubAndroid.ShowRewardedVideo(_currentAdUnit);
        }
    }

    /// <summary>
    /// Comma-joins values: [a, b] gives "a, b" and an empty array gives an empty string.
    /// </summary>
    private string join(string[] values)
    {
        string result = string.Empty;
        foreach (var item in values)
        {
            if (result.Length > 0)
                result += ", ";
            result += item;
        }
        return result;
    }

    /// <summary>
    /// Debug console commands. TestInterstitial passes force, so it ignores the cool-down.
    /// </summary>
    [CommandHandler]
    public void DumpPlacementIds()
    {
        Debug.Log("Banners : " + join(UniqueValues(AdUnitsBanner)));
        Debug.Log("Interstitials : " + join(UniqueValues(AdUnitsInterstitial)));
        Debug.Log("Rewarded : " + join(UniqueValues(AdUnitsRewarded)));
    }

    [CommandHandler]
    public void TestRewarded()
    {
        this.ShowRewarded("star", (bool success) =>
        {
            Debug.Log("Callback: " + success);
        });
    }

    [CommandHandler]
    public void TestInterstitial()
    {
        this.ShowInstertitial("star", (bool success) =>
        {
            Debug.Log("Callback: " + success);
        }, true);
    }

    /// <summary>
    /// On resume, re-requests rewarded units that lack a video and every interstitial unit. These
    /// requests do not update _unitsRequestTime.
    /// </summary>
    void OnApplicationPause(bool pauseStatus)
    {
        if (!pauseStatus)
        {
            // Application has been resumed
            if (MoPubAndroid.IsSdkInitialized)
            {
                foreach (string unit in UniqueValues(AdUnitsRewarded))
                {
                    if (!MoPubAndroid.HasRewardedVideo(unit))
                        MoPubAndroid.RequestRewardedVideo(unit);
                }
                foreach (string unit in UniqueValues(AdUnitsInterstitial))
                {
                    MoPubAndroid.RequestInterstitialAd(unit);
                }
            }
        }
    }

    public bool IsInitialized { get { return _initialized; } }


    /// <summary>
    /// Called by the SDK's initialized event. It snapshots consent, marks the manager initialized
    /// and starts ad loading.
    /// </summary>
    internal void SdkInitialized()
    {
        _canCollectPersonalInfo = MoPubAndroid.CanCollectPersonalInfo;
        _currentConsentStatus = MoPubAndroid.CurrentConsentStatus;
        _shouldShowConsentDialog = MoPubAndroid.ShouldShowConsentDialog;
        _initialized = true;

        StartMopub();
    }

    /// <summary>
    /// The guard makes this one-shot. Plugins are loaded for each format before any request, and
    /// each request stamps _unitsRequestTime so IsRewardedAdAvailable can time it out.
    /// </summary>
    public void StartMopub()
    {
        if (_mopubStarted)
            return;
        _mopubStarted = true;

        Debug.Log("Initializing Ad Networks for banners");
        MoPubAndroid.LoadBannerPluginsForAdUnits(UniqueValues(AdUnitsBanner));
        Debug.Log("Initializing Ad Networks for interstitials");
        MoPubAndroid.LoadInterstitialPluginsForAdUnits(UniqueValues(AdUnitsInterstitial));
        Debug.Log("Initializing Ad Networks for rewarded");
        MoPubAndroid.LoadRewardedVideoPluginsForAdUnits(UniqueValues(AdUnitsRewarded));

        MoPubAndroid.PartnerApi.GrantConsent();        

        foreach (string unit in UniqueValues(AdUnitsRewarded))
        {
            MoPubAndroid.RequestRewardedVideo(unit);
            _unitsRequestTime[unit] = DateTime.Now;
        }
        foreach (string unit in UniqueValues(AdUnitsInterstitial))
        {
            MoPubAndroid.RequestInterstitialAd(unit);
            _unitsRequestTime[unit] = DateTime.Now;
        }

        // Skips the banner while a PauseBanner is outstanding, so a later ResumeBanner to zero
        // creates it.
        if (ConfigManager.Panel.showAdBanner && !GameScript.Instance.NoAds && _bannerPauseCpt == 0 && AdUnitsBanner.Count > 0)
        {
            string unit = UniqueValues(AdUnitsBanner)[0];
            MoPubAndroid.CreateBanner(unit, MoPubBase.AdPosition.BottomCenter);
        }
    }

    public bool ConsentDialogLoaded { get; internal set; }

    /// <summary>
    /// Destroys the banner without touching the pause count, so a later PauseBanner and
    /// ResumeBanner pair can recreate it.
    /// </summary>
    public void StopBanner()
    {
        if (AdUnitsBanner.Count == 0)
            return;
        string unit = UniqueValues(AdUnitsBanner)[0];
        MoPubAndroid.DestroyBanner(unit);
    }

    internal void ConsentStatusChanged(MoPubBase.Consent.Status newStatus, bool canCollectPersonalInfo)
    {
        _canCollectPersonalInfo = canCollectPersonalInfo;
        _currentConsentStatus = newStatus;
        _shouldShowConsentDialog = MoPubAndroid.ShouldShowConsentDialog;
    }

    internal void BannerLoaded(String adUnitId, float height)
    {
        Debug.Log("Banner loaded: " + adUnitId);
        GameScript.LogAppEvent("Banner_shown", "Ads");
    }
    /// <summary>
    /// Removes first so that a null list clears the unit's entry instead of keeping an older one.
    /// </summary>
    internal void LoadAvailableRewards(String adUnitId, List<MoPubBase.Reward> availableRewards)
    {
        _adUnitToRewardsMapping.Remove(adUnitId);
        if (availableRewards != null)
        {
            _adUnitToRewardsMapping[adUnitId] = availableRewards;
        }
    }

    internal void AdLoaded(String adUnitId)
    {
        Debug.Log("Ad loaded: " + adUnitId);
    }

    /// <summary>
    /// If an ad was in flight, a rewarded placement goes through the popup, and its callback waits
    /// for OK. Other placements get false at once. State is cleared and the unit re-requested even
    /// when nothing was in flight. Unlike dismiss and complete, this does not restart the
    /// interstitial cool-down.
    /// </summary>
    internal void AdFailed(string errorMsg, string adUnitId)
    {
        if (_currentAdUnit != null)
        {
            Debug.LogWarning("Video failed : " + errorMsg);
            if (AdUnitsRewarded.ContainsKey(_currentAdPlacement))
            {
                // rewarded -> force call back now
                ShowErrorPopup("videofailed", _currentAdCallback);
                GameScript.LogAppEvent("VideoFailed", "Ads", null, new Dictionary<string, object> { { "placement", _currentAdPlacement } }, false);
            }
            else
            {
                _currentAdCallback.Invoke(false);
            }
        }

        _currentAdCallback = null;
        _currentAdPlacement = null;
        _currentAdUnit = null;
        _isInRewarded = false;
        RefreshAd(adUnitId);
    }

    /// <summary>
    /// Classifies by the event's unit: dismissing a rewarded unit with an ad in flight counts as a
    /// skip and shows the popup. If AdComplete has already cleared the current ad, this only
    /// restarts the cool-down and re-requests.
    /// </summary>
    internal void AdDismissed(string adUnitId)
    {
        if (_currentAdUnit != null)
        {
            if (AdUnitsRewarded.ContainsValue(adUnitId))
            {
                Debug.LogWarning("Video was skipped");
                // rewarded and skipped
                ShowErrorPopup("videoskipped", _currentAdCallback);
                GameScript.LogAppEvent("VideoSkipped", "Ads", null, new Dictionary<string, object> { { "placement", _currentAdPlacement } }, false);
            }
            else
            {
                _currentAdCallback.Invoke(false);
            }
        }

        _currentAdCallback = null;
        _currentAdPlacement = null;
        _currentAdUnit = null;
        _isInRewarded = false;
        ResetInterstitialCoolDown();
        RefreshAd(adUnitId);
    }

    /// <summary>
    /// Callbacks and state are touched only when the expired unit is the one in flight. Otherwise
    /// this just re-requests the expired unit.
    /// </summary>
    internal void AdExpired(string adUnitId)
    {
        if (_currentAdUnit == adUnitId)
        {
            Debug.LogWarning("Video expired : " + _currentAdPlacement);
            if (AdUnitsRewarded.ContainsKey(_currentAdPlacement))
            {
                // rewarded -> force call back now
                ShowErrorPopup("videoexpired", _currentAdCallback);
                GameScript.LogAppEvent("VideoExpired", "Ads", null, new Dictionary<string, object> { { "placement", _currentAdPlacement } }, false);
            }
            else
            {
                _currentAdCallback.Invoke(false);
            }

            _currentAdCallback = null;
            _currentAdPlacement = null;
            _currentAdUnit = null;
            _isInRewarded = false;
        }
        RefreshAd(adUnitId);
    }

    /// <summary>
    /// Reports success before logging. For rewarded units, it increments rewardedSeen and sends
    /// conversion events. Example: within 24 hours of installTime, the first completion sends
    /// 1st_rewarded, the third sends 3rd_rewarded, and the second sends nothing.
    /// </summary>
    internal void AdComplete(String adUnitId)
    {
        if (_currentAdUnit != null)
        {
            _currentAdCallback.Invoke(true);
            GameScript.LogAppEvent("VideoPlayed", "Ads", null, new Dictionary<string, object> { { "placement", _currentAdPlacement } }, false);
            if (AdUnitsRewarded.ContainsValue(adUnitId))
            {
                GameScript.Instance.Settings.rewardedSeen++;

                // Any exception in the conversion block is swallowed, so Rewarded_shown and the
                // cleanup below still run.
                try
                {
                    if ((DateTime.UtcNow-GameScript.Instance.Settings.installTime).TotalHours <= 24)
                    {
                        BaseTenjin instance = Tenjin.getInstance("YOUR_TENJIN_API_KEY");
                        if (instance != null)
                        {
                            if (GameScript.Instance.Settings.rewardedSeen == 1)
                            {
                                instance.SendEvent("1st_rewarded");
                                GameScript.LogAppEvent("1st_rewarded", "Conversion");
                            }
                            else if (GameScript.Instance.Settings.rewardedSeen == 3)
                            {
                                instance.SendEvent("3rd_rewarded");
                                GameScript.LogAppEvent("3rd_rewarded", "Conversion");
                            }
                        }
                    }
                }
                catch
                {
                }

                GameScript.LogAppEvent("Rewarded_shown", "Ads", null, new Dictionary<string, object> { { "placement", _currentAdPlacement } }, true);
            }
            else
            {
                GameScript.LogAppEvent("Interstitial_shown", "Ads", null, new Dictionary<string, object> { { "placement", _currentAdPlacement } }, true);
            }
                
        }

        _currentAdCallback = null;
        _currentAdPlacement = null;
        _currentAdUnit = null;
        _isInRewarded = false;
        // Restarts the cool-down after any completed ad, so the next interstitial waits the full
        // interval.
        ResetInterstitialCoolDown();
        RefreshAd(adUnitId);
    }

    /// <summary>
    /// Stamps the request time, then requests by format. Any unit not found among the rewarded
    /// values is requested as an interstitial.
    /// </summary>
    public void RefreshAd(string adUnitId)
    {
        _unitsRequestTime[adUnitId] = DateTime.Now;
        if (AdUnitsRewarded.ContainsValue(adUnitId))
        {
            MoPubAndroid.RequestRewardedVideo(adUnitId);
        }
        else
        {
            MoPubAndroid.RequestInterstitialAd(adUnitId);
        }
    }

}
