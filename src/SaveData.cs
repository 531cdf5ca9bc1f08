using System;
using System.Collections.Generic;

/// <summary>
/// What GameScript writes to save.json.
/// </summary>
public class GameSaveData
{
    public int level;
    public int unlockWithAdsCount;
    public HugeNumber balance;
    public HugeNumber xp;
    public DateTime saveTime;
    public float speed;
    public DateTime turboEnd;
    public DateTime doubleStart;
    public float doubleDuration;
    public DateTime lastLevelUpTime;
    public DateTime powerEnd;
    public int powerMode;
    public DateTime lastFrenzy;
    public DateTime lastDailyFrenzy;
    public bool hasScrolled;
    public QueriesState queriesState;
    public SettingsData settings;
    public List<FactorySaveData> factories = new List<FactorySaveData>();
}

/// <summary>
/// One unlocked line's upgrade levels.
/// </summary>
public class FactorySaveData
{
    public int speed;
    public int frequency;
    public int gain;
    public DateTime lastAdUpgrade;
}

/// <summary>
/// When the player was last asked to rate, allow notifications or join VIP.
/// </summary>
public class QueriesState
{
    public DateTime lastRatingAskTime;
    public string lastRatingVersion;
    public DateTime lastNotifAskTime;
    public DateTime lastVIPAskTime;
}

public class SettingsData
{
    public bool vibrations = true;
    public bool batterySaving;
    public bool noAds;
    public bool vipMember;
    public bool allowNotifications;
    public int rewardedSeen;
    public DateTime installTime = DateTime.UtcNow;
}
