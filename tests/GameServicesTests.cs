/*
 * Drives the game scene through the SceneTest helpers to check everything around the core loop.
 * This covers settings and their saving, purchases and restores, the notification and rating
 * prompts, scheduled local notifications, analytics, haptics, dev console commands, rewarded,
 * interstitial and banner ads, localized texts and the cross-promo video widget. Most checks read
 * the log through Logged and Count, because the outside services only write lines there. Tests
 * that need the consent popup switch the culture to de-DE through StartInGdprRegion, and Dispose
 * restores the culture captured when the instance was built.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Assets;
using Opencoding.CommandHandlerSystem;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Purchasing;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The game scene's settings, purchases, prompts, notifications, analytics, haptics, dev console,
    /// ads, localization and the cross-promo widget.
    /// </summary>
    public class GameServicesTests : SceneTest
    {
        const string X2 = "Canvas/TopBanner/MultiplyerButton0";
        const string Popup = "Canvas/PopupLayer";
        /// <summary>
        /// Captured when the test instance is built, before any test body changes the culture.
        /// </summary>
        readonly CultureInfo _culture = CultureInfo.CurrentCulture;

        /// <summary>
        /// Puts the culture back before the base teardown runs, so a de-DE culture set by one test
        /// never carries over into the next.
        /// </summary>
        public override void Dispose()
        {
            CultureInfo.CurrentCulture = _culture;
            base.Dispose();
        }

        /// <summary>
        /// A button counts as ready only once it is shown and its EventTrigger is enabled; a shown
        /// button with a disabled trigger cannot be used yet.
        /// </summary>
        static bool Ready(string path) => Shown(path) && Find(path).GetComponent<EventTrigger>().enabled;

        /// <summary>
        /// Looks for a pending local notification with the given id. The tests below use 1 for the
        /// goal notice, 3 for the end of x2, and 4 and 5 for the daily reminders.
        /// </summary>
        static bool Scheduled(int id) => LocalNotification.Notifications.Any(n => n.Id == id);

        /// <summary>
        /// Reads save.json afresh on every call, so each assert sees the latest write rather than a
        /// cached copy.
        /// </summary>
        static GameSaveData Saved() => JSONUtils.LoadJson<GameSaveData>("save.json");

        /// <summary>
        /// The de-DE culture puts the game in a GDPR region, so the consent popup waits for its
        /// button. Waiting for the store to initialize lets the VIP popup show its price.
        /// </summary>
        GameScript StartInGdprRegion()
        {
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            GameScript game = StartGame();
            RunUntil(() => StoreManager.Instance.Initialized);
            return game;
        }

        void UnlockNextLine(string line, int level, string balance)
        {
            Command("SetLevel " + level);
            Command("SetBalance " + balance);
            Run(0.1f);
            Tap(line + "/UI/ButtonUnlock");
        }

        [Fact]
        public void SettingsToggleBatterySavingAndVibrationsOpenLinksAndSaveOnClose()
        {
            GameScript game = StartGame();
            // Battery saving drops the frame rate from 60 to 30. The vibration toggle is flipped
            // through GameScript directly, and both settings reach save.json when the popup
            // closes.
            Assert.Equal(60, Application.targetFrameRate);
            Tap("Canvas/TopBanner/SettingsButton");
            Assert.True(Shown("Canvas/SettingsPopup"));
            Assert.Equal("Battery saving: off", TextAt("Canvas/SettingsPopup/BatterySaving/Text"));
            Tap("Canvas/SettingsPopup/BatterySaving");
            Assert.Equal(30, Application.targetFrameRate);
            Assert.Equal("Battery saving: on", TextAt("Canvas/SettingsPopup/BatterySaving/Text"));
            game.ToggleVibrations();
            Assert.Equal("Vibrations: off", TextAt("Canvas/SettingsPopup/Vibrations/Text"));
            Tap("Canvas/SettingsPopup/EmojiOne");
            Tap("Canvas/SettingsPopup/Privacy");
            Assert.True(Logged("OpenURL: https://emojione.com") && Logged("OpenURL: https://studio.example/en/privacy_policy"));
            Tap("Canvas/SettingsPopup/Close");
            Assert.False(Shown("Canvas/SettingsPopup"));
            Assert.True(Saved().settings.batterySaving);
            Assert.False(Saved().settings.vibrations);

            // Turning battery saving off restores 60 frames a second. The Rate button opens the
            // review link and also closes the popup, which saves the change.
            Tap("Canvas/TopBanner/SettingsButton");
            Tap("Canvas/SettingsPopup/BatterySaving");
            Assert.Equal(60, Application.targetFrameRate);
            Tap("Canvas/SettingsPopup/Rate");
            Assert.True(Logged("OpenURL: https://studio.example/review"));
            Assert.False(Shown("Canvas/SettingsPopup"));
            Assert.False(Saved().settings.batterySaving);
        }

        [Fact]
        public void VipRemoveAdsAndRestoreEndUnpaidInTheirErrorPopups()
        {
            GameScript game = StartInGdprRegion();
            // Accepting consent opens the VIP offer, whose purchase the store declines. The
            // purchase mask that blocks input while buying is hidden again once the error shows.
            Tap("Canvas/PopupLayerGDPR/OK");
            Assert.True(Shown("Canvas/VIPPopupLayer"));
            Assert.Equal("Start the free trial, then $4.99 a week", TextAt("Canvas/VIPPopupLayer/Buy/Text"));
            Tap("Canvas/VIPPopupLayer/Buy");
            Assert.True(Shown("Canvas/PurchaseMask"));
            ExpectError("The payment was declined");
            Assert.False(Shown("Canvas/PurchaseMask"));
            Tap("Canvas/VIPPopupLayer/Close");
            // Remove-ads is declined the same way and the restore finds nothing, so neither flag
            // ends up set, although the log shows both products were requested.
            game.BuyNoAds();
            ExpectError("The payment was declined");
            game.RestorePurchases();
            ExpectError("There is nothing to restore");
            Assert.True(Logged("IAP> purchase com.prinorix.emojicraft.weeklyvipsubscription") && Logged("IAP> purchase remove_ads"));
            Assert.False(game.NoAds || game.IsVIP);
        }

        [Fact]
        public void UnlockingLinesAsksForNotificationsFirstThenForARating()
        {
            StartGame();
            UnlockNextLine("Line0(Clone)", 1, "200");
            Assert.True(Shown(Popup));
            Assert.Equal("Do you want to be told when your factory needs you?", TextAt(Popup + "/Text"));
            Tap(Popup + "/DoubleButton");
            Assert.True(GameScript.Instance.Settings.allowNotifications);

            UnlockNextLine("Line0(Clone)[1]", 3, "3 1");
            Assert.Equal(2, GameScript.Instance.FactoryLevel);
            Assert.Equal("Do you enjoy the game?\nPlease rate it!", TextAt(Popup + "/Text"));
            Tap(Popup + "/DoubleButton");
            Assert.True(Logged("OpenURL: https://studio.example/review"));
            Assert.True(Logged("FB> event Rating_ask {accept: True"));
        }

        [Fact]
        public void NotificationsAreScheduledForX2EndGoalsAndDailyRemindersAndRescheduledOnPause()
        {
            // The config forces push notifications for the first panel, so the x2 and reminder
            // notices are scheduled without asking the player first.
            File.WriteAllText(Path.Combine(DataPath, "config.json"), "{\"panels\":[{\"forcePushNotifications\":true}]}");
            StartGame();
            Command("SetLevel 2");
            RunUntil(() => Ready(X2) && AdsManagerScript.Instance.IsRewardedAdAvailable("Double"));
            // Starting x2 schedules its end notice about 40 minutes ahead, plus two daily
            // reminders that repeat every day. No goal notice is scheduled yet, because the log
            // shows the line gains too little.
            Tap(X2);
            RunUntil(() => Scheduled(3));
            var x2End = LocalNotification.Notifications.First(n => n.Id == 3);
            Assert.Equal("Your x2 profit has ended, come back to restart it!", x2End.Message);
            Assert.InRange(x2End.Delay.TotalMinutes, 39, 41);
            var daily = LocalNotification.Notifications.Where(n => n.Id >= 4).ToList();
            Assert.Equal(new[] { 4, 5 }, daily.Select(n => n.Id));
            Assert.All(daily, n => Assert.Equal(TimeSpan.FromDays(1), n.Repeat));
            Assert.True(Logged("Notif> Insufficient min gain for notif."));

            // Raising the line's levels lifts the gain enough for a goal notice. On pause the x2
            // notice is cancelled and then either goal notice 1 is scheduled, when half an hour
            // from now falls between 08:00 and 23:00 local time, or x2 notice 3 again.
            Command("SetLineLevels 0 40 40 40");
            bool goalHour = DateTime.Now.AddMinutes(30).Hour >= 8 && DateTime.Now.AddMinutes(30).Hour < 23;
            EngineHost.Pause(true);
            Assert.True(Logged("Notification> cancelled 3"));
            Assert.Equal(goalHour, Scheduled(1));
            Assert.Equal(!goalHour, Scheduled(3));
            Assert.True(Scheduled(4) && Scheduled(5));
        }

        [Fact]
        public void UnlocksAndPurchasesReachGameAnalyticsFacebookAndAmplitude()
        {
            GameScript game = StartGame();
            UnlockNextLine("Line0(Clone)", 1, "200");
            Assert.True(Logged("GA> progression Complete Line:0") && Logged("GA> progression Start Line:1"));
            Assert.True(Logged("GA> design UnlockedLine:line-1:panel-A"));
            Assert.True(Logged("FB> event UnlockedLine {line: 1, panel: A}"));
            Assert.True(Logged("Amplitude> event UnlockedLine {line: 1, panel: A}"));

            // Only the next purchase succeeds. The revenue line carries the 5.99 float price
            // widened to double, which prints slightly below 5.99, so the expected text is built
            // the same way.
            StoreStandIn.NextPurchaseSucceeds = true;
            game.BuyNoAds();
            RunUntil(() => game.NoAds);
            Assert.True(Logged("GA> design RemoveAds:panel-A value=5.99"));
            Assert.True(Logged("FB> purchase 5.99 USD {item: remove_ads, panel: A}"));
            Assert.True(Logged("Amplitude> revenue " + (double)5.99f));
        }

        [Fact]
        public void UpgradesVibrateOnlyWhileVibrationsAreOn()
        {
            GameScript game = StartGame();
            // Both taps buy a speed level, so the label reads 3, but only the first, made while
            // vibrations were on, triggers a light impact.
            Command("SetBalance 1 1");
            Run(0.1f);
            Tap("Line0/UI/ButtonUpgrades/ButtonSpeed");
            Assert.Equal(1, iOSHapticFeedback.TriggerCount(iOSHapticFeedback.iOSFeedbackType.ImpactLight));
            game.ToggleVibrations();
            Run(0.1f);
            Tap("Line0/UI/ButtonUpgrades/ButtonSpeed");
            Assert.Equal("3", TextAt("Line0/UI/ButtonUpgrades/ButtonSpeed/Button/Layout/Level"));
            Assert.Equal(1, iOSHapticFeedback.TotalTriggers);
        }

        [Fact]
        public void DevConsoleCommandsChangeTheGame()
        {
            GameScript game = StartGame();
            // Each command changes game state at once, so most asserts need no frame in between;
            // BigMoney sets the balance above 1e170.
            Command("SetBalance 500");
            Assert.True(GameScript.CurrentBalance == 500);
            Command("BigMoney");
            Assert.True(GameScript.CurrentBalance > 1e170);
            // SetLevel 3 shows as "Level 4" because the label counts from 1, and UnlockAll raises
            // the factory level to the last line's index.
            Command("SetLevel 3");
            Command("UnlockAll");
            Run(0.1f);
            Assert.Equal("Level 4", TextAt("Canvas/TopBanner/LevelText"));
            Assert.Equal(game.Levels.Count - 1, game.FactoryLevel);
            Command("SetMachine 1 2");
            Assert.True(Shown("Line0(Clone)/Machines/Machine2") && !Shown("Line0(Clone)/Machines/Machine0"));
            Command("SetEmoji 0 3");
            Assert.Same(game.LevelObjects[3], game.Levels[0].InputPrefab);
            // Frequency level 6 reads 56/min; after a single frame of AutoPlay it reads 62/min.
            Command("SetLineLevels 0 5 6 7");
            Assert.Equal("56/min", TextAt("Line0/UI/ButtonUpgrades/ButtonFrequency/Button/Layout/Level"));
            Command("AutoPlay true");
            EngineHost.Frame();
            Command("AutoPlay false");
            Assert.Equal("62/min", TextAt("Line0/UI/ButtonUpgrades/ButtonFrequency/Button/Layout/Level"));
            // SpeedBonus sets the timescale, and SpawnBonus marks the next item as a bonus after
            // one frame. The two prompt commands open the rating and notification popups, each
            // dismissed with its simple button.
            Command("SpeedBonus 3");
            Assert.Equal(3f, Time.timeScale);
            Command("SpawnBonus");
            EngineHost.Frame();
            Assert.True(GameScript.NextIsBonus);
            Command("AskRating true");
            Assert.Equal("Do you enjoy the game?\nPlease rate it!", TextAt(Popup + "/Text"));
            Tap(Popup + "/SimpleButton");
            Command("AskPushNotifs true");
            Assert.Equal("Do you want to be told when your factory needs you?", TextAt(Popup + "/Text"));
            Tap(Popup + "/SimpleButton");
            Command("ShowXP false");
            Assert.False(Shown("Canvas/TopBanner/XPText"));
            // TickInterval is static, so the value set here outlives the test; the second call
            // sets it to 55 before SaveDefaultConfig writes config.json.
            Command("HapticTicksInterval 10");
            Assert.Equal(10f, LevelScript.TickInterval);
            Command("HapticTicksInterval 55");
            Command("SaveDefaultConfig");
            Assert.Contains("\"panels\"", File.ReadAllText(Path.Combine(DataPath, "config.json")));
            // DumpPlacementIds logs the ad unit ids. The test ads each report through a "Callback:
            // True" line, and counting those lines tells the rewarded and interstitial results
            // apart.
            Command("DumpPlacementIds");
            Assert.True(Logged("Rewarded : REWARDED_AD_UNIT_ID_A") && Logged("Interstitials : INTERSTITIAL_AD_UNIT_ID_A"));
            RunUntil(() => AdsManagerScript.Instance.IsRewardedAdAvailable("Star"));
            Command("TestRewarded");
            RunUntil(() => Logged("Callback: True"));
            Run(0.2f);
            Command("TestInterstitial");
            RunUntil(() => Count("Callback: True") == 2);
            Assert.True(Logged("MoPub: ShowInterstitialAd INTERSTITIAL_AD_UNIT_ID_A"));

            // ResetSave deletes the save and reloads the scene, so the test waits for a new
            // GameScript instance that has loaded. The level and balance are back to 0, and
            // rewarded ads load again.
            game.SaveGame();
            Command("ResetSave");
            RunUntil(() => GameScript.Instance != game && GameScript.IsSaveLoaded);
            Assert.Equal(0, GameScript.Instance.FactoryLevel);
            Assert.True(GameScript.CurrentBalance == 0);
            Assert.False(File.Exists(Path.Combine(DataPath, "save.json")));
            RunUntil(() => AdsManagerScript.Instance.IsRewardedAdAvailable("Star"));
        }

        [Fact]
        public void AdsStartAfterConsentPayRewardsReportErrorsKeepCooldownAndDriveTheBanner()
        {
            // The ad SDK is not initialized before consent. After the VIP offer closes, the banner
            // is created and its shown event logged.
            GameScript game = StartInGdprRegion();
            var ads = AdsManagerScript.Instance;
            Assert.False(Logged("MoPub: InitializeSdk"));
            Tap("Canvas/PopupLayerGDPR/OK");
            Tap("Canvas/VIPPopupLayer/Close");
            RunUntil(() => Logged("Banner_shown"));
            Assert.True(Logged("MoPub: InitializeSdk REWARDED_AD_UNIT_ID_A") && Logged("MoPub: CreateBanner BANNER_AD_UNIT_ID_A"));
            Command("SetLevel 2");
            RunUntil(() => Ready(X2) && ads.IsRewardedAdAvailable("Double"));
            // The next rewarded ad is skipped, so there is no reward, only an error popup, and the
            // multiplier stays off.
            MoPubAndroid.NextShowOutcome = MoPubAndroid.ShowOutcome.Skip;
            Tap(X2);
            ExpectError("Watch the whole video to get the reward");
            Assert.False(GameScript.MultiplyerOn);
            RunUntil(() => Ready(X2) && ads.IsRewardedAdAvailable("Double"));
            // A complete view starts the multiplier and logs the first-rewarded conversion event.
            Tap(X2);
            RunUntil(() => GameScript.MultiplyerOn);
            Assert.True(Logged("Tenjin> event 1st_rewarded"));
            // Two more rewarded ads run through TestRewarded. The x2 ad wrote no callback line, so
            // after ad i there are i - 1 of them. The third-rewarded event appears only after the
            // third ad, which makes two conversion events in all.
            for (int i = 2; i <= 3; i++)
            {
                RunUntil(() => ads.IsRewardedAdAvailable("Star"));
                Command("TestRewarded");
                RunUntil(() => Count("Callback: True") == i - 1);
                Assert.Equal(i == 3, Logged("Tenjin> event 3rd_rewarded"));
            }
            Assert.Equal(2, Count("Tenjin> event "));

            // Right after a rewarded ad the interstitial is refused for its cooldown, and the
            // callback gets false before the call returns.
            bool? shown = null;
            ads.ShowInstertitial("Star", s => shown = s);
            Assert.False(shown);
            Assert.True(Logged("Interstitial cooldown"));
            int requests = Count("RequestInterstitialAd INTERSTITIAL_AD_UNIT_ID_A");
            // One pause and resume requests one more interstitial.
            EngineHost.Pause(true);
            EngineHost.Pause(false);
            Assert.Equal(requests + 1, Count("RequestInterstitialAd INTERSTITIAL_AD_UNIT_ID_A"));

            // Opening the VIP popup destroys the banner and closing it creates it again. After a
            // VIP purchase the banner is destroyed a third time and is not created again.
            game.OpenVIPPopup();
            Assert.Equal(1, Count("MoPub: DestroyBanner"));
            Tap("Canvas/VIPPopupLayer/Close");
            Assert.Equal(2, Count("MoPub: CreateBanner"));
            game.OpenVIPPopup();
            StoreStandIn.NextPurchaseSucceeds = true;
            Tap("Canvas/VIPPopupLayer/Buy");
            RunUntil(() => Shown(Popup));
            Tap(Popup + "/DoubleButton");
            Assert.True(game.IsVIP);
            Assert.Equal(3, Count("MoPub: DestroyBanner"));
            Assert.Equal(2, Count("MoPub: CreateBanner"));
        }

        [Fact]
        public void TextsAreLocalizedFromKeysTokensArgumentsAndParameters()
        {
            // Every text is looked up from a key; here it comes out in English even under the
            // de-DE culture. Bonus popups fill in tokens such as the duration and the x2 and x4
            // factors, and the cash bonus wraps its amount in size and color markup.
            GameScript game = StartInGdprRegion();
            Assert.Equal("We use your data to show you ads. Tap OK to accept.", TextAt("Canvas/PopupLayerGDPR/Text"));
            Tap("Canvas/PopupLayerGDPR/OK");
            Tap("Canvas/VIPPopupLayer/Close");
            Assert.Equal("Level 1", TextAt("Canvas/TopBanner/LevelText"));
            game.ShowBonusButton("speedBonus");
            Tap("Canvas/TopBanner/BonusButton");
            Assert.Equal("Speed bonus!\nProduction runs faster for 2 minutes", TextAt(Popup + "/Text"));
            Assert.Equal("Speed x2", TextAt(Popup + "/SimpleBubble/Text"));
            Assert.Equal("Speed x4", TextAt(Popup + "/DoubleBubble/Text"));
            Assert.Equal("Double it!", TextAt(Popup + "/DoubleButton/Text"));
            Tap(Popup + "/SimpleButton");
            game.ShowBonusButton("cashBonus");
            Tap("Canvas/TopBanner/BonusButton");
            Assert.StartsWith("Cash bonus!\n<size=100><color=#FFFF00>$", TextAt(Popup + "/Text"));
            Assert.Equal("OK", TextAt(Popup + "/SimpleButton/Text"));
            Tap(Popup + "/SimpleButton");
            Tap("Canvas/TopBanner/SettingsButton");
            Assert.Equal("Battery saving: off", TextAt("Canvas/SettingsPopup/BatterySaving/Text"));
        }

        [Fact]
        public void CrossPromoWidgetShowsTheSquareVideoAndOpensTheStoreOnTap()
        {
            // The first start only downloads the square video and keeps the widget hidden. A later
            // start with the file on disk shows the widget after a while.
            const string widget = "Canvas/SquareVideo/Container";
            StartGame();
            Assert.False(Shown(widget));
            RunUntil(() => File.Exists(Path.Combine(DataPath, "marble_meadow_square.mp4")));
            StartGame();
            Assert.False(Shown(widget));
            RunUntil(() => Shown(widget));
            Assert.Equal("Roll marbles through a meadow", TextAt(widget + "/Title"));
            Assert.Equal("Marble Meadow", TextAt(widget + "/AppName"));
            Assert.Equal("Play", TextAt(widget + "/Button"));
            Assert.True(Shown("Canvas/SquareVideo/Video"));
            Assert.True(Logged("FB> event ShowXPromo {app: Marble Meadow"));
            // Tapping the widget logs the click and opens the store page.
            Tap(widget);
            Assert.True(Logged("FB> event ClickXPromo {app: Marble Meadow"));
            Assert.True(Logged("OpenURL: https://store.example/apps/marble-meadow"));

            // Without an app name text the widget still plays and logs the app.
            var square = Find("Canvas/SquareVideo").GetComponent<GPCVideoWidget>();
            // Switching the object off and on shows the widget again. With squareAppName null, the
            // show and click events still carry the app name, so each count reaches 2.
            square.gameObject.SetActive(false);
            square.squareAppName = null;
            square.gameObject.SetActive(true);
            RunUntil(() => Shown(widget));
            Assert.Equal(2, Count("FB> event ShowXPromo {app: Marble Meadow"));
            Tap(widget);
            Assert.Equal(2, Count("FB> event ClickXPromo {app: Marble Meadow"));
        }
    }
}
