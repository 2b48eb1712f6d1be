using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DrabeDex;

// The one in-game window the materials list and the schematic library show: a title and
// subtitle, a list that scrolls, a footer, Back and Close. Opening one replaces the one open.
// Places are given from the top-left corner, y growing downward.
internal static class Windows
{
    internal static readonly Color Gold = new Color(0.94f, 0.77f, 0.42f), Dim = new Color(0.62f, 0.60f, 0.56f),
        Body = new Color(0.92f, 0.90f, 0.86f), RowEven = new Color(1f, 1f, 1f, 0.05f), RowOdd = new Color(0f, 0f, 0f, 0.15f);
    private const float Margin = 24f, FooterHeight = 36f, ScrollBar = 16f;

    internal sealed class Window
    {
        internal RectTransform Panel, Content;
        internal float RowWidth;
        internal TMP_InputField Search { get; set; }
    }

    // The modules that show windows, one entry each (they share the host's GameObject); with none left the window closes.
    private static readonly List<GameObject> Users = new List<GameObject>();
    private static GameObject _root;

    internal static bool IsOpen => _root != null;

    internal static void Use(GameObject user) => Users.Add(user);

    internal static void Release(GameObject user)
    {
        Users.Remove(user);
        if (Users.Count == 0) Close();
    }

    // Patched by every module that uses windows: the postfix only acts while a window is open,
    // so two modules patching it change nothing.
    internal static void Patch(Harmony harmony) =>
        harmony.Patch(AccessTools.Method(typeof(PlayerController), nameof(PlayerController.TakeInput)),
            postfix: new HarmonyMethod(typeof(Windows), nameof(NoInput)));

    // While a window is open, the keys and the mouse work the window, not the player.
    private static void NoInput(ref bool __result)
    {
        if (IsOpen) __result = false;
    }

    internal static void Close()
    {
        if (_root != null) UnityEngine.Object.Destroy(_root);
        _root = null;
    }

    // scrollStep: how far one wheel step moves the list; listTop: where the list starts.
    internal static Window Open(string title, string subtitle, float width, float height, string footer,
        float scrollStep, Action back, float listTop)
    {
        Close();
        if (Users.Count == 0) return null;
        _root = new GameObject("DrabeDex Window", typeof(RectTransform));
        UnityEngine.Object.DontDestroyOnLoad(_root);
        _root.AddComponent<Canvas>().sortingOrder = 100;
        _root.AddComponent<GraphicRaycaster>();
        var panel = Rect("Panel", _root.transform);
        panel.anchorMin = panel.anchorMax = panel.pivot = new Vector2(0.5f, 0.5f);
        panel.sizeDelta = new Vector2(width, height);
        panel.gameObject.AddComponent<Image>().color = new Color(0.12f, 0.10f, 0.08f, 0.96f);
        float inner = width - 2 * Margin;
        Place(Text(panel, title, 32f, Gold).rectTransform, Margin, 18f, inner - 200f, 40f);
        Place(Text(panel, subtitle, 20f, Body).rectTransform, Margin, 60f, inner, 28f);
        Button(panel, "Close", width - Margin - 90f, 18f, 90f, 38f, Close);
        if (back != null) Button(panel, "Back", width - Margin - 190f, 18f, 90f, 38f, back);

        var list = Rect("List", panel);
        Place(list, Margin, listTop, inner, height - listTop - FooterHeight - Margin);
        var content = Rect("Content", list);
        Place(content, 0f, 0f, inner - ScrollBar, 0f);
        var scroll = list.gameObject.AddComponent<ScrollRect>();
        scroll.content = content;
        scroll.scrollSensitivity = scrollStep;
        Place(Text(panel, footer, 17f, Dim).rectTransform, Margin, height - FooterHeight - 8f, inner, FooterHeight);
        return new Window { Panel = panel, Content = content, RowWidth = inner - ScrollBar };
    }

    // The list is as high as its rows, so it scrolls when they do not fit.
    internal static void Done(Window window, float contentHeight) =>
        window.Content.sizeDelta = new Vector2(window.Content.sizeDelta.x, contentHeight);

    internal static RectTransform Rect(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }

    internal static void Place(RectTransform rect, float x, float y, float w, float h)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
        rect.anchoredPosition = new Vector2(x, -y);
        rect.sizeDelta = new Vector2(w, h);
    }

    internal static void Stretch(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.anchoredPosition = rect.sizeDelta = Vector2.zero;
    }

    internal static TextMeshProUGUI Text(Transform parent, string text, float size, Color color,
        TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        var t = Rect("Text", parent).gameObject.AddComponent<TextMeshProUGUI>();
        t.text = text;
        t.fontSize = size;
        t.color = color;
        t.alignment = alignment;
        return t;
    }

    // Without a sprite the place stays an empty dim square.
    internal static Image Picture(RectTransform parent, Sprite sprite, float x, float y, float w, float h)
    {
        var rect = Rect("Picture", parent);
        Place(rect, x, y, w, h);
        var image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.preserveAspect = true;
        if (sprite == null) image.color = RowOdd;
        return image;
    }

    internal static Button Button(RectTransform parent, string label, float x, float y, float w, float h, Action click)
    {
        var rect = Rect("Button " + label, parent);
        Place(rect, x, y, w, h);
        rect.gameObject.AddComponent<Image>().color = new Color(0.30f, 0.24f, 0.16f);
        var button = rect.gameObject.AddComponent<Button>();
        button.onClick.AddListener(() => click());
        Stretch(Text(rect, label, 19f, Gold, TextAlignmentOptions.Center).rectTransform);
        return button;
    }

    internal static TMP_InputField SearchBox(RectTransform parent, float x, float y, float w, float h, string placeholder)
    {
        var rect = Rect("Search", parent);
        Place(rect, x, y, w, h);
        rect.gameObject.AddComponent<Image>().color = RowOdd;
        var field = rect.gameObject.AddComponent<TMP_InputField>();
        field.textComponent = Text(rect, "", 19f, Body);
        field.placeholder = Text(rect, placeholder, 19f, Dim);
        Place(field.textComponent.rectTransform, 10f, 4f, w - 20f, h - 8f);
        Place(field.placeholder.rectTransform, 10f, 4f, w - 20f, h - 8f);
        return field;
    }
}
