// Stand-in for the Unity engine (player loop and scene loading): the host-facing EngineHost, the
// lifecycle messages sent by name, coroutines and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;

namespace UnityEngine
{
    public static class EngineHost
    {
        public static event Action Resetting;

        internal static readonly List<GameObject> s_Objects = new List<GameObject>();
        internal static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        internal static readonly List<Rigidbody2D> s_Bodies = new List<Rigidbody2D>();
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly Dictionary<string, Action> s_Scenes = new Dictionary<string, Action>();
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static bool s_Building;
        internal static int s_FrameId;
        internal static string s_ActiveScene = "";
        static bool s_InFrame, s_Dirty;
        static string s_PendingScene;

        public static void RegisterScene(string name, Action build) => s_Scenes[name] = build;

        public static void LoadScene(string name)
        {
            // Unity's SceneManager.LoadScene always finishes on the next frame. Here a load
            // outside a frame or scene build happens at once. A load asked for inside them runs
            // when that frame or build ends, and only the latest request is kept.
            if (s_InFrame || s_Building)
            {
                s_PendingScene = name;
                return;
            }
            if (!s_Scenes.TryGetValue(name, out var build))
            {
                Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been registered.");
                return;
            }
            foreach (var go in Roots().Where(g => !g.m_DontDestroy && (g.hideFlags & HideFlags.DontSave) == 0))
            {
                DestroyObject(go);
            }
            s_ActiveScene = name;
            s_Building = true;
            try
            {
                build();
            }
            finally
            {
                s_Building = false;
            }
            // As in Unity, the scene's fields are all set before any Awake.
            foreach (var go in s_Objects.ToArray().Where(g => g.activeInHierarchy))
            {
                RefreshOwn(go);
            }
            LoadPending();
        }

        public static void Frame(float dt = 1f / 30f)
        {
            s_InFrame = true;
            s_FrameId++;
            try
            {
                Time.Advance(dt);
                Input.BeginFrame();
                foreach (var b in Live().Where(b => !b.m_Started))
                {
                    if (b.m_OnEnabled && !b.m_Destroyed)
                    {
                        b.m_Started = true;
                        if (Call(b, "Start") is IEnumerator routine && b is MonoBehaviour mb)
                        {
                            mb.StartCoroutine(routine);
                        }
                    }
                }
                Send("Update", null, true);
                VideoPlayer.Tick();
                RunCoroutines();
                // Physics steps once per frame, after Update and the coroutines, and no
                // FixedUpdate message is sent. Unity runs physics at a fixed timestep, zero or
                // more times per frame, before Update.
                Physics2D.Step();
                Send("LateUpdate", null, true);
                // OnGUI is sent once per frame with no GUI event. Unity calls it several times per
                // frame, once for each GUI event.
                Send("OnGUI", null, true);
            }
            finally
            {
                s_InFrame = false;
            }
            LoadPending();
        }

        static void LoadPending()
        {
            var next = s_PendingScene;
            s_PendingScene = null;
            if (next != null)
            {
                LoadScene(next);
            }
        }

        public static void Run(float seconds, float dt = 1f / 30f)
        {
            for (int i = (int)Math.Ceiling(seconds / dt - 1e-4); i > 0; i--)
            {
                Frame(dt);
            }
        }

        public static void Pause(bool paused) => Send("OnApplicationPause", paused);

        public static void SetScreen(int width, int height)
        {
            if (Screen.width == width && Screen.height == height)
            {
                return;
            }
            Screen.width = width;
            Screen.height = height;
            // Every enabled behaviour on an active object gets this message. In Unity it goes only
            // to components whose RectTransform changed size.
            Send("OnRectTransformDimensionsChange");
        }

        public static void Pointer(float x, float y, bool down) => Input.Set(x, y, down);

        // Root objects in creation order, inactive ones included.
        public static GameObject[] Roots() => s_Objects.Where(g => !g.m_Destroyed && g.transform.m_Parent == null).ToArray();

        // "Root/Child/Grandchild"; "Name[2]" picks the third of several siblings (or roots) of that name.
        public static GameObject Find(string path)
        {
            GameObject found = null;
            foreach (var part in (path ?? "").Trim('/').Split('/'))
            {
                string name = part;
                int index = 0, bracket = part.LastIndexOf('[');
                if (bracket > 0 && part.EndsWith("]") && int.TryParse(part.Substring(bracket + 1, part.Length - bracket - 2), out index))
                {
                    name = part.Substring(0, bracket);
                }
                var candidates = found == null ? Roots() : found.transform.m_Children.Select(t => t.gameObject).ToArray();
                found = candidates.Where(g => g.name == name).Skip(index).FirstOrDefault();
                if (found == null)
                {
                    return null;
                }
            }
            return found;
        }

        public static bool Tap(string path) => Tap(Find(path));

        public static bool Tap(GameObject go)
        {
            if (Object.IsNull(go) || !go.activeInHierarchy)
            {
                return false;
            }
            // Only this object's own Button and EventTrigger components receive the tap. There is
            // no raycast, and no passing up to a parent's handler as Unity's event system does,
            // and a button gets its click whatever the pointer position.
            var buttons = go.m_Components.OfType<Button>().Where(b => b.enabled && b.interactable).ToArray();
            var triggers = go.m_Components.OfType<EventTrigger>().Where(t => t.enabled).ToArray();
            var data = new BaseEventData();
            bool ran = false;
            foreach (var type in new[] { EventTriggerType.PointerDown, EventTriggerType.PointerUp, EventTriggerType.PointerClick })
            {
                if (type == EventTriggerType.PointerClick)
                {
                    foreach (var b in buttons)
                    {
                        ran = true;
                        Guard(() => b.onClick.Invoke());
                    }
                }
                foreach (var entry in triggers.SelectMany(t => t.triggers.ToArray()).Where(e => e.eventID == type))
                {
                    ran = true;
                    Guard(() => entry.callback?.Invoke(data));
                }
            }
            return ran;
        }

        public static string Look(string path = null)
        {
            var sb = new StringBuilder();
            void Walk(GameObject go, string p)
            {
                if (!go.activeInHierarchy)
                {
                    return;
                }
                var text = go.GetComponent<Text>();
                var image = go.GetComponent<Image>();
                sb.Append(p).Append(text != null ? " \"" + text.text + "\"" : "");
                if (image != null && image.color != Color.white)
                {
                    sb.Append(FormattableString.Invariant($" color({image.color.r:0.##}, {image.color.g:0.##}, {image.color.b:0.##}, {image.color.a:0.##})"));
                }
                sb.Append('\n');
                foreach (var c in go.transform.m_Children.ToArray())
                {
                    Walk(c.gameObject, p + "/" + c.name);
                }
            }
            if (path == null)
            {
                foreach (var go in Roots().Where(g => (g.hideFlags & HideFlags.HideInHierarchy) == 0))
                {
                    Walk(go, go.name);
                }
            }
            else if (Find(path) is GameObject found)
            {
                Walk(found, path.Trim('/'));
            }
            return sb.ToString();
        }

        public static void Reset()
        {
            Resetting?.Invoke();
            s_PendingScene = null;
            s_InFrame = s_Building = false;
            foreach (var go in Roots().Where(g => (g.hideFlags & HideFlags.DontSave) == 0))
            {
                DestroyObject(go);
            }
            Flush();
            s_Coroutines.ForEach(c => c.m_Until -= Time.time);
            Time.Reset();
            Input.Reset();
            // Every reset sets a fixed 1080 by 1920 screen at 400 dpi, where Unity reports the
            // device's own screen.
            Screen.width = 1080;
            Screen.height = 1920;
            Screen.dpi = 400;
            s_ActiveScene = "";
            PlayerPrefs.Forget();
            Physics2D.Reset();
            Shader.s_Floats.Clear();
            Application.targetFrameRate = -1;
            Application.internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        }

        // ---- lifecycle

        internal static void Track(Component c)
        {
            if (c is Behaviour b)
            {
                s_Behaviours.Add(b);
            }
            else if (c is Rigidbody2D body)
            {
                s_Bodies.Add(body);
            }
        }

        static void Flush()
        {
            if (s_Dirty)
            {
                s_Dirty = false;
                s_Objects.RemoveAll(o => o.m_Destroyed);
                s_Behaviours.RemoveAll(o => o.m_Destroyed);
                s_Bodies.RemoveAll(o => o.m_Destroyed);
            }
        }

        // A snapshot of the behaviours, so objects made or destroyed meanwhile are safe.
        internal static Behaviour[] Live()
        {
            Flush();
            return s_Behaviours.ToArray();
        }

        // To every active enabled behaviour (that has started, for the frame's messages).
        static void Send(string message, object arg = null, bool started = false)
        {
            foreach (var b in Live())
            {
                if ((b.m_Started || !started) && b.m_OnEnabled && !b.m_Destroyed)
                {
                    Call(b, message, arg);
                }
            }
        }

        // Sends a message to every behaviour of an object, enabled or not (as physics messages are).
        internal static void SendTo(GameObject go, string message, object arg)
        {
            foreach (var b in go.m_Components.OfType<Behaviour>().ToArray())
            {
                if (b.m_Awoken && !b.m_Destroyed && !go.m_Destroyed)
                {
                    Call(b, message, arg);
                }
            }
        }

        internal static MethodInfo Method(Type type, string name)
        {
            if (!s_Methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; m == null && t != typeof(Component); t = t.BaseType)
                {
                    m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethodDefinition);
                }
                s_Methods[(type, name)] = m;
            }
            return m;
        }

        internal static object Call(Behaviour b, string message, object arg = null)
        {
            var m = message == null ? null : Method(b.GetType(), message);
            if (m == null)
            {
                return null;
            }
            try
            {
                return m.Invoke(b, m.GetParameters().Length == 0 ? null : new[] { arg });
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogException(e is TargetInvocationException t && t.InnerException != null ? t.InnerException : e);
            }
        }

        // Brings one behaviour in line with its object: Awake once when first active (held back while
        // a scene is built), then OnEnable / OnDisable as it turns on or off.
        internal static void Refresh(Behaviour b)
        {
            if (b.m_Destroyed)
            {
                return;
            }
            var go = b.gameObject;
            bool active = go.activeInHierarchy;
            if (active && !b.m_Awoken)
            {
                if (s_Building)
                {
                    return;
                }
                b.m_Awoken = true;
                Call(b, "Awake");
                active = go.activeInHierarchy;
            }
            bool on = active && b.enabled && b.m_Awoken && !b.m_Destroyed;
            if (on && !b.m_OnEnabled)
            {
                b.m_OnEnabled = true;
                Call(b, "OnEnable");
            }
            else if (!on)
            {
                Disable(b);
            }
            if (!active && b is MonoBehaviour mb)
            {
                StopCoroutines(mb);
            }
        }

        static void RefreshOwn(GameObject go)
        {
            foreach (var b in go.m_Components.OfType<Behaviour>().ToArray())
            {
                Refresh(b);
            }
        }

        internal static void Refresh(GameObject go)
        {
            if (go.m_Destroyed)
            {
                return;
            }
            RefreshOwn(go);
            foreach (var t in go.transform.m_Children.ToArray())
            {
                Refresh(t.gameObject);
            }
        }

        /// <summary>
        /// Destruction here takes effect before the call returns: OnDisable and OnDestroy run,
        /// children leave their parent and every object and component is marked destroyed. Unity's
        /// Object.Destroy waits until after the current Update loop.
        /// </summary>
        internal static void DestroyObject(Object obj)
        {
            if (Object.IsNull(obj))
            {
                return;
            }
            if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
            }
            else if (obj is GameObject root)
            {
                if (root.m_Dying)
                {
                    return;
                }
                var all = new List<GameObject>();
                void Collect(GameObject g)
                {
                    g.m_Dying = true;
                    all.Add(g);
                    g.transform.m_Children.ForEach(c => Collect(c.gameObject));
                }
                Collect(root);
                var behaviours = all.SelectMany(g => g.m_Components.OfType<Behaviour>()).ToArray();
                Array.ForEach(behaviours, Disable);
                Array.ForEach(behaviours, b => Call(b, b.m_Awoken ? "OnDestroy" : null));
                root.transform.m_Parent?.m_Children.Remove(root.transform);
                foreach (var g in all)
                {
                    g.m_Destroyed = true;
                    g.m_Components.ForEach(c => c.m_Destroyed = true);
                }
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b)
                {
                    Disable(b);
                    Call(b, b.m_Awoken ? "OnDestroy" : null);
                }
                c.m_Destroyed = true;
                c.gameObject.m_Components.Remove(c);
            }
            else
            {
                obj.m_Destroyed = true;
            }
            s_Dirty = true;
        }

        static void Disable(Behaviour b)
        {
            if (b.m_OnEnabled)
            {
                b.m_OnEnabled = false;
                Call(b, "OnDisable");
            }
        }

        // ---- coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null)
            {
                throw new NullReferenceException("routine is null");
            }
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { m_Owner = owner };
            c.m_Stack.Push(routine);
            s_Coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            s_Coroutines.ForEach(c => c.m_Done |= ReferenceEquals(c.m_Owner, owner));
        }

        static void RunCoroutines()
        {
            foreach (var c in s_Coroutines.ToArray())
            {
                var owner = c.m_Owner;
                if (owner.m_Destroyed || !owner.gameObject.activeInHierarchy)
                {
                    c.m_Done = true;
                }
                if (c.m_Done || c.m_Frame >= s_FrameId)
                {
                    continue;
                }
                // Only WaitForSeconds, AsyncOperation and Coroutine are waited on, and every other
                // yielded value, null included, resumes on the next frame. Unity gives
                // WaitForEndOfFrame and WaitForFixedUpdate their own timing, which this loop does
                // not.
                bool ready = c.m_Wait switch
                {
                    WaitForSeconds _ => Time.time >= c.m_Until,
                    AsyncOperation op => op.isDone,
                    Coroutine other => other.m_Done,
                    _ => true,
                };
                if (ready)
                {
                    Step(c);
                }
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // Runs a coroutine up to its next yield; a yielded IEnumerator runs nested at once.
        static void Step(Coroutine c)
        {
            while (!c.m_Done)
            {
                var e = c.m_Stack.Peek();
                bool more;
                try
                {
                    more = e.MoveNext();
                }
                catch (Exception x)
                {
                    Debug.LogException(x);
                    c.m_Done = true;
                    return;
                }
                if (!more)
                {
                    c.m_Stack.Pop();
                    c.m_Done = c.m_Stack.Count == 0;
                    if (c.m_Done)
                    {
                        // A coroutine waiting on this one goes on in the same frame.
                        foreach (var waiter in s_Coroutines.Where(w => w.m_Wait == c && !w.m_Done && w.m_Frame < s_FrameId).ToArray())
                        {
                            Step(waiter);
                        }
                    }
                    continue;
                }
                if (e.Current is IEnumerator nested)
                {
                    c.m_Stack.Push(nested);
                    continue;
                }
                c.m_Wait = e.Current;
                c.m_Frame = s_FrameId;
                if (c.m_Wait is WaitForSeconds w)
                {
                    c.m_Until = Time.time + w.m_Seconds;
                }
                return;
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_Owner;
        internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal object m_Wait;
        internal int m_Frame;
        internal float m_Until;
        internal bool m_Done;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool m_Done;
        public virtual bool isDone => m_Done;
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
}
