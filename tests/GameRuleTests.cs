/*
 * Checks the HugeNumber and sequence arithmetic on their own, then drives the game scene through
 * the SceneTest helpers to check upgrade offers, line layers, level clamps, unlock and XP costs,
 * the away bonus on start, save timestamps that lie in the future, and item transformation. Each
 * scene test starts the game, often from a save written by GameplayTests.WriteSave. It then
 * changes state with dev console commands and advances engine time with Run so the UI can refresh
 * before labels or fields are read.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;
using static Tests.GameplayTests;

namespace Tests
{
    /// <summary>The number rules that balances, costs and gains rest on.</summary>
    public class NumberRuleTests
    {
        /// <summary>
        /// Relies on the implicit conversion from double, so plain literals can stand on either
        /// side of the HugeNumber operators in the asserts below.
        /// </summary>
        static HugeNumber N(double value) => value;

        [Fact]
        public void HugeNumberArithmeticMovesWholeGroupsOfAThousand()
        {
            // ToString prints the leading group of three digits with at most one decimal, plus
            // that group's suffix. For example, 2500 + 500 = 3000 shows as "3k", and 1000 - 1
            // drops back to a plain "999". 2000 × 3000 = 6,000,000 shows as "6m", and 1e60 is
            // twenty groups, which by the names checked below (A at 6) is "O".
            Assert.Equal("1.5k", N(1500).ToString());
            Assert.Equal("3k", (N(2500) + 500).ToString());
            Assert.Equal("2.5k", (N(3000) - 500).ToString());
            Assert.Equal("999", (N(1000) - 1).ToString());
            Assert.Equal("6m", (N(2000) * 3000).ToString());
            Assert.Equal("1O", (N(1e30) * 1e30).ToString());
            // Ratio divides across groups: 3e6 / 1500 = 2000 and 500 / 1000 = 0.5, both compared
            // to six decimals.
            Assert.Equal(2000, N(3e6).Ratio(1500), 6);
            Assert.Equal(0.5, N(500).Ratio(1000), 6);
        }

        [Fact]
        public void HugeNumbersCompareByExponentThenMantissa()
        {
            // Comparisons must hold across a group boundary (999 against 1000) and within one
            // group (1.5e6 against 2e6). Equality is checked against plain doubles, where 1500
            // differs from both 1,500,000 and 1501.
            Assert.True(N(1000) > 999 && N(999) < 1000 && !(N(999) > 1000));
            Assert.True(N(2e6) > 1.5e6 && N(1.5e6) < 2e6);
            Assert.True(N(1500) >= 1500 && N(1500) <= 1500 && N(1500) == 1500);
            Assert.False(N(1500) <= 1499 || N(1499) >= 1500);
            Assert.True(N(1500) != 1500000 && N(1500) != 1501);
        }

        [Fact]
        public void RoundKeepsWholeUnitsOrOneDecimalOfTheLeadingGroup()
        {
            // Round keeps whole units below a thousand, so 2.6 becomes 3, and one decimal of the
            // leading group above it, so 1234.56 becomes 1.2k, that is 1200. 999.6 rounds up into
            // the next group and then prints as "1k".
            HugeNumber small = 2.6, large = 1234.56, edge = 999.6;
            small.Round();
            large.Round();
            edge.Round();
            Assert.True(small == 3);
            Assert.True(large == 1200);
            Assert.True(edge == 1000);
            Assert.Equal("1k", edge.ToString());
        }

        [Fact]
        public void ExponentNamesRunKmbtqThenLettersThenRepeatedLetters()
        {
            // Exponents 1 to 5 use k, m, b, t and q, and 6 to 31 take the 26 letters A to Z. 32
            // starts the doubled letters (AA, then BB at 33), and 58, after 26 doubled names,
            // starts the tripled ones.
            Assert.Equal(new[] { "", "k", "m", "b", "t", "q", "A", "Z", "AA", "BB", "AAA" },
                new ulong[] { 0, 1, 2, 3, 4, 5, 6, 31, 32, 33, 58 }.Select(HugeNumber.ExponentString));
            // ToLongString writes the number in full with comma separators; at 1e15 it stops after
            // twelve zeros and keeps one "k" group as a suffix.
            Assert.Equal("1,234,567", N(1234567).ToLongString());
            Assert.Equal("999", N(999).ToLongString());
            Assert.Equal("1,000,000,000,000k", N(1e15).ToLongString());
        }

        [Fact]
        public void SequencesStepRestartToGoDownAndSumTheirLevels()
        {
            // The asserted values fit level² + 2·level + 3: level 2 gives 11, and level 1 gives 6
            // after stepping back down. GetSum adds every level from 0, so 3 + 6 + 11 = 20 up to
            // level 2, and 3 + 6 = 9 up to the current level 1.
            var poly = new HugeSequencePolynomial(1, 2, 3);
            poly.SetLevel(2);
            Assert.True(poly.CurrentValue == 11 && poly.level == 2);
            poly.SetLevel(1);
            Assert.True(poly.CurrentValue == 6);
            Assert.True(poly.GetSum(2) == 20 && poly.GetSum() == 9);
            // A lone constant of 2.6 comes out as 3, so each sequence value is rounded the same
            // way as HugeNumber.Round.
            Assert.True(new HugeSequencePolynomial(0, 0, 2.6).CurrentValue == 3);
            // The asserted values fit 10·2^level + level: 80 + 3 = 83 at level 3, and 20 + 1 = 21
            // at level 1.
            var seq = new HugeSequence(10, 2, 1, 0);
            seq.SetLevel(3);
            Assert.True(seq.CurrentValue == 83);
            seq.SetLevel(1);
            Assert.True(seq.CurrentValue == 21);
            // 1.26·10³ = 1260 is rounded to one decimal of its leading group, which gives "1.3k".
            var rounded = new HugeSequence(1.26, 10, 0, 0);
            rounded.SetLevel(3);
            Assert.Equal("1.3k", rounded.CurrentValue.ToString());
        }
    }

    /// <summary>The game's rules and edge cases, checked through the game scene.</summary>
    public class GameRuleTests : SceneTest
    {
        /// <summary>
        /// Paths to the speed and frequency upgrade buttons of the first line, the object named
        /// Line0 rather than one of its clones.
        /// </summary>
        const string Speed = "Line0/UI/ButtonUpgrades/ButtonSpeed", Frequency = "Line0/UI/ButtonUpgrades/ButtonFrequency";

        [Fact]
        public void MultiBuyOffersAtMostTenLevelsNeverPast99AndHidesBelowTwo()
        {
            // BigMoney makes every offer affordable, so after the tap buys one speed level the
            // multi-buy button shows its cap of ten levels.
            StartGame();
            Command("BigMoney");
            Run(0.1f);
            Tap(Speed);
            Run(0.1f);
            Assert.Equal("x10", TextAt(Speed + "/LargeIncrementButton/Button/TextLevel"));
            // With speed at level 95 the offer shrinks to x3 so it never passes level 99, and
            // buying it leaves the cost label at MAX.
            Command("SetLineLevels 0 0 0 95");
            Tap(Speed);
            Run(0.1f);
            Assert.Equal("x3", TextAt(Speed + "/LargeIncrementButton/Button/TextLevel"));
            Tap(Speed + "/LargeIncrementButton");
            Assert.Equal("MAX", TextAt(Speed + "/Button/Layout/Cost"));
            // With $60 the frequency button offers exactly two levels for $50. At $49 that pair is
            // out of reach and the button hides, since an offer of a single level is never shown.
            Command("SetBalance 60");
            Run(0.1f);
            Tap(Frequency);
            Run(0.1f);
            Assert.True(Shown(Frequency + "/LargeIncrementButton"));
            Assert.Equal("x2", TextAt(Frequency + "/LargeIncrementButton/Button/TextLevel"));
            Assert.Equal("$50", TextAt(Frequency + "/LargeIncrementButton/Button/TextCost"));
            Command("SetBalance 49");
            Run(0.1f);
            Assert.False(Shown(Frequency + "/LargeIncrementButton"));
        }

        [Fact]
        public void LaneLayersWrapAfter24LinesAndLineLevelsAreClamped()
        {
            GameScript game = StartGame();
            LevelScript line = game.Levels[5];
            // Layers wrap every 24 lines: index 25 maps to Lane1 with the background hidden, and
            // index 24 maps to Lane0 with the background shown.
            line.SetLayer(25);
            Assert.Equal(LayerMask.NameToLayer("Lane1"), line.Conveyer.gameObject.layer);
            Assert.False(line.BG.activeSelf);
            line.SetLayer(24);
            Assert.Equal(LayerMask.NameToLayer("Lane0"), line.gameObject.layer);
            Assert.True(line.BG.activeSelf);
            // The out-of-range values come back clamped: 150 and 120 become 99 and -3 becomes 0,
            // which for frequency reads as the base rate of 20/min.
            Command("SetLineLevels 0 150 -3 120");
            LevelScript first = game.Levels[0];
            Assert.Equal(new[] { 99, 0, 99, 99 }, new[] { first.UpgradeGainCosts.level, first.UpgradeFrequencyCosts.level, first.UpgradeSpeedCosts.level, first.ItemGains.level });
            Assert.Equal("MAX", TextAt(Speed + "/Button/Layout/Cost"));
            Assert.Equal("20/min", TextAt(Frequency + "/Button/Layout/Level"));
        }

        [Fact]
        public void UnlockCostsAndXpNeededPastTheConfigTablesComeFromLineThroughput()
        {
            GameScript game = StartGame();
            Command("UnlockAll");
            Assert.Equal("$1.5m", game.Levels[4].UnlockCostText.text);
            Assert.Equal("$177.6m", game.Levels[5].UnlockCostText.text);
            // A save at level 6 with one line makes the XP label show the XP needed for that
            // level, which is also derived from throughput.
            WriteSave(6, 1);
            StartGame();
            Run(0.1f);
            Assert.Equal("0 / 3.5m", TextAt("Canvas/TopBanner/XPText"));
        }

        [Fact]
        public void TheAwayBonusOnStartPaysMultiplierTimeDoubleAndIsCapped()
        {
            // Twenty hours away is past the 8 h cap, so the popup shows the capped amount.
            // Collecting it makes that amount the whole balance, which serves below as the
            // yardstick.
            WriteSave(0, 1, d => d.saveTime = DateTime.UtcNow.AddHours(-20));
            StartGame();
            Assert.Equal("+$1.7k", TextAt("Canvas/PopupLayer/SimpleBubble/Text"));
            Tap("Canvas/PopupLayer/SimpleButton");
            HugeNumber capped = GameScript.CurrentBalance;
            WriteSave(0, 1, d =>
            {
                d.saveTime = DateTime.UtcNow.AddHours(-3);
                d.doubleStart = d.saveTime.AddMinutes(-10);
                d.doubleDuration = 70;
            });
            StartGame();
            Tap("Canvas/PopupLayer/SimpleButton");
            // 1 h of multiplier time and 2 h of normal time pay 60 + 2 x 30 minutes of throughput,
            // half of the 8 h cap's 240.
            Assert.InRange(GameScript.CurrentBalance.Ratio(capped), 0.45, 0.55);
        }

        [Fact]
        public void FutureTimestampsInASaveAreTakenAsNowAndARunningBoostIsRestored()
        {
            // Every timestamp lies a day ahead and is expected to be taken as now. So the boosts
            // have already ended, the timescale stays 1, the multiplier is off and no away-bonus
            // popup appears.
            DateTime future = DateTime.UtcNow.AddDays(1);
            WriteSave(1, 1, d =>
            {
                d.saveTime = d.turboEnd = d.powerEnd = d.lastFrenzy = d.lastDailyFrenzy = d.lastLevelUpTime = future;
                d.doubleStart = future.AddMinutes(-1);
                d.doubleDuration = 30;
                d.speed = 4;
                d.powerMode = 2;
            });
            GameScript game = StartGame();
            Run(0.1f);
            Assert.Equal(1, Time.timeScale);
            Assert.True(game.LastFrenzy <= DateTime.UtcNow && game.LastMushroomFinish <= DateTime.UtcNow && game.LastPowerswipeFinish <= DateTime.UtcNow);
            Assert.False(GameScript.MultiplyerOn || Shown("Canvas/PopupLayer") || Shown("Canvas/TopBanner/PowerBonusStatus"));
            // Boosts that end a minute from now are restored: timescale 4, a speed timer still
            // under a minute, and the power status shown.
            DateTime soon = DateTime.UtcNow.AddMinutes(1);
            WriteSave(1, 1, d =>
            {
                d.turboEnd = d.powerEnd = soon;
                d.speed = 4;
                d.powerMode = 2;
            });
            StartGame();
            Run(0.1f);
            Assert.Equal(4, Time.timeScale);
            Assert.Matches("^00:5[0-9]$", TextAt("Canvas/TopBanner/SpeedBonusStatus/Timer"));
            Assert.True(Shown("Canvas/TopBanner/PowerBonusStatus"));
        }

        [Fact]
        public void ItemsTransformOnceAndBonusPickupsNever()
        {
            GameScript game = StartGame();
            // A fresh copy of the first item prefab transforms once, swapping its Before object
            // for After, and refuses a second time.
            var item = UnityEngine.Object.Instantiate(game.LevelObjects[0]).GetComponent<TransformableObject>();
            item.gameObject.SetActive(true);
            Assert.True(item.TransformObject());
            Assert.True(item.Transformed && !item.Before.activeSelf && item.After.activeSelf);
            Assert.False(item.TransformObject());
            // The cash-bonus pickup refuses to transform and keeps its Before object active.
            var pickup = UnityEngine.Object.Instantiate(game.Levels[0].triggerDetector.CashBonus).GetComponent<TransformableObject>();
            pickup.gameObject.SetActive(true);
            Assert.False(pickup.TransformObject());
            Assert.True(!pickup.Transformed && pickup.Before.activeSelf && !pickup.After.activeSelf);
        }
    }
}
