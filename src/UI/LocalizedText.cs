/*
 * Keeps a TMP text showing the translation of its key. It refreshes on enable, on each language
 * change while enabled, and whenever Key is assigned. An empty key leaves the authored text in
 * place.
 */
using Firewall.Core;
using TMPro;
using UnityEngine;

namespace Firewall.UI
{
    /// <summary>
    /// Текст из таблицы языка: ключ вместо фиксированной строки, язык меняется на лету.
    /// </summary>
    [RequireComponent(typeof(TMP_Text))]
    public class LocalizedText : MonoBehaviour
    {
        [SerializeField] private string key;

        public string Key
        {
            get => key;
            set { key = value; Refresh(); }
        }

        private TMP_Text text;

        private void Awake() => text = GetComponent<TMP_Text>();

        private void OnEnable()
        {
            Loc.OnChanged += Refresh;
            Refresh();
        }

        private void OnDisable() => Loc.OnChanged -= Refresh;

        private void Refresh()
        {
            // The Key setter can run before Awake, so the text component is fetched lazily here as
            // well.
            if (text == null) text = GetComponent<TMP_Text>();
            if (text != null && !string.IsNullOrEmpty(key))
                text.text = Loc.T(key);
        }
    }
}
