/*
 * Component holding one float, survivorOnlyAbove, which starts at positive infinity.
 */
using RoR2;
using UnityEngine;
namespace Zenlelin.Pantheon.Oathfall
{
 internal sealed class OathfallPlayerPath:MonoBehaviour
 {
  internal float survivorOnlyAbove=float.PositiveInfinity;
 }
}
