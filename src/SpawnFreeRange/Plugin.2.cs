using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using SolveRa;
using HarmonyLib;
using UnityEngine;

namespace SpawnFreeRange
{
    /// Widens every spawn-free area by a factor per kind of building: a postfix on EffectArea.IsPointInsideArea answers with a hidden placeholder area when no vanilla area holds the point but a widened one does.
    public class Plugin : FentetorModule
    {
        /// <summary>
        /// Picked by KindOf: portal first, then crafting station, then fire, else Other. The value
        /// doubles as the index into Range.
        /// </summary>
        private enum Kind { Station, Fire, Portal, Other }

        private sealed class Area
        {
            public EffectArea Effect;
            public Kind Kind;
            public float Radius;
            public float HalfHeight;
        }

        /// <summary>
        /// Portals get a fixed half height, so their area becomes a column 200 m tall whatever
        /// their own collider is.
        /// </summary>
        private const float PortalHalfHeight = 100f;

        // One multiplier of the vanilla range per kind of building.
        private static readonly ConfigEntry<float>[] Range = new ConfigEntry<float>[4];

        /// <summary>
        /// Areas and Known are filled both by the scan in Awake and by the EffectArea.Awake
        /// postfix. Known keeps an area from being added twice when both see it.
        /// </summary>
        private static readonly List<Area> Areas = new List<Area>();
        private static readonly HashSet<EffectArea> Known = new HashSet<EffectArea>();
        private static GameObject _holder;
        private static EffectArea _baseAnswer;

        private void Awake()
        {
            Range[(int)Kind.Station] = Bind("Workbenches and crafting stations", 2f, "Workbench, forge, artisan table, black forge, galdr table and other crafting stations (20 m in vanilla).");
            Range[(int)Kind.Fire] = Bind("Campfires and fires", 2f, "Campfires (25 m in vanilla), hearths and bonfires (30 m), torches, braziers and other fires (mostly 20 m).");
            Range[(int)Kind.Portal] = Bind("Portals", 2f, "Portals (20 m in vanilla, as a ball). Here a column like a workbench, so nothing spawns below a portal on a tower or a cliff either.");
            Range[(int)Kind.Other] = Bind("Other buildings", 1f, "Everything else with a spawn-free area: beds, smelters, kilns, ovens, guard stones and more (mostly 20 m).");

            // The holder stays inactive, so the placeholder area it carries is never live in the
            // world. It only serves as a non-null answer.
            _holder = new GameObject("Fentetor Spawn-Free Range");
            _holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(_holder);
            _baseAnswer = _holder.AddComponent<EffectArea>();
            _baseAnswer.m_type = EffectArea.Type.PlayerBase;

            PatchModule(typeof(Plugin));

            foreach (EffectArea area in EffectArea.GetAllAreas())
            {
                Add(area);
            }
        }

        private ConfigEntry<float> Bind(string key, float value, string what)
        {
            // Values are clamped to 1..5. With 1, a station, fire or other area is skipped in
            // Wider, because vanilla already covers it.
            return Config.Bind("Range", key, value, new ConfigDescription("How far enemies stay from spawning around these, times their vanilla range: 2 = twice as far, 1 = vanilla. " + what, new AcceptableValueRange<float>(1f, 5f)));
        }

        private void OnDestroy()
        {
            Areas.Clear();
            Known.Clear();
            if (_holder != null)
            {
                UnityEngine.Object.Destroy(_holder);
            }
        }

        [HarmonyPatch(typeof(EffectArea), "Awake")]
        [HarmonyPostfix]
        private static void AreaLoaded(EffectArea __instance)
        {
            Add(__instance);
        }

        private static void Add(EffectArea effect)
        {
            // Only PlayerBase areas count. The placeholder and areas already added are skipped, so
            // a duplicate Awake call does nothing.
            if (effect == null || (effect.m_type & EffectArea.Type.PlayerBase) == 0 || effect == _baseAnswer || Known.Contains(effect))
            {
                return;
            }

            Collider collider = effect.GetComponent<Collider>();
            // The radius uses only the x scale, which assumes uniform scale on x and z.
            float scale = effect.transform.lossyScale.x;
            Area area = new Area { Effect = effect, Kind = KindOf(effect) };
            if (collider is SphereCollider sphere)
            {
                area.Radius = sphere.radius * scale;
            }
            else if (collider is CapsuleCollider capsule)
            {
                area.Radius = capsule.radius * scale;
                // A capsule gets a vertical half height, so Wider tests it as a column instead of
                // a ball.
                area.HalfHeight = capsule.height * effect.transform.lossyScale.y / 2f;
            }
            else
            {
                // Colliders other than a sphere or a capsule are ignored, and so is a radius of
                // zero.
                return;
            }
            if (area.Kind == Kind.Portal)
            {
                area.HalfHeight = PortalHalfHeight;
            }
            if (area.Radius <= 0f)
            {
                return;
            }

            // Destroyed areas compare equal to null in Unity. They are purged here on every add,
            // which keeps both lists from growing with dead entries.
            Areas.RemoveAll(a => a.Effect == null);
            Known.RemoveWhere(e => e == null);
            Known.Add(effect);
            Areas.Add(area);
        }

        private static Kind KindOf(EffectArea effect)
        {
            // A portal that also has a station or fire parent still counts as Portal, since the
            // portal check runs first.
            if (effect.GetComponentInParent<TeleportWorld>() != null)
            {
                return Kind.Portal;
            }
            if (effect.GetComponentInParent<CraftingStation>() != null)
            {
                return Kind.Station;
            }
            if (effect.GetComponentInParent<Fireplace>() != null)
            {
                return Kind.Fire;
            }
            return Kind.Other;
        }

        [HarmonyPatch(typeof(EffectArea), nameof(EffectArea.IsPointInsideArea))]
        [HarmonyPostfix]
        private static void Wider(Vector3 p, EffectArea.Type type, ref EffectArea __result)
        {
            // This only runs when vanilla found nothing. A real area the game returned is never
            // replaced.
            if ((type & EffectArea.Type.PlayerBase) == 0 || Areas.Count == 0 || __result != null)
            {
                return;
            }
            for (int i = 0; i < Areas.Count; i++)
            {
                Area area = Areas[i];
                float range = Range[(int)area.Kind].Value;
                // Portals are tested even at a range of 1, because their column shape is wider
                // than the vanilla ball.
                if (range <= 1f && area.Kind != Kind.Portal)
                {
                    continue;
                }
                if (area.Effect == null)
                {
                    continue;
                }
                Vector3 delta = area.Effect.transform.position - p;
                float radius = area.Radius * range;
                // A column test works like this: with a radius of 20 and a range of 2, a point 35
                // m away horizontally and 50 m below a portal is inside, since 35 ≤ 40 and 50 ≤
                // 100.
                bool inside = area.HalfHeight > 0f
                    ? delta.x * delta.x + delta.z * delta.z <= radius * radius && Mathf.Abs(delta.y) <= area.HalfHeight
                    : delta.sqrMagnitude <= radius * radius;
                if (inside)
                {
                    // Callers get the placeholder area, not the real widened one.
                    __result = _baseAnswer;
                    return;
                }
            }
        }
    }
}
