// Stand-in for UnityEngine.UI and UnityEngine.Events (the engine can't be had here): widgets that keep
// their state and raise their events the way the panel's code expects; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => _listeners.Add(call);

        public void Invoke()
        {
            foreach (var listener in _listeners.ToArray())
            {
                listener();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (var listener in _listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public Color color { get; set; }
        /// <summary>
        /// Null unless a RectTransform was added to the object by hand, whereas in Unity a UI Text
        /// always has one as its transform.
        /// </summary>
        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class InputField : MonoBehaviour
    {
        public enum ContentType
        {
            Standard
        }

        private string _text = "";

        public ContentType contentType { get; set; }
        public Text placeholder { get; set; }
        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();

        /// <summary>Setting a different text raises onValueChanged.</summary>
        public string text
        {
            get => _text;
            set
            {
                string newText = value ?? "";
                if (newText != _text)
                {
                    _text = newText;
                    onValueChanged.Invoke(_text);
                }
            }
        }
    }

    public class Dropdown : MonoBehaviour
    {
        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        private int _value;

        public List<OptionData> options { get; } = new List<OptionData>();
        public UnityEvent<int> onValueChanged { get; } = new UnityEvent<int>();

        /// <summary>Kept within the options; setting a different value raises onValueChanged.</summary>
        public int value
        {
            get => _value;
            set
            {
                int newValue = options.Count == 0 ? 0 : System.Math.Clamp(value, 0, options.Count - 1);
                if (newValue != _value)
                {
                    _value = newValue;
                    onValueChanged.Invoke(_value);
                }
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            _value = 0;
        }

        public void AddOptions(List<OptionData> newOptions) => options.AddRange(newOptions);
    }

    public class Button : MonoBehaviour
    {
        /// <summary>
        /// Only stored: nothing here checks it before onClick is invoked, while Unity's Button
        /// ignores clicks when it is not interactable.
        /// </summary>
        public bool interactable { get; set; } = true;
        public UnityEvent onClick { get; } = new UnityEvent();
    }
}
