using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace SafePortals
{
    /// Keeps enemies from picking portals as targets by clearing the portal piece's primary and random target flags. The prefab's flags are copied back when the option is turned off.
    public class Plugin : FentetorModule
    {
        private static ConfigEntry<bool> _notTargeted;
        /// <summary>
        /// Only portals that have a Piece are tracked. Dead entries are purged on each add.
        /// </summary>
        private static readonly List<TeleportWorld> Portals = new List<TeleportWorld>();

        private void Awake()
        {
            // Changing the setting applies at once to every tracked portal through
            // OnTargetsChanged.
            _notTargeted = Config.Bind("General", "Enemies ignore portals", true, "In vanilla every portal is a priority target: enemies go for it before your other buildings. On: enemies no longer choose portals to attack (they still go for you and your other buildings). A portal can still be hit by accident, e.g. by an area attack.");
            _notTargeted.SettingChanged += OnTargetsChanged;

            PatchModule(typeof(Plugin));

            // Catches portals that were already awake before the patch was applied.
            foreach (TeleportWorld portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
            {
                Add(portal);
            }
        }

        private void OnDestroy()
        {
            _notTargeted.SettingChanged -= OnTargetsChanged;
            // On unload, the flags are put back from the prefab so portals act as in vanilla
            // again.
            foreach (TeleportWorld portal in Portals)
            {
                if (portal != null)
                {
                    Restore(portal);
                }
            }
            Portals.Clear();
        }

        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        [HarmonyPostfix]
        private static void PortalLoaded(TeleportWorld __instance)
        {
            Add(__instance);
        }

        private static void Add(TeleportWorld portal)
        {
            if (portal == null || portal.GetComponent<Piece>() == null)
            {
                return;
            }

            Portals.RemoveAll(p => p == null);
            if (Portals.Contains(portal))
            {
                return;
            }
            Portals.Add(portal);
            ApplyTargets(portal);
        }

        private static void OnTargetsChanged(object sender, EventArgs e)
        {
            foreach (TeleportWorld portal in Portals)
            {
                if (portal != null)
                {
                    ApplyTargets(portal);
                }
            }
        }

        private static void ApplyTargets(TeleportWorld portal)
        {
            // Turning the option off restores the flags instead of setting them true, so both
            // flags keep whatever the prefab has.
            if (!_notTargeted.Value)
            {
                Restore(portal);
                return;
            }

            Piece piece = portal.GetComponent<Piece>();
            piece.m_primaryTarget = false;
            piece.m_randomTarget = false;
        }

        /// Copy the main target flags back from the prefab exactly, for vanilla behaviour with the option off.
        private static void Restore(TeleportWorld portal)
        {
            Piece piece = portal.GetComponent<Piece>();
            // Nothing is restored while ZNetScene is absent or the prefab lacks a Piece, so the
            // flags keep their current values then.
            GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(portal.gameObject)) : null;
            Piece prefabPiece = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (piece == null || prefabPiece == null)
            {
                return;
            }
            piece.m_primaryTarget = prefabPiece.m_primaryTarget;
            piece.m_randomTarget = prefabPiece.m_randomTarget;
        }
    }
}
