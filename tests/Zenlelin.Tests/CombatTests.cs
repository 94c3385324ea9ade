/*
 * Runs Zariel's skills, progression, gliding and network snapshot against the one shared game
 * start, each test on the same running player. The constructor puts Zariel at the origin aiming
 * along +z, so dummies placed at positive z stand in front. Dispose undoes what a test leaves
 * behind, because the next test reuses that run.
 */
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Xunit;
using Zenlelin.Pantheon;

namespace Zenlelin.Tests
{
    /// <summary>The run as Zariel: skills, progression, gliding and the combat snapshot peers receive.</summary>
    [Collection("Game")]
    public class CombatTests : System.IDisposable
    {
        readonly CharacterBody zariel;
        readonly EntityStateMachine weapon;

        /// <summary>
        /// Game.Player starts a run as Zariel on a flat stage only when none is going, so later
        /// tests reuse the body.
        /// </summary>
        public CombatTests()
        {
            Game.Shared();
            zariel = Game.Player;
            weapon = EntityStateMachine.FindByCustomName(zariel.gameObject, "Weapon");
            TeleportHelper.TeleportBody(zariel, Vector3.zero);
            zariel.inputBank.aimDirection = Vector3.forward;
            // Lets the teleport and the new aim settle before a test acts.
            Game.Step(5);
        }

        public void Dispose()
        {
            // Removes every spawned dummy but keeps Zariel, so bodies from one test cannot be hit
            // in the next.
            foreach (var body in CharacterBody.readOnlyInstancesList.Where(b => b && b != zariel).ToList()) Object.Destroy(body.gameObject);
            // Releases a jump that the glide test leaves held, then returns the weapon to its main
            // state.
            zariel.inputBank.jump.PushState(false);
            weapon.SetNextStateToMain();
            Game.Step(5);
        }

        /// <summary>
        /// Spawns a Merc body on the team with 10000 base health, so a hit shows as lost health
        /// without killing it.
        /// </summary>
        static CharacterBody Dummy(Vector3 at, TeamIndex team)
        {
            var body = Game.Spawn(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Merc/MercBody.prefab").WaitForCompletion(), at, team);
            body.baseMaxHealth = 10000f;
            // Recomputes maxHealth from the new base before health is filled to it.
            body.RecalculateStats();
            body.healthComponent.health = body.maxHealth;
            return body;
        }

        [Fact]
        public void PrimarySkillDamagesAnEnemyInRangeButNotAnAlly()
        {
            var enemy = Dummy(new Vector3(0f, 0f, 2f), TeamIndex.Monster);
            // The ally stands beside the enemy, inside the same swing, so only the team check can
            // spare it.
            var ally = Dummy(new Vector3(1f, 0f, 2f), TeamIndex.Player);
            Assert.True(zariel.skillLocator.primary.ExecuteIfReady());
            // One frame lets the state machine enter the primary's state before the 30 frames in
            // which the hit lands.
            Game.Step();
            Assert.IsType<Skill00>(weapon.state);
            Game.Step(30);
            Assert.True(enemy.healthComponent.health < enemy.maxHealth);
            Assert.Equal(ally.maxHealth, ally.healthComponent.health);
        }

        [Fact]
        public void AreaHitsAnEnemyWhoseFirstHurtBoxIsOutsideTheCone()
        {
            var enemy = Dummy(new Vector3(0f, 0f, 10f), TeamIndex.Monster);
            var front = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            front.transform.SetParent(enemy.transform, false);
            // The extra hurt box sits at z 13, beyond the enemy at z 10; the enemy must still be
            // returned among the hits.
            front.transform.localPosition = new Vector3(0f, 0f, 3f);
            front.AddComponent<SphereCollider>();
            front.AddComponent<HurtBox>().healthComponent = enemy.healthComponent;
            var hit = Combat.Area(zariel, KitCatalog.Get(0), enemy.transform.position + Vector3.forward * 1.5f, 3f, 1f, Element.Fire, Vector3.forward, .5f);
            Assert.Contains(enemy.healthComponent, hit);
        }

        [Fact]
        public void HittingThreeEnemiesWithASecondaryUnlocksCondemnation()
        {
            var profile = LocalUserManager.readOnlyLocalUsersList[0].userProfile;
            var condemnation = zariel.skillLocator.secondary.skillFamily.variants[2];
            Assert.False(profile.HasUnlockable(condemnation.unlockableDef));
            foreach (var at in new[] { new Vector3(-1.5f, 0f, 3f), new Vector3(0f, 0f, 4f), new Vector3(1.5f, 0f, 3f) }) Dummy(at, TeamIndex.Monster);
            // Sets the secondary's state directly instead of waiting on its skill slot; 60 frames
            // let all three dummies be hit and the achievement grant its unlockable.
            weapon.SetNextState(new Skill05());
            Game.Step(60);
            Assert.True(profile.HasAchievement("Zenlelin.Pantheon.Skill05"));
            Assert.True(profile.HasUnlockable(condemnation.unlockableDef));
        }

        [Fact]
        public void HeldJumpWhileFallingGlidesOnOneGravityGrantUntilLanding()
        {
            var motor = zariel.characterMotor;
            var glide = zariel.GetComponent<WingedGlide>();
            TeleportHelper.TeleportBody(zariel, Vector3.up * 5f);
            zariel.inputBank.jump.PushState(true);
            // Marks the press as claimed, so the held button acts as a held jump rather than a
            // fresh press.
            zariel.inputBank.jump.hasPressBeenClaimed = true;
            Game.Step(20);
            Assert.True(glide.IsGliding && glide.OwnsGravityGrant);
            Assert.Equal(1, motor.gravityParameters.channeledAntiGravityGranterCount);
            // The glide caps the fall between 0.01 and 3.01 units per second downward, where an
            // unaided fall would speed up.
            Assert.InRange(motor.velocity.y, -3.01f, -.01f);
            Game.Step(150);
            Assert.True(motor.isGrounded);
            Assert.False(glide.IsGliding || glide.OwnsGravityGrant);
            Assert.Equal(0, motor.gravityParameters.channeledAntiGravityGranterCount);
        }

        [Fact]
        public void CombatSnapshotRebuildsItsVisualsOnAnotherBody()
        {
            var source = zariel.GetComponent<PantheonCombatController>();
            source.BeginCast(KitCatalog.Get(9));
            var writer = new NetworkWriter();
            // Serializes with initialState true, which writes the full state.
            source.OnSerialize(writer, true);
            var copy = Game.Spawn(zariel.master.bodyPrefab, new Vector3(5f, 0f, 0f), TeamIndex.Player).GetComponent<PantheonCombatController>();
            copy.OnDeserialize(new NetworkReader(writer.ToArray()), true);
            Assert.Equal(source.Casts, copy.Casts);
            // The copy builds its visuals on its next frame, not during deserialization.
            Game.Step();
            var visual = copy.OwnedVisuals.Single();
            Assert.Equal((6, 9, Element.Fire), (visual.Kind, visual.SkillId, visual.VisualElement));
        }

        [Fact]
        public void OlderPantheonMeleeHitWithoutAnimatorParameterEndsItsHitPause()
        {
            // global:: is needed because Pantheon here would resolve to Zenlelin.Pantheon.
            var melee = new global::Pantheon.MeleeSkillState();
            weapon.SetNextState(melee);
            Game.Step();
            melee.hitPauseDuration = .1f;
            // The callback is set for a single frame and then cleared, so the pause must end on
            // its 0.1-second timer.
            melee.hitCallback = true;
            Game.Step();
            melee.hitCallback = false;
            Assert.True(melee.isInHitPause);
            Game.Step(10);
            Assert.False(melee.isInHitPause);
        }
    }
}
