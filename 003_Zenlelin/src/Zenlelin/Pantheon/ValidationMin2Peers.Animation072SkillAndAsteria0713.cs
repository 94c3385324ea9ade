/*
 * Drives scripted skill casts on the body held in `target` and judges each one by the phase string
 * in current[2], with current[3] naming the hero where needed. The Prepare methods pick a slot and
 * skill definition, override the slot when needed, and cast only on the peer with effective
 * authority. The OwnerInput methods steer movement and aim. ObserveAnimation072Skill samples state
 * machines, pose, VFX, buffs and position against the time since commandAt. CheckAnimation072Skill
 * then reduces the shared animationCast*, animationBlink* and tiamat* fields into a pass flag, so
 * it relies on what the Prepare and Observe methods recorded first.
 */
using System;
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using Facepunch.Steamworks;
using UnityEngine;
using UnityEngine.Networking;
using R2API;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.AddressableAssets;
using Zenlelin.Habeas;
using Zenlelin.Sjorn;
using Zenlelin.Meltatix;
using static Zenlelin.Pantheon.Combat;
using static Zenlelin.Pantheon.Content;

namespace Zenlelin.Pantheon
{
    sealed partial class ValidationMin2Peers : MonoBehaviour
    {
        void PrepareAnimation072Skill()
        {
            PrepareAnimation072FastSpeed();
            // The fast-speed preparation runs before this guard, so it still happens when the
            // phase is not an "anim-" one.
            if (!Animation072SkillsRequested || !target || current == null || !current[2].StartsWith("anim-", StringComparison.Ordinal)) return;
            var phase = current[2];
            if (Phase0711(phase)) { Prepare0711Skill(); return; }
            if (IsRelease076Phase(phase)) { PrepareRelease076Skill(); return; }
            var hasAuthority = Util.HasEffectiveAuthority(target.gameObject);
            // The blink destination is resolved once and cached, so the later "anim-blink" cast
            // can aim the same way and be checked against the same expected point.
            if (phase == "anim-blink-prepare")
            {
                if (!animationBlinkPrepared)
                {
                    animationBlinkBefore = target.footPosition;
                    // Aims from the aim origin toward a point 6 units forward of the feet. The
                    // blink resolver gets that ray, and the cast reuses the same direction.
                    animationBlinkAim = (animationBlinkBefore + Vector3.forward * 6f - target.inputBank.aimOrigin).normalized;
                    animationBlinkPrepared = Habeas.BlinkDestination.TryResolve(target, new Ray(target.inputBank.aimOrigin, animationBlinkAim), out animationBlinkExpected);
                    if (animationBlinkPrepared) Write("ANIMATION072 blink native destination prepared body=" + target.netId + " before=" + animationBlinkBefore.ToString("F6") + " expected=" + animationBlinkExpected.ToString("F6"));
                }
                // Only the authoritative peer writes input. Other peers still resolve the
                // destination so they can check arrival.
                if (hasAuthority) target.inputBank.aimDirection = animationBlinkAim;
                return;
            }
            if (phase == "anim-flight-land") return;
            // Maps phase to slot: "anim-primary-alt" uses primary, "anim-special" uses special,
            // "anim-flight" and "anim-blink" use utility, and any other phase uses secondary.
            var slot = phase == "anim-primary-alt" ? target.skillLocator.primary : phase == "anim-special" ? target.skillLocator.special : phase == "anim-flight" || phase == "anim-blink" ? target.skillLocator.utility : target.skillLocator.secondary;
            if (Release075PeersRequested && phase.StartsWith("anim-075-", StringComparison.Ordinal)) slot = Release075Slot(phase);
            // animationCastIssued makes the selection and cast below happen at most once per
            // phase, even though this method is called repeatedly.
            if (!slot || animationCastIssued || Release075EdgeCastWaiting(phase)) return;
            var definition = slot.skillDef;
            if (Release075PeersRequested && phase.StartsWith("anim-075-", StringComparison.Ordinal)) definition = Release075Definition(slot, phase);
            else if (phase == "anim-flight")
            {
                // The flight skill comes from the catalog, not the equipped variant: the hero
                // whose Key matches current[3], then its first skill with Mode Flight. First
                // throws if either is absent.
                var hero = KitCatalog.Heroes.First(h => h.Key == current[3]);
                var flight = hero.Skills.First(s => s.Mode == ActionMode.Flight);
                definition = Content.Skills[flight.Id];
            }
            else if (phase == "anim-blink") definition = slot.skillFamily.variants.Select(v => v.skillDef).FirstOrDefault(d => d && d.activationState.stateType == typeof(VoidBlink));
            else if (phase == "anim-secondary-light") definition = slot.skillFamily.variants.Select(v => v.skillDef).FirstOrDefault(d => d && d.activationState.stateType == typeof(LanceOfDawn));
            else if (phase == "anim-primary-alt") definition = slot.skillFamily.variants.Select(v => v.skillDef).FirstOrDefault(d => d && d.activationState.stateType == typeof(GrudgeSplitter));
            // This is set before the null check, so a variant that cannot be found fails once
            // through Check instead of being retried every call.
            animationCastIssued = true;
            if (!definition) { Check(false, "ANIMATION072 missing actual native skill variant " + phase); return; }
            // When the wanted definition is not already equipped, the slot, its old definition and
            // the new one are kept so RestoreAnimation072Override can undo the contextual override
            // attributed to this component.
            if (definition != slot.skillDef)
            {
                animationOverrideSlot = slot;
                animationOverrideOriginal = slot.skillDef;
                animationOverrideDefinition = definition;
                slot.SetSkillOverride(this, definition, GenericSkill.SkillOverridePriority.Contextual);
            }
            // This is read after the override, so it reflects what the slot will actually run. Its
            // activation state type is what ObserveAnimation072Skill later looks for.
            animationExecutedDefinition = slot.skillDef;
            animationExpectedState = animationExecutedDefinition.activationState.stateType;
            // The anti-gravity granter count is recorded before the cast. The flight check
            // requires it to return to this value, which shows the cast gave back what it took.
            if (target.characterMotor) animationCastGravityBefore = target.characterMotor.gravityParameters.channeledAntiGravityGranterCount;
            if (!hasAuthority) return;
            if (phase == "anim-blink") target.inputBank.aimDirection = animationBlinkAim;
            else target.inputBank.aimDirection = Vector3.forward;
            PrepareRelease075EdgeAim(phase);
            // For "anim-075-" phases the stock is refilled first, so cooldowns from earlier phases
            // cannot block the cast.
            if (Release075PeersRequested && phase.StartsWith("anim-075-", StringComparison.Ordinal)) slot.stock = slot.maxStock;
            var stockBefore = slot.stock;
            animationCastAccepted = slot.ExecuteIfReady();
            // A cast counts as having consumed stock only if it was accepted and the stock dropped
            // by exactly stockToConsume. For example, 2 before with stockToConsume 1 must leave 1.
            animationCastStockConsumed = animationCastAccepted && slot.stock == stockBefore - animationExecutedDefinition.stockToConsume;
            Write("ANIMATION072 CAST body=" + target.netId + " phase=" + phase + " actualDef=" + animationExecutedDefinition.skillName + " expectedState=" + animationExpectedState + " machine=" + animationExecutedDefinition.activationStateMachineName + " accepted=" + animationCastAccepted + " stockBefore=" + stockBefore + " stockAfter=" + slot.stock + " stockToConsume=" + animationExecutedDefinition.stockToConsume + " nativeTime=" + Time.time.ToString("F6") + " realtime=" + Time.realtimeSinceStartup.ToString("F6"));
        }
        void Animation072SkillOwnerInput()
        {
            if (!Animation072SkillsRequested || current == null || !target) return;
            // During flight the owner keeps moving forward at 0.6 and aims slightly upward, which
            // the flight check needs in order to see airtime.
            if (current[2] == "anim-flight") { target.inputBank.moveVector = Vector3.forward * 0.6f; target.inputBank.aimDirection = (Vector3.forward + Vector3.up * 0.2f).normalized; }
        }
        void ObserveAnimation072Skill()
        {
            if (!Animation072SkillsRequested || !target || current == null) return;
            // A dead body undoes the override and fast speed at once, so the next phase does not
            // inherit them.
            if (!target.healthComponent || !target.healthComponent.alive) { RestoreAnimation072Override(); RestoreAnimation072FastSpeed(); return; }
            var phase = current[2];
            var age = Time.realtimeSinceStartup - commandAt;
            // Tiamat flight is only sampled between 1.0 and 3.5 seconds after the command. Haste
            // and shell are sticky flags: one sighting in that window sets them.
            if (phase == "anim-flight" && current[3] == "tiamat" && age > 1.0f && age < 3.5f)
            {
                tiamatFlightSamples++;
                tiamatFlightHaste |= target.HasBuff(Combat.TiamatFlightHaste);
                tiamatFlightShell |= target.GetComponentsInChildren<NativeVfxInstance>().Any(v => v.Address == "RoR2/Base/Mage/MageIceBombGhost.prefab");
            }
            if (IsRelease076Phase(phase)) { ObserveRelease076(); return; }
            ObserveRelease075PeerEvidence(phase, age);
            if (phase == "anim-primary-alt" && !animationCastPoseSeen)
            {
                var model = target.modelLocator ? target.modelLocator.modelTransform : null;
                var pose = model ? model.GetComponent<SjornPose>() : null;
                if (pose && pose.RetargetActive && pose.ActiveRetargetClip == "skill01")
                {
                    animationCastPoseSeen = true;
                    Write("ANIMATION072 actual source retarget pose skill01 observed body=" + target.netId + " nativeTime=" + Time.time.ToString("F6") + " age=" + age.ToString("F6"));
                }
            }
            if (animationExpectedState != null && animationExecutedDefinition)
            {
                // The state machine is found by the custom name the executed definition activates
                // on.
                var machine = target.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == animationExecutedDefinition.activationStateMachineName);
                // While the expected state type is running, the last active age keeps advancing.
                // The first non-matching sample after that marks the exit once and logs which
                // state replaced it, or "none".
                if (machine && machine.state != null && animationExpectedState.IsInstanceOfType(machine.state))
                {
                    if (!animationCastSeen) Write("ANIMATION072 CAST actual typed state first observed=" + machine.state.GetType().FullName + " phase=" + phase + " age=" + age.ToString("F6") + " nativeTime=" + Time.time.ToString("F6"));
                    animationCastSeen = true;
                    animationCastLastActiveAge = age;
                }
                else if (animationCastSeen && !animationCastExited)
                {
                    animationCastExited = true;
                    Write("ANIMATION072 CAST actual state exited phase=" + phase + " after=" + (machine && machine.state != null ? machine.state.GetType().FullName : "none") + " age=" + age.ToString("F6") + " nativeTime=" + Time.time.ToString("F6"));
                }
            }
            if (phase == "anim-blink" && animationBlinkPrepared)
            {
                var distance = Vector3.Distance(target.footPosition, animationBlinkExpected);
                // Early arrival means the feet were within 0.45 of the expected point between 0.1
                // and 0.5 seconds. After 0.5 seconds each sample adds to the worst retained
                // distance, so drifting away after landing raises animationBlinkRetainedError.
                if (age >= .1f && age <= .5f && distance < .45f) animationBlinkEarlyArrival = true;
                if (age > .5f)
                {
                    animationBlinkRetainedSamples++;
                    animationBlinkRetainedError = Mathf.Max(animationBlinkRetainedError, distance);
                }
            }
        }
        bool CheckAnimation072Skill()
        {
            // Phases outside this feature, or when it is not requested, pass without checking.
            if (!Animation072SkillsRequested || current == null || !current[2].StartsWith("anim-", StringComparison.Ordinal)) return true;
            var phase = current[2];
            var hasAuthority = Util.HasEffectiveAuthority(target.gameObject);
            if (IsRelease076Phase(phase)) return CheckRelease076();
            if (phase == "anim-blink-prepare") return animationBlinkPrepared;
            if (phase == "anim-flight-land") return target.characterMotor && target.characterMotor.isGrounded;
            // Only the authoritative peer saw ExecuteIfReady's result and stock change, so other
            // peers are judged on the observed state entering and leaving.
            var pass = animationCastSeen && animationCastExited && (!hasAuthority || (animationCastAccepted && animationCastStockConsumed));
            if (phase == "anim-primary-alt") pass &= animationCastPoseSeen;
            // A ShieldGuard cast must have stopped being active before 0.8 seconds, and
            // release075Persistent must also hold.
            if (animationExpectedState == typeof(ShieldGuard)) pass &= animationCastLastActiveAge < .8f && release075Persistent;
            pass &= CheckRelease075PeerEvidence(phase);
            pass &= CheckRelease075Edges(phase);
            if (phase == "anim-flight")
            {
                // Flight must have been airborne, kept its state active until at least 3.5
                // seconds, and left the anti-gravity granter count as it was before the cast.
                pass &= sawAir && animationCastLastActiveAge >= 3.5f && target.characterMotor && target.characterMotor.gravityParameters.channeledAntiGravityGranterCount == animationCastGravityBefore;
            }
            if (phase == "anim-flight" && current[3] == "tiamat")
            {
                // This needs at least 20 samples from the 1.0–3.5 second window, no shell VFX in
                // any of them, haste seen at least once, and haste gone by the time of the check.
                var tiamatFlightPass = tiamatFlightSamples >= 20 && !tiamatFlightShell && tiamatFlightHaste && !target.HasBuff(Combat.TiamatFlightHaste);
                Check(tiamatFlightPass, "0711 Tiamat actual owner/observer flight has no persistent ice shell, replicated haste observed then expired; samples=" + tiamatFlightSamples + " shell=" + tiamatFlightShell + " haste=" + tiamatFlightHaste);
                pass &= tiamatFlightPass;
            }
            // Besides arriving early and staying within 0.45, the body must end more than 3 units
            // from where it stood before the blink.
            if (phase == "anim-blink") pass &= animationBlinkPrepared && animationBlinkEarlyArrival && animationBlinkRetainedSamples > 0 && animationBlinkRetainedError < 0.45f && Vector3.Distance(target.footPosition, animationBlinkBefore) > 3f;
            Write("ANIMATION072 CAST CHECK phase=" + phase + " pass=" + pass + " expectedState=" + animationExpectedState + " observed=" + animationCastSeen + " exited=" + animationCastExited + " lastActiveAge=" + animationCastLastActiveAge.ToString("F6") + " earlyBlink=" + animationBlinkEarlyArrival + " retainedSamples=" + animationBlinkRetainedSamples + " retainedError=" + animationBlinkRetainedError.ToString("F6"));
            // The override is undone after every checked cast phase that reaches this point,
            // whether it passed or failed.
            RestoreAnimation072Override();
            return pass;
        }
        static bool Asteria0713Requested => Environment.GetCommandLineArgs().Contains("--pantheon-peer-asteria0713");
        static bool Asteria0713Phase(string phase) => Asteria0713Requested && phase.StartsWith("asteria-", StringComparison.Ordinal);
        static bool Asteria0713Benchmark => Environment.GetCommandLineArgs().Contains("--pantheon-asteria-benchmark");
        /// <summary>
        /// The benchmark flag gives a short fixed six-phase run. Otherwise the order is
        /// "asteria-run", then "asteria-skill-00" to "asteria-skill-11", then chain-moving and
        /// stop, which makes 15 phases.
        /// </summary>
        static string[] Asteria0713Phases()
        {
            if (Asteria0713Benchmark) return new[] { "asteria-run", "asteria-chain-moving", "asteria-skill-06", "attack-fast-prepare", "attack-fast", "asteria-stop" };
            return new[] { "asteria-run" }.Concat(Enumerable.Range(0, 12).Select(i => "asteria-skill-" + i.ToString("D2")))
                .Concat(new[] { "asteria-chain-moving", "asteria-stop" }).ToArray();
        }
        static int Asteria0713Index(string phase)
        {
            // "asteria-skill-" is 14 characters, so the suffix is parsed as the index:
            // "asteria-skill-07" gives 7. "asteria-chain-moving" reuses index 0. Every other phase
            // gives -1, meaning nothing to cast.
            return phase.StartsWith("asteria-skill-", StringComparison.Ordinal)
                && int.TryParse(phase.Substring(14), out var i) && i >= 0 && i < 12
                ? i : phase == "asteria-chain-moving" ? 0 : -1;
        }
        static float Asteria0713Duration(string phase)
        {
            var i = Asteria0713Index(phase);
            // Skill phases allow the catalog duration of entry 48+i plus 2.5 seconds, with index
            // 10 held to at least 8 seconds first. A catalog duration of 5 at index 10 therefore
            // gives 10.5. Chain-moving gets 4.5 seconds, and other phases get 3.
            return phase == "asteria-chain-moving" ? 4.5f : i < 0 ? 3f : Mathf.Max(KitCatalog.Get(48 + i).Duration, i == 10 ? 8f : 0f) + 2.5f;
        }
        void ResetAsteria0713()
        {
            if (!Asteria0713Requested) return;
            asteriaPrepared = asteriaTyped = asteriaExited = asteriaPose = asteriaVisual = asteriaInvalid = asteriaAirPrimaryIssued = asteriaAirPrimarySeen = asteriaAirPose = false;
            asteriaAir = asteriaRising = asteriaFalling = asteriaLanded = asteriaRun = false;
            asteriaNextSample = 0f;
            asteriaSamples = 0;
            asteriaForehand = asteriaBackhand = asteriaForehandPose = asteriaBackhandPose = asteriaInvalidLogged = false;
            asteriaObservedSwings.Clear();
            asteriaSwingVariants.Clear();
            asteriaLastVisual = null;
            asteriaVisiblePose = asteriaVisibleForehand = asteriaVisibleBackhand = asteriaVisibleAirPrimary = false;
            // The current animationFrames count becomes the baseline for frames captured during
            // this phase.
            asteriaObservedCaptureFrames = animationFrames;
            asteriaNativeHookParticleInstances.Clear();
            asteriaNativeAliveLogged.Clear();
            asteriaNativeStarfallParticles = asteriaNativeInvalidLogged = false;
        }
        void PrepareAsteria0713()
        {
            if (!Asteria0713Requested || !target || current == null || !Asteria0713Phase(current[2]) || acknowledged) return;
            // The audit, gravity baseline, slot choice and override run once per phase. The
            // casting part below runs on every call.
            if (!asteriaPrepared)
            {
                asteriaPrepared = true;
                AuditAsteria0713Gameplay();
                asteriaGravityBefore = target.characterMotor ? target.characterMotor.gravityParameters.channeledAntiGravityGranterCount : 0;
                // Run and stop phases have no index, so they only get the audit and gravity
                // baseline.
                var i = Asteria0713Index(current[2]); if (i < 0) return;
                var spec = KitCatalog.Get(48 + i);
                // spec.Slot indexes primary, secondary, utility and special in that order.
                var slot = new[] { target.skillLocator.primary, target.skillLocator.secondary, target.skillLocator.utility, target.skillLocator.special }[spec.Slot];
                var definition = Content.Skills[spec.Id];
                if (!slot || !definition) { asteriaInvalid = true; return; }
                if (slot.skillDef != definition)
                {
                    animationOverrideSlot = slot;
                    animationOverrideOriginal = slot.skillDef;
                    animationOverrideDefinition = definition;
                    slot.SetSkillOverride(this, definition, GenericSkill.SkillOverridePriority.Contextual);
                }
                // Unlike the 072 path, the catalog definition itself is recorded as executed, not
                // whatever the slot currently reports.
                animationExecutedDefinition = definition;
                animationExpectedState = definition.activationState.stateType;
            }
            var index = Asteria0713Index(current[2]);
            // Casts are issued only with authority. Once one is accepted, every phase stops
            // casting except chain-moving, which keeps recasting.
            if (index < 0 || (animationCastAccepted && current[2] != "asteria-chain-moving") || !Util.HasEffectiveAuthority(target.gameObject)) return;
            // Chain-moving stops recasting in its last 0.85 seconds (after 3.65 of 4.5 seconds)
            // and while any state machine is already running Skill48, so presses do not overlap an
            // active swing.
            if (current[2] == "asteria-chain-moving" &&
                (Time.realtimeSinceStartup - commandAt >= Asteria0713Duration(current[2]) - .85f
                    || target.GetComponents<EntityStateMachine>().Any(m => m.state is Zenlelin.Pantheon.Skill48))) return;
            if (index == 11) target.inputBank.aimDirection = (Vector3.forward + Vector3.down * .4f).normalized;
            var spec48 = KitCatalog.Get(48 + index);
            var actionSlot = new[] { target.skillLocator.primary, target.skillLocator.secondary, target.skillLocator.utility, target.skillLocator.special }[spec48.Slot];
            var stock = actionSlot.stock;
            // A refused cast leaves animationCastAccepted false, so it is tried again on the next
            // call.
            if (actionSlot.ExecuteIfReady())
            {
                animationCastIssued = animationCastAccepted = true;
                animationCastStockConsumed = actionSlot.stock == stock - animationExecutedDefinition.stockToConsume;
                Write("ASTERIA0713 native cast phase=" + current[2] + " id=" + spec48.Id + " body=" + target.netId
                    + " def=" + actionSlot.skillDef.skillName + " before=" + stock + " after=" + actionSlot.stock
                    + " duration=" + spec48.Duration + " cooldown=" + spec48.Cooldown + " attackSpeed=" + target.attackSpeed);
            }
        }
        void Asteria0713OwnerInput()
        {
            if (!Asteria0713Requested || !target || current == null || !Asteria0713Phase(current[2]) || acknowledged || !Util.HasEffectiveAuthority(target.gameObject)) return;
            var phase = current[2];
            // Only run and chain-moving move forward, and only run sprints. The sprint state is
            // pushed to the input bank every call so it matches isSprinting.
            var moving = phase == "asteria-chain-moving" || phase == "asteria-run";
            target.inputBank.moveVector = moving ? Vector3.forward : Vector3.zero;
            target.isSprinting = phase == "asteria-run";
            target.inputBank.sprint.PushState(target.isSprinting);
            target.inputBank.aimDirection = Asteria0713Index(phase) == 11 ? (Vector3.forward + Vector3.down * .4f).normalized : Vector3.forward;
            // During index 6, while the skill with spec Id 54 runs, the owner drifts forward and
            // aims slightly up. Once airborne with Skill54 progress at 0.2 or more, it presses
            // primary.
            if (Asteria0713Index(phase) == 6 && target.GetComponents<EntityStateMachine>().Any(m => m.state is PantheonSkillState s && s.Spec?.Id == 54))
            {
                var airMove = Vector3.forward * .3f;
                target.inputBank.moveVector = airMove;
                target.inputBank.aimDirection = (Vector3.forward + Vector3.up * .15f).normalized;
                // The flag takes ExecuteIfReady's result, so a refused press is retried, and once
                // accepted the press is never repeated in this phase.
                if (!asteriaAirPrimaryIssued && target.characterMotor && !target.characterMotor.isGrounded && target.GetComponents<EntityStateMachine>().Any(m => m.state is Zenlelin.Pantheon.Skill54 s && s.Progress >= .2f))
                    asteriaAirPrimaryIssued = target.skillLocator.primary.ExecuteIfReady();
            }
        }
    }
}
