/*
 * Validation checks for the progression (achievement) system and the motion retargeting code, each
 * result reported through Check. ProgressionChecks is a coroutine that swaps a fresh
 * ProgressRecord into Progression's private records table for the owner's master. It then drives
 * CombatEvents callbacks and the private Death handler, inspects the counters, and restores the
 * real record in a finally block. RetargetAssetChecks samples every embedded motion resource,
 * writes the resource list to disk and tests interpolation on a small clip built in memory.
 * CaptureRetarget finds a component exposing retarget state by reflection and writes a JSON
 * snapshot of it.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using RoR2;
using RoR2.Achievements;
using RoR2.Skills;
using UnityEngine;

namespace Zenlelin.Pantheon
{
    internal sealed partial class Validation : MonoBehaviour
    {
        /// <summary>
        /// Skill ids are grouped twelve per hero, so this hero's skills start at heroIndex * 12
        /// (hero index 2 owns ids 24 to 35). The checks expect offsets 0–2 to be primary variants
        /// and 3–5 secondary variants. Of the twelve, exactly three must count as utility casts and
        /// three as special kills.
        /// </summary>
        private IEnumerator ProgressionChecks(CharacterBody owner, HeroSpec hero)
        {
            var heroIndex = (int)hero.Id;
            var firstSkill = heroIndex * 12;
            var label = hero.Name + " progression: ";
            // The flag is checked before any fixture runs; if grants are not suppressed, the
            // coroutine stops here rather than feeding synthetic hits into the award path.
            Check(Progression.SuppressGrants, label + "explicit validation flag prevents achievement grants");
            if (!Progression.SuppressGrants) yield break;
            // Sorting by Bit lets the next check compare against 0..7 directly; duplicates or gaps
            // make that sequence comparison fail.
            var rules = Progression.Rules.Where(r => r.Hero == heroIndex).OrderBy(r => r.Bit).ToArray();
            Check(rules.Length == 8 && rules.Select(r => r.Bit).SequenceEqual(Enumerable.Range(0, 8)), label + "eight distinct alternate challenge bits");
            // For each rule, the client and server achievement classes are located by name with
            // the skill id padded to two digits, so SkillId 7 looks up Skill07Achievement and
            // Skill07ServerAchievement. The registration attribute's first two arguments must
            // equal the rule identity and its fifth must be the server type. The rule's unlockable
            // must carry the same cached name.
            var nativeContracts = rules.All(r =>
            {
                var def = AchievementManager.GetAchievementDef(r.Identity);
                var serverType = typeof(Plugin).Assembly.GetType("Zenlelin.Pantheon.Skill" + r.SkillId.ToString("D2") + "ServerAchievement");
                var clientType = typeof(Plugin).Assembly.GetType("Zenlelin.Pantheon.Skill" + r.SkillId.ToString("D2") + "Achievement");
                var registration = clientType?.GetCustomAttributesData().FirstOrDefault(a => a.AttributeType == typeof(RegisterAchievementAttribute));
                return def != null && serverType != null && def.serverTrackerType == serverType && typeof(PantheonServerAchievement).IsAssignableFrom(serverType) &&
                    clientType != null && typeof(PantheonAchievement).IsAssignableFrom(clientType) && registration != null &&
                    registration.ConstructorArguments.Count >= 5 &&
                    (string)registration.ConstructorArguments[0].Value == r.Identity && (string)registration.ConstructorArguments[1].Value == r.Identity &&
                    (Type)registration.ConstructorArguments[4].Value == serverType && r.Unlock && r.Unlock.cachedName == r.Identity;
            });
            Check(nativeContracts, label + "native client achievements, reward identities and authoritative server tracker registrations agree");
            // Variants from every GenericSkill on the body are pooled, so each hero skill must
            // match exactly one of them anywhere on the body.
            var variants = owner.GetComponents<GenericSkill>().SelectMany(s => s.skillFamily.variants).ToArray();
            // A default (Variant 0) must have no unlockable, and so must any variant while
            // RequireAchievements is off; otherwise the lock must be Progression.For of that skill
            // id.
            Check(hero.Skills.All(s => variants.Count(v => v.skillDef == Content.Skills[s.Id] &&
                v.unlockableDef == (s.Variant > 0 && Plugin.RequireAchievements.Value ? Progression.For(s.Id) : null)) == 1),
                label + "every default and alternative has its exact intended native lock");

            // The private static records dictionary is reached by reflection so each fixture can
            // install its own record under the real master; the original is captured first and put
            // back in the finally block.
            var privateTable = (System.Collections.Generic.Dictionary<CharacterMaster, ProgressRecord>)typeof(Progression).GetField("records", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var originalRecord = Progression.Record(owner.master);
            // Every temporary GameObject is collected here so the finally block can destroy it
            // even when a fixture throws.
            var identityOwners = new System.Collections.Generic.List<GameObject>();
            try
            {
                // Four distinct HealthComponents give the area-challenge tests separate victims.
                // The null-coalescing lookup only adds a HealthComponent if adding CharacterBody
                // did not already provide one.
                var scratch = new HealthComponent[4];
                for (var i = 0; i < scratch.Length; i++)
                {
                    var unique = new GameObject("PantheonProgressionIdentity" + i);
                    // The object is deactivated before components are added, so Unity does not run
                    // their Awake while it stays inactive.
                    unique.SetActive(false); identityOwners.Add(unique);
                    unique.AddComponent<CharacterBody>();
                    scratch[i] = unique.GetComponent<HealthComponent>() ?? unique.AddComponent<HealthComponent>();
                }
                // Each call replaces the master's entry, so callbacks that look the record up by
                // master write into the new zeroed record.
                System.Func<ProgressRecord> fresh = () => { var r = new ProgressRecord(); privateTable[owner.master] = r; return r; };
                var record = fresh();
                // needed[i] is the threshold of the i-th counter in the array built below, and
                // owned[i] is the challenge bit it should set. For example, PrimaryHits at 100
                // sets bit 0, and UtilityCasts at 20 sets bit 4. Bits 3 and 7 are absent because
                // the area and boss challenges are tested separately.
                var needed = new[] { 100u, 20u, 30u, 20u, 10u, 20u };
                var owned = new[] { 0, 1, 2, 4, 5, 6 };
                var thresholdExact = true;
                for (var i = 0; i < needed.Length; i++)
                {
                    record = fresh();
                    // Each round sets one counter to one below its threshold, expecting no bits
                    // anywhere. It then raises it to the exact value, expecting only owned[i] for
                    // this hero. Finally it zeroes it, expecting the bit to stay. With
                    // PrimaryHits, 99 gives nothing, 100 gives Completed == 1, and 0 keeps 1.
                    var counters = new[] { record.PrimaryHits, record.PrimaryKills, record.SecondaryHits, record.UtilityCasts, record.AirKills, record.SpecialKills };
                    counters[i][heroIndex] = needed[i] - 1;
                    record.Evaluate(heroIndex);
                    thresholdExact &= record.Completed.All(x => x == 0);
                    counters[i][heroIndex]++;
                    record.Evaluate(heroIndex);
                    thresholdExact &= record.Completed[heroIndex] == 1u << owned[i] && record.Completed.Where((_, index) => index != heroIndex).All(x => x == 0);
                    counters[i][heroIndex] = 0; record.Evaluate(heroIndex);
                    thresholdExact &= record.Completed[heroIndex] == 1u << owned[i];
                }
                Check(thresholdExact, label + "six thresholds reject one-short counts, award independently and retain completed bits");

                // Each call is one rejection case: zero damage, negative damage, a null victim,
                // skill id -1, and id 72 (one past six heroes of twelve). The next hero's primary
                // hit and cast use (heroIndex + 1) % 6, so hero 5 wraps to hero 0.
                record = fresh();
                CombatEvents.OnHit(owner, scratch[0], firstSkill, 0f, false);
                CombatEvents.OnHit(owner, scratch[0], firstSkill, -1f, false);
                CombatEvents.OnHit(owner, null, firstSkill, 1f, false);
                CombatEvents.OnHit(owner, scratch[0], -1, 1f, true);
                CombatEvents.OnHit(owner, scratch[0], 12 * 6, 1f, true);
                CombatEvents.OnHit(owner, scratch[0], ((heroIndex + 1) % 6) * 12, 1f, true);
                CombatEvents.OnCast(owner, ((heroIndex + 1) % 6) * 12 + 6);
                Check(record.PrimaryHits.All(x => x == 0) && record.PrimaryKills.All(x => x == 0) && record.UtilityCasts.All(x => x == 0) && record.Completed.All(x => x == 0),
                    label + "callbacks reject zero damage, null victims, invalid skills and another hero's skill identity");

                // Offsets 0–2 are hit without the kill flag; all three should land in PrimaryHits
                // and nothing in secondary or kill counters.
                record = fresh();
                for (var i = 0; i < 3; i++) CombatEvents.OnHit(owner, scratch[0], firstSkill + i, 1f, false);
                Check(record.PrimaryHits[heroIndex] == 3 && record.SecondaryHits[heroIndex] == 0 && record.PrimaryKills[heroIndex] == 0,
                    label + "all primary variants count once per direct hit without inventing kills");

                // Three secondary variants hit the same victim, so progress accumulates in
                // SecondaryHits while Recent keeps one entry per victim and bit 3 stays clear.
                record = fresh();
                for (var i = 0; i < 3; i++) CombatEvents.OnHit(owner, scratch[0], firstSkill + 3 + i, 1f, false);
                Check(record.SecondaryHits[heroIndex] == 3 && record.Recent[heroIndex].Count == 1 && (record.Completed[heroIndex] & (1u << 3)) == 0,
                    label + "secondary variants share progress while repeated hits on one target remain one distinct victim");
                // A second distinct victim makes two Recent entries, still under the three needed
                // for bit 3.
                CombatEvents.OnHit(owner, scratch[1], firstSkill + 3, 1f, false);
                Check((record.Completed[heroIndex] & (1u << 3)) == 0, label + "two distinct secondary victims remain below three");
                CombatEvents.OnHit(owner, scratch[2], firstSkill + 3, 1f, false);
                Check((record.Completed[heroIndex] & (1u << 3)) != 0, label + "three distinct victims within two seconds complete the area challenge");

                record = fresh();
                // Backdating two victims by 2.01 s puts them outside the window. The new hit must
                // leave only its own entry in Recent, which shows expired entries are removed.
                record.Recent[heroIndex][scratch[0]] = Time.fixedTime - 2.01f;
                record.Recent[heroIndex][scratch[1]] = Time.fixedTime - 2.01f;
                CombatEvents.OnHit(owner, scratch[2], firstSkill + 3, 1f, false);
                Check(record.Recent[heroIndex].Count == 1 && (record.Completed[heroIndex] & (1u << 3)) == 0,
                    label + "expired victims cannot combine with a later secondary hit");
                record = fresh();
                // At 1.99 s the two backdated victims still count, so the third distinct hit
                // completes bit 3.
                record.Recent[heroIndex][scratch[0]] = Time.fixedTime - 1.99f;
                record.Recent[heroIndex][scratch[1]] = Time.fixedTime - 1.99f;
                CombatEvents.OnHit(owner, scratch[2], firstSkill + 3, 1f, false);
                Check((record.Completed[heroIndex] & (1u << 3)) != 0, label + "the inclusive two-second window accepts recent victims");

                record = fresh();
                // All twelve of the hero's ids are cast once; only three should reach
                // UtilityCasts, and casts must not feed hit counters.
                for (var i = 0; i < 12; i++) CombatEvents.OnCast(owner, firstSkill + i);
                Check(record.UtilityCasts[heroIndex] == 3 && record.PrimaryHits[heroIndex] == 0 && record.SecondaryHits[heroIndex] == 0,
                    label + "only the three utility variant casts count toward utility use");

                record = fresh();
                // With the kill flag on all twelve ids, three count as primary kills and three as
                // special kills, while hit counters still rise for primary and secondary.
                for (var i = 0; i < 12; i++) CombatEvents.OnHit(owner, scratch[0], firstSkill + i, 1f, true);
                Check(record.PrimaryKills[heroIndex] == 3 && record.SpecialKills[heroIndex] == 3 && record.PrimaryHits[heroIndex] == 3 && record.SecondaryHits[heroIndex] == 3,
                    label + "direct kill callbacks attribute primary and special kills to their own slots");
                // Every one of the twelve kill calls counts as an air kill when the owner has a
                // motor and is airborne; otherwise none should.
                Check(record.AirKills[heroIndex] == (owner.characterMotor && !owner.characterMotor.isGrounded ? 12 : 0),
                    label + "airborne kills follow the owner's actual motor grounding state");

                record = fresh(); var allowsModes = true;
                foreach (var rule in rules)
                {
                    // Only this rule's bit is set, so Complete must be true for its identity and
                    // false for each of the other seven.
                    record.Completed[heroIndex] = 1u << rule.Bit;
                    allowsModes &= Progression.Complete(owner.master, rule.Identity) && rules.Where(x => x != rule).All(x => !Progression.Complete(owner.master, x.Identity));
                }
                // A null master, an unknown identity and every rule belonging to other heroes must
                // all report not complete.
                allowsModes &= !Progression.Complete(null, rules[0].Identity) && !Progression.Complete(owner.master, "Zenlelin.Pantheon.Unknown") && Progression.Rules.Where(x => x.Hero != heroIndex).All(x => !Progression.Complete(owner.master, x.Identity));
                Check(allowsModes, label + "completion lookup resolves the owning master, exact hero and exact challenge bit");

                // Any live monster-team body other than the owner, with health and team
                // components, serves as the boss victim; without one, the boss fixtures are
                // skipped after a failed check.
                var boss = RoR2.CharacterBody.readOnlyInstancesList.FirstOrDefault(b => (bool)b && b != owner && b.healthComponent && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Monster);
                Check(boss, label + "native enemy body is available for controlled boss-death callback fixtures");
                if (boss)
                {
                    // The teleporter component sits on an inactive object and is only compared by
                    // reference against the pending teleporter.
                    var teleporterOwner = new GameObject("PantheonProgressionTeleporterIdentity");
                    teleporterOwner.SetActive(false); identityOwners.Add(teleporterOwner);
                    var teleporter = teleporterOwner.AddComponent<TeleporterInteraction>();
                    // Death is private, so it is invoked by reflection with a single DamageReport
                    // argument.
                    var death = typeof(Progression).GetMethod("Death", BindingFlags.Static | BindingFlags.NonPublic);
                    // This report has the owner killing the boss, matching the Bosses entry keyed
                    // by the boss's HealthComponent.
                    var report = new DamageReport(new DamageInfo { attacker = owner.gameObject, damage = 1f }, boss.healthComponent, 1f, 1f);
                    record = fresh();
                    // A credit with the same body and hero should move into the Pending fields and
                    // empty Bosses, while bit 7 (value 128) stays clear until the teleporter path
                    // completes.
                    record.Bosses[boss.healthComponent] = new ProgressRecord.BossCredit { Body = owner, Hero = hero.Id, Teleporter = teleporter };
                    death.Invoke(null, new object[] { report });
                    Check(record.PendingBody == owner && record.PendingHero == hero.Id && record.PendingTeleporter == teleporter && record.Bosses.Count == 0 && (record.Completed[heroIndex] & 128) == 0,
                        label + "same-body boss contribution qualifies once but does not bypass teleporter completion");

                    record = fresh();
                    // The credit names the boss body instead of the owner, so no pending
                    // qualification may result.
                    record.Bosses[boss.healthComponent] = new ProgressRecord.BossCredit { Body = boss, Hero = hero.Id, Teleporter = teleporter };
                    death.Invoke(null, new object[] { report });
                    Check(!record.PendingBody && (record.Completed[heroIndex] & 128) == 0, label + "a replaced contributing body cannot transfer boss qualification");

                    record = fresh();
                    // The credit names the next hero id, so the hero mismatch must block
                    // qualification.
                    record.Bosses[boss.healthComponent] = new ProgressRecord.BossCredit { Body = owner, Hero = (HeroId)((heroIndex + 1) % 6), Teleporter = teleporter };
                    death.Invoke(null, new object[] { report });
                    Check(!record.PendingBody, label + "a different contributing hero cannot transfer boss qualification");

                    // Here the victim is the owner itself, killed by the boss. Pending state, boss
                    // credits and every Recent table must clear, while run counters (37) and
                    // earned bits (1) survive.
                    record = fresh();
                    record.PendingBody = owner; record.PendingHero = hero.Id; record.PendingTeleporter = teleporter;
                    record.PrimaryHits[heroIndex] = 37; record.Completed[heroIndex] = 1u;
                    record.Recent[heroIndex][scratch[0]] = Time.fixedTime;
                    record.Bosses[boss.healthComponent] = new ProgressRecord.BossCredit { Body = owner, Hero = hero.Id, Teleporter = teleporter };
                    death.Invoke(null, new object[] { new DamageReport(new DamageInfo { attacker = boss.gameObject, damage = 1f }, owner.healthComponent, 1f, 1f) });
                    Check(!record.PendingBody && !record.PendingTeleporter && record.Bosses.Count == 0 && record.Recent.All(x => x.Count == 0) && record.PrimaryHits[heroIndex] == 37 && record.Completed[heroIndex] == 1u,
                        label + "death clears boss qualification and timed victims while retaining run counts and earned milestones");
                }
            }
            finally
            {
                // The real record goes back even if a fixture threw, and the temporary objects are
                // destroyed right away instead of at frame end.
                privateTable[owner.master] = originalRecord;
                foreach (var identity in identityOwners) if (identity) UnityEngine.Object.DestroyImmediate(identity);
            }
            Check(Progression.Record(owner.master) == originalRecord, label + "test callbacks restore the real owner's complete progress record");
            yield return null;
        }

        /// <summary>
        /// For each hero prefix, resources are grouped and at least seven clips are expected. Each
        /// must load with at least 15 bones and 2 frames. Every bone is sampled at both endpoints
        /// and three interior phases, checking finite positions and unit-length rotations via
        /// Dot(q, q) ≈ 1.
        /// </summary>
        private void RetargetAssetChecks()
        {
            var resources = typeof(RetargetLibrary).Assembly.GetManifestResourceNames()
                .Where(n => n.StartsWith("Zenlelin.Pantheon.Motion.", StringComparison.Ordinal)).OrderBy(n => n).ToArray();
            var heroes = new[] { "zariel", "raven-queen", "tiamat", "void", "asteria", "zues", "sjorn", "meltatix", "asterius", "habeas" };
            for (var h = 0; h < heroes.Length; h++)
            {
                var hero = heroes[h];
                var defs = resources.Where(n => n.StartsWith("Zenlelin.Pantheon.Motion." + hero + ".", StringComparison.Ordinal)).ToArray();
                Check(defs.Length >= 7, hero + ": embedded retarget bank includes action and locomotion clips");
                foreach (var def in defs)
                {
                    var name = def.Substring(("Zenlelin.Pantheon.Motion." + hero + ".").Length);
                    var native = RetargetLibrary.Load(hero, name);
                    Check(native != null && native.BoneNames.Length >= 15 && native.FrameCount >= 2, hero + "/" + name + ": complete validated sampled motion loads");
                    if (native == null) continue;
                    var complete = true;
                    foreach (var bone in native.BoneNames)
                        foreach (var phase in new[] { 0f, .137f, .5f, .893f, 1f })
                        {
                            Vector3 position; Quaternion rotation;
                            complete &= native.TrySample(bone, phase, out position, out rotation) && RetargetClip.Finite(position.sqrMagnitude) && Mathf.Abs(Quaternion.Dot(rotation, rotation) - 1f) < .001f;
                        }
                    Check(complete, hero + "/" + name + ": interpolated poses finite with normalized rotations");
                }
            }
            // The sorted resource name list is written to the BepInEx root, overwriting any
            // earlier file.
            File.WriteAllLines(Path.Combine(Paths.BepInExRootPath, "pantheon-retarget-resources.txt"), resources);

            using (var stream = new MemoryStream())
            {
                // The writer leaves the stream open, so the stream can be rewound and read once
                // the writer is disposed.
                using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
                {
                    writer.Write(Encoding.ASCII.GetBytes("PAM1")); writer.Write(1);
                    writer.Write(1.4f); writer.Write(0.3f); writer.Write(1); writer.Write(2); writer.Write(4);
                    writer.Write(Encoding.UTF8.GetBytes("hand"));
                    // Two samples of the bone "hand" are written at times 0 and 1, with position
                    // (time, 2, 3) and rotation (0, 0, 0, w). w flips from 1 to -1, so both keys
                    // are the identity rotation with opposite signs.
                    foreach (var time in new[] { 0, 1 }) { writer.Write((float)time); writer.Write(2f); writer.Write(3f); writer.Write(0f); writer.Write(0f); writer.Write(0f); writer.Write(time == 0 ? 1f : -1f); }
                }
                stream.Position = 0;
                var native = new RetargetClip(stream);
                Vector3 duplicatePosition; Quaternion duplicateRotation;
                native.TrySample("hand", 0.5f, out duplicatePosition, out duplicateRotation);
                // Halfway, the position should be (0.5, 2, 3), and the rotation should stay at
                // identity despite the sign flip between keys.
                Check(Vector3.Distance(duplicatePosition, new Vector3(.5f, 2f, 3f)) < .000001f && Quaternion.Angle(duplicateRotation, Quaternion.identity) < .001f,
                    "Retarget interpolation keeps equivalent quaternion signs stable and local positions continuous");
                // The final phase is the state endpoint and must not wrap back to the ready sample.
                native.TrySample("hand", 1f, out duplicatePosition, out duplicateRotation);
                Check(Mathf.Abs(duplicatePosition.x - 1f) < .000001f, "Retarget endpoint uses final sample without wrapping to ready");
                // Sampling a bone name the clip does not contain must return false.
                Check(!native.TrySample("missing", .5f, out duplicatePosition, out duplicateRotation), "Retarget unmapped bones remain available to dedicated overlays");
            }
            // A contact phase equal to its source point (.34) must map onto the target value .23,
            // while phases 0 and 1 pass through unchanged.
            Check(Mathf.Abs(RetargetClip.PhaseAtContact(.34f, .34f, .23f) - .23f) < .000001f && RetargetClip.PhaseAtContact(0f, .34f, .23f) == 0f && RetargetClip.PhaseAtContact(1f, .34f, .23f) == 1f,
                "Retarget event mapping preserves state endpoints and existing damage event");
            // For 30 degrees, the expected value is a linear blend of identity and the start
            // rotation at t = 0.3, then normalized. For 60 degrees it is an exact rotation of 18
            // degrees (60 × 0.3). The summed component difference from SlerpUnclamped must stay
            // under 1e-5.
            foreach (var degrees in new[] { 30f, 60f })
            {
                var start = Quaternion.AngleAxis(degrees, Vector3.up);
                var actual = Quaternion.SlerpUnclamped(Quaternion.identity, start, 0.3f);
                Quaternion expected;
                if (degrees == 30f)
                {
                    float x = start.y * .3f, w = .7f + start.w * .3f;
                    var inverseLength = 1f / Mathf.Sqrt(x * x + w * w);
                    expected = new Quaternion(0, x * inverseLength, 0, w * inverseLength);
                }
                else expected = Quaternion.AngleAxis(degrees * .3f, Vector3.up);
                Check(Mathf.Abs(actual.x - expected.x) + Mathf.Abs(actual.y - expected.y) + Mathf.Abs(actual.z - expected.z) + Mathf.Abs(actual.w - expected.w) < .00001f,
                    "Native quaternion interpolation matches independent " + (degrees == 30f ? "small-angle normalized-linear" : "spherical") + " reconstruction");
            }
        }

        private void CaptureRetarget(GameObject root, string hero, string label)
        {
            const BindingFlags members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            // The consumer is the first MonoBehaviour on the root with a field or property named
            // ActiveRetargetClip; instance members of any visibility are searched.
            var consumer = root.GetComponents<MonoBehaviour>().FirstOrDefault(c => c && (c.GetType().GetField("ActiveRetargetClip", members) != null || c.GetType().GetProperty("ActiveRetargetClip", members) != null));
            // Without a consumer, a failed check is recorded and no capture file is written.
            if (!consumer) { Check(false, hero + ": missing retarget consumer for " + label); return; }
            var type = consumer.GetType();
            Func<string, object> read = name =>
            {
                // A field is read first; when it is missing or holds null, a property of the same
                // name is tried, and null results when neither exists.
                var value = type.GetField(name, members)?.GetValue(consumer); if (value != null) return value;
                var property = type.GetProperty(name, members); return property == null ? null : property.GetValue(consumer, null);
            };
            var clip = read("ActiveRetargetClip") as string; var active = (bool)(read("RetargetActive") ?? false);
            // Missing members fall back to defaults: inactive, NaN phase, blend 1 and full body. A
            // NaN phase fails the Finite test, so an absent phase always fails the next check.
            var phase = (float)(read("RetargetPhase") ?? float.NaN); var blend = (float)(read("RetargetBlend") ?? 1f); var upper = (bool)(read("RetargetUpperBodyOnly") ?? false);
            // The first non-null RetargetPosePlayer field supplies the frame layers; without one,
            // the capture records null layers.
            var player = type.GetFields(members).Where(f => f.FieldType == typeof(RetargetPosePlayer)).Select(f => f.GetValue(consumer) as RetargetPosePlayer).FirstOrDefault(p => p != null);
            var nativePhase = active && !string.IsNullOrEmpty(clip) && RetargetClip.Finite(phase);
            Check(nativePhase, hero + ": live retarget consumer owns sampled pose " + label + " (" + clip + ")");
            var capture = new RetargetCapture { hero = hero, label = label, clip = clip, phase = phase, blend = blend, upperBodyOnly = upper,
                active = active, consumer = type.FullName, layers = player != null ? player.FrameLayers.ToArray() : null, capturedAtUtc = DateTime.UtcNow.ToString("o") };
            // One file per label is written to the BepInEx root, so a repeated label overwrites
            // the earlier capture; the timestamp uses the round-trip "o" format in UTC.
            File.WriteAllText(Path.Combine(Paths.BepInExRootPath, "pantheon-" + label + ".retarget.json"), UnityEngine.JsonUtility.ToJson(capture, true));
        }
    }
}
