using UnityEngine;
using UnityEngine.UI;

namespace Firewall.UI
{
    /// <summary>
    /// Подстраивает масштаб холста под экран и вписывает выбранные контейнеры
    /// в безопасную зону; пересчёт идёт при смене размера окна или safe area.
    ///
    /// Экран шире эталона масштабируется по высоте, чтобы HUD целиком входил в кадр;
    /// узкий или высокий экран — по ширине.
    ///
    /// Компонент работает и в Edit-режиме (<see cref="ExecuteAlways"/>).
    /// </summary>
    [RequireComponent(typeof(CanvasScaler))]
    [ExecuteAlways]
    public class AdaptiveCanvas : MonoBehaviour
    {
        [SerializeField] private Vector2 referenceResolution = new Vector2(1920f, 1080f);

        /// <summary>Контейнеры, которые растягиваются по безопасной зоне экрана.</summary>
        [Tooltip("Контейнеры, которые нужно вписать в безопасную зону экрана")]
        [SerializeField] private RectTransform[] safeAreaRoots = System.Array.Empty<RectTransform>();

        private CanvasScaler scaler;
        private int lastW, lastH;
        private Rect lastSafe;

        private void OnEnable()
        {
            scaler = GetComponent<CanvasScaler>();
            // -1 can never match a real size, so the first Apply after enabling always
            // recalculates.
            lastW = lastH = -1;
            Apply();
        }

        /// <summary>
        /// Polled each frame because resizes and safe-area changes arrive without an event here;
        /// the early return keeps this cheap.
        /// </summary>
        private void Update() => Apply();

        private void Apply()
        {
            int w = Screen.width, h = Screen.height;
            Rect safe = Screen.safeArea;

            // Пересчёт только при изменении размера экрана или safe area.
            if (w == lastW && h == lastH && safe == lastSafe) return;

            lastW = w;
            lastH = h;
            lastSafe = safe;
            // Sizes are stored before this check so a zero-size frame is not retried every frame;
            // the divisions below need positive sizes.
            if (w <= 0 || h <= 0) return;

            if (scaler == null) scaler = GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = referenceResolution;
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;

            float aspect = w / (float)h;
            float refAspect = referenceResolution.x / referenceResolution.y;
            // 2560×1080 (2.37 vs 1.78) matches height; 1080×1920 matches width, so the reference
            // layout always fits inside the screen.
            scaler.matchWidthOrHeight = aspect >= refAspect ? 1f : 0f;

            // Якоря контейнеров — доли safe area от размера экрана.
            foreach (RectTransform rt in safeAreaRoots)
            {
                if (rt == null) continue;
                // A safe area from x 88 on a 2400-wide screen gives anchorMin.x ≈ 0.037.
                rt.anchorMin = new Vector2(safe.xMin / w, safe.yMin / h);
                rt.anchorMax = new Vector2(safe.xMax / w, safe.yMax / h);
                rt.offsetMin = Vector2.zero;
                // Zero offsets make the container sit exactly on the anchors, with no leftover
                // margin.
                rt.offsetMax = Vector2.zero;
            }
        }
    }
}
