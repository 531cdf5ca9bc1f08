// Stand-in for the Unity engine (UI and events): UnityEvent with persistent calls, Graphic, Image,
// Text, RawImage, CanvasScaler, Button and EventTrigger. Nothing is drawn; taps come from EngineHost.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // What a scene stores for a listener: target, method name and an optional string argument.
    [Serializable]
    sealed class PersistentCall
    {
        [SerializeField] internal Object m_Target;
        [SerializeField] internal string m_MethodName;
        [SerializeField] internal string m_StringArgument;

        internal void Invoke(object arg, bool hasArg)
        {
            if (m_Target == null)
            {
                return;
            }
            var methods = new List<MethodInfo>();
            for (var t = m_Target.GetType(); t != null; t = t.BaseType)
            {
                methods.AddRange(t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).Where(m => m.Name == m_MethodName));
            }
            bool Takes(MethodInfo m, Type type) => m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType.IsAssignableFrom(type);
            MethodInfo method;
            object[] args;
            if (m_StringArgument != null)
            {
                method = methods.FirstOrDefault(m => Takes(m, typeof(string)));
                args = new object[] { m_StringArgument };
            }
            else
            {
                method = methods.FirstOrDefault(m => m.GetParameters().Length == 0);
                args = null;
                if (method == null && hasArg)
                {
                    method = methods.FirstOrDefault(m => Takes(m, arg?.GetType() ?? typeof(object)));
                    args = new[] { arg };
                }
            }
            if (method == null)
            {
                throw new MissingMethodException(m_Target.GetType().Name, m_MethodName);
            }
            try
            {
                method.Invoke(m_Target, args);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        [SerializeField] List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();

        public void AddPersistentListener(Object target, string methodName, string stringArgument = null)
            => m_PersistentCalls.Add(new PersistentCall { m_Target = target, m_MethodName = methodName, m_StringArgument = stringArgument });
        public void RemoveAllListeners() => ClearRuntime();

        internal virtual void ClearRuntime() { }

        internal void InvokePersistent(object arg, bool hasArg)
        {
            foreach (var call in m_PersistentCalls.ToArray())
            {
                call.Invoke(arg, hasArg);
            }
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_Calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction call) => m_Calls.Remove(call);
        internal override void ClearRuntime() => m_Calls.Clear();

        public void Invoke()
        {
            InvokePersistent(null, false);
            foreach (var call in m_Calls.ToArray())
            {
                call();
            }
        }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_Calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_Calls.Add(call);
        public void RemoveListener(UnityAction<T0> call) => m_Calls.Remove(call);
        internal override void ClearRuntime() => m_Calls.Clear();

        public void Invoke(T0 arg0)
        {
            InvokePersistent(arg0, true);
            foreach (var call in m_Calls.ToArray())
            {
                call(arg0);
            }
        }
    }
}

namespace UnityEngine.EventSystems
{
    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, UpdateSelected, Select, Deselect, Move, InitializePotentialDrag, BeginDrag, EndDrag, Submit, Cancel }

    public class BaseEventData { }

    public class EventTrigger : MonoBehaviour
    {
        [Serializable]
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers = new List<Entry>();
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Sprite sprite;
        public Type type;
        /// <summary>
        /// A plain field here, so values outside 0 to 1 are kept as set, unlike Unity, whose
        /// fillAmount property clamps the value to 0..1.
        /// </summary>
        public float fillAmount = 1f;
    }

    public class Text : Graphic
    {
        public string text = "";
        public int fontSize = 14;
    }

    public class RawImage : Graphic
    {
        public Texture texture;
    }

    public class CanvasScaler : MonoBehaviour
    {
        public float matchWidthOrHeight;
    }

    public class Button : MonoBehaviour
    {
        [Serializable]
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public bool interactable = true;
    }
}
