/*
 * Builds a root object in a loaded scene that holds three terrain layers, the Oathstone stem, and
 * a floor and a roof for each tunnel path. Each piece is a world-layer child whose renderer and
 * collider share one generated mesh. Layers and floors get a walkable-surface marker; the stem and
 * roofs do not.
 */
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace Zenlelin.Pantheon.Oathfall {
 /// <summary>
 /// Runtime-created meshes are not freed along with their GameObject, so this component destroys
 /// its mesh explicitly.
 /// </summary>
 internal sealed class OathfallMeshLifetime:MonoBehaviour{internal Mesh mesh;void OnDestroy(){if(mesh)Object.Destroy(mesh);}}
 public static class OathfallGeometry { public static GameObject Build(Scene scene,Material grayMaterial) {
  if(!scene.IsValid()||!scene.isLoaded)throw new System.ArgumentException("Loaded owned scene required");
  const string rootName="OathfallOriginalSprout-r";
  // The root is named with the prefix plus 3 and moved into the given scene, so the whole
  // hierarchy belongs to that scene.
  var root=new GameObject(rootName+3);SceneManager.MoveGameObjectToScene(root,scene);
  Add(root,"LowerCavernFloor",OathfallTerrain.Layer("Lower-rounded-land",new Vector2(0,44),new Vector2(52,78),0,10),grayMaterial,true);
  Add(root,"MiddleLeafTerrace",OathfallTerrain.Layer("Middle-rounded-leaf",new Vector2(4,82),new Vector2(43,48),12,1.8f),grayMaterial,true);
  Add(root,"UpperCrown",OathfallTerrain.Layer("Upper-rounded-crown",new Vector2(0,112),new Vector2(36,42),24,1.8f),grayMaterial,true);
  Add(root,"Oathstone",OathfallTerrain.Stem(),grayMaterial,false);
  foreach(var p in OathfallTerrain.TunnelPaths){Add(root,p.id+"-floor",OathfallTerrain.TunnelFloor(p),grayMaterial,true);Add(root,p.id+"-roof",OathfallTerrain.TunnelRoof(p),grayMaterial,false);}
  // Syncing transforms makes the new colliders visible to physics queries immediately, instead of
  // after the next simulation step.
  Physics.SyncTransforms();return root; }
 static void Add(GameObject root,string name,Mesh mesh,Material material,bool walkable){
	  var o=new GameObject(name){layer=LayerIndex.world.intVal};o.transform.SetParent(root.transform,false);
	  o.AddComponent<OathfallMeshLifetime>().mesh=mesh;
		  o.AddComponent<MeshFilter>().sharedMesh=mesh;var r=o.AddComponent<MeshRenderer>();if(material)r.sharedMaterial=material;o.AddComponent<MeshCollider>().sharedMesh=mesh;
	  if(walkable)o.AddComponent<OathfallWalkableSurface>();
  }
 }
}
