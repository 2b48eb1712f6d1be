using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using DrabeDex;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LevelStrength;

/// <summary>
/// Extra terrain tools in the hoe's table (Smooth, Slope, Raise, Lower and Reset), made as copies of the hoe's
/// Level ground piece with names and icons of their own. What a tool does is worked out when it is fired.
/// - hold the size key and turn the mouse wheel to change the size of the held terrain piece; the square key
///   toggles between round and square; with the raise and lower tools the step key and the wheel set the step.
/// - an outline on the ground shows the area the tool reaches, round or square.
/// </summary>
internal static class Tools
{
	private sealed class Tool
	{
		public string Id;
		public string Label;
		public string Description;
		public OpKind Kind;
		public float Sign;
		public float Size;
	}

	private static readonly Tool[] All =
	[
		new() { Id = "smooth", Label = "Smooth", Kind = OpKind.Smooth, Size = 4f,
			Description = "Evens out bumps and sudden steps but keeps the ground's shape; every click a bit more." },
		new() { Id = "slope", Label = "Slope", Kind = OpKind.Slope, Size = 4f,
			Description = "Turns the ground under it into one even slope that follows its overall incline: one click makes a step a ramp." },
		new() { Id = "raise", Label = "Raise", Kind = OpKind.Raise, Sign = 1f, Size = 2f,
			Description = "Raises the ground by a small step ({step} + mouse wheel sets the step)." },
		new() { Id = "lower", Label = "Lower", Kind = OpKind.Raise, Sign = -1f, Size = 2f,
			Description = "Lowers the ground by a small step ({step} + mouse wheel sets the step)." },
		new() { Id = "reset", Label = "Reset", Kind = OpKind.Reset, Size = 3f,
			Description = "Puts the ground back to how the world made it: height, paths, paving and cultivated soil." },
	];

	private const string Prefix = "fentetor_terrain_";

	private static readonly AccessTools.FieldRef<Player, HashSet<string>> KnownRecipes =
		AccessTools.FieldRefAccess<Player, HashSet<string>>("m_knownRecipes");

	private static readonly AccessTools.FieldRef<BuildUi, List<Piece>> MenuScratch =
		AccessTools.FieldRefAccess<BuildUi, List<Piece>>("m_tempPieces");

	private static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
		AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

	private static readonly MethodInfo UpdateKnown =
		AccessTools.Method(typeof (Player), "UpdateKnownRecipesList");

	private static readonly MethodInfo UpdateAvailable =
		AccessTools.Method(typeof (Player), "UpdateAvailablePiecesList");

	private static readonly List<GameObject> Pieces = [];
	private static readonly Dictionary<string, float> Sizes = [];
	private static readonly List<Renderer> HiddenParticles = [];
	private static GameObject _holder;
	private static ObjectDB _syncedDb;
	private static IconSheet _icons;
	private static bool _square;
	private static bool _active;
	private static bool _stepTool;
	private static bool _readingWheel;
	private static bool _failed;
	private static LineRenderer _line;
	private static GameObject _hiddenGhost;

	/// <summary>
	/// Per frame: make sure the piece table and the player's knowledge have the pieces, and handle the held tool.
	/// </summary>
	internal static void Tick()
	{
		if (_failed) return;
		try
		{
			Sync();
			Steer();
		}
		catch (Exception e)
		{
			// a broken UI must not break the game: stop quietly, once
			_failed = true;
			Plugin.Log?.LogError("Terrain tools stopped: " + e);
			HideOutline();
		}
	}

	/// <summary>
	/// The keys and the wheel for the held terrain piece, and its outline. Nothing when the held piece does not
	/// change the terrain.
	/// </summary>
	private static void Steer()
	{
		// The flags are set before the early return, so WheelForSize sees them cleared as soon as
		// no terrain piece is held.
		Player player = Player.m_localPlayer;
		Piece held = player != null && player.InPlaceMode() && !Hud.IsPieceSelectionVisible() && !Typing()
			? player.GetSelectedPiece() : null;
		TerrainOp top = held != null ? held.GetComponent<TerrainOp>() : null;
		_active = top != null;
		// Only Raise and Lower (both OpKind.Raise) own the step key; for any other piece that key
		// leaves the wheel alone.
		_stepTool = top != null && ToolOf(held)?.Kind == OpKind.Raise;
		if (!_active)
		{
			HideOutline();
			return;
		}
		Tool tool = ToolOf(held);
		if (Plugin.SquareKey.Value.IsDown())
		{
			_square = !_square;
			Say(player, _square ? "Square" : "Round");
		}

		_readingWheel = true; // so the reading about to happen is not taken away as well
		float scroll = ZInput.GetMouseScrollWheel();
		_readingWheel = false;
		// The size key wins over the step key when both are held.
		if (scroll != 0 && UnityInput.Current.GetKey(Plugin.RadiusKey.Value))
		{
			// Square sizes are rounded to whole meters by UsedSize, so a step under 1 would never
			// move them: a step of 0.5 becomes 1.
			float step = _square ? Mathf.Max(1, Plugin.RadiusStep.Value) : Plugin.RadiusStep.Value;
			// This starts from the used size, so a square 3.4 counts as 3 and one notch up gives
			// 4. Square sizes stay at 1 or more, round ones at 0.5 or more.
			float size = Mathf.Clamp(UsedSize(held, top) + Mathf.Sign(scroll) * step, _square ? 1 : 0.5f, MaxSize(top));
			// Sizes are keyed by prefab name, so each terrain piece keeps its own size. They live
			// only in this dictionary.
			Sizes[held.gameObject.name] = size;
			Say(player, $"{Localization.instance.Localize(held.m_name)}: {UsedSize(held, top):0.#} m{(_square ? " (square)" : "")}");
		}
		else if (scroll != 0 && tool is { Kind: OpKind.Raise } && UnityInput.Current.GetKey(Plugin.StepKey.Value))
		{
			// Adds or takes away 0.05 per notch and rounds to hundredths so float drift does not
			// pile up: 0.30 becomes 0.35. The result stays within 0.05 to 2.
			float step = Mathf.Clamp(Mathf.Round((Plugin.RaiseStep.Value + Mathf.Sign(scroll) * 0.05f) * 100) / 100,
				0.05f, 2f);
			// The step goes into the config entry, which ClickWith reads at firing.
			Plugin.RaiseStep.Value = step;
			Say(player, $"Step: {step:0.##} m");
		}

		Outline(player, held, top);
	}

	/// <summary>
	/// Is a chat, the console, a text input, a map note or the build menu's search field under way, so the wheel
	/// and the keys belong to the typing.
	/// </summary>
	private static bool Typing() => Chat.instance != null && Chat.instance.HasFocus() ||
		Console.IsVisible() || TextInput.IsVisible() || Minimap.InTextInput() ||
		Hud.instance != null && Hud.instance.m_buildUi != null && Hud.instance.m_buildUi.SearchFieldFocused;

	/// <summary>
	/// The game's center message for a change.
	/// </summary>
	private static void Say(Player player, string text) => player.Message(MessageHud.MessageType.Center, text);

	/// <summary>
	/// The piece is one of ours, and which of the tools it is.
	/// </summary>
	private static Tool ToolOf(Piece piece)
	{
		string name = piece != null ? piece.gameObject.name : null;
		// A name without the prefix is never one of ours. An unknown id after the prefix also
		// gives null.
		if (name == null || !name.StartsWith(Prefix, StringComparison.Ordinal)) return null;
		string id = name.Substring(Prefix.Length);
		return All.FirstOrDefault(t => t.Id == id);
	}

	/// <summary>
	/// The size the player has turned this tool to this session; the piece's own size until changed.
	/// </summary>
	private static float SizeOf(Piece piece, TerrainOp top) =>
		Sizes.TryGetValue(piece.gameObject.name, out float size) ? Mathf.Min(size, MaxSize(top)) : top.m_settings.GetRadius();

	/// <summary>
	/// How large a tool may be turned here: the configured maximum, or its own size when that is more.
	/// </summary>
	private static float MaxSize(TerrainOp top) => Mathf.Max(Plugin.MaxRadius.Value, top.m_settings.GetRadius());

	/// <summary>
	/// The size the tool will use when it fires: rounded when square.
	/// </summary>
	private static float UsedSize(Piece piece, TerrainOp top)
	{
		float size = SizeOf(piece, top);
		// Examples: 2.4 gives 2 and 0.5 gives 1, because a square is never under 1 m.
		return _square ? Mathf.Max(1, Mathf.Round(size)) : size;
	}

	/// <summary>
	/// The wheel belongs to the held tool while the size key (or, for raise and lower, the step key) is held:
	/// other readings of the wheel in the same frame get nothing.
	/// </summary>
	[HarmonyPatch(typeof (ZInput), "Internal_GetMouseScrollWheel")]
	[HarmonyPostfix]
	private static void WheelForSize(ref float __result)
	{
		// Steer's own reading passes through untouched while _readingWheel is set. A zero result
		// needs no change.
		if (!_active || _readingWheel || __result == 0) return;
		if (UnityInput.Current.GetKey(Plugin.RadiusKey.Value) || _stepTool && UnityInput.Current.GetKey(Plugin.StepKey.Value))
			__result = 0;
	}

	/// <summary>
	/// What firing this piece should do instead of what the piece itself does: null leaves the piece alone
	/// (not one of ours, round and at its own size). All the numbers are computed at firing.
	/// </summary>
	internal static OpData ClickWith(Piece piece, Vector3 pos)
	{
		if (!Plugin.ToolsOn) return null;
		TerrainOp top = piece.GetComponent<TerrainOp>();
		if (top == null) return null;
		Tool tool = ToolOf(piece);
		float baseSize = top.m_settings.GetRadius();
		float size = UsedSize(piece, top);
		// A vanilla piece that is round and within 0.01 m of its own radius is left to the game.
		if (tool == null && !_square && Mathf.Abs(size - baseSize) < 0.01f) return null;
		OpData order = new()
		{
			Kind = tool?.Kind ?? OpKind.Piece, Id = UnityEngine.Random.Range(int.MinValue, int.MaxValue),
			Square = _square, Radius = size, BaseRadius = baseSize,
		};

		switch (tool?.Kind)
		{
			case OpKind.Raise:
				// Lower has Sign -1, so a step of 0.1 gives a Delta of -0.1.
				order.Delta = tool.Sign * Plugin.RaiseStep.Value;
				break;
			case OpKind.Smooth:
				// The config holds a percentage: 50 becomes 0.5.
				order.Strength = Plugin.SmoothStrength.Value / 100f;
				break;
			case OpKind.Slope:
				Ops.FitPlane(order, pos);
				break;
		}

		return order;
	}

	/// <summary>
	/// The outline of the ground the tool reaches, around the game's own placement ghost snapped to whole meters;
	/// nothing while there is no ghost. Square tools get a square outline. With the steady outline switched off,
	/// the ghost's own particles are scaled to the used size instead.
	/// </summary>
	private static void Outline(Player player, Piece piece, TerrainOp top)
	{
		GameObject ghost = Ghost(player);
		if (ghost == null || !ghost.activeInHierarchy)
		{
			HideOutline();
			return;
		}

		float radius = UsedSize(piece, top);
		if (!Plugin.SteadyOutline.Value)
		{
			HideOutline();
			// The scale is relative to the piece's own radius, with a 0.01 floor against dividing
			// by zero. A used size of 4 on a radius-2 piece scales by 2.
			ScaleParticles(ghost, radius / Mathf.Max(0.01f, top.m_settings.GetRadius()));
			return;
		}

		// The outline shows the size here, so the ghost's particles would only show the unscaled
		// one.
		HideParticles(ghost);

		if (_line == null) _line = NewLine();
		// With neither shader available there is no outline, and NewLine is tried again next
		// frame.
		if (_line == null) return;
		Vector3 center = ghost.transform.position;
		// Floor(x + 0.5) rounds half up to a whole meter: 3.5 gives 4 and -2.5 gives -2.
		center.x = Mathf.Floor(center.x + 0.5f);
		center.z = Mathf.Floor(center.z + 0.5f);
		Sampler sampler = new();
		List<Vector3> points = [];
		if (_square)
		{
			// The outline sits a hair outside the edge.
			float half = radius + 0.02f;
			// This gives about one point per meter of side, and at least 4. For a size of 3: half
			// is 3.02, so 7 points per side and 28 in all.
			int perSide = Mathf.Max(4, Mathf.CeilToInt(half * 2f));
			Vector2[] corners = [new(-half, -half), new(half, -half), new(half, half), new(-half, half)];
			for (int side = 0; side < 4; side++)
			{
				for (int i = 0; i < perSide; i++)
				{
					// i stops before perSide so no corner is added twice. The line's loop closes
					// the square.
					Vector2 p = Vector2.Lerp(corners[side], corners[(side + 1) % 4], (float) i / perSide);
					points.Add(OnGround(sampler, center.x + p.x, center.z + p.y, center.y));
				}
			}
		}
		else
		{
			// About 12 points per meter of radius, kept between 32 and 240. A radius of 4 gives
			// 48.
			int segments = Mathf.Clamp(Mathf.CeilToInt(radius * 12f), 32, 240);
			for (int i = 0; i < segments; i++)
			{
				float angle = i * Mathf.PI * 2f / segments;
				points.Add(OnGround(sampler, center.x + Mathf.Cos(angle) * radius, center.z + Mathf.Sin(angle) * radius,
					center.y));
			}
		}

		_line.positionCount = points.Count;
		_line.SetPositions(points.ToArray());
		_line.enabled = true;
	}

	/// <summary>
	/// A point of the outline a little above the ground height at that spot; where the sampler has no height,
	/// the fallback height (the ghost's) is used.
	/// </summary>
	private static Vector3 OnGround(Sampler sampler, float x, float z, float fallback)
	{
		float ground = sampler.Height(new Vector3(x, 0, z));
		// The 0.08 lift keeps the line from sinking into the ground. NaN means no height was
		// sampled.
		return new Vector3(x, (float.IsNaN(ground) ? fallback : ground) + 0.08f, z);
	}

	private static LineRenderer NewLine()
	{
		Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
		if (shader == null) return null;
		GameObject holder = new("Fentetor terrain tool outline");
		// The outline survives scene loads; Remove destroys it.
		Object.DontDestroyOnLoad(holder);
		LineRenderer line = holder.AddComponent<LineRenderer>();
		line.material = new Material(shader);
		line.startColor = line.endColor = new(1f, 0.92f, 0.7f, 0.9f);
		line.startWidth = line.endWidth = 0.07f;
		line.loop = true;
		line.useWorldSpace = true;
		line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		line.receiveShadows = false;
		return line;
	}

	private static void HideOutline()
	{
		if (_line != null) _line.enabled = false;
	}

	/// <summary>
	/// Switches off the ghost's own particle effects while the outline shows the size, once per ghost.
	/// </summary>
	private static void HideParticles(GameObject ghost)
	{
		if (_hiddenGhost == ghost) return;
		// The previous ghost's particles are restored before this ghost's are taken.
		ShowParticles();
		_hiddenGhost = ghost;
		foreach (ParticleSystemRenderer renderer in ghost.GetComponentsInChildren<ParticleSystemRenderer>(true))
			if (renderer.enabled)
			{
				renderer.enabled = false;
				HiddenParticles.Add(renderer);
			}
	}

	/// <summary>
	/// Puts the ghost's own particle effects back, once.
	/// </summary>
	private static void ShowParticles()
	{
		foreach (Renderer renderer in HiddenParticles)
			if (renderer != null) renderer.enabled = true;
		HiddenParticles.Clear();
		_hiddenGhost = null;
	}

	/// <summary>
	/// The particles under the ghost's "_GhostOnly" part scaled by the given factor.
	/// </summary>
	private static void ScaleParticles(GameObject ghost, float factor)
	{
		// Switching to the scaled mode needs the hidden particles back first.
		if (_hiddenGhost == ghost) ShowParticles();
		Transform effects = ghost.transform.Find("_GhostOnly");
		if (effects == null) return;
		foreach (ParticleSystem ps in effects.GetComponentsInChildren<ParticleSystem>(true))
			ps.transform.localScale = Vector3.one * factor;
	}

	/// <summary>
	/// The hoe's piece table, or null while the hoe can not be found.
	/// </summary>
	private static PieceTable HoeTable()
	{
		GameObject hoe = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Hoe") : null;
		ItemDrop item = hoe != null ? hoe.GetComponent<ItemDrop>() : null;
		return item != null ? item.m_itemData?.m_shared?.m_buildPieces : null;
	}

	/// <summary>
	/// Is a prefab one of ours.
	/// </summary>
	private static bool IsOurs(GameObject prefab) => prefab != null && prefab.name.StartsWith(Prefix, StringComparison.Ordinal);

	/// <summary>
	/// Makes sure the hoe's table holds all the tools and the player knows them: run very often, and only does
	/// anything when a new prefab table is being looked at.
	/// </summary>
	private static void Sync()
	{
		Player player = Player.m_localPlayer;
		// This runs once per ObjectDB instance. It is retried each frame until the hoe is found.
		if (ObjectDB.instance == null || ObjectDB.instance == _syncedDb || ZNetScene.instance == null || player == null) return;
		PieceTable hoe = HoeTable();
		if (hoe == null) return;
		_syncedDb = ObjectDB.instance;
		// Removing before adding keeps repeated syncs from listing a tool twice.
		hoe.m_pieces.RemoveAll(IsOurs);
		if (!MakePieces(hoe)) return;
		hoe.m_pieces.AddRange(Pieces);
		// The player's known recipes are keyed by piece name. Adding to a HashSet twice is
		// harmless.
		foreach (GameObject piece in Pieces) KnownRecipes(player).Add(piece.GetComponent<Piece>().m_name);
		Refresh(player);
	}

	/// <summary>
	/// Rebuilds the player's known recipes and available pieces lists and clears the build menu's scratch list,
	/// so the new pieces show up right away.
	/// </summary>
	private static void Refresh(Player player)
	{
		if (player == null) return;
		BuildUi menu = Hud.instance != null ? Hud.instance.m_buildUi : null;
		UpdateKnown.Invoke(player, null);
		UpdateAvailable.Invoke(player, null);
		if (menu != null) MenuScratch(menu).Clear();
	}

	/// <summary>
	/// Builds the pieces: copies of the game's own Level ground, with names, descriptions, icons and settings of
	/// their own.
	/// </summary>
	private static bool MakePieces(PieceTable table)
	{
		// Prefabs are reused across ObjectDB instances while all of them still exist; Unity's null
		// check catches destroyed ones.
		if (Pieces.Count == All.Length && Pieces.All(p => p != null)) return true;
		Pieces.Clear();
		GameObject template = table.m_pieces.FirstOrDefault(p =>
			p != null && p.name == "mud_road_v2" && p.GetComponent<TerrainOp>() != null); // the Level ground
		// otherwise any terrain piece of the table will do
		template ??= table.m_pieces.FirstOrDefault(p => p != null && p.GetComponent<TerrainOp>() != null && p.GetComponent<Piece>() != null);
		if (template == null)
		{
			Plugin.Log?.LogError("The hoe's Level ground was not found: no new terrain pieces.");
			return false;
		}

		if (_holder == null)
		{
			_holder = new("TelvoRo_TerrainTools");
			// The holder stays inactive, so the copies under it are never live in the scene and
			// their scripts do not start.
			_holder.SetActive(false);
			Object.DontDestroyOnLoad(_holder);
		}

		_icons ??= new IconSheet(typeof (Plugin).Assembly, "WoodSwap.CreativeIcons", w => Plugin.Log?.LogWarning(w));

		foreach (Tool tool in All)
		{
			GameObject copy = Object.Instantiate(template, _holder.transform, false);
			copy.name = Prefix + tool.Id;
			// Immediate rather than end-of-frame removal, so no copy is handed to the table with a
			// ZNetView still on it.
			foreach (ZNetView view in copy.GetComponentsInChildren<ZNetView>(true)) Object.DestroyImmediate(view);
			Piece piece = copy.GetComponent<Piece>();
			piece.m_name = tool.Label;
			piece.m_description = tool.Description.Replace("{step}", Plugin.StepKey.Value.ToString()) +
				$" Size: {Plugin.RadiusKey.Value} + mouse wheel. Square or round: {Plugin.SquareKey.Value}.";
			// Falls back to the template's icon when the sheet has none for this tool.
			piece.m_icon = _icons.For("terrain_" + tool.Id) ?? piece.m_icon;
			TerrainOp op = copy.GetComponent<TerrainOp>();
			op.m_spawnOnPlaced = null;
			// The copies are set to smooth only with the tool's size. What a firing really does
			// comes from ClickWith.
			TerrainOp.Settings s = op.m_settings;
			s.m_level = false;
			s.m_raise = false;
			s.m_paintCleared = false;
			s.m_smooth = true;
			s.m_smoothRadius = tool.Size;
			Pieces.Add(copy);
		}

		return true;
	}

	/// <summary>
	/// Takes the pieces out of the hoe's table and refreshes the player's lists, and removes the outline.
	/// </summary>
	internal static void Remove()
	{
		HoeTable()?.m_pieces.RemoveAll(IsOurs);
		Refresh(Player.m_localPlayer);
		// Destroy happens at frame end, so the references are cleared here at once.
		if (_holder != null) Object.Destroy(_holder);
		_holder = null;
		Pieces.Clear();
		_syncedDb = null;
		ShowParticles();
		if (_line != null) Object.Destroy(_line.gameObject);
		_line = null;
		// Clearing _failed lets the tools start again after a later Tick.
		_active = _failed = false;
	}
}
