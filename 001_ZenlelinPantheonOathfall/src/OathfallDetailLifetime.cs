/*
 * Owns a list of generated meshes and destroys each one that still exists when this component is
 * destroyed; it also holds public counters and lists of anchor points and normals.
 */
using System.Collections.Generic;
using UnityEngine;
namespace Zenlelin.Pantheon.Oathfall { public sealed class OathfallDetailLifetime : MonoBehaviour {
 internal readonly List<Mesh> meshes=new List<Mesh>();
 internal readonly List<Vector3> ambientAnchors=new List<Vector3>();
 internal readonly List<Vector3> ambientNormals=new List<Vector3>();
 public int amberClusters,mineralVeins,pendants,padInlays,triangles,vertices,batches;
 void OnDestroy(){foreach(var m in meshes)if(m)Object.Destroy(m);meshes.Clear();}
}}
