/*
 * Builds and shows a window of what a list of piece prefabs needs to build. Show adds up each
 * piece's requirements into per-material and per-piece Line totals. It then counts what the local
 * player carries plus what nearby accessible player-placed containers hold, and opens the window
 * with a search box and clickable column headers. The totals, query and sort choice live in static
 * fields shared with Fill, which rebuilds every row whenever the search text or sort changes.
 * Section lays out one titled block and returns the next y, so Fill stacks Materials above Pieces.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace DrabeDex;

// The schematic's materials list: a window of what the pieces need.
internal static class MaterialsList
{
    /// <summary>
    /// Layout sizes in panel units: HeaderY puts the clickable header row just above ListTop, where
    /// the scrolled list begins.
    /// </summary>
    private const float Width = 880f, Height = 820f, RowHeight = 40f, ColumnWidth = 110f,
        HeaderY = 146f, ListTop = 184f;
    private static readonly Color Green = new Color(0.50f, 0.88f, 0.42f);
    private static readonly Color Red = new Color(1.00f, 0.45f, 0.38f);

    /// <summary>
    /// Only one materials window is tracked and each Show replaces it; Fill, NameWidth and ColumnX
    /// read its RowWidth and Content.
    /// </summary>
    private static Windows.Window _window;

    // Containers within this many metres of you count as inventory.
    internal static float ChestRange = 50f;

    /// <summary>
    /// Invariant "N0" always groups thousands with commas whatever the game's culture, e.g. 12345
    /// becomes "12,345".
    /// </summary>
    internal static string Number(int n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>
    /// A prefab listed twice counts twice: pieces show how many of each, and each requirement is
    /// added once per copy.
    /// </summary>
    internal static void Show(string subtitle, List<string> prefabs, Action back = null)
    {
        var materials = new Dictionary<string, Line>();
        var pieces = new Dictionary<string, Line>();
        var stations = new SortedSet<string>();
        float weight = 0f;

        foreach (var prefab in prefabs)
        {
            // An unknown prefab name, or no ZNetScene, gives null and is skipped by the Piece
            // check below.
            var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var piece = go != null ? go.GetComponent<Piece>() : null;
            if (piece == null) continue;    // not a building piece

            Add(pieces, prefab, Localization.instance.Localize(piece.m_name), piece.m_icon, 1);
            if (piece.m_craftingStation != null)
                stations.Add(Localization.instance.Localize(piece.m_craftingStation.m_name));
            if (piece.m_resources != null)
            {
                foreach (var req in piece.m_resources)
                {
                    // Requirements with no item or a non-positive amount add neither a row nor
                    // weight.
                    if (req?.m_resItem == null || req.m_amount <= 0) continue;
                    var data = req.m_resItem.m_itemData;
                    // Materials are keyed by the unlocalized shared name because that is what
                    // CountItems is given below; the localized name is only shown.
                    Add(materials, data.m_shared.m_name, Localization.instance.Localize(data.m_shared.m_name),
                        data.GetIcon(), req.m_amount);
                    // Unit weight times amount, e.g. 10 of an item weighing 2.0 adds 20; the sum
                    // is rounded only in the footer.
                    weight += data.m_shared.m_weight * req.m_amount;
                }
            }
        }

        var player = Player.m_localPlayer;
        var stores = Stores(player);
        // Have is the carried count plus every store's count; with no local player the carried
        // part is 0 and Chests returns an empty list.
        foreach (var pair in materials)
            pair.Value.Have = (player != null ? player.GetInventory().CountItems(pair.Key) : 0)
                + stores.Sum(inv => inv.CountItems(pair.Key));

        _materials = materials.Values.ToList();
        _pieces = pieces.Values.ToList();

        string footer = "Total weight " + Number(Mathf.RoundToInt(weight))
            + (stations.Count > 0 ? "   ·   Needs " + string.Join(", ", stations) : "")
            + $"   ·   Have: inventory + chests within {ChestRange:0} m";
        // If the window did not open, nothing below runs.
        _window = Windows.Open("Build Materials", subtitle, Width, Height, footer, 80f, back, ListTop);
        if (_window == null) return;
        // Reset on every opening so an earlier search does not filter the new lists.
        _query = "";
        var search = Windows.SearchBox(_window.Panel, 24f, 100f, 340f, 38f, "Search material or piece...");
        search.onValueChanged.AddListener(text => { _query = (text ?? "").Trim(); Fill(); });
        _window.Search = search;
        // The summary turns green only when no material is short.
        int shortOf = _materials.Count(l => l.Missing > 0);
        Windows.Place(Windows.Text(_window.Panel,
                _materials.Count == 0 ? "" : shortOf == 0 ? "You have everything"
                    : $"Short of {shortOf} of {_materials.Count} materials",
                20f, shortOf == 0 ? Green : Red, TextAlignmentOptions.Right).rectTransform,
            384f, 104f, 472f, 30f);
        var header = Windows.Rect("Header", _window.Panel);
        Windows.Place(header, 24f, HeaderY, _window.RowWidth, 32f);
        for (int i = 0; i < Titles.Length; i++)
        {
            // The header index doubles as the Column value, so Titles must stay in the enum's
            // order.
            var column = (Column)i;
            var cell = Windows.Rect("Column " + Titles[i], header);
            if (i == 0) Windows.Place(cell, 12f, 0f, NameWidth(), 32f);
            else Windows.Place(cell, ColumnX(i), 0f, ColumnWidth, 32f);
            // A fully transparent Image gives the Button something to hit, so the whole cell is
            // clickable without drawing anything.
            cell.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0f);
            // column is a fresh local each pass, so each listener sorts by its own cell.
            cell.gameObject.AddComponent<Button>().onClick.AddListener(() => SortBy(column));
            var text = Windows.Text(cell, Titles[i], 19f, Windows.Gold,
                i == 0 ? TextAlignmentOptions.Left : TextAlignmentOptions.Right);
            Windows.Stretch(text.rectTransform);
            // Kept so Fill can add the sort arrow and recolour the active title.
            Headers[i] = text;
        }
        Fill();
    }

    // Panel width minus the indent and the three numbers.
    private static float NameWidth()
        => _window.RowWidth - 52f - 3 * ColumnWidth - 16f;

    /// <summary>
    /// Columns count back from the right edge: with RowWidth 800, column 1 starts at 800-330-12=458
    /// and column 3 at 800-110-12=678.
    /// </summary>
    private static float ColumnX(int i) => _window.RowWidth - (4 - i) * ColumnWidth - 12f;

    private static void SortBy(Column column)
    {
        // Clicking the active column flips direction; a new column starts largest first, except
        // Name, which starts A to Z.
        if (_sort == column) _descending = !_descending;
        else { _sort = column; _descending = column != Column.Name; }
        Fill();
    }

    /// <summary>
    /// The first add for a key fixes its name and icon; later adds only raise the amount.
    /// </summary>
    private static void Add(Dictionary<string, Line> lines, string key, string name, Sprite icon, int amount)
    {
        if (!lines.TryGetValue(key, out var line))
        {
            line = new Line { Name = name, Icon = icon };
            lines[key] = line;
        }
        line.Amount += amount;
    }

    private enum Column { Name, Total, Have, Missing }
    /// <summary>
    /// Pieces reuse this type with Have left at 0; only their Amount is shown.
    /// </summary>
    private sealed class Line
    {
        public string Name;
        public Sprite Icon;
        public int Amount;
        public int Have;
        /// <summary>
        /// Clamped at 0 so a surplus never shows negative: need 30, have 45 gives 0.
        /// </summary>
        public int Missing => Mathf.Max(0, Amount - Have);
    }
    private static readonly string[] Titles = { "Material", "Total", "Have", "Missing" };

    private static readonly TextMeshProUGUI[] Headers = new TextMeshProUGUI[Titles.Length];
    /// <summary>
    /// Looked up once by reflection; if not found it stays null and Chests then takes every
    /// in-range placed container.
    /// </summary>
    private static readonly MethodInfo CheckAccess =
        AccessTools.Method(typeof(Container), "CheckAccess", new[] { typeof(long) });
    /// <summary>
    /// Opens sorted by Total, largest first.
    /// </summary>
    private static Column _sort = Column.Total;
    private static bool _descending = true;

    private static List<Line> _materials = new List<Line>();
    private static List<Line> _pieces = new List<Line>();
    private static string _query = "";

    internal static List<Container> Chests(Player player)
    {
        var result = new List<Container>();
        // A zero or negative range turns chest counting off.
        if (player == null || ChestRange <= 0f) return result;
        Vector3 origin = player.transform.position;
        // Distances are compared squared to skip square roots: range 50 gives 2500.
        float max = ChestRange * ChestRange;
        foreach (var container in UnityEngine.Object.FindObjectsByType<Container>(FindObjectsSortMode.None))
        {
            if (container == null || container.GetInventory() == null) continue;
            if ((container.transform.position - origin).sqrMagnitude > max) continue;
            var piece = container.GetComponentInParent<Piece>();
            // Only containers on a player-placed piece count.
            if (piece == null || !piece.IsPlacedByPlayer()) continue;
            // Keys and locks: never count a chest you cannot take from.
            if (CheckAccess == null || (bool)CheckAccess.Invoke(container, new object[] { player.GetPlayerID() }))
                result.Add(container);
        }
        // Nearest first.
        return result.OrderBy(c => (c.transform.position - origin).sqrMagnitude).ToList();
    }

    private static List<Inventory> Stores(Player player)
        => Chests(player).Select(c => c.GetInventory()).ToList();

    /// <summary>
    /// Pieces have no Have or Missing, so those sorts use Amount for them; equal numbers break by
    /// name ascending.
    /// </summary>
    private static IEnumerable<Line> Sorted(IEnumerable<Line> lines, bool material)
    {
        Func<Line, int> value = _sort switch
        {
            Column.Have    => l => material ? l.Have : l.Amount,
            Column.Missing => l => material ? l.Missing : l.Amount,
            _              => l => l.Amount,
        };
        if (_sort == Column.Name)
            return _descending ? lines.OrderByDescending(l => l.Name, StringComparer.OrdinalIgnoreCase)
                               : lines.OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase);
        return _descending ? lines.OrderByDescending(value).ThenBy(l => l.Name)
                           : lines.OrderBy(value).ThenBy(l => l.Name);
    }

    private static void Fill()
    {
        // Guards typing or header clicks when no window is open.
        if (_window == null || _window.Content == null) return;
        for (int i = 0; i < Headers.Length; i++)
        {
            if (Headers[i] == null) continue;
            bool sorted = _sort == (Column)i;
            // Rich text adds a smaller v when descending or ^ when ascending after the active
            // title.
            Headers[i].text = Titles[i] + (sorted ? (_descending ? " <size=70%>v</size>" : " <size=70%>^</size>") : "");
            Headers[i].color = sorted ? Color.white : Windows.Gold;
        }
        // Every old row is destroyed before rebuilding, last child first.
        for (int i = _window.Content.childCount - 1; i >= 0; i--)
            UnityEngine.Object.Destroy(_window.Content.GetChild(i).gameObject);
        // Each Section returns the y below its last row, so Pieces start 12 under Materials and
        // the final y sizes the content through Windows.Done.
        float y = Section(0f, "Materials", true,
            Sorted(_materials.Where(Matches), true).ToList());
        y = Section(y + 12f, "Pieces", false,
            Sorted(_pieces.Where(Matches), false).ToList());
        Windows.Done(_window, y);
    }

    /// <summary>
    /// An empty query matches everything; otherwise a case-insensitive substring of the shown name.
    /// </summary>
    private static bool Matches(Line line)
        => _query.Length == 0 || line.Name.IndexOf(_query, StringComparison.OrdinalIgnoreCase) >= 0;

    private static float Section(float y, string title, bool material, List<Line> lines)
    {
        float w = _window.RowWidth;
        var heading = Windows.Rect("Heading", _window.Content);
        Windows.Place(heading, 0f, y, w, 34f);
        Windows.Place(Windows.Text(heading, title, 22f, Windows.Gold).rectTransform,
            12f, 2f, NameWidth(), 30f);
        // Pieces get only a Count heading, placed over the column where Total sits for materials.
        if (!material)
            Windows.Place(Windows.Text(heading, "Count", 19f, Windows.Gold, TextAlignmentOptions.Right).rectTransform,
                ColumnX(1), 4f, ColumnWidth, 28f);

        var line = Windows.Rect("Line", heading);
        Windows.Place(line, 8f, 33f, w - 16f, 1f);
        line.gameObject.AddComponent<Image>().color = new Color(Windows.Gold.r, Windows.Gold.g, Windows.Gold.b, 0.4f);
        // 36 clears the 34-high heading and its rule drawn at 33.
        y += 36f;

        // An empty section still takes one row, saying whether the search hid everything or there
        // is nothing.
        if (lines.Count == 0)
        {
            var none = Windows.Rect("None", _window.Content);
            Windows.Place(none, 0f, y, w, RowHeight);
            Windows.Place(Windows.Text(none, _query.Length > 0 ? "nothing matches" : "nothing", 19f, Windows.Dim,
                    TextAlignmentOptions.Left).rectTransform,
                52f, 6f, w - 60f, 28f);
            return y + RowHeight;
        }

        for (int i = 0; i < lines.Count; i++)
        {
            var item = lines[i];
            var row = Windows.Rect("Row", _window.Content);
            Windows.Place(row, 0f, y, w, RowHeight);
            // Stripes restart in each section because i counts within it.
            row.gameObject.AddComponent<Image>().color = i % 2 == 0 ? Windows.RowEven : Windows.RowOdd;
            if (item.Icon != null) Windows.Picture(row, item.Icon, 10f, 4f, 32f, 32f);
            Windows.Place(Windows.Text(row, item.Name, 20f, Windows.Body).rectTransform,
                52f, 6f, NameWidth(), 28f);
            Windows.Place(Windows.Text(row, Number(item.Amount), 20f, Windows.Body, TextAlignmentOptions.Right).rectTransform,
                ColumnX(1), 6f, ColumnWidth, 28f);
            if (material)
            {
                // Have is green when it covers the need and red otherwise; Missing then shows a
                // dash instead of 0.
                bool enough = item.Missing == 0;
                Windows.Place(Windows.Text(row, Number(item.Have), 20f, enough ? Green : Red,
                        TextAlignmentOptions.Right).rectTransform,
                    ColumnX(2), 6f, ColumnWidth, 28f);
                Windows.Place(Windows.Text(row, enough ? "-" : Number(item.Missing), 20f,
                        enough ? Windows.Dim : Red, TextAlignmentOptions.Right).rectTransform,
                    ColumnX(3), 6f, ColumnWidth, 28f);
            }
            y += RowHeight;
        }
        return y;
    }
}
