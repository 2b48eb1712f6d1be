/*
 * Reads schematic text files from a folder under the BepInEx config path, lists them in a window
 * and hands a chosen one's prefab names to MaterialsList. Each file has key=value header lines and
 * semicolon-separated piece lines. All reads only the headers for the list, and Full rereads one
 * file with its pieces when they are needed. PictureOf caches a sprite made from a same-named PNG,
 * keyed by its write time so a rewritten picture replaces the old one. Open draws one row per
 * schematic and lets the caller add content above the rows and buttons on each.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DrabeDex;

// Saved schematics read from disk. Ultimate Builder's format, so its files open
// here too. A picture beside one shows in the list.
internal static class SchematicLibrary
{
    /// <summary>
    /// Fits the 100-high picture with 8 above and below.
    /// </summary>
    internal const float RowHeight = 116f;

    internal sealed class Schematic
    {
        /// <summary>
        /// Saved starts empty so Open can test its length without a null check.
        /// </summary>
        public string Name, File, Saved = "";
        public int Count;
        public Vector3 Size;
        public float Ground;
        public readonly List<Entry> Pieces = new List<Entry>();
    }

    internal sealed class Entry
    {
        public string Prefab;
        public Vector3 Pos;
        public Quaternion Rot;
    }

    internal static ManualLogSource Log;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    internal static string Folder => Path.Combine(Paths.ConfigPath, "FentetorCreative", "Schematics");

    /// <summary>
    /// With pieces false, reading stops at the first semicolon line and Count comes from the
    /// "pieces" header; with true, every piece line is read and Count becomes the real number of
    /// entries.
    /// </summary>
    internal static Schematic Load(string file, bool pieces)
    {
        var s = new Schematic { File = file, Name = Path.GetFileNameWithoutExtension(file) };
        foreach (var raw in File.ReadLines(file))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            // A line with no semicolon is a header; with no = or = first it is skipped, and
            // unknown keys are ignored.
            if (line.IndexOf(';') < 0)
            {
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim(), val = line.Substring(eq + 1).Trim();
                switch (key)
                {
                    case "name": if (val.Length > 0) s.Name = val; break;
                    case "saved": s.Saved = val; break;
                    // An unparsable count leaves Count at 0.
                    case "pieces": int.TryParse(val, NumberStyles.Integer, Inv, out s.Count); break;
                    case "ground": s.Ground = P(val); break;
                    case "size":
                        // Size needs exactly three single-space-separated numbers; otherwise it
                        // stays zero.
                        var d = val.Split(' ');
                        if (d.Length == 3) s.Size = new Vector3(P(d[0]), P(d[1]), P(d[2]));
                        break;
                }
                continue;
            }
            if (!pieces) break;     // the counts are all the list needs
            var f = line.Split(';');
            // A piece line needs a prefab and at least eight fields: prefab, x y z position, then
            // x y z w rotation; extra fields are ignored.
            if (f.Length < 8 || f[0].Length == 0) continue;
            // An all-zero rotation, which unparsable fields also give, becomes identity; any other
            // is scaled to unit length.
            var r = new Quaternion(P(f[4]), P(f[5]), P(f[6]), P(f[7]));
            s.Pieces.Add(new Entry
            {
                Prefab = f[0],
                Pos = new Vector3(P(f[1]), P(f[2]), P(f[3])),
                Rot = r.x == 0f && r.y == 0f && r.z == 0f && r.w == 0f ? Quaternion.identity : r.normalized,
            });
        }
        if (pieces) s.Count = s.Pieces.Count;
        return s;
    }

    /// <summary>
    /// Invariant culture, so a dot is always the decimal mark; anything unparsable reads as 0.
    /// </summary>
    private static float P(string s)
        => float.TryParse(s, NumberStyles.Float, Inv, out float v) ? v : 0f;

    internal static List<Schematic> All()
    {
        var result = new List<Schematic>();
        if (!Directory.Exists(Folder)) return result;
        // A file that throws is logged and left out; the rest are sorted case-insensitively by
        // name.
        foreach (var file in Directory.GetFiles(Folder, "*.schematic"))
        {
            try { result.Add(Load(file, false)); }
            catch (Exception e) { Log?.LogWarning("Could not read " + file + ": " + e.Message); }
        }
        return result.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Failure is logged in full and told to the player, and null comes back, which callers check.
    /// </summary>
    internal static Schematic Full(Schematic s)
    {
        try { return Load(s.File, true); }
        catch (Exception e)
        {
            Log?.LogError($"Could not read {s.File}: {e}");
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, "Could not read that schematic (see the log)");
            return null;
        }
    }

    private static readonly Dictionary<string, Sprite> Pictures = new Dictionary<string, Sprite>();

    internal static Sprite PictureOf(string file)
    {
        string png = Path.ChangeExtension(file, ".png");
        if (!File.Exists(png)) return null;
        // The write time in ticks is part of the key, so a rewritten PNG misses the cache; a
        // cached sprite Unity has destroyed compares null and is reloaded.
        string key = png + "|" + File.GetLastWriteTimeUtc(png).Ticks;
        if (Pictures.TryGetValue(key, out var sprite) && sprite != null) return sprite;
        // The picture of an earlier write of this file goes, with its texture.
        foreach (string stale in Pictures.Keys.Where(k => k.StartsWith(png + "|", StringComparison.Ordinal)).ToList())
        {
            if (Pictures[stale] != null) { UnityEngine.Object.Destroy(Pictures[stale].texture); UnityEngine.Object.Destroy(Pictures[stale]); }
            Pictures.Remove(stale);
        }
        var tex = new Texture2D(2, 2);
        if (!IconSheet.LoadPng(tex, File.ReadAllBytes(png)))
        {
            // On a failed load the new texture is destroyed and there is no picture.
            UnityEngine.Object.Destroy(tex);
            return null;
        }
        sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        Pictures[key] = sprite;
        return sprite;
    }

    internal static void ShowMaterials(Schematic s, Action back)
    {
        // Any read failure was already reported by Full, so nothing opens.
        var full = Full(s);
        if (full != null) MaterialsList.Show("Schematic " + full.Name + ": " + MaterialsList.Number(full.Pieces.Count)
            + " pieces", full.Pieces.Select(e => e.Prefab).ToList(), back);
    }

    // One row per schematic: picture, name, size. top lays out what goes above
    // the rows and returns where they start.
    internal static void Open(string footer, Func<Windows.Window, float, float> top,
        Action<RectTransform, Schematic, float> buttons)
    {
        // Files are reread on every Open, so newly saved schematics appear.
        var all = All();
        var window = Windows.Open("Schematics",
            all.Count == 0 ? "None saved yet" : all.Count == 1 ? "1 saved" : $"{all.Count} saved",
            900f, 820f, footer, RowHeight, null, 108f);
        if (window == null) return;
        float w = window.RowWidth;
        // With no top callback, rows start at 0.
        float y = top != null ? top(window, w) : 0f;
        if (all.Count == 0)
        {
            var none = Windows.Rect("None", window.Content);
            Windows.Place(none, 0f, y, w, 80f);
            Windows.Place(Windows.Text(none,
                    "No schematics yet: save a building with Ultimate Builder's Save Schematic tool (in its creative world).",
                    19f, Windows.Dim, TextAlignmentOptions.Left).rectTransform,
                16f, 24f, w - 32f, 30f);
            y += 80f;
        }
        for (int i = 0; i < all.Count; i++)
        {
            var s = all[i];
            var row = Windows.Rect("Row", window.Content);
            Windows.Place(row, 0f, y, w, RowHeight);
            row.gameObject.AddComponent<Image>().color = i % 2 == 0 ? Windows.RowEven : Windows.RowOdd;
            // PictureOf returns null when no readable PNG sits beside the file.
            Windows.Picture(row, PictureOf(s.File), 8f, 8f, 100f, 100f);
            Windows.Place(Windows.Text(row, s.Name, 24f, Windows.Gold).rectTransform, 124f, 8f, w - 140f, 32f);
            // x and z give the footprint and y the height, rounded to whole metres.
            string line = $"{MaterialsList.Number(s.Count)} pieces   ·   {s.Size.x:0} x {s.Size.z:0} m, {s.Size.y:0} m high"
                + (s.Saved.Length > 0 ? $"   ·   saved {s.Saved}" : "");
            Windows.Place(Windows.Text(row, line, 18f, Windows.Dim).rectTransform, 124f, 40f, w - 140f, 26f);
            // The caller adds its own controls to each row, given the row, schematic and width.
            buttons?.Invoke(row, s, w);
            y += RowHeight;
        }
        Windows.Done(window, y);
    }
}
