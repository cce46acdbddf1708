/*
 * Exercises the Banished status through the shared World helpers. Each test rebuilds the world,
 * adds the status, advances simulated time with Run, and checks both the captured console lines
 * and the character's components. Hidden and Shown inspect the same four things: renderers under
 * the visual holder, the first hitbox, that hitbox's collider, and the child SoundPlayer. Run
 * times sit either side of the three-second duration the log reports.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static CustomEffects.Tests.World;
using Host = Example.Host;

namespace CustomEffects.Tests
{
    /// <summary>SL_Banish: the character vanishes, goes silent and comes back.</summary>
    public class BanishTests
    {
        /// <summary>
        /// xUnit makes a new instance for every test, so World.New gives each test a fresh Player,
        /// Ally and Bandit, with the host as master client.
        /// </summary>
        public BanishTests() => World.New();

        /// <summary>
        /// True only when every renderer (inactive ones included), the first hitbox, its collider
        /// and the sound player are all off. Shown is not simply its negation: a partly restored
        /// character fails both checks.
        /// </summary>
        private static bool Hidden(Character c) =>
            c.VisualHolderTrans.GetComponentsInChildren<Renderer>(true).All(r => !r.enabled) && !c.Hitboxes[0].enabled
            && !c.Hitboxes[0].GetComponent<Collider>().enabled && !c.GetComponentInChildren<SoundPlayer>().enabled;

        private static bool Shown(Character c) =>
            c.VisualHolderTrans.GetComponentsInChildren<Renderer>(true).All(r => r.enabled) && c.Hitboxes[0].enabled
            && c.Hitboxes[0].GetComponent<Collider>().enabled && c.GetComponentInChildren<SoundPlayer>().enabled;

        [Fact]
        public void BanishedBanditVanishesFrozenWithItsAIOffAndComesBackAfterDuration()
        {
            var bandit = Host.Bandit;
            var ai = bandit.GetComponent<CharacterAI>();
            var output = Capture(() =>
            {
                // Locking on first lets the log confirm that banishing releases the player's lock
                // (locksReleased=1).
                Host.Player.TargetingSystem.LockOn(bandit);
                Add(bandit, "Banished");
                // The later assert expects (0, 0, 4), not (5, 0, 5), so this move does not stick
                // while the bandit is banished.
                bandit.transform.position = new Vector3(5f, 0f, 5f);
                Run(0.1f);
            });

            Assert.Contains("[Banish] t=", output);
            Assert.Contains("renderers=4 sounds=1 hitboxes=1 locksReleased=1 aiRootStopped=True", output);
            Assert.True(Hidden(bandit));
            Assert.False(Host.Player.TargetingSystem.Locked);
            Assert.False(Host.Player.TargetingSystem.IsTargetable(bandit));
            Assert.True(bandit.IsStunned);
            Assert.Equal(0f, bandit.Animator.speed);
            Assert.False(ai.enabled || ai.AIStatesRoot.gameObject.activeSelf);
            Assert.False(bandit.CharacterController.enabled || bandit.CharMoveBlockCollider.enabled);
            Assert.Equal(new Vector3(0f, 0f, 4f), bandit.transform.position);

            // The earlier 0.1 s plus these 3 s passes the three-second duration, so every part of
            // the bandit should be restored.
            Capture(() => Run(3f));
            Assert.True(Shown(bandit));
            Assert.True(Host.Player.TargetingSystem.IsTargetable(bandit));
            Assert.False(bandit.IsStunned);
            Assert.Equal(1f, bandit.Animator.speed);
            Assert.True(ai.enabled && ai.AIStatesRoot.gameObject.activeSelf);
            Assert.True(bandit.CharacterController.enabled && bandit.CharMoveBlockCollider.enabled);
        }

        [Fact]
        public void ASecondBanishWhileOneRunsIsIgnored()
        {
            var output = Capture(() =>
            {
                Add(Host.Bandit, "Banished");
                Run(1f);
                // This second add comes 1 s in. Since 1 + 2.2 = 3.2 s passes the first banish's
                // end, exactly one "returned" line shows the second add neither restarted nor
                // stacked the effect.
                Add(Host.Bandit, "Banished");
                Run(2.2f);
            });

            Assert.Equal(1, Count(output, "Bandit for 3s | controls=True"));
            Assert.Equal(1, Count(output, "Bandit returned."));
            Assert.True(Shown(Host.Bandit));
        }

        [Fact]
        public void ACharacterThatDiesWhileBanishedIsRestoredAsABody()
        {
            var bandit = Host.Bandit;
            var output = Capture(() =>
            {
                Add(bandit, "Banished");
                Run(1f);
                // Dropping health to zero mid-banish drives the death path. The asserts expect the
                // visuals back, but movement, the block collider and the AI root stay off, as for
                // a body.
                bandit.Health = 0f;
                Run(0.1f);
            });

            Assert.Contains("Bandit died while banished - restored as a body.", output);
            Assert.True(Shown(bandit));
            Assert.False(bandit.CharacterController.enabled);
            Assert.False(bandit.CharMoveBlockCollider.enabled);
            Assert.False(bandit.GetComponent<CharacterAI>().AIStatesRoot.gameObject.activeSelf);
            Assert.False(bandit.IsStunned);
        }

        [Fact]
        public void OnAClientThatDoesNotControlTheCharacterOnlyHidingAppliesAndItEndsWithItsStatus()
        {
            var ally = Host.Ally;
            var output = Capture(() =>
            {
                Add(ally, "Banished");
                // 1.5 s is still inside the status. The later 0.7 s brings the total to 2.2 s, by
                // which point the ally is shown again.
                Run(1.5f);
            });

            Assert.Contains("controls=False", output);
            Assert.True(Hidden(ally));
            // With controls=False only the hiding applies, so the ally is neither stunned nor
            // frozen.
            Assert.False(ally.IsStunned);
            Assert.Equal(1f, ally.Animator.speed);

            Capture(() => Run(0.7f));
            Assert.True(Shown(ally));
        }

        [Fact]
        public void AnimationSoundsAreMutedOnlyWhileBanished()
        {
            var during = Capture(() =>
            {
                Add(Host.Bandit, "Banished");
                // Blows go both ways while the bandit is banished: its own hit and animation sound
                // must log nothing, and the player's blow must find nothing.
                Host.Hit(Host.Bandit, Host.Player);
                Host.Bandit.AnimSoundRandom(new[] { GlobalAudioManager.Sounds.SFX_Swing });
                Host.Hit(Host.Player, Host.Bandit);
            });
            // 3.1 s passes the duration, so the bandit's next hit logs its animation sound again.
            Capture(() => Run(3.1f));
            var after = Capture(() => Host.Hit(Host.Bandit, Host.Player));

            Assert.DoesNotContain("Bandit's animation sound", during);
            Assert.Contains("Player's blow finds nothing", during);
            Assert.Contains("Bandit's animation sound SFX_Swing", after);
        }
    }
}
