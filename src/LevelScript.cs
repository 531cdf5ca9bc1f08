/*
 * Runs one production line. Items spawn on a timer, ride the conveyor, and each item that passes
 * the collection point adds its gain to the shared balance and XP. Three upgrade sequences (speed,
 * frequency and gain) set the conveyor speed, the spawn delay and the payout. They are bought with
 * balance or granted by a rewarded ad. When the line is off camera and untouched for ten seconds,
 * it hides its objects and pays out on a timer instead of moving items. Spent items are
 * deactivated and pooled, and every spawned or added item takes the collision layer stored by
 * SetLayer.
 */
using DG.Tweening;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class LevelScript : MonoBehaviour
{
    /// <summary>
    /// Actually a delay in seconds.
    /// </summary>
    public double Delay = 2;

    public GameObject InputPrefab;
    public GameObject TransformerPrefab;

    public ConveyerScript Conveyer;
    public ConveyerScript ConveyerChute;
    public int UnlockLevel = 5;

    public Animator SpawerAnimator;

    /// <summary>
    /// Items currently on this line, whether spawned here or passed in through AddItem. Spawning
    /// pauses while this list holds more than 20.
    /// </summary>
    List<GameObject> _objects = new List<GameObject>();
    /// <summary>
    /// Seconds until the next spawn. It counts down only while the conveyor moves, and swipe boosts
    /// subtract from it.
    /// </summary>
    double _nextSpawn;

    public List<GameObject> Processors = new List<GameObject>();
    public bool Unlocked = false;

    public Image ButtonLocked;
    public Image ButtonUnlock;
    public Text UnlockCostText;
    public Text UnlockLevelText;
    public Image AdUpgradeButton;
    public Text AdUpgradeText;
    public Image ButtonUnlockWithAds;
    public Text UnlockWithAdsCostText;
    public Image[] UnlockWithAdsPictos;

    public GameObject ButtonUpgrades;
    public GameObject BG;
    public GameObject SpeedWarning;

    public UpgradeButton ButtonSpeed;
    public UpgradeButton ButtonFrequency;
    public UpgradeButton ButtonGain;
    public GameObject RightRing;

    public HugeSequencePolynomial UpgradeSpeedCosts;
    public HugeSequencePolynomial UpgradeFrequencyCosts;
    public DateTime LastUpgradeWithAds;
    public HugeNumber TotalSpent;
    public HugeSequencePolynomial UpgradeGainCosts;
    public HugeSequencePolynomial ItemGains;
    public GameObject PopupText;
    /// <summary>
    /// Eight reusable popup labels, created in Start and cycled so that consecutive gains do not
    /// overwrite one another.
    /// </summary>
    private PopupTextScript[] popupTexts = new PopupTextScript[8];
    public TriggerDetector triggerDetector;
    public GameObject RootGameObject;

    /// <summary>
    /// True while the line is off camera and idle. Revenue then comes from a timer instead of
    /// items.
    /// </summary>
    private bool _fakeMode;
    private double _nextFakeRevenue;
    private int _collisionLayer;
    /// <summary>
    /// Time.time of the last upgrade, added item or boost. Fake mode starts ten seconds after it
    /// when the line is not seen.
    /// </summary>
    private float _lastInteraction;
    private int _lineIdx;
    public Transform PowerSwipe;
    public Transform PowerFinger;
    private string maxStr;
    private Tween _speedWarningTween;
    private int popOffset;
    public static float TickInterval = 55f;
    /// <summary>
    /// Static, so boost input from every line adds to one shared sum.
    /// </summary>
    private static float _boostSum;

    /// <summary>
    /// Released non-special items, deactivated and waiting to be reused by the spawner.
    /// </summary>
    private List<GameObject> ObjetPool = new List<GameObject>();

    internal void SetPaused(bool paused)
    {
    }

    public void SetLayer(int layerIdx)
    {
        _lineIdx = layerIdx;
        layerIdx = layerIdx % 24;
        this._collisionLayer = LayerMask.NameToLayer("Lane" + layerIdx);

        ChangeLayersRecursively(transform, this._collisionLayer);
        // Backgrounds show on even lines only.
        BG.SetActive(_lineIdx % 2 == 0);
    }

    void ChangeLayersRecursively(Transform transform, int layer)
    {
        transform.gameObject.layer = layer;
        for (var childIdx = 0; childIdx < transform.childCount; childIdx++)
        {
            ChangeLayersRecursively(transform.GetChild(childIdx), layer);
        }
    }

    public bool HasBeenUpgraded
    {
        get
        {
            return UpgradeSpeedCosts.level != 0 || UpgradeFrequencyCosts.level != 0 || UpgradeGainCosts.level != 0;
        }
    }

    public bool CanUpgrade
    {
        get
        {
            return GameScript.CurrentBalance >= UpgradeSpeedCosts.CurrentValue;
        }
    }

    public bool SeenByCamera { get; internal set; }
    private bool _boosted;

    public bool IsMaxed
    {
        get
        {
            // Counts as maxed only when all three stats have reached the cap of 99.
            return UpgradeSpeedCosts.level >= 99 && UpgradeFrequencyCosts.level >= 99 && UpgradeGainCosts.level >= 99;
        }
    }

    public void SetProcessor(int idx)
    {

        // Only the chosen processor stays active, and its animator is stopped until the line is
        // unlocked.
        for (int i = 0; i < Processors.Count; i++)
        {
            Processors[i].SetActive(i == idx);
            Processors[idx].GetComponent<Animator>().speed = 0;
        }
        triggerDetector.TransformerAnimator = Processors[idx].GetComponent<Animator>();
        var mainCamera = Camera.allCameras[0];
        // Screen point (0,0) is the bottom-left corner, so this moves the right ring's x to the
        // left edge of the view while keeping its y and z.
        var screenOrigin = mainCamera.ScreenToWorldPoint(new Vector3(0, 0));
        var tsPosition = RightRing.transform.position;
        tsPosition.x = screenOrigin.x;
        RightRing.transform.position = tsPosition;
        if (Unlocked)
        {
            triggerDetector.TransformerAnimator.speed = 1;
        }
    }

    public void AddItem(GameObject item)
    {
        _objects.Add(item);
        ChangeLayersRecursively(item.transform, this._collisionLayer);
        _lastInteraction = Time.time;
    }

    public void UpgradeWithAd()
    {
        AdsManagerScript.Instance.ShowRewarded("Upgrade", (bool success) =>
        {
            if (success)
            {
                // The ad grants one level of each stat. Passing withAds skips both the balance
                // check and the charge.
                LastUpgradeWithAds = DateTime.UtcNow;
                // Upgrade speed
                NexSpeedLevel(false, true);

                // Upgrade frequency
                NexFrequencyLevel(false, true);

                // Upgrade gain
                NexGainLevel(false, true);
                GameScript.Instance.SaveGame();
            }
            // Runs whether or not the ad was completed.
            GameScript.Instance.RefreshUnlockWithAds();
        });
    }

    private void UpdateLevel()
    {
        if (maxStr == null)
        {
            // Localized once and cached for the labels of maxed stats.
            maxStr = LocalizationManager.Instance.Localize("max");
        }
        UpdateConveyerSpeed();

        // Frequency level sets spawns per minute. Level 0 gives 20 spawns and a 3 s delay, level
        // 10 gives 80 and 0.75 s, and level 99 gives 614 and about 0.098 s.
        int buysPerMinute = 20 + UpgradeFrequencyCosts.level * 6;
        Delay = 60f / buysPerMinute;

        ButtonGain.SetLabels(UpgradeGainCosts.level < 99 ? ("$" + UpgradeGainCosts.CurrentValue) : maxStr, (UpgradeGainCosts.level + 1).ToString());
        ButtonSpeed.SetLabels(UpgradeSpeedCosts.level < 99 ? ("$" + UpgradeSpeedCosts.CurrentValue) : maxStr, (UpgradeSpeedCosts.level + 1).ToString());
        // The frequency button shows the rate rather than the next level number.
        ButtonFrequency.SetLabels(UpgradeFrequencyCosts.level < 99 ? ("$" + UpgradeFrequencyCosts.CurrentValue) : maxStr, buysPerMinute.ToString() + "/min");
    }

    private void UpdateConveyerSpeed()
    {
        // Speed level maps linearly from 1 at level 0 to 25 at level 99, so level 49 gives about
        // 12.9.
        float lerp = Mathf.Clamp01(UpgradeSpeedCosts.level / 99f);
        float speed = Mathf.Lerp(1f, 25f, lerp);
        // During frenzy the speed blends toward 1.6 times itself, with a floor of 5 applied before
        // scaling. Even a level-0 conveyor therefore reaches 8 at full frenzy.
        float frenziedSpeed = Mathf.Lerp(speed, Math.Max(5f, speed) * 1.6f, GameScript.Instance.FrienzyRatio);

        // Shutdown
        if (UpgradeSpeedCosts.level == 0 && GameScript.Instance.FrienzyRatio < 0.1f)
        {
            frenziedSpeed = 0;
        }

        Conveyer.Speed = frenziedSpeed;
        // The chute runs at 60% of the belt speed but never below 1.5. At speed 25 it gets 15, and
        // with the belt stopped it still moves at 1.5.
        ConveyerChute.Speed = Mathf.Max(frenziedSpeed * 0.6f, 1.5f);
    }

    public void NexSpeedLevel()
    {
        NexSpeedLevel(false, false);
    }

    public void NexSpeedLevelBig()
    {
        NexSpeedLevel(true, false);
    }

    public void NexSpeedLevel(bool bigIncrement, bool withAds)
    {
        // Ad upgrades bypass this check. Otherwise the price of one level must be affordable.
        if (withAds || GameScript.CurrentBalance >= UpgradeSpeedCosts.CurrentValue)
        {
            if (UpgradeSpeedCosts.level < 99)
            {
                var loopTimes = 1;
                if (bigIncrement)
                {
                    // A big increment buys several levels in one call. Each pass charges the
                    // current price before advancing, so every level is paid at its own cost.
                    loopTimes = UpgradeButton.BigIncrementLevelsCount;
                }
                for (var i = 0; i < loopTimes; i++)
                {
                    if (!withAds)
                    {
                        GameScript.CurrentBalance -= UpgradeSpeedCosts.CurrentValue;
                    }
                    UpgradeSpeedCosts.Next();
                }
                // Refreshes speed, delay and labels, then saves so the purchase persists.
                UpdateLevel();
                GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
                GameScript.Instance.SaveGame();
                _lastInteraction = Time.time;

                if (UpgradeSpeedCosts.level >= 99)
                {
                    GameScript.LogAppEvent("MaxedStat", "Progression", null, new Dictionary<string, object>() { { "line", _lineIdx }, { "stat", "Speed" } }, false);
                }

                if (bigIncrement)
                {
                    GameScript.FlashButton(ButtonSpeed.transform, "LargeIncrementButton/Button/Flash");
                }
                else
                {
                    GameScript.FlashButton(ButtonSpeed.transform, "Button/Flash");
                }

                ButtonSpeed.SetBigIncrement(UpgradeSpeedCosts);
            }
        }
    }

    public void NexFrequencyLevel()
    {
        NexFrequencyLevel(false, false);
    }

    public void NexFrequencyLevelBig()
    {
        NexFrequencyLevel(true, false);
    }

    public void NexFrequencyLevel(bool bigIncrement, bool withAds)
    {
        // Same flow as NexSpeedLevel, applied to spawn frequency.
        if (withAds || GameScript.CurrentBalance >= UpgradeFrequencyCosts.CurrentValue)
        {
            if (UpgradeFrequencyCosts.level < 99)
            {
                var loopTimes = 1;
                if (bigIncrement)
                {
                    loopTimes = UpgradeButton.BigIncrementLevelsCount;
                }
                for (var i = 0; i < loopTimes; i++)
                {
                    if (!withAds)
                    {
                        GameScript.CurrentBalance -= UpgradeFrequencyCosts.CurrentValue;
                    }
                    UpgradeFrequencyCosts.Next();
                }
                UpdateLevel();
                GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
                GameScript.Instance.SaveGame();
                _lastInteraction = Time.time;

                if (UpgradeFrequencyCosts.level >= 99)
                {
                    GameScript.LogAppEvent("MaxedStat", "Progression", null, new Dictionary<string, object>() { { "line", _lineIdx }, { "stat", "Freq" } }, false);
                }

                if (bigIncrement)
                {
                    GameScript.FlashButton(ButtonFrequency.transform, "LargeIncrementButton/Button/Flash");
                }
                else
                {
                    GameScript.FlashButton(ButtonFrequency.transform, "Button/Flash");
                }
                ButtonFrequency.SetBigIncrement(UpgradeFrequencyCosts);
            }
        }
    }

    public void NexGainLevel()
    {
        NexGainLevel(false, false);
    }

    public void NexGainLevelBig()
    {
        NexGainLevel(true, false);
    }

    public void NexGainLevel(bool bigIncrement, bool withAds)
    {
        if (withAds || GameScript.CurrentBalance >= UpgradeGainCosts.CurrentValue)
        {
            if (UpgradeGainCosts.level < 99)
            {
                var loopTimes = 1;
                if (bigIncrement)
                {
                    loopTimes = UpgradeButton.BigIncrementLevelsCount;
                }
                for (var i = 0; i < loopTimes; i++)
                {
                    if (!withAds)
                    {
                        GameScript.CurrentBalance -= UpgradeGainCosts.CurrentValue;
                    }
                    UpgradeGainCosts.Next();
                    // The payout sequence advances together with the cost sequence, so both stay
                    // at the same level.
                    ItemGains.Next();
                }
                UpdateLevel();
                GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.ImpactLight);
                GameScript.Instance.SaveGame();
                _lastInteraction = Time.time;

                if (UpgradeGainCosts.level >= 99)
                {
                    GameScript.LogAppEvent("MaxedStat", "Progression", null, new Dictionary<string, object>() { { "line", _lineIdx }, { "stat", "Gain" } }, false);
                }

                if (bigIncrement)
                {
                    GameScript.FlashButton(ButtonGain.transform, "LargeIncrementButton/Button/Flash");
                }
                else
                {
                    GameScript.FlashButton(ButtonGain.transform, "Button/Flash");
                }
                ButtonGain.SetBigIncrement(UpgradeGainCosts);
            }
        }
    }
    void Start()
    {
        // Builds the popup pool. Each copy sits 20 units above the previous one, and AutoDestroy
        // is off so the label can be shown again.
        for (int i = 0; i < popupTexts.Length; i++)
        {
            GameObject po = Instantiate(this.PopupText, PopupText.transform.parent);
            var pos = (po.transform as RectTransform).anchoredPosition;
            pos.y += i * 20;
            (po.transform as RectTransform).anchoredPosition = pos;
            popupTexts[i] = po.GetComponent<PopupTextScript>();
            popupTexts[i].AutoDestroy = false;
        }

        _lastInteraction = Time.time;
        UpdateButtons();
    }

    public void Unlock()
    {
        this.Unlocked = true;
        UpdateLevel();
        ButtonUpgrades.SetActive(true);
        ButtonUnlock.gameObject.SetActive(false);
        ButtonLocked.gameObject.SetActive(false);
        ButtonUnlockWithAds.gameObject.SetActive(false);
        // Needs SetProcessor to have run first, since that is where this animator comes from.
        triggerDetector.TransformerAnimator.speed = 1;
    }

    void LateUpdate()
    {
        if (GameScript.Instance == null)
        {
            return;
        }

        UpdateConveyerSpeed();

        // Frenzy moves the delay toward 0.2 s. With Delay 3 and FrienzyRatio 0.5 this gives 1.6 s.
        double frenziedDelay = Delay + (0.2 - Delay) * GameScript.Instance.FrienzyRatio;

        // Go into "Fake mode" if we're too far for too long
        bool fakeMode = !SeenByCamera && Time.time > _lastInteraction + 10;
        // Hides the whole line while in fake mode. The timer resets whenever the mode flips, so
        // the first fake payout comes one full delay later.
        RootGameObject.SetActive(!fakeMode);
        if (fakeMode != _fakeMode)
        {
            _nextFakeRevenue = frenziedDelay;
            _fakeMode = fakeMode;
        }

        // Locked lines still switch fake mode above, but they neither spawn nor pay.
        if (!Unlocked)
        {
            return;
        }

        if (_fakeMode)
        {
            // Only generate revenue when the conveyor runs
            if (UpgradeSpeedCosts.level > 0)
            {
                // Pays one item's gain per delay without moving any items. A single frame pays at
                // most once.
                _nextFakeRevenue -= Time.deltaTime;
                if (_nextFakeRevenue <= 0)
                {
                    _nextFakeRevenue = frenziedDelay;
                    CollectGain();
                }
            }
        }
        else
        {
            // Next item
            if (Conveyer.Speed > 0f)
            {
                _nextSpawn -= Time.deltaTime;
            }

            // The finger indicator shows while a boost is active. The boost ends once mouse button
            // 0 is released.
            PowerFinger.gameObject.SetActive(_boosted);

            if (_boosted && !Input.GetMouseButton(0))
            {
                _boosted = false;
            }

            // The count check still allows a spawn at exactly 20 items.
            if (_nextSpawn <= 0 && _objects.Count <= 20)
            {
                _nextSpawn = frenziedDelay;

                GameObject instantiatedItem;
                // A pooled item is reused when one exists. New instances get the lane layer and
                // root parent once, while reused ones keep both and only have rotation and
                // velocities cleared.
                if (ObjetPool.Count == 0)
                {
                    instantiatedItem = Instantiate(InputPrefab);
                    ChangeLayersRecursively(instantiatedItem.transform, _collisionLayer);
                    instantiatedItem.transform.SetParent(RootGameObject.transform);
                }
                else
                {
                    instantiatedItem = ObjetPool[0];
                    ObjetPool.RemoveAt(0);
                    var r = instantiatedItem.GetComponent<Rigidbody2D>();
                    r.transform.localEulerAngles = Vector3.zero;
                    r.velocity = Vector2.zero;
                    r.angularVelocity = 0;
                }

                // Every item, new or reused, starts at the same local spawn point.
                instantiatedItem.transform.localPosition = new Vector2(-3.4f, 1.3f);
                instantiatedItem.SetActive(true);
                _objects.Add(instantiatedItem);
                SpawerAnimator.SetTrigger("Spawn");
            }

            for (var i = 0; i < _objects.Count; i++)
            {
                // Entries destroyed elsewhere compare equal to null in Unity. The index steps back
                // after removal so the next entry is not skipped.
                if (_objects[i] == null)
                {
                    _objects.RemoveAt(i--);
                    continue;
                }

                var pos = (Vector2)_objects[i].transform.localPosition;

                bool lifetimeout = false;
                // Untransformed items still left of x 0.77 age while speed is upgraded. After 20 s
                // they are removed and, unless speed is maxed, the speed warning is shown.
                if (pos.x < 0.77f && UpgradeSpeedCosts.level > 0)
                {
                    var transformableObject = _objects[i].GetComponent<TransformableObject>();
                    if (!transformableObject.Transformed)
                    {
                        transformableObject.lifeTime += Time.deltaTime;
                        if (transformableObject.lifeTime > 20)
                        {
                            lifetimeout = true;
                            // Show speed warning
                            if (UpgradeSpeedCosts.level < 99)
                            {
                                TriggerSpeedWarning();
                            }
                        }
                    }
                }

                // An item pays once past x 4.0. The Collected flag stops it paying again on later
                // frames.
                if (pos.x > 4.0f)
                {
                    var transformableObject = _objects[i].GetComponent<TransformableObject>();
                    if (!transformableObject.Collected)
                    {
                        // Run special
                        if (!string.IsNullOrEmpty(transformableObject.Special))
                        {
                            GameScript.Instance.ShowBonusButton(transformableObject.Special);
                        }

                        var gain = CollectGain();
                        transformableObject.Collected = true;

                        // Cycles through the eight popups, so the ninth gain reuses the first
                        // label.
                        popOffset = (popOffset + 1) % popupTexts.Length;
                        popupTexts[popOffset].Popup("+$" + gain);
                    }
                }

                // Items that leave the bounds or time out are released and removed, stepping the
                // index back as above.
                if (pos.x < -4.5f || pos.x > 5.57f || pos.y < -4.5f || lifetimeout)
                {
                    this.ReleaseObject(_objects[i]);
                    _objects.RemoveAt(i--);
                }
            }
        }
    }

    private HugeNumber CollectGain()
    {
        // The payout is the gain sequence's current value, doubled while the multiplier is on, and
        // it is also added as XP.
        var gain = ItemGains.CurrentValue;
        if (GameScript.MultiplyerOn)
        {
            gain *= 2;
        }
        GameScript.CurrentBalance += gain;
        GameScript.CurrentXP += gain;
        return gain;
    }

    void ReleaseObject(GameObject gameObject)
    {
        // Special items are destroyed rather than pooled. Others are hidden and reset before they
        // can be spawned again.
        var transformableObject = gameObject.GetComponent<TransformableObject>();
        if (!string.IsNullOrEmpty(transformableObject.Special))
        {
            Destroy(gameObject);
            return;
        }

        gameObject.SetActive(false);
        transformableObject.Reset();
        ObjetPool.Add(gameObject);
    }

    private void TriggerSpeedWarning()
    {
        // Killing the previous tween restarts the countdown, so the warning stays visible until 5
        // s after the last trigger.
        if (_speedWarningTween != null)
        {
            _speedWarningTween.Kill();
        }
        SpeedWarning.SetActive(true);
        // The true argument makes the delay ignore Unity's time scale.
        _speedWarningTween = DOVirtual.DelayedCall(5f, () =>
        {
            SpeedWarning.SetActive(false);
        }, true);
    }

    internal void Boost(float v, float x)
    {
        if (!Unlocked)
        {
            return;
        }

        // Input above 1.5 starts a boost, which stays on until LateUpdate sees the button
        // released.
        if (v > 1.5f && !_boosted)
        {
            _boosted = true;
        }

        if (_boosted)
        {
            PowerSwipe.transform.position = new Vector2(
                x,
                PowerSwipe.transform.position.y);
        }

        // An x at or below -100 hides the swipe indicator.
        PowerSwipe.gameObject.SetActive(x > -100);

        // Fires one selection haptic each time the accumulated input passes TickInterval.
        _boostSum += v;
        if (_boostSum > TickInterval)
        {
            _boostSum = 0;
            GameScript.Haptic(iOSHapticFeedback.iOSFeedbackType.SelectionChange);
        }

        Conveyer.Boost(v);
        // Brings the next spawn forward by v/60 seconds, so a v of 30 makes it 0.5 s sooner.
        _nextSpawn -= v / 60;
        _lastInteraction = Time.time;

    }

    /// <summary>
    /// Each upgrade button is locked when its price exceeds the balance, and always once its stat
    /// is at 99.
    /// </summary>
    internal void UpdateButtons()
    {
        if (UpgradeSpeedCosts.level < 99)
        {
            ButtonSpeed.SetLocked(GameScript.CurrentBalance < UpgradeSpeedCosts.CurrentValue);
        }
        else
        {
            ButtonSpeed.SetLocked(true);
        }

        if (UpgradeFrequencyCosts.level < 99)
        {
            ButtonFrequency.SetLocked(GameScript.CurrentBalance < UpgradeFrequencyCosts.CurrentValue);
        }
        else
        {
            ButtonFrequency.SetLocked(true);
        }

        if (UpgradeGainCosts.level < 99)
        {
            ButtonGain.SetLocked(GameScript.CurrentBalance < UpgradeGainCosts.CurrentValue);
        }
        else
        {
            ButtonGain.SetLocked(true);
        }
    }

    internal void SetLevel(int gain, int freq, int speed)
    {
        // Levels are clamped to 0..99, and the gain level also sets ItemGains so the payout
        // matches. Arguments come in gain, frequency, speed order.
        UpgradeSpeedCosts.SetLevel(Mathf.Clamp(speed, 0, 99));
        UpgradeFrequencyCosts.SetLevel(Mathf.Clamp(freq, 0, 99));
        UpgradeGainCosts.SetLevel(Mathf.Clamp(gain, 0, 99));
        ItemGains.SetLevel(Mathf.Clamp(gain, 0, 99));
        UpdateLevel();
        UpdateButtons();
    }

    internal HugeNumber CurrentOfflineThroughput()
    {
        // Multiplies items per minute by the gain, then scales by a factor from 0.35 at speed
        // level 0 to 0.5 at level 99. With Delay 3 there are 20 items a minute, so at speed level
        // 0 the result is 7 times the item gain.
        HugeNumber baseOutput = ItemGains.CurrentValue * (60.0 / Delay);
        float t = Mathf.Clamp01(UpgradeSpeedCosts.level / 99f);

        baseOutput *= Mathf.Lerp(0.35f, 0.5f, t);

        return baseOutput;
    }

    internal HugeNumber CurrentNominalThroughput(double minutes)
    {
        // Uses the gain at fixed level 45 and a fixed 320 ticks a minute, whatever this line's
        // upgrades are. Two minutes give 640 times that gain.
        HugeNumber baseGain = this.ItemGains.GetValue(45);

        int tickPerMinute = 320;

        return baseGain * (tickPerMinute * minutes);
    }

    internal FactorySaveData GetSaveData()
    {
        // Only the three levels and the ad time are stored. ItemGains is rebuilt from the gain
        // level on load.
        return new FactorySaveData
        {
            frequency = UpgradeFrequencyCosts.level,
            gain = UpgradeGainCosts.level,
            speed = UpgradeSpeedCosts.level,
            lastAdUpgrade = this.LastUpgradeWithAds
        };
    }

    internal void LoadData(FactorySaveData data)
    {
        // Restores levels the same way SetLevel does, keeping ItemGains at the gain level, then
        // refreshes the labels and buttons.
        UpgradeSpeedCosts.SetLevel(data.speed);
        UpgradeFrequencyCosts.SetLevel(data.frequency);
        UpgradeGainCosts.SetLevel(data.gain);
        ItemGains.SetLevel(data.gain);
        LastUpgradeWithAds = data.lastAdUpgrade;
        UpdateLevel();
        UpdateButtons();
    }

    internal void ClearObjects()
    {
        // Destroys both pooled and live items, then empties both lists.
        foreach (var item in ObjetPool)
        {
            Destroy(item);
        }
        foreach (var item in _objects)
        {
            Destroy(item);
        }
        _objects.Clear();
        ObjetPool.Clear();
    }
}
