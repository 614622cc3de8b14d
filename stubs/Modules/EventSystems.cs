// Stand-in for the Unity engine: EventSystem with selection, arrow-key navigation and Enter to click. Not the engine.
using System.Collections.Generic;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public interface IEventSystemHandler
    {
    }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }

    public interface IPointerExitHandler : IEventSystemHandler
    {
        void OnPointerExit(PointerEventData eventData);
    }

    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    public class BaseEventData
    {
        /// <summary>
        /// The argument is dropped here; Unity's BaseEventData keeps the event system and reads
        /// selectedObject from it.
        /// </summary>
        public BaseEventData(EventSystem eventSystem)
        {
        }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem)
        {
        }
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }

        private GameObject currentSelectedGameObject;

        /// <summary>Selects the object and calls ISelectHandler.OnSelect on its components.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == currentSelectedGameObject) return;
            // Unlike Unity, the previously selected object gets no OnDeselect call; only the new
            // one is told.
            currentSelectedGameObject = selected;
            if (selected == null) return;
            foreach (ISelectHandler h in selected.GetComponents<ISelectHandler>()) h.OnSelect(new BaseEventData(this));
        }

        private void OnEnable() => current = this;

        private void OnDisable()
        {
            if (current == this) current = null;
        }

        /// <summary>Up/Left select the previous, Down/Right the next usable Selectable (creation order); Enter
        /// clicks the selected Button.</summary>
        private void Update()
        {
            Keyboard kb = Keyboard.current;
            GameObject sel = currentSelectedGameObject;
            if (sel == null || !sel.activeInHierarchy) return;
            int step = kb.upArrowKey.wasPressedThisFrame || kb.leftArrowKey.wasPressedThisFrame ? -1
                : kb.downArrowKey.wasPressedThisFrame || kb.rightArrowKey.wasPressedThisFrame ? 1 : 0;
            if (step != 0)
            {
                // Order is creation order in Engine.AllObjects, not the direction-based navigation
                // Unity uses between Selectables.
                var usable = new List<Selectable>();
                foreach (GameObject go in Engine.AllObjects)
                    if (go.activeInHierarchy)
                        foreach (Selectable s in go.GetComponents<Selectable>())
                            if (s.enabled && s.IsInteractable()) usable.Add(s);
                int i = usable.FindIndex(s => s.gameObject == sel);
                if (i >= 0 && i + step >= 0 && i + step < usable.Count) SetSelectedGameObject(usable[i + step].gameObject);
            }
            else if (kb.enterKey.wasPressedThisFrame)
            {
                Button b = sel.GetComponent<Button>();
                if (b != null && b.isActiveAndEnabled && b.IsInteractable()) b.onClick.Invoke();
            }
        }
    }
}
