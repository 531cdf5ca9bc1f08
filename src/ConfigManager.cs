/*
 * Loads the game's tuning from config.json in Awake, falls back to a default GameConfig, pins the
 * player to one panel and serves both through static accessors. Panel and Common go through
 * Instance and throw while it is null, so anything that reads them before Awake or after OnDestroy
 * should check IsLoaded first. UpdatePanels swaps in a newly read config and reruns the same panel
 * choice. The classes below are the JSON shapes that Newtonsoft fills, and a field missing from
 * the file keeps its initialiser.
 */
using System.Collections.Generic;
using UnityEngine;
using Newtonsoft.Json;
using Assets;

/// <summary>
/// Holds the game's tuning. The config in config.json (in persistentDataPath) holds several panels
/// (A/B groups); each player keeps one panel, chosen at random the first time.
/// </summary>
public class ConfigManager : MonoBehaviour
{
    const string ConfigFile = "config.json";
    const string PanelPref = "panel";

    public static ConfigManager Instance { get; private set; }
    public static bool IsLoaded { get; private set; }
    public static PanelConfig Panel => Instance.PanelConfig;
    public static CommonConfig Common => Instance.Config.common;

    public GameConfig Config { get; private set; }
    public PanelConfig PanelConfig { get; private set; }
    public string CurrentPanel => PanelConfig.name;

    void Awake()
    {
        Instance = this;
        // When LoadJson gives null, the built-in defaults stand in: one panel named A and empty ad
        // lists.
        Config = JSONUtils.LoadJson<GameConfig>(ConfigFile) ?? new GameConfig();
        SelectPanel();
        IsLoaded = true;
    }

    void OnDestroy()
    {
        // Awake always overwrites Instance, so a newer ConfigManager may already own it; only the
        // current owner clears the statics, which leaves the newer one's reference intact.
        if (Instance == this)
        {
            Instance = null;
            IsLoaded = false;
        }
    }

    /// <summary>
    /// Keeps the player's stored panel; a player without one, or whose panel is gone, gets one at
    /// random.
    /// </summary>
    void SelectPanel()
    {
        string name = PlayerPrefs.GetString(PanelPref, null);
        // Find returns the first panel with that name, so when names repeat the earlier panel
        // wins.
        PanelConfig = Config.panels.Find(p => p.name == name);
        if (PanelConfig == null)
        {
            // Random.Range with ints excludes its maximum, so with three panels it yields 0, 1 or
            // 2, each equally likely. An empty panels list gives index 0, and the indexer then
            // throws ArgumentOutOfRangeException.
            PanelConfig = Config.panels[Random.Range(0, Config.panels.Count)];
            // The name is stored rather than an index, so the player stays in the same group when
            // panels are reordered or added. The key is rewritten only when the stored panel is
            // missing.
            PlayerPrefs.SetString(PanelPref, PanelConfig.name);
        }
    }

    /// <summary>
    /// Reloads config.json when it exists, so a changed config applies without a restart.
    /// </summary>
    public void UpdatePanels()
    {
        GameConfig config = JSONUtils.LoadJson<GameConfig>(ConfigFile);
        // A null result leaves Config and the chosen panel untouched. Otherwise the player keeps
        // their panel if one of that name is still present, and gets a new random one only if it
        // is gone.
        if (config != null)
        {
            Config = config;
            SelectPanel();
        }
    }

    public void SaveDefaultConfig()
    {
        // Writes a fresh GameConfig, not the loaded Config, so the file gets only the defaults.
        // The running Config is unchanged until UpdatePanels reads the file back.
        JSONUtils.SaveJson(new GameConfig(), ConfigFile);
        Debug.Log("Default config saved to " + ConfigFile);
    }
}

public class GameConfig
{
    /// <summary>
    /// Replace makes the file's list take the place of the default one. Under Newtonsoft's default
    /// handling the existing list would be reused, and the file's panels would be appended after
    /// the built-in panel A.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<PanelConfig> panels = new List<PanelConfig> { new PanelConfig() };
    public CommonConfig common = new CommonConfig();
}

public class CommonConfig
{
    public string androidReviewUrl = "https://studio.example/review";
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<AdPlacement> rewarded = new List<AdPlacement>();
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<AdPlacement> interstitials = new List<AdPlacement>();
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public List<AdPlacement> banners = new List<AdPlacement>();
}

public class AdPlacement
{
    public string placement;
    public string androidUnit;
    public string iosUnit;

    /// <summary>
    /// With no parameterless constructor, Newtonsoft calls this one and matches the JSON properties
    /// placement, androidUnit and iosUnit to its parameters by name.
    /// </summary>
    public AdPlacement(string placement, string androidUnit, string iosUnit)
    {
        this.placement = placement;
        this.androidUnit = androidUnit;
        this.iosUnit = iosUnit;
    }

    /// <summary>
    /// The game ships on Android.
    /// </summary>
    [JsonIgnore]
    public string PlatformAdUnit => androidUnit;
}

/// <summary>
/// One A/B group's tuning. Durations and cooldowns are in minutes unless named otherwise.
/// </summary>
public class PanelConfig
{
    public string name = "A";

    // Lines
    public double lineGainStart = 1;
    public double lineGainMul = 8;
    public double lineUpgradeCostStart = 5;
    public double lineUpgradeCostMul = 12;
    public int[] emojiOrder = new int[0];
    public int[] lineMachines = { 0, 1, 2 };
    public float LevelPerLinesPower = 1f;
    public float LevelPerLinesMul = 1f;
    public double[] unlockLineCost = { 100, 2500, 60000, 1500000 };
    public double unlockRatioM = 20;
    public double unlockRatioA = 0.5;
    public double[] xpToLevelUp = { 30, 150, 800, 4000, 20000, 100000 };
    public double xpToLeveRatioM = 15;
    public double xpToLeveRatioA = 0.5;
    public double xpToLeveRatioL = 0.2;

    // Bonuses
    public float bonusMinMinutes = 1f;
    public float bonusMaxMinutes = 3f;
    public float bonusMinMinutesBeforeDouble = 0.5f;
    public float bonusMaxMinutesBeforeDouble = 1f;
    public int xpLevelsBeforDouble = 2;
    public int xpLevelsBeforDoubleExtend = 3;
    public double bonusMultiplier = 2;
    public double bonusRatioBeforeDouble = 0.5;
    public double bonusThroughputTime = 5;
    public double starBonusThroughputTime = 3;
    public string multiplierAction = "double";
    public float mushroomDuration = 2f;
    public bool mushroomForceAd = false;
    public float minutesbetweenMushrooms = 5f;
    public float powerDuration = 2f;
    public bool powerSwipeForceAd = false;
    public float minutesbetweenPowerswipes = 5f;
    public int lineUnlockBeforePowerSwipe = 1;
    public float minutesbetweenFrenzy = 10f;
    public int lineUnlockBeforeFrenzy = 2;
    public int frenzyProbaBoost = 1;
    public double DailyFrenzyIntervalHours = 24;
    public double awaybonusMaxHours = 8;

    // x2 multiplier
    public int doubleProfitButtonUX = 0;
    public int doubleProfitEmoji = 0;
    public float doubleBonusDuration = 30f;
    public float doubleBonusExtend = 30f;
    public float doubleNotifDelay = 10f;

    // Ads
    public bool showAdBanner = true;
    public bool singleOptionPopups = false;
    public double secondsBeforeFirstInterstitial = 30;
    public double secondsBeetweenInterstitials = 90;
    public int unlockLineWithAdsStart = 3;
    public int unlockWithAdsNeeded = 3;
    public int upgradeWithAdsLineStart = 1;
    public float upgradeWithAdsCooldown = 5f;
    public int fillWithAdsLevel = 1;
    public double fillWithAdsCoolDown = 2;

    // Prompts and purchases
    public bool vipMembership = true;
    public double VIPPopupIntervalHours = 24;
    public bool forcePushNotifications = false;
    public int lineUnlockBeforePushNotif = 1;
    public double hoursBetweenNotifsPopups = 24;
    public int lineUnlockBeforeRating = 2;
    public double hoursBetweenRatingPopups = 48;
}
