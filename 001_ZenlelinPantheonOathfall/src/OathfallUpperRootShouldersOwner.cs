/*
 * Keeps an original and a replacement mesh, and destroys the replacement when this component is
 * destroyed unless ownership was released first.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.Pantheon.Oathfall;

internal sealed class OathfallUpperRootShouldersOwner : MonoBehaviour
{
  internal IEnumerable<OathfallUpperRootShoulders.MouthRegion> Regions => OathfallUpperRootShoulders.Regions;
  internal Mesh OriginalMesh { get; private set; }
  internal Mesh ReplacementMesh { get; private set; }

  internal void Initialize(Mesh original, Mesh replacement)
  {
    OriginalMesh = original;
    ReplacementMesh = replacement;
  }

  /// <summary>
  /// Clearing the reference stops OnDestroy from destroying the replacement mesh.
  /// </summary>
  internal void ReleaseOwnership()
  {
    ReplacementMesh = null;
  }

  private void OnDestroy()
  {
    // Unity's Mesh truth test is false for null or already destroyed objects.
    if (ReplacementMesh)
      Destroy(ReplacementMesh);
  }
}
