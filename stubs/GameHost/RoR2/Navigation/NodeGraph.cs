// Stand-in for the game's navigation graph: keeps the nodes, links, gates and sight masks it is given and answers queries on them.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2.Navigation
{
    public partial class NodeGraph : ScriptableObject
    {
        public partial struct NodeIndex
        {
            public int nodeIndex;

            public NodeIndex(int nodeIndex) { this.nodeIndex = nodeIndex; }
        }

        public partial struct LinkIndex
        {
            public int linkIndex;
        }

        /// <summary>A node's links are the slice links[index .. index + size).</summary>
        public partial struct LinkListIndex
        {
            public int index;
            public uint size;
        }

        public partial struct Node
        {
            public Vector3 position;
            public LinkListIndex linkListIndex;
            public HullMask forbiddenHulls;
            public SerializableBitArray lineOfSightMask;
            public byte gateIndex;
            public NodeFlags flags;
            public float traversalPenalty;
        }

        public partial struct Link
        {
            public NodeIndex nodeIndexA;
            public NodeIndex nodeIndexB;
            public float distanceScore;
            public float maxSlope;
            public float minJumpHeight;
            public int hullMask;
            public int jumpHullMask;
            public byte gateIndex;
        }

        private Node[] nodes = Array.Empty<Node>();
        private Link[] links = Array.Empty<Link>();
        /// <summary>Gate 0 is the unnamed, always closed gate.</summary>
        private List<string> gateNames = new List<string> { "" };
        private bool[] openGates = new bool[256];

        public Vector3 cellSize = new Vector3(15f, 30f, 15f);
        public float[] traversalPenaltyArray = Array.Empty<float>();

        public int GetNodeCount() => nodes.Length;

        /// <summary>
        /// Replaces the graph with the given nodes: node i takes the position, flags, hulls and gate of
        /// nodes[i] and the sight row lineOfSightMasks[i]; each node's links follow in node order.
        /// </summary>
        public void SetNodes(ReadOnlyCollection<MapNode> mapNodes, ReadOnlyCollection<SerializableBitArray> lineOfSightMasks)
        {
            var index = new Dictionary<MapNode, int>();
            for (int i = 0; i < mapNodes.Count; i++) index[mapNodes[i]] = i;
            gateNames = new List<string> { "" };
            openGates = new bool[256];
            var newNodes = new Node[mapNodes.Count];
            var newLinks = new List<Link>();
            for (int i = 0; i < mapNodes.Count; i++)
            {
                MapNode mapNode = mapNodes[i];
                int first = newLinks.Count;
                foreach (MapNode.Link link in mapNode.links)
                {
                    if (!link.nodeB || !index.TryGetValue(link.nodeB, out int b)) continue;
                    newLinks.Add(new Link
                    {
                        nodeIndexA = new NodeIndex(i),
                        nodeIndexB = new NodeIndex(b),
                        distanceScore = link.distanceScore,
                        minJumpHeight = link.minJumpHeight,
                        hullMask = link.hullMask,
                        jumpHullMask = link.jumpHullMask,
                        gateIndex = RegisterGate(link.gateName)
                    });
                }
                newNodes[i] = new Node
                {
                    position = mapNode.transform.position,
                    linkListIndex = new LinkListIndex { index = first, size = (uint)(newLinks.Count - first) },
                    forbiddenHulls = mapNode.forbiddenHulls,
                    flags = mapNode.flags,
                    gateIndex = RegisterGate(mapNode.gateName),
                    lineOfSightMask = i < lineOfSightMasks.Count ? lineOfSightMasks[i] : new SerializableBitArray(mapNodes.Count)
                };
            }
            nodes = newNodes;
            links = newLinks.ToArray();
        }

        byte RegisterGate(string gateName)
        {
            if (string.IsNullOrEmpty(gateName)) return 0;
            int i = gateNames.IndexOf(gateName);
            if (i < 0)
            {
                if (gateNames.Count >= 256) throw new InvalidOperationException("Too many gates in node graph " + name);
                gateNames.Add(gateName);
                i = gateNames.Count - 1;
            }
            return (byte)i;
        }

        public void SetGateState(string gateName, bool open)
        {
            byte gate = RegisterGate(gateName);
            if (gate != 0) openGates[gate] = open;
        }

        bool IsGateOpen(byte gate) => gate == 0 || openGates[gate];

        bool IsNodeActive(int i) => IsGateOpen(nodes[i].gateIndex);

        bool Valid(NodeIndex node) => node.nodeIndex >= 0 && node.nodeIndex < nodes.Length;

        public bool GetNodePosition(NodeIndex node, out Vector3 position)
        {
            position = Valid(node) ? nodes[node.nodeIndex].position : Vector3.zero;
            return Valid(node);
        }

        public bool GetNodeFlags(NodeIndex node, out NodeFlags flags)
        {
            flags = Valid(node) ? nodes[node.nodeIndex].flags : NodeFlags.None;
            return Valid(node);
        }

        public List<NodeIndex> GetActiveNodesForHullMask(HullMask hullMask)
        {
            return GetActiveNodesForHullMaskWithFlagConditions(hullMask, NodeFlags.None, NodeFlags.None);
        }

        /// <summary>Open nodes that no hull of the mask is forbidden on, carrying every required flag and no forbidden one.</summary>
        public List<NodeIndex> GetActiveNodesForHullMaskWithFlagConditions(HullMask hullMask, NodeFlags requiredFlags, NodeFlags forbiddenFlags)
        {
            var result = new List<NodeIndex>();
            for (int i = 0; i < nodes.Length; i++)
            {
                Node node = nodes[i];
                if (!IsNodeActive(i) || (node.forbiddenHulls & hullMask) != 0) continue;
                if ((node.flags & requiredFlags) != requiredFlags || (node.flags & forbiddenFlags) != 0) continue;
                result.Add(new NodeIndex(i));
            }
            return result;
        }

        public List<LinkIndex> GetActiveNodeLinks(NodeIndex node)
        {
            var result = new List<LinkIndex>();
            if (!Valid(node) || !IsNodeActive(node.nodeIndex)) return result;
            LinkListIndex list = nodes[node.nodeIndex].linkListIndex;
            for (int i = list.index; i < list.index + list.size; i++)
                if (IsGateOpen(links[i].gateIndex) && IsNodeActive(links[i].nodeIndexB.nodeIndex))
                    result.Add(new LinkIndex { linkIndex = i });
            return result;
        }

        public NodeIndex GetLinkStartNode(LinkIndex link) => links[link.linkIndex].nodeIndexA;

        public NodeIndex GetLinkEndNode(LinkIndex link) => links[link.linkIndex].nodeIndexB;

        public bool IsLinkSuitableForHull(LinkIndex link, HullClassification hull)
        {
            return (links[link.linkIndex].hullMask & (1 << (int)hull)) != 0;
        }

        public bool GetLinkNeedsJump(LinkIndex link, HullMask hullMask)
        {
            return (links[link.linkIndex].jumpHullMask & (int)hullMask) != 0;
        }

        /// <summary>The nearest open node usable by the hull within maxDistance, or an index of -1.</summary>
        public NodeIndex FindClosestNode(Vector3 position, HullClassification hull, float maxDistance = float.PositiveInfinity)
        {
            var mask = (HullMask)(1 << (int)hull);
            int best = -1;
            float bestDistance = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Length; i++)
            {
                if (!IsNodeActive(i) || (nodes[i].forbiddenHulls & mask) != 0) continue;
                float distance = (nodes[i].position - position).sqrMagnitude;
                if (distance <= bestDistance) { best = i; bestDistance = distance; }
            }
            return new NodeIndex(best);
        }
    }

    /// <summary>A fixed-length row of bits (one node's line of sight to every node).</summary>
    [Serializable]
    public partial class SerializableBitArray
    {
        readonly bool[] bits;

        public SerializableBitArray(int length) { bits = new bool[length]; }

        public int length => bits.Length;

        public bool this[int index]
        {
            get => bits[index];
            set => bits[index] = value;
        }
    }
}
