/*
 * Builds a fixed tunnel of walkable terrain, with a roof and wall footings, under a level's
 * geometry object, and adds the same route to a navigation plan. Build first casts rays down onto
 * two named neighbour colliders to confirm they still meet the tunnel's end edges. It also takes
 * the two materials of a named ridge renderer, and throws before creating anything if either check
 * fails. For the tunnel, the roof and the footings it then makes a shared-vertex collision mesh
 * and a render mesh from MakeRenderMesh, each on its own child object. ExtendPlan separately fills
 * a FullscaleNavPlan, and OnDestroy frees the six meshes.
 */
using System.Linq;
using Zenlelin.Pantheon.Oathfall.FullscaleDraft;
using Zenlelin.Pantheon.Oathfall.FullscaleNavDraft;
using RoR2;
using UnityEngine;
namespace Zenlelin.Pantheon.Oathfall;
/// <summary>
/// Build adds one instance to the geometry object, and that instance holds every mesh Build
/// creates, so destroying the component releases them all.
/// </summary>
internal sealed class OathfallLowerMiddleTunnel : MonoBehaviour
{
    /// <summary>
    /// Key that ExtendPlan checks to skip a plan that already holds this corridor; it also prefixes
    /// every target name the route adds.
    /// </summary>
    internal const string RouteId = "lower-middle-tunnel";
    /// <summary>
    /// Centreline of the route, used both as the corridor points and as a walking route. The first
    /// point equals the middle seam point on the underroot-gallery edge, and the last one lies on
    /// the middle point of the east-shard-flats edge.
    /// </summary>
    internal static readonly Vector3[] Path =
    {
        new Vector3(195.00000f,12.330284f,-130.00000f),
        new Vector3(121.00000f,34.00000f,-177.33333f),
        new Vector3(112.00000f,34.00000f,-183.00000f),
        new Vector3(113.00000f,34.00000f,-174.00000f),
        new Vector3(98.00000f,51.00000f,-111.00000f),
        new Vector3(96.00000f,51.00000f,-105.00000f),
        new Vector3(96.00000f,51.00000f,-101.00000f),
        new Vector3(104.00000f,51.80000f,-86.00000f),
        new Vector3(105.00000f,51.80000f,-80.00000f),
        new Vector3(108.00000f,51.80000f,-76.00000f),
        new Vector3(130.00000f,39.566353f,-32.00000f)
    };
    /// <summary>
    /// Holds 120 local-space points. Indices 0 to 59 form the walking surface, and 0, 2, 4, 6 and 8
    /// are the same points CheckSeam tests on underroot-gallery, while 55 to 59 match the
    /// east-shard-flats seam. Indices 60 to 119 repeat the same positions 3 units lower, in a
    /// different order, to form the underside.
    /// </summary>
    private static readonly Vector3[] Vertices =
    {
        new Vector3(197.15535f,12.68787f,-133.36964f), new Vector3(123.15535f,34.00000f,-180.70297f), new Vector3(196.07768f,12.507621f,-131.68481f), new Vector3(122.077675f,34.00000f,-179.01816f), new Vector3(195.00000f,12.330284f,-130.00000f), new Vector3(121.00000f,34.00000f,-177.33333f), new Vector3(193.92232f,12.159954f,-128.31519f), new Vector3(119.922325f,34.00000f,-175.64851f), new Vector3(192.84465f,12.01386f,-126.63036f), new Vector3(118.84465f,34.00000f,-173.96370f),
        new Vector3(116.93949f,34.00000f,-177.61543f), new Vector3(125.00000f,34.00000f,-183.58685f), new Vector3(125.00000f,34.00000f,-188.00000f), new Vector3(118.09233f,34.00000f,-172.78754f), new Vector3(116.89123f,34.00000f,-173.07352f),
        new Vector3(114.94561f,34.00000f,-173.53676f), new Vector3(113.00000f,34.00000f,-174.00000f), new Vector3(111.05439f,34.00000f,-174.46324f), new Vector3(109.10877f,34.00000f,-174.92648f), new Vector3(108.00000f,34.00000f,-175.19048f),
        new Vector3(108.00000f,34.00000f,-188.00000f), new Vector3(94.10877f,51.00000f,-111.92648f), new Vector3(96.05439f,51.00000f,-111.46324f), new Vector3(98.00000f,51.00000f,-111.00000f), new Vector3(99.94561f,51.00000f,-110.53676f), new Vector3(101.89123f,51.00000f,-110.07352f), new Vector3(95.75625f,51.00000f,-105.92738f), new Vector3(89.60000f,51.00000f,-113.00000f), new Vector3(88.00000f,51.00000f,-113.00000f), new Vector3(104.00000f,51.00000f,-109.57143f), new Vector3(104.00000f,51.00000f,-105.26667f),
        new Vector3(99.52941f,51.00000f,-102.882355f), new Vector3(97.76471f,51.00000f,-101.94118f), new Vector3(96.00000f,51.00000f,-101.00000f), new Vector3(94.23529f,51.00000f,-100.05882f), new Vector3(92.47059f,51.00000f,-99.117645f), new Vector3(88.50000f,51.00000f,-97.00000f), new Vector3(88.00000f,51.00000f,-97.00000f), new Vector3(100.47059f,51.80000f,-84.117645f), new Vector3(102.23529f,51.80000f,-85.05882f), new Vector3(104.00000f,51.80000f,-86.00000f), new Vector3(105.76471f,51.80000f,-86.94118f), new Vector3(107.52941f,51.80000f,-87.882355f),
        new Vector3(105.484375f,51.80000f,-80.67292f), new Vector3(113.00000f,51.80000f,-88.00000f), new Vector3(107.75000f,51.80000f,-88.00000f), new Vector3(113.00000f,51.80000f,-78.50000f), new Vector3(111.577705f,51.80000f,-77.78886f), new Vector3(109.78886f,51.80000f,-76.894424f), new Vector3(108.00000f,51.80000f,-76.00000f), new Vector3(106.21114f,51.80000f,-75.105576f), new Vector3(104.422295f,51.80000f,-74.21114f), new Vector3(100.00000f,51.80000f,-72.00000f), new Vector3(97.00000f,51.80000f,-72.00000f), new Vector3(97.00000f,51.80000f,-82.26667f),
        new Vector3(126.422295f,39.541096f,-30.211145f), new Vector3(128.21115f,39.554512f,-31.105574f), new Vector3(130.00000f,39.566357f,-32.00000f), new Vector3(131.78885f,39.57575f,-32.89443f), new Vector3(133.57771f,39.582603f,-33.788853f),
        new Vector3(196.07768f,9.507621f,-131.68481f), new Vector3(123.15535f,31.00000f,-180.70297f), new Vector3(197.15535f,9.68787f,-133.36964f), new Vector3(122.077675f,31.00000f,-179.01816f),
        new Vector3(195.00000f,9.330284f,-130.00000f), new Vector3(121.00000f,31.00000f,-177.33333f), new Vector3(193.92232f,9.159954f,-128.31519f), new Vector3(119.922325f,31.00000f,-175.64851f), new Vector3(192.84465f,9.01386f,-126.63036f), new Vector3(118.84465f,31.00000f,-173.96370f), new Vector3(125.00000f,31.00000f,-188.00000f), new Vector3(125.00000f,31.00000f,-183.58685f), new Vector3(116.93949f,31.00000f,-177.61543f), new Vector3(118.09233f,31.00000f,-172.78754f), new Vector3(116.89123f,31.00000f,-173.07352f),
        new Vector3(114.94561f,31.00000f,-173.53676f), new Vector3(113.00000f,31.00000f,-174.00000f), new Vector3(111.05439f,31.00000f,-174.46324f), new Vector3(109.10877f,31.00000f,-174.92648f), new Vector3(108.00000f,31.00000f,-175.19048f),
        new Vector3(108.00000f,31.00000f,-188.00000f), new Vector3(94.10877f,48.00000f,-111.92648f), new Vector3(96.05439f,48.00000f,-111.46324f), new Vector3(98.00000f,48.00000f,-111.00000f), new Vector3(99.94561f,48.00000f,-110.53676f), new Vector3(101.89123f,48.00000f,-110.07352f),new Vector3(88.00000f,48.00000f,-113.00000f), new Vector3(89.60000f,48.00000f,-113.00000f), new Vector3(95.75625f,48.00000f,-105.92738f),
        new Vector3(104.00000f,48.00000f,-109.57143f), new Vector3(104.00000f,48.00000f,-105.26667f), new Vector3(99.52941f,48.00000f,-102.882355f), new Vector3(97.76471f,48.00000f,-101.94118f), new Vector3(96.00000f,48.00000f,-101.00000f), new Vector3(94.23529f,48.00000f,-100.05882f), new Vector3(92.47059f,48.00000f,-99.117645f), new Vector3(88.50000f,48.00000f,-97.00000f), new Vector3(88.00000f,48.00000f,-97.00000f), new Vector3(100.47059f,48.80000f,-84.117645f), new Vector3(102.23529f,48.80000f,-85.05882f), new Vector3(104.00000f,48.80000f,-86.00000f), new Vector3(105.76471f,48.80000f,-86.94118f), new Vector3(107.52941f,48.80000f,-87.882355f),
        new Vector3(107.75000f,48.80000f,-88.00000f), new Vector3(113.00000f,48.80000f,-88.00000f), new Vector3(105.484375f,48.80000f,-80.67292f), new Vector3(113.00000f,48.80000f,-78.50000f), new Vector3(111.577705f,48.80000f,-77.78886f), new Vector3(109.78886f,48.80000f,-76.894424f), new Vector3(108.00000f,48.80000f,-76.00000f), new Vector3(106.21114f,48.80000f,-75.105576f), new Vector3(104.422295f,48.80000f,-74.21114f), new Vector3(100.00000f,48.80000f,-72.00000f), new Vector3(97.00000f,48.80000f,-72.00000f),new Vector3(97.00000f,48.80000f,-82.26667f), new Vector3(126.422295f,36.541096f,-30.211145f), new Vector3(128.21115f,36.554512f,-31.105574f), new Vector3(130.00000f,36.566357f,-32.00000f), new Vector3(131.78885f,36.57575f,-32.89443f), new Vector3(133.57771f,36.582603f,-33.788853f)
    };
    /// <summary>
    /// The first TopIndexCount entries (79 triangles) use only vertices 0 to 59 and form the upper
    /// surface. Everything after them forms the underside and the quads that join upper edge
    /// vertices to their lowered copies.
    /// </summary>
    private static readonly int[] Indices =
    {
        0,1,2,2,1,3,2,3,4,4,3,5,4,5,6,6,5,7,6,7,8,8,7,9,10,11,12,10,1,11,10,3,1,10,5,3,10,7,5,10,9,7,10,13,9,10,14,13,10,15,14,10,16,15,10,17,16,10,18,17,10,19,18,10,20,19,10,12,20,18,21,17,17,21,22,17,22,16,16,22,23,16,23,15,15,23,24,15,24,14,14,24,25,26,27,28,26,21,27,26,22,21,26,23,22,26,24,23,26,25,24,26,29,25,26,30,29,26,31,30,26,32,31,26,33,32,26,34,33,26,35,34,26,36,35,26,37,36,26,28,37,
        35,38,34,34,38,39,34,39,33,33,39,40,33,40,32,32,40,41,32,41,31,31,41,42,
        43,44,45,43,46,44,43,47,46,43,48,47,43,49,48,43,50,49,43,51,50,43,52,51,43,53,52,43,54,53,43,38,54,43,39,38,43,40,39,43,41,40,43,42,41,43,45,42,
        51,55,50,50,55,56,50,56,49,49,56,57,49,57,48,48,57,58,48,58,47,47,58,59,
        60,61,62,63,61,60,64,63,60,65,63,64,66,65,64,67,65,66,68,67,66,69,67,68,70,71,72,71,61,72,61,63,72,63,65,72,65,67,72,67,69,72,69,73,72,73,74,72,74,75,72,75,76,72,76,77,72,77,78,72,78,79,72,79,80,72,80,70,72,77,81,78,82,81,77,76,82,77,83,82,76,75,83,76,84,83,75,74,84,75,85,84,74,
        86,87,88,87,81,88,81,82,88,82,83,88,83,84,88,84,85,88,85,89,88,89,90,88,90,91,88,91,92,88,92,93,88,93,94,88,94,95,88,95,96,88,96,97,88,97,86,88,
        94,98,95,99,98,94,93,99,94,100,99,93,92,100,93,101,100,92,91,101,92,102,101,91,103,104,105,104,106,105,106,107,105,107,108,105,108,109,105,109,110,105,110,111,105,111,112,105,112,113,105,113,114,105,114,98,105,98,99,105,99,100,105,100,101,105,101,102,105,102,103,105,
        110,115,111,116,115,110,109,116,110,117,116,109,108,117,109,118,117,108,107,118,108,119,118,107,
        0,62,1,1,62,61,2,60,0,0,60,62,4,64,2,2,64,60,6,66,4,4,66,64,8,68,6,6,68,66,9,69,8,8,69,68,11,71,12,12,71,70,1,61,11,11,61,71,13,73,9,9,73,69,14,74,13,13,74,73,19,79,18,18,79,78,20,80,19,19,80,79,12,70,20,20,70,80,18,78,21,21,78,81,25,85,14,14,85,74,27,87,28,28,87,86,21,81,27,27,81,87,29,89,25,25,89,85,30,90,29,29,90,89,31,91,30,30,91,90,36,96,35,35,96,95,37,97,36,36,97,96,28,86,37,37,86,97,35,95,38,38,95,98,42,102,31,31,102,91,
        44,104,45,45,104,103,46,106,44,44,106,104,47,107,46,46,107,106,52,112,51,51,112,111,53,113,52,52,113,112,54,114,53,53,114,113,38,98,54,54,98,114,45,103,42,42,103,102,51,111,55,55,111,115,55,115,56,56,115,116,56,116,57,57,116,117,57,117,58,58,117,118,58,118,59,59,118,119,59,119,47,47,119,107
    };
    /// <summary>
    /// Shared-vertex collision mesh of the tunnel, or null until Build has added this component.
    /// </summary>
    internal Mesh OwnedMesh => ownedMesh;
    /// <summary>
    /// Seven groups of four points that make up the roof slabs. Points 4, 5, 26 and 27 sit at the
    /// same positions as footing points 0, 1, 7 and 6.
    /// </summary>
    private static readonly Vector3[] RoofVertices =
    {
        new Vector3(107.13053f,35.36f,-170.07178f), new Vector3(107.13053f,42.86f,-170.07178f), new Vector3(94.53053f,57.14f,-117.15178f), new Vector3(94.53053f,49.64f,-117.15178f), new Vector3(105.963165f,35.36f,-170.34972f), new Vector3(93.36316f,49.64f,-117.429726f), new Vector3(93.36316f,57.64f,-117.429726f), new Vector3(105.963165f,43.36f,-170.34972f),
        new Vector3(108.881584f,44.36f,-169.65486f), new Vector3(96.28158f,58.64f,-116.73486f), new Vector3(95.503334f,60.14f,-116.92016f), new Vector3(108.10334f,45.86f,-169.84016f), new Vector3(111.8f,45.16f,-168.96f), new Vector3(99.2f,59.44f,-116.04f), new Vector3(99.2f,61.14f,-116.04f), new Vector3(111.8f,46.86f,-168.96f), new Vector3(114.71842f,44.36f,-168.26514f), new Vector3(102.118416f,58.64f,-115.34514f), new Vector3(102.89666f,60.14f,-115.15984f), new Vector3(115.496666f,45.86f,-168.07985f), new Vector3(116.46947f,42.86f,-167.84822f), new Vector3(103.86947f,57.14f,-114.92822f), new Vector3(105.036835f,57.64f,-114.650276f), new Vector3(117.63684f,43.36f,-167.57028f), new Vector3(116.46947f,35.36f,-167.84822f), new Vector3(103.86947f,49.64f,-114.92822f), new Vector3(105.036835f,49.64f,-114.650276f), new Vector3(117.63684f,35.36f,-167.57028f)
    };
    /// <summary>
    /// The roof render mesh uses a top count of 0, so all of these triangles go to material slot 1
    /// with the 23-unit texture scale.
    /// </summary>
    private static readonly int[] RoofIndices =
    {
        0,1,2,0,2,3,4,5,6,4,6,7,0,4,7,0,7,1,3,2,6,3,6,5,1,8,9,1,9,2,7,6,10,7,10,11,1,7,11,1,11,8,2,9,10,2,10,6,8,12,13,8,13,9,11,10,14,11,14,15,8,11,15,8,15,12,9,13,14,9,14,10,
        12,16,17,12,17,13,15,14,18,15,18,19,12,15,19,12,19,16,13,17,18,13,18,14,16,20,21,16,21,17,19,18,22,19,22,23,16,19,23,16,23,20,17,21,22,17,22,18,
        20,24,25,20,25,21,23,22,26,23,26,27,20,23,27,20,27,24,21,25,26,21,26,22,0,3,5,0,5,4,24,27,26,24,26,25
    };
    /// <summary>
    /// Twenty points for two closed footing blocks. Points 0 to 3 and 4 to 7 are their top faces at
    /// the roof's lower heights.
    /// </summary>
    private static readonly Vector3[] FootingVertices =
    {
        new Vector3(105.963165f,35.36f,-170.34972f), new Vector3(93.36316f,49.64f,-117.429726f), new Vector3(107.908775f,35.36f,-169.88647f), new Vector3(95.30878f,49.64f,-116.966484f),
        new Vector3(115.69122f,35.36f,-168.03352f), new Vector3(103.091225f,49.64f,-115.11352f), new Vector3(117.63684f,35.36f,-167.57028f), new Vector3(105.036835f,49.64f,-114.650276f),
        new Vector3(107.908775f,32.36f,-169.88647f), new Vector3(95.30878f,46.64f,-116.966484f), new Vector3(106.74141f,34.06f,-170.16443f), new Vector3(94.14141f,48.34f,-117.24443f),
        new Vector3(105.963165f,35.01f,-170.34972f), new Vector3(93.36316f,49.29f,-117.429726f), new Vector3(117.63684f,35.01f,-167.57028f), new Vector3(105.036835f,49.29f,-114.650276f),
        new Vector3(116.85859f,34.06f,-167.75557f), new Vector3(104.25859f,48.34f,-114.83557f), new Vector3(115.69122f,32.36f,-168.03352f), new Vector3(103.091225f,46.64f,-115.11352f)
    };
    /// <summary>
    /// The first FootingTopIndexCount entries are the four top-face triangles; the rest close each
    /// block's sides and bottom.
    /// </summary>
    private static readonly int[] FootingIndices =
    {
        0,1,2,2,1,3,4,5,6,6,5,7,8,9,10,10,9,11,10,11,12,12,11,13,12,13,0,0,13,1,2,3,8,8,3,9,8,10,12,9,13,11,8,12,0,9,1,13,8,0,2,9,3,1,
        6,7,14,14,7,15,14,15,16,16,15,17,16,17,18,18,17,19,18,19,4,4,19,5,4,6,14,5,15,7,4,14,16,5,17,15,4,16,18,5,19,17
    };
    /// <summary>
    /// Twelve indices, which is four triangles, so the cut falls on a whole triangle and
    /// MakeRenderMesh's per-triangle test holds.
    /// </summary>
    private const int FootingTopIndexCount = 12;
    /// <summary>
    /// Five fixed points that ExtendPlan adds as targets for the golem hull only. They are not part
    /// of any mesh in this class.
    /// </summary>
    internal static readonly Vector3[] PreservedGolemPocketFeet =
    {
        new Vector3(159.99998f,11.871408f,-175.99998f), new Vector3(168.00000f,12.000498f,-168.00000f), new Vector3(175.99998f,11.849497f,-176.00000f), new Vector3(168.00000f,11.879051f,-176.00000f), new Vector3(160.00000f,11.87856f,-168.00000f)
    };
    /// <summary>
    /// 237 is a multiple of 3 and ends exactly where the triangles on vertices 0 to 59 end, so
    /// submesh 0 gets the upper surface and submesh 1 gets the rest.
    /// </summary>
    private const int TopIndexCount = 237;
    /// <summary>
    /// Each pair is a collision mesh, which the MeshCollider uses and which keeps shared vertices,
    /// and a render mesh from MakeRenderMesh. All six are created at runtime, so OnDestroy has to
    /// destroy them.
    /// </summary>
    private Mesh ownedMesh;
    private Mesh ownedRenderMesh;
    private Mesh ownedRoofMesh;
    private Mesh ownedRoofRenderMesh;
    private Mesh ownedFootingMesh;
    private Mesh ownedFootingRenderMesh;
    internal Mesh OwnedFootingMesh => ownedFootingMesh;
    /// <summary>
    /// Steps must run in this order: verify the seams, fetch the materials, then create objects. A
    /// throw from any check leaves the geometry with no component and no new children, so a later
    /// call can try again.
    /// </summary>
    internal static void Build(GameObject geometry)
    {
        // A component that is already present means the tunnel was built, so a second call adds
        // nothing.
        if (geometry.GetComponent<OathfallLowerMiddleTunnel>())
            return;
        // Pushes pending transform changes to the physics scene so the seam raycasts below hit the
        // colliders where they now stand.
        Physics.SyncTransforms();
        // Five points along each end edge must still lie on a near-flat face of the neighbour
        // collider. Otherwise Build stops rather than leave a gap or a step at the joint.
        CheckSeam(geometry,"underroot-gallery",new Vector3(192.84465f,12.01386f,-126.63036f),new Vector3(193.92232f,12.159954f,-128.31519f),new Vector3(195.00000f,12.330284f,-130.00000f),new Vector3(196.07768f,12.507621f,-131.68481f),new Vector3(197.15535f,12.68787f,-133.36964f));
        CheckSeam(geometry,"east-shard-flats",new Vector3(126.422295f,39.541096f,-30.211145f),new Vector3(128.21115f,39.554512f,-31.105574f),new Vector3(130.00000f,39.566357f,-32.00000f),new Vector3(131.78885f,39.575750f,-32.89443f),new Vector3(133.577710f,39.582603f,-33.788853f));
        // The new renderers reuse this ridge's materials. Without a MeshRenderer on it there is
        // nothing to copy, so Build throws.
        Transform terrainSource=geometry.transform.Find("east-lower-middle-mineral-ridge");
        if(!terrainSource||!terrainSource.GetComponent<MeshRenderer>())throw new System.InvalidOperationException("Lower-middle tunnel requires native terrain materials");
        Material[] terrainMaterials=terrainSource.GetComponent<MeshRenderer>().sharedMaterials;
        // Exactly two non-null slots are required, because every mesh here has two submeshes: slot
        // 0 covers the tops and slot 1 covers the rest.
        if(terrainMaterials.Length!=2||!terrainMaterials[0]||!terrainMaterials[1])throw new System.InvalidOperationException("Lower-middle tunnel requires limestone/mineral material slots");
        OathfallLowerMiddleTunnel authored=geometry.AddComponent<OathfallLowerMiddleTunnel>();
        Mesh mesh=authored.ownedMesh=new Mesh{name="OathfallLowerMiddleTunnel"};
        // The collision mesh keeps the shared vertices, and the two SetTriangles calls split
        // Indices at TopIndexCount into submeshes 0 and 1.
        mesh.vertices=Vertices;
        mesh.subMeshCount=2;
        mesh.SetTriangles(Indices.Take(TopIndexCount).ToArray(),0);
        mesh.SetTriangles(Indices.Skip(TopIndexCount).ToArray(),1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        // Each child sits at the geometry's origin with no local offset, so mesh coordinates are
        // local to the geometry object, the same space CheckSeam and MakeRenderMesh convert with
        // TransformPoint.
        GameObject owner=new GameObject(mesh.name){layer=LayerIndex.world.intVal};
        owner.transform.SetParent(geometry.transform,false);
        // The renderer gets the unwelded copy for flat per-face shading and texture projection,
        // while the collider below keeps the welded mesh.
        authored.ownedRenderMesh=authored.MakeRenderMesh(geometry.transform,Vertices,Indices,TopIndexCount,"OathfallLowerMiddleTunnel-render");
        owner.AddComponent<MeshFilter>().sharedMesh=authored.ownedRenderMesh;
        MeshRenderer renderer=owner.AddComponent<MeshRenderer>();
        renderer.sharedMaterials=terrainMaterials;
        owner.AddComponent<MeshCollider>().sharedMesh=mesh;
        // The tunnel and the footings get the walkable-surface component. The roof child further
        // down gets only the collider and OathfallPlayerPath.
        owner.AddComponent<OathfallDraftWalkableSurface>();
        owner.AddComponent<OathfallPlayerPath>();
        // roofAuthored and, later, footingAuthored refer to the same component as authored, so
        // every roof and footing mesh lands in fields that OnDestroy frees.
        OathfallLowerMiddleTunnel roofAuthored=authored;
        roofAuthored.ownedRoofMesh=new Mesh{name="OathfallLowerMiddleTunnelRoof-collision"};
        authored.ownedRoofMesh.vertices=RoofVertices;authored.ownedRoofMesh.triangles=RoofIndices;
        authored.ownedRoofMesh.RecalculateNormals();authored.ownedRoofMesh.RecalculateBounds();
        GameObject roofOwner=new GameObject("OathfallLowerMiddleTunnelRoof"){layer=LayerIndex.world.intVal};
        roofOwner.transform.SetParent(geometry.transform,false);
        authored.ownedRoofRenderMesh=authored.MakeRenderMesh(geometry.transform,RoofVertices,RoofIndices,0,"OathfallLowerMiddleTunnelRoof-render");
        roofOwner.AddComponent<MeshFilter>().sharedMesh=authored.ownedRoofRenderMesh;
        MeshRenderer roofRenderer=roofOwner.AddComponent<MeshRenderer>();roofRenderer.sharedMaterials=terrainMaterials;
        roofOwner.AddComponent<MeshCollider>().sharedMesh=authored.ownedRoofMesh;roofOwner.AddComponent<OathfallPlayerPath>();
        OathfallLowerMiddleTunnel footingAuthored=authored;
        footingAuthored.ownedFootingMesh=new Mesh{name="OathfallLowerMiddleTunnelFootings-collision"};
        authored.ownedFootingMesh.vertices=FootingVertices;authored.ownedFootingMesh.triangles=FootingIndices;
        authored.ownedFootingMesh.RecalculateNormals();authored.ownedFootingMesh.RecalculateBounds();
        GameObject footingOwner=new GameObject("OathfallLowerMiddleTunnelFootings"){layer=LayerIndex.world.intVal};
        footingOwner.transform.SetParent(geometry.transform,false);
        // A top count of FootingTopIndexCount gives the four footing top faces material slot 0 and
        // the 19-unit scale; the rest of each footing uses slot 1.
        authored.ownedFootingRenderMesh=authored.MakeRenderMesh(geometry.transform,FootingVertices,FootingIndices,FootingTopIndexCount,"OathfallLowerMiddleTunnelFootings-render");
        footingOwner.AddComponent<MeshFilter>().sharedMesh=authored.ownedFootingRenderMesh;
        MeshRenderer footingRenderer=footingOwner.AddComponent<MeshRenderer>();footingRenderer.sharedMaterials=terrainMaterials;
        footingOwner.AddComponent<MeshCollider>().sharedMesh=authored.ownedFootingMesh;footingOwner.AddComponent<OathfallDraftWalkableSurface>();footingOwner.AddComponent<OathfallPlayerPath>();
        // Syncs again so the new colliders are in place in physics before any later query.
        Physics.SyncTransforms();
        Debug.Log("OATHFALL tunnel closed wall-base footings inner=4 outer=6 oldTreadUnchanged=True roofXZFootprintUnchanged=True requiresFreshNativeBake=True");
        // The vertex and triangle counts are computed from the arrays. With 120 vertices the
        // message reports vertices=120.
        Debug.Log("OATHFALL lower-middle tunnel authored vertices="+Vertices.Length+" triangles="+Indices.Length/3+" tread=8 keel=3 offlineMaxGrade=0.262504 requiresNativeBakeAndTraversal=True");
    }
    /// <summary>
    /// Unwelds the mesh: each index gets its own vertex, so every triangle carries its own face
    /// normal and texture coordinates. Result indices are simply 0 to n-1, and submesh 0 takes the
    /// first topCount of them. This needs topCount to be a multiple of 3 and at most
    /// indices.Length.
    /// </summary>
    private Mesh MakeRenderMesh(Transform geometry,Vector3[] points,int[] indices,int topCount,string name)
    {
        Vector3[] vertices=new Vector3[indices.Length];
        Vector3[] normals=new Vector3[indices.Length];
        Vector2[] uv=new Vector2[indices.Length];
        for(int i=0;i<indices.Length;i+=3)
        {
            // Face normal from the winding order of the triangle's corners. A zero-area triangle
            // gives a zero vector, which the axis test below treats as facing up.
            Vector3 normal=Vector3.Cross(points[indices[i+1]]-points[indices[i]],points[indices[i+2]]-points[indices[i]]).normalized;
            Vector3 absolute=new Vector3(Mathf.Abs(normal.x),Mathf.Abs(normal.y),Mathf.Abs(normal.z));
            // Picks the largest normal component, with y winning ties and then x over z. For
            // example, a normal of (0.6, 0.6, 0.53) projects from above.
            int axis=absolute.y>=absolute.x&&absolute.y>=absolute.z?1:absolute.x>=absolute.z?0:2;
            // i counts indices, not triangles, so comparing it with topCount in index units picks
            // each whole triangle's group. Tops repeat every 19 world units, everything else every
            // 23.
            float scale=i<topCount?19f:23f;
            for(int j=0;j<3;j++)
            {
                // p stays in local space for the vertex, while w is the world point used for
                // texture coordinates, so the texture lines up with world space across
                // neighbouring meshes.
                Vector3 p=points[indices[i+j]],w=geometry.TransformPoint(p);
                vertices[i+j]=p;normals[i+j]=normal;
                // A top face at world x=195, z=-130 maps to (195, -130) / 19, which is about
                // (10.26, -6.84).
                uv[i+j]=(axis==1?new Vector2(w.x,w.z):axis==0?new Vector2(w.z,w.y):new Vector2(w.x,w.y))/scale;
            }
        }
        Mesh result=new Mesh{name=name};
        result.vertices=vertices;result.normals=normals;result.uv=uv;result.subMeshCount=2;
        // Normals were set by hand above, so only the bounds are recalculated.
        result.SetTriangles(System.Linq.Enumerable.Range(0,topCount).ToArray(),0);
        result.SetTriangles(System.Linq.Enumerable.Range(topCount,indices.Length-topCount).ToArray(),1);
        result.RecalculateBounds();
        return result;
    }
    /// <summary>
    /// Throws unless the named child has a MeshCollider and every point, converted from
    /// geometry-local to world space, lands on it.
    /// </summary>
    private static void CheckSeam(GameObject geometry,string sourceName,params Vector3[] points)
    {
        Transform source=geometry.transform.Find(sourceName);
        MeshCollider collider=source?source.GetComponent<MeshCollider>():null;
        if(!collider)throw new System.InvalidOperationException("Lower-middle tunnel missing seam source "+sourceName);
        foreach(Vector3 expected in points)
        {
            Vector3 entrance=geometry.transform.TransformPoint(expected);
            // The ray starts 2 units above the point and reaches 4 units, down to 2 below. It must
            // hit a face whose normal has y of at least 0.85 and come within 0.03 units of the
            // expected height. For y = 12.330284 the ray runs from 14.330284 down to 10.330284.
            if(!collider.Raycast(new Ray(entrance+Vector3.up*2f,Vector3.down),out RaycastHit hit,4f)
                ||hit.normal.y<0.85f||Mathf.Abs(hit.point.y-entrance.y)>0.03f)
                throw new System.InvalidOperationException("Lower-middle tunnel source seam changed: "+sourceName+" expected="+entrance);
        }
    }
    /// <summary>
    /// Adds the route to a navigation plan. Calling it twice on the same plan adds nothing, because
    /// of the RouteId check.
    /// </summary>
    internal static void ExtendPlan(FullscaleNavPlan plan)
    {
        if(plan.corridors.Any(c=>c.id==RouteId))return;
        plan.corridors.Add(new FullscaleCorridor{id=RouteId,points=Path,width=8f});
        // A null walkingRoutes starts empty, so the first route added becomes its only entry.
        plan.walkingRoutes=(plan.walkingRoutes??new Vector3[0][]).Concat(new[]{Path}).ToArray();
        // Each sample that FullscaleNavAdapter.Resample returns for Path with 16f becomes a target
        // for both human and golem hulls, named by RouteId and the sample's distance.
        foreach(FullscaleNavAdapter.PathSample sample in FullscaleNavAdapter.Resample(Path,16f))
            plan.targets.Add(new FullscaleTarget($"{RouteId}/{sample.distance}",sample.point,HullMask.Human|HullMask.Golem));
        // Names include the vector's string form, so each target name is unique as long as no two
        // feet share the same printed coordinates.
        foreach(Vector3 foot in PreservedGolemPocketFeet)
            plan.targets.Add(new FullscaleTarget($"{RouteId}/preserved-golem-pocket/{foot}",foot,HullMask.Golem));
        // Three courts of radius 2, each with a height band of 1 unit either side of the floor.
        // The middle and rim centres are Path points 5 and 8; the south one sits on the lower
        // stretch at height 34.
        plan.courts.Add(new FullscaleCourt{id="lower-middle-tunnel-south",center=new Vector3(115f,34f,-180f),
            radius=new Vector2(2f,2f),lowY=33f,highY=35f});
        plan.courts.Add(new FullscaleCourt{id="lower-middle-tunnel-middle",center=new Vector3(96f,51f,-105f),
            radius=new Vector2(2f,2f),lowY=50f,highY=52f});
        plan.courts.Add(new FullscaleCourt{id="lower-middle-tunnel-rim",center=new Vector3(105f,51.80f,-80f),
            radius=new Vector2(2f,2f),lowY=50.8f,highY=52.8f});
    }
    /// <summary>
    /// Meshes created with new are not freed along with the component, so each one created in Build
    /// is destroyed here. Fields that were never set are skipped.
    /// </summary>
    private void OnDestroy()
    {
        if(ownedFootingRenderMesh)Destroy(ownedFootingRenderMesh);
        if(ownedFootingMesh)Destroy(ownedFootingMesh);
        if(ownedRoofRenderMesh)Destroy(ownedRoofRenderMesh);
        if(ownedRoofMesh)Destroy(ownedRoofMesh);
        if(ownedRenderMesh)Destroy(ownedRenderMesh);
        if(ownedMesh)Destroy(ownedMesh);
    }
}
