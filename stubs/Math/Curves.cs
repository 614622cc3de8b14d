// Stand-in for the Unity engine: animation curve and colour gradient. Not the engine.
using System;

namespace UnityEngine
{
    [Serializable]
    public struct Keyframe
    {
        public float time;
        public float value;

        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }
    }

    /// <summary>Keys with flat tangents: Hermite between neighbours, clamped outside the keys.</summary>
    [Serializable]
    public class AnimationCurve
    {
        /// <summary>
        /// Unity's keys is a property whose getter returns a copy; here it is a public field, so
        /// writing its elements changes the curve directly, and an array assigned to it is not
        /// sorted the way the constructor sorts.
        /// </summary>
        public Keyframe[] keys;

        public AnimationCurve() : this(new Keyframe[0])
        {
        }

        public AnimationCurve(params Keyframe[] keys)
        {
            this.keys = (Keyframe[])keys.Clone();
            Array.Sort(this.keys, (p, q) => p.time.CompareTo(q.time));
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) =>
            new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));

        public float Evaluate(float time)
        {
            if (keys.Length == 0)
            {
                return 0f;
            }
            if (time <= keys[0].time)
            {
                return keys[0].value;
            }
            for (int i = 1; i < keys.Length; i++)
            {
                if (time < keys[i].time)
                {
                    Keyframe a = keys[i - 1], b = keys[i];
                    return Mathf.SmoothStep(a.value, b.value, (time - a.time) / (b.time - a.time));
                }
            }
            return keys[keys.Length - 1].value;
        }
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color color, float time)
        {
            this.color = color;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    /// <summary>Linear blend of colour keys and alpha keys; white and opaque without keys.</summary>
    [Serializable]
    public class Gradient
    {
        /// <summary>
        /// Private here, while Unity exposes colorKeys and alphaKeys as public properties, so in
        /// this stub keys can only be set through SetKeys.
        /// </summary>
        private GradientColorKey[] colorKeys = new GradientColorKey[0];
        private GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];

        public void SetKeys(GradientColorKey[] colors, GradientAlphaKey[] alphas)
        {
            colorKeys = (GradientColorKey[])colors.Clone();
            alphaKeys = (GradientAlphaKey[])alphas.Clone();
            Array.Sort(colorKeys, (p, q) => p.time.CompareTo(q.time));
            Array.Sort(alphaKeys, (p, q) => p.time.CompareTo(q.time));
        }

        public Color Evaluate(float time)
        {
            Color c = Color.white;
            for (int i = 0; i < colorKeys.Length; i++)
            {
                GradientColorKey k = colorKeys[i];
                if (i == 0 || time >= k.time)
                {
                    c = k.color;
                }
                else
                {
                    GradientColorKey p = colorKeys[i - 1];
                    c = Color.Lerp(p.color, k.color, (time - p.time) / (k.time - p.time));
                    break;
                }
            }
            float a = 1f;
            for (int i = 0; i < alphaKeys.Length; i++)
            {
                GradientAlphaKey k = alphaKeys[i];
                if (i == 0 || time >= k.time)
                {
                    a = k.alpha;
                }
                else
                {
                    GradientAlphaKey p = alphaKeys[i - 1];
                    a = Mathf.Lerp(p.alpha, k.alpha, (time - p.time) / (k.time - p.time));
                    break;
                }
            }
            c.a = a;
            return c;
        }
    }
}
