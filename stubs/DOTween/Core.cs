// Stand-in for the DOTween tweening library's core (DG.Tweening.Core and
// DG.Tweening.Plugins.Options): getter/setter delegates, the value tweener, its options and the
// hidden object that ticks tweens. Only the members this project uses.
using System;
using DG.Tweening.Plugins.Options;
using UnityEngine;

namespace DG.Tweening.Core
{
    public delegate T DOGetter<out T>();

    public delegate void DOSetter<in T>(T pNewValue);

    /// <summary>Tweens one value of type T from the getter's value at start to the end value.</summary>
    public class TweenerCore<T> : Tweener
    {
        public TweenOptions Options;
        readonly DOGetter<T> _getter;
        readonly DOSetter<T> _setter;
        readonly Func<T, T, float, TweenOptions, T> _lerp;
        readonly T _end;
        T _start;

        internal TweenerCore(DOGetter<T> getter, DOSetter<T> setter, T endValue, float duration, Func<T, T, float, TweenOptions, T> lerp)
        {
            _getter = getter;
            _setter = setter;
            _end = endValue;
            _lerp = lerp;
            Duration = duration;
        }

        internal override void Begin()
        {
            _start = _getter();
        }

        internal override void Apply(float easedRatio)
        {
            _setter(easedRatio >= 1f ? _end : _lerp(_start, _end, easedRatio, Options));
        }
    }

    /// <summary>The hidden object that ticks every tween once a frame.</summary>
    internal class DOTweenComponent : MonoBehaviour
    {
        void Update()
        {
            DOTween.Tick();
        }
    }
}

namespace DG.Tweening.Plugins.Options
{
    /// <summary>Options of a value tween: Snapping rounds float and vector values to whole numbers.</summary>
    public struct TweenOptions
    {
        public bool Snapping;
    }
}
