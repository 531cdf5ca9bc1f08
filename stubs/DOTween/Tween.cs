// Stand-in for the DOTween tweening library (DG.Tweening): the tween types, eases and chainable
// settings. Only the members this project calls.
using DG.Tweening.Core;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease
    {
        Linear,
        OutQuad,
        InOutQuad
    }

    /// <summary>
    /// A tween waits its delay, takes its start value, runs its duration (scaled or unscaled time),
    /// lands exactly on its end value, calls OnComplete and is gone. DelayedCall is a tween without a
    /// value.
    /// </summary>
    public class Tween
    {
        internal UnityEngine.Object Target;
        internal bool HasTarget, Unscaled, Started, Active = true;
        internal float Duration, Delay, Elapsed;
        internal Ease EaseType = Ease.OutQuad;
        internal TweenCallback onUpdate, onComplete, onDone;

        internal virtual void Begin()
        {
        }

        internal virtual void Apply(float easedRatio)
        {
        }

        public void Kill(bool complete = false)
        {
            if (!Active)
            {
                return;
            }
            if (complete)
            {
                Finish();
            }
            Active = false;
        }

        internal void Step(float dt)
        {
            Elapsed += dt;
            if (Elapsed < Delay)
            {
                return;
            }
            if (!Started)
            {
                Started = true;
                Begin();
            }
            float t = Duration > 0f ? (Elapsed - Delay) / Duration : 1f;
            if (t >= 1f)
            {
                Finish();
                return;
            }
            Apply(Eval(t));
            onUpdate?.Invoke();
        }

        void Finish()
        {
            if (!Started)
            {
                Started = true;
                Begin();
            }
            Active = false;
            Apply(1f);
            onUpdate?.Invoke();
            onDone?.Invoke();
            onComplete?.Invoke();
        }

        float Eval(float t)
        {
            switch (EaseType)
            {
                case Ease.Linear:
                    return t;
                case Ease.InOutQuad:
                    return t < 0.5f ? 2f * t * t : 1f - 2f * (1f - t) * (1f - t);
                default:
                    return 1f - (1f - t) * (1f - t);
            }
        }
    }

    public class Tweener : Tween
    {
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            t.EaseType = ease;
            return t;
        }

        /// <summary>isIndependentUpdate: the tween runs on unscaled time.</summary>
        public static T SetUpdate<T>(this T t, bool isIndependentUpdate) where T : Tween
        {
            t.Unscaled = isIndependentUpdate;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            t.Delay = delay;
            return t;
        }

        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onUpdate = action;
            return t;
        }

        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween
        {
            t.onComplete = action;
            return t;
        }
    }
}
