// Stand-in for TextMeshPro: data only, nothing is drawn; a test reads the texts and types into the input fields.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 513, Center = 514, Right = 516 }

    public class TextMeshProUGUI : Graphic
    {
        public string text;
        public float fontSize;
        public TextAlignmentOptions alignment;
    }

    public class TMP_InputField : Behaviour
    {
        string _text = "";
        public TextMeshProUGUI textComponent, placeholder;
        public readonly UnityEvent<string> onValueChanged = new UnityEvent<string>();
        /// <summary>Setting the text, as typing does, tells the listeners.</summary>
        public string text { get => _text; set { if (_text == value) return; _text = value ?? ""; onValueChanged.Invoke(_text); } }
    }
}
