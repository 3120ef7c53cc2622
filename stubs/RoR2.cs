// Stand-in for the game (RoR2, RoR2.Navigation): what the plug-in calls or patches.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using RoR2.Navigation;
using UnityEngine;

namespace RoR2
{
    public class MapZone : MonoBehaviour
    {
        public enum ZoneType { OutOfBounds }
        public enum TriggerType { TriggerEnter, TriggerExit }

        public ZoneType zoneType;
        public TriggerType triggerType;
        // The zone is a box of this size, centred on its position.
        public Vector3 size;

        public bool IsPointInsideMapZone(Vector3 point) =>
            Math.Abs(point.x - transform.position.x) * 2 <= size.x && Math.Abs(point.y - transform.position.y) * 2 <= size.y
            && Math.Abs(point.z - transform.position.z) * 2 <= size.z;

        private void OnTriggerEnter(Collider other)
        {
            if (triggerType == TriggerType.TriggerEnter)
                TryZoneStart(other);
        }

        private void OnTriggerExit(Collider other)
        {
            if (triggerType == TriggerType.TriggerExit)
                TryZoneStart(other);
        }

        // The game's own work on characters is not stood in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void TryZoneStart(Collider other) { }
    }

    public class PickupDropletController : MonoBehaviour
    {
        private void Start() { }
    }

    /// <summary>
    /// Empty here, while the game's controllers carry the pickup behaviour.
    /// </summary>
    public class GenericPickupController : MonoBehaviour { }

    public class PickupPickerController : MonoBehaviour { }

    public class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance;
        public NodeGraph groundNodes;

        private void Awake() => instance = this;
    }

    public static class TeleportHelper
    {
        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition) => gameObject.transform.position = newPosition;
    }
}

namespace RoR2.Navigation
{
    public enum HullClassification { Human }

    [Flags]
    public enum NodeFlags { None = 0, NoCeiling = 1 }

    // Every node fits every hull, and none is overhead.
    public class NodeGraph : UnityEngine.Object
    {
        public readonly record struct NodeIndex(int nodeIndex)
        {
            public static readonly NodeIndex invalid = new(-1);
        }

        public readonly List<(Vector3 position, NodeFlags flags)> nodes = new();

        public int GetNodeCount() => nodes.Count;

        public bool GetNodePosition(NodeIndex nodeIndex, out Vector3 position)
        {
            var found = nodeIndex.nodeIndex >= 0 && nodeIndex.nodeIndex < nodes.Count;
            position = found ? nodes[nodeIndex.nodeIndex].position : Vector3.zero;
            return found;
        }

        public NodeIndex FindClosestNodeWithFlagConditions(Vector3 position, HullClassification hullClassification,
            NodeFlags requiredFlags, NodeFlags forbiddenFlags, bool preventOverhead) =>
            FindClosest(position, float.PositiveInfinity, flags => (flags & requiredFlags) == requiredFlags && (flags & forbiddenFlags) == 0);

        public NodeIndex FindClosestNode(Vector3 position, HullClassification hullClassification, float maxDistance) =>
            FindClosest(position, maxDistance, flags => true);

        private NodeIndex FindClosest(Vector3 position, float maxDistance, Func<NodeFlags, bool> fits)
        {
            var (closest, closestSquared) = (NodeIndex.invalid, maxDistance * maxDistance);
            for (int i = 0; i < nodes.Count; i++)
            {
                var (node, flags) = nodes[i];
                float dx = node.x - position.x, dy = node.y - position.y, dz = node.z - position.z;
                var squared = dx * dx + dy * dy + dz * dz;
                if (squared < closestSquared && fits(flags))
                    (closest, closestSquared) = (new NodeIndex(i), squared);
            }
            return closest;
        }
    }
}
