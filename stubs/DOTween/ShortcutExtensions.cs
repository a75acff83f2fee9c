// Stand-in for DOTween's shortcut extensions (ShortcutExtensions for Transform, DOTweenModuleUI for uGUI) and its value
// plugins: each shortcut makes a tween on its target (so DOKill(target) finds it) that reads the start value when it
// starts and moves the value to the end value as the player loop's time passes.
using UnityEngine;
using UnityEngine.UI;
using DG.Tweening.Core;
using DG.Tweening.Plugins;

namespace DG.Tweening.Plugins.Core
{
    // DOTween's plugins compute a tween's value between its start and end.
    public interface ITweenPlugin { }
}

namespace DG.Tweening.Plugins
{
    public class FloatPlugin : Core.ITweenPlugin
    {
        internal static float Evaluate(float a, float b, float e) => a + (b - a) * e;
    }

    public class Vector2Plugin : Core.ITweenPlugin
    {
        internal static Vector2 Evaluate(Vector2 a, Vector2 b, float e) => new Vector2(a.x + (b.x - a.x) * e, a.y + (b.y - a.y) * e);
    }

    public class Vector3Plugin : Core.ITweenPlugin
    {
        internal static Vector3 Evaluate(Vector3 a, Vector3 b, float e) => new Vector3(a.x + (b.x - a.x) * e, a.y + (b.y - a.y) * e, a.z + (b.z - a.z) * e);
    }

    // RotateMode.Fast: each Euler angle takes the shortest way (never more than 180 degrees).
    public class QuaternionPlugin : Core.ITweenPlugin
    {
        internal static Vector3 ShortestChange(Vector3 from, Vector3 to)
        {
            Vector3 c = to - from;
            return new Vector3(Mathf.DeltaAngle(0f, c.x), Mathf.DeltaAngle(0f, c.y), Mathf.DeltaAngle(0f, c.z));
        }
    }

    // A path through a list of points (DOTween's shake tweens run on one).
    public class Vector3ArrayPlugin : Core.ITweenPlugin
    {
        internal static Vector3 Evaluate(Vector3 start, Vector3[] offsets, float e)
        {
            if (offsets.Length == 0) return start;
            float f = Mathf.Clamp01(e) * offsets.Length;
            int i = Mathf.Min((int)f, offsets.Length - 1);
            Vector3 from = i == 0 ? Vector3.zero : offsets[i - 1];
            return start + Vector3Plugin.Evaluate(from, offsets[i], f - i);
        }
    }
}

namespace DG.Tweening
{
    static class TweenFactory
    {
        internal static Tweener Make(object target, float duration, System.Action startup, System.Action<float> apply)
        {
            var t = new Tweener { target = target, duration = duration < 0f ? 0f : duration, startup = startup };
            t.apply = (e, loop) => apply(e);
            DOTweenComponent.Register(t);
            return t;
        }

        internal static Tweener Float(object target, System.Func<float> get, System.Action<float> set, float end, float duration)
        {
            float start = 0f;
            return Make(target, duration, () => start = get(), e => set(FloatPlugin.Evaluate(start, end, e)));
        }

        internal static Tweener Vector2(object target, System.Func<Vector2> get, System.Action<Vector2> set, Vector2 end, float duration, bool snapping)
        {
            Vector2 start = default;
            return Make(target, duration, () => start = get(), e =>
            {
                Vector2 v = Vector2Plugin.Evaluate(start, end, e);
                if (snapping) v = new Vector2(Mathf.Round(v.x), Mathf.Round(v.y));
                set(v);
            });
        }

        internal static Tweener Vector3(object target, System.Func<Vector3> get, System.Action<Vector3> set, Vector3 end, float duration, bool snapping)
        {
            Vector3 start = default;
            return Make(target, duration, () => start = get(), e =>
            {
                Vector3 v = Vector3Plugin.Evaluate(start, end, e);
                if (snapping) v = new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z));
                set(v);
            });
        }

        internal static Tweener Rotation(object target, System.Func<Quaternion> get, System.Action<Quaternion> set, Vector3 endEuler, float duration, RotateMode mode)
        {
            Vector3 start = default, change = default;
            return Make(target, duration, () =>
            {
                start = get().eulerAngles;
                change = mode == RotateMode.Fast ? QuaternionPlugin.ShortestChange(start, endEuler) : endEuler - start;
            }, e => set(Quaternion.Euler(start + change * e)));
        }

        internal static Tweener Alpha(Graphic target, float end, float duration)
        {
            return Float(target, () => target.color.a, a => { Color c = target.color; c.a = a; target.color = c; }, end, duration);
        }
    }

    public static class ShortcutExtensions
    {
        public static int DOKill(this Component target, bool complete = false)
        {
            return DOTweenComponent.KillTarget(target, complete);
        }

        public static Tweener DOMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return TweenFactory.Vector3(target, () => target.position, v => target.position = v, endValue, duration, snapping);
        }

        public static Tweener DOLocalMove(this Transform target, Vector3 endValue, float duration, bool snapping = false)
        {
            return TweenFactory.Vector3(target, () => target.localPosition, v => target.localPosition = v, endValue, duration, snapping);
        }

        public static Tweener DORotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            return TweenFactory.Rotation(target, () => target.rotation, q => target.rotation = q, endValue, duration, mode);
        }

        public static Tweener DOLocalRotate(this Transform target, Vector3 endValue, float duration, RotateMode mode = RotateMode.Fast)
        {
            return TweenFactory.Rotation(target, () => target.localRotation, q => target.localRotation = q, endValue, duration, mode);
        }

        public static Tweener DOScale(this Transform target, Vector3 endValue, float duration)
        {
            return TweenFactory.Vector3(target, () => target.localScale, v => target.localScale = v, endValue, duration, false);
        }

        public static Tweener DOScale(this Transform target, float endValue, float duration)
        {
            return target.DOScale(new Vector3(endValue, endValue, endValue), duration);
        }

        public static Tweener DOScaleY(this Transform target, float endValue, float duration)
        {
            return TweenFactory.Float(target, () => target.localScale.y, y => { Vector3 s = target.localScale; s.y = y; target.localScale = s; }, endValue, duration);
        }

        // Shakes the local position: random offsets of decreasing strength, ending back where it started.
        public static Tweener DOShakePosition(this Transform target, float duration, float strength = 1f, int vibrato = 10, float randomness = 90f, bool snapping = false, bool fadeOut = true)
        {
            int count = Mathf.Max(2, (int)(vibrato * duration));
            var offsets = new Vector3[count];
            float magnitude = strength;
            float decrease = strength / count;
            float angle = Random.Range(0f, 360f);
            for (int i = 0; i < count; i++)
            {
                if (i == count - 1) { offsets[i] = Vector3.zero; break; }
                if (i > 0) angle = angle - 180f + Random.Range(-randomness, randomness);
                Quaternion tilt = Quaternion.AngleAxis(Random.Range(-randomness, randomness), Vector3.up);
                float rad = angle * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Cos(rad), Mathf.Sin(rad), 0f);
                offsets[i] = tilt * dir * magnitude;
                if (fadeOut) magnitude -= decrease;
            }
            Vector3 start = default;
            var t = TweenFactory.Make(target, duration, () => start = target.localPosition, e =>
            {
                Vector3 v = Vector3ArrayPlugin.Evaluate(start, offsets, e);
                if (snapping) v = new Vector3(Mathf.Round(v.x), Mathf.Round(v.y), Mathf.Round(v.z));
                target.localPosition = v;
            });
            t.easeType = Ease.Linear;
            return t;
        }
    }

    // DOTween's uGUI module.
    public static class DOTweenModuleUI
    {
        public static Tweener DOAnchorPos(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return TweenFactory.Vector2(target, () => target.anchoredPosition, v => target.anchoredPosition = v, endValue, duration, snapping);
        }

        public static Tweener DOAnchorPosX(this RectTransform target, float endValue, float duration, bool snapping = false)
        {
            return TweenFactory.Float(target, () => target.anchoredPosition.x, x =>
            {
                Vector2 p = target.anchoredPosition;
                p.x = snapping ? Mathf.Round(x) : x;
                target.anchoredPosition = p;
            }, endValue, duration);
        }

        public static Tweener DOAnchorMin(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return TweenFactory.Vector2(target, () => target.anchorMin, v => target.anchorMin = v, endValue, duration, snapping);
        }

        public static Tweener DOAnchorMax(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return TweenFactory.Vector2(target, () => target.anchorMax, v => target.anchorMax = v, endValue, duration, snapping);
        }

        public static Tweener DOSizeDelta(this RectTransform target, Vector2 endValue, float duration, bool snapping = false)
        {
            return TweenFactory.Vector2(target, () => target.sizeDelta, v => target.sizeDelta = v, endValue, duration, snapping);
        }

        public static Tweener DOFade(this Image target, float endValue, float duration)
        {
            return TweenFactory.Alpha(target, endValue, duration);
        }

        public static Tweener DOFade(this Text target, float endValue, float duration)
        {
            return TweenFactory.Alpha(target, endValue, duration);
        }

        public static Tweener DOFillAmount(this Image target, float endValue, float duration)
        {
            endValue = Mathf.Clamp01(endValue);
            return TweenFactory.Float(target, () => target.fillAmount, f => target.fillAmount = f, endValue, duration);
        }
    }
}
