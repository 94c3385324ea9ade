// Stand-in for the game's authored navigation nodes: nodes placed in a group, baked into a NodeGraph by distance and line of sight.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2.Navigation
{
    public partial class MapNode : MonoBehaviour
    {
        public partial class Link
        {
            public MapNode nodeB;
            public float distanceScore;
            public float minJumpHeight;
            public int hullMask;
            public int jumpHullMask;
            public string gateName;
        }

        public List<Link> links = new List<Link>();
        public HullMask forbiddenHulls;
        public NodeFlags flags;
        public string gateName = "";

        /// <summary>Height above a node that must be clear of world geometry for it to count as open sky.</summary>
        const float CeilingTestDistance = 100f;

        public bool TestNoCeiling()
        {
            return !Physics.Raycast(transform.position, Vector3.up, out RaycastHit _, CeilingTestDistance, LayerIndex.world.mask.value, QueryTriggerInteraction.Ignore);
        }

        /// <summary>A character controller sized to a hull, used to test whether a hull fits and can walk between points.</summary>
        public partial class MoveProbe
        {
            public CharacterController testCharacterController;

            public void Init()
            {
                var probe = new GameObject("NodeGraphProbe");
                testCharacterController = probe.AddComponent<CharacterController>();
            }

            public void SetHull(HullClassification hull)
            {
                HullDef def = HullDef.Find(hull);
                testCharacterController.radius = def.radius;
                testCharacterController.height = def.height;
            }

            public void Destroy()
            {
                Object.DestroyImmediate(testCharacterController.gameObject);
            }

            /// <summary>The first world surface below the point (searched from just above it), or the point itself.</summary>
            public Vector3 GetGroundPosition(Vector3 footPosition)
            {
                Vector3 origin = footPosition + Vector3.up * testCharacterController.height * 0.5f;
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, testCharacterController.height * 2f, LayerIndex.world.mask.value, QueryTriggerInteraction.Ignore))
                    return hit.point;
                return footPosition;
            }

            /// <summary>True when the probe's capsule centred at the point is clear of world geometry.</summary>
            public bool CapsuleOverlapTest(Vector3 centerOfCapsule)
            {
                float radius = testCharacterController.radius;
                Vector3 half = Vector3.up * Mathf.Max(0f, testCharacterController.height * 0.5f - radius);
                return !Physics.CheckCapsule(centerOfCapsule - half, centerOfCapsule + half, radius, LayerIndex.world.mask.value, QueryTriggerInteraction.Ignore);
            }

            /// <summary>
            /// Walks the probe from start to end along the ground; true when it arrives near end
            /// without a drop of more than maxFallDistance at any step.
            /// </summary>
            public bool GroundTest(Vector3 startCenterOfCapsulePosition, Vector3 endCenterOfCapsulePosition, float maxFallDistance)
            {
                Transform probe = testCharacterController.transform;
                probe.position = startCenterOfCapsulePosition;
                Vector3 delta = endCenterOfCapsulePosition - startCenterOfCapsulePosition;
                int steps = Mathf.Max(1, Mathf.CeilToInt(delta.magnitude / testCharacterController.radius));
                float half = testCharacterController.height * 0.5f;
                for (int i = 1; i <= steps; i++)
                {
                    Vector3 next = Vector3.Lerp(startCenterOfCapsulePosition, endCenterOfCapsulePosition, i / (float)steps);
                    Vector3 ground = GetGroundPosition(next - Vector3.up * half);
                    if (next.y - half - ground.y > maxFallDistance) return false;
                    probe.position = ground + Vector3.up * half;
                }
                return (probe.position - endCenterOfCapsulePosition).sqrMagnitude < testCharacterController.radius * testCharacterController.radius * 4f;
            }
        }
    }

    public partial class MapNodeGroup : MonoBehaviour
    {
        public enum GraphType
        {
            Ground,
            Air
        }

        public NodeGraph nodeGraph;
        public GraphType graphType;

        /// <summary>Nodes of a ground graph link up to this far apart; air nodes twice as far.</summary>
        const float GroundLinkDistance = 15f;

        public GameObject AddNode(Vector3 position)
        {
            var node = new GameObject("MapNode");
            node.transform.position = position;
            node.transform.SetParent(transform, true);
            node.AddComponent<MapNode>();
            return node;
        }

        /// <summary>
        /// Links every pair of nodes that are in range and in sight of each other, for the hulls
        /// allowed on both ends, computes each node's line of sight to every node and stores the
        /// result in the graph.
        /// </summary>
        public void Bake(NodeGraph nodeGraph)
        {
            MapNode[] nodes = GetComponentsInChildren<MapNode>(true);
            float range = graphType == GraphType.Air ? GroundLinkDistance * 2f : GroundLinkDistance;
            var sight = new List<SerializableBitArray>(nodes.Length);
            foreach (MapNode node in nodes) sight.Add(new SerializableBitArray(nodes.Length));
            for (int a = 0; a < nodes.Length; a++)
            {
                nodes[a].links.Clear();
                Vector3 from = nodes[a].transform.position;
                for (int b = 0; b < nodes.Length; b++)
                {
                    Vector3 to = nodes[b].transform.position;
                    bool seen = a == b || !Physics.Linecast(from, to, LayerIndex.world.mask.value, QueryTriggerInteraction.Ignore);
                    sight[a][b] = seen;
                    float distance = Vector3.Distance(from, to);
                    if (a == b || !seen || distance > range) continue;
                    nodes[a].links.Add(new MapNode.Link
                    {
                        nodeB = nodes[b],
                        distanceScore = distance,
                        hullMask = ~(int)(nodes[a].forbiddenHulls | nodes[b].forbiddenHulls) & (int)(HullMask.Human | HullMask.Golem | HullMask.BeetleQueen),
                        gateName = nodes[a].gateName
                    });
                }
            }
            nodeGraph.SetNodes(new ReadOnlyCollection<MapNode>(nodes), new ReadOnlyCollection<SerializableBitArray>(sight));
        }
    }
}
