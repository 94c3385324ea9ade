/*
 * Plays the boss's cosmetic side of three attacks: wind-up and impact effects, owned Wwise sounds,
 * and a procedural pose of the model's shell and its mantle and claw pieces. Static Preload fills
 * a shared cache of Addressable prefab handles and takes one reference on a sound bank;
 * ReleaseAssets ends every live presentation's attack and then releases both. Per instance,
 * BeginAttack starts an attack, PulseImpact is called once per hit, LateUpdate eases the pose in
 * and out each frame, and EndAttack stops sounds, destroys spawned effects and restores the rest
 * pose. Audio counters and snapshot properties report how each sound post turned out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;

namespace Zenlelin.PrismantleBoss
{
    public sealed class PrismantleCombatPresentation : MonoBehaviour
    {
        /// <summary>
        /// Rest local pose of one shell child captured by Resolve, whether it is a claw, a side
        /// sign of -1 or +1 taken from its mesh bounds centre x, and the mesh-space pivot that its
        /// pose rotates about.
        /// </summary>
        struct Piece
        {
            public Transform transform;
            public Vector3 position;
            public Quaternion rotation;
            public bool claw;
            public float side;
            public Vector3 pivot;
        }

        static readonly string[] AssetPaths =
        {
            "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamChargeCorrupt.prefab",
            "RoR2/Base/Common/VFX/GenericLargeFootstepDust.prefab",
            "RoR2/Base/Common/VFX/StoneImpact.prefab",
            "RoR2/Base/Loader/LoaderGroundSlam.prefab"
        };
        /// <summary>
        /// Static cache shared by all instances, keyed by address; Visual only spawns from handles
        /// found here, so nothing is loaded on demand.
        /// </summary>
        static readonly Dictionary<string, UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject>> Assets = new Dictionary<string, UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject>>();
        /// <summary>
        /// True while this class holds one load reference on the bank, so each successful acquire
        /// is matched by one unload.
        /// </summary>
        static bool scavengerBankReferenceOwned;
        /// <summary>
        /// Blocks on each load in turn; addresses already cached are skipped, so repeated calls do
        /// not load twice, and a failed load only logs and moves on to the next path.
        /// </summary>
        public static void Preload()
        {
            AcquireScavengerBank();
            PrismantleWarningFlash.Preload();
            PrismantleCrystalBurst.Preload();
            foreach (string path in AssetPaths)
            {
                if (Assets.ContainsKey(path))
                    continue;

                try
                {
                    var handle = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<GameObject>(path);
                    // The handle is stored before waiting, so a handle that fails or throws during
                    // the wait is still released by ReleaseAssets.
                    Assets.Add(path, handle);
                    handle.WaitForCompletion();
                    if (handle.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                        Debug.LogWarning("Prismantle cosmetic preload failed: " + path);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("Prismantle cosmetic preload failed: " + path + " " + exception.Message);
                }
            }
        }

        /// <summary>
        /// Ends the attack on each live presentation first, destroying its effect objects before
        /// the cached handles they were instantiated from are released.
        /// </summary>
        public static void ReleaseAssets()
        {
            PrismantleWarningFlash.ReleaseAssets();
            foreach (var presentation in FindObjectsOfType<PrismantleCombatPresentation>())
                if (presentation)
                    presentation.EndAttack();
            PrismantleCrystalBurst.Release();
            foreach (var handle in Assets.Values)
                if (handle.IsValid())
                    UnityEngine.AddressableAssets.Addressables.Release(handle);
            Assets.Clear();
            ReleaseScavengerBank();
        }
        /// <summary>
        /// Pieces collected by Resolve; the effects list holds spawned roots and bursts and is kept
        /// to at most 12 live entries.
        /// </summary>
        readonly List<Piece> plates = new List<Piece>();
        readonly List<GameObject> effects = new List<GameObject>();
        /// <summary>
        /// Count of accepted posts per event name, read by AcceptedAudioPosts and
        /// AudioPostSnapshot.
        /// </summary>
        readonly Dictionary<string, int> acceptedAudioEvents = new Dictionary<string, int>();
        CharacterBody body;
        Transform shell;
        Vector3 restPosition;
        Quaternion restRotation;
        Vector3 shellPivot;
        /// <summary>
        /// Wwise playing IDs, where 0 means none is held; PlayOwned stops the previous ID in a
        /// slot, so each slot owns at most one sound.
        /// </summary>
        uint windupSound, releaseSound, fractureSound;
        /// <summary>
        /// attack is -1 while idle; impactPulses counts the hits already seen in the current
        /// attack.
        /// </summary>
        int attack = -1, impactPulses;
        float started, duration;
        /// <summary>
        /// posed is set once LateUpdate has written a pose, so Restore only undoes real changes;
        /// warnedAudio limits audio warnings to one per component.
        /// </summary>
        bool posed, warnedAudio;

        public bool MovementLocked { get; private set; }
        public int AttackId { get { return attack; } }
        /// <summary>
        /// Zero while idle; started can be backdated by BeginAttack, so the age may begin above
        /// zero.
        /// </summary>
        public float AttackAge { get { return attack >= 0 ? Mathf.Max(0f, Time.time - started) : 0f; } }
        public float PoseWeight { get; private set; }
        /// <summary>
        /// Destroyed Unity objects compare as false, so only effects still alive are counted.
        /// </summary>
        public int ActiveEffectCount { get { return effects.Count(e => e); } }
        public int OwnedPlayingIdCount
        {
            get { return (windupSound != 0 ? 1 : 0) + (releaseSound != 0 ? 1 : 0) + (fractureSound != 0 ? 1 : 0); }
        }
        public int AudioPostAttempts { get; private set; }
        public int AudioPostsAccepted { get; private set; }
        public int AudioPostsFailed { get; private set; }
        public int AudioPostsSkipped { get; private set; }
        public string LastAudioEvent { get; private set; } = "";
        public uint LastAudioPlayingId { get; private set; }
        public static bool ScavengerBankReferenceOwned { get { return scavengerBankReferenceOwned; } }
        /// <summary>
        /// Returns 0 for an event that was never accepted.
        /// </summary>
        public int AcceptedAudioPosts(string eventName)
        {
            int count;
            return acceptedAudioEvents.TryGetValue(eventName, out count) ? count : 0;
        }
        /// <summary>
        /// Events are sorted by name so the string is stable between calls, for example
        /// "events=Play_scav_impact:1,Play_scav_step:2".
        /// </summary>
        public string AudioPostSnapshot
        {
            get
            {
                return "attempts=" + AudioPostAttempts + " accepted=" + AudioPostsAccepted + " failed=" + AudioPostsFailed +
                    " skipped=" + AudioPostsSkipped + " bankReferenceOwned=" + ScavengerBankReferenceOwned +
                    " lastEvent=" + LastAudioEvent + " lastPlayingId=" + LastAudioPlayingId +
                    " events=" + string.Join(",", acceptedAudioEvents.OrderBy(e => e.Key).Select(e => e.Key + ":" + e.Value).ToArray());
            }
        }

        /// <summary>
        /// Skipped in batch mode, before the sound engine is initialized, or while a reference is
        /// already held. A throwing load leaves the flag false, so the next PlayOwned tries again.
        /// </summary>
        static void AcquireScavengerBank()
        {
            if (scavengerBankReferenceOwned || Application.isBatchMode || !AkSoundEngine.IsInitialized())
                return;
            try
            {
                AkBankManager.LoadBank("Boss_Scav", false, false);
                scavengerBankReferenceOwned = true;
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Prismantle Scavenger bank acquire: " + exception.Message);
            }
        }

        /// <summary>
        /// The flag is cleared before unloading, so an unload that throws is not attempted a second
        /// time.
        /// </summary>
        static void ReleaseScavengerBank()
        {
            if (!scavengerBankReferenceOwned)
                return;
            scavengerBankReferenceOwned = false;
            try { AkBankManager.UnloadBank("Boss_Scav"); }
            catch (Exception exception) { Debug.LogWarning("Prismantle Scavenger bank release: " + exception.Message); }
        }

        void Awake() { body = GetComponent<CharacterBody>(); }
        /// <summary>
        /// Lazy lookup that returns true at once after the shell is found and is otherwise retried
        /// every frame until the model exists. It searches the model, inactive children included,
        /// for the shell by name and records its rest pose. Only direct children of the shell with
        /// the listed prefixes become pieces. shellPivot is the average of their bounds centres and
        /// stays zero when none match.
        /// </summary>
        bool Resolve()
        {
            if (shell)
                return true;
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform)
                return false;
            shell = body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true)
                .FirstOrDefault(t => t.name == "PrismantleOriginalShell");
            if (!shell)
                return false;
            restPosition = shell.localPosition;
            restRotation = shell.localRotation;
            plates.Clear();
            shellPivot = Vector3.zero;
            int count = 0;
            foreach (Transform t in shell)
            {
                bool claw = t.name.StartsWith("UnderJawClaw");
                bool plate = t.name.StartsWith("MantleInner") || t.name.StartsWith("MantleShoulder") ||
                    t.name.StartsWith("RearCrystal") || t.name.StartsWith("CrownSpine");
                if (!claw && !plate)
                    continue;
                var mesh = t.GetComponent<MeshFilter>();
                // A child without a mesh gets zero bounds, so it pivots on its own origin and
                // counts as side +1.
                Bounds bounds = mesh && mesh.sharedMesh ? mesh.sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
                Vector3 pivot = bounds.center;
                // Claws hinge at the lowest local z of their mesh bounds rather than at the
                // centre.
                if (claw)
                    pivot.z = bounds.min.z;
                float localX = bounds.center.x;
                plates.Add(new Piece
                {
                    transform = t,
                    position = t.localPosition,
                    rotation = t.localRotation,
                    claw = claw,
                    side = localX < 0f ? -1f : 1f,
                    pivot = pivot
                });
                shellPivot += bounds.center;
                count++;
            }
            if (count > 0)
                shellPivot /= count;
            return true;
        }
        /// <summary>
        /// The movement lock is saved and put back because EndAttack clears it. An id outside 0 to
        /// 2 ends the previous attack and stays idle. Duration is at least 0.05 s, and started is
        /// backdated by elapsed clamped to the duration: with elapsed 0.4, started is 0.4 s ago, so
        /// a late join resumes mid-attack.
        /// </summary>
        public void BeginAttack(int attackId, float seconds, Vector3 direction, float elapsed = 0f)
        {
            bool locked = MovementLocked;
            EndAttack();
            MovementLocked = locked;
            if (attackId < 0 || attackId > 2)
                return;
            attack = attackId;
            duration = Mathf.Max(0.05f, seconds);
            started = Time.time - Mathf.Clamp(elapsed, 0f, duration);
            Resolve();
            Vector3 dir = direction.sqrMagnitude > 0.001f ? direction.normalized : transform.forward;
            // Wind-up length per attack: 0.9, 1 and 1.1 s, the same values LateUpdate and the
            // warning flash use.
            float begin = attackId == 0 ? 0.9f : (attackId == 1 ? 1f : 1.1f);
            // The wind-up visual is spawned only while the wind-up is still running; it follows
            // the body and lasts at most 2 s.
            if (elapsed < begin)
            {
                Visual(attackId == 0 ? "RoR2/DLC1/VoidSurvivor/VoidSurvivorBeamChargeCorrupt.prefab" : (attackId == 1 ? "RoR2/Base/Common/VFX/GenericLargeFootstepDust.prefab" : "RoR2/Base/Common/VFX/StoneImpact.prefab"), transform.position + Vector3.up * (attackId == 0 ? 3f : 0f), Quaternion.LookRotation(dir), 1.5f, Mathf.Min(duration, 2f), true);
            }
            float pulseStart = Mathf.Max(0f, elapsed);
            // Counts the hits that would already have happened by elapsed, so PulseImpact picks
            // the matching sound. Attack 0 pulses every 0.12 s after 0.9, up to 5: elapsed 1.2
            // gives floor(0.3 / 0.12) + 1 = 3. Attack 2's second pulse falls at 1.1 + 0.8181818 =
            // 1.9181819.
            impactPulses = attackId == 0 ? (pulseStart < 0.9f ? 0 : Mathf.Clamp(Mathf.FloorToInt((pulseStart - 0.9f) / 0.12f) + 1, 0, 5)) : (attackId == 1 ? ((pulseStart < 1f) ? 0 : 1) : ((pulseStart < 1.1f) ? 0 : (pulseStart < 1.9181819f ? 1 : 2)));
            // The charge-up sound plays only when the attack is joined within its first 0.1 s.
            if (elapsed < 0.1f)
                PlayOwned(ref windupSound, attackId == 0 ? "Play_scav_attack1_chargeup" : "Play_scav_attack2_chargeup");
            PrismantleWarningFlash.Begin(body, attackId == 0 ? 0.9f : (attackId == 1 ? 1f : 1.1f), elapsed);
        }
        public void SetMovementLock(bool locked) { MovementLocked = locked; }
        /// <summary>
        /// Cuts the wind-up sound, then places the hit at the aim origin for attack 0 or the feet
        /// for attack 1. Attack 1 spawns only the crystal burst, with no prefab visual. The pulse
        /// index advances only when attackId matches the running attack and is 0 otherwise; it
        /// picks the release sound for the first pulse and, for attack 2, the explosion on the
        /// second.
        /// </summary>
        public void PulseImpact(int attackId, Vector3 position, Vector3 direction)
        {
            StopOwned(ref windupSound);
            Vector3 dir = direction.sqrMagnitude > 0.001f ? direction.normalized : transform.forward;
            if (attackId == 0 && body) position = body.aimOrigin;
            else if (attackId == 1 && body) position = body.footPosition;
            string address = attackId == 0 ? "RoR2/Base/Common/VFX/StoneImpact.prefab" : "RoR2/Base/Loader/LoaderGroundSlam.prefab";
            if (attackId != 1)
                Visual(address, position, Quaternion.LookRotation(dir), attackId == 2 ? 1.5f : 0.45f, attackId == 0 ? 0.35f : 1.1f, false);
            effects.RemoveAll(e => !e);
            // Evicts the oldest entries until 11 remain, so adding the burst keeps the list at 12.
            while (effects.Count >= 12) { if (effects[0]) { effects[0].SetActive(false); Destroy(effects[0]); } effects.RemoveAt(0); }
            var burst = PrismantleCrystalBurst.Spawn(attackId, position, dir, PrismantlePlugin.ReducedEffects.Value);
            if (burst) effects.Add(burst);
            int pulse = attackId == attack ? impactPulses++ : 0;
            if (attackId == 0 && pulse == 0) PlayOwned(ref releaseSound, "Play_scav_attack1_shoot");
            else if (attackId == 1 && pulse == 0) PlayOwned(ref releaseSound, "Play_scav_impact");
            else if (attackId == 2) { if (pulse == 0) PlayOwned(ref releaseSound, "Play_scav_step"); else if (pulse == 1) PlayOwned(ref releaseSound, "Play_scav_attack2_explode"); }
        }
        void LateUpdate()
        {
            // A dead body ends any attack and restores the pose on every frame.
            if (body && body.healthComponent && !body.healthComponent.alive) { EndAttack(); return; }
            if (attack < 0)
                return;
            float a = Mathf.Max(0f, Time.time - started);
            float begin = attack == 0 ? 0.9f : (attack == 1 ? 1f : 1.1f);
            float active = attack == 0 ? 0.48f : (attack == 1 ? 0.30f : 0.8181818f);
            // blend eases in over the wind-up and recovery eases out from the end of the active
            // window to the duration. For attack 1 with duration 2: at 0.5 s blend is 0.5 and
            // weight is 0.5; at 1.65 s recovery is smoothstep((1.65 - 1.3) / 0.7) = 0.5, so weight
            // is 0.5.
            float blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(a / begin));
            // The 0.01 floor avoids dividing by zero when duration does not exceed begin plus
            // active; recovery then jumps to 1 right after the active window.
            float recovery = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((a - begin - active) / Mathf.Max(0.01f, duration - begin - active)));
            float weight = blend * (1f - recovery);
            // Progress through the active window, from 0 to 1.
            float t = Mathf.Clamp01((a - begin) / active);
            // Published before Resolve, so the weight is reported even while the model pieces are
            // not found.
            PoseWeight = weight;
            if (!Resolve())
                return;
            float eased = Mathf.SmoothStep(0f, 1f, t);
            // Attack 0 only: a kick that decays and restarts every 0.12 s, matching its pulse
            // period, for active + 0.12 s. At 0.06 s into a cycle it is exp(-1.8), about 0.17.
            float recoilCycle = attack == 0 && a >= begin && a < begin + active + 0.12f ? Mathf.Exp(-((a - begin) % 0.12f) * 30f) : 0f;
            float yaw = attack == 1 ? Mathf.Lerp(-18f, 24f, eased) * weight : (attack == 0 ? -3f * recoilCycle : 0f);
            Quaternion rot = Quaternion.Euler((attack == 2 ? 11f : (attack == 0 ? -6f : 5f)) * weight + (attack == 0 ? 4f * recoilCycle : 0f), yaw, attack == 1 ? Mathf.Lerp(-7f, 9f, eased) * weight : 0f);
            Vector3 shellOffset = Vector3.down * (attack == 2 ? 0.76f : (attack == 1 ? 0.38f : 0.28f)) * weight + Vector3.back * (attack == 0 ? 0.24f * weight + 0.22f * recoilCycle : (attack == 2 ? 0.28f * weight : 0f));
            shell.localRotation = restRotation * rot;
            // Adding restRotation * (pivot - rot * pivot) turns the shell about shellPivot instead
            // of its local origin; with an identity rot the term is zero.
            shell.localPosition = restPosition + restRotation * (shellPivot - rot * shellPivot) + shellOffset;
            foreach (var piece in plates)
            {
                if (!piece.transform)
                    continue;
                Quaternion pose; Vector3 movement;
                if (piece.claw)
                {
                    // In attack 1 the negative-x claw stamps at full amplitude and the other at
                    // 0.35; sin(t * PI) peaks halfway through the active window.
                    bool sideA = piece.side < 0f;
                    float stamp = attack == 1 ? (sideA ? 1f : 0.35f) * Mathf.Sin(t * Mathf.PI) * weight : 0f;
                    float clawYaw = attack == 1 ? (sideA ? Mathf.Lerp(-32f, 26f, eased) : Mathf.Lerp(10f, -12f, eased)) * weight : 0f;
                    pose = Quaternion.Euler(attack == 1 ? (-24f * blend + 32f * eased) * weight : (attack == 2 ? 18f * weight : 7f * weight), clawYaw, piece.side * (attack == 2 ? 16f : 8f) * weight);
                    movement = Vector3.forward * (stamp * 1.45f - (attack == 1 && sideA ? 0.55f * blend * (1f - eased) : 0f)) + Vector3.up * (attack == 1 ? (sideA ? 0.42f : 0.12f) * blend * (1f - eased) : 0f);
                }
                else
                {
                    // Plates lift and splay, mirrored by side; attack 0 also gets the recoil kick.
                    pose = Quaternion.Euler(attack == 0 ? -12f * weight + 10f * recoilCycle : -4f * weight, piece.side * (attack == 0 ? 13f : 3f) * weight, piece.side * (attack == 0 ? 17f : 5f) * weight);
                    movement = Vector3.up * ((attack == 0 ? 0.19f : 0.08f) * weight) + Vector3.back * (attack == 0 ? 0.12f * recoilCycle : 0f);
                }
                piece.transform.localRotation = piece.rotation * pose;
                // Same pivot correction as the shell, applied with each piece's stored rest
                // rotation.
                piece.transform.localPosition = piece.position + piece.rotation * (piece.pivot - pose * piece.pivot) + movement;
            }
            posed = true;
        }
        /// <summary>
        /// Largest distance or angle in degrees between the current and rest transforms of the
        /// shell and pieces; 0 when everything is at rest.
        /// </summary>
        public float RestoredPoseError
        {
            get
            {
                float error = 0f;
                if (shell)
                    error = Mathf.Max(Vector3.Distance(shell.localPosition, restPosition), Quaternion.Angle(shell.localRotation, restRotation));
                foreach (var piece in plates)
                    if (piece.transform)
                        error = Mathf.Max(error, Mathf.Max(Vector3.Distance(piece.transform.localPosition, piece.position), Quaternion.Angle(piece.transform.localRotation, piece.rotation)));
                return error;
            }
        }
        /// <summary>
        /// Can be called while idle. Effects are deactivated before Destroy because Destroy only
        /// takes effect at the end of the frame, so they vanish at once.
        /// </summary>
        public void EndAttack()
        {
            var flash = GetComponent<PrismantleWarningFlash>();
            if (flash) flash.End();
            StopOwnedSounds();
            impactPulses = 0;
            attack = -1;
            MovementLocked = false;
            PoseWeight = 0f;
            Restore();
            foreach (var effect in effects)
                if (effect) { effect.SetActive(false); Destroy(effect); }
            effects.Clear();
        }
        /// <summary>
        /// The cue plays only for a living body on an active, enabled component.
        /// </summary>
        public void PlayFractureCue()
        {
            if (!isActiveAndEnabled || !body || !body.healthComponent || !body.healthComponent.alive)
                return;
            PlayOwned(ref fractureSound, "Play_item_proc_armorReduction_shatter");
        }
        /// <summary>
        /// Stops the slot's previous sound first. Posts are counted as skipped in batch mode or on
        /// a server with no local client, and the bank is acquired lazily just before posting. A
        /// returned ID of 0 counts as failed.
        /// </summary>
        void PlayOwned(ref uint playingId, string eventName)
        {
            StopOwned(ref playingId);
            if (!isActiveAndEnabled)
                return;
            LastAudioEvent = eventName;
            LastAudioPlayingId = 0;
            // && binds tighter than ||, so this reads as batch mode, or server active without a
            // client.
            if (Application.isBatchMode || UnityEngine.Networking.NetworkServer.active && !UnityEngine.Networking.NetworkClient.active)
            {
                AudioPostsSkipped++;
                return;
            }
            AudioPostAttempts++;
            try
            {
                AcquireScavengerBank();
                playingId = RoR2.Util.PlaySound(eventName, gameObject);
                LastAudioPlayingId = playingId;
                if (playingId != 0)
                {
                    AudioPostsAccepted++;
                    int count;
                    acceptedAudioEvents.TryGetValue(eventName, out count);
                    acceptedAudioEvents[eventName] = count + 1;
                }
                else
                {
                    AudioPostsFailed++;
                    WarnAudio(eventName + ": Wwise returned playing ID 0");
                }
            }
            catch (Exception exception)
            {
                playingId = 0;
                AudioPostsFailed++;
                WarnAudio(eventName + ": " + exception.Message);
            }
        }
        /// <summary>
        /// The slot is cleared before stopping, so a throwing stop cannot leave a stale ID; 60 is
        /// the Wwise transition duration in milliseconds.
        /// </summary>
        void StopOwned(ref uint playingId)
        {
            uint id = playingId;
            playingId = 0;
            if (id == 0) return;
            try { AkSoundEngine.StopPlayingID(id, 60); }
            catch (Exception exception) { WarnAudio("owned stop: " + exception.Message); }
        }
        void StopOwnedSounds() { StopOwned(ref windupSound); StopOwned(ref releaseSound); StopOwned(ref fractureSound); }
        void WarnAudio(string detail)
        {
            if (warnedAudio) return;
            warnedAudio = true;
            Debug.LogWarning("Prismantle cosmetic audio unavailable: " + detail);
        }
        /// <summary>
        /// Writes back the rest values captured by Resolve, only after a pose was applied.
        /// </summary>
        void Restore()
        {
            if (!posed)
                return;
            if (shell) { shell.localPosition = restPosition; shell.localRotation = restRotation; }
            foreach (var piece in plates)
                if (piece.transform) { piece.transform.localPosition = piece.position; piece.transform.localRotation = piece.rotation; }
            posed = false;
        }
        void OnDisable() { EndAttack(); MovementLocked = false; }
        void OnDestroy() { EndAttack(); }
        /// <summary>
        /// Spawns only from cached handles whose load succeeded. The prefab is instantiated under
        /// an inactive root, so its scripts do not wake before every component except transforms,
        /// particle systems, renderers and mesh filters is stripped. The root is tracked in the
        /// capped list and destroyed after a lifetime clamped to 0.1–3 s.
        /// </summary>
        void Visual(string address, Vector3 position, Quaternion rotation, float scale, float lifetime, bool follow)
        {
            try
            {
                UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<GameObject> handle;
                if (!Assets.TryGetValue(address, out handle) || !handle.IsValid() || handle.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                    return;
                GameObject asset = handle.Result;
                if (!asset)
                    return;
                effects.RemoveAll(e => !e);
                while (effects.Count >= 12) { if (effects[0]) { effects[0].SetActive(false); Destroy(effects[0]); } effects.RemoveAt(0); }
                GameObject root = new GameObject("PrismantleCosmetic");
                root.SetActive(false);
                effects.Add(root);
                // Destroy is scheduled at once, so the root still goes away if a later step
                // throws.
                Destroy(root, Mathf.Clamp(lifetime, 0.1f, 3f));
                root.transform.position = position;
                root.transform.rotation = rotation;
                // Reduced effects scale the visual to 70 percent.
                root.transform.localScale = Vector3.one * scale * (PrismantlePlugin.ReducedEffects.Value ? 0.7f : 1f);
                if (follow)
                    root.transform.SetParent(transform, true);
                GameObject effect = Instantiate(asset, root.transform, false);
                foreach (var component in effect.GetComponentsInChildren<Component>(true))
                    if (component && !(component is Transform) && !(component is ParticleSystem) && !(component is Renderer) && !(component is MeshFilter))
                        DestroyImmediate(component);
                foreach (var particle in effect.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = particle.main;
                    main.stopAction = ParticleSystemStopAction.None;
                    // A stop action of None keeps particles from destroying or disabling objects
                    // when they stop. Particles are capped at 32 or 128, and collision and
                    // triggers are turned off.
                    main.maxParticles = Mathf.Min(main.maxParticles, PrismantlePlugin.ReducedEffects.Value ? 32 : 128);
                    var collision = particle.collision; collision.enabled = false;
                    var trigger = particle.trigger; trigger.enabled = false;
                }
                // The void charge effect is tinted purple through property blocks, so shared
                // materials are left untouched.
                if (address.IndexOf("VoidSurvivor", StringComparison.Ordinal) >= 0)
                {
                    Color purple = new Color(0.70f, 0.31f, 1f, 1f);
                    var block = new MaterialPropertyBlock();
                    foreach (var r in effect.GetComponentsInChildren<Renderer>(true))
                        if (r) { r.GetPropertyBlock(block); block.SetColor("_TintColor", purple); block.SetColor("_Color", purple); block.SetColor("_EmColor", new Color(0.5f, .16f, .85f, 1f)); r.SetPropertyBlock(block); block.Clear(); }
                }
                root.SetActive(true);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("Prismantle cosmetic unavailable: " + address + " " + exception.Message);
            }
        }
    }
}
