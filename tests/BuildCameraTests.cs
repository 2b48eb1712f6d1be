/*
 * Drives the Build Camera module as a player would: World starts the host with a camera, a player
 * and optionally a hammer and workbench, Key and Hold press keys or buttons across frames, and the
 * assertions read Flying, the camera position, the player's messages and m_maxPlaceDistance.
 * Settings go through Entry, whose sections all begin with "Build Camera - ". ZInput's buttons and
 * gamepad mode are static, so Dispose releases them before the shared teardown. The last test
 * plants another camera plugin's config, opens the Gate id so AtzeCam loads, and checks a one-time
 * carry-over.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>Build Camera: toggle, flight and leash, building and removing at the camera, light and mist, pickup, stops, Atze's mod.</summary>
public class BuildCameraTests : GameTest, System.IDisposable
{
    /// <summary>
    /// Only the carry-over test puts this id into Chainloader.PluginInfos; AtzeCam depends on it,
    /// so it loads in no other test.
    /// </summary>
    const string Gate = "buildcamera.tests.gate";
    TelvoRo.Plugin _host;
    Player _player;
    /// <summary>
    /// Every button a test here may hold, so Dispose can release them all.
    /// </summary>
    static readonly string[] Buttons = { "Forward", "Run", "Crouch", "JoyLBumper", "JoyLTrigger" };

    /// <summary>No button held and no gamepad left over for the next test.</summary>
    void System.IDisposable.Dispose()
    {
        foreach (var b in Buttons) ZInput.SetButton(b, false);
        ZInput.SetGamepad(false);
        // Hands over to GameTest's own Dispose once the input is cleared.
        Dispose();
    }

    ConfigEntry<T> Entry<T>(string section, string key) => (ConfigEntry<T>)_host.Config[new ConfigDefinition("Build Camera - " + section, key)];
    static Vector3 Cam => GameCamera.instance.transform.position;
    /// <summary>
    /// Reads Active by reflection with a null target, so the field is static; it is true while the
    /// camera is free.
    /// </summary>
    static bool Flying => (bool)HarmonyLib.AccessTools.Field(typeof(BuildCamera.Plugin), "Active").GetValue(null);

    static CraftingStation Station(string name, Vector3 pos)
    {
        // The GameObject and m_name both take the given name; the station's build range is 20 m.
        var station = new GameObject(name) { transform = { position = pos } }.AddComponent<CraftingStation>();
        (station.m_name, station.m_rangeBuild) = (name, 20f);
        return station;
    }

    /// <summary>The host started, a camera, the player at the origin with a hammer (or empty-handed), a workbench (or none).</summary>
    void World(bool tool = true, bool bench = true)
    {
        _host = Start();
        new GameObject("camera").AddComponent<GameCamera>();
        _player = new GameObject("player").AddComponent<Player>();
        _player.gameObject.AddComponent<PlayerController>();
        // The hammer is only an item whose shared data carries a PieceTable, which is enough to
        // count as a building tool in hand.
        if (tool) _player.m_rightItem = new ItemDrop.ItemData { m_shared = { m_buildPieces = new GameObject("Hammer").AddComponent<PieceTable>() } };
        if (bench) Station("$piece_workbench", Vector3.zero);
        // One frame so the new components have run once before the test acts.
        Frames.Run();
    }

    static void Key(KeyCode key)
    {
        // The key is down for exactly one frame, so a toggle key fires once per call.
        Input.SetKey(key, true);
        Frames.Run();
        Input.SetKey(key, false);
    }

    static void Hold(string button, int frames, float dt = 0.1f)
    {
        // Held across frames of dt seconds each, 0.1 by default, so Hold("Forward", 10) is one
        // second of input.
        ZInput.SetButton(button, true);
        Frames.Run(frames, dt);
        ZInput.SetButton(button, false);
    }

    [Theory]
    [InlineData(true, true, false, "Build camera on")]
    [InlineData(true, true, true, "Build camera on")]
    [InlineData(true, false, false, "$msg_missingstation")]
    [InlineData(false, true, false, null)]
    public void CameraKeyFreesTheCameraWithAToolAtAStation(bool tool, bool bench, bool pad, string message)
    {
        // Cases: hammer and bench by key or by the gamepad chord turn it on; no bench gives
        // $msg_missingstation and stays off; no hammer stays off with no message at all, hence the
        // null.
        World(tool, bench);
        if (pad)
        {
            // The chord is LB and LT held together for one frame; they stay down until Dispose
            // releases them.
            ZInput.SetGamepad(true);
            ZInput.SetButton("JoyLBumper", true);
            ZInput.SetButton("JoyLTrigger", true);
            Frames.Run();
        }
        else Key(KeyCode.H);
        Assert.Equal(message, _player.m_messages.LastOrDefault());
        Assert.Equal(message == "Build camera on", Flying);
        // m_maxPlaceDistance is 1000 while flying and 5 otherwise.
        Assert.Equal(Flying ? 1000f : 5f, _player.m_maxPlaceDistance);
        if (!Flying) return;

        Key(KeyCode.H);
        Assert.False(Flying);
        Assert.Equal("Build camera off", _player.m_messages.Last());
        Assert.Equal(5f, _player.m_maxPlaceDistance);
    }

    [Fact]
    public void CameraFliesAtTheSpeedSettingWhileTheBodyStandsStill()
    {
        World();
        Key(KeyCode.H);
        var start = Cam;
        // One second forward moves the camera 3 m; with Run held the next second adds 9 m, three
        // times as fast, for 12 m in all.
        Hold("Forward", 10);
        Assert.Equal(start.z + 3f, Cam.z, 3);
        ZInput.SetButton("Run", true);
        Hold("Forward", 10);
        ZInput.SetButton("Run", false);
        Assert.Equal(start.z + 12f, Cam.z, 3);
        // The body never leaves the origin, and its PlayerController takes no input while the
        // camera flies.
        Assert.Equal(Vector3.zero, _player.transform.position);
        Assert.False(_player.GetComponent<PlayerController>().TakeInput());
        // The AudioListener rides with the camera and returns to the origin with it when flying
        // ends.
        var ears = GameCamera.instance.GetComponentInChildren<AudioListener>();
        Assert.Equal(Cam, ears.transform.position);

        Key(KeyCode.H);
        Assert.True(_player.GetComponent<PlayerController>().TakeInput());
        // Flying off puts the camera back at head height, 1.8 m above the body at the origin.
        Assert.Equal(Vector3.up * 1.8f, Cam);
        Assert.Equal(Vector3.zero, ears.transform.position);
    }

    /// <summary>The leash: within range of the nearest station, or of the body where building needs no workbench; not under the floor.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void CameraStaysWithinRangeAndAboveTheFloor(bool free)
    {
        World(bench: !free);
        var zones = new GameObject("zones").AddComponent<ZoneSystem>();
        if (free) zones.m_globalKeys.Add(GlobalKeys.NoWorkbench);
        // The ground box is centred at y −50 and 100 m tall, so its top is at y 0.
        var ground = new GameObject("ground") { layer = LayerMask.NameToLayer("terrain"), transform = { position = new Vector3(0, -50, 0) } };
        ground.AddComponent<BoxCollider>().size = new Vector3(1000, 100, 1000);
        Entry<float>("General", "Camera range (m)").Value = 20f;
        Key(KeyCode.H);
        Assert.True(Flying);
        _player.m_walkSpeed = 20f;
        // At walk speed 20 the camera ends exactly 20 m from the origin, the set camera range,
        // whether the anchor there is the workbench or the body.
        Hold("Forward", 10);
        Assert.Equal(20f, Cam.magnitude, 3);
        Hold("Crouch", 10);
        // Crouch sinks the camera, and it stops at y −2, 2 m below the ground's top.
        Assert.Equal(-2f, Cam.y, 3);

        if (free) return;
        // With a bench the leash hangs on it: destroying it ends flying on the next frame with the
        // missing-station reason.
        Object.Destroy(Object.FindObjectOfType<CraftingStation>().gameObject);
        Frames.Run();
        Assert.False(Flying);
        Assert.Equal("Build camera off: $msg_missingstation", _player.m_messages.Last());
    }

    [Fact]
    public void AStationNearTheCameraCountsForBuildingAtThePlayer()
    {
        World();
        var cutter = Station("$piece_stonecutter", new Vector3(0, 0, 60));
        // While flying, the player's own position finds the stonecutter 60 m away; the spot (5, 0,
        // 0) does not, and a camera range of 50 m, under the 60, loses it again.
        CraftingStation Near(Vector3 at) => CraftingStation.HaveBuildStationInRange("$piece_stonecutter", at);
        Assert.Null(Near(Vector3.zero));
        Key(KeyCode.H);
        Assert.Equal(cutter, Near(Vector3.zero));
        Assert.Null(Near(new Vector3(5, 0, 0)));
        Entry<float>("General", "Camera range (m)").Value = 50f;
        Assert.Null(Near(Vector3.zero));
    }

    [Theory]
    [InlineData(10f, true, true)]
    [InlineData(2f, true, false)]
    [InlineData(10f, false, false)]
    public void RemovedPiecesDropTheirMaterialsAtYourFeet(float distance, bool flying, bool atFeet)
    {
        // Cases: a piece 10 m off while flying drops at (0, 1, 0.5), by the body at the origin;
        // one 2 m off, or any piece when not flying, drops where the piece stood.
        World();
        if (flying) Key(KeyCode.H);
        var wood = new GameObject("Wood").AddComponent<ItemDrop>();
        var piece = new GameObject("wall") { transform = { position = new Vector3(0, 0, distance) } }.AddComponent<Piece>();
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = wood, m_amount = 4 } };
        _player.m_hoveringPiece = piece;
        Assert.True(_player.RemovePiece());
        // The drop is the one ItemDrop other than the Wood template, and it carries all 4 of the
        // requirement.
        var drop = Object.FindObjectsOfType<ItemDrop>().Single(d => d != wood);
        Assert.Equal(4, drop.m_itemData.m_stack);
        Assert.Equal(atFeet ? new Vector3(0, 1, 0.5f) : new Vector3(0, 1, distance), drop.transform.position);
    }

    [Fact]
    public void SpotlightAndDemisterRideOnTheCamera()
    {
        World();
        Entry<float>("Light", "Light angle").Value = 60f;
        Entry<float>("Mist", "Mist clearing range (m)").Value = 80f;
        Key(KeyCode.H);
        var light = GameCamera.instance.GetComponentInChildren<Light>();
        // A 60° light angle gives a spot of 60° with range 40 and intensity 2; the 80 m mist range
        // gives a sphere force field from 80 to 85 with a Demister on it.
        Assert.Equal((LightType.Spot, 60f, 40f, 2f, true), (light.type, light.spotAngle, light.range, light.intensity, light.enabled));
        var field = GameCamera.instance.GetComponentInChildren<ParticleSystemForceField>();
        Assert.Equal((ParticleSystemForceFieldShape.Sphere, 80f, 85f), (field.shape, field.startRange, field.endRange));
        Assert.NotNull(field.GetComponent<Demister>());
        // L switches the light off but leaves it on the camera.
        Key(KeyCode.L);
        Assert.False(light.enabled);

        // Turning the Light setting off removes the Light at once, while the Demister stays until
        // H ends flying.
        Entry<bool>("Light", "Light").Value = false;
        Assert.Null(GameCamera.instance.GetComponentInChildren<Light>());
        Assert.NotNull(GameCamera.instance.GetComponentInChildren<Demister>());
        Key(KeyCode.H);
        Assert.Null(GameCamera.instance.GetComponentInChildren<Demister>());
    }

    /// <summary>An item ahead of the camera, 30 m from the player: hovered within the pick up distance (10), picked up within the radius (5).</summary>
    [Theory]
    [InlineData(4f, true, true)]
    [InlineData(8f, true, false)]
    [InlineData(12f, false, false)]
    public void HoverAndAutoPickupHappenAtTheCamera(float ahead, bool hovered, bool picked)
    {
        // Cases: at 4 m the item is inside both the hover distance and the pickup radius; at 8 m
        // it is only hovered; at 12 m neither.
        World();
        Key(KeyCode.H);
        _player.m_walkSpeed = 10f;
        Hold("Forward", 2, 1f);
        var item = new GameObject("Resin") { layer = LayerMask.NameToLayer("item"), transform = { position = Cam + new Vector3(0, 0, ahead) } };
        item.AddComponent<BoxCollider>();
        item.AddComponent<Rigidbody>();
        var drop = item.AddComponent<ItemDrop>();
        _player.UpdateHover();
        Assert.Equal(hovered, _player.m_hovering == item);

        Frames.Run(20);
        Assert.Equal(picked, _player.GetInventory().GetAllItems().Contains(drop.m_itemData));
        // A picked item is destroyed, so the Unity-style == null on it turns true.
        Assert.Equal(picked, item == null);
    }

    [Theory]
    [InlineData("dead", "you died")]
    [InlineData("teleporting", "teleporting")]
    [InlineData("tool away", "no building tool in hand")]
    [InlineData("sleeping", "busy")]
    [InlineData("hit", "under attack!")]
    public void CameraComesBackByItself(string what, string why)
    {
        World();
        Key(KeyCode.H);
        switch (what)
        {
            case "dead": _player.m_dead = true; break;
            case "teleporting": _player.m_teleporting = true; break;
            case "tool away": _player.m_rightItem = null; break;
            case "sleeping": _player.m_sleeping = true; break;
            case "hit": _player.OnDamaged(new HitData()); break;
        }
        // Each stop ends flying on the next frame with its reason after "Build camera off: " and
        // the place distance back at 5.
        Frames.Run();
        Assert.False(Flying);
        Assert.Equal("Build camera off: " + why, _player.m_messages.Last());
        Assert.Equal(5f, _player.m_maxPlaceDistance);
    }

    [Fact]
    public void AtzesSettingsAreCarriedOverOnceAndHisModSwitchedOff()
    {
        // The other plugin's config file is written before the host starts, so the module finds it
        // on its first load.
        File.WriteAllText(Path.Combine(ConfigDir, "Atze's Build Camera.cfg"),
            "[Hotkeys]\nSwitch_Build_Camera = J\n[Camera]\nCamera_Speed_Multiplier = 3\nCamera_Range_Multiplier = 4\n" +
            "[General]\nBuild_Range_Workbench = 20\n[BuildLight]\nSwitch_Build_Light = false\n");
        // Console output is captured to count the notice the module prints; the finally block puts
        // the console back.
        var log = new StringWriter();
        var stdout = System.Console.Out;
        System.Console.SetOut(log);
        try
        {
            Chainloader.PluginInfos[Gate] = new PluginInfo();
            // With the Gate open, AtzeCam in this assembly loads along with the host.
            _host = Start(GetType().Assembly);
            Frames.Run();
            // Carried over: J as the camera key, Speed 3, range multiplier 4 on a workbench range
            // of 20 giving 80 m, and Light off.
            Assert.Equal((KeyCode.J, 3f, 80f, false), (Entry<KeyboardShortcut>("General", "Camera key").Value.MainKey,
                Entry<float>("General", "Speed").Value, Entry<float>("General", "Camera range (m)").Value, Entry<bool>("Light", "Light").Value));
            var atze = (AtzeCam)Chainloader.PluginInfos["AtzesBuildCamMod"].Instance;
            // The other plugin stays loaded but is switched off.
            Assert.False(atze.enabled);
            Entry<float>("General", "Speed").Value = 2f;

            // Tears the world down by destroying every root object, inactive ones included, then
            // resets and restarts the host with the gate open again.
            foreach (var t in Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (t && t.parent == null) Object.DestroyImmediate(t.gameObject);
            Chainloader.Reset();
            Chainloader.PluginInfos[Gate] = new PluginInfo();
            _host = Start(GetType().Assembly);
            // Speed keeps the 2 set after the carry-over, so the old file is not read again on the
            // second start.
            Assert.Equal(2f, Entry<float>("General", "Speed").Value);
            // Splitting on the notice and subtracting one counts its occurrences: one over both
            // starts together.
            Assert.Equal(1, log.ToString().Split("Atze's Build Camera is installed too").Length - 1);
        }
        finally { System.Console.SetOut(stdout); }
    }
}

/// <summary>Atze's Build Camera as far as the module sees it: a plugin with that id (loads only where a test opens its gate).</summary>
[BepInPlugin("AtzesBuildCamMod", "Atze's Build Camera", "1.0.0")]
[BepInDependency("buildcamera.tests.gate")]
public class AtzeCam : BaseUnityPlugin
{
}
