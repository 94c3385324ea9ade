/*
 * Maps two reserved keys to the game's meteor effect prefabs and passes any other key straight to
 * Content.Load. For those two keys it first uses the prefab referenced by the MeteorStorm
 * controller. If that is missing, it falls back to fixed asset paths: the strike impact prefab for
 * Impact, or for Travel the display prefab's follower model, else the meteor mesh itself.
 */
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon;

internal static class NativeMeteorVfx
{
    internal const string Travel = "Pantheon.NativeMeteor.Travel";
    internal const string Impact = "Pantheon.NativeMeteor.Impact";

    internal static GameObject Resolve(string key)
    {
        if (key != Travel && key != Impact) return Content.Load<GameObject>(key);
        GameObject storm = LegacyResourcesAPI.Load<GameObject>("Prefabs/NetworkedObjects/MeteorStorm");
        MeteorStormController controller = storm ? storm.GetComponent<MeteorStormController>() : null;
        GameObject exact = controller ? key == Travel ? controller.travelEffectPrefab : controller.impactEffectPrefab : null;
        if (exact) return exact;
        if (key == Impact) return Content.Load<GameObject>("RoR2/Base/Meteor/MeteorStrikeImpact.prefab");
        GameObject display = Content.Load<GameObject>("RoR2/Base/Meteor/DisplayMeteor.prefab");
        ItemFollower follower = display.GetComponent<ItemFollower>();
        if (!follower || !follower.followerPrefab) return Content.Load<GameObject>("RoR2/Base/Meteor/mdlMeteor.fbx");
        return follower.followerPrefab;
    }
}
