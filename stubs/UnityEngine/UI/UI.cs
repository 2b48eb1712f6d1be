// Stand-in for Unity UI: data only, nothing is drawn; a test reads the colours and sprites and clicks the buttons.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        readonly List<Action> _calls = new List<Action>();
        public void AddListener(Action call) => _calls.Add(call);
        public void Invoke() { foreach (var c in _calls.ToArray()) c(); }
    }

    public class UnityEvent<T>
    {
        readonly List<Action<T>> _calls = new List<Action<T>>();
        public void AddListener(Action<T> call) => _calls.Add(call);
        public void Invoke(T value) { foreach (var c in _calls.ToArray()) c(value); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Button : Behaviour
    {
        public readonly Events.UnityEvent onClick = new Events.UnityEvent();
    }

    /// <summary>A list that scrolls: its content and how far one wheel step moves it.</summary>
    public class ScrollRect : Behaviour
    {
        public RectTransform content;
        public float scrollSensitivity = 1f;
    }
}

namespace UnityEngine
{
    /// <summary>The root a UI tree is shown on, above the lower sorting orders.</summary>
    public class Canvas : Behaviour
    {
        public int sortingOrder;
    }
}

namespace UnityEngine.UI
{
    /// <summary>Lets the mouse click the canvas it sits on.</summary>
    public class GraphicRaycaster : Behaviour
    {
    }
}
