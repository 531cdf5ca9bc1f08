using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Example;
using Opencoding.CommandHandlerSystem;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets a fresh engine, its own player data folder and a record of what was logged;
    /// scenes come from the example host's builders.
    /// </summary>
    public abstract class SceneTest : IDisposable
    {
        protected readonly string DataPath;
        protected readonly List<string> Log = new List<string>();

        protected SceneTest()
        {
            CrossPromoServer.Start();
            DataPath = Path.Combine(Path.GetTempPath(), "gametest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataPath);
            Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", DataPath);
            EngineHost.Reset();
            Scenes.Register();
            Application.logMessageReceived += OnLog;
        }

        void OnLog(string condition, string stackTrace, LogType type)
        {
            Log.Add(condition);
        }

        public virtual void Dispose()
        {
            Application.logMessageReceived -= OnLog;
            EngineHost.Reset();
            try
            {
                Directory.Delete(DataPath, true);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Starts the game scene as a fresh process would, and runs until the game is initialised.
        /// </summary>
        protected GameScript StartGame()
        {
            GameScript.CurrentBalance = 0;
            GameScript.CurrentXP = 0;
            GameScript.MultiplyerOn = false;
            GameScript.NextIsBonus = false;
            GameScript._intance = null;
            EngineHost.LoadScene("game");
            RunUntil(() => GameScript.IsSaveLoaded);
            return GameScript.Instance;
        }

        /// <summary>
        /// Runs frames of dt, giving background work (web requests) a moment, until the condition
        /// holds; fails after a few seconds of real time.
        /// </summary>
        protected void RunUntil(Func<bool> condition, double seconds = 10)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "condition not reached in time");
                EngineHost.Frame();
                Thread.Sleep(1);
            }
        }

        protected static void Run(float seconds)
        {
            EngineHost.Run(seconds);
        }

        protected static GameObject Find(string path)
        {
            return EngineHost.Find(path);
        }

        protected static void Tap(string path)
        {
            Assert.True(EngineHost.Tap(path), "nothing to tap at " + path);
        }

        protected static string TextAt(string path)
        {
            return Find(path).GetComponent<Text>().text;
        }

        protected static bool Shown(string path)
        {
            GameObject go = Find(path);
            return go != null && go.activeInHierarchy;
        }

        protected bool Logged(string part)
        {
            return Log.Any(l => l.Contains(part));
        }

        protected int Count(string part)
        {
            return Log.Count(l => l.Contains(part));
        }

        /// <summary>
        /// A line typed into the dev console.
        /// </summary>
        protected static void Command(string line)
        {
            CommandHandlers.RunCommand(line);
        }

        /// <summary>
        /// Waits for the error popup, checks its message and closes it with OK.
        /// </summary>
        protected void ExpectError(string message)
        {
            RunUntil(() => Shown("Canvas/AdErrorPopup"));
            Assert.Equal(message, TextAt("Canvas/AdErrorPopup/Message"));
            Tap("Canvas/AdErrorPopup/OK");
        }
    }

    /// <summary>
    /// The cross-promo server stand-in (stubs/CrossPromo/server/serve.sh) on a free port of this
    /// machine, started once for the whole test run.
    /// </summary>
    static class CrossPromoServer
    {
        static Process _server;

        /// <summary>A port of this machine that nothing listens on.</summary>
        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void Start()
        {
            if (_server != null)
            {
                return;
            }
            string dir = AppContext.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs/CrossPromo/server/serve.sh")))
            {
                dir = Path.GetDirectoryName(dir);
            }
            int port = FreePort();
            var start = new ProcessStartInfo("sh", Path.Combine(dir, "stubs/CrossPromo/server/serve.sh"));
            start.Environment["PORT"] = port.ToString();
            start.RedirectStandardError = true;
            start.RedirectStandardOutput = true;
            _server = Process.Start(start);
            _server.ErrorDataReceived += (s, e) => { };
            _server.BeginErrorReadLine();
            _server.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => _server.Kill();
            Environment.SetEnvironmentVariable("GPC_SERVER_URL", "http://127.0.0.1:" + port);
            var clock = Stopwatch.StartNew();
            while (clock.Elapsed.TotalSeconds < 10)
            {
                try
                {
                    using (var client = new System.Net.Sockets.TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (System.Net.Sockets.SocketException)
                {
                    Thread.Sleep(50);
                }
            }
        }
    }
}
