/*
 * Tints a RoR2 indicator's visual purple and hides it whenever its target is off screen.
 * UpdateVisualizer lets the base build or refresh the instance, then writes Tint into every child
 * renderer. PositionForUI tests the target's viewport point and defers to the base placement only
 * when that point is on screen.
 */
using RoR2;
using UnityEngine;

namespace Zenlelin.Habeas
{
    // A marker converts the vanilla visual indicator into an owned reusable
    // object. Select a purple tint without forcing an unclippable offscreen
    // edge pointer.
    internal sealed class HabeasAimIndicator : Indicator
    {
        internal Color Tint = new Color(.65f, .30f, 1f, 1f);
        /// <summary>
        /// Reused for every renderer. GetPropertyBlock refills it with that renderer's own values
        /// before the two colour entries are overwritten.
        /// </summary>
        private readonly MaterialPropertyBlock properties = new MaterialPropertyBlock();

        internal HabeasAimIndicator(GameObject owner, GameObject prefab) : base(owner, prefab) { }

        public override void UpdateVisualizer()
        {
            base.UpdateVisualizer();
            if (!visualizerInstance) return;
            foreach (Renderer renderer in visualizerInstance.GetComponentsInChildren<Renderer>(true))
            {
                renderer.GetPropertyBlock(properties);
                properties.SetColor("_Color", Tint);
                properties.SetColor("_TintColor", Tint);
                renderer.SetPropertyBlock(properties);
                if (renderer is SpriteRenderer sprite) sprite.color = Tint;
            }
        }

        public override void PositionForUI(Camera sceneCamera, Camera uiCamera)
        {
            if (!targetTransform) return;
            Vector3 viewport = sceneCamera.WorldToViewportPoint(targetTransform.position);
            // A z at or below 0 is behind the camera, and x or y outside 0..1 is off screen. For
            // example, x = 1.2 hides the indicator rather than letting the base place it.
            if (viewport.z <= 0f || viewport.x < 0f || viewport.x > 1f
                    || viewport.y < 0f || viewport.y > 1f)
            {
                SetVisible(false);
                return;
            }
            base.PositionForUI(sceneCamera, uiCamera);
        }
    }
}
