using Firewall.Core;
using Firewall.Systems;
using TMPro;
using UnityEngine;

namespace Firewall.UI
{
    /// <summary>
    /// Выносной маркер для дальней цели: у края экрана, со стрелкой в её сторону и
    /// расстоянием. Работает и для сундука, и для жаровни — показывается только пока
    /// цель за пределами видимой рамки экрана.
    /// </summary>
    public class OffscreenIndicator : MonoBehaviour
    {
        public enum Mode { Chest, Brazier }

        [SerializeField] private Mode mode;
        [SerializeField] private MapEvents mapEvents;
        [SerializeField] private RectTransform root;
        /// <summary>Поворачивается к цели (спрайт смотрит вправо)</summary>
        [Tooltip("Поворачивается к цели (спрайт смотрит вправо)")]
        [SerializeField] private RectTransform arrow;
        [SerializeField] private TMP_Text distanceText;
        [SerializeField] private float edgeMargin = 80f;

        /// <summary>Цель считается видимой внутри этой рамки (доли экрана)</summary>
        [Tooltip("Цель считается видимой внутри этой рамки (доли экрана)")]
        [SerializeField, Range(0f, 0.2f)] private float visibleInset = 0.04f;

        private Camera cam;
        private RectTransform canvasRt;
        private int lastMeters = -1;
        private bool lastEnglish;

        private void Awake()
        {
            cam = Camera.main;
            var canvas = GetComponentInParent<Canvas>();
            if (canvas != null) canvasRt = canvas.rootCanvas.transform as RectTransform;
            if (root != null) root.gameObject.SetActive(false);
        }

        private Transform Target()
        {
            if (mapEvents == null) return null;
            if (mode == Mode.Chest) return mapEvents.ActiveChest != null ? mapEvents.ActiveChest.transform : null;

            // Жаровня — только при Тьме и только ближайшая. Если игрок уже под защитой
            // жаровни — индикатор молчит.
            var gm = GameManager.Instance;
            if (!mapEvents.DarknessActive || gm == null || gm.Player == null
                || Brazier.AnyCovers(gm.Player.position)) return null;
            var brazier = Brazier.Nearest(gm.Player.position);
            return brazier != null ? brazier.transform : null;
        }

        private void LateUpdate()
        {
            if (root == null || canvasRt == null) return;
            if (cam == null) cam = Camera.main;
            var target = Target();
            var gm = GameManager.Instance;
            bool needShow = target != null && cam != null && gm != null
                && gm.CurrentState != GameState.GameOver
                && gm.CurrentState != GameState.Victory;

            Vector3 vp = Vector3.zero;
            if (needShow)
            {
                // The 0.8 lift aims at a point above the target's pivot, so the visibility test
                // and distance follow that point rather than its base.
                vp = cam.WorldToViewportPoint(target.position + Vector3.up * 0.8f);
                // цель внутри видимой рамки — маркер не нужен
                needShow = !(vp.z > 0f && vp.x > visibleInset && vp.x < 1f - visibleInset
                    && vp.y > visibleInset && vp.y < 1f - visibleInset);
            }
            if (root.gameObject.activeSelf != needShow) root.gameObject.SetActive(needShow);
            if (!needShow) return;

            // Направление на цель в координатах канваса; за спиной — отражаем (маркер
            // у ближнего к цели края).
            Vector2 size = canvasRt.rect.size;
            var dir = new Vector2(vp.x - 0.5f, vp.y - 0.5f);
            // WorldToViewportPoint mirrors x and y for points behind the camera, so flipping the
            // direction puts the marker on the edge nearest the target.
            if (vp.z < 0f) dir = -dir;
            // A target dead centre (or straight behind) gives no direction; pointing up avoids
            // normalizing a zero vector.
            if (dir.sqrMagnitude < 1e-6f) dir = Vector2.up;

            // Маркер ставится на прямоугольную рамку с отступом edgeMargin от краёв канваса
            float hw = size.x * 0.5f - edgeMargin, hh = size.y * 0.5f - edgeMargin;
            // Scaling by canvas size turns viewport fractions into canvas units, so the angle
            // matches the screen aspect. On a 1920x1080 canvas, vp (1, 0.5) gives direction (1,
            // 0).
            var scaled = new Vector2(dir.x * size.x, dir.y * size.y).normalized;
            // k is how far the ray can go before it hits the inset frame: the smaller of the
            // horizontal and vertical limits. The 1e-4 floor stops a division by zero on
            // axis-aligned rays.
            float k = Mathf.Min(hw / Mathf.Max(1e-4f, Mathf.Abs(scaled.x)),
                                hh / Mathf.Max(1e-4f, Mathf.Abs(scaled.y)));
            // The position is relative to the anchor, so root is expected to be anchored at the
            // canvas centre.
            root.anchoredPosition = scaled * k;
            if (arrow != null) arrow.localRotation = Quaternion.Euler(0f, 0f, Mathf.Atan2(scaled.y, scaled.x) * Mathf.Rad2Deg);

            // лёгкий «пульс» — чтобы заметить на фоне боя
            float pulse = 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 6f);
            root.localScale = Vector3.one * pulse;

            if (distanceText != null)
            {
                // Distance is measured on the ground plane, so height differences do not change
                // the shown metres.
                var d = target.position - gm.Player.position; d.y = 0f;
                int meters = Mathf.RoundToInt(d.magnitude);
                // The text is rebuilt only when the rounded value or the language changes, not on
                // every frame.
                if (meters != lastMeters || Loc.IsEnglish != lastEnglish)
                {
                    lastMeters = meters;
                    lastEnglish = Loc.IsEnglish;
                    distanceText.SetText(Loc.IsEnglish ? "{0} m" : "{0} м", meters);
                }
            }
        }
    }
}
