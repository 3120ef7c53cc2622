/*
 * Moves dropped items that leave the map back onto the stage's ground nodes, acting only on the
 * host. Two paths lead there: a prefix on MapZone catches a pickup that touches an out-of-bounds
 * zone, and a postfix on droplet Start attaches a FallWatcher that checks every physics step
 * against the lowest ground-node height. Both paths call Rescue, which picks the nearest ground
 * node without a ceiling, or else any nearest node, and teleports the item there. The lowest
 * height is cached in static fields and recomputed only when the stage's node graph changes. Risk
 * Of Options settings are registered only when that plugin is loaded.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using RoR2.Navigation;
using UnityEngine;
using UnityEngine.Networking;

namespace OutOfBoundsItemsFixAgain
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInDependency(RiskOfOptionsCompat.Guid, BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "com.Torvitia.OutOfBoundsItemsFixAgain";
        public const string Name = "OutOfBoundsItemsFixAgain";
        public const string Version = "1.0.3";

        /// <summary>
        /// Set in Awake, together with DebugLogging. Trace and Rescue read both, so neither may run
        /// before Awake.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        internal static BepInEx.Configuration.ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// The graph that lowestGroundY was computed for. A new stage brings a different graph,
        /// which forces a recount. All FallWatchers share this cache.
        /// </summary>
        private static NodeGraph lowestGroundFor;
        private static float lowestGroundY;

        private void Awake()
        {
            Log = Logger;
            DebugLogging = Config.Bind("Debug", "Debug Logging", false,
                "Log every rescued item and every skipped case to the BepInEx console and LogOutput.log.");

            var harmony = new Harmony(Guid);
            // Only the attributed methods of this class are patched, and two are expected. The log
            // reports the actual count so that a failed patch shows up.
            harmony.CreateClassProcessor(typeof(Plugin)).Patch();
            Log.LogInfo($"Loaded. Patched {harmony.GetPatchedMethods().Count()} of 2 methods. Debug logging {(DebugLogging.Value ? "on" : "off")}.");

            // The presence check comes before the call, so Register, and with it the Risk Of
            // Options assembly, is only reached when that plugin is loaded. Any failure there only
            // costs the settings menu.
            if (Chainloader.PluginInfos.ContainsKey(RiskOfOptionsCompat.Guid))
                try { RiskOfOptionsCompat.Register(); }
                catch (System.Exception ex) { Log.LogWarning($"Could not add Risk Of Options settings, use the config file instead: {ex.Message}"); }
        }

        internal static void Trace(string message)
        {
            if (DebugLogging.Value)
                Log.LogInfo(message);
        }

        // A dropped item is a PickupDropletController (or GenericPickupController once
        // it has landed), a choice pickup instead carries a PickupPickerController.
        [HarmonyPrefix, HarmonyPatch(typeof(MapZone), "TryZoneStart")]
        private static void MapZone_TryZoneStart(MapZone __instance, Collider other)
        {
            if (!other || __instance.zoneType != MapZone.ZoneType.OutOfBounds)
                return;
            var go = FindPickup(other);
            if (!go)
                return;
            if (!NetworkServer.active)
            {
                Trace($"{go.name} hit out-of-bounds zone '{__instance.name}', ignored: not the host.");
                return;
            }
            // A zone that fires on exit also fires when a collider merely leaves it. If the item's
            // position still lies inside the zone, the item has not left it, so nothing happens.
            if (__instance.triggerType == MapZone.TriggerType.TriggerExit && __instance.IsPointInsideMapZone(go.transform.position))
            {
                Trace($"{go.name} left zone '{__instance.name}' but is still inside it, ignored.");
                return;
            }
            Rescue(go, $"out-of-bounds zone '{__instance.name}'");
        }

        // Watch every dropped item, so one that falls past every zone is still caught.
        [HarmonyPostfix, HarmonyPatch(typeof(PickupDropletController), "Start")]
        private static void PickupDropletController_Start(PickupDropletController __instance)
        {
            // Watchers exist only on the host, matching the host-only rescue.
            if (NetworkServer.active && __instance)
                __instance.gameObject.AddComponent<FallWatcher>();
        }

        internal static GameObject FindPickup(Collider other)
        {
            // The droplet is tried first, then the landed pickup, then the choice pickup. The
            // first one found in the collider's parents wins.
            Component pickup = (Component)other.GetComponentInParent<PickupDropletController>()
                ?? (Component)other.GetComponentInParent<GenericPickupController>()
                ?? other.GetComponentInParent<PickupPickerController>();
            return pickup ? pickup.gameObject : null;
        }

        internal static NodeGraph GroundNodes() =>
            SceneInfo.instance ? SceneInfo.instance.groundNodes : null;

        internal static bool TryGetLowestGroundY(out float y)
        {
            var graph = GroundNodes();
            if (!graph)
            {
                y = 0f;
                return false;
            }
            // Scans every node once per graph. For example, nodes at y = 5, -3 and 12 give -3.
            if (graph != lowestGroundFor)
            {
                lowestGroundY = float.PositiveInfinity;
                int count = graph.GetNodeCount();
                for (int i = 0; i < count; i++)
                    if (graph.GetNodePosition(new NodeGraph.NodeIndex(i), out var pos) && pos.y < lowestGroundY)
                        lowestGroundY = pos.y;
                lowestGroundFor = graph;
            }
            y = lowestGroundY;
            // Returns false when no node yields a position, because the value then stays at
            // positive infinity.
            return !float.IsPositiveInfinity(y);
        }

        // The item is sent to the nearest ground node with no ceiling, or else to the
        // nearest ground node at all.
        internal static bool Rescue(GameObject go, string reason)
        {
            var origin = go.transform.position;
            var graph = GroundNodes();
            if (!graph)
            {
                Log.LogWarning($"Could not rescue {go.name} ({reason}): this stage has no ground nodes.");
                return false;
            }
            // Only nodes that carry NoCeiling qualify, with no flag forbidden, so the item does
            // not land under a roof.
            var node = graph.FindClosestNodeWithFlagConditions(origin, HullClassification.Human,
                NodeFlags.NoCeiling, NodeFlags.None, false);
            if (node == NodeGraph.NodeIndex.invalid)
                node = graph.FindClosestNode(origin, HullClassification.Human, float.PositiveInfinity);
            if (!graph.GetNodePosition(node, out var target))
            {
                Log.LogWarning($"Could not rescue {go.name} ({reason}): no ground node found near {origin}.");
                return false;
            }
            // Clears the falling speed so the item does not keep its downward momentum after the
            // teleport.
            if (go.TryGetComponent<Rigidbody>(out var rb))
                rb.velocity = Vector3.zero;
            // Lifts the target one unit above the node so the item is not placed right on the
            // ground surface.
            target += Vector3.up;
            TeleportHelper.TeleportGameObject(go, target);

            // Networked objects without a NetworkTransform do not sync their position to
            // clients, so they are re-spawned once at the new position.
            if (!go.GetComponent<PickupDropletController>() && !go.GetComponent<NetworkTransform>() && go.GetComponent<NetworkIdentity>())
            {
                NetworkServer.UnSpawn(go);
                NetworkServer.Spawn(go);
            }
            Trace($"Rescued {go.name} ({reason}): {origin} -> {target}.");
            return true;
        }
    }

    // Rescues a dropped item once it falls well below the lowest ground node.
    internal class FallWatcher : MonoBehaviour
    {
        /// <summary>
        /// With the lowest node at y = -3, an item is rescued once its y drops below -23.
        /// </summary>
        private const float Margin = 20f;

        private void FixedUpdate()
        {
            if (!Plugin.TryGetLowestGroundY(out var floor))
            {
                // With no ground nodes the watcher removes itself for good, and that item is never
                // watched again.
                Destroy(this);
                return;
            }
            // After a successful rescue the watcher stays on the item, so the same item can be
            // rescued again if it falls a second time.
            if (transform.position.y >= floor - Margin)
                return;
            // A failed rescue removes the watcher, so the warning is not logged again on every
            // physics step.
            if (!Plugin.Rescue(gameObject, "fell below the lowest ground"))
                Destroy(this);
        }
    }

    // Called only when Risk Of Options is installed, so that assembly is never loaded
    // otherwise.
    internal static class RiskOfOptionsCompat
    {
        public const string Guid = "com.rune580.riskofoptions";

        /// <summary>
        /// Keeping Register out of its callers means the Risk Of Options types are resolved only
        /// when Register itself runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void Register()
        {
            RiskOfOptions.ModSettingsManager.SetModDescription(
                "Items that fall out of bounds respawn on the nearest ground.", Plugin.Guid, Plugin.Name);
            RiskOfOptions.ModSettingsManager.AddOption(new RiskOfOptions.Options.CheckBoxOption(Plugin.DebugLogging), Plugin.Guid, Plugin.Name);
            var icon = LoadIcon();
            if (icon)
                RiskOfOptions.ModSettingsManager.SetModIcon(icon, Plugin.Guid, Plugin.Name);
        }

        private static Sprite LoadIcon()
        {
            // The embedded resource must be named exactly icon.png. Without it no icon is set.
            using var stream = typeof(RiskOfOptionsCompat).Assembly.GetManifestResourceStream("icon.png");
            if (stream == null)
                return null;
            var bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);
            // The 2×2 size is only a starting size, because LoadImage resizes the texture to the
            // decoded image.
            var tex = new Texture2D(2, 2);
            if (!ImageConversion.LoadImage(tex, bytes))
                return null;
            // The sprite covers the whole texture and has a centred pivot.
            return Sprite.Create(tex, new Rect(0f, 0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
        }
    }
}
