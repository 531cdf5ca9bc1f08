// Stand-in for the Unity engine (platform services): Time, Input, Screen, Camera, GUI, Application,
// Debug, PlayerPrefs, Resources, LayerMask, Shader and SceneManager.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

namespace UnityEngine
{
    public enum LogType { Error, Assert, Warning, Log, Exception }
    public enum NetworkReachability { NotReachable, ReachableViaCarrierDataNetwork, ReachableViaLocalAreaNetwork }
    public enum ScreenOrientation { Unknown, Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            unscaledTime += dt;
            time += deltaTime;
            frameCount++;
        }

        internal static void Reset()
        {
            deltaTime = unscaledDeltaTime = time = unscaledTime = 0;
            timeScale = 1f;
            frameCount = 0;
        }
    }

    public struct Touch
    {
        public Vector2 position { get; set; }
    }

    // Mouse button 0 only; a press or release counts in the first frame after it.
    public static class Input
    {
        static bool s_Button, s_PendingDown, s_PendingUp, s_Down, s_Up;
        internal static Vector3 s_DownPosition;

        public static Vector3 mousePosition { get; private set; }
        public static bool multiTouchEnabled { get; set; } = true;
        public static Touch[] touches => new Touch[0];
        public static bool GetMouseButton(int button) => button == 0 && s_Button;
        public static bool GetMouseButtonDown(int button) => button == 0 && s_Down;
        public static bool GetMouseButtonUp(int button) => button == 0 && s_Up;

        internal static void Set(float x, float y, bool down)
        {
            mousePosition = new Vector3(x, y, 0);
            if (down && !s_Button)
            {
                s_PendingDown = true;
                s_DownPosition = mousePosition;
            }
            s_PendingUp |= !down && s_Button;
            s_Button = down;
        }

        internal static void BeginFrame()
        {
            s_Down = s_PendingDown;
            s_Up = s_PendingUp;
            s_PendingDown = s_PendingUp = false;
        }

        internal static void Reset()
        {
            s_Button = s_PendingDown = s_PendingUp = s_Down = s_Up = false;
            mousePosition = s_DownPosition = Vector3.zero;
            multiTouchEnabled = true;
        }
    }

    public static class Screen
    {
        public static int width { get; internal set; } = 1080;
        public static int height { get; internal set; } = 1920;
        public static float dpi { get; internal set; } = 400;
        public static ScreenOrientation orientation => height >= width ? ScreenOrientation.Portrait : ScreenOrientation.LandscapeLeft;
    }

    public sealed class Camera : Behaviour
    {
        public bool orthographic = true;
        public float orthographicSize = 5f;

        public static Camera[] allCameras => EngineHost.s_Behaviours.OfType<Camera>().Where(c => c.m_OnEnabled && !c.m_Destroyed).ToArray();
        /// <summary>
        /// Gives the first enabled camera found, whatever its tag, unlike Unity, which gives the
        /// first enabled camera tagged MainCamera.
        /// </summary>
        public static Camera main => allCameras.FirstOrDefault();

        /// <summary>
        /// Always maps as an orthographic camera with no rotation, even when orthographic is false,
        /// and the input z is returned as the world z rather than used as a distance from the
        /// camera.
        /// </summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float unit = 2f * orthographicSize / Screen.height;
            var at = transform.position;
            return new Vector3(at.x + (position.x - Screen.width / 2f) * unit, at.y + (position.y - Screen.height / 2f) * unit, position.z);
        }
    }

    public sealed class Canvas : Behaviour { }

    // GUI coordinates: origin top-left, y down.
    public static class GUI
    {
        /// <summary>
        /// Draws nothing and returns true in the frame the press registers, tested at the press
        /// position, whereas Unity's GUI.Button returns true when the mouse is released over the
        /// button.
        /// </summary>
        public static bool Button(Rect position, string text)
        {
            var p = Input.s_DownPosition;
            return Input.GetMouseButtonDown(0) && position.Contains(new Vector2(p.x, Screen.height - p.y));
        }
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        public static event LogCallback logMessageReceived;

        /// <summary>
        /// A fixed value in this stub, unlike Unity, which gives the version set in the project's
        /// player settings.
        /// </summary>
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = -1;
        public static NetworkReachability internetReachability { get; internal set; } = NetworkReachability.ReachableViaLocalAreaNetwork;

        public static string persistentDataPath
        {
            get
            {
                var env = Environment.GetEnvironmentVariable("PERSISTENT_DATA_PATH");
                var path = Path.GetFullPath(string.IsNullOrEmpty(env) ? "playerdata" : env);
                Directory.CreateDirectory(path);
                return path;
            }
        }

        /// <summary>
        /// Only logs the address in this stub; Unity hands it to the platform to open.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        internal static void Raise(string condition, string stackTrace, LogType type) => logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        public static void Log(object message) => Write("", Text(message), "", LogType.Log);
        public static void LogWarning(object message) => Write("Warning: ", Text(message), "", LogType.Warning);
        public static void LogError(object message) => Write("Error: ", Text(message), "", LogType.Error);
        public static void LogException(Exception exception) => Write("Error: ", exception.GetType().FullName + ": " + exception.Message, exception.StackTrace ?? "", LogType.Exception);

        static string Text(object message) => message?.ToString() ?? "Null";

        static void Write(string prefix, string condition, string stackTrace, LogType type)
        {
            Console.WriteLine(prefix + condition + (stackTrace.Length > 0 ? "\n" + stackTrace : ""));
            Application.Raise(condition, stackTrace, type);
        }
    }

    // Kept as a JSON dictionary in playerprefs.json in persistentDataPath, written on every change.
    public static class PlayerPrefs
    {
        static Dictionary<string, object> s_Data;
        static string s_File;

        static Dictionary<string, object> Data
        {
            get
            {
                var file = Path.Combine(Application.persistentDataPath, "playerprefs.json");
                if (s_Data == null || file != s_File)
                {
                    s_File = file;
                    try
                    {
                        s_Data = File.Exists(file) ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(file)) : null;
                    }
                    catch (JsonException e)
                    {
                        Debug.LogWarning("PlayerPrefs: unreadable " + file + ": " + e.Message);
                        s_Data = null;
                    }
                    s_Data ??= new Dictionary<string, object>();
                }
                return s_Data;
            }
        }

        static void Put(string key, object value)
        {
            Data[key] = value;
            Save();
        }

        public static string GetString(string key, string defaultValue = "") => Data.TryGetValue(key, out var v) && v is string s ? s : defaultValue;
        public static int GetInt(string key, int defaultValue = 0) => Data.TryGetValue(key, out var v) && v is long l ? (int)l : defaultValue;
        public static float GetFloat(string key, float defaultValue = 0f) => Data.TryGetValue(key, out var v) && v is double d ? (float)d : defaultValue;
        public static void SetString(string key, string value) => Put(key, value);
        public static void SetInt(string key, int value) => Put(key, (long)value);
        public static void SetFloat(string key, float value) => Put(key, (double)value);
        public static bool HasKey(string key) => Data.ContainsKey(key);

        public static void DeleteKey(string key)
        {
            if (Data.Remove(key))
            {
                Save();
            }
        }

        public static void DeleteAll()
        {
            Data.Clear();
            Save();
        }

        public static void Save() => File.WriteAllText(s_File ?? Path.Combine(Application.persistentDataPath, "playerprefs.json"), JsonConvert.SerializeObject(Data, Formatting.Indented));

        internal static void Forget() => s_Data = null;
    }

    public class TextAsset : Object
    {
        readonly byte[] m_Bytes;
        public TextAsset(string text) { m_Bytes = Encoding.UTF8.GetBytes(text); }
        internal TextAsset(byte[] bytes) { m_Bytes = bytes; }
        public string text => Encoding.UTF8.GetString(m_Bytes).TrimStart('\uFEFF');
        public byte[] bytes => m_Bytes;
    }

    // Reads <app folder>/Resources/<path>.json, .txt or .bytes.
    public static class Resources
    {
        /// <summary>
        /// Any type that is not TextAsset or a base of it gives null here, unlike Unity, which also
        /// loads other asset types from Resources.
        /// </summary>
        public static T Load<T>(string path) where T : Object
        {
            if (!typeof(T).IsAssignableFrom(typeof(TextAsset)))
            {
                return null;
            }
            foreach (var ext in new[] { ".json", ".txt", ".bytes" })
            {
                var file = Path.Combine(AppContext.BaseDirectory, "Resources", path + ext);
                if (File.Exists(file))
                {
                    return (T)(Object)new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
                }
            }
            return null;
        }
    }

    // The project's layers: the built-in ones, then Lane0..Lane23 as 5..28.
    public struct LayerMask
    {
        public static int NameToLayer(string layerName)
        {
            switch (layerName)
            {
                case "Default": return 0;
                case "TransparentFX": return 1;
                case "Ignore Raycast": return 2;
                case "Water": return 4;
            }
            if (layerName != null && layerName.StartsWith("Lane") && int.TryParse(layerName.Substring(4), out int n) && n >= 0 && n < 24 && layerName == "Lane" + n)
            {
                return 5 + n;
            }
            return -1;
        }
    }

    public class Shader : Object
    {
        internal static readonly Dictionary<string, float> s_Floats = new Dictionary<string, float>();
        /// <summary>
        /// Never returns null here, whatever the name, unlike Unity, which gives null for a shader
        /// it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static void SetGlobalFloat(string name, float value) => s_Floats[name] = value;
        public static float GetGlobalFloat(string name) => s_Floats.TryGetValue(name, out var v) ? v : 0f;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        public static void LoadScene(string sceneName) => EngineHost.LoadScene(sceneName);
        public static Scene GetActiveScene() => new Scene { name = EngineHost.s_ActiveScene };
    }
}
