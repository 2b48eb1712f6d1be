/*
 * Sends a local player's hoe or cultivator click with its tool size and shape, and replays it on
 * the peer that owns the terrain. The PlacePiece prefix stores the click from Tools.ClickWith in
 * _placing. The TerrainOp.Awake prefix uses it up: it reshapes the op, records it in Marked,
 * applies it to nearby heightmaps and destroys the op object. The ApplyOperation prefix turns
 * every application of a marked op into an RPC: the fields the game reads, then a tagged trailer
 * with the extra data. On the owner, the RPC prefix rebuilds the settings from the trailer and
 * sets Current while DoOperation runs. Packets without the tag fall back to the game's own
 * handler.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LevelStrength
{
	/// <summary>Sends tool clicks with their sizes and shape to the terrain's owner and replays them there.</summary>
	internal static class Sending
	{
		/// <summary>
		/// Receiving checks both this marker and Format; if either does not match, the packet is
		/// handed back to the game's own handler.
		/// </summary>
		private  const    int                                                   Magic = 0x44544F31; // "DTO1"
		private  const    byte                                                  Format = 1;
		[ThreadStatic]
		internal static   OpData                                                Current;            // the click being replayed right now
		/// <summary>
		/// Holds a click only between the PlacePiece prefix and the next TerrainOp.Awake.
		/// </summary>
		private static    OpData                                                _placing;
		private static    bool                                                  _unknownLogged;
		/// <summary>
		/// Tells Send which ApplyOperation calls need the extra trailer; it is emptied after every
		/// PlacePiece.
		/// </summary>
		private static    readonly Dictionary<TerrainOp, OpData>                Marked = new Dictionary<TerrainOp, OpData>();
		private static    readonly MethodInfo                                   OnPlaced = AccessTools.Method(typeof(TerrainOp), "OnPlaced");
		private static    readonly MethodInfo                                   DoOperation = AccessTools.Method(typeof(TerrainComp), "DoOperation");
		/// <summary>
		/// Used by SettingsFor to make a shallow copy, so the settings shared by the known piece
		/// are never changed.
		/// </summary>
		private static    readonly MethodInfo                                   Clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

		internal static void Reset()
		{
			_placing = null;
			Current = null;
			Marked.Clear();
		}

		[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
		[HarmonyPrefix]
		private static void Placing(Player __instance, Piece piece, Vector3 pos)
		{
			// Cleared first so that a click from an earlier placement cannot attach to this one.
			_placing = null;
			if (__instance == Player.m_localPlayer && piece != null) _placing = Tools.ClickWith(piece, pos);
		}

		[HarmonyPatch(typeof(Player), nameof(Player.PlacePiece))]
		[HarmonyFinalizer]
		private static Exception Placed(Exception __exception)
		{
			_placing = null;
			Marked.Clear();
			return __exception;
		}

		[HarmonyPatch(typeof(TerrainOp), "Awake")]
		[HarmonyPrefix]
		[HarmonyPriority(Priority.First)]
		private static bool Waking(TerrainOp __instance)
		{
			OpData op = _placing;
			// An op woken outside a tracked placement, or while terrain ops are disabled, goes
			// through the game's own Awake.
			if (op == null || TerrainOp.m_forceDisableTerrainOps) return true;
			// Cleared before use, so only the first TerrainOp woken during a placement receives
			// the click.
			_placing = null;
			try
			{
				Shape(__instance.m_settings, op);
				Marked[__instance] = op;
				var all = new List<Heightmap>();
				// Searches one metre past the op's reach so that neighbouring heightmaps at the
				// edge are included.
				Heightmap.FindHeightmap(__instance.transform.position, op.Reach + 1f, all);
				foreach (Heightmap close in all)
				{
					TerrainComp comp = close.GetAndCreateTerrainCompiler();
					if (comp != null) comp.ApplyOperation(__instance);
				}
				OnPlaced?.Invoke(__instance, null);
			}
			catch (Exception e)
			{
				Plugin.Log?.LogWarning("Terrain tool click failed: " + e);
			}
			// The object is destroyed and the original Awake is skipped, even if applying failed,
			// so the op is never applied a second time.
			UnityEngine.Object.Destroy(__instance.gameObject);
			return false;
		}

		/// <summary>Scales the hoe op's radii to the tool's size, or turns another tool's op into a smoothing op of its reach.</summary>
		private static void Shape(TerrainOp.Settings s, OpData op)
		{
			if (op.Kind == OpKind.Hoe)
			{
				// For example, with a base radius of 2 and a tool size of 5 the scale is 2.5, so a
				// level radius of 2 becomes 5; a base radius of 0 keeps a scale of 1.
				float scale = op.BaseRadius > 0 ? op.Radius / op.BaseRadius : 1f;
				s.m_levelRadius  *= scale;
				s.m_raiseRadius  *= scale;
				s.m_smoothRadius *= scale;
				s.m_paintRadius  *= scale;
				if (op.Square) s.m_square = true;
				return;
			}
			// Any other tool keeps only smoothing, over the click's reach.
			s.m_level       = false;
			s.m_raise       = false;
			s.m_paintCleared = false;
			s.m_smooth      = true;
			s.m_smoothRadius = op.Reach;
			s.m_square      = op.Square;
		}

		[HarmonyPatch(typeof(TerrainComp), nameof(TerrainComp.ApplyOperation))]
		[HarmonyPrefix]
		private static bool Send(TerrainComp __instance, TerrainOp modifier)
		{
			OpData op;
			// Ops that Waking did not mark are sent the game's own way.
			if (modifier == null || !Marked.TryGetValue(modifier, out op)) return true;
			ZNetView view = Terrain.View(__instance);
			if (view == null || !view.IsValid()) return true;
			TerrainOp.Settings s = modifier.m_settings;
			var pkg = new ZPackage();
			// Receiving reads these fields in this order, then one int, before it looks for the
			// trailer.
			pkg.Write(modifier.transform.position);
			pkg.Write(s.m_rotation);
			if (s.m_rotation) pkg.Write(modifier.transform.forward);
			s.Serialize(pkg, modifier.gameObject);
			// These extra values the vanilla clicks do not send: which of the op's jobs are on, and every tool's size and shape.
			pkg.Write(Magic);
			pkg.Write(Format);
			pkg.Write((byte)op.Kind);
			pkg.Write(op.Id);
			// Bit flags: 1 level, 2 raise, 4 smooth, 8 paint, 16 square; for example level, smooth
			// and square give 1 + 4 + 16 = 21.
			pkg.Write((byte)((s.m_level ? 1 : 0) | (s.m_raise ? 2 : 0) | (s.m_smooth ? 4 : 0) | (s.m_paintCleared ? 8 : 0) | (op.Square ? 16 : 0)));
			pkg.Write(s.m_levelRadius);
			pkg.Write(s.m_raiseRadius);
			pkg.Write(s.m_smoothRadius);
			pkg.Write(s.m_paintRadius);
			pkg.Write(op.Radius);
			pkg.Write(op.A);
			pkg.Write(op.B);
			pkg.Write(op.C);
			pkg.Write(op.Delta);
			pkg.Write(op.Strength);
			view.InvokeRPC("RPC_ApplyOperation", pkg);
			return false;
		}

		[HarmonyPatch(typeof(TerrainComp), "RPC_ApplyOperation")]
		[HarmonyPrefix]
		private static bool Receiving(TerrainComp __instance, ZPackage pkg)
		{
			ZNetView view = Terrain.View(__instance);
			// Only the owner replays the click; an empty package, an invalid view or a non-owner
			// is left to the game's handler.
			if (pkg == null || view == null || !view.IsValid() || !view.IsOwner()) return true;
			// Saved so that every fallback can rewind and let the game read the package from its
			// start.
			int start = pkg.GetPos();
			Vector3 pos, fwd;
			OpData op;
			TerrainOp.Settings s;
			try
			{
				pos = pkg.ReadVector3();
				fwd = Vector3.zero;
				if (pkg.ReadBool()) fwd = pkg.ReadVector3();
				int hash = pkg.ReadInt();
				// Fewer than 4 bytes left after the int means there is no trailer, which is a
				// plain click.
				if (pkg.Size() - pkg.GetPos() < 4 || pkg.ReadInt() != Magic || pkg.ReadByte() != Format) { pkg.SetPos(start); return true; }
				op = new OpData { Kind = (OpKind)pkg.ReadByte(), Id = pkg.ReadInt() };
				byte flags = pkg.ReadByte();
				float lr = pkg.ReadSingle(), rr = pkg.ReadSingle(), sr = pkg.ReadSingle(), pr = pkg.ReadSingle();
				op.Radius = pkg.ReadSingle();
				op.A = pkg.ReadSingle();
				op.B = pkg.ReadSingle();
				op.C = pkg.ReadSingle();
				op.Delta = pkg.ReadSingle();
				// Strength is kept in the 0 to 1 range, whatever the sender wrote.
				op.Strength = Mathf.Clamp01(pkg.ReadSingle());
				op.Square = (flags & 16) != 0;
				s = SettingsFor(hash, op, flags, lr, rr, sr, pr);
			}
			catch (Exception e)
			{
				Plugin.Log?.LogWarning("Unreadable terrain tool click: " + e.Message);
				pkg.SetPos(start);
				return true;
			}
			// A hoe click for an unknown piece is used up and dropped, and the game's handler does
			// not run either.
			if (s == null) return false; // an unknown op
			// Current lets patches inside DoOperation read this click; the finally clears it even
			// when the call throws.
			Current = op;
			try
			{
				DoOperation.Invoke(__instance, new object[] { pos, fwd, s });
			}
			catch (Exception e)
			{
				// Errors from a reflection call arrive wrapped, so the inner exception is logged
				// when there is one.
				Plugin.Log?.LogWarning("Terrain tool click failed: " + (e.InnerException ?? e));
			}
			finally
			{
				Current = null;
			}

			return false;
		}

		/// <summary>A copy of the placed piece's own op with this click's tools settings and radii (clamped to the max radius setting), or null when the piece is not one this game knows.</summary>
		private static TerrainOp.Settings SettingsFor(int hash, OpData op, byte flags, float levelRadius, float raiseRadius, float smoothRadius, float paintRadius)
		{
			// Falls back to 30 m when the setting is not bound.
			float max = Plugin.MaxRadius?.Value ?? 30f;
			if (op.Kind != OpKind.Hoe)
			{
				// Size and delta from a non-hoe click are clamped before its smoothing settings
				// are built.
				op.Radius = Mathf.Clamp(op.Radius, 0.5f, max);
				op.Delta = Mathf.Clamp(op.Delta, -2f, 2f);
				return new TerrainOp.Settings { m_level = false, m_raise = false, m_paintCleared = false, m_smooth = true, m_smoothRadius = op.Reach, m_square = op.Square };
			}
			if (ObjectDB.instance == null || !ObjectDB.instance.TryGetTerrainOp(hash, out TerrainOp piece) || piece == null)
			{
				// Logs only once per session, however many unknown clicks arrive.
				if (!_unknownLogged) Plugin.Log?.LogWarning("A terrain tool click for a piece this game does not know: ignored.");
				_unknownLogged = true;
				return null;
			}
			TerrainOp.Settings s = piece.m_settings;
			var settings = (TerrainOp.Settings)Clone.Invoke(s, null);
			settings.m_level = (flags & 1) != 0;
			settings.m_raise = (flags & 2) != 0;
			settings.m_smooth = (flags & 4) != 0;
			settings.m_paintCleared = (flags & 8) != 0;
			// The upper limit is the larger of the max radius and the piece's own radius: with a
			// max of 30 and a piece radius of 2.5, 45 becomes 30 and 0.05 becomes 0.1.
			settings.m_levelRadius  = Mathf.Clamp(levelRadius,  0.1f, Mathf.Max(max, s.m_levelRadius));
			settings.m_raiseRadius  = Mathf.Clamp(raiseRadius,  0.1f, Mathf.Max(max, s.m_raiseRadius));
			settings.m_smoothRadius = Mathf.Clamp(smoothRadius, 0.1f, Mathf.Max(max, s.m_smoothRadius));
			settings.m_paintRadius  = Mathf.Clamp(paintRadius,  0.1f, Mathf.Max(max, s.m_paintRadius));
			// Square can only be turned on here; a piece that is square on its own stays square.
			if (op.Square) settings.m_square = true;
			return settings;
		}
	}
}
