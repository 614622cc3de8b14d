// Stand-in for the Unity engine: TextMeshPro text components; SetText fills {0}/{1} as TextMeshPro does. Not the engine.
using System;
using System.Globalization;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public struct VertexGradient
    {
        /// <summary>Stand-in: nothing is drawn, so the corner colours are not kept.</summary>
        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight)
        {
        }
    }

    public abstract class TMP_Text : Graphic
    {
        public string text = "";
        public VertexGradient colorGradient;

        public float alpha
        {
            get => color.a;
            set => color.a = value;
        }

        /// <summary>Stand-in: no layout, so 0.</summary>
        public float preferredHeight => 0f;

        public Vector2 GetPreferredValues(string value, float width, float height) => Vector2.zero;

        public void ForceMeshUpdate()
        {
        }

        public void SetText(string value) => text = value;

        public void SetText(StringBuilder value) => text = value.ToString();

        public void SetText(string format, float arg0) => SetText(format, arg0, 0f);

        /// <summary>
        /// Fills {0} and {1}: "{0}" prints the number as is, "{0:2}" with 2 decimals, "{0:00}" as a whole number
        /// padded to 2 digits, "{0:00.0}" padded to 2 digits with 1 decimal.
        /// </summary>
        public void SetText(string format, float arg0, float arg1)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < format.Length; i++)
            {
                int end = format.IndexOf('}', i);
                if (format[i] != '{' || end < i + 2 || (format[i + 1] != '0' && format[i + 1] != '1'))
                {
                    sb.Append(format[i]);
                    continue;
                }
                float v = format[i + 1] == '0' ? arg0 : arg1;
                string spec = format.Substring(i + 2, end - i - 2).TrimStart(':');
                sb.Append(spec.Length == 0 ? v.ToString(CultureInfo.InvariantCulture) : Number(v, spec));
                i = end;
            }
            text = sb.ToString();
        }

        private static string Number(float v, string spec)
        {
            int dot = spec.IndexOf('.');
            bool zeros = spec.Trim('0').Length == 0;
            int pad = dot >= 0 ? dot : zeros ? spec.Length : 0;
            int decimals = dot >= 0 ? spec.Length - dot - 1 : zeros ? 0 : int.Parse(spec, CultureInfo.InvariantCulture);
            double r = Math.Round(v, decimals, MidpointRounding.AwayFromZero);
            string s = Math.Abs(r).ToString("F" + decimals, CultureInfo.InvariantCulture);
            int whole = s.IndexOf('.') < 0 ? s.Length : s.IndexOf('.');
            return (r < 0 ? "-" : "") + new string('0', Math.Max(0, pad - whole)) + s;
        }
    }

    public class TextMeshPro : TMP_Text
    {
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }
}
