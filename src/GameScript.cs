/*
 * Runs the main loop of an idle factory game in Unity: one MonoBehaviour builds the stack of
 * production lines from configuration, turns pointer input into camera scrolling and power swipes,
 * and drives the balance, XP level, timed boosts, frenzy and bonus popups. Start waits for
 * ConfigManager to load, then Initialize builds the lines, restores the JSON save and sets
 * _intance, so the static accessors report null or false until then. Balance and XP live in static
 * HugeNumber fields. Update handles input and unscaled timers, and LateUpdate redraws buttons,
 * bars and text. Rewarded ads, purchases, local notifications and analytics go through manager
 * singletons and SDK calls, and many state changes end with SaveGame.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Facebook.Unity;
using GameAnalyticsSDK;
using DG.Tweening;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using Assets;
using Opencoding.CommandHandlerSystem;
using UnityEngine.PostProcessing;
using UnityEngine.EventSystems;

public class GameScript : MonoBehaviour
{
    public GoogleAnalyticsV4 googleAnalytics;

    /// <summary>
    /// Callback used by the bonus and question popups. doubleBonus is true when the player took the
    /// second option (double or yes). It is false for the basic or no option, and also when
    /// DoubleBonusClick's rewarded ad did not succeed.
    /// </summary>
    public delegate void BonusCollectCallback(bool doubleBonus);

    public SettingsData Settings => _settings;
    /// <summary>
    /// Reads the flag through _intance, so it stays false until Initialize has run, even if Start
    /// already set the field from the gdpr.txt marker.
    /// </summary>
    public static bool GDPRConsentGiven
    {
        get
        {
            return _intance != null && _intance._GDPRConsentGiven;
        }
    }
    public bool IsVIP => _settings.vipMember;
    public DateTime LastMushroomFinish => _TimeBoostFinish;
    public DateTime LastPowerswipeFinish => _PowerBoostFinish;
    /// <summary>
    /// NoAds is also true for VIP members, so every ad check that goes through it skips ads for
    /// them too.
    /// </summary>
    public bool NoAds => _settings.noAds || _settings.vipMember;
    /// <summary>
    /// Starts with the single line placed in the scene. Initialize clones that first entry so the
    /// list ends with one LevelScript per entry of LevelObjects.
    /// </summary>
    public List<LevelScript> Levels = new List<LevelScript>();
    private bool _isPointerDown;
    public Text DoubleGainsText;
    /// <summary>
    /// Index of the highest unlocked line. -1 means none, and SaveGame refuses to write while it is
    /// negative.
    /// </summary>
    private int _currentFactoryLevel = -1;
    private float _prevX;
    private float _downY, _downCamY;
    private float _nominalFogY;
    private bool _isScrolling;
    public Transform CameraTransform;
    public Camera Camera;
    /// <summary>
    /// Vertical world distance between neighbouring lines. It also picks the swiped line, places
    /// the fog and sets the scroll limit (3.5 × line count).
    /// </summary>
    const float _spacing = 3.5f;
    public Image ScrollerBG;
    public Image ScrollerCursor;
    private DateTime _TimeBoostFinish;
    /// <summary>
    /// UTC start of the profit multiplier. Together with _DoubleDuration, in minutes, it gives the
    /// end time used by LateUpdate, AwayBonus and notification scheduling.
    /// </summary>
    private DateTime _MultiplyerStart;
    /// <summary>
    /// Static flag, true while the multiplier window runs. LateUpdate clears it once the elapsed
    /// minutes pass _DoubleDuration.
    /// </summary>
    public static bool MultiplyerOn = false;
    private float _DoubleDuration;
    /// <summary>
    /// Static values shared by the whole game. NextLevelUnlockCost and NextLevelXpNeeded are
    /// recomputed by UpdateUnlockCost and UpdateLevelXPNeeded when the line or XP level changes.
    /// </summary>
    public static HugeNumber CurrentBalance, CurrentXP, NextLevelUnlockCost, NextLevelXpNeeded;
    private int _currentXPLevel;
    /// <summary>
    /// Rewarded ads watched toward unlocking the next line. It resets to zero whenever a line
    /// unlocks, whichever way it was paid for.
    /// </summary>
    private int _unlockWithAdsCount;
    private DateTime _lastLevelUpTime;
    private DateTime _PowerBoostFinish;
    /// <summary>
    /// Extra lines on each side of the swiped line that a power swipe also boosts. Values are 0
    /// when off, 1 or 2 from the bonus, and 4 for VIP members.
    /// </summary>
    private int _PowerBoostMode;
    /// <summary>
    /// The first floating bonus is due 6 seconds (0.1 minute) after the component is created.
    /// UnlockNextLevelUI moves it to 30 seconds after the second line unlocks.
    /// </summary>
    private DateTime _nextBonus = DateTime.UtcNow.AddMinutes(0.1f);
    private bool _hasScrolled = false;
    /// <summary>
    /// Countdown to the next frenzy haptic tick. LateUpdate drains it at 4 × FrienzyRatio per
    /// unscaled second and refills it to 1.
    /// </summary>
    private float NextFrenzyTick = 1;
    public Transform FogSprite;
    private DateTime _LastFrenzy;
    private DateTime _LastDailyFrenzy;
    private QueriesState _queriesState = new QueriesState();
    private SettingsData _settings = new SettingsData();
    public PostProcessingProfile postProcessingProfile;
    public Text BalanceText, ShortBalanceText, LevelText;
    public Image LevelUpButton, LevelUpButtonOff, FreeFillButton;
    public Image LevelBar;
    public GameObject[] LevelObjects;

    public Image[] MultiplyerBonusButtons;
    public Sprite[] MultiplyerBonusEmoji;
    public Image MultiplyerStatusIcon;
    private Image _multiplyerBonusButton, _multiplyerVideoImage, _multiplyerIconImage;
    private Text _multiplyerText;
    private GameObject _multiplyerInternetNeeded;
    public GameObject MultiplyerAddTime;
    public Text MultiplyerAddText;

    public Image MultiplyerBonusFill;
    public Image MultiplyerBonusStatus;
    public Text MultiplyerBonusText;

    public Image SpeedBonusFill;
    public Image SpeedBonusStatus;
    public Text SpeedBonusText;

    public Image PowerBonusFill;
    public Image PowerBonusStatus;
    public Text PowerBonusText;

    public Text XPText;

    public Image SimpleBonusButton, DoubleBonusButton;
    public GameObject BonusInternetNeeded;

    public GameObject CloseBonusPopupButton;

    public GameObject SimpleBubble, DoubleBubble;

    public GameObject LoadingMask;

    public GameObject SettingsPopup;
    public Sprite ToggleOn;
    public Sprite ToggleOff;

    public GameObject PopupLayerGDPR;

    public GameObject SettingsVibration;
    public Text SettingsVibrationText;
    public Image SettingsVibrationToggle;

    public Text SettingsBatteryText;
    public Image SettingsBatteryToggle;

    public GameObject SettingsRemoveAds;
    public GameObject SettingsVIPMembership;
    public GameObject SettingsVIPPolicy;
    public GameObject SettingsRetrievePurchases;
    public EventTrigger SettingsVIPMembershipEvtTrigger;
    public Sprite VIPPopupPicto;

    public GameObject SettingsRemoveAdsBtn;
    public GameObject SettingsRemoveAdsChecked;
    public Text SettingsRemoveAdsCost;
    public EventTrigger SettingsRemoveAdsEvtTrigger;

    public GameObject SettingsVIPBtn;
    public GameObject SettingsVIPChecked;

    public GameObject PurchaseMask;

    private bool _canFreeRefill;

    public GameObject PopupLayer;
    public Text PopupText, PopupBasicOptionText, PopupDoubleOptionText, PopupBasicButtonText, PopupDoubleButtonText;
    public GameObject PopupBonusAdPicto;
    public Image PopupPicto;

    private BonusCollectCallback _bonusCallback;

    public GameObject VIPPopupLayer;
    public Text VIPButtonText;
    public Text VIPDescriptionText;

    public Sprite LevelUpPicto;
    public Sprite CashBonusPicto;
    public Sprite NotifsPicto;
    public Sprite RatingPicto;
    public Sprite SpeedBonusPicto;
    public Sprite FrenzyBonusPicto;
    public Sprite PowerBonusPicto;
    public Sprite[] AwayBonusPicto;

    public GameObject BonusAdIcon;
    public RectTransform TopBanner, BottomBanner;
    public Image BonusButton;
    public Image BonusButtonPicto;
    public Image BonusButtonFill;

    public GameObject DailyFrenzyButton;

    public GameObject TutorialSwipe, TutorialUpgrade, TutorialUnlock, TutorialLevelUp, TutorialGrabBonus, TutorialScroll;

    public Sprite GreyButton, YellowButton, GreenButton;
    public Material ShineUIMaterial;

    /// <summary>
    /// Placement of the open popup. The value "question" marks a plain dialog that involves no ad.
    /// </summary>
    private string _currentAdPacement;
    private bool _testNotifs;

    public static GameScript _intance = null;

    public Text DevBuildIndicator;
    /// <summary>
    /// Two-letter region codes checked by IsGDPRRegion. A matching region gets the consent popup
    /// instead of immediate consent.
    /// </summary>
    static readonly string[] gdpr_zones = { "AT", "BE", "BG", "CH", "CY", "CZ", "DE", "DK", "EE", "ES", "FI", "FR", "GR", "HR", "HU", "IE", "IT", "LT", "LU", "LV", "MT", "NL", "PL", "PT", "RO", "SE", "SI", "SK", "UK", "GB" };

    /// <summary>
    /// Opens the VIP offer only if it is not already shown, the config panel enables VIP, the store
    /// has initialized and the subscription product is available. The store price string fills the
    /// localized button and terms texts, the settings popup closes, and the banner pauses until
    /// CloseVIPPopup resumes it.
    /// </summary>
    public void OpenVIPPopup()
    {
        if (!VIPPopupLayer.activeSelf)
        {
            if (ConfigManager.Panel.vipMembership &&
                StoreManager.Instance.Initialized &&
                StoreManager.Instance.ProducAvailable("com.prinorix.emojicraft.weeklyvipsubscription"))
            {
                LogAppEvent("OpenVIPPopup", "VIP");
                string adPrice = StoreManager.Instance.GetPrice("com.prinorix.emojicraft.weeklyvipsubscription");
                string vipButtonLoc = "viptrial";
                string vipDescriptionLoc = "vipfullterms";
                VIPButtonText.SetLocText(vipButtonLoc, adPrice);
                VIPDescriptionText.SetLocText(vipDescriptionLoc, adPrice);
                VIPPopupLayer.SetActive(true);
                SettingsPopup.SetActive(false);
                AdsManagerScript.Instance.PauseBanner();
            }
        }
    }

    public void OpenVIPTerms()
    {
        LogAppEvent("OpenVIPPopupTerms", "VIP");
        Application.OpenURL("https://studio.example/fr/terms_EC");
    }

    /// <summary>
    /// Resumes the banner only if the popup was open, so a call while it is closed cannot resume a
    /// banner that OpenVIPPopup never paused.
    /// </summary>
    public void CloseVIPPopup()
    {
        if (VIPPopupLayer.activeSelf)
        {
            VIPPopupLayer.SetActive(false);
            AdsManagerScript.Instance.ResumeBanner();
        }
    }

    /// <summary>
    /// Reuses the bonus popup as a yes/no dialog by setting _currentAdPacement to "question", which
    /// makes the click handlers call the callback with no ad. An empty noOption or yesOption hides
    /// that button, so string.Empty for noOption gives a one-button acknowledgement.
    /// </summary>
    public void ShowQuestion(string caption, 
                             string noOption, 
                             string yesOption, 
                             Sprite picto, 
                             BonusCollectCallback callback)
    {
        _currentAdPacement = "question";
        SimpleBubble.SetActive(false);
        DoubleBubble.SetActive(false);
        DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
        SimpleBonusButton.gameObject.SetActive(!string.IsNullOrEmpty(noOption));
        SimpleBonusButton.sprite = GreyButton;
        DoubleBonusButton.sprite = GreenButton;
        DoubleBonusButton.material = ShineUIMaterial;
        DoubleBonusButton.color = Color.white;
        DoubleBonusButton.gameObject.SetActive(!string.IsNullOrEmpty(yesOption));
        DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
        BonusInternetNeeded.SetActive(false);
        _bonusCallback = callback;
        PopupText.SetLocText(caption);
        PopupBasicOptionText.SetLocText(string.Empty);
        PopupDoubleOptionText.SetLocText(string.Empty);
        PopupBasicButtonText.SetLocText(noOption);
        PopupDoubleButtonText.SetLocText(yesOption);
        PopupBonusAdPicto.SetActive(false);
        // With the close button hidden, the dialog can only be dismissed through one of its option
        // buttons.
        CloseBonusPopupButton.SetActive(false);
        PopupPicto.sprite = picto;
        PopupLayer.SetActive(true);
    }

    /// <summary>
    /// Offers a reward with a basic option and a double option that usually costs a rewarded ad.
    /// With ForceAd there is no choice: NoAds players get a one-button question at once, others see
    /// it only after a successful ad. That button calls the callback with true, so a forced-ad
    /// bonus always grants the doubled outcome. A failed ad shows nothing and never calls the
    /// callback.
    /// </summary>
    public void ShowBonus(string caption, 
                          string basicOption, 
                          string doubleOption, 
                          Sprite picto, 
                          BonusCollectCallback callback, 
                          string adPlacement, 
                          string doubleAction = null, 
                          bool ForceAd = false)
    {
        // doubleAction defaults to the "double" key. For VIP members a VIP tag and a line break
        // are prefixed, so "double" becomes "$viptag\n$double".
        if (String.IsNullOrEmpty(doubleAction)) doubleAction = "double";
        if (IsVIP) doubleAction = "$viptag\n$" + doubleAction;
        if (ForceAd)
        {
            if (NoAds)
            {
                ShowQuestion(caption, string.Empty, "great", picto, callback);
            }
            else
            {
                AdsManagerScript.Instance.ShowRewarded(adPlacement, delegate (bool success)
                {
                    if (success)
                    {
                        ShowQuestion(caption, string.Empty, "great", picto, callback);
                    }
                });
            }
        }
        else
        {
            SimpleBubble.SetActive(true);
            DoubleBubble.SetActive(true);
            _currentAdPacement = adPlacement;
            _bonusCallback = callback;
            PopupText.SetLocText(caption);
            PopupBasicOptionText.SetLocText(basicOption);
            PopupDoubleOptionText.SetLocText(doubleOption);
            PopupPicto.sprite = picto;
            PopupBasicButtonText.SetLocText("ok");
            PopupDoubleButtonText.SetLocText(doubleAction);
            // Button state depends on ad availability and XP level. LateUpdate calls
            // RefreshBonusButtons again every 0.5 seconds while the popup stays open, so the
            // buttons follow ads that finish loading.
            RefreshBonusButtons(adPlacement);
            PopupLayer.SetActive(true);
        }
    }

    /// <summary>
    /// Sets which popup buttons are shown and whether the double button can be pressed. It does
    /// nothing before config loads or for question dialogs, whose buttons ShowQuestion already set.
    /// The double option is live only when ads are skipped or a rewarded ad for this placement is
    /// ready, and the XP level has reached xpLevelsBeforDouble.
    /// </summary>
    void RefreshBonusButtons(string adPlacement)
    {
        if (!ConfigManager.IsLoaded || adPlacement == "question") return;
        PopupBonusAdPicto.SetActive(!NoAds);
        // Single-option layout: a close button plus one main button. The double button is the main
        // one once double rewards are allowed.
        if (ConfigManager.Panel.singleOptionPopups)
        {
            CloseBonusPopupButton.SetActive(true);
            DoubleBonusButton.gameObject.SetActive(true);
            SimpleBonusButton.gameObject.SetActive(false);
            if ((NoAds || AdsManagerScript.Instance.IsRewardedAdAvailable(adPlacement)) &&
                _currentXPLevel >= ConfigManager.Panel.xpLevelsBeforDouble)
            {
                DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                DoubleBonusButton.color = Color.white;
                SimpleBonusButton.sprite = GreyButton;
                DoubleBonusButton.sprite = YellowButton;
                DoubleBonusButton.material = ShineUIMaterial;
                DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                BonusInternetNeeded.SetActive(false);
            }
            else
            {
                // Below the XP threshold the double choice is replaced by a single green "great"
                // button that takes the basic reward, with the basic option text and bubble
                // hidden.
                if (_currentXPLevel < ConfigManager.Panel.xpLevelsBeforDouble)
                {
                    DoubleBonusButton.gameObject.SetActive(false);
                    SimpleBonusButton.gameObject.SetActive(true);
                    SimpleBonusButton.sprite = GreenButton;
                    PopupBasicOptionText.SetLocText(string.Empty);
                    PopupBasicButtonText.SetLocText("great");
                    SimpleBubble.gameObject.SetActive(false);
                }
                else
                {
                    // XP threshold reached but no ad ready: the double button stays visible but
                    // grey, with its EventTrigger off. The internet notice shows only when the
                    // device reports no connectivity.
                    BonusInternetNeeded.SetActive(Application.internetReachability == NetworkReachability.NotReachable);
                    DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                    DoubleBonusButton.color = new Color32(156, 156, 156, 255);
                    SimpleBonusButton.sprite = GreyButton;
                    DoubleBonusButton.sprite = GreyButton;
                    DoubleBonusButton.material = null;
                    DoubleBonusButton.gameObject.SetActive(true);
                    DoubleBonusButton.GetComponent<EventTrigger>().enabled = false;
                }
            }
        }

        else
        {
            // Two-button layout, where the basic button is always shown. The double button is live
            // when allowed. Otherwise it is grey with the internet notice when offline. Online
            // with no ad or too low a level, it is hidden and the basic button turns green.
            CloseBonusPopupButton.SetActive(false);

            SimpleBonusButton.gameObject.SetActive(true);
            if ((NoAds || AdsManagerScript.Instance.IsRewardedAdAvailable(adPlacement)) &&
                _currentXPLevel >= ConfigManager.Panel.xpLevelsBeforDouble)
            {
                DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                DoubleBonusButton.color = Color.white;
                SimpleBonusButton.sprite = GreyButton;
                DoubleBonusButton.sprite = YellowButton;
                DoubleBonusButton.material = ShineUIMaterial;
                DoubleBonusButton.gameObject.SetActive(true);
                DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                BonusInternetNeeded.SetActive(false);
            }
            else if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                DoubleBonusButton.GetComponent<EventTrigger>().enabled = true;
                DoubleBonusButton.color = new Color32(156, 156, 156, 255);
                SimpleBonusButton.sprite = GreyButton;
                DoubleBonusButton.sprite = GreyButton;
                DoubleBonusButton.material = null;
                DoubleBonusButton.gameObject.SetActive(true);
                DoubleBonusButton.GetComponent<EventTrigger>().enabled = false;
                BonusInternetNeeded.SetActive(true);
            }
            else
            {
                SimpleBonusButton.sprite = GreenButton;
                DoubleBonusButton.gameObject.SetActive(false);
                BonusInternetNeeded.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Flashes a child image found at path under transform. Any running tween on it is killed, the
    /// image is set to half-transparent white, and it fades to 0 over 0.7 seconds regardless of
    /// Time.timeScale. A missing child or Image does nothing.
    /// </summary>
    internal static void FlashButton(Transform transform, string path = "Button/Flash")
    {

        var flashTransform = transform.Find(path); 
        if (flashTransform != null)
        {
            var flashComponent = flashTransform.GetComponent<Image>();
            if (flashComponent != null)
            {
                flashComponent.DOKill(false);
                flashComponent.color = new Color(1, 1, 1, 0.5f);
                flashComponent.DOFade(0, 0.7f).SetEase(Ease.OutQuad).SetUpdate(true);
            }
        }
    }

    /// <summary>
    /// Triggers iOS haptic feedback only when the instance exists and vibrations are on. Exceptions
    /// from the haptic call are logged rather than thrown, so UI handlers calling this keep
    /// running.
    /// </summary>
    public static void Haptic(iOSHapticFeedback.iOSFeedbackType feedback)
    {
        try { 
            if (_intance != null && _intance._settings.vibrations)
                iOSHapticFeedback.Instance.Trigger(feedback);
        }
        catch(Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Debug command exposing the static tick interval of LevelScript. Reads and writes go straight
    /// to that shared value, so every line is affected.
    /// </summary>
    [CommandHandler]
    public float HapticTicksInterval { 
        get => LevelScript.TickInterval; 
        set => LevelScript.TickInterval = value;
    }

    /// <summary>
    /// A question dialog gets true at once. For a bonus with ads on, events are logged, then the
    /// callback receives the ad result, so a failed ad gives the basic reward through
    /// callback(false), and the game is saved. NoAds players get callback(true) with no ad.
    /// </summary>
    public void DoubleBonusClick()
    {
        Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
        PopupLayer.SetActive(false);
        if (_currentAdPacement == "question")
        {
            _bonusCallback(true);
        }
        else
        {
            if (!NoAds)
            {
                LogAppEvent("BonusDouble", "Bonus", null, new Dictionary<string, object> { { "bonus", _currentAdPacement } });
                LogAppEvent("BonusCollect", "Bonus", null, new Dictionary<string, object> { { "bonus", _currentAdPacement }, { "double", true } });
                AdsManagerScript.Instance.ShowRewarded(_currentAdPacement, delegate (bool success)
                {
                    _bonusCallback(success);
                    SaveGame();
                });
            }
            else
            {
                LogAppEvent("BonusSkip", "Bonus", null, new Dictionary<string, object> { { "bonus", _currentAdPacement } });
                _bonusCallback(true);
            }
        }
    }

    /// <summary>
    /// Calls the callback with false first, so the basic reward is applied before any interstitial.
    /// Non-question popups are saved and logged. Once the XP level reaches xpLevelsBeforDouble and
    /// ads are on, an interstitial is requested and its result ignored.
    /// </summary>
    public void SimpleBonusClick()
    {
        Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
        PopupLayer.SetActive(false);
        _bonusCallback(false);
        if (_currentAdPacement != "question")
        {
            SaveGame();
            LogAppEvent("BonusSimple", "Bonus", null, new Dictionary<string, object> { { "bonus", _currentAdPacement } });
            LogAppEvent("BonusCollect", "Bonus", null, new Dictionary<string, object> { { "bonus", _currentAdPacement }, { "double", false } });
            if (!NoAds && _currentXPLevel >= ConfigManager.Panel.xpLevelsBeforDouble) 
            {
                AdsManagerScript.Instance.ShowInstertitial(_currentAdPacement, delegate (bool success) {});//Don't care about succes
            }
        }
    }

    [CommandHandler]
    public void SaveDefaultConfig()
    {
        ConfigManager.Instance.SaveDefaultConfig();
    }

    /// <summary>
    /// Undoes the RegisterCommandHandlers call made in Initialize.
    /// </summary>
    void OnDestroy()
    {
        CommandHandlers.UnregisterCommandHandlers(this);
    }

    /// <summary>
    /// When the multiplier is off, it starts after a successful "Double" rewarded ad, or at once
    /// for NoAds players. When it is already on, a successful "AddTime" ad extends it instead; that
    /// branch always goes through the rewarded ad call.
    /// </summary>
    public void StartMultiplyer()
    {
        Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
        if (!MultiplyerOn)
        {
            if (NoAds)
            {
                StartMultiplier();
                LogAppEvent("X2Multiplier_skip", "Ads");
            }
            else
            {
                AdsManagerScript.Instance.ShowRewarded("Double", delegate (bool success)
                {
                    if (success)
                    {
                        StartMultiplier();
                        LogAppEvent("X2Multiplier_shown", "Ads");
                    }
                });
            }
        }
        else
        {
            AdsManagerScript.Instance.ShowRewarded("AddTime", delegate (bool success)
            {
                if (success)
                {
                    MultiplyerOn = true;
                    // Extension keeps the unused time. With a 30-minute duration started 20
                    // minutes ago, 10 remain, and an extension of 60 gives _DoubleDuration 70 with
                    // the window restarting now.
                    float remainingMinutes = _DoubleDuration - (float)(DateTime.UtcNow - _MultiplyerStart).TotalMinutes;
                    _DoubleDuration = ConfigManager.Panel.doubleBonusExtend + remainingMinutes;
                    _MultiplyerStart = DateTime.UtcNow;
                    LogAppEvent("AddTime_shown", "Ads");
                    UpdatePushNotifs();
                    RefreshUnlockWithAds();
                    SaveGame();
                }
            });
        }
    }

    /// <summary>
    /// Begins a fresh window of doubleBonusDuration minutes from now, replacing any remaining time.
    /// It then reschedules notifications (one targets the multiplier end), refreshes the
    /// ad-dependent buttons and saves.
    /// </summary>
    private void StartMultiplier()
    {
        MultiplyerOn = true;
        _MultiplyerStart = DateTime.UtcNow;
        _DoubleDuration = ConfigManager.Panel.doubleBonusDuration;
        UpdatePushNotifs();
        RefreshUnlockWithAds();
        SaveGame();
    }

    [CommandHandler]
    void ShowXP(bool value = true)
    {
        XPText.gameObject.SetActive(value);
    }

    /// <summary>
    /// Schedules a local notification only if the player allowed notifications or the panel forces
    /// them. The delay is time minus local now, so callers pass local times. With repeatEveryDay it
    /// repeats every 24 hours from that first delay. The id lets UpdatePushNotifs cancel it before
    /// rescheduling.
    /// </summary>
    static void ScheduleNotification(string body, DateTime time, int id, bool repeatEveryDay = false)
    {
        if (Instance.Settings.allowNotifications || ConfigManager.Panel.forcePushNotifications)
        {
            TimeSpan diff = time - DateTime.Now;
            if (repeatEveryDay)
            {
                Debug.Log("Notif> repeat id:" + id + " scheduled in " + diff.TotalMinutes + " min");
                TimeSpan repeated = new TimeSpan(1, 0, 0, 0);
                LocalNotification.SendRepeatingNotification(id, diff, repeated, "Emoji Craft !", body, new Color32(0xff, 0x44, 0x44, 255), true, true, true, String.Empty, null);
            }
            else
            {
                Debug.Log("Notif> id:" + id + " scheduled in " + diff.TotalMinutes + " min");
                LocalNotification.SendNotification(id, diff, "Emoji Craft !", body, new Color32(0xff, 0x44, 0x44, 255), true, true, true, String.Empty, null);
            }
        }
    }

    /// <summary>
    /// Cancels ids 1 to 5 and rebuilds them from current state, so repeated calls do not stack
    /// duplicates. At most one of line unlock (1), level up (2) and multiplier ended (3) is
    /// scheduled, in that priority. The two daily reminders (4, 5) are always rescheduled.
    /// </summary>
    void UpdatePushNotifs()
    {
        Debug.Log("Notif> Rescheduling Notifs.");
        LocalNotification.CancelNotification(1);
        LocalNotification.CancelNotification(2);
        LocalNotification.CancelNotification(3);
        LocalNotification.CancelNotification(4);
        LocalNotification.CancelNotification(5);
        string suffix = "_android";
        // Income over 30 minutes from all unlocked lines. At 1000 or below, neither the unlock
        // estimate nor the level-up estimate is tried.
        HugeNumber profit30min = CurrentOfflineThroughput(30.0);
        bool scheduled = false;
        if (profit30min > 1000)
        {
            // A money estimate applies only when a next line exists, the XP level already allows
            // it, and the balance does not yet cover its cost.
            if (_currentFactoryLevel < Levels.Count - 1 &&
                _currentXPLevel >= Levels[_currentFactoryLevel + 1].UnlockLevel &&
                CurrentBalance < NextLevelUnlockCost)
            {
                HugeNumber needed = NextLevelUnlockCost - CurrentBalance;
                DateTime estimate = DateTime.Now;
                HugeNumber current = 0;
                int max = 24;
                // Steps forward 30 minutes at a time, for up to 24 steps (12 hours). For example,
                // 5000 needed at 1200 per step takes 5 steps, so the estimate is 2.5 hours from
                // now.
                while (current < needed)
                {
                    estimate = estimate.AddMinutes(30);
                    current += profit30min;
                    max--;
                    if (max <= 0)
                        break;
                }
                // Sent only if the estimated local time falls between 08:00 and 22:59 and is less
                // than 5 hours away. Otherwise the next candidate gets its turn.
                if (estimate.Hour >= 8 && estimate.Hour < 23)
                {
                    if (estimate < DateTime.Now.AddHours(5))
                    {
                        ScheduleNotification(LocalizationManager.Instance.Localize("notif_line" + suffix), estimate, 1);
                        scheduled = true;
                    }
                }
            }
            // XP progress is estimated with the same 30-minute money throughput, stepped the same
            // way.
            if (!scheduled &&
                CurrentXP < NextLevelXpNeeded)
            {
                HugeNumber needed = NextLevelXpNeeded - CurrentXP;
                DateTime estimate = DateTime.Now;
                HugeNumber current = 0;
                int max = 24;
                while (current < needed)
                {
                    estimate = estimate.AddMinutes(30);
                    current += profit30min;
                    max--;
                    if (max <= 0)
                        break;
                }
                if (estimate.Hour >= 8 && estimate.Hour < 23)
                {
                    if (estimate < DateTime.Now.AddHours(5))
                    {
                        ScheduleNotification(LocalizationManager.Instance.Localize("notif_level" + suffix), estimate, 2);
                        scheduled = true;
                    }
                }
            }
        }
        else
        {
            Debug.Log("Notif> Insufficient min gain for notif.");
        }
        // Fallback when nothing else was scheduled: a notification doubleNotifDelay minutes after
        // the multiplier ends, in local time, and only if that moment is still ahead.
        if (!scheduled && MultiplyerOn)
        {
            var time = _MultiplyerStart.ToLocalTime().AddMinutes(_DoubleDuration + ConfigManager.Panel.doubleNotifDelay);
            if (time > DateTime.Now)
                ScheduleNotification(LocalizationManager.Instance.Localize("notif_x2" + suffix), time, 3);
        }
        // The first daily reminder fires 35.3 hours after today's local midnight, which is
        // tomorrow at about 11:18, then repeats every day.
        DateTime todayMorning = DateTime.Now.Date.AddHours(27.0 + 8.3f);
        ScheduleNotification(LocalizationManager.Instance.Localize("notif_nag1" + suffix), todayMorning, 4, true);
        // The second daily reminder first fires 43 hours after today's midnight, which is tomorrow
        // at 19:00.
        DateTime todayEvening = DateTime.Now.Date.AddHours(43);
        ScheduleNotification(LocalizationManager.Instance.Localize("notif_nag2" + suffix), todayEvening, 5, true);
    }

    public static GameScript Instance => _intance;

    /// <summary>
    /// True only once Initialize has finished, including the save load. _intance is set partway
    /// through Initialize, so Instance can be non-null while this is still false.
    /// </summary>
    public static bool IsSaveLoaded
    {
        get
        {
            if (_intance == null) return false;
            return _intance._initialized;
        }
    }

    // Use this for initialization
    void Start()
    {
        FB.Init();
        UpdatePostProcessing();
        if (File.Exists(Path.Combine(Application.persistentDataPath, "gdpr.txt")))
        {
            _GDPRConsentGiven = true;
        }
        Input.multiTouchEnabled = false;
        LoadingMask.SetActive(true);
        StartCoroutine(waitForConfig());
        ResetBadges();
    }

    /// <summary>
    /// Exact match of the device region string against gdpr_zones.
    /// </summary>
    public static bool IsGDPRRegion()
    {
        var region = PreciseLocale.GetRegion();
        return Array.IndexOf(gdpr_zones, region) >= 0;
    }

    /// <summary>
    /// Coroutine that waits frame by frame until ConfigManager reports loaded, then initializes the
    /// game. Players outside the listed regions, or who already consented, get consent recorded at
    /// once and a VIP check. Others see the GDPR popup.
    /// </summary>
    IEnumerator waitForConfig()
    {
        yield return new WaitUntil(() => ConfigManager.IsLoaded);
        Initialize();
        DevBuildIndicator.text = "v" + Application.version + "." + ConfigManager.Instance.CurrentPanel.ToLower();
        if (!_GDPRConsentGiven && IsGDPRRegion())
        {
            Debug.LogWarning("GDPR is applicable");
            PopupLayerGDPR.SetActive(true);
        }
        else
        {
            GiveConsent();
            CheckVIPStatus();
        }
    }

    bool _GDPRConsentGiven = false;

    /// <summary>
    /// Records consent in memory and in a gdpr.txt marker under persistentDataPath, so later
    /// launches skip the popup, then initializes the ad SDK through the ads manager. Only when the
    /// GDPR popup is open does it close it and offer the VIP popup.
    /// </summary>
    public void GiveConsent()
    {
        _GDPRConsentGiven = true;
        string path = Path.Combine(Application.persistentDataPath, "gdpr.txt");
        if (!File.Exists(path))
        {
            File.WriteAllText(path, "OK");
        }
        AdsManagerScript.Instance.initMopub();
        if (PopupLayerGDPR.activeSelf)
        {
            PopupLayerGDPR.SetActive(false);
            VIPPopupTentativeDisplay();
        }
    }

    /// <summary>
    /// Runs once, after config is available. The order matters: lines must exist before
    /// LoadGameSave replays unlocks, and the unlock cost and XP need are computed after the save
    /// has set the levels.
    /// </summary>
    void Initialize()
    {
        foreach (Image mObject in MultiplyerBonusButtons)
        {
            mObject.gameObject.SetActive(false);
        }
        // The config value doubleProfitButtonUX picks one of several prebuilt multiplier buttons,
        // and doubleProfitEmoji picks its icon; the other buttons stay hidden. The chosen button
        // needs children named Icon, InternetNeeded and Video.
        _multiplyerBonusButton = MultiplyerBonusButtons[ConfigManager.Panel.doubleProfitButtonUX];
        _multiplyerText = _multiplyerBonusButton.GetComponentInChildren<Text>();
        _multiplyerIconImage = _multiplyerBonusButton.transform.Find("Icon").GetComponent<Image>();
        _multiplyerIconImage.sprite = MultiplyerStatusIcon.sprite = MultiplyerBonusEmoji[ConfigManager.Panel.doubleProfitEmoji];

        _multiplyerInternetNeeded = _multiplyerBonusButton.transform.Find("InternetNeeded").gameObject;
        _multiplyerVideoImage = _multiplyerBonusButton.transform.Find("Video").GetComponent<Image>();
        // Instance, XPLevel and the static flags that go through _intance work from here on.
        _intance = this;
        //offset visible area on large screens
        float r = (float)Screen.height / Screen.width;
        float ir = 16f / 9f;
        float mir = 4f / 3f;
        float mr = 812f / 375f;
        if (r - 0.001f > ir)
        {
            float by = (r - ir) / (mr - ir);
            Camera.orthographicSize = Mathf.Lerp(7f, 8.4f, by);
            GetComponent<CanvasScaler>().matchWidthOrHeight = 0f;
        }
        if (r + 0.001f < ir)
        {
            float by = (ir - r) / (ir - mir);
            Camera.orthographicSize = Mathf.Lerp(7f, 5.8f, by);
        }
        // Registers the debug command attributes of this instance; OnDestroy removes them.
        CommandHandlers.RegisterCommandHandlers(this);

        // The first line in the scene is the template. Each clone sits 3.5 units higher and 5
        // units deeper than the one before, giving one line per LevelObjects entry.
        GameObject aloneLevel = Levels[0].gameObject;
        for (int i = 1; i < LevelObjects.Length; i++)
        {
            var newLevel = Instantiate(aloneLevel);
            newLevel.transform.localPosition = new Vector3(0, _spacing * i, 5 * i);
            Levels.Add(newLevel.GetComponent<LevelScript>());
        }
        int unlockLevel = 0;
        // Base gain and base cost sequences per line. Each loop pass reads CurrentValue, then
        // advances with Next, so line i gets the i-th term.
        HugeSequence gain = new HugeSequence(ConfigManager.Panel.lineGainStart, ConfigManager.Panel.lineGainMul, 0, 0);
        HugeSequence cost = new HugeSequence(ConfigManager.Panel.lineUpgradeCostStart, ConfigManager.Panel.lineUpgradeCostMul, 0, 0);

        // Turns off 2D collisions between every pair of distinct layers from 5 to 28 (24 × 23
        // ordered pairs), while each layer still collides with itself. Each line gets its own
        // layer through SetLayer(i).
        for (int i = 0; i < 24; i++)
        {
            for (int j = 0; j < 24; j++)
            {
                if (i == j) continue;
                Physics2D.IgnoreLayerCollision(i + 5, j + 5);
            }
        }

        int[] emojiOrder = ConfigManager.Panel.emojiOrder;
        int[] lineMachines = ConfigManager.Panel.lineMachines;
        for (int i = 0; i < LevelObjects.Length; i++)
        {
            HugeNumber nextInput = gain.CurrentValue;
            HugeNumber nextCost = cost.CurrentValue;
            // All three upgrade cost polynomials scale from the line's base cost, so the price
            // ratios between speed, frequency and gain upgrades are the same on every line.
            Levels[i].UpgradeSpeedCosts = new HugeSequencePolynomial(nextCost * 0.5f, nextCost * 0.2, nextCost * 0.2);
            Levels[i].UpgradeFrequencyCosts = new HugeSequencePolynomial(nextCost, nextCost, nextCost);
            Levels[i].UpgradeGainCosts = new HugeSequencePolynomial(nextCost * 2f, nextCost * 2f, nextCost * 10f);
            // emojiOrder maps a line index to an emoji prefab. A missing or out-of-range entry
            // falls back to the prefab with the line's own index.
            if (i < emojiOrder.Length && emojiOrder[i] < LevelObjects.Length)
            {
                Levels[i].InputPrefab = LevelObjects[emojiOrder[i]];
            }
            else
            {
                Levels[i].InputPrefab = LevelObjects[i];
            }
            // Small base inputs use a fixed middle coefficient of 1, larger ones a tenth of the
            // input. Input 50 gives (0, 5, 50), and input 4 gives (0, 1, 4).
            if (nextInput < 10)
            {
                Levels[i].ItemGains = new HugeSequencePolynomial(0, 1, nextInput);
            }
            else
            {
                Levels[i].ItemGains = new HugeSequencePolynomial(0, nextInput * 0.1, nextInput);
            }
            // A line unlocks at the running XP level, then the threshold grows by
            // floor(i^LevelPerLinesPower × LevelPerLinesMul + 1). With power 2 and mul 0.5, the
            // first four lines unlock at 0, 1, 2 and 5. The label shows the level plus one.
            Levels[i].UnlockLevel = unlockLevel;
            Levels[i].UnlockLevelText.SetLocText("lvlformat", (unlockLevel + 1).ToString());
            unlockLevel += Mathf.FloorToInt(Mathf.Pow(i, ConfigManager.Panel.LevelPerLinesPower) * ConfigManager.Panel.LevelPerLinesMul + 1);
            // Machines cycle through lineMachines, so a list shorter than the line count repeats
            // from its start.
            Levels[i].SetProcessor(lineMachines[i % lineMachines.Length]);
            Levels[i].SetLayer(i);
            gain.Next();
            cost.Next();
        }
        // Fog height with no line unlocked. UnlockNextLevelUI offsets from it, so it is read
        // before any unlock.
        _nominalFogY = FogSprite.position.y;
        // With no save, the first line is unlocked here. With a save, LoadGameSave replays the
        // unlocks and restores all state.
        if (!LoadGameSave())
        {
            Debug.Log("No save found");
            UnlockNextLevelUI();
        }
        // 30 fps in battery saving mode, otherwise 60; ToggleBatterySaving applies the same rule.
        Application.targetFrameRate = _settings.batterySaving ? 30 : 60;
        UpdateUnlockCost();
        UpdateLevelXPNeeded();
        UpdateSeenByCamera(Camera.transform.position.y);
        LoadingMask.SetActive(false);
        _initialized = true;
    }

    void UpdateUnlockCost()
    {
        if(_currentFactoryLevel>=0 && _currentFactoryLevel < ConfigManager.Panel.unlockLineCost.Length)
        {
            NextLevelUnlockCost = ConfigManager.Panel.unlockLineCost[_currentFactoryLevel];
        }
        else
        {
            double ratioBase = ConfigManager.Panel.unlockRatioM;
            HugeNumber throuput = 0;
            for (int i = 0; i <= _currentFactoryLevel; i++)
            {
                double ratio = 1.0 + Math.Abs(i - _currentFactoryLevel) * ConfigManager.Panel.unlockRatioA;
                throuput += Levels[i].CurrentNominalThroughput(ratioBase * ratio);
            }
            throuput.Round();
            NextLevelUnlockCost = throuput;
        }

    }

    /// <summary>
    /// XP needed for the next level. While the level has an entry in xpToLevelUp, that value is
    /// used; otherwise it is a weighted throughput sum.
    /// </summary>
    void UpdateLevelXPNeeded()
    {
        if (_currentXPLevel < ConfigManager.Panel.xpToLevelUp.Length)
        {
            NextLevelXpNeeded = ConfigManager.Panel.xpToLevelUp[_currentXPLevel];
        }
        else
        {
            int maxLineUnlock = 1;
            for (; maxLineUnlock < Levels.Count - 1; maxLineUnlock++)
            {
                if (Levels[maxLineUnlock + 1].UnlockLevel > _currentXPLevel) break;
            }
            NextLevelXpNeeded = 0;
            // The level factor grows with the levels gained since line m unlocked: XP level 3 over
            // unlock level 2 gives 1 + xpToLeveRatioL. Only lines before m enter the sum, each
            // weighted by 1 + (m − i) × xpToLeveRatioA.
            double ratioLevelKoef = 1.0 + (_currentXPLevel - Levels[maxLineUnlock].UnlockLevel) * ConfigManager.Panel.xpToLeveRatioL;
            for (int i = 0; i < maxLineUnlock; i++)
            {
                double ratio = 1.0 + Math.Abs(i - maxLineUnlock) * ConfigManager.Panel.xpToLeveRatioA;
                NextLevelXpNeeded += Levels[i].CurrentNominalThroughput(ConfigManager.Panel.xpToLeveRatioM * ratioLevelKoef * ratio);
            }
        }
    }

    #region CommandHander

    /// <summary>
    /// Debug command: unlocks every remaining line for free, recomputing the cost after each one so
    /// the following line's label has a value.
    /// </summary>
    [CommandHandler]
    public void UnlockAll()
    {
        while (_currentFactoryLevel < Levels.Count - 1)
        {
            UnlockNextLevelUI();
            UpdateUnlockCost();
        }
    }

    [CommandHandler]
    public void BigMoney()
    {
        CurrentBalance.Set(1,60);
    }

    [CommandHandler]
    public void SetBalance(float value, int exponent = 0)
    {
        CurrentBalance.Set(value, (ulong)exponent);
        CurrentBalance.Reduce();
    }

    [CommandHandler]
    public void SetLevel(int value = 0)
    {
        _currentXPLevel = value;
    }

    /// <summary>
    /// Debug commands below take line and prefab numbers modulo their counts, so any non-negative
    /// number maps to an existing entry.
    /// </summary>
    [CommandHandler]
    public void SetMachine(int line, int machine)
    {
        int lineIndex = line % this.Levels.Count;
        this.Levels[lineIndex].SetProcessor(machine % Levels[lineIndex].Processors.Count);
    }

    [CommandHandler]
    public void SetEmoji(int line, int emoji)
    {
        int lineIndex = line % this.Levels.Count;
        this.Levels[lineIndex].InputPrefab = this.LevelObjects[emoji % this.LevelObjects.Length];
        this.Levels[lineIndex].ClearObjects();
    }

    [CommandHandler]
    public void SetLineLevels(int line, int gain, int freq, int speed)
    {
        int lineIndex = line % this.Levels.Count;
        this.Levels[lineIndex].SetLevel(gain, freq, speed);
    }

    [CommandHandler]
    public bool AutoPlay {get; set;}

    public int FactoryLevel => _currentFactoryLevel;

    public static int XPLevel => _intance._currentXPLevel;

    /// <summary>
    /// Debug command: sets the time scale directly and starts a mushroomDuration timer, after which
    /// Update sets the scale back to 1.
    /// </summary>
    [CommandHandler]
    public void SpeedBonus(float speed = 4.0f)
    {
        Time.timeScale = speed;
        _TimeBoostFinish = DateTime.UtcNow.AddMinutes(ConfigManager.Panel.mushroomDuration);
    }

    /// <summary>
    /// Debug command: makes the floating bonus due on the next Update, which still needs an XP
    /// level above 0 and no frenzy.
    /// </summary>
    [CommandHandler]
    public void SpawnBonus()
    {
        _nextBonus = DateTime.UtcNow;
    }

    /// <summary>
    /// Debug command: deletes the save, zeroes the static balance and XP (static fields survive a
    /// scene reload), and reloads the scene, which runs Start and Initialize again.
    /// </summary>
    [CommandHandler]
    public void ResetSave()
    {
        string path = Path.Combine(Application.persistentDataPath, "save.json");
        if (File.Exists(path))
        {
            File.Delete(path);
        }
        CurrentBalance = 0;
        CurrentXP = 0;
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }
    #endregion

    #region Queries
    void UnlockNextLevelUI()
    {
        if (_currentFactoryLevel < Levels.Count - 1)
        {
            _currentFactoryLevel++;
            if(_currentFactoryLevel==1)
            {
                _nextBonus = DateTime.UtcNow.AddSeconds(30);
            }
            UpdateUnlockCost();
            Levels[_currentFactoryLevel].Unlock();
            if (_currentFactoryLevel < Levels.Count - 1)
            {
                Levels[_currentFactoryLevel + 1].UnlockCostText.text = "$" + NextLevelUnlockCost.ToString();
            }
            FogSprite.position = new Vector3(0, _nominalFogY - _currentFactoryLevel * _spacing, 2 + _currentFactoryLevel * 5);
        }
    }

    /// <summary>
    /// Parameterless overload for UI event bindings; it pays with balance.
    /// </summary>
    public void UnlockNextLevel() { UnlockNextLevel(false); }

    /// <summary>
    /// The next line must already be allowed by XP level. The ad path needs unlockWithAdsNeeded
    /// completed views; otherwise the balance must cover NextLevelUnlockCost, which is deducted.
    /// After an unlock, at most one query popup appears (notifications before rating), then the
    /// game is saved and notifications rescheduled.
    /// </summary>
    public void UnlockNextLevel(bool withAds)
    {
        if (_currentFactoryLevel < Levels.Count - 1)
        {
            LevelScript _nextLevel = Levels[_currentFactoryLevel + 1];
            if (_currentXPLevel >= _nextLevel.UnlockLevel)
            {
                bool unlock = false;
                if (withAds && _unlockWithAdsCount >= ConfigManager.Panel.unlockWithAdsNeeded)
                    unlock = true;
                else if (!withAds && CurrentBalance >= NextLevelUnlockCost)
                {
                    unlock = true;
                    CurrentBalance -= NextLevelUnlockCost;
                }
                if (unlock)
                {
                    ConfigManager.Instance.UpdatePanels();
                    Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
                    _unlockWithAdsCount = 0;
                    UnlockNextLevelUI();
                    UpdateProgress("Line", _currentFactoryLevel);
                    if (!AskPushNotifs(false))
                    {
                        AskRating(false);
                    }
                    SaveGame();
                    UpdatePushNotifs();
                    LogAppEvent("UnlockedLine", "Progression", null, new Dictionary<string, object> { { "line", _currentFactoryLevel } }, true);
                }
            }
            // Runs even when nothing unlocked, so the ad unlock counter and buttons stay current.
            RefreshUnlockWithAds();
        }
    }

    /// <summary>
    /// Asks only after lineUnlockBeforeRating lines, once hoursBetweenRatingPopups have passed, and
    /// never again for an app version the player already accepted for; force skips all three
    /// checks. The ask time is stored before the answer, so declining also starts the wait. Returns
    /// whether the popup was shown.
    /// </summary>
    [CommandHandler]
    bool AskRating(bool force = false)
    {
        bool canAsk = _currentFactoryLevel >= ConfigManager.Panel.lineUnlockBeforeRating &&
                    DateTime.Now >= _queriesState.lastRatingAskTime.AddHours(ConfigManager.Panel.hoursBetweenRatingPopups) &&
                    Application.version != _queriesState.lastRatingVersion;
        if (canAsk || force)
        {
            _queriesState.lastRatingAskTime = DateTime.Now;
            ShowQuestion("popuprating", "no", "yes", RatingPicto, delegate (bool success) {
                if (success)
                {
                    LogAppEvent("Rating_ask", "Rating", null, new Dictionary<string, object> { { "accept", true } });
                    _queriesState.lastRatingVersion = Application.version;
                    VisitRating();
                }
                else
                {
                    LogAppEvent("Rating_ask", "Rating", null, new Dictionary<string, object> { { "accept", false } });
                }
            });
            return true;
        }
        return false;
    }

    /// <summary>
    /// Same pattern as AskRating, but force never overrides notifications that are already allowed
    /// or forced by config. Accepting stores the setting and saves at once. The return value lets
    /// UnlockNextLevel skip the rating popup.
    /// </summary>
    [CommandHandler]
    bool AskPushNotifs(bool force = false)
    {
        bool canAsk = _currentFactoryLevel >= ConfigManager.Panel.lineUnlockBeforePushNotif &&
                      DateTime.Now >= _queriesState.lastNotifAskTime.AddHours(ConfigManager.Panel.hoursBetweenNotifsPopups);
        bool isAllowed = Instance.Settings.allowNotifications || ConfigManager.Panel.forcePushNotifications;
        if ((canAsk || force) && !isAllowed)
        {
            _queriesState.lastNotifAskTime = DateTime.Now;
            ShowQuestion("notifpopup", "no", "yes", NotifsPicto, delegate (bool success) {
                if (success)
                {
                    LogAppEvent("Notifs_ask", "Notifs", null, new Dictionary<string, object> { { "accept", true } });
                    Instance.Settings.allowNotifications = true;
                    Instance.SaveGame();
                }
                else
                {
                    LogAppEvent("Notifs_ask", "Notifs", null, new Dictionary<string, object> { { "accept", false } });
                }
            });
            return true;
        }
        return false;
    }
    #endregion

    #region Update
    /// <summary>
    /// First touch while a finger is down, otherwise the mouse. Multitouch is off from Start, so
    /// one touch is tracked.
    /// </summary>
    public Vector2 PointerPosition
    {
        get
        {
            if (Input.touches.Length > 0)
            {
                return Input.touches[0].position;
            }

            return Input.mousePosition;
        }
    }

    public DateTime LastFrenzy => _LastFrenzy;
    
    /// <summary>
    /// Records where the press began and the camera height at that moment; scrolling is measured
    /// from these values, and _prevX starts the power swipe.
    /// </summary>
    public void PointerDown()
    {
        _downY = PointerPosition.y;
        _downCamY = CameraTransform.localPosition.y;
        _prevX = PointerPosition.x;
        _isPointerDown = true;
        _isScrolling = false;
    }

    public void PointerUp()
    {
        _isPointerDown = false;
        _isScrolling = false;
    }
    
    /// <summary>
    /// Per-frame work in unscaled time, so speed boosts and frenzy do not change scrolling or
    /// timers. Input and camera run only while no popup is open, followed by bonus spawning, the
    /// speed boost timer and the power swipe timer.
    /// </summary>
    private void Update()
    {
        // Set before the initialization check, so shaders get an unscaled clock even while
        // loading.
        Shader.SetGlobalFloat("UnscaledTime", Time.unscaledTime);
        if (!_initialized) return;
        float dt = Time.unscaledDeltaTime;
        UpgradeButton.UpdateBigIncrements();
        LocalNotification.ClearNotifications();
        bool isPop = SettingsPopup.activeSelf || PopupLayer.activeSelf || PopupLayerGDPR.activeSelf || VIPPopupLayer.activeSelf;
        //Input
        if (!isPop)
        {
            // Press and release are polled from mouse button 0 here, which is what calls
            // PointerDown and PointerUp.
            bool move = Input.GetMouseButton(0);
            if (move && !_isPointerDown) PointerDown();
            if (!move && _isPointerDown) PointerUp();

            // World units per screen pixel: the orthographic view height (2 × size) over the pixel
            // height. camBorder is the highest resting camera y.
            float pixelSize = Camera.orthographicSize * 2 / Screen.height;
            float camBorder = _spacing * Levels.Count;
            // The scroll bar fades in over 0.1 s while dragging or coasting and fades out over 1 s
            // once still. _isBarVisible keeps the tween from restarting every frame.
            if (_isScrolling || _prevCamVelocity != 0)
            {
                if (!_isBarVisible)
                {
                    ScrollerBG.DOKill(false);
                    ScrollerCursor.DOKill(false);
                    ScrollerBG.DOColor(new Color(1, 1, 1, 0.1f), 0.1f);
                    ScrollerCursor.DOColor(new Color(1, 1, 1, 0.4f), 0.1f);
                }
                _isBarVisible = true;
            }
            else
            {
                if (_isBarVisible)
                {
                    ScrollerBG.DOKill(false);
                    ScrollerCursor.DOKill(false);
                    ScrollerBG.DOColor(new Color(1, 1, 1, 0.0f), 1.0f);
                    ScrollerCursor.DOColor(new Color(1, 1, 1, 0.0f), 1.0f);
                }
                _isBarVisible = false;
            }
            float prevCamy = Camera.transform.position.y;
            if (_isPointerDown)
            {
                //Touch or click
                Vector3 worldPos = Camera.ScreenToWorldPoint(new Vector3(PointerPosition.x, PointerPosition.y, 0));
                //Power Swipe
                if (worldPos.x >= _prevX)
                {
                    int activeLine = Mathf.FloorToInt((worldPos.y + 1.2f) / _spacing);
                    for (int i = activeLine - _PowerBoostMode; i <= activeLine + _PowerBoostMode; i++)
                    {
                        if (i >= 0 && i < Levels.Count)
                            Levels[i].Boost((worldPos.x - _prevX) * 50, i == activeLine ? -500 : worldPos.x);
                    }
                }
                _prevX = worldPos.x;

                //Scroll
                float prevY = PointerPosition.y;
                bool wasScrolling = _isScrolling;
                // Scrolling starts only after the pointer has moved more than 0.55 inch vertically
                // from the press (pixels over Screen.dpi), so taps and sideways swipes leave the
                // camera still. Once started it lasts until release.
                if (Mathf.Abs(PointerPosition.y - _downY) / Screen.dpi > 0.55f)
                {
                    _isScrolling = true;
                }
                if (_isScrolling)
                {
                    // The camera follows the finger one-to-one in world units. Past either end the
                    // overshoot goes through Amortize and stays under one unit: dragging 3 units
                    // below the bottom leaves the camera at −0.75.
                    float camy = _downCamY + (_downY - prevY) * pixelSize;
                    if (camy < 0)
                    {
                        camy = -Amortize(-camy);
                    }
                    else if (camy > camBorder)
                    {
                        camy = camBorder + Amortize(camy - camBorder);
                    }
                    camy = Mathf.Clamp(camy, -2.5f, camBorder + 2.5f);
                    // Velocity is sampled only from the second scrolling frame on and is capped at
                    // ±60 units per second, for the fling after release.
                    if(wasScrolling && _isScrolling && dt>0)
                    {
                        _prevCamVelocity = (camy - CameraTransform.position.y) / dt;
                        if (_prevCamVelocity > 60.0f) _prevCamVelocity = 60.0f;
                        else if (_prevCamVelocity < -60.0f) _prevCamVelocity = -60.0f;
                        
                    }
                    CameraTransform.position = new Vector3(0, camy, -10);
                }
            }
            else//if mouse not pressed
            {
                float camy = CameraTransform.position.y;
                // After release the fling slows by 150 units per second squared, so 60 falls to 0
                // in 0.4 seconds.
                if (_prevCamVelocity > 0.0f)
                {
                    _prevCamVelocity = Mathf.Max(0.0f, _prevCamVelocity - dt * 150);
                }
                else if (_prevCamVelocity < 0.0f)
                {
                    _prevCamVelocity = Mathf.Min(0.0f, _prevCamVelocity + dt * 150);
                }
                camy += _prevCamVelocity * dt;
                // Below 0 the camera eases back up at a rate proportional to the overshoot, and
                // the fling stops. At −1, one 60 fps frame moves it to about −0.83.
                if (camy < 0)
                {
                    camy = Mathf.Min(0, camy + dt * -camy * 10);
                    _prevCamVelocity = 0.0f;
                }
                else if (camy > camBorder)
                {
                    // Past the top, the camera eases back down toward camBorder at a rate
                    // proportional to the overshoot, and the fling is cancelled.
                    camy = Mathf.Max(camBorder, camy - dt * (camy - camBorder) * 10);
                    _prevCamVelocity = 0.0f;
                }
                camy = Mathf.Clamp(camy, -2.5f, camBorder + 2.5f);
                CameraTransform.position = new Vector3(0, camy, -10);
            }

            float updatedCamy = Camera.transform.position.y;
            // Line visibility is recomputed only when the camera actually moved.
            if (prevCamy != updatedCamy)
            {
                UpdateSeenByCamera(updatedCamy);
            }
            RectTransform cursorRect = ScrollerCursor.rectTransform;
            // Camera height as a 0..1 fraction of camBorder, mapped onto the scroll cursor's
            // anchored y from −1210 to 1210.
            float fCam = Mathf.Clamp01(CameraTransform.position.y / camBorder);
            cursorRect.anchoredPosition = new Vector2(0, -1210 + fCam * 2420);
        }
        //Bonus
        if (DateTime.UtcNow > _nextBonus && _currentXPLevel > 0 && !_inFrenzy)
        {
            // When a floating bonus is due (XP level above 0, no frenzy), the next one is
            // scheduled first and the static NextIsBonus flag is set.
            ScheduleNextBonus();
            NextIsBonus = true;
        }
        //Timer
        if (Time.timeScale > 1)
        {
            // The speed boost timer runs only outside a frenzy, whose tweens drive Time.timeScale.
            // When the boost ends the scale goes back to 1.
            if (!_inFrenzy)
            {
                if (DateTime.UtcNow > _TimeBoostFinish)
                {
                    Time.timeScale = 1;
                    SpeedBonusStatus.gameObject.SetActive(false);
                }
                else
                {
                    TimeSpan mushTimer = _TimeBoostFinish - DateTime.UtcNow;
                    SpeedBonusStatus.gameObject.SetActive(true);
                    // Fill is remaining over total minutes, so 3 of 10 minutes left gives 0.3; the
                    // text shows MM:SS.
                    SpeedBonusFill.fillAmount = (float)(mushTimer.TotalMinutes / ConfigManager.Panel.mushroomDuration);
                    SpeedBonusText.text = mushTimer.Minutes.ToString("D2") + ":" + mushTimer.Seconds.ToString("D2");
                }
            }
        }
        else
        {
            SpeedBonusStatus.gameObject.SetActive(false);
        }

        // VIP forces power mode 4 every frame, with a full bar and a VIP label instead of a
        // countdown. Others drop to mode 0 once _PowerBoostFinish passes.
        if (_PowerBoostMode > 0 || _settings.vipMember)
        {
            if (_settings.vipMember)
            {
                _PowerBoostMode = 4;
                PowerBonusStatus.gameObject.SetActive(true);
                PowerBonusFill.fillAmount = 1.0f;
                PowerBonusText.SetLocText("viptag");                
            }
            else if (DateTime.UtcNow > _PowerBoostFinish)
            {
                _PowerBoostMode = 0;
                PowerBonusStatus.gameObject.SetActive(false);
            }
            else
            {
                TimeSpan powerTimer = _PowerBoostFinish - DateTime.UtcNow;
                PowerBonusStatus.gameObject.SetActive(true);
                PowerBonusFill.fillAmount = (float)(powerTimer.TotalMinutes / ConfigManager.Panel.powerDuration);
                PowerBonusText.text = powerTimer.Minutes.ToString("D2") + ":" + powerTimer.Seconds.ToString("D2");
            }
        }
        else
        {
            PowerBonusStatus.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Clears delivered notifications; runs at start, on resume and after the away bonus is taken.
    /// </summary>
    private void ResetBadges()
    {        
        LocalNotification.ClearNotifications();
    }

    /// <summary>
    /// Marks a line as seen when its y lies within the orthographic half height plus one line
    /// spacing of the camera; with size 7 that is 10.5 units.
    /// </summary>
    private void UpdateSeenByCamera(float curCamy)
    {
        for (int i = 0; i < Levels.Count; i++)
        {
            Levels[i].SeenByCamera = Math.Abs(curCamy - Levels[i].transform.position.y) < Camera.orthographicSize + _spacing;
        }
    }

    /// <summary>
    /// Sets the next floating bonus a random number of minutes ahead. The early-game range applies
    /// while the XP level is below xpLevelsBeforDouble, the normal range afterwards.
    /// </summary>
    void ScheduleNextBonus()
    {
        if (_currentXPLevel < ConfigManager.Panel.xpLevelsBeforDouble)
        {
            _nextBonus = DateTime.UtcNow.AddMinutes(UnityEngine.Random.Range(ConfigManager.Panel.bonusMinMinutesBeforeDouble, ConfigManager.Panel.bonusMaxMinutesBeforeDouble));
        }
        else
        {
            _nextBonus = DateTime.UtcNow.AddMinutes(UnityEngine.Random.Range(ConfigManager.Panel.bonusMinMinutes, ConfigManager.Panel.bonusMaxMinutes));
        }
    }

    /// <summary>
    /// Each successful "Unlock" rewarded view adds one to the counter. Reaching unlockWithAdsNeeded
    /// unlocks the next line through the ad path, which resets the counter.
    /// </summary>
    public void UnlockWithAds()
    {
        AdsManagerScript.Instance.ShowRewarded("Unlock", delegate (bool success) {
            if (success)
            {
                _unlockWithAdsCount++;
                if (_unlockWithAdsCount >= ConfigManager.Panel.unlockWithAdsNeeded)
                    UnlockNextLevel(true);
            }
            RefreshUnlockWithAds();
        });
    }
    #endregion

    #region LaterUpdate
    bool _initialized = false;
    float _prevCamVelocity = 0.0f;
    bool _isBarVisible;
    /// <summary>
    /// Throttle timestamps for LateUpdate. _lastAdCheck2 paces the one-second ad button refresh;
    /// _lastAdCheck is reset by both the popup refresh and the multiplier button refresh.
    /// </summary>
    System.DateTime _lastAdCheck = System.DateTime.UtcNow, _lastAdCheck2 = System.DateTime.UtcNow;
    /// <summary>
    /// _inFreeFill keeps LateUpdate from resizing the XP bar during the fill animation. _inFrenzy
    /// pauses bonus spawning and the speed boost timer.
    /// </summary>
    bool _inFreeFill = false, _inFrenzy = false;
    /// <summary>
    /// Frenzy intensity from 0 to 1, tweened by StartFrenzy and read by the post-processing and the
    /// haptic ticks.
    /// </summary>
    public float FrienzyRatio;
    public static bool NextIsBonus = false;

    /// <summary>
    /// Redraws the HUD after Update: ad-dependent buttons on throttled timers, balance, XP bar,
    /// level-up button, multiplier countdown and tutorials. It also ends the multiplier once its
    /// window has elapsed.
    /// </summary>
    private void LateUpdate()
    {
        if (!_initialized) return;
        // At full intensity the countdown drains 4 per second, so a haptic tick fires every 0.25
        // seconds; at intensity 0 it never fires.
        NextFrenzyTick -= FrienzyRatio * 4 * Time.unscaledDeltaTime;
        if (NextFrenzyTick <= 0)
        {
            NextFrenzyTick = 1.0f;
            Haptic(iOSHapticFeedback.iOSFeedbackType.SelectionChange);
        }
        if (DateTime.UtcNow > _lastAdCheck2.AddSeconds(1))
        {
            RefreshUnlockWithAds();
            _lastAdCheck2 = DateTime.UtcNow;
        }
        if (PopupLayer.activeSelf && !string.IsNullOrEmpty(_currentAdPacement) && DateTime.UtcNow > _lastAdCheck.AddSeconds(0.5))
        {
            RefreshBonusButtons(_currentAdPacement);
            _lastAdCheck = DateTime.UtcNow;
        }
        // VIP members see the daily frenzy button once DailyFrenzyIntervalHours have passed since
        // the last daily frenzy ended.
        DailyFrenzyButton.SetActive(IsVIP && DateTime.UtcNow > _LastDailyFrenzy.AddHours(ConfigManager.Panel.DailyFrenzyIntervalHours));
        // Every 2 seconds while the multiplier is off, its button shows from XP level 2 and is
        // pressable only if ads are skipped or a "Double" ad is ready. Otherwise it is dark and
        // its trigger is off, with the internet notice when offline.
        if (!MultiplyerOn && DateTime.UtcNow > _lastAdCheck.AddSeconds(2))
        {
            RefreshUnlockWithAds();
            _multiplyerBonusButton.gameObject.SetActive(_currentXPLevel >= 2);
            _lastAdCheck = DateTime.UtcNow;
            _multiplyerVideoImage.gameObject.SetActive(!NoAds);
            if (NoAds || AdsManagerScript.Instance.IsRewardedAdAvailable("Double"))
            {
                _multiplyerBonusButton.color = Color.white;
                _multiplyerText.color = _multiplyerIconImage.color = _multiplyerVideoImage.color = Color.white;
                _multiplyerBonusButton.material = ShineUIMaterial;
                _multiplyerInternetNeeded.SetActive(false);
                _multiplyerText.color = _multiplyerVideoImage.color = Color.white;
                _multiplyerBonusButton.GetComponent<EventTrigger>().enabled = true;
            }
            else
            {
                _multiplyerBonusButton.material = null;
                _multiplyerBonusButton.color = _multiplyerIconImage.color = _multiplyerText.color = _multiplyerVideoImage.color = new Color32(60, 60, 60, 255);
                _multiplyerBonusButton.GetComponent<EventTrigger>().enabled = false;
                _multiplyerInternetNeeded.SetActive(Application.internetReachability == NetworkReachability.NotReachable);
            }
            DoubleGainsText.SetLocText("gainmultformat", ((int)ConfigManager.Panel.doubleBonusDuration).ToString());
        }
        //Balance
        if (CurrentBalance > 1000)
        {
            // Above 1000 the long form is followed by a smaller short form on a second line.
            BalanceText.text = "$" + CurrentBalance.ToLongString() + "  <size=30>\n" + CurrentBalance.ToString() + "</size>";
        }
        else
        {
            BalanceText.text = "$" + CurrentBalance.ToLongString();
        }
        //XP
        
        XPText.text = CurrentXP.ToString() + " / " + NextLevelXpNeeded.ToString();
        //Unlock
        if (_currentFactoryLevel < Levels.Count - 1)
        {
            // The next line shows a locked button until the XP level reaches its unlock level,
            // then the buy button. The buy button turns green with shine only when the balance
            // covers the cost.
            LevelScript _nextLevel = Levels[_currentFactoryLevel + 1];
            if (_currentXPLevel < _nextLevel.UnlockLevel)
            {
                _nextLevel.ButtonLocked.gameObject.SetActive(true);
                _nextLevel.ButtonUnlock.gameObject.SetActive(false);
                _nextLevel.ButtonUnlockWithAds.gameObject.SetActive(false);
            }
            else
            {
                _nextLevel.ButtonLocked.gameObject.SetActive(false);
                _nextLevel.ButtonUnlock.gameObject.SetActive(true);
                // The ad unlock button appears when the next line's index is at least
                // unlockLineWithAdsStart. With a value of 3 it first appears for the fourth line.
                _nextLevel.ButtonUnlockWithAds.gameObject.SetActive(_currentFactoryLevel >= ConfigManager.Panel.unlockLineWithAdsStart - 1);
                _nextLevel.UnlockCostText.text = "$" + NextLevelUnlockCost.ToString();
                if (CurrentBalance >= NextLevelUnlockCost)
                {
                    _nextLevel.ButtonUnlock.color = new Color(0.31f, 0.74f, 0.28f);
                    _nextLevel.ButtonUnlock.material = ShineUIMaterial;
                }
                else
                {
                    _nextLevel.ButtonUnlock.color = new Color(0.2f, 0.2f, 0.2f);
                    _nextLevel.ButtonUnlock.material = null;
                }
            }
        }     
        for (int i = 0; i <= _currentFactoryLevel; i++)
        {
            Levels[i].UpdateButtons();
        }
        // Progress toward the next level, capped at 1. The bar width runs from 58 to 678, so
        // halfway gives 368.
        double xpRatio = CurrentXP.Ratio(NextLevelXpNeeded);
        if (xpRatio > 1.0) xpRatio = 1.0;
        if (!_inFreeFill)
        {
            LevelBar.rectTransform.sizeDelta = new Vector2(Mathf.Lerp(58, 678, (float)xpRatio), 49);
        }

        LevelText.SetLocText("lvlformat", (_currentXPLevel + 1).ToString());
        // A full bar enables level-up. Otherwise the free-fill button replaces the disabled
        // level-up button when a fill is allowed, no fill is running and no popup is open.
        if (xpRatio == 1.0)
        {
            LevelUpButton.gameObject.SetActive(true);
            FreeFillButton.gameObject.SetActive(false);
            LevelUpButtonOff.gameObject.SetActive(false);
        }
        else
        {
            LevelUpButton.gameObject.SetActive(false);
            bool canFreeFill = _canFreeRefill && !_inFreeFill && !PopupLayer.activeSelf;
            FreeFillButton.gameObject.SetActive(canFreeFill);
            LevelUpButtonOff.gameObject.SetActive(!canFreeFill);
        }
        //Multiplyer
        if (MultiplyerOn)
        {
            DateTime now = DateTime.UtcNow;
            TimeSpan elapsed = now - _MultiplyerStart;
            // The multiplier ends once elapsed minutes pass _DoubleDuration. Remaining time shows
            // as H:MM:SS from one hour up, else MM:SS.
            if (elapsed.TotalMinutes > _DoubleDuration)
            {
                MultiplyerOn = false;
                _multiplyerBonusButton.gameObject.SetActive(true);
                MultiplyerBonusStatus.gameObject.SetActive(false);
            }
            else
            {
                _multiplyerBonusButton.gameObject.SetActive(false);
                MultiplyerBonusStatus.gameObject.SetActive(true);
                MultiplyerBonusFill.fillAmount = (_DoubleDuration - (float)elapsed.TotalMinutes) / _DoubleDuration;
                TimeSpan remTimer = _MultiplyerStart.AddMinutes(_DoubleDuration) - now;
                if (remTimer.Hours > 0)
                {
                    MultiplyerBonusText.text = remTimer.Hours.ToString() + ":" + remTimer.Minutes.ToString("D2") + ":" + remTimer.Seconds.ToString("D2");
                }
                else
                {
                    MultiplyerBonusText.text = remTimer.Minutes.ToString("D2") + ":" + remTimer.Seconds.ToString("D2");
                }
            }
        }
        // Debug autoplay: every frame it tries to level up, unlock the next line and buy every
        // upgrade on every line.
        if (AutoPlay)
        {
            LevelUpClicked();
            UnlockNextLevel();
            for (int i = 0; i < Levels.Count; i++)
            {
                Levels[i].NexSpeedLevel();
                Levels[i].NexFrequencyLevel();
                Levels[i].NexGainLevel();
            }
        }

        if (Camera.transform.position.y > 4.5f)
        {
            _hasScrolled = true;
        }
        // Tutorial hints are updated only while the XP level is below 6 or the current line index
        // is below 2. The scroll hint is handled apart from them, until the camera has once risen
        // above 4.5.
        if (_currentXPLevel < 6 || _currentFactoryLevel < 2)
        {
            TutorialSwipe.SetActive(_currentFactoryLevel == 0 && !Levels[0].HasBeenUpgraded && !Levels[0].CanUpgrade);
            TutorialUpgrade.SetActive(_currentFactoryLevel == 0 && CurrentBalance > 0 && !Levels[0].HasBeenUpgraded && Levels[0].CanUpgrade);
            TutorialLevelUp.SetActive(_currentXPLevel == 0 && CurrentXP >= NextLevelXpNeeded);
            TutorialUnlock.SetActive(_currentFactoryLevel == 0 && _currentXPLevel >= Levels[1].UnlockLevel && CurrentBalance >= NextLevelUnlockCost);
            TutorialGrabBonus.SetActive(_currentXPLevel < 5);
        }
        TutorialScroll.SetActive(!_hasScrolled && _currentXPLevel >= 2 && _currentFactoryLevel >= 1);
    }

    /// <summary>
    /// Refreshes every ad-dependent control: the add-time offer, the free fill flag, the ad unlock
    /// button and counter on the next line, and each unlocked line's free upgrade button.
    /// LateUpdate calls it every second, and it also runs after ad results, unlocks and loads.
    /// </summary>
    public void RefreshUnlockWithAds()
    {
        if (MultiplyerOn)
        {
            TimeSpan elapsed = DateTime.UtcNow - _MultiplyerStart;
            float remainingMinutes = _DoubleDuration - (float)elapsed.TotalMinutes;
            // Add-time is offered only while fewer than doubleBonusDuration minutes remain, the XP
            // level reaches xpLevelsBeforDoubleExtend and an AddTime ad is ready.
            MultiplyerAddTime.SetActive(remainingMinutes < ConfigManager.Panel.doubleBonusDuration && _currentXPLevel >= ConfigManager.Panel.xpLevelsBeforDoubleExtend && AdsManagerScript.Instance.IsRewardedAdAvailable("AddTime"));
            MultiplyerAddText.SetLocText("gainaddformat", ConfigManager.Panel.doubleBonusExtend.ToString());
        }
        else
        {
            MultiplyerAddTime.SetActive(false);
        }

        // Free fill needs XP level fillWithAdsLevel, fillWithAdsCoolDown minutes since the last
        // level-up, and a ready Fill ad.
        _canFreeRefill = _currentXPLevel >= ConfigManager.Panel.fillWithAdsLevel && DateTime.UtcNow >= _lastLevelUpTime.AddMinutes(ConfigManager.Panel.fillWithAdsCoolDown) && AdsManagerScript.Instance.IsRewardedAdAvailable("Fill");
        if (_currentFactoryLevel < Levels.Count - 1)
        {
            LevelScript _nextLevel = Levels[_currentFactoryLevel + 1];
            if (AdsManagerScript.Instance.IsRewardedAdAvailable("Unlock"))
            {
                _nextLevel.ButtonUnlockWithAds.color = new Color(0.31f, 0.74f, 0.28f);
                _nextLevel.ButtonUnlockWithAds.material = ShineUIMaterial;
                _nextLevel.ButtonUnlockWithAds.GetComponent<EventTrigger>().enabled = true;
            }
            else
            {
                _nextLevel.ButtonUnlockWithAds.color = new Color(0.2f, 0.2f, 0.2f);
                _nextLevel.ButtonUnlockWithAds.material = null;
                _nextLevel.ButtonUnlockWithAds.GetComponent<EventTrigger>().enabled = false;
            }
            _nextLevel.UnlockWithAdsCostText.text = _unlockWithAdsCount.ToString() + "/" + ConfigManager.Instance.PanelConfig.unlockWithAdsNeeded;
        }
        bool canUpgradeWithAds = AdsManagerScript.Instance.IsRewardedAdAvailable("Upgrade");
        Color disabledColor = new Color(0.61f, 0.61f, 0.61f);
        for (int i = 0; i <= _currentFactoryLevel; i++)
        {
            LevelScript _level = Levels[i];
            if (i < ConfigManager.Panel.upgradeWithAdsLineStart || _level.IsMaxed)
            {
                _level.AdUpgradeButton.gameObject.SetActive(false);
            }
            else
            {
                _level.AdUpgradeButton.gameObject.SetActive(true);
                // A stored time in the future is pulled back to now, so the cooldown restarts
                // instead of running until that time.
                if (_level.LastUpgradeWithAds > DateTime.UtcNow)
                {
                    _level.LastUpgradeWithAds = DateTime.UtcNow;
                }
                TimeSpan elapsed = DateTime.UtcNow - _level.LastUpgradeWithAds;
                double mins = elapsed.TotalMinutes;
                bool canFreeUpgrade = false;
                if (mins < ConfigManager.Panel.upgradeWithAdsCooldown)
                {
                    // Remaining cooldown as M:SS. A 5-minute cooldown with 90 seconds elapsed
                    // leaves 210 seconds, shown as 3:30.
                    int leftTime = (int)(60.0f * ConfigManager.Panel.upgradeWithAdsCooldown - elapsed.TotalSeconds);
                    int secs = leftTime % 60;
                    int mns = leftTime / 60;
                    _level.AdUpgradeText.SetLocText(mns + ":" + secs.ToString("00"));
                }
                else
                {
                    _level.AdUpgradeText.SetLocText("freeupgrade");
                    canFreeUpgrade = true;
                }
                if (canFreeUpgrade && canUpgradeWithAds)
                {
                    _level.AdUpgradeButton.color = new Color(0.31f, 0.74f, 0.28f);
                    _level.AdUpgradeText.color = Color.white;
                    _level.AdUpgradeButton.material = ShineUIMaterial;
                    _level.AdUpgradeButton.GetComponent<EventTrigger>().enabled = true;
                }
                else
                {
                    _level.AdUpgradeButton.color = _level.AdUpgradeText.color = disabledColor;
                    _level.AdUpgradeButton.material = null;
                    _level.AdUpgradeButton.GetComponent<EventTrigger>().enabled = false;
                }
            }
        }
    }

    /// <summary>
    /// Animates the bar to full width over 2 seconds, tinting it white to yellow. Only on
    /// completion is XP set to exactly the requirement and the game saved, so the level-up itself
    /// still goes through LevelUpClicked.
    /// </summary>
    public void FreeFill()
    {
        LevelBar.color = Color.white;
        LevelBar.DOColor(Color.yellow, 1);
        _inFreeFill = true;
        LevelBar.rectTransform.DOSizeDelta(new Vector2(678, 49), 2.0f, false).SetEase(Ease.InOutQuad).OnComplete(delegate ()
        {
            _inFreeFill = false;
            CurrentXP = NextLevelXpNeeded;
            LevelBar.color = Color.white;
            LevelBar.DOColor(Color.yellow, 1);
            Haptic(iOSHapticFeedback.iOSFeedbackType.Success);
            SaveGame();
        });
    }

    /// <summary>
    /// Plays a Fill rewarded ad; FreeFill runs only on success, and the buttons refresh either way.
    /// </summary>
    public void FreeFillClicked()
    {
        AdsManagerScript.Instance.ShowRewarded("Fill", delegate (bool success)
        {
            if (success)
            {
                FreeFill();
            }
            RefreshUnlockWithAds();
        });
    }

    /// <summary>
    /// Resets XP, raises the level, stores the time for the free fill cooldown and recomputes the
    /// XP need before the bonus is computed. The bonus is bonusThroughputTime minutes of current
    /// output, scaled by bonusRatioBeforeDouble below the double threshold and rounded. The double
    /// choice in ShowBonus pays twice. The save runs as the popup opens, before a choice is made.
    /// </summary>
    public void LevelUpClicked()
    {
        // Level-up requires XP to reach the requirement, as the level-up button does.
        if (CurrentXP >= NextLevelXpNeeded)
        {
            ConfigManager.Instance.UpdatePanels();
            Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
            CurrentXP = 0;
            _currentXPLevel++;
            _lastLevelUpTime = DateTime.UtcNow;
            UpdateLevelXPNeeded();
            HugeNumber gain = CurrentOfflineThroughput(ConfigManager.Panel.bonusThroughputTime);
            if (_currentXPLevel < ConfigManager.Panel.xpLevelsBeforDouble)
            {
                gain *= ConfigManager.Panel.bonusRatioBeforeDouble;
            }
            gain.Round();
            ShowBonus("$levelupbonus\n\n<size=100><color=#FFFF00>+$" + gain.ToLongString() + "</color></size>",
                            "+$" + gain.ToString(), "+$" + (gain * 2).ToString(), LevelUpPicto, delegate (bool dblBonus) {
                                if (dblBonus)
                                {
                                    CurrentBalance += gain * 2;
                                    if(!NoAds) LogAppEvent("Level_up_shown", "Ads");
                                }
                                else
                                {
                                    CurrentBalance += gain;
                                }
                            },"LevelUp");
            Instance.SaveGame();
            UpdatePushNotifs();
            UpdateProgress("Level", _currentXPLevel);
            LogAppEvent("LevelUpclicked", "Progression", null, new Dictionary<string, object> { { "level", _currentXPLevel } }, true);
            FlashButton(LevelUpButton.transform, "Flash");
        }
    }

    public void ButtonDown()
    {
        Haptic(iOSHapticFeedback.iOSFeedbackType.SelectionChange);
    }
    #endregion
    #region Utils
    /// <summary>
    /// Maps an overshoot d to d / (1 + d): 1 gives 0.5 and 3 gives 0.75, and the result stays below
    /// 1 for any non-negative d.
    /// </summary>
    private float Amortize(float offset)
    {
        return offset / (1 + offset);
    }

    /// <summary>
    /// Sums each unlocked line's offline throughput and multiplies by minutes; the notification
    /// estimate passes 30.
    /// </summary>
    public HugeNumber CurrentOfflineThroughput(double minutes = 1.0)
    {
        HugeNumber throuput = 0;
        for (int i = 0; i <= _currentFactoryLevel; i++)
        {
            throuput += Levels[i].CurrentOfflineThroughput();
        }
        return throuput * minutes;
    }

    /// <summary>
    /// Hides the floating bonus and acts on the sprite that ShowBonusButton set: cash, speed or
    /// power swipe, with any other sprite meaning frenzy. Each reward schedules the next bonus when
    /// it is applied.
    /// </summary>
    public void CollectBonusButton()
    {
        BonusButton.gameObject.SetActive(false);
        BonusButtonFill.DOKill(false);
        Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
        if (BonusButtonPicto.sprite == CashBonusPicto)
        {
            // The cash reward is starBonusThroughputTime minutes of output, times bonusMultiplier
            // before the double threshold. Rounding happens before that multiplication.
            HugeNumber gain = CurrentOfflineThroughput(ConfigManager.Panel.starBonusThroughputTime);
            gain.Round();
            if (_currentXPLevel < ConfigManager.Panel.xpLevelsBeforDouble)
            {
                gain *= ConfigManager.Panel.bonusMultiplier;
            }
            ShowBonus("$starbonus\n<size=100><color=#FFFF00>$" + gain.ToLongString() + "</color></size>",
                                    "+$" + gain.ToString(), "+$" + (gain * 2).ToString(), CashBonusPicto, delegate (bool dblBonus) {
                                        if (dblBonus)
                                        {
                                            if (!NoAds) LogAppEvent("Star_shown", "Bonus");
                                            CurrentBalance += gain * 2;
                                        }
                                        else
                                        {
                                            CurrentBalance += gain;
                                        }
                                        ScheduleNextBonus();
                                    }, "Star", ConfigManager.Panel.multiplierAction);
        }
        else if (BonusButtonPicto.sprite == SpeedBonusPicto)
        {
            // Speed bonus: the basic choice sets Time.timeScale to 2, the double choice to 4, for
            // mushroomDuration minutes, after which Update sets it back to 1.
            ShowBonus("$mushbonus{" + (int)ConfigManager.Panel.mushroomDuration + "}",
                                    "speed200", "speed400", SpeedBonusPicto, delegate (bool dblBonus) {
                                        if (dblBonus)
                                        {
                                            if (!NoAds)LogAppEvent("Mushroom_shown", "Bonus");
                                            Time.timeScale = 4;
                                        }
                                        else
                                        {
                                            Time.timeScale = 2;
                                        }
                                        ScheduleNextBonus();
                                        _TimeBoostFinish = DateTime.UtcNow.AddMinutes(ConfigManager.Panel.mushroomDuration);
                                    }, "Mushroom", null, ConfigManager.Panel.mushroomForceAd);
        }
        else if (BonusButtonPicto.sprite == PowerBonusPicto)
        {
            // Power bonus: the basic choice boosts one extra line on each side, the double choice
            // two, for powerDuration minutes.
            ShowBonus("$swipebonus{" + (int)ConfigManager.Panel.powerDuration + "}",
                                    "plus2lines", "plus4lines", PowerBonusPicto, delegate (bool dblBonus) {
                                        if (dblBonus)
                                        {
                                            if (!NoAds)LogAppEvent("Power_shown", "Bonus");
                                            _PowerBoostMode = 2;
                                        }
                                        else
                                        {
                                            _PowerBoostMode = 1;
                                        }
                                        ScheduleNextBonus();
                                        _PowerBoostFinish = DateTime.UtcNow.AddMinutes(ConfigManager.Panel.powerDuration);
                                    }, "Power", null, ConfigManager.Panel.powerSwipeForceAd);
        }
        else
        {
            // Frenzy is free for NoAds players. Others need a successful Frenzy rewarded ad, and
            // nothing happens if it fails.
            if (NoAds)
            {
                ScheduleNextBonus();
                StartFrenzy();
                SaveGame();
            }
            else {
                AdsManagerScript.Instance.ShowRewarded("Frenzy", delegate (bool success)
                {
                    if (success)
                    {
                        ScheduleNextBonus();
                        StartFrenzy();
                        SaveGame();
                    }
                });
            }
        }
    }
    
    /// <summary>
    /// Daily VIP frenzy lasts 20 seconds instead of 6. Its end time goes to _LastDailyFrenzy, which
    /// controls DailyFrenzyButton.
    /// </summary>
    public void StartSuperFrenzy()
    {
        Haptic(iOSHapticFeedback.iOSFeedbackType.Success);
        DailyFrenzyButton.SetActive(true);
        StartFrenzy(20, true);
    }

    /// <summary>
    /// With the default 6 seconds, FrienzyRatio rises to 1 over 6 s, then falls to 0 over 15 s from
    /// 6 s on. Time scale reaches 7 within 1 s and returns to its starting value over 2 s from 7 s
    /// on. All these tweens run on unscaled time, since they change the time scale themselves. At 7
    /// s the frenzy flag clears, the end time is stored and the game saved.
    /// </summary>
    void StartFrenzy(float duration=6, bool dailyFrenzy=false)
    {
        _inFrenzy = true;
        postProcessingProfile.bloom.enabled = true;
        postProcessingProfile.chromaticAberration.enabled = true;
        DOTween.To(() => FrienzyRatio, x => FrienzyRatio = x, 1, duration).SetUpdate(true).OnUpdate(delegate ()
        {
            UpdatePostProcessing();
        });
        DOTween.To(() => FrienzyRatio, x => FrienzyRatio = x, 0, duration*2.5f).SetDelay(duration).SetUpdate(true).OnUpdate(delegate ()
        {
            UpdatePostProcessing();
        });
        // The scale before the frenzy is captured so an active speed boost is restored afterwards.
        float origTS = Time.timeScale;
        DOTween.To(() => Time.timeScale, x => Time.timeScale = x, 7.0f, 1.0f).SetUpdate(true);
        DOTween.To(() => Time.timeScale, x => Time.timeScale = x, origTS, 2.0f).SetDelay(duration +1).SetUpdate(true);
        DOVirtual.DelayedCall(duration + 1, delegate ()
        {
            if(dailyFrenzy)
            {
                _LastDailyFrenzy = DateTime.UtcNow;
            }
            else
            {
                _LastFrenzy = DateTime.UtcNow;
            }
            SaveGame();
            _inFrenzy = false;
            postProcessingProfile.bloom.enabled = false;
            postProcessingProfile.chromaticAberration.enabled = false;
        }, true);
    }

    /// <summary>
    /// Turns on the post-processing component, bloom and chromatic aberration only above an
    /// intensity of 0.01, and sets both intensities to FrienzyRatio. Each settings value is read,
    /// changed and written back whole.
    /// </summary>
    void UpdatePostProcessing()
    {
        Camera.GetComponent<PostProcessingBehaviour>().enabled = FrienzyRatio > 0.01f;
        postProcessingProfile.bloom.enabled = FrienzyRatio > 0.01f;
        postProcessingProfile.chromaticAberration.enabled = FrienzyRatio > 0.01f;
        var fxBloom = postProcessingProfile.bloom.settings;
        fxBloom.bloom.intensity = FrienzyRatio;
        postProcessingProfile.bloom.settings = fxBloom;
        var fxAberration = postProcessingProfile.chromaticAberration.settings;
        fxAberration.intensity = FrienzyRatio;
        postProcessingProfile.chromaticAberration.settings = fxAberration;
    }

    /// <summary>
    /// Sets the bonus sprite from a key: "cashBonus", "speedBonus", "frenzyBonus", or any other key
    /// for power swipe. The ad icon shows when that bonus will need an ad, and the timer fill
    /// drains over 10 unscaled seconds before the button hides.
    /// </summary>
    public void ShowBonusButton(string bonus)
    {
        BonusAdIcon.SetActive(false);
        if (bonus == "cashBonus")
        {
            BonusButtonPicto.sprite = CashBonusPicto;
        }
        else if (bonus == "speedBonus")
        {
            BonusAdIcon.SetActive(!NoAds && ConfigManager.Panel.mushroomForceAd);
            BonusButtonPicto.sprite = SpeedBonusPicto;
        }
        else if (bonus == "frenzyBonus")
        {
            BonusAdIcon.SetActive(!NoAds);
            BonusButtonPicto.sprite = FrenzyBonusPicto;
        }
        else
        {
            BonusAdIcon.SetActive(!NoAds && ConfigManager.Panel.powerSwipeForceAd);
            BonusButtonPicto.sprite = PowerBonusPicto;
        }
        BonusButton.gameObject.SetActive(true);
        BonusButtonFill.DOKill(false);
        BonusButtonFill.fillAmount = 1.0f;
        BonusButtonFill.DOFillAmount(0.0f, 10).SetEase(Ease.Linear).SetUpdate(true).OnComplete(delegate ()
        {
            BonusButton.gameObject.SetActive(false);
        });
    }

    bool _paused = false;
    DateTime _lastSave = DateTime.UtcNow;
    /// <summary>
    /// Acts only when the pause state actually changes. Going to background pauses the lines,
    /// saves, stores the time and reschedules notifications. Returning resumes the lines and offers
    /// the away bonus for the time since that save.
    /// </summary>
    void OnApplicationPause(bool pauseStatus)
    {
        if (!_initialized) return;
        if (pauseStatus != _paused)
        {
            if (pauseStatus)
            {
                //Save time
                //Stop ticking
                foreach (var level in Levels)
                {
                    level.SetPaused(true);
                }
                SaveGame();
                _lastSave = DateTime.UtcNow;
                UpdatePushNotifs();
            }
            else
            {
                //Add Bonuses
                //Resume ticking
                foreach (var level in Levels)
                {
                    level.SetPaused(false);
                }
                AwayBonus(_lastSave);
                ResetBadges();
            }
        }
        _paused = pauseStatus;
    }

    /// <summary>
    /// Offline reward for absences over 2 minutes, unless a rewarded ad is playing. The time is
    /// capped at awaybonusMaxHours and split into hours inside the multiplier window (60 throughput
    /// minutes per hour) and outside it (30 per hour). So 3 hours away, with the multiplier ending
    /// 1 hour after the save, gives 60 + 60 = 120 minutes of output.
    /// </summary>
    void AwayBonus(DateTime lastSave)
    {
        TimeSpan diff = DateTime.UtcNow - lastSave;
        if (diff.TotalMinutes > 2.0 && !AdsManagerScript.Instance.IsInRewarded)
        {
            AdsManagerScript.Instance.ResetInterstitialCoolDown(true);
            double totalHours = Math.Min(diff.TotalHours, ConfigManager.Panel.awaybonusMaxHours);
            double doubleGainsHrs = 0;
            double normalGainsHrs = 0;
            DateTime multiplierEnd = _MultiplyerStart.AddMinutes(_DoubleDuration);
            if (multiplierEnd > lastSave)
            {
                doubleGainsHrs = Math.Min((multiplierEnd - lastSave).TotalHours, totalHours);
                normalGainsHrs = totalHours - doubleGainsHrs;
            }
            else
            {
                doubleGainsHrs = 0.0;
                normalGainsHrs = totalHours;
            }

            HugeNumber gain = CurrentOfflineThroughput(doubleGainsHrs * 60.0) + CurrentOfflineThroughput(normalGainsHrs * 30.0);
            gain.Round();
            if (gain > 0)
            {
                int i = UnityEngine.Random.Range(0, AwayBonusPicto.Length);
                string desc = "$awaybonus\n<size=100><color=#FFFF00>$" + gain.ToLongString() + "</color></size>";
                // The reward goes to both balance and XP; the second option pays ×2, or ×3 for VIP
                // members.
                int multiplier = 2;
                string action = "double";
                if (IsVIP)
                {
                    multiplier = 3;
                    action = "X3";
                }
                ShowBonus(desc, "+$" + gain.ToString(), "+$" + (gain * multiplier).ToString(), AwayBonusPicto[i], delegate (bool dblBonus)
                {
                    if (dblBonus)
                    {
                        if (!NoAds) LogAppEvent("Away_double_shown", "Bonus");
                        CurrentBalance += gain * multiplier;
                        CurrentXP += gain * multiplier;
                    }
                    else
                    {
                        CurrentBalance += gain;
                        CurrentXP += gain;
                    }
                    ResetBadges();
                    VIPPopupTentativeDisplay();
                }, "Away", action);
            }
            else
            {
                VIPPopupTentativeDisplay();
            }
            ScheduleNextBonus();
        }
    }

    /// <summary>
    /// Offers the VIP popup to non-members who have given consent, at most once per
    /// VIPPopupIntervalHours. The ask time is stored even if OpenVIPPopup then does not show it.
    /// </summary>
    void VIPPopupTentativeDisplay()
    {
        if (!IsVIP && GDPRConsentGiven && DateTime.UtcNow > _queriesState.lastVIPAskTime.AddHours(ConfigManager.Panel.VIPPopupIntervalHours))
        {
            _queriesState.lastVIPAskTime = DateTime.UtcNow;
            OpenVIPPopup();
        }
    }

    /// <summary>
    /// Skips until initialized with at least one line unlocked, so early calls write nothing.
    /// Writes one factory entry per unlocked line, in order, which LoadGameSave uses to replay the
    /// unlocks.
    /// </summary>
    public void SaveGame()
    {
        if (!_initialized || _currentFactoryLevel < 0)
        {
            //not yet initialized, don't save
            return;
        }
        GameSaveData data = new GameSaveData();
        data.level = _currentXPLevel;
        data.unlockWithAdsCount = _unlockWithAdsCount;
        data.balance = CurrentBalance;
        data.saveTime = DateTime.UtcNow;
        data.speed = Time.timeScale;
        data.turboEnd = _TimeBoostFinish;
        data.doubleStart = _MultiplyerStart;
        data.doubleDuration = _DoubleDuration;
        data.xp = CurrentXP;
        data.lastLevelUpTime = _lastLevelUpTime;
        data.powerEnd = _PowerBoostFinish;
        data.powerMode = _PowerBoostMode;
        data.lastFrenzy = _LastFrenzy;
        data.lastDailyFrenzy = _LastDailyFrenzy;
        data.queriesState = _queriesState;
        data.settings = _settings;
        data.hasScrolled = _hasScrolled;
        for (int i = 0; i <= _currentFactoryLevel; i++)
        {
            data.factories.Add(Levels[i].GetSaveData());
        }
        JSONUtils.SaveJson(data, "save.json");
    }

    /// <summary>
    /// Returns false for a missing save or one with no lines, leaving Initialize to unlock the
    /// first line. Otherwise it replays unlocks, restores values and checks timestamps: a saved
    /// time later than now becomes now, and a boost end further ahead than one full boost is
    /// treated as finished.
    /// </summary>
    bool LoadGameSave()
    {
        GameSaveData data = JSONUtils.LoadJson<GameSaveData>("save.json");
        if (data == null || data.factories == null || data.factories.Count == 0)
        {
            //NoSaveData
            return false;
        }
        // Reset to -1 so that each UnlockNextLevelUI call advances exactly one line before that
        // line's data is loaded.
        _currentFactoryLevel = -1;
        for (int i = 0; i < data.factories.Count; i++)
        {
            UnlockNextLevelUI();
            Levels[i].LoadData(data.factories[i]);
        }
        RefreshUnlockWithAds();
        CurrentBalance = data.balance;
        _currentXPLevel = data.level;
        _unlockWithAdsCount = data.unlockWithAdsCount;
        CurrentXP = data.xp;
        _hasScrolled = data.hasScrolled;

        UpdateLevelXPNeeded();
        if (data.lastLevelUpTime < DateTime.UtcNow)
        {
            _lastLevelUpTime = data.lastLevelUpTime;
        }
        else
        {
            _lastLevelUpTime = DateTime.UtcNow;
        }
        // A saved speed boost end less than mushroomDuration ahead is kept, and its speed is
        // reapplied only if the boost is still running.
        if (data.turboEnd < DateTime.UtcNow.AddMinutes(ConfigManager.Panel.mushroomDuration))
        {
            _TimeBoostFinish = data.turboEnd;
            if (DateTime.UtcNow < _TimeBoostFinish)
                Time.timeScale = data.speed;
        }
        else
        {
            _TimeBoostFinish = DateTime.UtcNow;
        }
        if (data.lastFrenzy < DateTime.UtcNow)
        {
            _LastFrenzy = data.lastFrenzy;
        }
        else
        {
            _LastFrenzy = DateTime.UtcNow;
        }
        if (data.lastDailyFrenzy < DateTime.UtcNow)
        {
            _LastDailyFrenzy = data.lastDailyFrenzy;
        }
        else
        {
            _LastDailyFrenzy = DateTime.UtcNow;
        }
        
        // Same rule for the power swipe: the mode comes back only while its end is still ahead; an
        // end beyond one powerDuration resets it.
        if (data.powerEnd < DateTime.UtcNow.AddMinutes(ConfigManager.Panel.powerDuration))
        {
            _PowerBoostFinish = data.powerEnd;
            if (DateTime.UtcNow < _PowerBoostFinish)
                _PowerBoostMode = data.powerMode;
        }
        else
        {
            _PowerBoostMode = 0;
            _PowerBoostFinish = DateTime.UtcNow;
        }
        _queriesState = data.queriesState;
        _settings = data.settings;
        // Raises the camera, never lowers it, so it is at least 1.5 units below the top unlocked
        // line's y.
        if (_currentFactoryLevel > 0)
        {
            Vector3 pos = Camera.transform.position;
            pos.y = Math.Max(pos.y, Levels[_currentFactoryLevel].transform.position.y - 1.5f);
            Camera.transform.position = pos;
        }
        // Multiplier state is restored only when the save time and the multiplier start are both
        // in the past and the start precedes the save. The away bonus for the time since the save
        // is offered only in this branch.
        if (data.saveTime < DateTime.UtcNow && data.doubleStart < DateTime.UtcNow &&
            data.doubleStart < data.saveTime) {
            // _MultiplyerStart and _DoubleDuration are set before AwayBonus, which reads them to
            // split the absence into multiplier and normal time.
            _MultiplyerStart = data.doubleStart;
            _DoubleDuration = data.doubleDuration;
            AwayBonus(data.saveTime);
            MultiplyerOn = DateTime.UtcNow < data.doubleStart.AddMinutes(data.doubleDuration);
        }
        else
        {
            MultiplyerOn = false;
            _DoubleDuration = 0.0f;
        }
        UpdatePushNotifs();
        // If a popup opened during the load, its buttons are refreshed now and the 0.5-second
        // refresh timer restarts.
        if (PopupLayer.activeSelf && !string.IsNullOrEmpty(_currentAdPacement))
        {
            RefreshBonusButtons(_currentAdPacement);
            _lastAdCheck = DateTime.UtcNow;
        }
        return true;
    }
    #endregion
    #region Settings
    public void OpenSetting()
    {
        StoreManager.Instance.Initialize();
        SettingsPopup.SetActive(true);
        RefreshSettingsPopup();
        LogAppEvent("OpenSetting", "Settings");
    }

    /// <summary>
    /// Closing settings saves, which is how toggle changes made in the popup are written.
    /// </summary>
    public void CloseSettings()
    {
        SettingsPopup.SetActive(false);
        SaveGame();
    }

    public void ToggleVibrations()
    {
        _settings.vibrations = !_settings.vibrations;
        LogAppEvent("ToggleVibrations", "Settings", null, new Dictionary<string, object> { { "active", _settings.vibrations } });
        RefreshSettingsPopup();
    }

    public void ToggleBatterySaving()
    {
        _settings.batterySaving = !_settings.batterySaving;
        Application.targetFrameRate = _settings.batterySaving ? 30 : 60;
        LogAppEvent("ToggleBatterySaving", "Settings", null, new Dictionary<string, object> { { "active", _settings.batterySaving } });
        RefreshSettingsPopup();
    }

    /// <summary>
    /// Opens the review link from config, then closes settings, which also saves.
    /// </summary>
    public void VisitRating()
    {
        Application.OpenURL(ConfigManager.Common.androidReviewUrl);
        LogAppEvent("StoreRate", "Settings");
        CloseSettings();
    }

    public void VisitEmojiOne()
    {
        Application.OpenURL("https://emojione.com");
        LogAppEvent("EmojiOneLink", "Settings");
    }

    public void VisitPrivacy()
    {
        Application.OpenURL("https://studio.example/en/privacy_policy");
    }

    /// <summary>
    /// Runs only when ads are not already removed and the store is ready. The purchase mask blocks
    /// input until the store callback. On success a welcome dialog appears, and VIP starts when it
    /// is acknowledged. User cancellation shows nothing; other failures map to localized error
    /// popups.
    /// </summary>
    public void BuyVIPMembership()
    {
        if (!NoAds && StoreManager.Instance.Initialized)
        {
            PurchaseMask.SetActive(true);
            LogAppEvent("StartPurchase", "IAP", null, new Dictionary<string, object> { { "iap", "VIP" } });
            StoreManager.Instance.Purchase("com.prinorix.emojicraft.weeklyvipsubscription", delegate (bool success, Product product, PurchaseFailureReason reason)
            {
                if (success)
                {
                    ShowQuestion("welcometovip",
                             string.Empty,
                             "great",
                             VIPPopupPicto, delegate (bool ps) {
                                 LogAppEvent("StartVIP", "VIP");
                                 StartVIP();
                             });

                }
                else if (reason != PurchaseFailureReason.UserCancelled)
                {
                    if (reason == PurchaseFailureReason.PaymentDeclined)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("paymentdeclined", delegate (bool s) { });
                    }
                    else if (reason == PurchaseFailureReason.ExistingPurchasePending)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("purchasepending", delegate (bool s) { });
                    }
                    else if (reason == PurchaseFailureReason.DuplicateTransaction)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("alreadypurchased", delegate (bool s) { });
                    }
                    else
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("purchasefailed", delegate (bool s) { });
                    }
                }
                PurchaseMask.SetActive(false);
            });
        }
    }

    /// <summary>
    /// Same flow for the remove_ads product. Success removes ads at once and logs revenue with a
    /// fixed 5.99 value.
    /// </summary>
    public void BuyNoAds()
    {
        if (!NoAds && StoreManager.Instance.Initialized)
        {
            PurchaseMask.SetActive(true);
            LogAppEvent("StartPurchase", "IAP", null, new Dictionary<string, object> { { "iap", "NoAds" } });
            StoreManager.Instance.Purchase("remove_ads", delegate (bool success, Product product, PurchaseFailureReason reason)
            {
                if (success)
                {
                    RemoveAds();
                    LogAppEvent("RemoveAds", "IAP", 5.99f);
                    LogRevenue(product, 5.99f);
                }
                else if (reason != PurchaseFailureReason.UserCancelled)
                {
                    if (reason == PurchaseFailureReason.PaymentDeclined)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("paymentdeclined", delegate (bool s) { });
                    }
                    else if (reason == PurchaseFailureReason.ExistingPurchasePending)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("purchasepending", delegate (bool s) { });
                    }
                    else if (reason == PurchaseFailureReason.DuplicateTransaction)
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("alreadypurchased", delegate (bool s) { });
                    }
                    else
                    {
                        AdsManagerScript.Instance.ShowErrorPopup("purchasefailed", delegate (bool s) { });
                    }
                }
                PurchaseMask.SetActive(false);
            });
        }
    }

    /// <summary>
    /// Current VIP members, or players whose subscription turns out active, just get a
    /// confirmation. Otherwise a restore is requested along with a 7-second timeout that reports
    /// failure. The callback acts only while the mask is up, so whichever call clears it first
    /// decides the outcome, and the later one is ignored.
    /// </summary>
    public void RestorePurchases()
    {
        PurchaseMask.SetActive(true);
        LogAppEvent("RestorePurchases", "IAP");
        if (!_settings.vipMember && !CheckVIPStatus())
        {
            StoreManager.Instance.RestorePurchases(restorePurchasesCallback);
            DOVirtual.DelayedCall(7, delegate ()
            {
                restorePurchasesCallback(false, null, PurchaseFailureReason.Unknown);
            });
        }
        else
        {
            PurchaseMask.SetActive(false);
            ShowQuestion("youarevip",
                                    string.Empty,
                                    "great",
                                    VIPPopupPicto, delegate (bool ps) {
                                    });
        }
    }

    /// <summary>
    /// A restored product other than remove_ads leaves the mask up, so the timeout later closes it
    /// and shows the nothing-to-restore message unless ads are already removed.
    /// </summary>
    private void restorePurchasesCallback(bool success, Product product, PurchaseFailureReason reason)
    {
        if (PurchaseMask.activeSelf)
        {
            if (success)
            {
                Debug.Log("Restoring product : " + product.definition.id);
                if (product.definition.id == "remove_ads")
                {
                    LogAppEvent("RestorePurchase", "IAP", null, new Dictionary<string, object> { { "iap", "NoAds" } });
                    RemoveAds();
                    PurchaseMask.SetActive(false);
                }
            }
            else
            {
                PurchaseMask.SetActive(false);
                if (reason == PurchaseFailureReason.PurchasingUnavailable)
                {
                    AdsManagerScript.Instance.ShowErrorPopup("restorefailed", delegate (bool s) { });
                }
                else if (!NoAds)
                {
                    AdsManagerScript.Instance.ShowErrorPopup("nothingtorestore", delegate (bool s) { });
                }
            }
        }
    }

    /// <summary>
    /// A second call changes nothing; the first saves, redraws settings and stops the banner.
    /// </summary>
    void RemoveAds()
    {
        if (!_settings.noAds)
        {
            _settings.noAds = true;
            SaveGame();
            RefreshSettingsPopup();
            AdsManagerScript.Instance.StopBanner();
        }
    }

    /// <summary>
    /// No effect for existing members. Otherwise it sets power mode 4, saves, redraws settings,
    /// stops the banner and closes the VIP popup. Update keeps power mode at 4 while the flag stays
    /// set.
    /// </summary>
    public void StartVIP()
    {
        if (!_settings.vipMember)
        {
            _PowerBoostMode = 4;
            _settings.vipMember = true;
            SaveGame();
            RefreshSettingsPopup();
            AdsManagerScript.Instance.StopBanner();
            CloseVIPPopup();
        }

    }

    /// <summary>
    /// Clears VIP and the power swipe mode. NoAds becomes false again unless noAds was bought
    /// separately.
    /// </summary>
    public void StopVIP()
    {
        if (_settings.vipMember)
        {
            LogAppEvent("CancelVIP", "VIP");
            _PowerBoostMode = 0;
            _settings.vipMember = false;
            SaveGame();
            RefreshSettingsPopup();
        }
    }

    /// <summary>
    /// Picks the purchase area by priority: VIP member, then ads removed, then a VIP offer when
    /// config and store allow it, then a remove-ads offer with its store price.
    /// </summary>
    public void RefreshSettingsPopup()
    {
        SettingsBatteryText.SetLocText("battsaving", _settings.batterySaving ? "on" : "off");
        SettingsBatteryToggle.sprite = _settings.batterySaving ? ToggleOn : ToggleOff;
        SettingsVibrationText.SetLocText("vibrations", _settings.vibrations ? "on" : "off");
        SettingsVibrationToggle.sprite = _settings.vibrations ? ToggleOn : ToggleOff;
        SettingsVibration.SetActive(false);
        if (_settings.vipMember)
        {
            SettingsVIPMembership.SetActive(true);
            SettingsRemoveAds.SetActive(false);
            SettingsRetrievePurchases.SetActive(false);
            SettingsVIPBtn.SetActive(false);
            SettingsVIPChecked.SetActive(true);
            SettingsVIPMembershipEvtTrigger.enabled = false;
        }
        else if (_settings.noAds)
        {
            SettingsVIPMembership.SetActive(false);
            SettingsRemoveAds.SetActive(true);
            SettingsRetrievePurchases.SetActive(false);
            SettingsRemoveAdsBtn.SetActive(false);
            SettingsRemoveAdsChecked.SetActive(true);
            SettingsRemoveAdsEvtTrigger.enabled = false;
        }
        else if (ConfigManager.Panel.vipMembership &&
                    StoreManager.Instance.Initialized &&
                    StoreManager.Instance.ProducAvailable("com.prinorix.emojicraft.weeklyvipsubscription"))
        {
            SettingsRemoveAds.SetActive(false);
            SettingsVIPMembership.SetActive(true);
            SettingsRetrievePurchases.SetActive(true);
            SettingsVIPBtn.SetActive(true);
            SettingsVIPChecked.SetActive(false);
            SettingsVIPMembershipEvtTrigger.enabled = true;
        }
        else if (!ConfigManager.Panel.vipMembership &&
                    StoreManager.Instance.Initialized &&
                    StoreManager.Instance.ProducAvailable("remove_ads"))
        {
            SettingsRemoveAds.SetActive(true);
            SettingsVIPMembership.SetActive(false);
            SettingsRetrievePurchases.SetActive(true);
            SettingsRemoveAdsBtn.SetActive(true);
            SettingsRemoveAdsChecked.SetActive(false);
            SettingsRemoveAdsCost.text = StoreManager.Instance.GetPrice("remove_ads");
            SettingsRemoveAdsEvtTrigger.enabled = true;
        }
        else
        {
            SettingsRemoveAds.SetActive(false);
            SettingsVIPMembership.SetActive(false);
            SettingsRetrievePurchases.SetActive(false);
        }
        SettingsRemoveAds.SetActive(false);
        SettingsVIPMembership.SetActive(false);
        SettingsVIPPolicy.SetActive(false);
        SettingsRetrievePurchases.SetActive(false);
    }

    /// <summary>
    /// Needs both store and config ready, otherwise returns false and changes nothing. An active
    /// subscription starts VIP and returns true; an inactive one stops VIP.
    /// </summary>
    public bool CheckVIPStatus()
    {
        if (StoreManager.Instance.Initialized && ConfigManager.IsLoaded)
        {
            bool isActive = StoreManager.Instance.isSubscriptionActive("com.prinorix.emojicraft.weeklyvipsubscription");
            if (isActive)
            {
                LogAppEvent("ReactivateVIP", "VIP");
                Instance.StartVIP();
                return true;
            }
            else
            {
                Instance.StopVIP();
            }
        }
        return false;
    }

    #endregion
    #region Analytics

    public void ConsoleActivate(bool right)
    {
    }

    public static void UpdateProgress(string kind ,int step)
    {
        try { 
            GameAnalytics.NewProgressionEvent(GAProgressionStatus.Complete, kind, (step - 1).ToString());
            GameAnalytics.NewProgressionEvent(GAProgressionStatus.Start, kind, step.ToString());
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Sends the store's localized price and currency to Facebook with the item id and panel, and
    /// the fixed dollar figure to Amplitude. Exceptions are only logged.
    /// </summary>
    public static void LogRevenue(Product product, float dollarConversion)
    {
        try {
            Dictionary<string, object> dimensions = new Dictionary<string, object>();
            dimensions["item"] = product.definition.id;
            dimensions["panel"] = ConfigManager.Instance.CurrentPanel;
            FB.LogPurchase((float)product.metadata.localizedPrice, product.metadata.isoCurrencyCode, dimensions);
            Amplitude.Instance.logRevenue(dollarConversion);
        }
        catch (Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Dimension keys whose value alone, without a key prefix, becomes a segment of the
    /// GameAnalytics event name.
    /// </summary>
    static HashSet<string> labelsToIgnore = new HashSet<string>(){"placement", "bonus"};
    
    /// <summary>
    /// Sends one event to Facebook when its SDK is initialized, to Amplitude when requested (also
    /// only when Facebook is initialized), and to GameAnalytics once the instance exists. The panel
    /// name is always added, replacing any value the caller set. Each SDK call has its own try
    /// block, so one failure does not stop the others.
    /// </summary>
    public static void LogAppEvent(string eventName, string category, float? value = null, Dictionary<string, object> dimensions = null, bool LogToAmplitude = false)
    {
        try { 
            if (dimensions == null) { //Not sure if still needed but still fail safe
                dimensions = new Dictionary<string, object>();
            }
            //Declaring the current panel for the event
            dimensions["panel"] = ConfigManager.Instance.CurrentPanel;

            //If the FB sdk is initialized...
            try {
                if (FB.IsInitialized)
                {
                    FB.LogAppEvent(eventName, value, dimensions);
                }
            }
            catch (Exception e)
            {
                Debug.LogWarning(e.Message);
            }
            if (LogToAmplitude)
            {
                try
                {
                    if (FB.IsInitialized)
                    {
                        Amplitude.Instance.logEvent(eventName, dimensions);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning(e.Message);
                }
            }
            // The GameAnalytics name is the event name plus one colon-separated segment per
            // dimension, each cut to 16 characters; ignored-label keys give just their value,
            // other keys give key-value. BonusCollect with bonus Star and double true gives
            // BonusCollect:Star:double-True plus a panel- segment, in the dictionary's enumeration
            // order.
            string gameDesignName = trim16(eventName);
            string itemType = null;
            foreach (var dim in dimensions)
            {
                string dimName;
                if(labelsToIgnore.Contains(dim.Key))
                {
                    dimName = dim.Value.ToString();
                    itemType = dimName;
                }
                else
                {
                    dimName = dim.Key + "-" + dim.Value.ToString();
                }
                if(itemType == null && dim.Key!= "panel")
                {
                    itemType = dimName;
                }
                gameDesignName += ":" + trim16(dimName);
            }
            //with game analytics
            if (_intance != null)
            {
                try
                {
                    if (value.HasValue)
                    {
                        GameAnalytics.NewDesignEvent(gameDesignName, value.Value);
                    }
                    else
                    {
                        GameAnalytics.NewDesignEvent(gameDesignName);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogWarning(e.Message);
                }
            }
        }
        catch(Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// Returns the first 16 characters, or the whole string when it is shorter.
    /// </summary>
    private static string trim16(string eventName)
    {
        if(eventName.Length <= 16)
        {
            return eventName;
        }
        return eventName.Substring(0,16); 
    }
    #endregion
}
