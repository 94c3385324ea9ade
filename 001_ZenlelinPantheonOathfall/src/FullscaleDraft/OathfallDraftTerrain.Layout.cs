using System;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall.FullscaleDraft
{
    /// <summary>
    /// The authored R3 layout tables that go with the packaged Oathfall.Terrain.R3 mesh. Entry and
    /// TeleporterCenter are those of OathfallLayout, the same revision (the plan's entry feet and
    /// OathfallLayout.EntryFeet are built from its Entry alike). The other tables are authored data
    /// matching the R3 mesh, which is not in the tree: they stay empty, as the packaged mesh is a
    /// blank placeholder, but for one walking route from the entry to the teleporter, because the
    /// navigation builder refuses a plan without one. The callers name what the authored tables
    /// hold: zones named after their floor chunks (underroot-gallery, east-shard-flats, stem-fork,
    /// outer-geode, west-rib, west-rift-yard, split-crown); ground routes west-lower-middle,
    /// east-lower-middle, west-middle-upper, east-middle-upper and west-stem-fork, each with a
    /// tunnel path "id-covered" of one point per 38-vertex ring of its carved root shell.
    /// </summary>
    public static partial class OathfallDraftTerrain
    {
        public static readonly Vector3 Entry = OathfallLayout.Entry;
        public static readonly Vector3 TeleporterCenter = OathfallLayout.TeleporterCenter;
        public static readonly Vector3[][] WalkingRoutes = { new[] { Entry, TeleporterCenter } };
        public static readonly DraftZone[] Zones = Array.Empty<DraftZone>();
        public static readonly DraftRoute[] GroundRoutes = Array.Empty<DraftRoute>();
        public static readonly DraftRoute[] TunnelPaths = Array.Empty<DraftRoute>();
        public static readonly DraftPad[] PadAnchors = Array.Empty<DraftPad>();
    }
}
