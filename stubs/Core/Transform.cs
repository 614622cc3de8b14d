// Stand-in for the Unity engine: Transform hierarchy (local and world space), RectTransform and Space. Not the engine.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World,
        Self
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Transform parentTransform;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentTransform;

        public Transform GetChild(int index) => children[index];

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.TransformPoint(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        internal Vector3 lossyScale => parentTransform is null ? localScale : Vector3.Scale(parentTransform.lossyScale, localScale);

        public Vector3 eulerAngles => rotation.eulerAngles;

        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 right => rotation * Vector3.right;

        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 point)
        {
            point = localPosition + localRotation * Vector3.Scale(localScale, point);
            return parentTransform is null ? point : parentTransform.TransformPoint(point);
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            if (parentTransform is object) point = parentTransform.InverseTransformPoint(point);
            return Divide(Quaternion.Inverse(localRotation) * (point - localPosition), localScale);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public void Rotate(float xAngle, float yAngle, float zAngle, Space relativeTo = Space.Self)
        {
            Quaternion q = Quaternion.Euler(xAngle, yAngle, zAngle);
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        /// <summary>Re-parents; with worldPositionStays the world position, rotation and scale are kept.</summary>
        public void SetParent(Transform parent, bool worldPositionStays = true)
        {
            if (ReferenceEquals(parent, parentTransform)) return;
            for (Transform a = parent; a is object; a = a.parentTransform) if (a == this) return;
            bool was = gameObject.activeInHierarchy;
            Vector3 p = position, s = lossyScale;
            Quaternion r = rotation;
            Link(parent);
            if (worldPositionStays)
            {
                position = p;
                rotation = r;
                localScale = parent is null ? s : Divide(s, parent.lossyScale);
            }
            if (was != gameObject.activeInHierarchy) gameObject.SyncTree();
        }

        internal void Link(Transform parent)
        {
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }

        private static Vector3 Divide(Vector3 a, Vector3 b) =>
            new Vector3(b.x == 0f ? 0f : a.x / b.x, b.y == 0f ? 0f : a.y / b.y, b.z == 0f ? 0f : a.z / b.z);
    }

    /// <summary>
    /// Pivot fixed at the centre; anchoredPosition is the local x/y. The size is sizeDelta plus the anchored share
    /// of the parent's size; a RectTransform without a RectTransform parent (a canvas) is the size of the screen.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis
        {
            Horizontal,
            Vertical
        }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>
        /// Anchors are ignored here. Unity measures anchoredPosition from the anchor reference
        /// point, so the two match only when that point is the parent's centre, as with the default
        /// 0.5 anchors. With anchors at (0,0) in a 200 by 100 parent, Unity's localPosition is
        /// anchoredPosition plus (-100,-50), but here the two are equal.
        /// </summary>
        public Vector2 anchoredPosition
        {
            get => localPosition;
            set => localPosition = new Vector3(value.x, value.y, localPosition.z);
        }

        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x / 2f, anchoredPosition.y - sizeDelta.y / 2f);
            set => SetOffsets(value, offsetMax);
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x / 2f, anchoredPosition.y + sizeDelta.y / 2f);
            set => SetOffsets(offsetMin, value);
        }

        public Rect rect
        {
            get
            {
                if (!(parent is RectTransform p)) return new Rect(-Screen.width / 2f, -Screen.height / 2f, Screen.width, Screen.height);
                Vector2 s = p.rect.size;
                float w = sizeDelta.x + s.x * (anchorMax.x - anchorMin.x), h = sizeDelta.y + s.y * (anchorMax.y - anchorMin.y);
                return new Rect(-w / 2f, -h / 2f, w, h);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 p = parent is RectTransform r ? r.rect.size : Vector2.zero, d = sizeDelta;
            if (axis == Axis.Horizontal) d.x = size - p.x * (anchorMax.x - anchorMin.x);
            else d.y = size - p.y * (anchorMax.y - anchorMin.y);
            sizeDelta = d;
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDelta = new Vector2(max.x - min.x, max.y - min.y);
            anchoredPosition = new Vector2((min.x + max.x) / 2f, (min.y + max.y) / 2f);
        }
    }
}
