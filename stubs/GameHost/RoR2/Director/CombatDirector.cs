// Stand-in for the game's combat director: earns monster credit in waves, spends it on the stage's monster cards and spawns their masters near the players, worth gold and experience by their cost; can spawn a boss into a boss group.
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class CombatDirector : MonoBehaviour
    {
        [Serializable]
        public partial class OnSpawnedServer : UnityEvent<GameObject>
        {
        }

        [Serializable]
        public partial class OnSpawnedWithDirectorServer : UnityEvent<GameObject>
        {
        }

        public string customName;
        public OnSpawnedServer onSpawnedServer = new OnSpawnedServer();
        public OnSpawnedWithDirectorServer onSpawnedWithDirectorServer = new OnSpawnedWithDirectorServer();
        public RangeFloat[] moneyWaveIntervals = { new RangeFloat { min = 1f, max = 1f } };
        public TeamIndex teamIndex = TeamIndex.Monster;
        public float creditMultiplier = 1f;
        public float spawnDistanceMultiplier = 1f;
        public float minSeriesSpawnInterval = 0.1f;
        public float maxSeriesSpawnInterval = 1f;
        public float minRerollSpawnInterval = 2f;
        public float maxRerollSpawnInterval = 4f;
        public bool targetPlayers = true;
        public bool fallBackToStageMonsterCards = true;
        public float maxSpawnDistance = float.PositiveInfinity;
        public float minSpawnRange;
        public float expRewardCoefficient = 1f;
        public float goldRewardCoefficient = 1f;
        public float eliteBias = 1f;
        public int maximumNumberToSpawnBeforeSkipping = 6;

        public float monsterCredit;
        public DirectorCard currentMonsterCard;
        /// <summary>Where spawned masters are enrolled as bosses (the teleporter's boss group).</summary>
        internal BossGroup bossGroup;

        /// <summary>Credit earned per second of a wave, before the multiplier; it grows with each cleared stage.</summary>
        const float BaseCreditPerSecond = 1f;

        Xoroshiro128Plus rng;
        float waveTimer;
        float spawnTimer;
        int spawnCountInCurrentWave;
        bool singleBossSpawn;
        DirectorCard overrideBossCard;

        /// <summary>The deck this director draws from: the stage's monster cards.</summary>
        public WeightedSelection<DirectorCard> finalMonsterCardsSelection =>
            fallBackToStageMonsterCards && ClassicStageInfo.instance ? ClassicStageInfo.instance.monsterSelection : new WeightedSelection<DirectorCard>();

        void Awake()
        {
            rng = new Xoroshiro128Plus(Run.instance ? Run.instance.NextStageSeed() : (ulong)DateTime.UtcNow.Ticks);
        }

        void FixedUpdate()
        {
            if (!NetworkServer.active) return;
            float dt = Time.fixedDeltaTime;
            waveTimer -= dt;
            if (waveTimer <= 0f && moneyWaveIntervals.Length > 0)
            {
                float interval = Mathf.Max(0.1f, moneyWaveIntervals[rng.RangeInt(0, moneyWaveIntervals.Length)].RandomValue(rng));
                int cleared = Run.instance ? Run.instance.stageClearCount : 0;
                monsterCredit += creditMultiplier * BaseCreditPerSecond * (1 + cleared) * interval;
                waveTimer = interval;
            }
            spawnTimer -= dt;
            if (spawnTimer > 0f) return;
            if (AttemptSpawn())
                spawnTimer = Mathf.Lerp(minSeriesSpawnInterval, maxSeriesSpawnInterval, rng.nextNormalizedFloat);
            else
            {
                currentMonsterCard = null;
                spawnTimer = Mathf.Lerp(minRerollSpawnInterval, maxRerollSpawnInterval, rng.nextNormalizedFloat);
            }
        }

        /// <summary>Draws a card when none is current, then spawns it if the credit covers it.</summary>
        bool AttemptSpawn()
        {
            if (currentMonsterCard == null || spawnCountInCurrentWave >= maximumNumberToSpawnBeforeSkipping)
            {
                currentMonsterCard = DrawCard(false);
                spawnCountInCurrentWave = 0;
            }
            if (currentMonsterCard == null || monsterCredit < currentMonsterCard.cost) return false;
            return Spawn(currentMonsterCard, false);
        }

        DirectorCard DrawCard(bool asBoss)
        {
            WeightedSelection<DirectorCard> deck = finalMonsterCardsSelection;
            var usable = new WeightedSelection<DirectorCard>();
            for (int i = 0; i < deck.Count; i++)
            {
                WeightedSelection<DirectorCard>.ChoiceInfo choice = deck.GetChoice(i);
                DirectorCard card = choice.value;
                if (card == null || !card.CardIsValid() || !card.IsAvailable()) continue;
                if (asBoss && card.spawnCard is CharacterSpawnCard character && character.forbiddenAsBoss) continue;
                usable.AddChoice(card, choice.weight);
            }
            return usable.Count > 0 ? usable.Evaluate(rng.nextNormalizedFloat) : null;
        }

        /// <summary>Places the card near a target (a player body, else this director) and pays for it.</summary>
        bool Spawn(DirectorCard card, bool asBoss)
        {
            Vector3 center = SpawnCenter();
            float min = minSpawnRange * spawnDistanceMultiplier;
            float max = Mathf.Max(min, Mathf.Min(maxSpawnDistance, card.spawnDistance == DirectorCore.MonsterSpawnDistance.Close ? 30f : 60f) * spawnDistanceMultiplier);
            DirectorCore core = DirectorCore.instance;
            Vector3 position = core ? core.FindSpawnPosition(card.spawnCard, center, min, max, rng) : center;
            GameObject spawned = card.spawnCard.Spawn(position, Quaternion.identity, teamIndex);
            if (!spawned) return false;
            monsterCredit -= card.cost;
            spawnCountInCurrentWave++;
            CharacterMaster master = spawned.GetComponent<CharacterMaster>();
            DeathRewards rewards = master && master.GetBody() ? master.GetBody().GetComponent<DeathRewards>() : null;
            if (rewards)
            {
                rewards.expReward = (uint)Mathf.Max(1f, card.cost * expRewardCoefficient);
                rewards.goldReward = (uint)Mathf.Max(1f, card.cost * expRewardCoefficient * 2f * goldRewardCoefficient);
            }
            if (asBoss && master && bossGroup) bossGroup.AddBossMemberServer(master);
            onSpawnedServer?.Invoke(spawned);
            onSpawnedWithDirectorServer?.Invoke(spawned);
            return true;
        }

        Vector3 SpawnCenter()
        {
            if (targetPlayers)
            {
                CharacterBody player = CharacterBody.readOnlyInstancesList
                    .Where(b => b && b.teamComponent && b.teamComponent.teamIndex == TeamIndex.Player && b.healthComponent && b.healthComponent.alive)
                    .OrderBy(b => (b.footPosition - transform.position).sqrMagnitude).FirstOrDefault();
                if (player) return player.footPosition;
            }
            return transform.position;
        }

        /// <summary>The next boss spawn uses this card; with singleSpawn only one boss is spawned.</summary>
        public void OverrideNextBossCard(DirectorCard card, bool singleSpawn)
        {
            overrideBossCard = card;
            singleBossSpawn = singleSpawn;
        }

        /// <summary>
        /// Spawns the boss wave now: the overriding card if one was set, else a card drawn from the
        /// deck that may be a boss; one boss with singleSpawn, else as many as the credit pays for
        /// (at least one). The bosses join this director's boss group.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNextSpawnAsBoss()
        {
            DirectorCard card = overrideBossCard ?? DrawCard(true);
            overrideBossCard = null;
            currentMonsterCard = card;
            if (card != null)
            {
                int count = singleBossSpawn ? 1 : Mathf.Max(1, card.cost > 0 ? Mathf.FloorToInt(monsterCredit / card.cost) : 1);
                count = Mathf.Min(count, maximumNumberToSpawnBeforeSkipping);
                for (int i = 0; i < count; i++) Spawn(card, true);
                monsterCredit = Mathf.Max(0f, monsterCredit);
            }
            singleBossSpawn = false;
        }
    }
}
