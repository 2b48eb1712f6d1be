// Stand-in for the game's title screen and popup system: what is pushed stays readable for a test.
using System;
using System.Collections.Generic;
using UnityEngine;

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class PopupBase
{
    public string header;
    public string text;
}

public class WarningPopup : PopupBase
{
    public WarningPopup(string header, string text, Action okButtonAction, bool centerText = true)
    {
        this.header = header;
        this.text = text;
    }
}

public class UnifiedPopup : MonoBehaviour
{
    private static UnifiedPopup instance;
    /// <summary>The popups on screen, the newest last.</summary>
    public readonly List<PopupBase> queue = new List<PopupBase>();
    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }
    public static bool IsAvailable() => instance != null;
    public static void Push(PopupBase popup) => instance?.queue.Add(popup);
    public static void Pop() { if (instance != null && instance.queue.Count > 0) instance.queue.RemoveAt(instance.queue.Count - 1); }
}
