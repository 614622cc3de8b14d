// Stand-in for the Unity engine: the attributes the game's classes carry. Not the engine.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Only two of Unity's load types, numbered differently from Unity's. Engine.RunStartupMethods
    /// orders by the number, so SubsystemRegistration runs first.
    /// </summary>
    public enum RuntimeInitializeLoadType
    {
        SubsystemRegistration,
        BeforeSceneLoad
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public abstract class PropertyAttribute : Attribute
    {
    }

    public class HeaderAttribute : PropertyAttribute
    {
        public HeaderAttribute(string header)
        {
        }
    }

    public class TooltipAttribute : PropertyAttribute
    {
        public TooltipAttribute(string tooltip)
        {
        }
    }

    public sealed class RangeAttribute : PropertyAttribute
    {
        /// <summary>
        /// The arguments are dropped here and in Header, Tooltip and Min, unlike Unity, which keeps
        /// them in public fields.
        /// </summary>
        public RangeAttribute(float min, float max)
        {
        }
    }

    public sealed class MinAttribute : PropertyAttribute
    {
        public MinAttribute(float min)
        {
        }
    }

    public class TextAreaAttribute : PropertyAttribute
    {
    }

    public sealed class ColorUsageAttribute : PropertyAttribute
    {
        public ColorUsageAttribute(bool showAlpha, bool hdr)
        {
        }
    }

    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }

        public string menuName { get; set; }
    }

    public class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) => this.order = order;

        public int order { get; }
    }

    public sealed class ExecuteAlways : Attribute
    {
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type[] types;

        public RequireComponent(Type requiredComponent) => types = new[] { requiredComponent };

        public RequireComponent(Type requiredComponent, Type requiredComponent2) =>
            types = new[] { requiredComponent, requiredComponent2 };

        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) =>
            types = new[] { requiredComponent, requiredComponent2, requiredComponent3 };
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) => this.loadType = loadType;

        public RuntimeInitializeLoadType loadType { get; }
    }
}
