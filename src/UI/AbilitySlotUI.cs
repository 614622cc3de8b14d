using UnityEngine;
using UnityEngine.EventSystems;

namespace Firewall.UI
{
    /// <summary>
    /// Вкладка способности в панели ввода заклинаний: при наведении всплывает
    /// окошко с полным описанием способности, её характеристиками и текущим состоянием.
    /// Способность берётся из слота экипировки, так что вкладка остаётся
    /// правильной и после смены экипировки.
    /// </summary>
    public class AbilitySlotUI : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Slot number handed to the shared tooltip; Hide only closes it while this same number is
        /// the one shown.
        /// </summary>
        [SerializeField] private int index;
        [SerializeField] private AbilityTooltip tooltip;
        [SerializeField] private RectTransform hoverGlow;

        private bool hovered;
        /// <summary>
        /// Hover progress 0..1, driven by unscaled time so the tab still animates while the game is
        /// paused.
        /// </summary>
        private float k;

        public void OnPointerEnter(PointerEventData eventData)
        {
            hovered = true;
            if (tooltip != null) tooltip.Show(index, (RectTransform)transform);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            hovered = false;
            if (tooltip != null) tooltip.Hide(index);
        }

        private void OnDisable()
        {
            // Если вкладку спрятали, пока на ней был указатель, окошко должно закрыться
            // вместе с ней, иначе оно так и осталось бы висеть на экране.
            if (hovered && tooltip != null) tooltip.Hide(index);
            hovered = false;
            // Reset here so a re-enabled tab starts at rest instead of resuming a half-grown
            // scale.
            k = 0f;
            transform.localScale = Vector3.one;
        }

        private void Update()
        {
            // At 8 per second a full grow or shrink takes 1/8 s.
            k = Mathf.MoveTowards(k, hovered ? 1f : 0f, Time.unscaledDeltaTime * 8f);
            // Smoothstep: k = 0.5 gives 0.5, k = 0.25 gives about 0.16, so the motion eases in and
            // out.
            float s = k * k * (3f - 2f * k);
            // At most 6% larger: s = 1 gives scale 1.06.
            transform.localScale = Vector3.one * (1f + 0.06f * s);
            if (hoverGlow != null)
                hoverGlow.localScale = Vector3.one * Mathf.Lerp(0.85f, 1f, s);
            if (hoverGlow != null && hoverGlow.TryGetComponent(out CanvasGroup glowGroup)) glowGroup.alpha = s;
        }
    }
}
