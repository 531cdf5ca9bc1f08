/*
 * Plays the game scene as a player would, using the SceneTest helpers and Program.Drag for swipes.
 * It covers startup cloning of lines and consent, swiping and pooling of items, off-screen
 * earning, upgrades, unlocks by cash and by ads, XP level-ups, bonuses, frenzies, the x2
 * multiplier, power swipes, camera scrolling and saving. Many tests begin from a save written by
 * WriteSave, which GameRuleTests also uses, so a test can start at a chosen level with a chosen
 * number of lines and changed timestamps. Time moves only through Run and RunUntil, so every wait
 * is in engine seconds.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Assets;
using Example;
using Opencoding.CommandHandlerSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Purchasing;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The game scene's lines, items, upgrades, unlocks, levels, bonuses, swipes, scrolling and saves,
    /// driven as a player would.
    /// </summary>
    public class GameplayTests : SceneTest
    {
        const string Top = "Canvas/TopBanner/", Popup = "Canvas/PopupLayer/", Speed = "Line0/UI/ButtonUpgrades/ButtonSpeed";

        /// <summary>
        /// Fails with the component's name when the tap does not land on its object.
        /// </summary>
        static void TapOn(Component c) => Assert.True(EngineHost.Tap(c.gameObject), "nothing to tap on " + c.name);

        /// <summary>
        /// Uses the same rule as Ready in GameServicesTests: the button must be shown with its
        /// EventTrigger enabled.
        /// </summary>
        static bool Tappable(string path) => Shown(path) && Find(path).GetComponent<EventTrigger>().enabled;

        /// <summary>
        /// Drops the first two characters of the label, such as "+$", and parses the rest with the
        /// invariant culture, so the label must hold a plain number without a group suffix.
        /// </summary>
        static HugeNumber Label(string path) => double.Parse(TextAt(path).Substring(2), CultureInfo.InvariantCulture);

        /// <summary>
        /// Waits until a rewarded ad for the "Double" placement has loaded.
        /// </summary>
        void RunUntilAdReady() => RunUntil(() => AdsManagerScript.Instance.IsRewardedAdAvailable("Double"));

        /// <summary>Screen y of a line's belt at the camera's current height.</summary>
        static float BeltY(GameScript game, int line) => 960 + (3.5f * line + 1.3f - game.CameraTransform.position.y) * 1920 / (2 * game.Camera.orthographicSize);

        /// <summary>
        /// Writes save.json for StartGame to load. The save holds the given level, one empty
        /// FactorySaveData per unlocked line, fresh settings and query state, and then the optional
        /// change is applied before writing.
        /// </summary>
        internal static void WriteSave(int level, int lines, Action<GameSaveData> change = null)
        {
            var data = new GameSaveData { level = level, settings = new SettingsData(), queriesState = new QueriesState() };
            for (int i = 0; i < lines; i++)
            {
                data.factories.Add(new FactorySaveData());
            }
            change?.Invoke(data);
            JSONUtils.SaveJson(data, "save.json");
        }

        [Fact]
        public void StartUpClonesLine0IntoEveryLineAndGivesConsentAtOnceOutsideGdpr()
        {
            GameScript game = StartGame();
            Assert.True(Shown("Canvas"));
            Assert.Equal(Scenes.LineCount, game.Levels.Distinct().Count());
            Assert.Equal(new[] { 0, 1, 3, 6, 10, 15 }, game.Levels.Select(l => l.UnlockLevel));
            Assert.Equal("Level 4", game.Levels[2].UnlockLevelText.text);
            for (int i = 0; i < Scenes.LineCount; i++)
            {
                LevelScript line = game.Levels[i];
                Assert.Equal(5 + i, line.gameObject.layer);
                Assert.Equal(3.5f * i, line.transform.position.y, 3);
                Assert.Equal(i == 0, line.Unlocked);
                Assert.Same(line.transform, line.Processors[i % 3].transform.parent.parent);
                Assert.True(line.Processors[i % 3].activeSelf);
                Assert.Same(line.Processors[i % 3].GetComponent<Animator>(), line.triggerDetector.TransformerAnimator);
            }
            Assert.True(game.Levels[1].UpgradeSpeedCosts.CurrentValue == 12 && game.Levels[2].ItemGains.CurrentValue == 64);
            // Only the original Line0 shows its upgrade buttons at start. Outside a GDPR region
            // consent is written to gdpr.txt at once, and the consent popup is not shown.
            Assert.True(Shown("Line0/UI/ButtonUpgrades") && !Shown("Line0(Clone)/UI/ButtonUpgrades"));
            Assert.Equal("v1.0.a", TextAt(Top + "DevBuildIndicator"));
            Assert.True(File.Exists(Path.Combine(DataPath, "gdpr.txt")));
            RunUntilAdReady();
            Assert.False(Shown("Canvas/PopupLayerGDPR"));
        }

        [Fact]
        public void InAGdprRegionTheConsentPopupWaitsForItsButtonBeforeAdsStart()
        {
            // Switching to de-DE puts the game in a GDPR region; the finally block restores the
            // culture so that a failed assert does not leak it into later tests.
            CultureInfo culture = CultureInfo.CurrentCulture;
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                StartGame();
                Run(1);
                // Even after a second of running there is no consent file and the ad SDK is not
                // initialized; tapping OK does both at once.
                Assert.True(Shown("Canvas/PopupLayerGDPR"));
                Assert.False(File.Exists(Path.Combine(DataPath, "gdpr.txt")));
                Assert.False(Logged("MoPub: InitializeSdk"));
                Tap("Canvas/PopupLayerGDPR/OK");
                Assert.False(Shown("Canvas/PopupLayerGDPR"));
                Assert.True(File.Exists(Path.Combine(DataPath, "gdpr.txt")));
                Assert.True(Logged("MoPub: InitializeSdk"));
                RunUntilAdReady();
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SwipedItemsAreTransformedPayBalanceAndXpWithAPopupAndArePooled()
        {
            GameScript game = StartGame();
            LevelScript line = game.Levels[0];
            for (int i = 0; i < 4; i++)
            {
                Program.Drag(200, BeltY(game, 0), 900, BeltY(game, 0), 0.5f, s => EngineHost.Run(s));
            }
            Run(3);
            // Each item pays $1 of balance and the same amount of XP, shown as a "+$1" popup in
            // the line's UI. More spawns than children under RootGameObject proves that items are
            // reused from a pool.
            int spawned = line.SpawerAnimator.GetTriggerCount("Spawn");
            Assert.True(line.triggerDetector.TransformerAnimator.GetTriggerCount("Transform") >= 3);
            Assert.True(GameScript.CurrentBalance >= 3 && GameScript.CurrentXP == GameScript.CurrentBalance);
            Transform ui = line.PopupText.transform.parent;
            Assert.Contains(Enumerable.Range(0, ui.childCount), i => ui.GetChild(i).GetComponent<UnityEngine.UI.Text>()?.text == "+$1");
            Assert.True(spawned > line.RootGameObject.transform.childCount, "pooled items are reused");
        }

        [Fact]
        public void AnIdleLineOffScreenEarnsInFakeModeDoubledWhileTheMultiplierRuns()
        {
            DateTime now = DateTime.UtcNow;
            WriteSave(0, 6, d =>
            {
                d.factories[0].speed = 10;
                d.saveTime = now.AddSeconds(-30);
                d.doubleStart = now.AddMinutes(-1);
                d.doubleDuration = 30;
            });
            GameScript game = StartGame();
            Assert.True(GameScript.MultiplyerOn);
            Assert.False(game.Levels[0].SeenByCamera);
            // After 10.5 s the unseen line shows no items yet still earns, and the next 6.5 s must
            // add exactly 4.
            Run(10.5f);
            Assert.False(Shown("Line0/Items"));
            HugeNumber before = GameScript.CurrentBalance;
            Run(6.5f);
            Assert.True(GameScript.CurrentBalance == before + 4, "two ticks of 1, doubled");
        }

        [Fact]
        public void ItemsStuckBeforeTheMachineRaiseTheSpeedWarning()
        {
            GameScript game = StartGame();
            // Speed level 1 with the chute disabled leaves items stuck before the machine. The
            // warning must not show by 15 s and must show by 22 s.
            Command("SetLineLevels 0 0 0 1");
            game.Levels[0].ConveyerChute.gameObject.SetActive(false);
            Run(15);
            Assert.False(Shown("Line0/SpeedWarning"));
            Run(7);
            Assert.True(Shown("Line0/SpeedWarning"));
        }

        [Fact]
        public void UpgradesUnlockWhenAffordableBuyLevelsInOneOrSeveralStepsAndShowMax()
        {
            StartGame();
            Run(0.1f);
            // With no money the speed button refuses the tap.
            Assert.False(EngineHost.Tap(Speed));
            // From $50 the first level costs $1, which leaves 49. The x3 offer then costs $44 and
            // ends at level 5 with $5 left, too little for the two levels a multi-buy offer needs.
            Command("SetBalance 50");
            Run(0.1f);
            Tap(Speed);
            Assert.Equal("2", TextAt(Speed + "/Button/Layout/Level"));
            Assert.Equal("$4.5", TextAt(Speed + "/Button/Layout/Cost"));
            Run(0.1f);
            Assert.Equal("x3", TextAt(Speed + "/LargeIncrementButton/Button/TextLevel"));
            Assert.Equal("$44", TextAt(Speed + "/LargeIncrementButton/Button/TextCost"));
            Tap(Speed + "/LargeIncrementButton");
            Assert.Equal("5", TextAt(Speed + "/Button/Layout/Level"));
            Assert.True(GameScript.CurrentBalance == 5);
            Assert.False(Shown(Speed + "/LargeIncrementButton"));
            Run(0.1f);
            // One frequency level lifts the rate from the base 20/min to 26/min, and speed level
            // 99 shows MAX.
            Tap("Line0/UI/ButtonUpgrades/ButtonFrequency");
            Assert.Equal("26/min", TextAt("Line0/UI/ButtonUpgrades/ButtonFrequency/Button/Layout/Level"));
            Command("SetLineLevels 0 0 0 99");
            Assert.Equal("MAX", TextAt(Speed + "/Button/Layout/Cost"));
        }

        [Fact]
        public void LinesFromTheConfiguredOneGetAFreeUpgradeWithAnAdThenACooldown()
        {
            WriteSave(1, 2);
            GameScript game = StartGame();
            LevelScript line = game.Levels[1];
            RunUntil(() => line.AdUpgradeButton.GetComponent<EventTrigger>().enabled);
            Assert.False(game.Levels[0].AdUpgradeButton.gameObject.activeSelf);
            Assert.Equal("Free upgrade", line.AdUpgradeText.text);
            // One ad raises gain, speed and frequency by one level each. A five-minute cooldown
            // then shows on the button, which refuses taps.
            TapOn(line.AdUpgradeButton);
            RunUntil(() => line.UpgradeGainCosts.level == 1);
            Assert.Equal(1, line.UpgradeSpeedCosts.level);
            Assert.Equal(1, line.UpgradeFrequencyCosts.level);
            Assert.Matches("^(4:5[0-9]|5:00)$", line.AdUpgradeText.text);
            Assert.False(EngineHost.Tap(line.AdUpgradeButton.gameObject));
        }

        [Fact]
        public void UnlockingLine1WithCashTakesTheCostAndMovesTheFog()
        {
            GameScript game = StartGame();
            LevelScript line = game.Levels[1];
            Command("SetBalance 150");
            Run(0.1f);
            Assert.True(line.ButtonLocked.gameObject.activeSelf && !line.ButtonUnlock.gameObject.activeSelf);
            Command("SetLevel 1");
            Run(0.1f);
            Assert.Equal("$100", line.UnlockCostText.text);
            float fog = game.FogSprite.position.y;
            TapOn(line.ButtonUnlock);
            Assert.True(line.Unlocked && game.FactoryLevel == 1);
            Assert.True(GameScript.CurrentBalance == 50);
            Assert.Equal(fog - 3.5f, game.FogSprite.position.y, 3);
            Assert.Equal("$2.5k", game.Levels[2].UnlockCostText.text);
        }

        [Fact]
        public void EnoughAdsUnlockTheNextLineWithoutCash()
        {
            WriteSave(6, 3);
            GameScript game = StartGame();
            LevelScript line = game.Levels[3];
            for (int i = 1; i <= 3; i++)
            {
                RunUntilAdReady();
                RunUntil(() => line.ButtonUnlockWithAds.GetComponent<EventTrigger>().enabled);
                Assert.True(line.ButtonUnlockWithAds.gameObject.activeInHierarchy);
                TapOn(line.ButtonUnlockWithAds);
                // Copies i for the lambda, because the for loop's variable is shared by every
                // closure.
                int count = i;
                RunUntil(() => line.UnlockWithAdsCostText.text == count + "/3" || line.Unlocked);
            }
            Assert.True(line.Unlocked && game.FactoryLevel == 3);
            Assert.True(GameScript.CurrentBalance == 0);
        }

        [Fact]
        public void AFullXpBarLevelsUpWithASimpleBonusBeforeTheDoubleLevel()
        {
            GameScript game = StartGame();
            // Frequency and speed at level 50 fill the XP bar fast; after 2 s its width must lie
            // between 58.5 and 677.5, so the bar is partly filled.
            Command("SetLineLevels 0 0 50 50");
            Run(2);
            Assert.InRange(game.LevelBar.rectTransform.sizeDelta.x, 58.5f, 677.5f);
            // Past 30 XP the level-up button appears. The first level-up offers only the simple
            // bonus, which adds exactly the amount shown, and the label moves to "Level 2".
            RunUntil(() => GameScript.CurrentXP > 30);
            Run(0.1f);
            Tap(Top + "LevelUpButton");
            Assert.Contains("Level up!", TextAt(Popup + "Text"));
            Assert.False(Shown(Popup + "DoubleButton"));
            HugeNumber gain = Label(Popup + "SimpleBubble/Text"), before = GameScript.CurrentBalance;
            Tap(Popup + "SimpleButton");
            Assert.True(GameScript.CurrentBalance == before + gain);
            Run(0.1f);
            Assert.Equal("Level 2", TextAt(Top + "LevelText"));
        }

        [Fact]
        public void TheFreeFillWithAnAdFillsTheBarAndTheDoubledLevelUpPaysTwice()
        {
            // Level 2 with speed and frequency at 30. The free fill plays a rewarded ad, and 2.5 s
            // after it shows, the bar is full.
            WriteSave(2, 1, d => d.factories[0].speed = d.factories[0].frequency = 30);
            StartGame();
            RunUntil(() => Shown(Top + "FreeFillButton"));
            Tap(Top + "FreeFillButton");
            RunUntil(() => Logged("Rewarded_shown"));
            Run(2.5f);
            Assert.True(Shown(Top + "LevelUpButton"));
            Run(1);
            // The doubled reward needs another ad, so the test waits until its button is tappable.
            // Production keeps paying meanwhile, hence the >= check, and the label moves from
            // "Level 3" to "Level 4".
            Tap(Top + "LevelUpButton");
            RunUntil(() => Shown(Popup + "DoubleButton") && Tappable(Popup + "DoubleButton"));
            HugeNumber doubled = Label(Popup + "DoubleBubble/Text"), before = GameScript.CurrentBalance;
            Tap(Popup + "DoubleButton");
            RunUntil(() => Logged("Level_up_shown"));
            Assert.True(GameScript.CurrentBalance >= before + doubled);
            Assert.Equal("Level 4", TextAt(Top + "LevelText"));
        }

        [Fact]
        public void APendingBonusTurnsTheNextItemIntoACashPickupThatPaysWhenCollected()
        {
            // Speed 20 carries the bonus item through the machine quickly. Its button then shows
            // the cash picture, and the popup pays exactly its amount.
            WriteSave(1, 1, d => d.factories[0].speed = 20);
            GameScript game = StartGame();
            Command("SpawnBonus");
            RunUntil(() => Shown(Top + "BonusButton"), 3);
            Assert.Same(game.CashBonusPicto, game.BonusButtonPicto.sprite);
            Tap(Top + "BonusButton");
            Assert.StartsWith("Cash bonus!", TextAt(Popup + "Text"));
            HugeNumber gain = Label(Popup + "SimpleBubble/Text"), before = GameScript.CurrentBalance;
            Tap(Popup + "SimpleButton");
            Assert.True(gain > 0 && GameScript.CurrentBalance == before + gain);
        }

        [Fact]
        public void CollectedBonusesSpeedUpTimeWidenSwipesAndStartAFrenzy()
        {
            WriteSave(2, 1);
            GameScript game = StartGame();
            RunUntilAdReady();
            // ShowBonusButton offers a bonus directly. The speed bonus doubles the timescale for
            // two minutes, so the timer reads 01:5x just after.
            game.ShowBonusButton("speedBonus");
            Tap(Top + "BonusButton");
            Assert.Equal("Speed bonus!\nProduction runs faster for 2 minutes", TextAt(Popup + "Text"));
            Tap(Popup + "SimpleButton");
            Run(0.1f);
            Assert.Equal(2, Time.timeScale);
            Assert.Matches("^01:5[0-9]$", TextAt(Top + "SpeedBonusStatus/Timer"));
            // The power bonus is taken with its double button, which uses a rewarded ad, so the
            // test waits for a fresh ad before the frenzy, whose button carries an ad icon.
            game.ShowBonusButton("powerBonus");
            Tap(Top + "BonusButton");
            Tap(Popup + "DoubleButton");
            RunUntil(() => Shown(Top + "PowerBonusStatus"));
            RunUntilAdReady();
            game.ShowBonusButton("frenzyBonus");
            Assert.True(Shown(Top + "BonusButton/AdIcon"));
            Tap(Top + "BonusButton");
            RunUntil(() => game.FrienzyRatio > 0);
            // Counts selection haptics from the frenzy's start. After 1.1 s the timescale reaches
            // 7 and bloom is on.
            int ticks = iOSHapticFeedback.TriggerCount(iOSHapticFeedback.iOSFeedbackType.SelectionChange);
            Run(1.1f);
            Assert.Equal(7, Time.timeScale, 2);
            Assert.True(game.postProcessingProfile.bloom.enabled);
            // Haptic ticks speed up with the frenzy over its six seconds, to four a second at most.
            RunUntil(() => game.FrienzyRatio >= 1);
            Assert.InRange(iOSHapticFeedback.TriggerCount(iOSHapticFeedback.iOSFeedbackType.SelectionChange) - ticks, 1, 24);
        }

        [Fact]
        public void AVipStartsTheDailySuperFrenzyOncePerDay()
        {
            GameScript game = StartGame();
            Run(0.1f);
            // The daily frenzy button stays hidden until the player is VIP. The VIP purchase ends
            // in a popup confirmed with its double button.
            Assert.False(Shown(Top + "DailyFrenzyButton"));
            game.OpenVIPPopup();
            StoreStandIn.NextPurchaseSucceeds = true;
            Tap("Canvas/VIPPopupLayer/Buy");
            RunUntil(() => Shown(Popup + "DoubleButton"));
            Tap(Popup + "DoubleButton");
            Run(0.1f);
            Assert.True(game.IsVIP && Shown(Top + "DailyFrenzyButton"));
            // The daily frenzy runs at timescale 7, is back to 1 within 24 s, and then hides its
            // button.
            Tap(Top + "DailyFrenzyButton");
            Run(1.1f);
            Assert.Equal(7, Time.timeScale, 2);
            Run(24);
            Assert.Equal(1, Time.timeScale, 2);
            Assert.False(Shown(Top + "DailyFrenzyButton"));
        }

        [Fact]
        public void TheX2ButtonStartsTheMultiplierAfterAnAdAndAddedTimeExtendsIt()
        {
            WriteSave(3, 1);
            StartGame();
            // At level 3 the x2 button becomes tappable once its ad loads. The multiplier runs 30
            // minutes and hides the button, and the add-time button extends it by 30 more, so the
            // timer moves into 59:xx.
            RunUntil(() => Tappable(Top + "MultiplyerButton0"));
            Tap(Top + "MultiplyerButton0");
            RunUntil(() => GameScript.MultiplyerOn);
            Run(0.1f);
            Assert.False(Shown(Top + "MultiplyerButton0"));
            Assert.Matches("^(29:5[0-9]|30:00)$", TextAt(Top + "MultiplyerBonusStatus/Timer"));
            RunUntil(() => Shown(Top + "MultiplyerAddTime"));
            Assert.Equal("+30 min", TextAt(Top + "MultiplyerAddTime/Text"));
            Tap(Top + "MultiplyerAddTime");
            RunUntil(() => TextAt(Top + "MultiplyerBonusStatus/Timer").StartsWith("59:"));
        }

        [Fact]
        public void TheMultiplierEndsOnTimeAndIsFreeWithoutAds()
        {
            DateTime now = DateTime.UtcNow;
            // With noAds set, a 30-minute multiplier that began 30 minutes less 3 s ago has 3 s
            // left at start. Once it ends, the x2 button starts a new one without an ad and logs a
            // skip.
            WriteSave(2, 1, d =>
            {
                d.settings.noAds = true;
                d.saveTime = now.AddSeconds(-1);
                d.doubleStart = now.AddMinutes(-30).AddSeconds(3);
                d.doubleDuration = 30;
            });
            StartGame();
            Run(0.1f);
            Assert.True(Shown(Top + "MultiplyerBonusStatus"));
            RunUntil(() => !GameScript.MultiplyerOn);
            Assert.False(Shown(Top + "MultiplyerBonusStatus"));
            Tap(Top + "MultiplyerButton0");
            Assert.True(GameScript.MultiplyerOn && Logged("X2Multiplier_skip"));
            Run(0.1f);
            Assert.Matches("^(29:5[0-9]|30:00)$", TextAt(Top + "MultiplyerBonusStatus/Timer"));
        }

        [Fact]
        public void SwipesBoostTheLineUnderTheFingerAndPowerSwipeAlsoItsNeighbours()
        {
            GameScript game = StartGame();
            Command("UnlockAll");
            Run(0.1f);
            Assert.Equal(new[] { 1 }, SwipedLines(game, 1));
            game.ShowBonusButton("powerBonus");
            Tap(Top + "BonusButton");
            Tap(Popup + "SimpleButton");
            Assert.Equal(new[] { 0, 1, 2 }, SwipedLines(game, 1));
        }

        /// <summary>
        /// After every drag step, collects each line whose PowerFinger is active, so a boost seen
        /// at any moment of the drag counts.
        /// </summary>
        static int[] SwipedLines(GameScript game, int line)
        {
            var boosted = new SortedSet<int>();
            float y = BeltY(game, line);
            Program.Drag(200, y, 900, y, 0.3f, s =>
            {
                EngineHost.Run(s);
                boosted.UnionWith(Enumerable.Range(0, game.Levels.Count).Where(i => game.Levels[i].PowerFinger.gameObject.activeSelf));
            });
            Run(0.2f);
            return boosted.ToArray();
        }

        [Fact]
        public void VerticalDragsScrollTheCameraWithFlingBoundsAndTheScrollBar()
        {
            GameScript game = StartGame();
            Transform camera = game.CameraTransform;
            // Dragging up 1200 pixels lifts the camera above 5 units and fades in the scroll bar.
            // After the release the camera keeps moving up by inertia.
            Program.Drag(540, 1700, 540, 500, 0.3f, s => EngineHost.Run(s));
            float released = camera.position.y;
            Assert.True(released > 5 && game.ScrollerBG.color.a > 0);
            Run(1);
            Assert.True(camera.position.y > released + 1, "fling");
            Assert.True(game.ScrollerCursor.rectTransform.anchoredPosition.y > -1210);
            Program.Drag(540, 1900, 540, 0, 0.3f, s => EngineHost.Run(s));
            Run(1);
            Assert.Equal(21, camera.position.y, 3);
            Assert.Equal(1210, game.ScrollerCursor.rectTransform.anchoredPosition.y, 1);
            Assert.True(game.Levels[5].SeenByCamera && !game.Levels[0].SeenByCamera);
            // Two full drags down push the camera below 0, and within 2 s it settles back into the
            // range -0.01 to 0.
            Program.Drag(540, 0, 540, 1900, 0.3f, s => EngineHost.Run(s));
            Program.Drag(540, 0, 540, 1900, 0.3f, s => EngineHost.Run(s));
            Assert.True(camera.position.y < 0);
            Run(2);
            Assert.InRange(camera.position.y, -0.01f, 0);
        }

        [Fact]
        public void ProgressIsSavedOnPauseLoadedOnStartAndResetSaveStartsOver()
        {
            StartGame();
            Command("SetBalance 300");
            Command("SetLevel 1");
            Run(0.1f);
            Tap(Speed);
            Tap("Line0(Clone)/UI/ButtonUnlock");
            Tap(Popup + "SimpleButton");
            // Pausing writes the save with both lines, the speed level and a fresh save time.
            // Resuming brings no away-bonus popup.
            EngineHost.Pause(true);
            var saved = JSONUtils.LoadJson<GameSaveData>("save.json");
            Assert.Equal(2, saved.factories.Count);
            Assert.Equal(1, saved.factories[0].speed);
            Assert.True(saved.balance == 199 && (DateTime.UtcNow - saved.saveTime).TotalSeconds < 5);
            EngineHost.Pause(false);
            Run(0.1f);
            Assert.False(Shown("Canvas/PopupLayer"));
            // A new start loads the save back. ResetSave deletes the file and reloads the scene
            // from the start.
            GameScript game = StartGame();
            Assert.Equal(1, game.FactoryLevel);
            Assert.Equal(1, game.Levels[0].UpgradeSpeedCosts.level);
            Assert.True(GameScript.CurrentBalance == 199);
            Command("ResetSave");
            RunUntil(() => GameScript.Instance != game && GameScript.IsSaveLoaded);
            Assert.False(File.Exists(Path.Combine(DataPath, "save.json")));
            Assert.Equal(0, GameScript.Instance.FactoryLevel);
            Assert.True(GameScript.CurrentBalance == 0);
        }

        [Fact]
        public void StartingAfterHoursAwayOffersTheAwayBonus()
        {
            // Three hours away with one line at base levels pays $630, which is added to both
            // balance and XP once collected.
            WriteSave(0, 1, d => d.saveTime = DateTime.UtcNow.AddHours(-3));
            StartGame();
            Assert.StartsWith("While you were away you earned", TextAt(Popup + "Text"));
            Assert.Equal("+$630", TextAt(Popup + "SimpleBubble/Text"));
            Tap(Popup + "SimpleButton");
            Assert.True(GameScript.CurrentBalance == 630 && GameScript.CurrentXP == 630);
        }
    }
}
