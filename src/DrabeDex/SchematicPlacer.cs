using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DrabeDex;

/// <summary>
/// Ghosted shapes of saved and imported builds: a see-through preview that follows the aim, snaps to what
/// is already built and is then pasted piece by piece. Each mod that uses it supplies its own host.
/// </summary>
internal static class SchematicPlacer
{
	/// <summary>
	/// Callbacks a mod supplies. Runner runs the coroutines, and any callback left null is skipped
	/// or replaced by a default.
	/// </summary>
	internal sealed class Host
	{
		public MonoBehaviour Runner;
		public Func<Player, bool> Allowed;
		public Func<KeyboardShortcut> FreeKey;
		public Func<float> HeightStep;
		public Func<int> GhostPieces;
		public Func<Player, Plan, bool> Check;
		public Action<bool> Placing;
		public Action<Player, Plan, List<Piece>> Done;
		public float Reach = 150f;
	}

	/// <summary>
	/// One piece to place, with its world position and rotation already worked out.
	/// </summary>
	internal sealed class Item
	{
		public Piece Piece;
		public string Prefab;
		public Vector3 Pos;
		public Quaternion Rot;
	}

	/// <summary>What a shape would place, worked out before any of it goes down.</summary>
	internal sealed class Plan
	{
		public string Name;
		public readonly List<Item> Items = new List<Item>();
		/// <summary>
		/// Prefab name to count, sorted by name, so MissingText lists the first four
		/// alphabetically.
		/// </summary>
		public readonly SortedDictionary<string, int> Missing = new SortedDictionary<string, int>();
		/// <summary>
		/// Pieces skipped because a match already stands there.
		/// </summary>
		public int AlreadyThere;
	}

	/// <summary>The emission tint given to every ghost piece.</summary>
	static readonly Color GhostTint = new Color(0.12f, 0.30f, 0.40f);

	/// <summary>Pasting more pieces than this in a frame hitches, so the paste spreads over frames.</summary>
	const int PastePerFrame = 150;

	/// <summary>How far a snapped shape may slide to line its nearest part up with a piece already built.</summary>
	const float MaxShift = 2f;

	/// <summary>Two spots that close are the same spot.</summary>
	const float Same = 0.1f;

	/// <summary>Where a prefab's own snap points sit, by local offset. They never move, so they are measured
	/// once.</summary>
	static readonly Dictionary<string, List<Vector3>> PrefabSnaps = new Dictionary<string, List<Vector3>>();

	/// <summary>Whether a prefab's snap points span as far along x as along z, so the same piece turned a
	/// quarter stands in the same place.</summary>
	static readonly Dictionary<string, bool> PrefabSquare = new Dictionary<string, bool>();

	static readonly List<Transform> SnapScratch = new List<Transform>();
	static readonly List<Piece> Around = new List<Piece>();

	/// <summary>The player's build table, to read the selected piece from.</summary>
	internal static readonly AccessTools.FieldRef<Player, PieceTable> BuildPieces = AccessTools.FieldRefAccess<Player, PieceTable>("m_buildPieces");

	/// <summary>The player's free-placement switch.</summary>
	internal static readonly AccessTools.FieldRef<Player, bool> NoPlacementCost = AccessTools.FieldRefAccess<Player, bool>("m_noPlacementCost");

	static readonly AccessTools.FieldRef<Piece, ZNetView> PieceView = AccessTools.FieldRefAccess<Piece, ZNetView>("m_nview");

	/// <summary>Every live piece in the world, read from the game's own list.</summary>
	static List<Piece> _allPieces;
	/// <summary>
	/// Cached once found. If the field cannot be read it stays null and is looked up again next
	/// time.
	/// </summary>
	static List<Piece> AllPieces => _allPieces ??= AccessTools.Field(typeof(Piece), "s_allPieces")?.GetValue(null) as List<Piece>;

	/// <summary>
	/// A piece counts only if its network view is valid.
	/// </summary>
	static bool Real(Piece piece) => piece != null && PieceView(piece) is { } view && view.IsValid();

	internal static Piece Selected(Player player)
	{
		PieceTable table = player != null ? BuildPieces(player) : null;
		return table != null ? table.GetSelectedPiece() : null;
	}

	static Host _host;
	static string _name;
	static string _file;
	static List<SchematicLibrary.Entry> _entries;
	static List<Vector3> _snaps;
	static Vector3 _size;
	static float _ground;
	static GameObject _ghost;
	static int _generation;
	static bool _building;
	static Material _boxMaterial;
	static bool _pasting;
	static bool _aimValid;
	static bool _turnKnown;
	static Vector3 _pos;
	/// <summary>
	/// A NaN x never compares as near any real base, since NaN arithmetic fails every comparison,
	/// so the first Shift after this value always recomputes.
	/// </summary>
	static Vector3 _lastBase = new Vector3(float.NaN, 0, 0);

	static Vector3 _lastShift;
	static Quaternion _rot;
	static Quaternion _lastRot;
	static bool _lastOnPiece;
	static float _wheel;
	static float _height;
	static int _lastTurn;

	/// <summary>The pieces the last paste placed.</summary>
	internal static readonly List<Piece> LastPaste = new List<Piece>();

	internal static string LastPasteName = "";

	internal static bool Chosen => _entries != null;

	internal static string ChosenFile => _file;

	internal static bool Pasting => _pasting;

	internal static void Choose(Host host, string name, string file, List<SchematicLibrary.Entry> entries, Vector3 size, float ground)
	{
		// Dropped first, so the old ghost goes even when the new choice is rejected.
		Drop();
		if (host?.Runner == null || entries == null || entries.Count == 0)
		{
			return;
		}
		_host = host;
		_name = name;
		_file = file;
		_entries = entries;
		_size = size;
		_ground = ground;
		_snaps = SnapsOf(entries);
		_height = 0f;
		_lastBase = new Vector3(float.NaN, 0f, 0f);
		host.Runner.StartCoroutine(BuildGhost(entries, size));
	}

	internal static void Drop()
	{
		_generation++;
		if (_ghost != null)
		{
			UnityEngine.Object.Destroy(_ghost);
		}
		_ghost = null;
		_entries = null;
		_file = null;
		_name = null;
		_building = false;
		_aimValid = false;
	}

	static Piece PieceOf(string name) => ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) is { } prefab ? prefab.GetComponent<Piece>() : null;

	static List<Vector3> PrefabSnapsOf(string prefab)
	{
		// Results are cached even when empty, so a prefab not found at first lookup keeps no snap
		// points from then on.
		if (PrefabSnaps.TryGetValue(prefab, out List<Vector3> known))
		{
			return known;
		}
		List<Vector3> local = new List<Vector3>();
		Piece piece = PieceOf(prefab);
		if (piece != null)
		{
			SnapScratch.Clear();
			piece.GetSnapPoints(SnapScratch);
			foreach (Transform point in SnapScratch)
			{
				local.Add(piece.transform.InverseTransformPoint(point.position));
			}
		}
		PrefabSnaps[prefab] = local;
		return local;
	}

	static List<Vector3> SnapsOf(List<SchematicLibrary.Entry> entries)
	{
		List<Vector3> world = new List<Vector3>();
		foreach (SchematicLibrary.Entry entry in entries)
		{
			foreach (Vector3 point in PrefabSnapsOf(entry.Prefab))
			{
				world.Add(entry.Pos + entry.Rot * point);
			}
		}
		return world;
	}

	static bool Square(string prefab)
	{
		if (PrefabSquare.TryGetValue(prefab, out bool known))
		{
			return known;
		}
		List<Vector3> snaps = PrefabSnapsOf(prefab);
		if (snaps.Count >= 2)
		{
			float minX = snaps.Min(p => p.x), maxX = snaps.Max(p => p.x);
			float minZ = snaps.Min(p => p.z), maxZ = snaps.Max(p => p.z);
			// Square only if the x span is over Same and within 5 cm of the z span. Snaps from -1
			// to 1 on both axes qualify; a wall with no z span does not. With fewer than two snap
			// points the result stays false and is cached.
			known = maxX - minX > Same && Mathf.Abs(maxX - minX - (maxZ - minZ)) < 0.05f;
		}
		PrefabSquare[prefab] = known;
		return known;
	}

	/// <summary>Building the ghost is one copy per piece, spread over frames; a shape with more pieces than
	/// the host allows is thinned out and boxed.</summary>
	static IEnumerator BuildGhost(List<SchematicLibrary.Entry> entries, Vector3 size)
	{
		_building = true;
		// Drop and every new build bump the generation, so an older BuildGhost still running stops
		// at its next check instead of adding to the new ghost.
		_generation++;
		int generation = _generation;
		GameObject root = new GameObject("Fentetor_SchematicGhost");
		// Kept inactive while half-built; Tick shows it once it is placed.
		root.SetActive(false);
		_ghost = root;
		// The cap is never below 50, and is 1500 when the host gives no limit.
		int cap = _host.GhostPieces != null ? Mathf.Max(50, _host.GhostPieces()) : 1500;
		// A fractional step thins the ghost evenly. With 2000 entries and a cap of 1500, step is
		// about 1.33, so indices 0, 1, 2, 4, 5, 6, 8… are used, roughly cap copies in all.
		float step = entries.Count > cap ? (float)entries.Count / cap : 1f;
		int made = 0;
		for (float i = 0; i < entries.Count; i += step)
		{
			if (generation != _generation || root == null)
			{
				yield break;
			}
			SchematicLibrary.Entry entry = entries[(int)i];
			GameObject copy = GhostCopy(entry.Prefab);
			if (copy != null)
			{
				copy.transform.SetParent(root.transform, false);
				copy.transform.localPosition = entry.Pos;
				copy.transform.localRotation = entry.Rot;
			}
			if (++made % 40 == 0)
			{
				yield return null;
			}
		}
		if (step > 1f)
		{
			Box(root, size);
		}
		if (generation == _generation)
		{
			_building = false;
		}
	}

	/// <summary>A ghost is the real prefab with everything that makes it interact stripped off.</summary>
	static GameObject GhostCopy(string name)
	{
		if (!(ZNetScene.instance != null && ZNetScene.instance.GetPrefab(name) is { } prefab))
		{
			return null;
		}
		TerrainModifier levelling = prefab.GetComponentInChildren<TerrainModifier>();
		bool wasLevelling = levelling != null && levelling.enabled;
		if (levelling != null)
		{
			// Disabled around the instantiation so the copy makes no terrain edits.
			levelling.enabled = false;
		}
		ZNetView.m_forceDisableInit = true;
		TerrainOp.m_forceDisableTerrainOps = true;
		GameObject copy;
		try
		{
			copy = UnityEngine.Object.Instantiate(prefab, new Vector3(0f, -5000f, 0f), Quaternion.identity);
		}
		finally
		{
			// Reset in finally, so an Instantiate that throws does not leave these global switches
			// on for every later object.
			ZNetView.m_forceDisableInit = false;
			TerrainOp.m_forceDisableTerrainOps = false;
			if (levelling != null)
			{
				levelling.enabled = wasLevelling;
			}
		}
		copy.name = name + " (ghost)";

		MonoBehaviour[] scripts = copy.GetComponentsInChildren<MonoBehaviour>(true);
		for (int i = scripts.Length - 1; i >= 0; i--)
		{
			if (scripts[i] != null)
			{
				UnityEngine.Object.DestroyImmediate(scripts[i]);
			}
		}
		// Joints go before rigidbodies because a joint requires its rigidbody.
		foreach (Joint joint in copy.GetComponentsInChildren<Joint>(true))
		{
			UnityEngine.Object.DestroyImmediate(joint);
		}
		foreach (Rigidbody body in copy.GetComponentsInChildren<Rigidbody>(true))
		{
			UnityEngine.Object.DestroyImmediate(body);
		}
		// Collision off entirely: a ghost has nothing to trigger and nothing to block the aiming raycast.
		foreach (Collider collider in copy.GetComponentsInChildren<Collider>(true))
		{
			UnityEngine.Object.DestroyImmediate(collider);
		}
		foreach (Light light in copy.GetComponentsInChildren<Light>(true))
		{
			UnityEngine.Object.DestroyImmediate(light);
		}
		// AudioSource and ParticleSystem by name, so this file needs no reference to their modules. Sounds
		// are removed, particles switched off.
		foreach (Component component in copy.GetComponentsInChildren<Component>(true))
		{
			if (component == null)
			{
				continue;
			}
			string typeName = component.GetType().Name;
			if (typeName == "AudioSource")
			{
				UnityEngine.Object.DestroyImmediate(component);
			}
			else if (typeName == "ParticleSystem")
			{
				// Deactivating the object also hides everything under it.
				component.gameObject.SetActive(false);
			}
		}
		int ghostLayer = LayerMask.NameToLayer("ghost");
		foreach (Transform part in copy.GetComponentsInChildren<Transform>(true))
		{
			part.gameObject.layer = ghostLayer;
		}
		if (MaterialMan.instance != null)
		{
			MaterialMan.instance.SetValue(copy, ShaderProps._EmissionColor, GhostTint);
		}
		return copy;
	}

	/// <summary>A box on the ground the shape is pasted inside, so a thinned-out ghost still shows where it
	/// will land.</summary>
	static void Box(GameObject root, Vector3 size)
	{
		Shader shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Color");
		if (shader == null)
		{
			return;
		}
		GameObject box = new GameObject("Box");
		box.transform.SetParent(root.transform, false);
		LineRenderer line = box.AddComponent<LineRenderer>();
		// One material for every box, made with the first: a box comes with each thinned-out ghost.
		if (_boxMaterial == null)
		{
			_boxMaterial = new Material(shader);
		}
		line.material = _boxMaterial;
		line.startColor = line.endColor = new Color(0.2f, 0.9f, 1f, 0.85f);
		line.startWidth = line.endWidth = 0.08f;
		line.useWorldSpace = false;
		line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
		line.receiveShadows = false;
		float x = size.x * 0.5f, z = size.z * 0.5f, height = size.y;
		Vector3 a = new Vector3(-x, 0f, -z), b = new Vector3(x, 0f, -z);
		Vector3 c = new Vector3(x, 0f, z), d = new Vector3(-x, 0f, z);
		Vector3 up = Vector3.up * height;
		Vector3[] corners =
		{
			a, b, c, d, a,
			a + up, b + up, b, b + up, c + up, c, c + up,
			d + up, d, d + up, a + up
		};
		line.positionCount = corners.Length;
		line.SetPositions(corners);
	}

	/// <summary>The ghost sits where the aim is and is turned as the build hammer turns its own. The paste
	/// uses the position and rotation the ghost was last given.</summary>
	internal static void Tick()
	{
		if (_entries == null || _host == null)
		{
			return;
		}
		// The ghost object is gone without a build running, so the choice is cleared.
		if (_ghost == null && !_building)
		{
			Drop();
			return;
		}
		Player player = Player.m_localPlayer;
		bool placing = player != null && player.InPlaceMode() && (_host.Allowed == null || _host.Allowed(player)) && !_building && !_pasting && !Windows.IsOpen && !TextInput.IsVisible() && !Menu.IsVisible();
		_aimValid = false;
		if (!placing || !Aim(player, out Vector3 point, out bool onPiece))
		{
			if (_ghost != null && _ghost.activeSelf)
			{
				_ghost.SetActive(false);
			}
			_turnKnown = false;
			return;
		}
		bool free = _host.FreeKey != null && _host.FreeKey().IsPressed();
		GameObject ghost = PlacementGhost(player);
		bool buildable = ghost != null && ghost.activeInHierarchy;
		int turn = 0;
		if (buildable)
		{
			// With the game's own placement ghost active, the game already turns on scroll, so
			// only the change in its rotation since the last tick counts. After _turnKnown is
			// reset the first tick reads 0, so a turn made meanwhile causes no jump.
			turn = _turnKnown ? PlaceRotation(player) - _lastTurn : 0;
		}
		else
		{
			// Without a buildable piece the wheel is summed here. Each time the sum passes the
			// player's threshold it gives one step and starts again.
			_wheel += ZInput.GetMouseScrollWheel();
			if (_wheel > player.m_scrollAmountThreshold)
			{
				turn = 1;
			}
			else if (_wheel < -player.m_scrollAmountThreshold)
			{
				turn = -1;
			}
			if (turn != 0)
			{
				_wheel = 0f;
			}
		}
		if (turn != 0 && free)
		{
			// With the free key held a turn raises or lowers the ghost instead.
			if (buildable)
			{
				// Undoes the turn the game just applied, so holding the free key changes height
				// only.
				PlaceRotation(player) -= turn;
			}
			_height += turn * (_host.HeightStep != null ? _host.HeightStep() : 0.25f);
			player.Message(MessageHud.MessageType.Center, string.Format("Height {0}{1:0.00} m", _height >= 0f ? "+" : "", _height));
		}
		else if (turn != 0 && !buildable)
		{
			PlaceRotation(player) += turn;
		}
		_lastTurn = PlaceRotation(player);
		_turnKnown = true;
		// Each rotation step is 22.5°, 16 to a full turn. Rotation 3 gives 67.5°.
		Quaternion rot = Quaternion.Euler(0f, 22.5f * PlaceRotation(player), 0f);
		// Off a piece the hit point is lowered by _ground and raised by the chosen height. With
		// _ground 0.5 and height 0.25, the shape's origin sits 0.25 m below the hit.
		Vector3 basePos = onPiece ? point : point + Vector3.up * (_height - _ground);
		if (onPiece)
		{
			// On a piece the shape stands on the aimed point, raised only by the chosen height.
			basePos += Vector3.up * _height;
		}
		// The free key also turns snapping off.
		Vector3 pos = free ? basePos : basePos + Shift(basePos, rot, onPiece);
		_ghost.transform.SetPositionAndRotation(pos, rot);
		if (!_ghost.activeSelf)
		{
			_ghost.SetActive(true);
		}
		_pos = pos;
		_rot = rot;
		_aimValid = true;
	}

	static bool Aim(Player player, out Vector3 point, out bool onPiece)
	{
		point = Vector3.zero;
		onPiece = false;
		GameCamera camera = GameCamera.instance;
		if (camera == null)
		{
			return false;
		}
		if (!Physics.Raycast(camera.transform.position, camera.transform.forward, out RaycastHit hit, _host.Reach, PlaceRayMask(player), QueryTriggerInteraction.Ignore))
		{
			return false;
		}
		point = hit.point;
		onPiece = hit.collider != null && hit.collider.GetComponentInParent<Piece>() != null;
		return true;
	}

	/// <summary>The shape snapped to the built world: slid the short way that lines its own snap points up
	/// with those of pieces already there. The result is kept until the aim or turn changes.</summary>
	static Vector3 Shift(Vector3 basePos, Quaternion rot, bool onPiece)
	{
		// Reuses the last result while the base moves under 1 cm and neither the turn nor the
		// surface changes.
		if ((basePos - _lastBase).sqrMagnitude < 0.0001f && rot == _lastRot && onPiece == _lastOnPiece)
		{
			return _lastShift;
		}
		_lastBase = basePos;
		_lastRot = rot;
		_lastOnPiece = onPiece;
		// Aimed at a piece, one matching snap point is enough; elsewhere two must agree.
		_lastShift = BestShift(basePos, rot, onPiece ? 1 : 2);
		return _lastShift;
	}

	/// <summary>The offset that lines up the most of the shape's snap points with built ones, at least
	/// <paramref name="need"/> of them; among equal counts the smallest move wins. Built snap points are
	/// bucketed by cell so only neighbouring cells are compared.</summary>
	static Vector3 BestShift(Vector3 basePos, Quaternion rot, int need)
	{
		if (_snaps == null || _snaps.Count == 0)
		{
			return Vector3.zero;
		}
		// The search reaches half the shape's diagonal plus the largest shift plus 1 m.
		// GetAllPiecesInRadius gets a further 4 m.
		float reach = _size.magnitude * 0.5f + MaxShift + 1f;
		Vector3 centre = basePos + Vector3.up * (_size.y * 0.5f);
		Around.Clear();
		Piece.GetAllPiecesInRadius(centre, reach + 4f, Around);
		Dictionary<Vector3Int, List<Vector3>> built = new Dictionary<Vector3Int, List<Vector3>>();
		bool any = false;
		Vector3 lowCorner = Vector3.positiveInfinity, highCorner = Vector3.negativeInfinity;
		foreach (Piece piece in Around)
		{
			if (!Real(piece))
			{
				continue;
			}
			SnapScratch.Clear();
			piece.GetSnapPoints(SnapScratch);
			foreach (Transform transform in SnapScratch)
			{
				Vector3 point = transform.position;
				Vector3Int cell = Cell(point);
				if (!built.TryGetValue(cell, out List<Vector3> inCell))
				{
					built[cell] = inCell = new List<Vector3>();
				}
				inCell.Add(point);
				lowCorner = Vector3.Min(lowCorner, point);
				highCorner = Vector3.Max(highCorner, point);
				any = true;
			}
		}
		if (!any)
		{
			return Vector3.zero;
		}
		// Own snap points outside the built points' box, widened by the largest shift, cannot match.
		lowCorner -= Vector3.one * MaxShift;
		highCorner += Vector3.one * MaxShift;
		Dictionary<Vector3Int, int> votes = new Dictionary<Vector3Int, int>();
		Dictionary<Vector3Int, Vector3> shifts = new Dictionary<Vector3Int, Vector3>();
		foreach (Vector3 own in _snaps)
		{
			Vector3 point = basePos + rot * own;
			if (point.x < lowCorner.x || point.y < lowCorner.y || point.z < lowCorner.z ||
				point.x > highCorner.x || point.y > highCorner.y || point.z > highCorner.z)
			{
				continue;
			}
			Vector3Int cell = Cell(point);
			for (int dx = -1; dx <= 1; dx++)
			{
				for (int dy = -1; dy <= 1; dy++)
				{
					for (int dz = -1; dz <= 1; dz++)
					{
						if (!built.TryGetValue(new Vector3Int(cell.x + dx, cell.y + dy, cell.z + dz), out List<Vector3> onSpot))
						{
							continue;
						}
						foreach (Vector3 builtPoint in onSpot)
						{
							Vector3 shift = builtPoint - point;
							if (shift.sqrMagnitude > MaxShift * MaxShift)
							{
								continue;
							}
							// Shifts are pooled in 5 cm buckets, so (0.51, 0, -1.02) keys as (10,
							// 0, -20). The first shift seen in a bucket stands for the whole
							// bucket.
							Vector3Int key = new Vector3Int(Mathf.RoundToInt(shift.x * 20f), Mathf.RoundToInt(shift.y * 20f), Mathf.RoundToInt(shift.z * 20f));
							votes.TryGetValue(key, out int count);
							votes[key] = count + 1;
							if (count == 0)
							{
								shifts[key] = shift;
							}
						}
					}
				}
			}
		}
		Vector3 best = Vector3.zero;
		// Starting at need - 1 means a tally must reach need votes to win. At equal votes a later
		// tally wins only with a shorter move.
		int bestVotes = need - 1;
		float bestMove = float.MaxValue;
		foreach (KeyValuePair<Vector3Int, int> tally in votes)
		{
			float move = shifts[tally.Key].sqrMagnitude;
			if (tally.Value > bestVotes || (tally.Value == bestVotes && tally.Value >= need && move < bestMove))
			{
				best = shifts[tally.Key];
				bestVotes = tally.Value;
				bestMove = move;
			}
		}
		return bestVotes >= need ? best : Vector3.zero;
	}

	/// <summary>
	/// Cells are 2 m, the same as MaxShift, so a built point within MaxShift of an own point always
	/// lies in the same or a neighbouring cell; the 3×3×3 scan in BestShift relies on that.
	/// </summary>
	static Vector3Int Cell(Vector3 p) => new Vector3Int(Mathf.FloorToInt(p.x / MaxShift), Mathf.FloorToInt(p.y / MaxShift), Mathf.FloorToInt(p.z / MaxShift));

	/// <summary>
	/// _aimValid is set only by a Tick that found an aim, so Paste uses the pose the ghost was last
	/// shown at.
	/// </summary>
	internal static bool CanPaste => _entries != null && _aimValid && _ghost != null && !_building && !_pasting;

	internal static void Paste(Player player)
	{
		if (!CanPaste || player == null || _host?.Runner == null)
		{
			return;
		}
		Plan plan = MakePlan(_pos, _rot);
		if (_host.Check != null && !_host.Check(player, plan))
		{
			return;
		}
		_host.Runner.StartCoroutine(PasteRun(player, plan));
	}

	internal static Plan MakePlan(Vector3 pos, Quaternion rot)
	{
		Plan plan = new Plan { Name = _name };
		float reach = _size.magnitude * 0.5f + 2f;
		Around.Clear();
		Piece.GetAllPiecesInRadius(pos + Vector3.up * (_size.y * 0.5f), reach + 4f, Around);
		Dictionary<Vector3Int, List<Piece>> standing = new Dictionary<Vector3Int, List<Piece>>();
		foreach (Piece piece in Around)
		{
			if (!Real(piece))
			{
				continue;
			}
			// Standing pieces are bucketed in 1 m cells. AlreadyThere checks neighbouring cells,
			// which is enough for the 0.1 m match distance.
			Vector3Int cell = Vector3Int.FloorToInt(piece.transform.position);
			if (!standing.TryGetValue(cell, out List<Piece> list))
			{
				standing[cell] = list = new List<Piece>();
			}
			list.Add(piece);
		}
		foreach (SchematicLibrary.Entry entry in _entries)
		{
			Piece prefab = PieceOf(entry.Prefab);
			if (prefab == null)
			{
				// A prefab missing from the scene is counted under its name and never placed.
				plan.Missing.TryGetValue(entry.Prefab, out int left);
				plan.Missing[entry.Prefab] = left + 1;
				continue;
			}
			Vector3 at = pos + rot * entry.Pos;
			Quaternion quat = rot * entry.Rot;
			if (AlreadyThere(standing, entry.Prefab, at, quat))
			{
				plan.AlreadyThere++;
				continue;
			}
			plan.Items.Add(new Item { Piece = prefab, Prefab = entry.Prefab, Pos = at, Rot = quat });
		}
		return plan;
	}

	/// <summary>Re-running a Paste should not stack a second copy of the same build on top of the first.</summary>
	static bool AlreadyThere(Dictionary<Vector3Int, List<Piece>> standing, string prefab, Vector3 p, Quaternion r)
	{
		Vector3Int cell = Vector3Int.FloorToInt(p);
		// Compared by up and forward axes: a piece facing either way counts, and a square one turned a
		// quarter counts too.
		Vector3 up = r * Vector3.up, fwd = r * Vector3.forward;
		for (int dx = -1; dx <= 1; dx++)
		{
			for (int dy = -1; dy <= 1; dy++)
			{
				for (int dz = -1; dz <= 1; dz++)
				{
					if (!standing.TryGetValue(new Vector3Int(cell.x + dx, cell.y + dy, cell.z + dz), out List<Piece> list))
					{
						continue;
					}
					foreach (Piece existing in list)
					{
						if (existing == null || (existing.transform.position - p).sqrMagnitude > Same * Same)
						{
							continue;
						}
						if (Utils.GetPrefabName(existing.gameObject) != prefab)
						{
							continue;
						}
						if (Vector3.Dot(existing.transform.up, up) < 0.98f)
						{
							continue;
						}
						float f = Mathf.Abs(Vector3.Dot(existing.transform.forward, fwd));
						// 0.98 is about 11° and 0.17 about 80°. Taking the absolute value lets a
						// piece turned half round still count.
						if (f > 0.98f || (f < 0.17f && Square(prefab)))
						{
							return true;
						}
					}
				}
			}
		}
		return false;
	}

	static readonly EffectList NoEffects = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] };

	/// <summary>Pieces go down lowest first, a batch per frame, so each finds what the one under it left.</summary>
	static IEnumerator PasteRun(Player player, Plan plan)
	{
		_pasting = true;
		// The player's rotation is saved and always restored, even when the paste stops early.
		int turn = PlaceRotation(player);
		int placed = 0;
		List<Piece> made = new List<Piece>();
		LastPaste.Clear();
		LastPasteName = plan.Name;
		try
		{
			foreach (Item item in plan.Items.OrderBy(x => x.Pos.y))
			{
				// The finally still runs, clearing _pasting.
				if (player == null)
				{
					yield break;
				}
				Piece prefab = item.Piece;
				EffectList placeEffect = prefab.m_placeEffect;
				// The place effect is swapped on the shared prefab itself, so it is always put
				// back in the finally below.
				if (placed > 0)
				{
					// Only the first piece plays its place effect.
					prefab.m_placeEffect = NoEffects;
				}
				// The host is told while each placement runs.
				_host?.Placing?.Invoke(true);
				try
				{
					player.PlacePiece(prefab, item.Pos, item.Rot, false, false);
					List<Piece> pieces = AllPieces;
					// The newest entry of the game's piece list is taken as the piece just placed.
					// It is kept only when its prefab name matches.
					Piece just = pieces != null && pieces.Count > 0 ? pieces[pieces.Count - 1] : null;
					if (just != null && Utils.GetPrefabName(just.gameObject) == item.Prefab)
					{
						made.Add(just);
					}
				}
				finally
				{
					_host?.Placing?.Invoke(false);
					prefab.m_placeEffect = placeEffect;
				}
				// Yields every PastePerFrame pieces, so 400 pieces take three frames.
				if (++placed % PastePerFrame == 0)
				{
					yield return null;
				}
			}
		}
		finally
		{
			_pasting = false;
			if (player != null)
			{
				PlaceRotation(player) = turn;
			}
			LastPaste.AddRange(made);
		}
		// The snap is worked out afresh, against the pieces just placed.
		_lastBase = new Vector3(float.NaN, 0f, 0f);
		_host?.Done?.Invoke(player, plan, made);
	}

	internal static string MissingText(Plan plan)
	{
		if (plan.Missing.Count == 0)
		{
			return "";
		}
		// With Missing {A: 3, B: 1} this gives "4 left out, from mods not installed: A, B".
		return $"{plan.Missing.Values.Sum()} left out, from mods not installed: " +
			   string.Join(", ", plan.Missing.Keys.Take(4)) + (plan.Missing.Count > 4 ? ", ..." : "");
	}

	internal static readonly AccessTools.FieldRef<Player, int> PlaceRotation = AccessTools.FieldRefAccess<Player, int>("m_placeRotation");
	internal static readonly AccessTools.FieldRef<Player, GameObject> PlacementGhost = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");
	internal static readonly AccessTools.FieldRef<Player, int> PlaceRayMask = AccessTools.FieldRefAccess<Player, int>("m_placeRayMask");
}
