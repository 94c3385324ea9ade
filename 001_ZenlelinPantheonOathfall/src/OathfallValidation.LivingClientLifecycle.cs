/*
 * Checks on a client that the eight living amber sprout emission materials follow the native
 * teleporter lifecycle. It first collects each sprout's slot-2 material by the slot index in the
 * renderer name, failing early unless all eight are distinct and the atmosphere component exists.
 * It then adds those materials and the pollen, wind and water objects to polishAssets. Next it
 * polls `_EmPower` every 0.125 real seconds, sorting samples into idle, late-charge and
 * settled-calm windows. Finally it checks that emissions stay static under reduced effects, or
 * otherwise brighten then calm, and signals PASS or FAIL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Zenlelin.Pantheon.Oathfall;

internal sealed partial class OathfallValidation : MonoBehaviour
{
    private IEnumerator LivingClientLifecycle()
    {
        GameObject geometry = OathfallPlugin.Geometry;
        var emissions = new List<Material>(8);
        // Indexed by slot 0 to 7, so each slot holds at most one material; a second renderer
        // claiming a filled slot marks the set as duplicated.
        Material[] uniqueSlot2 = new Material[8];
        var uniqueMaterials = new HashSet<Material>();
        bool duplicateOrNonModeled = false;
        if (geometry)
        {
            foreach (MeshRenderer renderer in geometry.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Only names of the prefix plus an integer 0 to 7 are used, e.g. "amber-sprout-3"
                // gives slot 3, while "amber-sprout-9" or a non-numeric suffix is skipped.
                if (!renderer.name.StartsWith("amber-sprout-", StringComparison.Ordinal) ||
                    !int.TryParse(renderer.name.Substring("amber-sprout-".Length), out int slot) ||
                    slot < 0 || slot > 7)
                {
                    continue;
                }
                Material[] slots = renderer.sharedMaterials;
                // The third material must exist, expose `_EmPower` and carry the matching slot
                // name, e.g. slot 3 needs "OathfallArt-LivingAmber-3"; any mismatch is skipped
                // rather than failed.
                if (slots.Length <= 2 || !slots[2] || !slots[2].HasProperty("_EmPower") ||
                    slots[2].name != "OathfallArt-LivingAmber-" + slot.ToString())
                {
                    continue;
                }
                // Flags a failure when the slot is already filled or the same material instance
                // already backs another slot.
                if (uniqueSlot2[slot] || !uniqueMaterials.Add(slots[2])) duplicateOrNonModeled = true;
                else uniqueSlot2[slot] = slots[2];
            }
        }
        // Walking the array in slot order means that, once all eight are present, emissions[i] is
        // the slot i material.
        foreach (Material material in uniqueSlot2) if (material) emissions.Add(material);
        // A count of eight is reached only when every slot was filled.
        bool ok = geometry && geometry.GetComponent<OathfallLivingAtmosphere>() && emissions.Count == 8 && !duplicateOrNonModeled;
        Check(ok, "LIVING lifecycle observes eight distinct actual owned client sprout slot2 materials count=" + emissions.Count +
            " duplicate=" + duplicateOrNonModeled);
        if (!ok) { Signal("client-living-lifecycle", "FAIL"); yield break; }
        // The Contains checks here and below keep polishAssets free of repeats.
        foreach (Material material in emissions) if (!polishAssets.Contains(material)) polishAssets.Add(material);
        var margins = new List<MeshRenderer>();
        foreach (MeshRenderer renderer in geometry.GetComponentsInChildren<MeshRenderer>(true))
        {
            if (!renderer.name.StartsWith("Oathfall-margin-wind-pollen-", StringComparison.Ordinal)) continue;
            margins.Add(renderer);
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            if (filter && filter.sharedMesh && !polishAssets.Contains(filter.sharedMesh)) polishAssets.Add(filter.sharedMesh);
            if (renderer.sharedMaterial && !polishAssets.Contains(renderer.sharedMaterial)) polishAssets.Add(renderer.sharedMaterial);
        }
        foreach (Transform child in geometry.GetComponentsInChildren<Transform>(true))
        {
            if ((child.name == "OathfallOwnedHighCourtWind" || child.name == "OathfallOwnedBasinWater") && !polishAssets.Contains(child.gameObject))
                polishAssets.Add(child.gameObject);
        }

        var idle = new LivingEmissionWindow();
        var late = new LivingEmissionWindow();
        var calm = new LivingEmissionWindow();
        var sample = new float[8];
        bool initialReduced = OathfallSurfaceArt.ReducedDecorativeEffects();
        bool preferenceStable = true;
        bool powerFinite = true;
        bool pollenRemainedOff = true;
        bool observedIdle = false;
        bool observedProgress = false;
        bool observedCharged = false;
        bool charges = true;
        float minimum = 1f, maximum = 0f, previous = -1f, chargedAt = -1f, nextTrace = 0f;
        float minimumPower = float.PositiveInfinity, maximumPower = float.NegativeInfinity;
        // Sampling stops 35 real seconds before DiagnosticDeadline, leaving time for the checks
        // and signal that follow.
        float validationBudget = DiagnosticDeadline - 35f;
        var poll = new WaitForSecondsRealtime(0.125f);
        while (geometry && Time.realtimeSinceStartup < validationBudget)
        {
            RoR2.TeleporterInteraction tp = RoR2.TeleporterInteraction.instance;
            // Nothing is sampled until a teleporter exists in the same scene as the geometry.
            if (!tp || tp.gameObject.scene != geometry.scene) { yield return poll; continue; }
            float now = Time.realtimeSinceStartup;
            bool reduced = OathfallSurfaceArt.ReducedDecorativeEffects();
            preferenceStable &= reduced == initialReduced;
            for (int i = 0; i < 8; i++)
            {
                // A material destroyed mid-run records zero and fails the finiteness check.
                if (!emissions[i]) { powerFinite = false; sample[i] = 0f; continue; }
                sample[i] = emissions[i].GetFloat("_EmPower");
                powerFinite &= LivingFinite(sample[i]) && sample[i] >= 0f;
                minimumPower = Mathf.Min(minimumPower, sample[i]);
                maximumPower = Mathf.Max(maximumPower, sample[i]);
            }
            // Idle samples are taken only before any charging is seen, so idle moments after
            // charging cannot enter the baseline.
            if (tp.isIdle && !observedProgress) { observedIdle = true; idle.Add(Time.time, sample); }
            if (tp.isCharging && !tp.isCharged)
            {
                observedProgress = true;
                minimum = Mathf.Min(minimum, tp.chargeFraction);
                maximum = Mathf.Max(maximum, tp.chargeFraction);
                // Allows a 0.02 dip: previous 0.50 then 0.49 passes, since 0.51 >= 0.50, but 0.47
                // fails.
                if (previous >= 0f) charges &= tp.chargeFraction + 0.02f >= previous;
                previous = tp.chargeFraction;
                if (tp.chargeFraction >= 0.8f) late.Add(Time.time, sample);
            }
            if (tp.isCharged)
            {
                if (!observedCharged)
                {
                    observedCharged = true;
                    chargedAt = now;
                    Write("LIVING actual native TP charged observed; calm settling window begins");
                }
                // Calm samples begin 7 seconds after the first charged poll; with the break at 21
                // seconds, the window spans about 14 real seconds.
                if (now - chargedAt >= 7f) calm.Add(Time.time, sample);
            }
            // Pollen is checked only while reduced effects are on; any enabled margin renderer
            // fails the run.
            if (reduced) foreach (MeshRenderer renderer in margins) if (renderer) pollenRemainedOff &= !renderer.enabled;
            // Traces are rate-limited to one per real second.
            if (now >= nextTrace)
            {
                nextTrace = now + 1f;
                Write("LIVING emission trace time=" + Time.time.ToString("F3", CultureInfo.InvariantCulture) +
                    " charge=" + tp.chargeFraction.ToString("F5", CultureInfo.InvariantCulture) +
                    " idle=" + tp.isIdle + " charging=" + tp.isCharging + " charged=" + tp.isCharged +
                    " reduced=" + reduced + " power=" + string.Join(",", sample.Select(v => v.ToString(
                        "F6", CultureInfo.InvariantCulture)).ToArray()));
            }
            if (observedCharged && now - chargedAt >= 21f) break;
            yield return poll;
        }

        // The observed charge must span more than 0.1, e.g. minimum 0.05 and maximum 0.90 gives
        // 0.85.
        bool lifecycleOk = observedIdle && observedProgress && observedCharged && charges && maximum - minimum > 0.1f;
        // Minimum sample counts per window as reported by each LivingEmissionWindow; calm needs
        // four times the other two.
        bool lateOk = idle.count >= 128 && late.count >= 128 && calm.count >= 512;
        Check(lifecycleOk, "LIVING observed native idle -> progressing charge -> charged without observer state/time writes span=" + (maximum - minimum));
        Check(preferenceStable && powerFinite, "LIVING finite actual emissions and stable reduced-effects preference range=" +
            minimumPower + ".." + maximumPower);
        Check(lateOk, "LIVING sufficient measured idle/late-charge/settled-calm windows scalarSamples=" +
            idle.count + "/" + late.count + "/" + calm.count);
        bool effectsOk;
        // Branches on the preference captured at the start; preferenceStable separately confirms
        // that it never changed.
        if (initialReduced)
        {
            // Under reduced effects, late and calm means must each stay within 0.0001 of the idle
            // mean, and calm Rms must stay below 0.0001.
            effectsOk = lateOk && pollenRemainedOff && Math.Abs(late.Mean - idle.Mean) < 0.0001 &&
                Math.Abs(calm.Mean - idle.Mean) < 0.0001 && calm.Rms < 0.0001;
            Check(effectsOk, "LIVING reduced effects keeps measured crystal power static and pollen disabled/absent throughout natural lifecycle");
        }
        else
        {
            // Late mean must exceed idle by more than 0.008, e.g. idle 0.400 needs late above
            // 0.408; calm must then drop more than 0.002 below late.
            bool measuredBrightening = lateOk && late.Mean > idle.Mean + 0.008;
            bool measuredCalm = lateOk && calm.Mean < late.Mean - 0.002;
            // Calm Rms must fall below three quarters of late Rms, e.g. late 0.004 needs calm
            // under 0.003, with enough derivative samples in both windows.
            bool contracts = late.derivatives >= 64 && calm.derivatives >= 128 && late.Rms > 0.0001 && calm.Rms < late.Rms * 0.75;
            Check(measuredBrightening, "LIVING actual late natural charge brightens ensemble idleMean=" + idle.Mean + " lateMean=" + late.Mean);
            Check(measuredCalm, "LIVING actual settled post-charge ensemble calms lateMean=" + late.Mean + " calmMean=" + calm.Mean);
            Check(contracts, "LIVING actual post-charge emission derivative RMS contracts late=" + late.Rms + " calm=" + calm.Rms);
            effectsOk = measuredBrightening && measuredCalm && contracts;
        }
        Write("LIVING lifecycle measures rendered-material inputs only; no audio audition or perceived appearance approval. Reduced-to-full recreation and native audio stop callbacks are not exercised here.");
        // The final signal passes only if every check above held, including the effect-branch
        // result.
        Signal("client-living-lifecycle", lifecycleOk && preferenceStable && powerFinite && lateOk && effectsOk ? "PASS" : "FAIL");
    }
}
