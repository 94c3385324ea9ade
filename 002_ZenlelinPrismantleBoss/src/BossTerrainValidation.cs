/*
 * Checks the rush path check of the boss against a temporary tilted ramp. The body is teleported
 * onto the ramp, given time to settle, and PrismantleNavigationGate.ClearPath is checked uphill
 * and downhill, against a wall placed ahead, and near the ramp's far edge. The finally block
 * removes the fixtures and teleports the body back to its starting foot position.
 */
using System.Collections;
using BepInEx.Logging;
using EntityStates;
using Zenlelin.PrismantleBoss;
using RoR2;
using UnityEngine;

namespace Zenlelin.PrismantleBoss {
    internal static class BossTerrainValidation {
        internal static IEnumerator Run(
            System.Action<bool, string> check,
            CharacterBody body,
            Vector3 origin) {
            // Saved so the body can be returned here whatever the outcome.
            var original = body.footPosition;
            var ramp = GameObject.CreatePrimitive(PrimitiveType.Cube);
            GameObject wall = null;
            try {
                ramp.name = "PrismantleNavigationSlopeFixture";
                ramp.layer = LayerIndex.world.intVal;
                // A 60 by 60 slab 150 units along x from origin, pitched -5 degrees about x so it
                // rises toward +z.
                ramp.transform.position = origin + new Vector3(150f, 5f, 0f);
                ramp.transform.localScale = new Vector3(60f, 1f, 60f);
                ramp.transform.rotation = Quaternion.Euler(-5f, 0f, 0f);
                // Applies the new transforms to physics so the raycast below hits the ramp at
                // once.
                Physics.SyncTransforms();

                Vector3 rayStart = ramp.transform.position
                    + Vector3.back * 8f + Vector3.up * 20f;
                if (!Physics.Raycast(rayStart, Vector3.down, out RaycastHit hit,
                        40f, LayerIndex.world.mask)) {
                    check(false, "navigation fixture ramp ray");
                    yield break;
                }
                // Placed 0.1 above the hit point with velocity zeroed, then given 1.2 seconds to
                // land before the grounded check.
                TeleportHelper.TeleportBody(body, hit.point + Vector3.up * 0.1f);
                body.characterMotor.velocity = Vector3.zero;
                yield return new WaitForSeconds(1.2f);
                check(body.characterMotor.isGrounded,
                    "navigation native body settles on5degree ramp");
                check(PrismantleNavigationGate.ClearPath(body, Vector3.forward),
                    "AI rush preflight accepts supported rising5degree route");
                check(PrismantleNavigationGate.ClearPath(body, Vector3.back),
                    "AI rush preflight accepts supported descending5degree route");

                wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
                wall.name = "PrismantleNavigationRampWall";
                wall.layer = LayerIndex.world.intVal;
                // A 20 by 10 wall standing 9 units ahead of the body's feet, across the forward
                // route.
                wall.transform.position = body.footPosition
                    + new Vector3(0f, 5f, 9f);
                wall.transform.localScale = new Vector3(20f, 10f, 1f);
                Physics.SyncTransforms();
                check(!PrismantleNavigationGate.ClearPath(body, Vector3.forward),
                    "AI rush preflight rejects wall on rising ramp");

                // Deactivated before Destroy because Destroy only takes effect at the end of the
                // frame, and the next ClearPath call must not see the wall.
                wall.SetActive(false);
                Object.Destroy(wall);
                wall = null;
                Physics.SyncTransforms();
                // 25 units forward of the center, about 5 units short of the ramp's forward edge,
                // so the route forward runs off the slab.
                Vector3 edgeStart = ramp.transform.position
                    + Vector3.forward * 25f + Vector3.up * 20f;
                if (Physics.Raycast(edgeStart, Vector3.down, out hit, 40f,
                        LayerIndex.world.mask)) {
                    TeleportHelper.TeleportBody(body,
                        hit.point + Vector3.up * 0.1f);
                    body.characterMotor.velocity = Vector3.zero;
                    yield return new WaitForSeconds(1f);
                    check(body.characterMotor.isGrounded
                          && !PrismantleNavigationGate.ClearPath(body, Vector3.forward),
                        "AI rush preflight rejects supported ramp ending in gap");
                } else {
                    check(false, "navigation fixture edge ray");
                }
            } finally {
                if (wall) {
                    wall.SetActive(false);
                    Object.Destroy(wall);
                }
                // Deactivated first for the same reason as the wall; the body check guards against
                // it having been destroyed during the wait.
                ramp.SetActive(false);
                Object.Destroy(ramp);
                if (body) {
                    TeleportHelper.TeleportBody(body, original);
                    body.characterMotor.velocity = Vector3.zero;
                }
            }
            // Gives the body time to settle at its original spot before the caller continues.
            yield return new WaitForSeconds(0.7f);
        }
    }
}
