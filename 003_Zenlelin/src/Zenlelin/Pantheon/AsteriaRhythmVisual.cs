/*
 * Draws small pale-gold octahedra on five chain bones of an Asteria model, one per rhythm stack.
 * Each LateUpdate resolves the body from the CharacterModel, reads the stack count from the body's
 * PantheonCombatController, and decides how many accents to show. The bone list, mesh, material
 * and child renderer are created on the first frame that needs them. The mesh always holds all
 * five octahedra, and hidden ones collapse to a point at their joint. The mesh and material are
 * exposed through CollectOwnedResources and destroyed with the component.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon;

[DefaultExecutionOrder(9600)]
internal sealed class AsteriaRhythmVisual : MonoBehaviour
{
    /// <summary>
    /// Holds eight triangles for one octahedron, indexing six vertices in the order LateUpdate
    /// writes them: right, left, up, down, forward, back.
    /// </summary>
    private static readonly int[] Faces = { 0, 2, 4, 2, 1, 4, 1, 3, 4, 3, 0, 4, 2, 0, 5, 1, 2, 5, 3, 1, 5, 0, 3, 5 };
    private readonly Transform[] joints = new Transform[5];
    /// <summary>
    /// Five joints times six vertices.
    /// </summary>
    private readonly Vector3[] vertices = new Vector3[30];
    private readonly Vector3[] normals = new Vector3[30];
    private ModelIdentity identity;
    private CharacterModel model;
    private ModelMotion motion;
    private PantheonCombatController controller;
    private Mesh mesh;
    private Material material;
    private MeshRenderer renderer;
    internal CharacterBody Owner { get; private set; }
    internal int Levels { get; private set; }
    internal int ObservedBuffLevels { get; private set; }
    internal int VisibleAccentCount { get; private set; }
    internal bool Initialized => mesh && material;

    internal static void Attach(ModelIdentity id)
    {
        if (!id || id.Hero != HeroId.Asteria || id.GetComponent<AsteriaRhythmVisual>()) return;
        id.gameObject.AddComponent<AsteriaRhythmVisual>();
    }

    internal Vector3 AnchorWorld(int index)
    {
        // Returns zero for an out-of-range index, or before Create has found the joints.
        if (index < 0 || index >= joints.Length || !joints[index]) return Vector3.zero;
        return joints[index].position;
    }

    private void LateUpdate()
    {
        if (!identity)
        {
            identity = GetComponent<ModelIdentity>(); model = GetComponent<CharacterModel>(); motion = GetComponent<ModelMotion>();
        }
        CharacterBody current = model ? model.body : null;
        if (Owner != current)
        {
            Owner = current;
            controller = current ? current.GetComponent<PantheonCombatController>() : null;
        }

        // Accents show only when the model's body is its master's current body and ModelMotion, if
        // present, is not marked Display; otherwise every count below falls to zero.
        bool reliableAsteria = identity && identity.Hero == HeroId.Asteria && current && current.master
            && current.master.GetBody() == current && (!motion || !motion.Display);
        Levels = reliableAsteria && controller ? Mathf.Clamp(controller.RhythmStacks, 0, 5) : 0;
        // Recorded for other code; drawing uses only Levels.
        ObservedBuffLevels = reliableAsteria && Combat.Rhythm ? current.GetBuffCount(Combat.Rhythm) : 0;
        bool alive = reliableAsteria && current.healthComponent && current.healthComponent.alive;
        VisibleAccentCount = alive && !Plugin.ReducedEffects.Value && model.visibility != VisibilityLevel.Invisible ? Levels : 0;
        if (VisibleAccentCount == 0)
        {
            if (renderer) { renderer.enabled = false; }
            return;
        }

        // If a chain bone is missing, Create returns false without building anything, so it is
        // retried every frame while accents are wanted.
        if (!Initialized && !Create()) { VisibleAccentCount = 0; return; }
        renderer.enabled = true;
        for (int index = 0; index < joints.Length; index++)
        {
            Vector3 world = joints[index].position;
            for (int vertex = 0; vertex < 6; vertex++)
            {
                Vector3 direction = vertex == 0 ? Vector3.right : vertex == 1 ? Vector3.left : vertex == 2 ? Vector3.up
                    : vertex == 3 ? Vector3.down : vertex == 4 ? Vector3.forward : Vector3.back;
                Vector3 worldDirection = joints[index].rotation * direction;
                // Accents past the visible count collapse to their joint. Example: with 3 visible,
                // joints 0 to 2 get vertices 0.045 from the bone, and joints 3 and 4 become
                // zero-area triangles.
                Vector3 worldVertex = index < VisibleAccentCount ? world + worldDirection * 0.045f : world;
                // Stored in this object's space because the renderer node is a child with an
                // identity local transform.
                vertices[index * 6 + vertex] = transform.InverseTransformPoint(worldVertex);
                normals[index * 6 + vertex] = transform.InverseTransformDirection(worldDirection);
            }
        }
        // Recalculating the bounds lets culling use the current bone positions.
        mesh.vertices = vertices; mesh.normals = normals; mesh.RecalculateBounds();
    }

    private bool Create()
    {
        for (int index = 0; index < 5; index++)
        {
            // Takes the bones named chain.1, chain.3, chain.5, chain.7 and chain.9.
            int bone = System.Array.IndexOf(identity.Names, "chain." + (index * 2 + 1));
            if (bone < 0 || !identity.Bones[bone]) return false;
            joints[index] = identity.Bones[bone];
        }
        mesh = new Mesh { name = "Asteria-owned-Rhythm-joint-accents" };
        mesh.MarkDynamic();
        // 5 joints × 24 indices = 120.
        int[] triangles = new int[joints.Length * Faces.Length];
        for (int joint = 0; joint < joints.Length; joint++)
            for (int face = 0; face < Faces.Length; face++) triangles[joint * Faces.Length + face] = joint * 6 + Faces[face];
        mesh.vertices = vertices; mesh.normals = normals; mesh.triangles = triangles;
        material = new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader")) { name = "Asteria-owned-Rhythm-pale-gold" };
        material.SetTexture("_MainTex", Texture2D.whiteTexture);
        material.SetColor("_Color", new Color(0.95f, 0.82f, 0.48f));
        material.SetFloat("_Smoothness", 0.4f);
        material.SetFloat("_SpecularStrength", 0.25f);
        material.SetFloat("_NormalStrength", 0f);
        GameObject node = new("Asteria-selective-Rhythm-joints");
        node.layer = gameObject.layer;
        node.transform.SetParent(transform, false);
        node.AddComponent<MeshFilter>().sharedMesh = mesh;
        renderer = node.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material; renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows = false;
        return true;
    }

    internal void CollectOwnedResources(List<Object> resources)
    {
        if (mesh) resources.Add(mesh);
        if (material) resources.Add(material);
    }

    private void OnDisable()
    {
        VisibleAccentCount = 0;
        if (renderer) renderer.enabled = false;
    }
    private void OnDestroy()
    {
        // Removes the child renderer node along with the mesh and material this component created.
        if (renderer) Object.Destroy(renderer.gameObject);
        if (mesh) Object.Destroy(mesh);
        if (material) Object.Destroy(material);
        Owner = null; controller = null;
    }
}
