/*
 * Injects the Prismantle boss card into eligible stages' monster pools and, when the host
 * configuration asks for it, forces it as the Oathfall teleporter boss. Pool additions arrive
 * through R2API's DirectorAPI.MonsterActions event. When the pool handed in is the one
 * ClassicStageInfo is currently using, PrismantlePoolLifetime first swaps in a scene-owned deep
 * copy, so the additions land in that copy and not in the shared asset. Dispose removes the event
 * handler and the hook, then releases every live copy and rebuilds its cards. PrismantleFracture
 * is a networked flag that the server sets at half combined health; every client then tints
 * emissive renderers through property blocks and restores them on death, disable or reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MonoMod.RuntimeDetour;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Zenlelin.PrismantleBoss
{
    internal static class PrismantleDirector
    {
        /// <summary>
        /// Diagnostic counters that only ever increase: Additions counts Monsters calls that raised
        /// the number of Prismantle cards, and ForcedSelections counts boss overrides that were
        /// applied.
        /// </summary>
        internal static int Additions;
        internal static int ForcedSelections;
        static Hook bossSelection;
        static bool installed;

        internal static void Install()
        {
            // A repeated Install returns here, so neither the detour nor the event handler is
            // added twice.
            if (installed) return;
            // Detours CombatDirector.SetNextSpawnAsBoss; the replacement receives the original as
            // a delegate and must invoke it itself.
            bossSelection = new Hook(
                typeof(CombatDirector).GetMethod("SetNextSpawnAsBoss", BindingFlags.Instance | BindingFlags.Public),
                (Action<Action<CombatDirector>, CombatDirector>)SelectTeleporterBoss);
            DirectorAPI.MonsterActions += Monsters;
            installed = true;
        }

        internal static void Dispose()
        {
            if (installed)
            {
                DirectorAPI.MonsterActions -= Monsters;
                installed = false;
            }
            // Runs whether or not installed is set, and the null-conditional call makes a second
            // Dispose harmless.
            bossSelection?.Dispose();
            bossSelection = null;
            // Scene-owned pools stop pointing at Prismantle's shared assets before
            // asset unloading, and their classic cards are rebuilt from the restored pool.
            foreach (var life in UnityEngine.Object.FindObjectsOfType<PrismantlePoolLifetime>())
                life.Release(true);
        }

        /// <summary>Whether the host configuration forces this director's teleporter boss.</summary>
        internal static bool ForceFor(CombatDirector director)
        {
            // All conditions must hold: this is the server, spawning is enabled, both the force
            // and Oathfall options are on, the current scene's base name is pantheon_oathfall, and
            // director is the teleporter's boss director. Any destroyed or missing Unity object
            // makes the result false.
            return NetworkServer.active && PrismantlePlugin.SpawnEnabled &&
                PrismantlePlugin.ForceOnOathfall.Value && PrismantlePlugin.OnOathfall.Value &&
                SceneInfo.instance && SceneInfo.instance.sceneDef &&
                SceneInfo.instance.sceneDef.baseSceneName == "pantheon_oathfall" &&
                TeleporterInteraction.instance && director &&
                TeleporterInteraction.instance.bossDirector == director;
        }

        /// <summary>
        /// Runs in place of SetNextSpawnAsBoss. The override is applied before original is invoked,
        /// and original always runs, so when forcing does not apply the normal selection is
        /// untouched.
        /// </summary>
        static void SelectTeleporterBoss(Action<CombatDirector> original, CombatDirector director)
        {
            if (ForceFor(director) && PrismantleContent.SpawnCard)
            {
                // Same card settings as the holder built in Monsters: weight 1, close spawn
                // distance, no stage-completion minimum, preventOverhead on.
                var choice = new DirectorCard
                {
                    spawnCard = PrismantleContent.SpawnCard,
                    selectionWeight = 1,
                    spawnDistance = DirectorCore.MonsterSpawnDistance.Close,
                    minimumStageCompletions = 0,
                    preventOverhead = true
                };
                // An invalid or unavailable card is skipped silently, and then the counter and the
                // log are left alone.
                if (choice.CardIsValid() && choice.IsAvailable())
                {
                    director.OverrideNextBossCard(choice, false);
                    ForcedSelections++;
                    PrismantlePlugin.Log.LogInfo("Prismantle selected for Oathfall teleporter by host configuration.");
                }
            }
            original(director);
        }

        /// <summary>
        /// A null scene or a non-Stage scene is never eligible. Example: a third-tier stage with
        /// OnThirdTier off qualifies only if it is Oathfall and OnOathfall is on.
        /// </summary>
        internal static bool Eligible(SceneDef scene)
        {
            return scene && scene.sceneType == SceneType.Stage &&
                ((scene.baseSceneName == "pantheon_oathfall" && PrismantlePlugin.OnOathfall.Value) ||
                    (scene.stageOrder == 3 && PrismantlePlugin.OnThirdTier.Value));
        }

        static void Monsters(DccsPool pool, List<DirectorAPI.DirectorCardHolder> mix, DirectorAPI.StageInfo stage)
        {
            // Returns early when spawning is disabled, the spawn card is not loaded, or the
            // current scene is ineligible.
            if (!PrismantlePlugin.SpawnEnabled || !PrismantleContent.SpawnCard ||
                !SceneInfo.instance || !Eligible(SceneInfo.instance.sceneDef)) return;
            var classic = ClassicStageInfo.instance;
            // The copy is taken only when the incoming pool is exactly the live one on
            // ClassicStageInfo; Own returns the same copy on later calls, so the additions below
            // change the copy and never the shared pool.
            if (pool && classic && PrismantlePoolLifetime.Current(classic) == pool)
                pool = PrismantlePoolLifetime.Own(classic, pool);

            var holder = new DirectorAPI.DirectorCardHolder
            {
                Card = new DirectorCard
                {
                    spawnCard = PrismantleContent.SpawnCard,
                    selectionWeight = 1,
                    spawnDistance = DirectorCore.MonsterSpawnDistance.Close,
                    minimumStageCompletions = 0,
                    preventOverhead = true
                },
                MonsterCategory = DirectorAPI.MonsterCategory.Champions
            };

            // MITM-style mixes can hold the live boss pool, and scene-owned pools can
            // share one mix dictionary; count both owners before a second add can run.
            int before = CountCards(pool, mix);
            // The predicate is true only for a selection that holds no Prismantle card yet, which
            // keeps a repeated call from adding duplicates to a selection.
            DirectorAPI.Helpers.AddNewMonster(pool, null, holder, false,
                selection => CountCards(selection) == 0);
            // The mix gets the holder only when none of its holders already carries the card, so
            // repeated calls leave a single entry.
            if (mix != null && !mix.Any(h => h != null && IsOurs(h.Card))) mix.Add(holder);
            // Counts the call once if the total grew at all. Example: before = 0, and one add to
            // the pool plus one to the mix gives 2, so Additions rises by 1.
            if (CountCards(pool, mix) > before) Additions++;
        }

        static bool IsOurs(DirectorCard card)
        {
            // Matches by spawn card reference; a null card, or a spawn card that is not loaded,
            // never matches.
            return card != null && PrismantleContent.SpawnCard && card.GetSpawnCard() == PrismantleContent.SpawnCard;
        }

        static int CountCards(DirectorCardCategorySelection selection)
        {
            // A missing selection or a missing category array counts 0, and categories without a
            // card list are skipped.
            if (!selection || selection.categories == null) return 0;
            int count = 0;
            foreach (var category in selection.categories)
            {
                if (category.cards == null) continue;
                foreach (var card in category.cards)
                    if (IsOurs(card)) count++;
            }
            return count;
        }

        internal static int CountCards(DccsPool pool, List<DirectorAPI.DirectorCardHolder> mix)
        {
            // Mix holders are counted first, then the selections reachable from the pool's three
            // entry lists.
            int count = mix == null ? 0 : mix.Count(h => h != null && IsOurs(h.Card));
            // The seen set counts a selection that is referenced from several entries or
            // categories only once. Example: one DCCS that holds the card and sits in both
            // alwaysIncluded and includedIfConditionsMet adds 1, not 2.
            var seen = new HashSet<DirectorCardCategorySelection>();
            if (pool && pool.poolCategories != null)
                foreach (var category in pool.poolCategories)
                {
                    if (category == null) continue;
                    CountEntries(category.alwaysIncluded, seen, ref count);
                    CountEntries(category.includedIfConditionsMet, seen, ref count);
                    CountEntries(category.includedIfNoConditionsMet, seen, ref count);
                }
            return count;
        }

        /// <summary>
        /// Because arrays are covariant, ConditionalPoolEntry arrays are accepted here as PoolEntry
        /// sequences. Null entries and entries without a selection are skipped.
        /// </summary>
        static void CountEntries(IEnumerable<DccsPool.PoolEntry> entries, HashSet<DirectorCardCategorySelection> seen,
            ref int count)
        {
            if (entries == null) return;
            foreach (var entry in entries)
                if (entry != null && entry.dccs && seen.Add(entry.dccs)) count += CountCards(entry.dccs);
        }
    }

    /// <summary>
    /// Component on the ClassicStageInfo GameObject that owns a cloned monster pool and its cloned
    /// selections, and restores and destroys them when released or destroyed.
    /// </summary>
    internal sealed class PrismantlePoolLifetime : MonoBehaviour
    {
        /// <summary>
        /// Reads the pool field through reflection whatever its visibility; writes go through
        /// SetMonsterDCCSP instead.
        /// </summary>
        static readonly FieldInfo PoolField = typeof(ClassicStageInfo).GetField(
            "monsterDccsPool", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
        ClassicStageInfo classic;
        /// <summary>
        /// original is the pool to put back, and owned is the clone installed in its place.
        /// </summary>
        DccsPool original;
        DccsPool owned;
        /// <summary>
        /// Every cloned selection, kept so that Release can destroy them all.
        /// </summary>
        readonly List<DirectorCardCategorySelection> selections = new List<DirectorCardCategorySelection>();

        internal static DccsPool Current(ClassicStageInfo info) => (DccsPool)PoolField.GetValue(info);

        internal static DccsPool Own(ClassicStageInfo info, DccsPool source)
        {
            var life = info.GetComponent<PrismantlePoolLifetime>();
            if (!life) life = info.gameObject.AddComponent<PrismantlePoolLifetime>();
            // Calling again with the current copy is a no-op; any other source first releases the
            // previous copy before cloning.
            if (life.owned && source == life.owned) return source;
            life.Release(false);
            life.classic = info;
            life.original = source;

            // Maps each source selection to its clone, so a selection shared by several entries
            // stays shared by one clone.
            var copies = new Dictionary<DirectorCardCategorySelection, DirectorCardCategorySelection>();
            try
            {
                // Unity's Instantiate copies a ScriptableObject without cloning the assets it
                // references, so the categories are rebuilt below to point at cloned selections.
                life.owned = Instantiate(source);
                life.owned.name = source.name + " Prismantle scene-owned";
                // Category catalogues are ScriptableObjects too. Copy the entire
                // derived pool so weights, conditional boss rows, and nested
                // selections remain scene-owned without mutating the shared catalog.
                Func<DirectorCardCategorySelection, DirectorCardCategorySelection> copy = d =>
                {
                    if (!d) return null;
                    if (copies.TryGetValue(d, out DirectorCardCategorySelection c)) return c;
                    c = Instantiate(d);
                    c.name = d.name + " Prismantle scene-owned";
                    copies.Add(d, c);
                    life.selections.Add(c);
                    return c;
                };
                // A null array becomes an empty one and null entries stay null; weights are copied
                // and each selection is replaced by its clone.
                Func<DccsPool.PoolEntry[], DccsPool.PoolEntry[]> entries = items => items == null ? Array.Empty<DccsPool.PoolEntry>() :
                    items.Select(e => e == null ? null : new DccsPool.PoolEntry { dccs = copy(e.dccs), weight = e.weight }).ToArray();
                // The requiredExpansions array is copied too, so the clone shares no array with
                // the shared pool.
                Func<DccsPool.ConditionalPoolEntry[], DccsPool.ConditionalPoolEntry[]> conditional = items => items == null ? Array.Empty<DccsPool.ConditionalPoolEntry>() :
                    items.Select(e => e == null ? null : new DccsPool.ConditionalPoolEntry
                    {
                        dccs = copy(e.dccs), weight = e.weight,
                        requiredExpansions = e.requiredExpansions == null ? null : e.requiredExpansions.ToArray()
                    }).ToArray();
                life.owned.poolCategories = source.poolCategories == null ? Array.Empty<DccsPool.Category>() :
                    source.poolCategories.Select(c => c == null ? null : new DccsPool.Category
                {
                    name = c.name,
                    categoryWeight = c.categoryWeight,
                    alwaysIncluded = entries(c.alwaysIncluded),
                    includedIfConditionsMet = conditional(c.includedIfConditionsMet),
                    includedIfNoConditionsMet = entries(c.includedIfNoConditionsMet)
                }).ToArray();

                // The copy becomes the stage's live pool before it is returned.
                info.SetMonsterDCCSP(life.owned);
                return life.owned;
            }
            catch
            {
                // Destroys any partial clones and clears state. The live pool is restored only if
                // the copy had already been installed, and the exception is rethrown.
                life.Release(false);
                throw;
            }
        }

        internal void Release(bool rebuild)
        {
            // The original is put back only if the copy is still the live pool, so a pool
            // installed by something else since then is not overwritten.
            bool active = classic && owned && Current(classic) == owned;
            if (active) classic.SetMonsterDCCSP(original);
            foreach (var selection in selections) if (selection) Destroy(selection);
            selections.Clear();
            if (owned) Destroy(owned);
            owned = null;
            original = null;
            // Cards are rebuilt, by calling RebuildCards through reflection with two null
            // arguments, only when a restore actually happened and the caller asked for it.
            if (active && rebuild)
                typeof(ClassicStageInfo).GetMethod("RebuildCards", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Invoke(classic, new object[2]);
            classic = null;
        }

        /// <summary>
        /// Teardown through OnDestroy releases without rebuilding cards.
        /// </summary>
        void OnDestroy() => Release(false);
    }

    /// <summary>Server at half Health, synchronized red-purple crystal reveal on every client.</summary>
    public sealed class PrismantleFracture : NetworkBehaviour
    {
        /// <summary>
        /// fractured is the synced state. clientReady becomes true once OnStartClient has run.
        /// entries caches tinted renderers, and revealStarted with animating drive the fade.
        /// </summary>
        bool fractured;
        CharacterBody body;
        bool clientReady;
        bool needsRefresh;
        readonly List<Entry> entries = new List<Entry>();
        float revealStarted;
        bool animating;
        public bool Fractured => fractured;

        void Awake() => body = GetComponent<CharacterBody>();

        public override void OnStartClient()
        {
            // If the flag arrived before client start, it is applied now without the cue.
            base.OnStartClient();
            clientReady = true;
            if (fractured) Apply(false);
        }

        void FixedUpdate()
        {
            // Server-only and one-way: once fractured, this never runs again. Dead bodies and
            // bodies without health are skipped.
            if (!NetworkServer.active || fractured || !body || !body.healthComponent || !body.healthComponent.alive) return;
            // The positive check keeps a zero maximum from triggering. Example: full combined
            // health 2000 fractures at 1000 or below.
            if (body.healthComponent.fullCombinedHealth > 0f &&
                body.healthComponent.combinedHealth <= body.healthComponent.fullCombinedHealth * 0.5f)
            {
                fractured = true;
                // The dirty bit makes the networking layer send OnSerialize to clients, while the
                // server applies the tint locally with the cue.
                SetDirtyBit(1u);
                Apply(true);
            }
        }

        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            writer.Write(fractured);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            // False restores the renderers. Initial state, or data that arrives before client
            // start, applies at once without the cue, so late joiners see the crystals already
            // lit. A later change to true plays the cue and animates.
            bool value = reader.ReadBoolean();
            bool changed = value != fractured;
            fractured = value;
            if (!value) Restore();
            else if (initialState || !clientReady) Apply(false);
            else if (changed) Apply(true);
        }

        /// <summary>
        /// With cue the presentation cue plays and the tint fades in; without it the tint jumps
        /// straight to full.
        /// </summary>
        void Apply(bool cue)
        {
            needsRefresh = true;
            animating = cue;
            revealStarted = Time.time;
            if (cue)
            {
                var presentation = GetComponent<PrismantleCombatPresentation>();
                if (presentation) presentation.PlayFractureCue();
            }
            Refresh();
        }

        void Update()
        {
            if (!fractured) return;
            // On death the tint is undone and the component is disabled, which stops further
            // updates.
            if (body && body.healthComponent && !body.healthComponent.alive)
            {
                Restore();
                enabled = false;
                return;
            }
            // Retries the scan while nothing is cached yet, for example before the model exists.
            if (needsRefresh || entries.Count == 0) Refresh();
            if (animating)
            {
                // Progress over 0.65 seconds, eased by SmoothStep. Example: 0.325 s in gives t =
                // 0.5, and SmoothStep(0, 1, 0.5) = 0.5.
                float t = Mathf.Clamp01((Time.time - revealStarted) / 0.65f);
                Write(Mathf.SmoothStep(0f, 1f, t));
                if (t >= 1f) animating = false;
            }
        }

        void Refresh()
        {
            // Looks for the shell under PrismantleBeastAssets, and otherwise under a child named
            // PrismantleOriginalShell; with neither, nothing is tinted.
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return;
            var assets = body.modelLocator.modelTransform.GetComponentInChildren<PrismantleBeastAssets>();
            Transform shell = assets ? assets.transform : null;
            foreach (var transform in body.modelLocator.modelTransform.GetComponentsInChildren<Transform>(true))
            {
                // Preserve compatibility with previously prepared prefabs.
                if (!assets && transform.name == "PrismantleOriginalShell") { shell = transform; break; }
            }
            if (!shell) return;
            foreach (var renderer in shell.GetComponentsInChildren<Renderer>(true))
            {
                string name = renderer.name;
                Material material = renderer.sharedMaterial;
                // With the assets component, only renderers whose shared material has a non-black
                // _EmTex are tinted; without it, renderers are chosen by name prefix.
                if (assets)
                {
                    if (!material || !material.HasProperty("_EmTex") || !material.GetTexture("_EmTex") ||
                        material.GetTexture("_EmTex") == Texture2D.blackTexture) continue;
                }
                else if (!name.StartsWith("CrownSpine") && !name.StartsWith("MantleInner") &&
                    !name.StartsWith("MantleShoulder") && !name.StartsWith("RearCrystal")) continue;
                // Renderers already cached are skipped, so each original block is captured once,
                // before any tint.
                bool known = false;
                foreach (var old in entries)
                    if (old.renderer == renderer) { known = true; break; }
                if (known) continue;
                var previous = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(previous);
                entries.Add(new Entry
                {
                    renderer = renderer,
                    previous = previous,
                    initialColor = assets ? material.GetColor("_EmColor") : Color.black,
                    initialPower = assets ? material.GetFloat("_EmPower") : 0f
                });
            }
            needsRefresh = false;
            // Newly found renderers jump to the current progress, or to full strength when no fade
            // is running.
            Write(animating ? Mathf.Clamp01((Time.time - revealStarted) / 0.65f) : 1f);
        }

        void Write(float amount)
        {
            // amount 0 gives the initial emission and 1 gives the fixed purple at power 1.25.
            // Reading the existing block first keeps any other properties set on it.
            foreach (var entry in entries)
            {
                if (!entry.renderer) continue;
                var block = new MaterialPropertyBlock();
                entry.renderer.GetPropertyBlock(block);
                block.SetColor("_EmColor", Color.Lerp(entry.initialColor, new Color(0.52f, 0.16f, 0.8f, 1f), amount));
                block.SetFloat("_EmPower", Mathf.Lerp(entry.initialPower, 1.25f, amount));
                entry.renderer.SetPropertyBlock(block);
            }
        }

        void Restore()
        {
            // Puts back the blocks captured before tinting and empties the cache, so the next
            // Apply scans again.
            foreach (var entry in entries)
                if (entry.renderer) entry.renderer.SetPropertyBlock(entry.previous);
            entries.Clear();
            animating = false;
            needsRefresh = false;
        }

        /// <summary>
        /// Re-enabling reapplies the state without the cue, undoing the Restore done in OnDisable.
        /// </summary>
        void OnEnable() { if (fractured) Apply(false); }
        void OnDisable() => Restore();
        void OnDestroy() => Restore();

        /// <summary>
        /// Snapshot of one tinted renderer: its prior property block and its starting emission.
        /// </summary>
        sealed class Entry
        {
            internal Renderer renderer;
            internal MaterialPropertyBlock previous;
            internal Color initialColor;
            internal float initialPower;
        }
    }
}
