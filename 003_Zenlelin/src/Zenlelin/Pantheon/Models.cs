/*
 * Replaces a hero's native model with a skinned mesh read from embedded gzip resources. Apply
 * disables the native ragdoll and renderers, builds a bone hierarchy and mesh from the HA01
 * stream, and gives it an HGStandard material made from embedded diffuse and emissive PNGs.
 * AssignSkin then makes that setup the model's only skin. ModelIdentity keeps, on the model root,
 * the authored bones, the native transforms that share their names, and their rest rotations and
 * positions. The material name begins with "Pantheon", which passes the ownership check in
 * MaterialPolish.Clone.
 */
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.UI.SkinControllers;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.UI;
using System.Runtime.CompilerServices;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Zenlelin.Pantheon {
    /// <summary>
    /// The arrays run in parallel, indexed by bone order in the mesh file; a Native slot is null
    /// when no native transform shares that name, and its NativeRest is then identity.
    /// </summary>
    internal sealed class ModelIdentity:MonoBehaviour {
        public HeroId Hero;
        public string Key;
        public SkinnedMeshRenderer Renderer;
        public Transform[] Bones;
        public Transform[] Native;
        public string[] Names;
        public Quaternion[] NativeRest;
        public Vector3[] RestPositions;
    }
    internal static class Models {
        /// <summary>
        /// Resource names follow "Zenlelin.Pantheon.&lt;key&gt;.&lt;asset&gt;", and a missing
        /// resource fails loudly instead of returning null.
        /// </summary>
        internal static Stream Resource(string key, string asset) { var stream=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Zenlelin.Pantheon."+key+"."+asset); if (stream==null) throw new InvalidDataException("Missing model resource "+key+"/"+asset); return stream; }
        /// <summary>
        /// Reads three floats in x, y, z order.
        /// </summary>
        private static Vector3 Vector(BinaryReader r)=>new Vector3(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());
        /// <summary>
        /// The 2x2 size is replaced by the decoded image size; a PNG that fails to decode throws
        /// with the asset name.
        /// </summary>
        private static Texture2D Texture(string key,string asset){ using (var s=Resource(key,asset)) using (var memory=new MemoryStream()) { s.CopyTo(memory); var t=new Texture2D(2,2,TextureFormat.RGBA32,true); if (!ImageConversion.LoadImage(t,memory.ToArray())) throw new InvalidDataException(asset); t.name=key+asset; t.anisoLevel=4; return t; } }
        internal static void Apply(GameObject root,HeroSpec hero){
            // The model root's parent must exist and must not be the CharacterBody object; only
            // its local y changes, to -1.25.
            var model=root.GetComponent<CharacterModel>(); var presentation=root.transform.parent; if (!presentation || presentation.GetComponent<CharacterBody>()) throw new InvalidOperationException("Expected native ModelBase presentation parent"); presentation.localPosition=new Vector3(presentation.localPosition.x,-1.25f,presentation.localPosition.z);
            // Ragdoll bones get disabled colliders and kinematic rigidbodies before their
            // controllers are destroyed.
            foreach(var rag in root.GetComponentsInChildren<RagdollController>(true)) { foreach(var t in rag.bones) { var c=t.GetComponent<Collider>(); if(c)c.enabled=false;var r=t.GetComponent<Rigidbody>(); if(r)r.isKinematic=true; } UnityEngine.Object.DestroyImmediate(rag); }
            // Native renderers are turned off and skinned ones lose their mesh, so only the new
            // renderer draws.
            foreach(var old in root.GetComponentsInChildren<Renderer>(true)){old.enabled=false;old.forceRenderingOff=true;if(old is SkinnedMeshRenderer skin)skin.sharedMesh=null;}
            // Captured before the authored bones are created, so the name lookup below only finds
            // native transforms.
            var transforms=root.GetComponentsInChildren<Transform>(true);
            var identity=root.AddComponent<ModelIdentity>(); identity.Hero=hero.Id;identity.Key=hero.Key;
            using(var input=Resource(hero.Key,"model.mesh.gz")) using(var gz=new GZipStream(input,CompressionMode.Decompress)) using(var r=new BinaryReader(gz)) {
                // The stream has to start with the ASCII tag HA01 followed by version 1.
                if(Encoding.ASCII.GetString(r.ReadBytes(4))!="HA01"||r.ReadInt32()!=1) throw new InvalidDataException("Model format");
                var count=r.ReadInt32();identity.Bones=new Transform[count];identity.Names=new string[count];identity.Native=new Transform[count];identity.NativeRest=new Quaternion[count];identity.RestPositions=new Vector3[count];
                for(var i=0;i<count;i++){
                    // Each bone record is a length-prefixed UTF-8 name, a root-space position, an
                    // unused vector and a parent index. Bones are created in file order, so a
                    // parent must come earlier, and a negative index means the model root. Each
                    // bone starts with the root's rotation.
                    var name=Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));var world=Vector(r);Vector(r);var parent=r.ReadInt32();identity.Names[i]=name;identity.Native[i]=transforms.FirstOrDefault(candidate=>candidate.name==name);identity.NativeRest[i]=identity.Native[i]?Quaternion.Inverse(root.transform.rotation)*identity.Native[i].rotation:Quaternion.identity;var t=new GameObject("PantheonAuthored_"+name).transform;t.SetParent(parent<0?root.transform:identity.Bones[parent],false);t.position=root.transform.TransformPoint(world);t.rotation=root.transform.rotation;identity.Bones[i]=t;identity.RestPositions[i]=t.localPosition;
                }
                var vertexCount=r.ReadInt32();var v=new Vector3[vertexCount];var n=new Vector3[vertexCount];var uv=new Vector2[vertexCount];var weights=new BoneWeight[vertexCount];
                // Per vertex: position, normal, UV, then four bone indices followed by four
                // weights.
                for(var i=0;i<vertexCount;i++){v[i]=Vector(r);n[i]=Vector(r);uv[i]=new Vector2(r.ReadSingle(),r.ReadSingle());weights[i]=new BoneWeight{boneIndex0=r.ReadInt32(),boneIndex1=r.ReadInt32(),boneIndex2=r.ReadInt32(),boneIndex3=r.ReadInt32(),weight0=r.ReadSingle(),weight1=r.ReadSingle(),weight2=r.ReadSingle(),weight3=r.ReadSingle()};}
                var triangles=new int[r.ReadInt32()];for(var i=0;i<triangles.Length;i++)triangles[i]=r.ReadInt32();
                // UInt32 indices allow more than 65,535 vertices; each bindpose maps the
                // root-local mesh into that bone's rest space, so the mesh draws unmoved while the
                // bones are at rest.
                var mesh=new Mesh{name="PantheonSource_"+hero.Key,indexFormat=IndexFormat.UInt32,vertices=v,normals=n,uv=uv,boneWeights=weights,bindposes=identity.Bones.Select(b=>b.worldToLocalMatrix*root.transform.localToWorldMatrix).ToArray(),triangles=triangles};mesh.RecalculateBounds();mesh.RecalculateTangents();
                // Fixed 18-unit bounds centred 1.5 units up, together with updateWhenOffscreen,
                // decide visibility instead of the mesh's own bounds.
                var rr=new GameObject("Pantheon_"+hero.Key+"_Renderer");rr.layer=root.layer;rr.transform.SetParent(root.transform,false);identity.Renderer=rr.AddComponent<SkinnedMeshRenderer>();identity.Renderer.sharedMesh=mesh;identity.Renderer.bones=identity.Bones;identity.Renderer.rootBone=identity.Bones[0];identity.Renderer.quality=SkinQuality.Bone4;identity.Renderer.updateWhenOffscreen=true;identity.Renderer.localBounds=new Bounds(Vector3.up*1.5f,Vector3.one*18f);
            }
            var material=new Material(Content.Load<Shader>("RoR2/Base/Shaders/HGStandard.shader")){name="Pantheon"+hero.Id+"SourceMaterial"};
            // _Cull 2 is back-face culling in Unity's CullMode; _NormalStrength 0 turns off normal
            // mapping.
            material.SetTexture("_MainTex",Texture(hero.Key,"diffuse.png"));material.SetColor("_Color",Color.white);material.SetTexture("_EmTex",Texture(hero.Key,"emissive.png"));material.SetColor("_EmColor",Color.white);material.SetFloat("_EmPower",0.5f);material.SetFloat("_Smoothness",0.22f);material.SetFloat("_SpecularStrength",0.15f);material.SetFloat("_NormalStrength",0);material.SetFloat("_Cull",2);material.SetFloat("_DitherOn",1);material.EnableKeyword("DITHER");identity.Renderer.sharedMaterial=material;
            // The new renderer becomes the model's only renderer info.
            model.baseRendererInfos=new[]{new CharacterModel.RendererInfo{renderer=identity.Renderer,defaultMaterial=material,defaultShadowCastingMode=ShadowCastingMode.On}};
            // Matched by type name, so any behaviour named InverseKinematics is disabled whatever
            // assembly defines it.
            foreach(var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))if(behaviour.GetType().Name=="InverseKinematics")behaviour.enabled=false;
            // AlwaysAnimate keeps the animator updating bones when the model is offscreen.
            root.GetComponent<Animator>().cullingMode=AnimatorCullingMode.AlwaysAnimate;
            root.AddComponent<ModelMotion>();
            AssignSkin(root,hero);
        }
        internal static void AssignSkin(GameObject root,HeroSpec hero){
            var i=root.GetComponent<ModelIdentity>();var model=root.GetComponent<CharacterModel>();
            // Built from the model's current baseRendererInfos, so this has to run after Apply has
            // set them.
            var skin=R2API.Skins.CreateNewSkinDef(new SkinDefParamsInfo{Name="ZenlelinPantheon"+hero.Id+"Default",NameToken=Content.Token(hero,"NAME"),RootObject=root,Icon=Icons.Load(hero.Key+"-portrait"),BaseSkins=Array.Empty<SkinDef>(),RendererInfos=model.baseRendererInfos,MeshReplacements=new[]{new SkinDefParams.MeshReplacement{renderer=i.Renderer,mesh=i.Renderer.sharedMesh} },GameObjectActivations=Array.Empty<SkinDefParams.GameObjectActivation>(),ProjectileGhostReplacements=Array.Empty<SkinDefParams.ProjectileGhostReplacement>(),MinionSkinReplacements=Array.Empty<SkinDefParams.MinionSkinReplacement>()});
            // Replaces the whole skins array, leaving this skin as the only one.
            root.GetComponent<ModelSkinController>().skins=new[]{skin};
        }
    }
}
