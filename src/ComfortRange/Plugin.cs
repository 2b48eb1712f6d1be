using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace ComfortRange {
    /// <summary>
    /// Fentetor's Comfort Range: every kind of comfort piece gets its own range, from 10% to 500% of the game's own 10 m,
    /// within which it still counts for the player's comfort.
    /// </summary>
    public class Plugin : FentetorModule {
        public const string Guid = "fentetor.valheim.comfortrange";
        public const string Name = "Fentetor's Comfort Range";
        public const string Version = "1.0.0";

        private const float GameRange = 10f;

        /// <summary>The kinds of comfort pieces, with what a player sees when choosing their range.</summary>
        private static readonly Dictionary<Piece.ComfortGroup, string> Kinds = new Dictionary<Piece.ComfortGroup, string> {
            { Piece.ComfortGroup.Fire, "Fires (campfire, bonfire, hearth, ...)" },
            { Piece.ComfortGroup.Bed, "Beds" },
            { Piece.ComfortGroup.Banner, "Banners" },
            { Piece.ComfortGroup.Chair, "Chairs, stools, benches and thrones" },
            { Piece.ComfortGroup.Table, "Tables" },
            { Piece.ComfortGroup.Rug, "Rugs" },
            { Piece.ComfortGroup.Display, "The game's Display group" },
            { Piece.ComfortGroup.Decor, "The game's Decor group" },
            { Piece.ComfortGroup.Garland, "Garlands" },
            { Piece.ComfortGroup.Lantern, "Lanterns" },
            { Piece.ComfortGroup.Leisure, "The game's Leisure group (hot tub, ...)" },
        };

        private static readonly Dictionary<Piece.ComfortGroup, ConfigEntry<int>> Ranges = new Dictionary<Piece.ComfortGroup, ConfigEntry<int>>();

        // the game's static bookkeeping, read at runtime (instead of copied) so that nothing else is changed
        private static HashSet< Piece > _allComfort;                     // all existing comfort pieces
        private static List< Piece > _temp;                              // the game's shared result list of nearby comfort pieces
        private static FieldInfo _ghostLayer;

        private void Awake() {
            // Every enum value gets a setting, including None and groups missing from Kinds, so
            // each group a piece can carry has a range.
            foreach( Piece.ComfortGroup kind in System.Enum.GetValues( typeof( Piece.ComfortGroup ) ) ) {
                string group = kind == Piece.ComfortGroup.None ? "Other" : kind.ToString();
                string label = Kinds.TryGetValue( kind, out string k ) ? k : ( kind == Piece.ComfortGroup.None ? "Comfort pieces without a group of their own (each kind counts once)" : $"The game's { kind } group" );
                Ranges[ kind ] = Config.Bind( "Range", group + " (%)", 100, new ConfigDescription(
                    label + ": how far away they still count for comfort. 100% = the game's own 10 m, 200% = 20 m.",
                    new AcceptableValueRange< int >( 10, 500 ) ) );
            }

            FieldInfo fComfort = AccessTools.Field( typeof( Piece ), "s_allComfortPieces" );
            FieldInfo fTemp    = AccessTools.Field( typeof( SE_Rested ), "s_tempPieces" );
            _ghostLayer        = AccessTools.Field( typeof( Piece ), "s_ghostLayer" );
            _allComfort        = fComfort?.GetValue( null ) as HashSet< Piece >;
            _temp              = fTemp?.GetValue( null ) as List< Piece >;
            // Nearby uses both without a null check, so without them the patch is never applied.
            if( _allComfort == null || _temp == null ) {
                Logger.LogWarning( "The game's list of comfort pieces was not found (game update?): comfort ranges stay as in the game." );
                return;
            }

            PatchModule( typeof( Plugin ) );
        }

        // no ranges changed: don't touch the game
        private static bool AllAtGameRange() {
            foreach( ConfigEntry< int > entry in Ranges.Values ) {
                if( entry.Value != 100 ) {
                    return false;
                }
            }
            return true;
        }

        [HarmonyPatch( typeof( SE_Rested ), "GetNearbyComfortPieces" )]
        [HarmonyPrefix]
        private static bool Nearby( Vector3 point, ref List< Piece > __result ) {
            // Read on every call, so a changed setting takes effect on the next lookup; returning
            // true runs the game's own method.
            if( AllAtGameRange() ) {
                return true;
            }

            // -1 matches no Unity layer, so if the field is missing no piece is skipped.
            int ghostLayer = _ghostLayer != null ? ( int ) _ghostLayer.GetValue( null ) : -1;
            // the game's own approach: check all comfort pieces and remember those that are near enough to the point -
            // except that each kind now has its own range
            _temp.Clear();
            foreach( Piece piece in _allComfort ) {
                // Unity's == also treats destroyed pieces still left in the set as null.
                if( piece == null || piece.gameObject.layer == ghostLayer ) {
                    continue;
                }

                // A percentage becomes metres: 150% gives 10 * 150 / 100 = 15 m, 10% gives 1 m. A
                // group without a setting keeps 10 m.
                float range = Ranges.TryGetValue( piece.m_comfortGroup, out ConfigEntry< int > entry ) ? GameRange * entry.Value / 100f : GameRange;
                // Strictly less than: a piece exactly at the range does not count.
                if( Vector3.Distance( point, piece.transform.position ) < range ) {
                    _temp.Add( piece );
                }
            }

            // The same shared list is returned on every call, so its contents change with the next
            // call.
            __result = _temp;
            // false skips the game's own method.
            return false;
        }
    }
}
