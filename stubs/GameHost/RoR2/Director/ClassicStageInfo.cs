// Stand-in for the game's per-stage director settings: the stage's monster and interactable pools, from which RebuildCards draws the stage's cards (after R2API has applied its changes).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class ClassicStageInfo : MonoBehaviour
    {
        [Serializable]
        public partial struct BonusInteractibleCreditObject
        {
        }

        [Serializable]
        public partial struct MonsterFamily
        {
        }

        public static ClassicStageInfo instance { get; private set; }

        internal DccsPool monsterDccsPool;
        internal DccsPool interactableDccsPool;
        public int sceneDirectorInteractibleCredits;
        public int sceneDirectorMonsterCredits;
        public BonusInteractibleCreditObject[] bonusInteractibleCreditObjects = Array.Empty<BonusInteractibleCreditObject>();
        public MonsterFamily[] possibleMonsterFamilies = Array.Empty<MonsterFamily>();
        public bool ignoreArtifactsThatRebuildCards;

        /// <summary>The monster selection drawn from the pool; the stage's monster cards come from it.</summary>
        internal DirectorCardCategorySelection modifiableMonsterCategories;
        DirectorCardCategorySelection interactableCategories;

        public WeightedSelection<DirectorCard> monsterSelection { get; private set; } = new WeightedSelection<DirectorCard>();
        internal WeightedSelection<DirectorCard> interactableSelection { get; private set; } = new WeightedSelection<DirectorCard>();

        Xoroshiro128Plus rng;

        public void SetMonsterDCCSP(DccsPool pool) => monsterDccsPool = pool;

        public void SetInteractableDCCSP(DccsPool pool) => interactableDccsPool = pool;

        void Awake()
        {
            rng = new Xoroshiro128Plus(Run.instance ? Run.instance.NextStageSeed() : (ulong)DateTime.UtcNow.Ticks);
        }

        void OnEnable()
        {
            if (!instance) instance = this;
            RunArtifactManager.onArtifactEnabledGlobal += OnArtifactChanged;
            RunArtifactManager.onArtifactDisabledGlobal += OnArtifactChanged;
        }

        void OnDisable()
        {
            RunArtifactManager.onArtifactEnabledGlobal -= OnArtifactChanged;
            RunArtifactManager.onArtifactDisabledGlobal -= OnArtifactChanged;
            if (instance == this) instance = null;
        }

        void Start()
        {
            if (NetworkServer.active) RebuildCards(null, null);
        }

        void OnArtifactChanged(RunArtifactManager manager, ArtifactDef artifact)
        {
            if (!ignoreArtifactsThatRebuildCards && NetworkServer.active) RebuildCards(null, null);
        }

        /// <summary>
        /// Lets R2API apply its changes to the pools, then draws this stage's monster and
        /// interactable selections from them (or takes the forced ones) and rebuilds the cards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void RebuildCards(DirectorCardCategorySelection forcedMonsterCategory, DirectorCardCategorySelection forcedInteractableCategory)
        {
            // The game's RebuildCards makes no call to R2API; R2API reaches it by hooking this
            // method, which NoInlining keeps hookable here.
            R2API.DirectorAPI.ApplyChanges(this);
            DirectorCardCategorySelection monsters = forcedMonsterCategory ? forcedMonsterCategory : Draw(monsterDccsPool);
            if (modifiableMonsterCategories) Destroy(modifiableMonsterCategories);
            modifiableMonsterCategories = monsters ? Instantiate(monsters) : null;
            monsterSelection = modifiableMonsterCategories
                ? modifiableMonsterCategories.GenerateDirectorCardWeightedSelection()
                : new WeightedSelection<DirectorCard>();
            interactableCategories = forcedInteractableCategory ? forcedInteractableCategory : Draw(interactableDccsPool);
            interactableSelection = interactableCategories
                ? interactableCategories.GenerateDirectorCardWeightedSelection()
                : new WeightedSelection<DirectorCard>();
        }

        DirectorCardCategorySelection Draw(DccsPool pool)
        {
            if (!pool) return null;
            WeightedSelection<DirectorCardCategorySelection> choices = pool.GenerateWeightedSelection();
            return choices.Count > 0 ? choices.Evaluate(rng.nextNormalizedFloat) : null;
        }
    }
}
