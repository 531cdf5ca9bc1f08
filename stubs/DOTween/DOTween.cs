// Stand-in for the DOTween tweening library (DG.Tweening): DOTween.To, DOVirtual.DelayedCall, the
// UI shortcut tweens and DOKill, with the tween list ticked by a hidden object made on first use.
// Only the members this project calls.
using System;
using System.Collections.Generic;
using DG.Tweening.Core;
using DG.Tweening.Plugins.Options;
using UnityEngine;
using UnityEngine.UI;

namespace DG.Tweening
{
    public static class DOTween
    {
        static readonly List<Tween> _tweens = new List<Tween>();
        static DOTweenComponent _ticker;

        static DOTween()
        {
            EngineHost.Resetting += () =>
            {
                _tweens.ForEach(t => t.Active = false);
                _tweens.Clear();
            };
        }

        public static TweenerCore<float> To(DOGetter<float> getter, DOSetter<float> setter, float endValue, float duration)
        {
            return Add(new TweenerCore<float>(getter, setter, endValue, duration, LerpFloat), null);
        }

        internal static float LerpFloat(float a, float b, float r, TweenOptions o)
        {
            float v = a + (b - a) * r;
            return o.Snapping ? (float)Math.Round(v) : v;
        }

        internal static T Add<T>(T tween, UnityEngine.Object target) where T : Tween
        {
            tween.Target = target;
            tween.HasTarget = !ReferenceEquals(target, null);
            _tweens.Add(tween);
            if (_ticker == null)
            {
                GameObject go = new GameObject("[DOTween]");
                // HideAndDontSave keeps the ticker out of the hierarchy here, unlike the library,
                // whose [DOTween] object shows in the DontDestroyOnLoad scene.
                go.hideFlags = HideFlags.HideAndDontSave;
                UnityEngine.Object.DontDestroyOnLoad(go);
                _ticker = go.AddComponent<DOTweenComponent>();
            }
            return tween;
        }

        internal static int KillTarget(UnityEngine.Object target, bool complete)
        {
            int killed = 0;
            foreach (Tween t in _tweens.ToArray())
            {
                if (t.Active && ReferenceEquals(t.Target, target))
                {
                    t.Kill(complete);
                    killed++;
                }
            }
            _tweens.RemoveAll(t => !t.Active);
            return killed;
        }

        internal static void Tick()
        {
            foreach (Tween t in _tweens.ToArray())
            {
                if (!t.Active)
                {
                    continue;
                }
                // A tween whose target was destroyed is dropped quietly; one whose callback throws is
                // killed with a warning (the library's safe mode), so the other tweens go on.
                if (t.HasTarget && t.Target == null)
                {
                    t.Active = false;
                    continue;
                }
                try
                {
                    t.Step(t.Unscaled ? Time.unscaledDeltaTime : Time.deltaTime);
                }
                catch (Exception e)
                {
                    t.Active = false;
                    Debug.LogWarning("DOTween: tween killed after an error: " + e);
                }
            }
            _tweens.RemoveAll(t => !t.Active);
        }
    }

    public static class DOVirtual
    {
        public static Tween DelayedCall(float delay, TweenCallback callback, bool ignoreTimeScale = true)
        {
            return DOTween.Add(new Tween { Delay = delay, Unscaled = ignoreTimeScale, onDone = callback }, null);
        }
    }

    public static class ShortcutExtensions
    {
        public static TweenerCore<Color> DOColor(this Graphic target, Color endValue, float duration)
        {
            return DOTween.Add(new TweenerCore<Color>(() => target.color, c => target.color = c, endValue, duration,
                (a, b, r, o) => new Color(a.r + (b.r - a.r) * r, a.g + (b.g - a.g) * r, a.b + (b.b - a.b) * r, a.a + (b.a - a.a) * r)), target);
        }

        public static TweenerCore<float> DOFade(this Graphic target, float endValue, float duration)
        {
            return DOTween.Add(new TweenerCore<float>(() => target.color.a, a =>
            {
                Color c = target.color;
                c.a = a;
                target.color = c;
            }, endValue, duration, DOTween.LerpFloat), target);
        }

        public static TweenerCore<float> DOFillAmount(this Image target, float endValue, float duration)
        {
            return DOTween.Add(new TweenerCore<float>(() => target.fillAmount, v => target.fillAmount = v, endValue, duration, DOTween.LerpFloat), target);
        }

        public static TweenerCore<Vector2> DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            TweenerCore<Vector2> t = new TweenerCore<Vector2>(() => target.sizeDelta, v => target.sizeDelta = v, endValue, duration,
                (a, b, r, o) => new Vector2(DOTween.LerpFloat(a.x, b.x, r, o), DOTween.LerpFloat(a.y, b.y, r, o)));
            t.Options.Snapping = snapping;
            return DOTween.Add(t, target);
        }

        /// <summary>Kills the tweens made for this target (completing them first when complete).</summary>
        public static int DOKill(this Component target, bool complete = false)
        {
            return DOTween.KillTarget(target, complete);
        }
    }
}
