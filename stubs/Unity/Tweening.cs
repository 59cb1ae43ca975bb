// Stand-in for DOTween: tweens and sequences advance with the frame loop, end at their end values,
// and fire their callbacks and OnComplete in order. Tweens whose target is destroyed are killed.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    public enum Ease { Linear, OutQuad, OutBack }

    public abstract class Tween
    {
        internal float duration;
        internal float elapsed;
        internal bool started, finished, nested;
        internal Ease ease = Ease.OutQuad;
        internal TweenCallback onComplete;
        internal UnityEngine.Object target;


        /// <summary>Advances by dt; returns the time left over once the tween has ended.</summary>
        internal float Advance(float dt)
        {
            if (!started) { started = true; Begin(); }
            float left = elapsed + dt - duration;
            elapsed = Math.Min(elapsed + dt, duration);
            Apply(duration <= 0 ? 1f : elapsed / duration);
            if (left < 0 && duration > 0) return -1f;
            finished = true;
            onComplete?.Invoke();
            return Math.Max(0f, left);
        }

        internal virtual void Begin() { }
        internal abstract void Apply(float t);

        internal float Eased(float t)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.OutBack:
                    const float c1 = 1.70158f, c3 = c1 + 1;
                    return 1 + c3 * (float)Math.Pow(t - 1, 3) + c1 * (float)Math.Pow(t - 1, 2);
                default: return 1 - (1 - t) * (1 - t);
            }
        }
    }

    public sealed class Tweener : Tween
    {
        internal Action begin;
        internal Action<float> apply;
        internal override void Begin() => begin?.Invoke();
        internal override void Apply(float t) => apply(t);
    }

    public sealed class Sequence : Tween
    {
        private readonly List<object> _items = new List<object>();
        private int _index;

        internal void Add(object item) => _items.Add(item);

        internal override void Apply(float t) { }

        internal float Step(float dt)
        {
            started = true;
            while (_index < _items.Count)
            {
                var item = _items[_index];
                if (item is TweenCallback cb) { cb(); _index++; continue; }
                if (item is Tween tween)
                {
                    if (tween.target is UnityEngine.Object o && o == null) { _index++; continue; }
                    dt = tween.Advance(dt);
                    if (dt < 0) return -1f;
                    _index++;
                    continue;
                }
                float interval = (float)item;
                if (dt < interval) { _items[_index] = interval - dt; return -1f; }
                dt -= interval;
                _index++;
            }
            finished = true;
            onComplete?.Invoke();
            return dt;
        }
    }

    public static class DOTween
    {
        private static readonly List<Tween> Active = new List<Tween>();

        public static Sequence Sequence()
        {
            var s = new Sequence();
            Active.Add(s);
            return s;
        }

        internal static T Add<T>(T tween) where T : Tween
        {
            Active.Add(tween);
            return tween;
        }

        internal static void Tick(float dt)
        {
            foreach (var t in Active.ToArray())
            {
                if (t.finished || t.nested || t.target is UnityEngine.Object o && o == null) { Active.Remove(t); continue; }
                if (t is Sequence s) s.Step(dt); else t.Advance(dt);
                if (t.finished) Active.Remove(t);
            }
        }

        internal static void Clear() => Active.Clear();

        internal static Tweener To(UnityEngine.Object target, float duration, Action begin, Action<float> apply) =>
            Add(new Tweener { target = target, duration = duration, begin = begin, apply = apply });
    }

    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween { t.ease = ease; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { t.onComplete = action; return t; }

        public static Sequence Append(this Sequence s, Tween t)
        {
            t.nested = true;
            s.Add(t);
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback) { s.Add(callback); return s; }
        public static Sequence AppendInterval(this Sequence s, float interval) { s.Add(interval); return s; }
    }

    public static class ShortcutExtensions
    {
        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            Vector3 start = default;
            Tweener t = null;
            t = DOTween.To(target, duration, () => start = target.localScale,
                p => target.localScale = Vector3.Lerp(start, endValue, t.Eased(p)));
            return t;
        }

        public static Tweener DOJumpAnchorPos(this RectTransform target, Vector2 endValue, float jumpPower, int numJumps, float duration, bool snapping = false)
        {
            Vector2 start = default;
            Tweener t = null;
            // snapping is ignored here, unlike DOTween, which rounds positions to whole numbers
            // when it is set.
            t = DOTween.To(target, duration, () => start = target.anchoredPosition, p =>
            {
                var pos = Vector2.Lerp(start, endValue, t.Eased(p));
                float phase = p * Math.Max(1, numJumps) % 1f;
                pos.y += p >= 1f ? 0 : jumpPower * (float)Math.Sin(Math.PI * phase);
                target.anchoredPosition = pos;
            });
            return t;
        }

        public static Tweener DOPunchScale(this Transform target, Vector3 punch, float duration, int vibrato = 10, float elasticity = 1f)
        {
            Vector3 start = default;
            // elasticity is ignored and the punch is not eased here, unlike DOTween.
            return DOTween.To(target, duration, () => start = target.localScale, p =>
                target.localScale = start + punch * (float)(Math.Sin(p * Math.PI * Math.Max(1, vibrato)) * (1 - p)));
        }

        public static Tweener DOShakeAnchorPos(this RectTransform target, float duration, float strength = 100f, int vibrato = 10,
            float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            Vector2 start = default;
            return DOTween.To(target, duration, () => start = target.anchoredPosition, p =>
            {
                float amplitude = p >= 1f ? 0 : strength * (fadeOut ? 1 - p : 1);
                // Shakes along x only and ignores randomness and snapping, while DOTween shakes in
                // random directions.
                target.anchoredPosition = start + new Vector2((float)Math.Sin(p * Math.PI * 2 * vibrato) * amplitude, 0);
            });
        }

        public static Tweener DOFade(this UnityEngine.UI.Graphic target, float endValue, float duration)
        {
            float start = 0;
            Tweener t = null;
            t = DOTween.To(target, duration, () => start = target.color.a, p =>
            {
                var c = target.color;
                c.a = start + (endValue - start) * t.Eased(p);
                target.color = c;
            });
            return t;
        }
    }
}
