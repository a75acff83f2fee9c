// Stand-in for DOTween (Demigiant; DG.Tweening): the asset is not here. Tweens move their values over the player loop's
// time for real: a hidden DOTweenComponent (made on the first tween, DontDestroyOnLoad) advances every live tween by
// Time.deltaTime in its Update, applying the ease, delay, loops and callbacks as DOTween does.
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening.Core;

namespace DG.Tweening
{
    public delegate void TweenCallback();

    /// <summary>
    /// Only four DOTween ease values exist here, under DOTween's own numbers. EaseManager.Evaluate
    /// returns plain linear progress for any other value, where DOTween has a full set of eases.
    /// </summary>
    public enum Ease { Linear = 1, OutQuad = 6, InOutQuad = 7, InOutFlash = 35 }
    public enum LoopType { Restart, Yoyo, Incremental }
    public enum RotateMode { Fast, FastBeyond360, WorldAxisAdd, LocalAxisAdd }

    public static class DOTween
    {
        public static Ease defaultEaseType = Ease.OutQuad;
        public static float defaultEaseOvershootOrAmplitude = 1.70158f;
        public static float defaultEasePeriod = 0f;
        public static bool defaultAutoKill = true;
        public static LoopType defaultLoopType = LoopType.Restart;

        public static Sequence Sequence()
        {
            var s = new Sequence();
            DOTweenComponent.Register(s);
            return s;
        }

        /// <summary>
        /// Matches tweens only by target, including tweens inside a sequence. DOTween also matches
        /// the id given with SetId, but Tween here has no id field.
        /// </summary>
        public static int Kill(object targetOrId, bool complete = false)
        {
            return DOTweenComponent.KillTarget(targetOrId, complete);
        }
    }

    public abstract class Tween
    {
        internal object target;
        internal float delay;
        internal float duration;
        internal int loops = 1;
        internal LoopType loopType = DOTween.defaultLoopType;
        internal Ease easeType = DOTween.defaultEaseType;
        internal float easeOvershootOrAmplitude = DOTween.defaultEaseOvershootOrAmplitude;
        internal float easePeriod = DOTween.defaultEasePeriod;
        internal bool autoKill = DOTween.defaultAutoKill;
        internal bool active = true;
        internal bool isPlaying = true;
        internal bool isSequenced;
        internal float elapsed;
        internal bool started;
        internal bool isComplete;
        internal int completedLoops;
        internal TweenCallback onStart, onUpdate, onStepComplete, onComplete, onKill;

        internal float fullDuration => loops < 0 ? float.PositiveInfinity : delay + duration * loops;

        // Reads the start value(s) when the tween starts, after its delay.
        internal virtual void Startup() { }
        // Applies the value at eased progress e (0 = start, 1 = end) of the current loop.
        internal abstract void Apply(float e, int loopIndex);

        // False when the tween's target has been destroyed (DOTween's safe mode then kills the tween quietly).
        internal bool TargetAlive()
        {
            var uo = target as Object;
            return !(target is Object) || uo != null;
        }

        internal void Goto(float time)
        {
            if (!active) return;
            elapsed = time;
            if (time < delay) return;
            if (!TargetAlive()) { TweenExtensions.Kill(this); return; }
            if (!started)
            {
                started = true;
                Startup();
                onStart?.Invoke();
                if (!active) return;
            }
            float t = time - delay;
            bool finished = loops >= 0 && (duration <= 0f || t >= duration * loops);
            int loopIndex;
            float pos;
            if (finished) { loopIndex = Mathf.Max(loops, 1) - 1; pos = duration; }
            else if (duration <= 0f) { loopIndex = 0; pos = 0f; }
            else
            {
                loopIndex = (int)(t / duration);
                pos = t - loopIndex * duration;
            }
            float p = duration > 0f ? Mathf.Clamp01(pos / duration) : 1f;
            if (loopType == LoopType.Yoyo && loopIndex % 2 == 1) p = 1f - p;
            Apply(EaseManager.Evaluate(easeType, p, easeOvershootOrAmplitude, easePeriod), loopIndex);
            if (!active) return;
            onUpdate?.Invoke();
            int doneLoops = finished ? Mathf.Max(loops, 1) : loopIndex;
            while (completedLoops < doneLoops && active)
            {
                completedLoops++;
                onStepComplete?.Invoke();
            }
            if (finished && !isComplete && active)
            {
                isComplete = true;
                isPlaying = false;
                onComplete?.Invoke();
                if (autoKill && !isSequenced) TweenExtensions.Kill(this);
            }
        }

        internal void Advance(float dt)
        {
            if (!active || !isPlaying) return;
            Goto(elapsed + dt);
        }
    }

    public class Tweener : Tween
    {
        internal Tweener() { }
        internal System.Action startup;
        internal System.Action<float, int> apply;

        internal override void Startup() { startup?.Invoke(); }
        internal override void Apply(float e, int loopIndex) { apply?.Invoke(e, loopIndex); }
    }

    public sealed class Sequence : Tween
    {
        struct Item
        {
            public float at;
            public Tween tween;
            public TweenCallback callback;
        }

        readonly List<Item> items = new List<Item>();
        float lastTweenInsertTime;
        float prevPosition = -1f;
        int prevLoop;

        internal Sequence() { easeType = Ease.Linear; }

        internal void Add(float at, Tween tween, TweenCallback callback)
        {
            if (tween != null)
            {
                DOTweenComponent.Unregister(tween);
                tween.isSequenced = true;
                tween.isPlaying = false;
                if (tween.loops < 0) tween.loops = 1;
                duration = Mathf.Max(duration, at + tween.fullDuration);
            }
            items.Add(new Item { at = at, tween = tween, callback = callback });
        }

        internal void AppendTween(Tween t) { lastTweenInsertTime = duration; Add(duration, t, null); }
        internal void JoinTween(Tween t) { Add(lastTweenInsertTime, t, null); }
        internal void AppendDelay(float interval) { duration += interval; }
        internal void AddCallback(float at, TweenCallback cb) { Add(at, null, cb); }

        internal override void Apply(float e, int loopIndex)
        {
            float position = e * duration;
            if (loopIndex != prevLoop) { prevLoop = loopIndex; prevPosition = -1f; }
            foreach (var item in items.ToArray())
            {
                if (!active) return;
                if (item.tween != null)
                {
                    if (position >= item.at || item.tween.started)
                        item.tween.Goto(Mathf.Clamp(position - item.at, 0f, item.tween.fullDuration));
                }
                else if (item.callback != null && item.at > prevPosition && item.at <= position)
                {
                    item.callback();
                }
            }
            prevPosition = position;
        }

        internal void KillChildren()
        {
            foreach (var item in items)
                if (item.tween != null) item.tween.active = false;
        }

        internal bool HasTarget(object t)
        {
            foreach (var item in items)
                if (item.tween != null && (item.tween.target == t || (item.tween is Sequence s && s.HasTarget(t)))) return true;
            return false;
        }
    }

    // The ease equations DOTween uses for the Ease values src names.
    static class EaseManager
    {
        internal static float Evaluate(Ease ease, float t, float overshootOrAmplitude, float period)
        {
            switch (ease)
            {
                case Ease.Linear: return t;
                case Ease.OutQuad: return -t * (t - 2f);
                case Ease.InOutQuad:
                    t *= 2f;
                    if (t < 1f) return 0.5f * t * t;
                    t -= 1f;
                    return -0.5f * (t * (t - 2f) - 1f);
                case Ease.InOutFlash: return InOutFlash(t, 1f, overshootOrAmplitude, period);
                default: return t;
            }
        }

        // DOTween's Flash.InOut: overshootOrAmplitude is the number of flashes, period the ease power (-1..1).
        static float InOutFlash(float time, float duration, float overshootOrAmplitude, float period)
        {
            if (overshootOrAmplitude < 1f) overshootOrAmplitude = 1f;
            int stepIndex = Mathf.CeilToInt(time / duration * overshootOrAmplitude);
            float stepDuration = duration / overshootOrAmplitude;
            time -= stepDuration * (stepIndex - 1);
            float dir = stepIndex % 2 != 0 ? 1f : -1f;
            if (dir < 0) time -= stepDuration;
            time *= dir;
            time /= stepDuration * 0.5f;
            float res;
            if (time < 1f) res = 0.5f * time * time;
            else { time -= 1f; res = -0.5f * (time * (time - 2f) - 1f); }
            return WeightedEase(overshootOrAmplitude, period, stepIndex, dir, res);
        }

        static float WeightedEase(float overshootOrAmplitude, float period, int stepIndex, float dir, float res)
        {
            float easedRes = 0f, finalDecimals = 0f;
            if (dir > 0 && (int)overshootOrAmplitude % 2 == 0) stepIndex++;
            else if (dir < 0 && (int)overshootOrAmplitude % 2 != 0) stepIndex++;
            if (period > 0)
            {
                float truncated = (float)System.Math.Truncate(overshootOrAmplitude);
                finalDecimals = overshootOrAmplitude - truncated;
                if (truncated % 2 > 0) finalDecimals = 1 - finalDecimals;
                finalDecimals = finalDecimals * stepIndex / overshootOrAmplitude;
                easedRes = res * (overshootOrAmplitude - stepIndex) / overshootOrAmplitude;
            }
            else if (period < 0)
            {
                period = -period;
                easedRes = res * stepIndex / overshootOrAmplitude;
            }
            res += (easedRes - res) * period + finalDecimals;
            return res > 1f ? 1f : res;
        }

        internal static bool IsFlashEase(Ease ease) => ease == Ease.InOutFlash;
    }

    // Tween settings (chained after a tween is made).
    public static class TweenSettingsExtensions
    {
        public static T SetEase<T>(this T t, Ease ease) where T : Tween
        {
            if (t == null || !t.active) return t;
            t.easeType = ease;
            // As DOTween: a Flash ease takes its flash count from the whole part of the overshoot.
            t.easeOvershootOrAmplitude = EaseManager.IsFlashEase(ease) ? (int)t.easeOvershootOrAmplitude : DOTween.defaultEaseOvershootOrAmplitude;
            t.easePeriod = DOTween.defaultEasePeriod;
            return t;
        }

        public static T SetDelay<T>(this T t, float delay) where T : Tween
        {
            if (t == null || !t.active || t.started) return t;
            t.delay = delay;
            return t;
        }

        public static T SetLoops<T>(this T t, int loops) where T : Tween
        {
            return t.SetLoops(loops, DOTween.defaultLoopType);
        }

        public static T SetLoops<T>(this T t, int loops, LoopType loopType) where T : Tween
        {
            if (t == null || !t.active || t.started) return t;
            t.loops = loops < -1 ? -1 : (loops == 0 ? 1 : loops);
            t.loopType = loopType;
            return t;
        }

        public static T OnStart<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onStart = action; return t; }
        public static T OnUpdate<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onUpdate = action; return t; }
        public static T OnStepComplete<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onStepComplete = action; return t; }
        public static T OnComplete<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onComplete = action; return t; }
        public static T OnKill<T>(this T t, TweenCallback action) where T : Tween { if (t != null && t.active) t.onKill = action; return t; }

        public static Sequence Append(this Sequence s, Tween t)
        {
            // Unlike DOTween, which refuses to add to a sequence once it has started, this stub
            // still appends to a running sequence.
            if (s == null || !s.active || t == null || !t.active || t.isSequenced) return s;
            s.AppendTween(t);
            return s;
        }

        public static Sequence Join(this Sequence s, Tween t)
        {
            if (s == null || !s.active || t == null || !t.active || t.isSequenced) return s;
            s.JoinTween(t);
            return s;
        }

        public static Sequence AppendInterval(this Sequence s, float interval)
        {
            if (s == null || !s.active) return s;
            s.AppendDelay(interval);
            return s;
        }

        public static Sequence AppendCallback(this Sequence s, TweenCallback callback)
        {
            if (s == null || !s.active || callback == null) return s;
            s.AddCallback(s.duration, callback);
            return s;
        }
    }

    // Controls on a live tween.
    public static class TweenExtensions
    {
        public static void Kill(this Tween t, bool complete = false)
        {
            if (t == null || !t.active) return;
            if (complete)
            {
                t.Complete();
                if (!t.active) return;
            }
            t.active = false;
            t.isPlaying = false;
            if (t is Sequence s) s.KillChildren();
            DOTweenComponent.Unregister(t);
            t.onKill?.Invoke();
        }

        public static void Complete(this Tween t)
        {
            if (t == null || !t.active || t.loops < 0 || t.isComplete) return;
            t.Goto(t.fullDuration);
        }
    }
}

namespace DG.Tweening.Core
{
    // The hidden component whose Update drives every live tween (DOTween's own is named the same).
    public class DOTweenComponent : MonoBehaviour
    {
        static DOTweenComponent s_instance;
        readonly List<Tween> tweens = new List<Tween>();

        static DOTweenComponent Instance
        {
            get
            {
                if (s_instance == null)
                {
                    var go = new GameObject("[DOTween]");
                    DontDestroyOnLoad(go);
                    s_instance = go.AddComponent<DOTweenComponent>();
                }
                return s_instance;
            }
        }

        internal static void Register(Tween t)
        {
            Instance.tweens.Add(t);
        }

        internal static void Unregister(Tween t)
        {
            if (s_instance != null) s_instance.tweens.Remove(t);
        }

        internal static int KillTarget(object target, bool complete)
        {
            if (s_instance == null || target == null) return 0;
            int n = 0;
            foreach (var t in s_instance.tweens.ToArray())
            {
                if (!t.active) continue;
                if (Equals(t.target, target) || (t is Sequence s && s.HasTarget(target)))
                {
                    TweenExtensions.Kill(t, complete);
                    n++;
                }
            }
            return n;
        }

        void Update()
        {
            // Every tween moves by plain Time.deltaTime. DOTween multiplies it by
            // DOTween.timeScale and the tween's own timeScale, and can run on unscaled or manual
            // time; this stub leaves all of that out.
            float dt = Time.deltaTime;
            foreach (var t in tweens.ToArray())
                if (t.active) t.Advance(dt);
        }

        void OnDestroy()
        {
            foreach (var t in tweens) t.active = false;
            tweens.Clear();
            if (s_instance == this) s_instance = null;
        }
    }
}
