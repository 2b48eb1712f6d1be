/*
 * Detaches the game camera from the local player and lets it fly within a leash of the nearest
 * crafting station, so building and picking up work from where the camera is. Update turns flight
 * on and off from a key or gamepad chord: TryStart saves the player's place distance and sets the
 * shared Active flag, and Stop restores the distance and clears the flag. While Active, the
 * Harmony patches take over the camera update and leash it each frame, block the character's
 * input, treat stations near the camera as being in range, drop removed materials at the player's
 * feet, and hover and auto pick up from the camera. Static fields hold all shared state: Active,
 * the flying player, the free-build flag and the range factor, refreshed twice a second.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using SolveRa;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BuildCamera;

// Flight. A camera leashed to the nearest crafting station, to look at what is being built. With a
// building tool (hammer, hoe, cultivator) in hand at a workbench, the camera leaves your character,
// which stands still while it flies, and building works where the camera is: a station counts while
// the camera is within range of it. Materials from pieces you remove drop at your feet. Dying,
// teleporting, putting the tool away, being busy or being hit puts the camera back.
[BepInPlugin(Guid, Name, Version)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency(FentetorModule.CoreGuid)]
[BepInDependency(AtzeGuid, BepInDependency.DependencyFlags.SoftDependency)]
public class Plugin : FentetorModule
{
    public const string Guid = "fentetor.valheim.buildcamera";
    public const string Name = "Fentetor's Build Camera";
    public const string Version = "1.0.0";

    /// <summary>
    /// The other build camera mod this plugin replaces: a soft dependency, switched off in Start,
    /// whose config file is imported once in Awake.
    /// </summary>
    private const string AtzeGuid = "AtzesBuildCamMod";
    private const string AtzeConfig = "Atze's Build Camera.cfg";

    /// <summary>
    /// Field references to private game fields, read and written directly each frame. RightItem
    /// tells whether the held item is a build tool, and the two hover fields are overwritten in
    /// HoverFromCamera.
    /// </summary>
    private static readonly AccessTools.FieldRef<Humanoid, ItemDrop.ItemData> RightItem =
        AccessTools.FieldRefAccess<Humanoid, ItemDrop.ItemData>("m_rightItem");
    private static readonly AccessTools.FieldRef<Player, GameObject> Hovering =
        AccessTools.FieldRefAccess<Player, GameObject>("m_hovering");
    private static readonly AccessTools.FieldRef<Player, Character> HoveringCreature =
        AccessTools.FieldRefAccess<Player, Character>("m_hoveringCreature");
    private static readonly AccessTools.FieldRef<Player, int> InteractMask =
        AccessTools.FieldRefAccess<Player, int>("m_interactMask");
    /// <summary>
    /// Plain FieldInfo lookups; a missing field gives null, which the readers check before use. The
    /// first two are read as static fields, and the listener is read from the camera instance.
    /// </summary>
    private static readonly FieldInfo AutoPickupOn = AccessTools.Field(typeof(Player), "m_enableAutoPickup");
    private static readonly FieldInfo AllStations = AccessTools.Field(typeof(CraftingStation), "m_allStations");
    private static readonly FieldInfo Listener = AccessTools.Field(typeof(GameCamera), "m_listner");

    private static ConfigEntry<KeyboardShortcut> _key, _lightKey;
    private static ConfigEntry<float> _speed, _range, _depth, _lightAngle, _lightDistance, _lightBrightness,
        _mistRange, _pickDistance, _autoRadius;
    private static ConfigEntry<bool> _toFeet, _light, _mist, _pickUp, _autoPickup;
    /// <summary>
    /// The light switch survives rebuilds of the gadget but is set back to on at each start.
    /// </summary>
    private static bool _lampOn = true;
    /// <summary>
    /// Multiplier on the camera range from the magic build-distance effect; 1 means no effect.
    /// </summary>
    private static float _factor = 1f;

    // Epic Loot's effects, found by reflection: a piece of armour with the right magic effect
    // makes the build distance longer (by a percentage) and lets you build anywhere without a
    // workbench.
    private static MethodInfo _elValue, _elHas;
    /// <summary>
    /// Set on the first lookup, so the reflection search for the magic-effect methods runs at most
    /// once, even if it finds nothing.
    /// </summary>
    private static bool _elChecked;

    private static ManualLogSource _log;
    /// <summary>
    /// True only between Start, where the patches are applied, and OnDestroy, so Update does
    /// nothing before the patches exist.
    /// </summary>
    private static bool _running;
    /// <summary>
    /// The single flag every patch checks: when false, each patch leaves the game's behaviour
    /// untouched.
    /// </summary>
    internal static bool Active;
    private static Player _player;
    /// <summary>
    /// The player's place distance before flight, written back by Stop.
    /// </summary>
    private static float _savedReach;
    /// <summary>
    /// Camera look angles in degrees, accumulated by Fly; pitch is kept within -89 to 89.
    /// </summary>
    private static float _yaw, _pitch;
    private static GameObject _gadget;
    private static Light _lamp;
    /// <summary>
    /// True only while RemovePiece runs with flight on and materials set to drop at the feet.
    /// </summary>
    private static bool _removing;
    /// <summary>
    /// True only during FreeBuild's probe, so StationNearCamera cannot add a camera station to that
    /// answer.
    /// </summary>
    private static bool _probing;
    /// <summary>
    /// Times before which auto pickup (0.25 s) and Refresh (0.5 s) are skipped.
    /// </summary>
    private static float _nextPickup, _nextCheck;
    /// <summary>
    /// Whether building needs no station, which makes the player an anchor for the leash.
    /// </summary>
    private static bool _free;
    /// <summary>
    /// Reused buffer for auto pickup: one pass sees at most 64 colliders, and any beyond that wait
    /// for a later pass.
    /// </summary>
    private static readonly Collider[] Found = new Collider[64];

    private void Awake()
    {
        _log = Logger;
        _key = Config.Bind("General", "Camera key", new KeyboardShortcut(KeyCode.H),
            "With a building tool in hand (hammer, hoe, cultivator) at a workbench: the camera leaves your " +
            "character and flies (WASD, Space up, Ctrl down, Shift faster). Press again to come back. " +
            "On a gamepad: LB + LT.");
        _speed = Config.Bind("General", "Speed", 1.5f,
            new ConfigDescription("How fast the camera flies (times your walking speed; with Shift times your running speed).",
                new AcceptableValueRange<float>(0.1f, 5f)));
        _range = Config.Bind("General", "Camera range (m)", 100f,
            new ConfigDescription(
                "How far the camera may fly from the nearest crafting station (or from you, where building " +
                "needs no workbench). A station counts as near for building while the camera is this close to " +
                "it. Epic Loot's build distance enchantment makes it bigger by the same percentage.",
                new AcceptableValueRange<float>(10f, 300f)));
        _depth = Config.Bind("General", "Depth below ground (m)", 2f,
            new ConfigDescription("How far the camera may go under the ground (negative: it stays that high above it).",
                new AcceptableValueRange<float>(-5f, 5f)));
        _toFeet = Config.Bind("General", "Materials to your feet", true,
            "Pieces you remove with the camera drop their materials at your feet instead of where they stood.");
        _light = Config.Bind("Light", "Light", true, "A spotlight on the camera while it flies.");
        _lightKey = Config.Bind("Light", "Light key", new KeyboardShortcut(KeyCode.L),
            "Switches the light on and off while flying.");
        _lightAngle = Config.Bind("Light", "Light angle", 90f,
            new ConfigDescription("How wide the light shines, in degrees.", new AcceptableValueRange<float>(15f, 135f)));
        _lightDistance = Config.Bind("Light", "Light distance (m)", 40f,
            new ConfigDescription("How far the light reaches.", new AcceptableValueRange<float>(5f, 150f)));
        _lightBrightness = Config.Bind("Light", "Light brightness", 2f,
            new ConfigDescription("How bright the light is.", new AcceptableValueRange<float>(0.1f, 5f)));
        _mist = Config.Bind("Mist", "Clear mist", true, "Clears the Mistlands mist around the camera while it flies.");
        _mistRange = Config.Bind("Mist", "Mist clearing range (m)", 100f,
            new ConfigDescription("How far around the camera the mist clears.", new AcceptableValueRange<float>(5f, 150f)));
        _pickUp = Config.Bind("Pick up", "Pick up near the camera", true,
            "Use (E) picks up items and plants you aim at near the camera, not only near you.");
        _pickDistance = Config.Bind("Pick up", "Pick up distance (m)", 10f,
            new ConfigDescription("How far from the camera you can pick things up.", new AcceptableValueRange<float>(1f, 25f)));
        _autoPickup = Config.Bind("Pick up", "Auto pickup around the camera", true,
            "Items lying near the camera are picked up by themselves (when your own auto pickup is on).");
        _autoRadius = Config.Bind("Pick up", "Auto pickup radius (m)", 5f,
            new ConfigDescription("How close to the camera items are picked up by themselves.", new AcceptableValueRange<float>(1f, 10f)));
        // Changing either option rebuilds the gadget at once; while not flying, Gadget(false) only
        // removes it.
        _light.SettingChanged += (_, __) => Gadget(Active);
        _mist.SettingChanged += (_, __) => Gadget(Active);
        var atzeConfig = Path.Combine(Paths.ConfigPath, AtzeConfig);
        // Runs only when the other mod's config file exists and the FirstTime check for this
        // import passes.
        if (File.Exists(atzeConfig) && FirstTime("from atzes build camera")) FromAtze(atzeConfig);
    }

    private void Start()
    {
        SwitchOffReplaced(AtzeGuid, "Atze's Build Camera");
        // Patches are applied before _running is set, so Update never toggles flight without them.
        PatchModule(typeof(Plugin));
        _running = true;
    }

    private void OnDestroy()
    {
        // Passing null ends flight without a message and restores the place distance before the
        // plugin goes away.
        Stop(null);
        _running = false;
    }

    // The values in its config file are read into the matching settings, once.
    private void FromAtze(string path)
    {
        // Any exception is caught below, and values already copied before it stay set.
        try
        {
            var values = new Dictionary<string, string>();
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                // A line in brackets starts a section and ends that line's processing.
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                if (line.Length == 0 || line.StartsWith("#")) continue;
                int eq = line.IndexOf('=');
                // Keys are "section/name" split at the first '=': under [Camera],
                // "Camera_Speed_Multiplier = 2" gives "Camera/Camera_Speed_Multiplier" with value
                // "2". A line starting with '=' is skipped, and a repeated key keeps its last
                // value.
                if (eq > 0) values[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
            string Get(string key) => values.TryGetValue(key, out var v) ? v : null;
            void Num(ConfigEntry<float> entry, string key)
            {
                // Invariant culture so "1.5" parses the same under any locale; a missing or
                // unparsable value leaves the setting as it was, and BepInEx clamps the new value
                // to the entry's acceptable range.
                if (float.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) entry.Value = v;
            }
            void Flag(ConfigEntry<bool> entry, string key)
            {
                if (bool.TryParse(Get(key), out bool v)) entry.Value = v;
            }
            var hotkey = Get("Hotkeys/Switch_Build_Camera");
            if (!string.IsNullOrEmpty(hotkey))
            {
                var shortcut = KeyboardShortcut.Deserialize(hotkey);
                // A shortcut without a main key is not taken over.
                if (shortcut.MainKey != KeyCode.None) _key.Value = shortcut;
            }
            Num(_speed, "Camera/Camera_Speed_Multiplier");
            Num(_depth, "Camera/Camera_Ground_Dive_Limiter");
            // Range is taken only when both numbers parse: a build range of 20 times a multiplier
            // of 5 gives 100 m, then clamped to 10 to 300.
            if (float.TryParse(Get("General/Build_Range_Workbench"), NumberStyles.Float, CultureInfo.InvariantCulture, out float reach)
                && float.TryParse(Get("Camera/Camera_Range_Multiplier"), NumberStyles.Float, CultureInfo.InvariantCulture, out float stretch))
                _range.Value = reach * stretch;
            Flag(_toFeet, "General/Drop_Resources_Near_Player");
            Flag(_light, "BuildLight/Switch_Build_Light");
            Num(_lightAngle, "BuildLight/FOV_Build_Light");
            Num(_lightDistance, "BuildLight/Distance_Build_Light");
            Num(_lightBrightness, "BuildLight/Intensity_Build_Light");
            Flag(_mist, "BuildDemist/Switch_Build_Demist");
            Num(_mistRange, "BuildDemist/Range_Build_Demist");
            Flag(_pickUp, "PickUp/Switch_Interactibility_PickUp");
            Num(_pickDistance, "PickUp/Distance_To_PickUp");
            Flag(_autoPickup, "PickUp/Switch_Auto_PickUp");
            Num(_autoRadius, "PickUp/Range_Auto_PickUp");
            Logger.LogInfo($"Copied the settings of Atze's Build Camera " +
                $"(key {_key.Value}, range {_range.Value} m).");
        }
        catch (Exception e) { Logger.LogWarning($"Could not read Atze's Build Camera settings: {e.Message}"); }
    }

    private void Update()
    {
        if (!_running) return;
        var player = Player.m_localPlayer;
        if (Active)
        {
            // Checked before any key handling; returning after Stop keeps the same frame from
            // starting flight again.
            var why = WhyStop(player);
            if (why != null) { Stop(why); return; }
            // The light key works only while the light option is on.
            if (!Typing() && _lightKey.Value.IsDown() && _light.Value)
            {
                _lampOn = !_lampOn;
                if (_lamp != null) _lamp.enabled = _lampOn;
            }
            // Throttles itself, so calling it every frame is cheap.
            AutoPickup(player);
        }
        // No toggling while typing or while a menu, console, inventory or map is open.
        if (player == null || Typing() || Menu.IsVisible() || Console.IsVisible() || InventoryGui.IsVisible() || Minimap.IsOpen())
            return;
        // Either bumper or trigger may be pressed first: the chord fires on the frame the second
        // is pressed while the first is held.
        bool pad = ZInput.IsGamepadActive() && (
            (ZInput.GetButtonDown("JoyLBumper") && ZInput.GetButton("JoyLTrigger")) ||
            (ZInput.GetButtonDown("JoyLTrigger") && ZInput.GetButton("JoyLBumper")));
        if (!_key.Value.IsDown() && !pad) return;
        if (Active) Stop("$hud_off");
        else TryStart(player);
    }

    internal static bool TryStart(Player player)
    {
        if (player == null || GameCamera.instance == null || Active) return false;
        if (!HoldsBuildTool(player) || Busy(player)) return false;
        // Forced refresh, so free build and the range factor are current rather than up to half a
        // second old.
        Refresh(player, true);
        // The start check uses horizontal distance from the player, as the game's stations do.
        if (!_free && !AtStation(player.transform.position))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_missingstation");
            return false;
        }
        _player = player;
        _savedReach = player.m_maxPlaceDistance;
        // Raised to at least 1000 so pieces can be placed where the far-away camera aims; Stop
        // puts back the saved value.
        player.m_maxPlaceDistance = Mathf.Max(_savedReach, 1000f);
        var euler = GameCamera.instance.transform.rotation.eulerAngles;
        // eulerAngles gives x in 0 to 360; 350 becomes -10 so it fits the ±89 clamp used in Fly.
        _pitch = euler.x > 180f ? euler.x - 360f : euler.x;
        _yaw = euler.y;
        Active = true;
        _lampOn = true;
        Gadget(true);
        player.Message(MessageHud.MessageType.TopLeft, "Build camera on");
        _log?.LogInfo($"Build camera on at {GameCamera.instance.transform.position:F1}" +
            (_free ? " (free build)" : ""));
        return true;
    }

    // Back to the body, whatever the reason — and back to what they were.
    internal static void Stop(string why)
    {
        // Active is cleared first, so a second call does nothing and every patch falls back at
        // once.
        if (!Active) return;
        Active = false;
        if (_player != null) _player.m_maxPlaceDistance = _savedReach;
        _player = null;
        Gadget(false);
        // An empty or null reason ends flight silently; "$hud_off" marks an ordinary key press and
        // shows no reason.
        if (string.IsNullOrEmpty(why)) return;
        var player = Player.m_localPlayer;
        if (player != null)
            player.Message(MessageHud.MessageType.TopLeft, why == "$hud_off" ? "Build camera off" : "Build camera off: " + why);
        _log?.LogInfo("Build camera off" + (why == "$hud_off" ? "" : ": " + why));
    }

    private static string WhyStop(Player player)
    {
        // An empty string (no player, or a different one) stops flight silently; null means flight
        // goes on.
        if (player == null || player != _player) return "";
        if (player.IsDead()) return "you died";
        if (player.IsTeleporting()) return "teleporting";
        if (!HoldsBuildTool(player)) return "no building tool in hand";
        if (Busy(player)) return "busy";
        return null;
    }

    private static bool Busy(Player player)
    {
        return player.IsDead() || player.IsTeleporting() || player.IsSleeping() || player.InCutscene() ||
               player.IsAttached();
    }

    private static bool HoldsBuildTool(Player player)
    {
        var right = RightItem(player);
        // Any held item that has a build piece table counts as a building tool.
        return right != null && right.m_shared.m_buildPieces != null;
    }

    private static bool Typing()
    {
        if (Chat.instance != null && Chat.instance.HasFocus()) return true;
        if (Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput()) return true;
        // The build menu's search field counts as typing too, so keys typed there do not toggle
        // anything.
        return Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused;
    }

    private static void Gadget(bool on)
    {
        // Always destroys the old gadget first, so each call rebuilds from the current settings;
        // with both light and mist off, nothing is made.
        if (_gadget != null) Destroy(_gadget);
        _gadget = null;
        _lamp = null;
        if (!on || GameCamera.instance == null || (!_light.Value && !_mist.Value)) return;
        _gadget = new GameObject("FentetorBuildCamera");
        // Parented to the camera without keeping world position, so it sits at the camera and
        // turns with it.
        _gadget.transform.SetParent(GameCamera.instance.transform, false);
        if (_light.Value)
        {
            _lamp = _gadget.AddComponent<Light>();
            _lamp.type = LightType.Spot;
            _lamp.spotAngle = _lightAngle.Value;
            _lamp.range = _lightDistance.Value;
            _lamp.intensity = _lightBrightness.Value;
            _lamp.enabled = _lampOn;
        }
        if (_mist.Value)
        {
            var demist = new GameObject("FentetorBuildCameraDemister");
            // Kept inactive until the force field is set up, so the Demister component starts with
            // its field already configured.
            demist.SetActive(false);
            demist.transform.SetParent(_gadget.transform, false);
            demist.transform.localPosition = new Vector3(0f, 0f, 1.5f);
            var field = demist.AddComponent<ParticleSystemForceField>();
            field.shape = ParticleSystemForceFieldShape.Sphere;
            field.startRange = _mistRange.Value;
            // The field fades out over 5 m past the clearing range.
            field.endRange = _mistRange.Value + 5f;
            field.gravityFocus = 0.5f;
            demist.AddComponent<Demister>();
            demist.SetActive(true);
        }
    }

    /// <summary>
    /// Null if the game's station list cannot be read; callers treat that as no stations.
    /// </summary>
    private static List<CraftingStation> Stations() => AllStations?.GetValue(null) as List<CraftingStation>;

    /// <summary>
    /// Horizontal distance only: a difference of (3, 50, 4) gives 5.
    /// </summary>
    private static float Flat(Vector3 v) => new Vector2(v.x, v.z).magnitude;

    // Build stations count the pieces within their range of THEMSELVES — so is this point near one.
    private static bool AtStation(Vector3 pos)
    {
        // Strict comparison: a station exactly at its build range does not count, and destroyed
        // entries are skipped.
        var stations = Stations();
        if (stations == null) return false;
        foreach (var station in stations)
            if (station != null && Flat(station.transform.position - pos) < station.GetStationBuildRange())
                return true;
        return false;
    }

    // Epic Loot and the game's checks, a couple of times a second.
    private static void Refresh(Player player, bool now = false)
    {
        // At most every 0.5 s unless forced; both results are used by Range, Leash and
        // StationNearCamera between refreshes.
        if (!now && Time.time < _nextCheck) return;
        _nextCheck = Time.time + 0.5f;
        _free = FreeBuild(player);
        // The effect value is scaled by 0.01, so 20 gives 0.2 and a factor of 1.2, making a 100 m
        // range 120 m; negative values count as 0.
        _factor = 1f + Mathf.Max(0f, EpicLootValue(player, "ModifyBuildDistance", 0.01f));
    }

    // The camera's area is this long a leash: building near it is building at the camera.
    internal static float Range(Player player) => _range.Value * _factor;

    // Building works anywhere: the no-cost cheat, the world's no-workbench setting, Epic Loot's free
    // build, or anything else that lets the game find a station without one.
    private static bool FreeBuild(Player player)
    {
        // Checked from cheapest to dearest, stopping at the first way building is free.
        if (player.NoCostCheat()) return true;
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench)) return true;
        if (EpicLootHas(player, "FreeBuild")) return true;
        try
        {
            _probing = true;
            // No station has this probe name, so a non-null answer means something other than a
            // real station supplied one; _probing stops this plugin's own postfix from answering.
            return CraftingStation.HaveBuildStationInRange("fentetor_buildcamera_probe", player.transform.position) != null;
        }
        finally
        {
            // Reset even if the check throws, so later station checks are answered again.
            _probing = false;
        }
    }

    // ============================== Epic Loot ==============================

    private static void FindEpicLoot()
    {
        // Methods are matched by name, parameter count and the types of the first two parameters,
        // among public static methods only.
        if (_elChecked) return;
        _elChecked = true;
        var ext = AccessTools.TypeByName("EpicLoot.PlayerExtensions");
        if (ext == null) return;
        foreach (var m in ext.GetMethods(BindingFlags.Public | BindingFlags.Static))
        {
            var ps = m.GetParameters();
            if (m.Name == "GetTotalActiveMagicEffectValue" && ps.Length == 4 && ps[0].ParameterType == typeof(Player)
                && ps[1].ParameterType == typeof(string))
                _elValue = m;
            else if (m.Name == "HasActiveMagicEffect" && ps.Length == 2 && ps[0].ParameterType == typeof(Player)
                     && ps[1].ParameterType == typeof(string))
                _elHas = m;
        }
        _log?.LogInfo($"Epic Loot: build distance {(_elValue != null ? "found" : "not found")}, " +
            $"free build {(_elHas != null ? "found" : "not found")}");
    }

    private static float EpicLootValue(Player player, string effect, float scale)
    {
        FindEpicLoot();
        if (_elValue == null) return 0f;
        // Passes the player, effect name and scale, and null for the fourth parameter; any failure
        // counts as no effect.
        try { return (float)_elValue.Invoke(null, new object[] { player, effect, scale, null }); }
        catch { return 0f; }
    }

    private static bool EpicLootHas(Player player, string effect)
    {
        FindEpicLoot();
        if (_elHas == null) return false;
        // Any failure counts as not having the effect.
        try { return (bool)_elHas.Invoke(null, new object[] { player, effect }); }
        catch { return false; }
    }

    // ============================== the leash ==============================

    // Stay near the nearest crafting station — that is what every build and remove action works
    // against here. Where building needs none, you count as such an anchor too.
    private static bool Leash(Transform cam, Player player)
    {
        // Finds the nearest anchor by full 3D distance, not the horizontal distance used by the
        // station checks.
        var pos = cam.position;
        float range = Range(player);
        float best = float.MaxValue;
        Vector3 anchor = Vector3.zero;
        var stations = Stations();
        if (stations != null)
            foreach (var station in stations)
            {
                if (station == null) continue;
                float d = Vector3.Distance(station.transform.position, pos);
                if (d < best) { best = d; anchor = station.transform.position; }
            }
        // With free build, the player also counts as an anchor, so flight works without any
        // station.
        if (_free)
        {
            float d = Vector3.Distance(player.transform.position, pos);
            if (d < best) { best = d; anchor = player.transform.position; }
        }
        // No anchor at all returns false, and Fly then stops flight.
        if (best == float.MaxValue) return false;
        // Pulled back onto the leash sphere: anchor at the origin, range 100, camera at (0, 0,
        // 150) ends at (0, 0, 100).
        if (best > range) pos = anchor + (pos - anchor).normalized * range;
        // Ground limit: with ground at 30 and a depth of 2, the camera stays at y 28 or above; a
        // depth of -3 keeps it at 33 or above.
        if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float ground)
            && pos.y < ground - _depth.Value)
            pos.y = ground - _depth.Value;
        cam.position = pos;
        return true;
    }

    private static bool InputFree() =>
        !Typing() && !Menu.IsVisible() && !InventoryGui.IsVisible() && !StoreGui.IsVisible() && !Minimap.IsOpen() &&
        !Hud.IsPieceSelectionVisible() && !Hud.InRadial() && !Game.IsPaused();

    // =========================== flying ===========================

    // The camera looks where you steer it and flies where it is pointed. The body does not follow
    // — it stays put.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateCamera)), HarmonyPrefix]
    private static bool Fly(GameCamera __instance, float dt)
    {
        // Returning true lets the game's own camera update run; returning false skips it.
        if (!Active) return true;
        var player = _player;
        // If the player has gone, flight ends silently and the game takes the camera back this
        // same frame.
        if (player == null) { Stop(""); return true; }
        Refresh(player);
        var cam = __instance.transform;
        // Input is read only when no menu or text field has it, but the leash below is applied
        // every frame regardless.
        if (InputFree())
        {
            if (ZInput.IsMouseActive())
            {
                var d = ZInput.GetMouseDelta() * PlayerController.m_mouseSens;
                _yaw += d.x;
                // Pitch is clamped to ±89 so the camera cannot tip over the vertical and flip.
                _pitch = Mathf.Clamp(_pitch - (PlayerController.m_invertMouse ? -d.y : d.y), -89f, 89f);
            }
            // Right stick turns up to 110 degrees a second times sensitivity, but not while
            // JoyRotate is held in place mode, where that stick rotates the piece.
            if (ZInput.IsGamepadActive() && !(player.InPlaceMode() && ZInput.GetButton("JoyRotate")))
            {
                float rate = 110f * dt * PlayerController.m_gamepadSens;
                _yaw += ZInput.GetJoyRightStickX() * rate * (PlayerController.m_invertCameraX ? -1f : 1f);
                _pitch = Mathf.Clamp(_pitch + ZInput.GetJoyRightStickY() * rate *
                    (PlayerController.m_invertCameraY ? -1f : 1f), -89f, 89f);
            }
            // Yaw first and then pitch, so there is never any roll.
            cam.rotation = Quaternion.Euler(0f, _yaw, 0f) * Quaternion.Euler(_pitch, 0f, 0f);
            var move = Vector3.zero;
            if (ZInput.GetButton("Forward")) move += cam.forward;
            if (ZInput.GetButton("Backward")) move -= cam.forward;
            if (ZInput.GetButton("Right")) move += cam.right;
            if (ZInput.GetButton("Left")) move -= cam.right;
            // Keys are normalised so diagonals are no faster; stick and vertical input are added
            // afterwards, so combined input can exceed length 1.
            if (move.sqrMagnitude > 0f) move.Normalize();
            move += cam.right * ZInput.GetJoyLeftStickX() - cam.forward * ZInput.GetJoyLeftStickY();
            if (ZInput.GetButton("Jump") || ZInput.GetButton("JoyJump")) move += Vector3.up;
            if (ZInput.GetButton("Crouch") || ZInput.GetButton("JoyCrouch")) move -= Vector3.up;
            bool run = ZInput.GetButton("Run") || ZInput.GetButton("JoyRun");
            // Speed follows the character's own speeds: with a walk speed of 4 and Speed 1.5, the
            // camera flies 6 m/s.
            cam.position += move * (dt * (run ? player.m_runSpeed : player.m_walkSpeed) * _speed.Value);
        }
        if (!Leash(cam, player))
        {
            Stop("$msg_missingstation");
            return true;
        }
        return false; // the camera does not follow the body
    }

    // The game puts the audio listener back on the character every frame; while flying, the ears
    // are where the camera is.
    [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.UpdateListner)), HarmonyPostfix]
    private static void Ears()
    {
        // Runs after the game has placed the listener, so this placement wins each frame while
        // flying.
        if (!Active) return;
        if (Listener?.GetValue(GameCamera.instance) is Component ears) ears.transform.localPosition = Vector3.zero;
    }

    // Standing still while flying: the character takes no input.
    [HarmonyPatch(typeof(PlayerController), nameof(PlayerController.TakeInput)), HarmonyPostfix]
    private static void StandStill(ref bool __result) { if (Active) __result = false; }

    // While flying, the gamepad's hide button does nothing, and crouch is not pressed as a single
    // press (held, it flies the camera down).
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown), typeof(string)), HarmonyPostfix]
    private static void PadDown(string name, ref bool __result)
    {
        // JoyCrouch is blocked only as a press; GetButton("JoyCrouch") still reports it held,
        // which Fly uses to descend.
        if (__result && Active && (name == "JoyHide" || name == "JoyCrouch")) __result = false;
    }

    /// <summary>
    /// The hide button is blocked both as a press and as held while flying.
    /// </summary>
    [HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButton), typeof(string)), HarmonyPostfix]
    private static void PadHeld(string name, ref bool __result)
    {
        if (__result && Active && name == "JoyHide") __result = false;
    }

    /// <summary>
    /// Any damage to the flying player ends flight.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnDamaged)), HarmonyPostfix]
    private static void Hurt(Player __instance)
    {
        if (Active && __instance == _player) Stop("under attack!");
    }

    // ================== the camera is where building happens ==================

    // Every build action asks whether a station of the piece's kind is in range of the player.
    // While flying, a station of that kind within the camera's range of the camera counts too.
    [HarmonyPatch(typeof(CraftingStation), nameof(CraftingStation.HaveBuildStationInRange)), HarmonyPostfix]
    private static void StationNearCamera(string name, Vector3 point, ref CraftingStation __result)
    {
        // Only adds an answer where the game found none, and never during the free-build probe.
        if (__result != null || !Active || _probing || _player == null || GameCamera.instance == null) return;
        // Only questions asked at the player's position, within 1 m horizontally, are answered
        // from the camera; checks for other points keep the game's answer.
        if (Flat(point - _player.transform.position) > 1f) return; // asked for somewhere else
        var stations = Stations();
        if (stations == null) return;
        var cam = GameCamera.instance.transform.position;
        float range = Range(_player);
        // The first station with the piece's station name within range of the camera horizontally
        // wins: with a range of 120, a station 80 m away counts.
        foreach (var station in stations)
            if (station != null && station.m_name == name && Flat(station.transform.position - cam) < range)
            {
                __result = station;
                return;
            }
    }

    // Materials drop at your feet, not on the spot: the removed piece is moved in front of you for
    // the drop and put back where it stood afterwards.
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece)), HarmonyPrefix]
    private static void Removing() => _removing = Active && _toFeet.Value;

    /// <summary>
    /// A finalizer, so the flag is cleared even when RemovePiece throws.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.RemovePiece)), HarmonyFinalizer]
    private static void Removed() => _removing = false;

    /// <summary>
    /// NaN in __state marks that the piece was not moved, which DropDone checks.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources)), HarmonyPrefix]
    private static void DropHere(Piece __instance, out Vector3 __state)
    {
        __state = new Vector3(float.NaN, 0f, 0f);
        // Pieces already within 3 m of the player are left where they are.
        if (!_removing || _player == null || Vector3.Distance(__instance.transform.position, _player.transform.position) < 3f) return;
        __state = __instance.transform.position;
        // Half a metre in front of the player, so the materials land there.
        __instance.transform.position = _player.transform.position + _player.transform.forward * 0.5f;
    }

    /// <summary>
    /// A finalizer, so the piece goes back to where it stood even if dropping the resources throws.
    /// </summary>
    [HarmonyPatch(typeof(Piece), nameof(Piece.DropResources)), HarmonyFinalizer]
    private static void DropDone(Piece __instance, Vector3 __state)
    {
        if (!float.IsNaN(__state.x) && __instance != null) __instance.transform.position = __state;
    }

    // ============================ pick up ============================

    // Its own hover, from the camera: the game colours and checks what that is.
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateHover)), HarmonyPostfix]
    private static void HoverFromCamera(Player __instance)
    {
        // Postfix after the game's own hover, replacing it only when the camera finds something to
        // pick up.
        if (!Active || !_pickUp.Value || __instance != _player || GameCamera.instance == null) return;
        var cam = GameCamera.instance.transform;
        // The ray is 5 m longer than the pick distance; the exact limit, which includes the
        // target's hover offset, is checked below.
        if (!Physics.Raycast(cam.position, cam.forward, out var hit, _pickDistance.Value + 5f, InteractMask(__instance)))
            return;
        var go = hit.collider.gameObject;
        // Only plants and lying items are taken over; anything else keeps the game's own hover.
        if (go.GetComponentInParent<Pickable>() == null && go.GetComponentInParent<ItemDrop>() == null) return;
        var hoverable = go.GetComponentInParent<Hoverable>();
        if (hoverable == null || hit.distance > _pickDistance.Value + hoverable.GetHoverOffset()) return;
        // The collider's own object is used if it is hoverable itself or has no rigidbody;
        // otherwise the rigidbody's object is used.
        Hovering(__instance) = hit.collider.GetComponent<Hoverable>() != null || hit.collider.attachedRigidbody == null
            ? hit.collider.gameObject : hit.collider.attachedRigidbody.gameObject;
        // Cleared so the game does not treat a creature as hovered at the same time.
        HoveringCreature(__instance) = null;
    }

    // Items lying near the camera are picked up by themselves.
    private static void AutoPickup(Player player)
    {
        // Runs at most every 0.25 s, and only when the player's own auto pickup is on.
        if (!_autoPickup.Value || Time.time < _nextPickup || GameCamera.instance == null) return;
        _nextPickup = Time.time + 0.25f;
        if (AutoPickupOn != null && !(bool)AutoPickupOn.GetValue(null)) return;
        int n = Physics.OverlapSphereNonAlloc(GameCamera.instance.transform.position, _autoRadius.Value, Found,
            LayerMask.GetMask("item"));
        for (int i = 0; i < n; i++)
        {
            var body = Found[i].attachedRigidbody;
            var item = body != null ? body.GetComponent<ItemDrop>() : null;
            // Skips items not marked for auto pickup and items that are pieces.
            if (item == null || !item.m_autoPickup || item.IsPiece()) continue;
            if (!item.CanPickup(true))
            {
                // An item that cannot be picked up yet has its ownership requested, and a later
                // pass tries again.
                item.RequestOwn();
                continue;
            }
            item.Load();
            var inventory = player.GetInventory();
            // Skipped if the inventory has no room or the carry limit would be passed: 300
            // carried, limit 300, and an item of 1 stays on the ground.
            if (!inventory.CanAddItem(item.m_itemData, -1) ||
                item.m_itemData.GetWeight(-1) + inventory.GetTotalWeight() > player.GetMaxCarryWeight()) continue;
            player.Pickup(item.gameObject, true, true);
        }
    }
}
