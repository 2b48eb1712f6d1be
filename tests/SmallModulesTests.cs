/*
 * Checks six small modules through the plugin host's config entries. Each test builds bare game
 * objects, changes a setting with Set, and then asserts on the game components' fields or on the
 * results of game methods. Make builds objects while they are inactive, so their components wake
 * only after setup has filled their fields. Scene registers inactive templates, and Spawn copies
 * them so the copies wake the same way. Most tests call Start before building anything, but the
 * portal test builds a piece first to show that objects already present are changed too. Turning a
 * module's switch in ModulesSection off is expected to put the game's own values back.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using SolveRa;
using UnityEngine;
using Xunit;
using Filter = NoWeatherDamage.Plugin.Filter;
using Object = UnityEngine.Object;

/// <summary>Station Range, Station Extension Range, Comfort Range, Safe Portals, Spawn-Free Range, No Weather Damage.</summary>
public class SmallModulesTests : GameTest
{
    /// <summary>
    /// Host returned by Start. Set writes through its Config, so each test assigns this before its
    /// first Set call.
    /// </summary>
    TelvoRo.Plugin _host;

    /// <summary>
    /// Writing through BoxedValue lets one helper take float, int, bool and enum entries. The
    /// section and key must match the registered entry exactly, including any unit suffix such as "
    /// (m)".
    /// </summary>
    void Set(string section, string key, object value) => _host.Config[new ConfigDefinition(section, key)].BoxedValue = value;

    /// <summary>An object set up while inactive, so its components wake with their values; prefabs stay inactive.</summary>
    static GameObject Make(string name, Vector3 pos, Action<GameObject> setup, bool active = true)
    {
        var go = new GameObject(name);
        // Deactivating first means Awake runs only at SetActive(active), with the fields already
        // set. With active false the object stays a dormant template.
        go.SetActive(false);
        go.transform.position = pos;
        setup(go);
        go.SetActive(active);
        return go;
    }

    /// <summary>
    /// Puts the templates into a fresh ZNetScene's m_prefabs, so they appear among the scene's
    /// prefabs.
    /// </summary>
    static void Scene(params GameObject[] prefabs) =>
        Make("_NetScene", Vector3.zero, g => g.AddComponent<ZNetScene>().m_prefabs.AddRange(prefabs));

    /// <summary>
    /// Instantiate copies an inactive prefab as inactive, so the copy is activated here to make its
    /// components wake.
    /// </summary>
    static GameObject Spawn(GameObject prefab) { var go = Object.Instantiate(prefab); go.SetActive(true); return go; }

    [Fact]
    public void StationRangeSliderSetsEveryStationsRange()
    {
        _host = Start();
        var prefab = Make("piece_srbench", Vector3.zero, g =>
        {
            var c = g.AddComponent<CraftingStation>();
            (c.m_name, c.m_rangeBuild, c.m_extraRangePerLevel) = ("$piece_srbench", 20f, 4f);
        }, active: false);
        Scene(prefab);
        var station = Spawn(prefab).GetComponent<CraftingStation>();
        // A frame passes between the spawn and the first setting change, so the station is already
        // live when the slider moves.
        Frames.Run();

        // The key is the station's m_name plus the unit. 40 over the prefab's 20 is a factor of 2,
        // and the assertion expects the same factor on the per-level extra, so 4 becomes 8.
        Set("Station Range - Stations", "$piece_srbench (m)", 40f);
        Assert.Equal((40f, 8f), (station.m_rangeBuild, station.m_extraRangePerLevel));
        // With the module switched off, the instance spawned earlier must get back the prefab
        // values 20 and 4.
        Set(FentetorPlugin.ModulesSection, "Station Range", false);
        Assert.Equal((20f, 4f), (station.m_rangeBuild, station.m_extraRangePerLevel));
    }

    [Fact]
    public void ExtensionsTakeTheGeneralOrTheirStationsDistance()
    {
        _host = Start();
        var forge = Make("piece_serforge", Vector3.zero, g => g.AddComponent<CraftingStation>().m_name = "$piece_serforge", active: false);
        var bellows = Make("forge_ext1", Vector3.zero, g => g.AddComponent<StationExtension>().m_craftingStation = forge.GetComponent<CraftingStation>(), active: false);
        Scene(forge, bellows);
        var extension = Spawn(bellows).GetComponent<StationExtension>();
        // With no setting changed, a spawned extension is expected to read 30 m.
        Assert.Equal(30f, extension.m_maxStationDistance);

        // Precedence traced by the next asserts: the general distance 40 applies first. A
        // per-station entry keyed by the station's m_name (12) then overrides it. Disabling the
        // module drops the value to 5.
        Set("Station Extension Range - General", "Connection distance (m)", 40f);
        Assert.Equal(40f, extension.m_maxStationDistance);
        Set("Station Extension Range - Per station", "$piece_serforge (m)", 12f);
        Assert.Equal(12f, extension.m_maxStationDistance);
        Set("Station Extension Range - General", "Enabled", false);
        Assert.Equal(5f, extension.m_maxStationDistance);
    }

    /// <summary>
    /// Only the first row (enabled and allowing) lets OtherExtensionInRange miss a same-named
    /// extension 1 m away inside the 2 m radius. Disallowing, or the module off, reports it as
    /// blocking.
    /// </summary>
    [Theory]
    [InlineData(true, true, false)]
    [InlineData(true, false, true)]
    [InlineData(false, true, true)]
    public void ExtensionsMayStandNextToEachOther(bool enabled, bool allow, bool blocked)
    {
        _host = Start();
        Set("Station Extension Range - General", "Enabled", enabled);
        Set("Station Extension Range - General", "Allow extensions next to each other", allow);
        var a = Make("forge_ext2", Vector3.zero, g => g.AddComponent<StationExtension>());
        Make("forge_ext2", Vector3.right, g => g.AddComponent<StationExtension>());
        Assert.Equal(blocked, a.GetComponent<StationExtension>().OtherExtensionInRange(2f));
    }

    [Fact]
    public void ComfortPiecesCountWithinTheirGroupsRange()
    {
        _host = Start();
        // Places a one-point comfort piece of the given group at x on the X axis, on the chosen
        // layer.
        void Comfort(string name, Piece.ComfortGroup group, float x, int layer = 0) => Make(name, new Vector3(x, 0, 0), g =>
        {
            g.layer = layer;
            var p = g.AddComponent<Piece>();
            (p.m_comfort, p.m_comfortGroup) = (1, group);
        });
        Comfort("fire14", Piece.ComfortGroup.Fire, 14);
        Comfort("fire15", Piece.ComfortGroup.Fire, 15);
        // s_ghostLayer is private in Piece and is read by reflection. A fire on that layer at only
        // 5 m never shows up in either assertion, so pieces on it are left out.
        Comfort("ghostfire", Piece.ComfortGroup.Fire, 5, layer: (int)AccessTools.Field(typeof(Piece), "s_ghostLayer").GetValue(null));
        Comfort("bed9", Piece.ComfortGroup.Bed, 9);
        Comfort("bed12", Piece.ComfortGroup.Bed, 12);
        // The names are sorted so the comparison does not depend on the order
        // GetNearbyComfortPieces returns.
        string Near() => string.Join(",", SE_Rested.GetNearbyComfortPieces(Vector3.zero).Select(p => p.name).Order());

        // At 150 % the fire at 14 m counts and the one at 15 m does not; at 100 % neither does.
        // Beds at 9 m count and beds at 12 m do not, whatever the fire setting.
        Set("Comfort Range - Range", "Fire (%)", 150);
        Assert.Equal("bed9,fire14", Near());
        Set("Comfort Range - Range", "Fire (%)", 100);
        Assert.Equal("bed9", Near());
    }

    [Fact]
    public void PortalsAreNoTargetsAndGetThePrefabsFlagsBackWhenOff()
    {
        // Built before Start, so one instance exists before the plugin runs. Both this instance
        // and the one spawned after Start must lose both target flags.
        var prefab = Make("portal_wood", Vector3.zero, g =>
        {
            var p = g.AddComponent<Piece>();
            (p.m_primaryTarget, p.m_randomTarget) = (true, true);
            g.AddComponent<TeleportWorld>();
        }, active: false);
        Scene(prefab);
        var before = Spawn(prefab).GetComponent<Piece>();
        _host = Start();
        var fresh = Spawn(prefab).GetComponent<Piece>();
        Assert.All(new[] { before, fresh }, p => Assert.False(p.m_primaryTarget || p.m_randomTarget));

        // Switching off must give the prefab's true flags back to both instances, not only to new
        // spawns.
        Set(FentetorPlugin.ModulesSection, "Safe Portals", false);
        Assert.All(new[] { before, fresh }, p => Assert.True(p.m_primaryTarget && p.m_randomTarget));
    }

    [Theory]
    [InlineData(true, "$item_frozenking_drop", true)]
    [InlineData(false, "$item_frozenking_drop", false)]
    [InlineData(true, "$item_dragonegg", false)]
    public void StonePortalsLetOnlySacrificialBloodThrough(bool allowBlood, string blocking, bool teleportable)
    {
        _host = Start();
        Set("Safe Portals - General", "Stone portals allow Sacrificial Blood", allowBlood);
        var inventory = new Inventory();
        // Three items: a plain stone (tier 0), the blocking item under test, and
        // $item_frozenking_drop (both tier 1000). Only tier 0 is marked teleportable.
        foreach (var (name, tier) in new[] { ("$item_stone", 0), (blocking, 1000), ("$item_frozenking_drop", 1000) })
            inventory.GetAllItems().Add(new ItemDrop.ItemData { m_shared = { m_name = name, m_toolTier = tier, m_teleportable = tier == 0 } });
        // allowAllItems true: with the setting on, only the row where the blocking item is
        // $item_frozenking_drop itself passes. Any other high-tier item, or the setting off,
        // blocks.
        Assert.Equal(teleportable, inventory.IsTeleportable(allowAllItems: true));
        // Without allowAllItems, the non-teleportable items block in every row.
        Assert.False(inventory.IsTeleportable(allowAllItems: false));
    }

    [Fact]
    public void PlayerBaseAreasReachFurtherByKind()
    {
        _host = Start();
        // Every area has a 20 m sphere collider and PlayerBase type. kind adds the component that
        // picks its range entry, and placed gives the piece a creator.
        void Area(float x, Action<GameObject> kind, bool placed = true) => Make("area", new Vector3(x, 0, 0), g =>
        {
            kind(g);
            if (placed) g.AddComponent<Piece>().SetCreator(1);
            g.AddComponent<SphereCollider>().radius = 20;
            g.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;
        });
        Area(0, g => g.AddComponent<CraftingStation>());
        Area(1000, g => g.AddComponent<TeleportWorld>());
        // The same station without a creator: the point 30 m from it stays outside.
        Area(2000, g => g.AddComponent<CraftingStation>(), placed: false);
        bool Inside(float x, float y = 0) => EffectArea.IsPointInsideArea(new Vector3(x, y, 0), EffectArea.Type.PlayerBase) != null;

        // The station at the origin reaches 35 m but not 45 m, beyond its 20 m collider. The
        // portal at 1000 still covers a point 30 m aside and 60 m below, but not one 150 m below.
        Assert.True(Inside(10));
        Assert.True(Inside(35));
        Assert.False(Inside(45));
        Assert.True(Inside(1030, -60));
        Assert.False(Inside(1000, -150));
        Assert.False(Inside(2030));
        // Setting the station entry to 1 brings 35 m back outside.
        Set("Spawn-Free Range - Range", "Workbenches and crafting stations", 1f);
        Assert.False(Inside(35));
    }

    /// <summary>
    /// Field ref to the private m_rainWet, so a test can force a piece's wet state.
    /// </summary>
    static readonly AccessTools.FieldRef<WearNTear, bool> RainWet = AccessTools.FieldRefAccess<WearNTear, bool>("m_rainWet");

    /// <summary>
    /// Builds a lone WearNTear at height y, optionally under a Ship. It forces the wet state, makes
    /// ten UpdateWear calls with 10 each, and returns the health fraction left.
    /// </summary>
    static float Weather(string name, float y, bool rain, bool ship = false)
    {
        var piece = Make(name, new Vector3(0, y, 0), g => g.AddComponent<WearNTear>());
        // worldPositionStays true keeps the piece at its own position under the ship.
        if (ship) piece.transform.SetParent(Make("ship", Vector3.zero, g => g.AddComponent<Ship>()).transform, true);
        var wear = piece.GetComponent<WearNTear>();
        RainWet(wear) = rain;
        for (var i = 0; i < 10; i++) wear.UpdateWear(10f);
        return wear.GetHealthPercentage();
    }

    /// <summary>
    /// With Filter.All, a 0 % cap keeps full health and 20 % leaves 0.8. OnlyListed "roof" leaves
    /// wood_wall to full damage (0), while "Floor, roof" spares wood_roof. AllExceptListed "roof"
    /// exposes wood_roof.
    /// </summary>
    [Theory]
    [InlineData("wood_wall", 0, Filter.All, "", 1f)]
    [InlineData("wood_wall", 20, Filter.All, "", 0.8f)]
    [InlineData("wood_wall", 0, Filter.OnlyListed, "roof", 0f)]
    [InlineData("wood_roof", 0, Filter.OnlyListed, "Floor, roof", 1f)]
    [InlineData("wood_roof", 0, Filter.AllExceptListed, "roof", 0f)]
    public void RainSparesThePiecesChosen(string name, int maxDamage, Filter filter, string list, float health)
    {
        _host = Start();
        Set("No Weather Damage - Rain", "Max rain damage (%)", maxDamage);
        Set("No Weather Damage - Rain", "Which pieces", filter);
        Set("No Weather Damage - Rain", "Piece list", list);
        Assert.Equal(health, Weather(name, 0, rain: true), 3);
        // In every row, a piece under a Ship is still worn down to 0.
        Assert.Equal(0f, Weather("karve", 0, rain: true, ship: true));
    }

    /// <summary>
    /// The water object sits at y 30 and rain protection is off, so only water protection can save
    /// the piece. Dry at 28, it survives with protection on and rots with it off. In rain, 31
    /// survives and 33 does not.
    /// </summary>
    [Theory]
    [InlineData(28f, false, true, 1f)]
    [InlineData(28f, false, false, 0f)]
    [InlineData(31f, true, true, 1f)]
    [InlineData(33f, true, true, 0f)]
    public void PiecesAtTheWaterDoNotRot(float y, bool rain, bool protect, float health)
    {
        _host = Start();
        Make("water", new Vector3(0, 30, 0), g => g.AddComponent<WaterVolume>());
        Set("No Weather Damage - Rain", "Protect from rain", false);
        Set("No Weather Damage - Water", "Protect from water", protect);
        Assert.Equal(health, Weather("dock", y, rain));
    }
}
