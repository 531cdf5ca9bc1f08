/*
 * Starts the game scene and checks the rules of the services it uses, by calling managers
 * directly, running console commands and reading what the game logs and shows. Ad tests drive the
 * ad SDK's Android class: its NextShowOutcome field picks how the next show ends, and counting its
 * logged calls shows which banner, interstitial or rewarded calls were made. Config tests write
 * config.json into DataPath before StartGame so the game reads it on start. ExpectError deals with
 * the error popup and its message.
 */
using System;
using System.IO;
using System.Linq;
using Assets;
using Opencoding.CommandHandlerSystem;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Rules of the services the game rests on: ads, localization, JSON files, Tenjin, the dev
    /// console's typed arguments, unpaid purchases and the config panels.
    /// </summary>
    public class ServiceRuleTests : SceneTest
    {
        /// <summary>
        /// Path of the popup that ad and purchase failures show.
        /// </summary>
        const string AdError = "Canvas/AdErrorPopup";

        void WriteConfig(string json) => File.WriteAllText(Path.Combine(DataPath, "config.json"), json);

        /// <summary>
        /// For names A and B this writes {"panels":[{"name":"A"},{"name":"B"}]}.
        /// </summary>
        void WritePanels(params string[] names) => WriteConfig("{\"panels\":[" + string.Join(",", names.Select(n => "{\"name\":\"" + n + "\"}")) + "]}");

        [Fact]
        public void ConfigUnitsReplaceTheDefaultsOfTheirTypeAndPlacementsMapToKeysByTheirName()
        {
            // Only rewarded units are configured: the star unit is replaced by MY_STAR, and
            // doubleRewarded is given an empty unit.
            WriteConfig("{\"common\":{\"rewarded\":[{\"placement\":\"starRewarded\",\"androidUnit\":\"MY_STAR\"},{\"placement\":\"doubleRewarded\",\"androidUnit\":\"\"}]}}");
            StartGame();
            var ads = AdsManagerScript.Instance;
            RunUntil(() => ads.IsRewardedAdAvailable("Star"));
            // Both "Star" and "star" find the starRewarded unit.
            Assert.True(ads.IsRewardedAdAvailable("star"));
            // The empty unit is rejected and logged, so that placement has no ad.
            Assert.False(ads.IsRewardedAdAvailable("Double"));
            Assert.True(Logged("Invalid ad unit doubleRewarded"));
            Command("DumpPlacementIds");
            // Interstitial and banner units keep their defaults because the config names no unit
            // of those types.
            Assert.True(Logged("Rewarded : MY_STAR") && Logged("Interstitials : INTERSTITIAL_AD_UNIT_ID_A") && Logged("Banners : BANNER_AD_UNIT_ID_A"));
            Assert.True(Logged("MoPub: InitializeSdk MY_STAR"));
            bool? paid = null;
            ads.ShowRewarded("Star", s => paid = s);
            RunUntil(() => paid.HasValue);
            Assert.True(paid);
            Assert.True(Logged("MoPub: ShowRewardedVideo MY_STAR"));
        }

        [Fact]
        public void InterstitialsWaitForTheirCooldownUnlessForcedAndAForcedOneRestartsIt()
        {
            StartGame();
            var ads = AdsManagerScript.Instance;
            RunUntil(() => ads.IsRewardedAdAvailable("Star"));
            bool? shown = null;
            // Called without force while the cooldown runs, the callback gets false at once and
            // nothing is shown.
            ads.ShowInstertitial("Star", s => shown = s);
            Assert.False(shown);
            Assert.Equal(0, Count("MoPub: ShowInterstitialAd"));
            shown = null;
            ads.ShowInstertitial("Star", s => shown = s, true);
            RunUntil(() => shown.HasValue);
            Assert.True(shown);
            Assert.True(Logged("MoPub: ShowInterstitialAd INTERSTITIAL_AD_UNIT_ID_A"));
            // The forced show restarted the cooldown, so an unforced call right after is refused
            // and the show count stays at one.
            ads.ShowInstertitial("Star", s => shown = s);
            Assert.False(shown);
            Assert.Equal(1, Count("MoPub: ShowInterstitialAd"));
            shown = null;
            // A placement that does not exist gives false even when forced.
            ads.ShowInstertitial("Nowhere", s => shown = s, true);
            Assert.False(shown);

            Run(0.2f);
            // An interstitial that fails to play reports false but, unlike a rewarded ad, opens no
            // error popup.
            MoPubAndroid.NextShowOutcome = MoPubAndroid.ShowOutcome.Fail;
            shown = null;
            ads.ShowInstertitial("Star", s => shown = s, true);
            RunUntil(() => shown.HasValue);
            Assert.False(shown);
            Assert.False(Shown(AdError));
        }

        [Fact]
        public void SkippedFailedAndExpiredRewardedAdsReportFailureOnlyWhenTheErrorPopupIsClosed()
        {
            StartGame();
            var ads = AdsManagerScript.Instance;
            var cases = new[]
            {
                (MoPubAndroid.ShowOutcome.Skip, "Watch the whole video to get the reward", "VideoSkipped"),
                (MoPubAndroid.ShowOutcome.Fail, "The video could not be played", "VideoFailed"),
                (MoPubAndroid.ShowOutcome.Expire, "The video has expired, please try again", "VideoExpired"),
            };
            // Each case makes the next show end in one way and expects its popup message and
            // analytics event.
            foreach (var (outcome, message, analytics) in cases)
            {
                RunUntil(() => ads.IsRewardedAdAvailable("Star"));
                bool? paid = null;
                MoPubAndroid.NextShowOutcome = outcome;
                ads.ShowRewarded("Star", s => paid = s);
                Assert.True(ads.IsInRewarded);
                RunUntil(() => Shown(AdError));
                // The result is held back while the popup is up, though IsInRewarded already reads
                // false.
                Assert.Null(paid);
                Assert.False(ads.IsInRewarded);
                Assert.True(Logged("GA> design " + analytics + ":starRewarded"));
                ExpectError(message);
                // After ExpectError with the matching message, the callback has reported no
                // reward.
                Assert.False(paid);
            }
        }

        [Fact]
        public void BannerPausesNestAndAPauseBeforeTheSdkStartsHoldsTheBannerBack()
        {
            StartGame();
            var ads = AdsManagerScript.Instance;
            Assert.False(MoPubAndroid.IsSdkInitialized);
            // Pausing before the SDK is initialized stops a banner from being created once it is.
            ads.PauseBanner();
            RunUntil(() => ads.IsRewardedAdAvailable("Star"));
            Assert.Equal(0, Count("MoPub: CreateBanner"));
            ads.ResumeBanner();
            Assert.Equal(1, Count("MoPub: CreateBanner"));
            ads.PauseBanner();
            // Pauses nest: the second pause destroys nothing more, and it takes two resumes before
            // a banner is made again.
            ads.PauseBanner();
            Assert.Equal(1, Count("MoPub: DestroyBanner"));
            ads.ResumeBanner();
            Assert.Equal(1, Count("MoPub: CreateBanner"));
            ads.ResumeBanner();
            Assert.Equal(2, Count("MoPub: CreateBanner"));
        }

        [Fact]
        public void LocalizeGivesKeysReplacesTokensFormatsArgumentsAndPassesTheRestThrough()
        {
            LocalizationManager loc = LocalizationManager.Instance;
            Assert.Equal("OK", loc.Localize("ok"));
            // Each $token is replaced from the table, and the newline between tokens is kept.
            Assert.Equal("VIP\nDouble it!", loc.Localize("$viptag\n$double"));
            // A token followed by {n} formats n into its text: {7} gives "Level 7" and {3} gives
            // "x3".
            Assert.Equal("Level 7 at x3", loc.Localize("$lvlformat{7} at $mulbuy{3}"));
            // Unknown tokens and text that only looks like a token, such as "$12.5k", come back
            // unchanged.
            Assert.Equal("+$12.5k $nokey 3:05 plain", loc.Localize("+$12.5k $nokey 3:05 plain"));
            Assert.Null(loc.Localize((string)null));
            // In the array form each item is localized alone: "yes" is a key, while "on" and "42"
            // pass through.
            Assert.Equal(new[] { "Yes", "on", "42" }, loc.Localize(new[] { "yes", "on", "42" }));
            Text text = new GameObject("Label").AddComponent<Text>();
            text.SetLocText("battsaving", "on");
            Assert.Equal("Battery saving: on", text.text);
        }

        [Fact]
        public void LoadingAMissingJsonFileGivesNull()
        {
            Assert.Null(JSONUtils.LoadJson<GameSaveData>("missing.json"));
            Assert.True(Logged("JSON> File not found missing.json"));
        }

        [Fact]
        public void TenjinKeepsOneInstancePerKeyAndAnotherForKeyPlusSecret()
        {
            // A fresh key keeps instances made by other tests out of this one.
            string key = "key-" + Guid.NewGuid().ToString("N");
            BaseTenjin plain = Tenjin.getInstance(key);
            Assert.Same(plain, Tenjin.getInstance(key));
            BaseTenjin secret = Tenjin.getInstance(key, "secret");
            Assert.NotSame(plain, secret);
            Assert.Same(secret, Tenjin.getInstance(key, "secret"));
            Assert.Equal("secret", secret.SharedSecret);
            StartGame();
            Assert.False(plain == null);
            Assert.Same(plain, Tenjin.getInstance(key));
            // Starting the game must not replace the instance stored for the key, and the init
            // with a shared secret is logged once.
            Assert.Equal(1, Count("Tenjin> init key " + key + " with shared secret"));
        }

        [Fact]
        public void ConsoleConvertsArgumentsFillsDefaultsAndRejectsUnknownCommandsAndBadValues()
        {
            StartGame();
            // "2.5 1" sets the balance to 2500, and "7" alone to 7, so the second argument takes a
            // default when it is left out.
            Command("SetBalance 2.5 1");
            Assert.True(GameScript.CurrentBalance == 2500);
            Command("SetBalance 7");
            Assert.True(GameScript.CurrentBalance == 7);
            Command("ShowXP false");
            Assert.False(Shown("Canvas/TopBanner/XPText"));
            // With no argument ShowXP takes its default and shows the XP text.
            Command("ShowXP");
            Assert.True(Shown("Canvas/TopBanner/XPText"));
            Command("SetLevel 4");
            // A value that cannot be converted is logged and the command does not run, so the
            // level stays at 4.
            Command("SetLevel four");
            Assert.True(Logged("Bad value 'four'"));
            Assert.Equal(4, GameScript.XPLevel);
            // A missing argument is filled by its default, which sets the level to 0.
            Command("SetLevel");
            Assert.Equal(0, GameScript.XPLevel);
            Command("Teleport 3");
            Assert.True(Logged("Unknown command: Teleport"));
            Command("SetMachine 1");
            Assert.True(Logged("Missing argument machine"));
        }

        [Fact]
        public void RestoreAnswersOnceAndAVipNeitherRestoresNorBuysAgain()
        {
            GameScript game = StartGame();
            RunUntil(() => StoreManager.Instance.Initialized);
            game.RestorePurchases();
            // With nothing bought the restore shows one error; eight more seconds pass with no
            // second popup.
            ExpectError("There is nothing to restore");
            Run(8f);
            Assert.False(Shown(AdError));
            StoreStandIn.NextPurchaseSucceeds = true;
            game.BuyVIPMembership();
            RunUntil(() => Shown("Canvas/PopupLayer"));
            Assert.Equal("Welcome to the VIP club!", TextAt("Canvas/PopupLayer/Text"));
            Tap("Canvas/PopupLayer/DoubleButton");
            Assert.True(game.IsVIP);
            // A VIP gets a message rather than a restore, and buying no-ads starts no purchase.
            game.RestorePurchases();
            Assert.Equal("You are already a VIP member", TextAt("Canvas/PopupLayer/Text"));
            game.BuyNoAds();
            Assert.Equal(0, Count("IAP> purchase remove_ads"));
        }

        [Fact]
        public void PlayersKeepTheirPanelAndGetAnotherWhenItIsGone()
        {
            WritePanels("B");
            StartGame();
            Assert.Equal("B", ConfigManager.Instance.CurrentPanel);
            WritePanels("A", "B", "C", "D");
            StartGame();
            // A returning player keeps panel B while it is still listed.
            Assert.Equal("B", ConfigManager.Instance.CurrentPanel);
            // The dev build indicator shows the current panel in lower case.
            Assert.Equal("v1.0.b", TextAt("Canvas/TopBanner/DevBuildIndicator"));
            WritePanels("C");
            // Once B is no longer listed, UpdatePanels moves the player to a listed panel, here
            // the only one, C.
            ConfigManager.Instance.UpdatePanels();
            Assert.Equal("C", ConfigManager.Instance.CurrentPanel);
            WritePanels("A", "B", "C", "D");
            StartGame();
            Assert.Equal("C", ConfigManager.Instance.CurrentPanel);
        }
    }
}
