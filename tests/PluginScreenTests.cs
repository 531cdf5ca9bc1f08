/*
 * Drives the cross-promotion example scene through EngineHost frames and checks what it shows,
 * caches, downloads and logs. Most tests first call StartCrossPromo, which loads the scene and
 * raises the log level so readiness lines can be awaited. The download tests compare files on disk
 * with the server's www folder, found by ServerDir, and rewrite or delete local copies to see what
 * the next start fetches. Dispose puts back the log level and removes server files a test created,
 * so later tests start from the same server contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    public class PluginScreenTests : SceneTest
    {
        /// <summary>
        /// Icon files written into the server folder by the retry test; Dispose deletes them.
        /// </summary>
        readonly List<string> _serverFiles = new List<string>();

        public override void Dispose()
        {
            // Tests raise the level to ALL_EVENTS to wait on detailed lines, so it is lowered
            // again before the next test runs.
            GPCLogs.SetLevel(GPCLogs.LogLevel.SOME_EVENTS);
            _serverFiles.ForEach(File.Delete);
            base.Dispose();
        }

        static ExampleAppScript App => Find("App").GetComponent<ExampleAppScript>();

        static GPCManager Manager => Find("CrossPromo").GetComponent<GPCManager>();

        static Texture2D Cached(string file)
        {
            GPCDisplayer displayer = Manager.GetComponent<GPCDisplayer>();
            // Gives null when the manager has no GPCDisplayer, rather than throwing.
            return displayer == null ? null : displayer.GetCached(file);
        }

        string Local(string file) => Path.Combine(DataPath, file);

        static string ServerDir()
        {
            string dir = AppContext.BaseDirectory;
            // Climbs one directory at a time from the test binaries until the stub server's www
            // folder appears beneath it.
            while (!Directory.Exists(Path.Combine(dir, "stubs/CrossPromo/server/www")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            return Path.Combine(dir, "stubs/CrossPromo/server/www");
        }

        static readonly string[] Placements = { "homescreen", "endgame", "appstart", "gamestart", "newgame", "gameend", "homescreen_square" };

        /// <summary>Loads the example screen and runs until every placement has its files.</summary>
        void StartCrossPromo()
        {
            // The level is raised after the scene loads and before any frame runs, so no readiness
            // line is missed.
            EngineHost.LoadScene("crosspromo");
            GPCLogs.SetLevel(GPCLogs.LogLevel.ALL_EVENTS);
            // Waits for every placement's ready line, eight ".png cached" lines and the square
            // video on disk, so tests can assume every asset is present.
            RunUntil(() => Placements.All(name => Logged("Placement " + name + " is ready")) && Log.Count(l => l.EndsWith(".png cached")) == 8
                && Logged("video of homescreen_square is on disk"));
        }

        [Fact]
        public void ReadySdkMakesThePlacementsAndEachButtonShowsItsKind()
        {
            StartCrossPromo();
            // A green indicator shows that the SDK reported it is ready.
            Assert.True(App.readyIndicator.color == new Color(0, 1, 0));

            Tap("Canvas/Buttons/Native_homescreen");
            RunUntil(() => App.nativeTitle.text != "");
            Assert.Equal("Roll marbles through a meadow", App.nativeTitle.text);
            Assert.Equal("A calm puzzle game of slopes and gates.", App.nativeDescription.text);
            Assert.NotNull(App.nativeIcon.sprite);

            Tap("Canvas/Buttons/MultiNative_homescreen");
            RunUntil(() => App.rightNativeTitle.text != "");
            // Sorting the three slot titles makes the check hold whatever order the slots are
            // filled in.
            Assert.Equal(new[] { "Light up the old town", "Roll marbles through a meadow", "Tow ships into harbour" },
                new[] { App.leftNativeTitle.text, App.centerNativeTitle.text, App.rightNativeTitle.text }.OrderBy(t => t));

            Tap("Canvas/Buttons/SquareVideo_homescreen_square");
            RunUntil(() => App.squareVideo.isPlaying);
            Assert.Equal(new[] { "Roll marbles through a meadow", "Marble Meadow", "Play" },
                new[] { TextAt("Canvas/Square/Title"), TextAt("Canvas/Square/AppName"), TextAt("Canvas/Square/Button") });
            Assert.True(Shown("Canvas/Square/Exclamation"));
            Assert.Equal(Local("marble_meadow_square.mp4"), App.squareVideo.url);

            // Click handlers called with a placement that the config does not define must change
            // nothing: the canvas snapshot stays equal and no interstitial appears.
            string before = EngineHost.Look("Canvas");
            App.onFullscreenClick("shop");
            App.onNativeClick("shop");
            App.onMultipleNativeClick("shop");
            App.OnSquareVideoClick("shop");
            Run(1);
            Assert.Equal(before, EngineHost.Look("Canvas"));
            Assert.False(Shown("CrossPromo/GPCInterstitial"));

            // A real placement through its button does show the interstitial, in contrast to the
            // calls above.
            Tap("Canvas/Buttons/Fullscreen_appstart");
            Assert.True(Shown("CrossPromo/GPCInterstitial"));
            Assert.True(Logged("Ad appstart is displayed"));
        }

        /// <summary>Files land on disk or in the cache; the next start gets 304 for unchanged ones, west of UTC too;
        /// a server that sends no Last-Modified still has its files kept.</summary>
        [Fact]
        public void DownloadedFilesAreKeptAndNotFetchedAgainWhenUnchanged()
        {
            // Both variables are saved so the finally block can restore them for other tests.
            string zone = Environment.GetEnvironmentVariable("TZ");
            string serverUrl = Environment.GetEnvironmentVariable("GPC_SERVER_URL");
            Environment.SetEnvironmentVariable("TZ", "America/New_York");
            // Clearing the cache makes the new TZ value take effect, so stored dates are written
            // and compared west of UTC.
            TimeZoneInfo.ClearCachedData();
            HttpListener undated = new HttpListener();
            try
            {
                StartCrossPromo();
                Assert.Equal(File.ReadAllBytes(Path.Combine(ServerDir(), "icons/marble_meadow_icon.png")), File.ReadAllBytes(Local("marble_meadow_icon.png")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(ServerDir(), "videos/marble_meadow_square.mp4")), File.ReadAllBytes(Local("marble_meadow_square.mp4")));
                // The interstitial image is kept only in the cache and never written to disk.
                Assert.False(File.Exists(Local("marble_meadow_portrait.png")));
                Assert.False(string.IsNullOrEmpty(PlayerPrefs.GetString("date_" + Local("marble_meadow_icon.png"))));

                // Overwriting the local copies shows whether the next start downloads again:
                // unchanged files must keep this text.
                File.WriteAllText(Local("marble_meadow_icon.png"), "local copy");
                File.WriteAllText(Local("marble_meadow_square.mp4"), "local copy");
                EngineHost.LoadScene("crosspromo");
                GPCLogs.SetLevel(GPCLogs.LogLevel.ALL_EVENTS);
                // Four "didn't change" lines are the minimum that the second start has to log.
                RunUntil(() => Count("Resource didn't change") >= 4 && Logged("Placement homescreen_square is ready"));
                Assert.Equal("local copy", File.ReadAllText(Local("marble_meadow_icon.png")));
                Assert.Equal("local copy", File.ReadAllText(Local("marble_meadow_square.mp4")));

                File.Delete(Local("marble_meadow_icon.png"));
                File.Delete(Local("marble_meadow_square.mp4"));
                // The files are removed and the server switched to one with no Last-Modified, so
                // the files must be downloaded and saved even without a date to store.
                Environment.SetEnvironmentVariable("GPC_SERVER_URL", ServeWithoutDates(undated));
                // Clearing the log stops ready lines from the second start satisfying the wait
                // below.
                Log.Clear();
                EngineHost.LoadScene("crosspromo");
                GPCLogs.SetLevel(GPCLogs.LogLevel.ALL_EVENTS);
                RunUntil(() => Logged("Placement homescreen_square is ready") && Logged("video of homescreen_square is on disk"));
                Assert.Equal(File.ReadAllBytes(Path.Combine(ServerDir(), "icons/marble_meadow_icon.png")), File.ReadAllBytes(Local("marble_meadow_icon.png")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(ServerDir(), "videos/marble_meadow_square.mp4")), File.ReadAllBytes(Local("marble_meadow_square.mp4")));
            }
            finally
            {
                undated.Close();
                Environment.SetEnvironmentVariable("GPC_SERVER_URL", serverUrl);
                Environment.SetEnvironmentVariable("TZ", zone);
                TimeZoneInfo.ClearCachedData();
            }
        }

        /// <summary>Serves the server stand-in's files from this test, with no Last-Modified header; gives its URL.</summary>
        static string ServeWithoutDates(HttpListener server)
        {
            // The port comes from CrossPromoServer.FreePort, so this listener is given a port of
            // its own.
            string url = "http://127.0.0.1:" + CrossPromoServer.FreePort();
            server.Prefixes.Add(url + "/");
            server.Start();
            // Each request is answered from the www folder at the request's path, with no headers
            // set, until the listener stops listening.
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    HttpListenerContext context = server.GetContext();
                    byte[] body = File.ReadAllBytes(Path.Combine(ServerDir(), context.Request.Url.AbsolutePath.TrimStart('/')));
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            return url;
        }

        /// <summary>The stored date goes out as If-Modified-Since: an older or unreadable one downloads again.</summary>
        [Fact]
        public void StaleOrUnreadableStoredDateDownloadsTheFileAgain()
        {
            StartCrossPromo();
            // Keeps the dates stored at the first start, to show that each download below writes
            // the server's date back.
            string[] served = { PlayerPrefs.GetString("date_" + Local("marble_meadow_icon.png")), PlayerPrefs.GetString("date_" + Local("tiny_tugboats_icon.png")) };
            File.WriteAllText(Local("marble_meadow_icon.png"), "local copy");
            File.WriteAllText(Local("tiny_tugboats_icon.png"), "local copy");
            // An old date sent as If-Modified-Since has to draw a full response, and an unparsable
            // one has to be treated as no date.
            PlayerPrefs.SetString("date_" + Local("marble_meadow_icon.png"), "Sat, 01 Jan 2000 00:00:00 GMT");
            PlayerPrefs.SetString("date_" + Local("tiny_tugboats_icon.png"), "not a date");

            EngineHost.LoadScene("crosspromo");
            RunUntil(() => File.ReadAllText(Local("marble_meadow_icon.png")) != "local copy"
                && File.ReadAllText(Local("tiny_tugboats_icon.png")) != "local copy");
            // Both files were fetched again, so their stored dates match what the server sent
            // first.
            Assert.Equal(served, new[] { PlayerPrefs.GetString("date_" + Local("marble_meadow_icon.png")), PlayerPrefs.GetString("date_" + Local("tiny_tugboats_icon.png")) });
        }

        /// <summary>A failed download is retried after 2, then 4 more, then 6 more seconds of game time.</summary>
        [Fact]
        public void FailedDownloadsAreRetriedAfterTwoFourAndSixSeconds()
        {
            StartCrossPromo();
            var downloader = Manager.GetComponent<GPCImageDownloader>();
            // Random names that are missing on the server, so the first download of each fails.
            string[] files = Enumerable.Range(0, 3).Select(i => "t3-" + Guid.NewGuid().ToString("N") + ".png").ToArray();
            foreach (string file in files)
            {
                var campaign = new GPCManager.Campaign { name = file, icon = "icons/" + file };
                downloader.LoadResources(new GPCPlacement(Manager, file, GPCPlacement.Kind.Native, campaign));
            }
            // Lets the three failing requests complete over one real second while game time does
            // not move, so they all fail at one moment.
            Settle(() => false, 1);
            float failed = Time.time;
            for (int i = 0; i < 3; i++)
            {
                string file = files[i];
                // For i = 0, 1, 2 the retry falls 2, 4 and 6 seconds after failed, which is reset
                // after each file.
                float retry = failed + 2 * (i + 1);
                // The file appears on the server just before its retry is due, so only a request
                // made at or after that moment can succeed.
                File.WriteAllText(ServerFile(file), "icon " + i);
                _serverFiles.Add(ServerFile(file));
                // Game time is stepped 0.1 s per frame to 0.15 s short of the retry, then Settle
                // gives any early request real time to finish.
                while (Time.time < retry - 0.15f)
                {
                    EngineHost.Frame(0.1f);
                }
                Settle(() => File.Exists(Local(file)), 0.3);
                Assert.False(File.Exists(Local(file)), "fetched before " + (retry - failed) + " s");
                // Steps just past the retry moment, then waits up to five real seconds for the
                // download.
                while (Time.time < retry + 0.05f)
                {
                    EngineHost.Frame(0.1f);
                }
                Settle(() => File.Exists(Local(file)), 5);
                Assert.True(File.Exists(Local(file)), "not fetched at " + (retry - failed) + " s");
                // Waits half a real second for the still-missing files to fail their retry, except
                // after the last file; the next interval then counts from here.
                Settle(() => i == 2, 0.5);
                failed = Time.time;
            }
        }

        /// <summary>Runs frames without game time passing, so web requests finish at the time they were sent.</summary>
        static void Settle(Func<bool> done, double seconds)
        {
            // EngineHost.Frame(0) adds no game time, so the bound is real elapsed time and the
            // loop stops early once done holds.
            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (!done() && clock.Elapsed.TotalSeconds < seconds)
            {
                EngineHost.Frame(0);
                Thread.Sleep(5);
            }
        }

        static string ServerFile(string file) => Path.Combine(ServerDir(), "icons", file);

        [Fact]
        public void ShownInterstitialSwitchesImageWhenTheScreenRotates()
        {
            StartCrossPromo();
            Tap("Canvas/Buttons/Fullscreen_appstart");
            RawImage image = Find("CrossPromo/GPCInterstitial").GetComponent<RawImage>();
            // Assert.Same checks that the displayed texture is the exact cached object for the
            // current orientation.
            Assert.Same(Cached("marble_meadow_portrait.png"), image.texture);

            // A wider-than-tall screen has to switch the shown interstitial to the landscape
            // texture and log the change.
            EngineHost.SetScreen(1920, 1080);
            Assert.Same(Cached("marble_meadow_landscape.png"), image.texture);
            Assert.True(Logged("GPCOrientation : Orientation changed from Portrait to LandscapeLeft"));

            EngineHost.SetScreen(1080, 1920);
            Assert.Same(Cached("marble_meadow_portrait.png"), image.texture);
        }

        [Fact]
        public void LogsShowOnlyWhatTheLevelAllows()
        {
            var expected = new List<string>();
            // Check logs one message at each level plus an error and a warning, then compares the
            // whole log so far, so lines let through at earlier levels must still be there in
            // order.
            void Check(GPCLogs.LogLevel level, params string[] shown)
            {
                GPCLogs.SetLevel(level);
                GPCLogs.Log(level + " all", GPCLogs.LogLevel.ALL_EVENTS);
                GPCLogs.Log(level + " some", GPCLogs.LogLevel.SOME_EVENTS);
                GPCLogs.Log(level + " few", GPCLogs.LogLevel.FEW_EVENTS);
                GPCLogs.LogError(level + " error");
                GPCLogs.LogWarning(level + " warning");
                expected.AddRange(shown.Select(s => level + " " + s));
                Assert.Equal(expected, Log);
            }
            // At NONE nothing may be written.
            Check(GPCLogs.LogLevel.NONE);
            Check(GPCLogs.LogLevel.ALL_EVENTS, "all", "some", "few", "error");
            Check(GPCLogs.LogLevel.SOME_EVENTS, "some", "few", "error", "warning");
            Check(GPCLogs.LogLevel.FEW_EVENTS, "few", "error", "warning");
        }

        [Fact]
        public void EachHapticButtonTriggersItsFeedbackType()
        {
            EngineHost.LoadScene("haptic");
            for (int i = 0; i < 7; i++)
            {
                // Button i is clicked at height 1895 - 60 * i (1895, 1835 … 1535); each click
                // raises exactly the trigger count of type i and the total by one.
                Example.Program.Click(100, 1895 - 60 * i, s => EngineHost.Run(s));
                Assert.Equal(1, iOSHapticFeedback.TriggerCount((iOSHapticFeedback.iOSFeedbackType)i));
                Assert.Equal(i + 1, iOSHapticFeedback.TotalTriggers);
            }
            // Clicks at these two points must not trigger anything, so the total stays at seven.
            Example.Program.Click(100, 1865, s => EngineHost.Run(s));
            Example.Program.Click(350, 1895, s => EngineHost.Run(s));
            Assert.Equal(7, iOSHapticFeedback.TotalTriggers);
        }
    }
}
