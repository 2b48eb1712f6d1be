/*
 * Stops enemies from picking portal pieces as attack targets, and can let the Sacrificial Blood
 * pass an inventory teleport check. Every portal found at load or created later goes into one
 * static list. ApplyTargets clears the Piece's primary and random target flags while the setting
 * is on, and Restore copies them back from the prefab's Piece when it is off. A config change
 * reapplies the flags to every listed portal, and unloading restores them all. A separate postfix
 * on Inventory.IsTeleportable can turn a refusal into a pass.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SafePortals
{
    public class Plugin : SolveRa.FentetorModule
    {
        /// <summary>
        /// Item m_name that StoneBlood exempts from the tool-tier block.
        /// </summary>
        const string SacrificialBlood = "$item_frozenking_drop";
        /// <summary>
        /// Portals seen so far, from the scene scan in Awake and the TeleportWorld.Awake postfix;
        /// destroyed entries are pruned in Add and skipped in the loops.
        /// </summary>
        static readonly List<TeleportWorld> Portals = new List<TeleportWorld>();

        static BepInEx.Configuration.ConfigEntry<bool> _notTargeted;
        static BepInEx.Configuration.ConfigEntry<bool> _stoneBlood;

        void Awake()
        {
            _notTargeted = Config.Bind("General", "Enemies ignore portals", true,
                "In vanilla every portal is a priority target: enemies go for it before your other buildings. On: enemies no longer choose portals to attack (they still go for you and your other buildings). A portal can still be hit by accident, e.g. by an area attack.");
            // Unsubscribed in OnDestroy, so an unloaded module no longer rewrites portal flags.
            _notTargeted.SettingChanged += OnTargetsChanged;
            _stoneBlood = Config.Bind("General", "Stone portals allow Sacrificial Blood", false,
                "The Sacrificial Blood goes through no portal at all in vanilla, so it has to be carried by boat or on foot. On: stone portals let it through.");

            PatchModule(typeof(Plugin));
            // Portals that already exist when the patch goes in never run the Awake postfix, so
            // they are collected here.
            foreach (var portal in UnityEngine.Object.FindObjectsByType<TeleportWorld>(FindObjectsSortMode.None))
                Add(portal);
        }

        void OnDestroy()
        {
            _notTargeted.SettingChanged -= OnTargetsChanged;
            // Puts every live portal back to its prefab values, so unloading leaves vanilla
            // targeting.
            foreach (var portal in Portals)
                if (portal != null) Restore(portal);
            Portals.Clear();
        }

        // ---------- adding pieces as they are loaded ----------

        [HarmonyPatch(typeof(TeleportWorld), "Awake")]
        [HarmonyPostfix]
        static void PortalLoaded(TeleportWorld __instance) { Add(__instance); }

        // ---------- Sacrificial Blood through stone ----------

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.IsTeleportable))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        static void StoneBlood(Inventory __instance, bool allowAllItems, ref bool __result)
        {
            // Acts only when the original call refused, allowAllItems was passed, and the setting
            // is on.
            if (__result || !allowAllItems || !_stoneBlood.Value) return;
            // The first item with tool tier 1000 or more and another name returns early and leaves
            // the refusal. For example, an inventory holding the blood plus one other such item
            // stays blocked.
            foreach (var item in __instance.GetAllItems())
                if (item.m_shared.m_toolTier >= 1000 && item.m_shared.m_name != SacrificialBlood) return; // any other such item still blocks
            // At this point every item with that tier is the Sacrificial Blood, or there is none.
            __result = true;
        }

        // ---------- who wants this portal ----------

        static void Add(TeleportWorld portal)
        {
            // Skipped without a Piece, because ApplyTargets and Restore read it.
            if (portal == null || portal.GetComponent<Piece>() == null) return;
            Portals.RemoveAll(p => p == null);
            // The scene scan and the Awake postfix can report the same portal, so it is listed
            // once.
            if (Portals.Contains(portal)) return;
            Portals.Add(portal);
            ApplyTargets(portal);
        }

        static void OnTargetsChanged(object sender, EventArgs e)
        {
            foreach (var portal in Portals)
                if (portal != null) ApplyTargets(portal);
        }

        static void ApplyTargets(TeleportWorld portal)
        {
            // With the setting off, the prefab's values come back instead of being left cleared.
            if (!_notTargeted.Value) { Restore(portal); return; }
            var target = portal.GetComponent<Piece>();
            target.m_primaryTarget = false;
            target.m_randomTarget = false;
        }

        // The piece's own prefab holds the original values.
        static void Restore(TeleportWorld portal)
        {
            var target = portal.GetComponent<Piece>();
            // The prefab is found by the instance's prefab name. Without a ZNetScene or a matching
            // prefab, Restore changes nothing.
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(portal.gameObject)) : null;
            Piece original = prefab != null ? prefab.GetComponent<Piece>() : null;
            if (target == null || original == null) return;
            target.m_primaryTarget = original.m_primaryTarget;
            target.m_randomTarget = original.m_randomTarget;
        }
    }
}
