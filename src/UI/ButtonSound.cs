using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Firewall.Systems;

namespace Firewall.UI
{
    /// <summary>
    /// Звук меню: щелчок по кнопке и наведение/выбор элемента.
    /// Повторное наведение чаще, чем раз в 0,08 с, не озвучивается.
    /// </summary>
    [RequireComponent(typeof(Selectable))]
    public class ButtonSound : MonoBehaviour, ISelectHandler, IPointerEnterHandler
    {
        private float lastHover;

        private void Awake()
        {
            // Only a Button gets the click sound; other Selectables play hover sounds only.
            if (TryGetComponent(out Button b))
                b.onClick.AddListener(() => AudioManager.PlayUI(SoundId.UIClick));
        }

        public void OnSelect(BaseEventData _) => Hover();

        public void OnPointerEnter(PointerEventData _) => Hover();

        private void Hover()
        {
            // Unscaled time keeps the 0.08 s throttle working while the game is paused; pointer
            // enter plus select on the same element yields one sound.
            if (Time.unscaledTime - lastHover < 0.08f)
            {
                return;
            }
            lastHover = Time.unscaledTime;
            AudioManager.PlayUI(SoundId.UIHover);
        }
    }
}
