/*
 * Drives two local markers for the body's authority owner: one on a selected enemy and one on the
 * blink arrival point. Update refreshes at most every 0.1 unscaled seconds, while Capture forces a
 * refresh and returns the selection. Selection is sticky and changes only when the current target
 * is invalid or a noticeably better one appears.
 */
using RoR2;
using UnityEngine;

namespace Zenlelin.Habeas; // this tracks enemies for Direct Fire and existing destinations for Blink

/// Local enemy aim indicator for Direct Fire and Blink destination marker.
public sealed class HabeasTargetTracker : MonoBehaviour {
    private CharacterBody body;
    private CharacterBody selected;
    private float nextRefresh;
    private HabeasAimIndicator enemyIndicator;
    private HabeasAimIndicator blinkIndicator;
    private GameObject blinkAnchor;

    private void Awake() {
        body = GetComponent<CharacterBody>();
    }

    private void Start() {
        // If a prefab fails to load, its indicator stays null and its block in Update is skipped.
        GameObject enemyVisual = LegacyResourcesAPI.Load<GameObject>("Prefabs/LightningIndicator");
        GameObject blinkVisual = LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");
        if (enemyVisual) enemyIndicator = new HabeasAimIndicator(gameObject, enemyVisual);
        if (blinkVisual) {
            blinkIndicator = new HabeasAimIndicator(gameObject, blinkVisual);
            // The blink marker follows this standalone object, which OnDestroy removes.
            blinkAnchor = new GameObject("HabeasBlinkAim");
        }
    }

    /// <summary>
    /// Capture bypasses the 0.1 s throttle in Update.
    /// </summary>
    public CharacterBody Capture() {
        Refresh();
        return selected;
    }

    private void Update() {
        // Dead bodies and bodies without effective authority hide both markers and skip
        // refreshing.
        if (!body || !body.healthComponent || !body.healthComponent.alive || !body.inputBank ||
            !Util.HasEffectiveAuthority(gameObject)) {
            Hide();
            return;
        }

        // Unscaled time keeps the refresh rate independent of the game's time scale.
        if (Time.unscaledTime < nextRefresh) return;
        nextRefresh = Time.unscaledTime + 0.1f;
        Refresh();

        if (enemyIndicator != null) {
            enemyIndicator.targetTransform = selected && selected.mainHurtBox ?
                selected.mainHurtBox.transform : null;
            // The tint is orange when the target is more than 50 units from the aim origin and
            // purple otherwise.
            enemyIndicator.Tint = selected && // out of aim range indicator color changes
                Vector3.Distance(body.inputBank.aimOrigin, selected.corePosition) > 50f ?
                    new Color(1.0f, 0.55f, 0.12f) : new Color(0.65f, 0.3f, 1.0f);
            enemyIndicator.active = enemyIndicator.targetTransform;
        }

        if (blinkIndicator != null) {
            // Preview uses the same geometric blink resolver as the skill.
            bool valid = BlinkDestination.TryResolve(body, new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection),
                out Vector3 arrival);
            // The anchor moves only on a valid result, and the indicator is cleared otherwise.
            if (valid) blinkAnchor.transform.position = arrival;
            blinkIndicator.targetTransform = valid ? blinkAnchor.transform : null;
            blinkIndicator.active = valid;
        }
    }

    private void Refresh() {
        if (!body || !body.inputBank) return;
        Ray ray = new Ray(body.inputBank.aimOrigin, body.inputBank.aimDirection);
        CharacterBody candidate = Combat.Target(body, ray, 80f);
        // Retain current target through aim jitter. Switch only for a clearly better one.
        if (!Combat.ValidTarget(body, selected, ray, 80f)) { selected = candidate; return; }
        if (candidate && candidate != selected) {
            float candidateDot = Vector3.Dot(ray.direction, (candidate.corePosition - ray.origin).normalized);
            float currentDot = Vector3.Dot(ray.direction, (selected.corePosition - ray.origin).normalized);
            // The switch requires a cosine margin above 0.015. With the current target at 0.97, a
            // candidate needs more than 0.985.
            if (candidateDot > currentDot + 0.015f) selected = candidate;
        }
    }

    private void Hide() {
        if (enemyIndicator != null) enemyIndicator.active = false;
        if (blinkIndicator != null) blinkIndicator.active = false;
    }
    /// <summary>
    /// Disabling only hides the markers, and blinkAnchor survives until OnDestroy.
    /// </summary>
    private void OnDisable() { Hide(); }
    private void OnDestroy() {
        Hide();
        if (blinkAnchor) Destroy(blinkAnchor);
    }
}
