/*
 * Exercises the Blinded status and SL_Blind templates by driving hits, blocks and status
 * applications from a blind Bandit, then reading the console and the Player's health and statuses.
 * Templates are registered through a local wrapper that discards their output, and several tests
 * build their own SL_Blind variants to isolate Consume and PlayCue. The baseline is a landed
 * bandit hit, which takes the Player from 100 to 80 health and the sword from 100 to 99
 * durability; each miss is measured against that.
 */
using System.Collections.Generic;
using SideLoader;
using UnityEngine;
using Xunit;
using static CustomEffects.Tests.World;
using Host = Example.Host;

namespace CustomEffects.Tests
{
    /// <summary>SL_Blind: a blind character's blows miss.</summary>
    public class BlindTests
    {
        public BlindTests() => World.New();

        /// <summary>
        /// A property rather than a field, so the prefab is fetched from the manager on every use.
        /// </summary>
        private static StatusEffect Bleeding => ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Bleeding");

        /// <summary>
        /// Wraps World.Template in Capture so registration messages stay out of a test's output.
        /// </summary>
        private static void Template(string id, SL_Blind blind) => Capture(() => World.Template(id, blind));

        [Fact]
        public void ABlindBanditsHitDealsNothingAndCostsNoDurabilityUntilTheBlindnessIsSpent()
        {
            var sword = Host.Bandit.CurrentWeapon;
            var output = Capture(() =>
            {
                Add(Host.Bandit, "Blinded");
                Host.Hit(Host.Bandit, Host.Player);
            });

            Assert.Contains("SL_Blind: (", output);
            Assert.Contains("Bandit missed Player (Blinded)", output);
            Assert.Equal(100f, Host.Player.Health);
            Assert.Equal(100f, sword.CurrentDurability);

            // Advancing 0.3 s lets the consumed Blinded be logged as spent. The next hit then
            // lands: 100 - 20 = 80 health and 100 - 1 = 99 durability.
            output = Capture(() => Run(0.3f));
            Assert.Contains("SL_Blind: Bandit's Blinded is spent", output);
            Capture(() => Host.Hit(Host.Bandit, Host.Player));
            Assert.Equal(80f, Host.Player.Health);
            Assert.Equal(99f, sword.CurrentDurability);
        }

        [Fact]
        public void BlocksPlainHitsStatusesAndBuildUpFromABlindDealerAreDropped()
        {
            var output = Capture(() =>
            {
                Add(Host.Bandit, "Blinded");
                Host.Block(Host.Bandit, Host.Player);
                // A direct 30-damage hit from the blind bandit. Health staying at 100 shows the
                // hit was dropped, not merely reduced.
                Host.Player.ReceiveHit(Host.Bandit.CurrentWeapon, 30f, Vector3.zero, Vector3.zero, 0f, 0f, Host.Bandit, 1f);
                // A null return means the status from the blind dealer was refused outright.
                Assert.Null(Host.Player.StatusEffectMngr.AddStatusEffect(Bleeding, Host.Bandit, null));
                // 150 build-up would normally be logged. No "build-up" line and no Bleeding
                // afterwards mean it was dropped.
                Host.Player.StatusEffectMngr.AddStatusEffectBuildUp(Bleeding, 150f, Host.Bandit);
            });

            Assert.DoesNotContain("blocks", output);
            Assert.DoesNotContain("build-up", output);
            Assert.Equal(100f, Host.Player.Health);
            Assert.False(Host.Player.StatusEffectMngr.GetStatusEffectOfName("Bleeding"));
        }

        [Fact]
        public void StatusDamageLoadsFromASaveAndUntargetableVictimsAreNeverMissed()
        {
            Capture(() => Add(Host.Bandit, "Blinded"));
            // A hit whose source is a status effect rather than a weapon still deals its full 15
            // even though the dealer is blind.
            var fromStatus = Host.Player.ReceiveHit(Host.Bandit.StatusEffectMngr.GetStatusEffectOfName("Blinded"), new DamageList(15f),
                Vector3.zero, Vector3.zero, 0f, 0f, Host.Bandit, 0f, false);
            Assert.Equal(15f, fromStatus.TotalDamage);

            // With a non-null data array, as when loading from a save, Bleeding is applied despite
            // the blind dealer.
            Capture(() => Host.Player.StatusEffectMngr.AddStatusEffect(Bleeding, Host.Bandit, new[] { "saved" }));
            Assert.True(Host.Player.StatusEffectMngr.GetStatusEffectOfName("Bleeding"));

            // An untargetable victim is never treated as missed, so the hit lands for the usual
            // 20.
            Host.Player.QuestNonTargetable = true;
            var output = Capture(() => Host.Hit(Host.Bandit, Host.Player));
            Assert.DoesNotContain("missed", output);
            Assert.Equal(80f, Host.Player.Health);
        }

        [Fact]
        public void ConsumeFalseKeepsTheStatus()
        {
            // Consume = false keeps the blindness after a miss, and PlayCue None keeps cue lines
            // out of the run.
            Template("TestLastingBlind", new SL_Blind { Consume = false, PlayCue = BlindCue.None });
            Capture(() =>
            {
                Add(Host.Bandit, "TestLastingBlind");
                Host.Hit(Host.Bandit, Host.Player);
                // A 1 s wait, well past the 0.3 s that spends the default Blinded, followed by a
                // second hit that must still miss.
                Run(1f);
                Host.Hit(Host.Bandit, Host.Player);
            });

            Assert.True(Host.Bandit.StatusEffectMngr.GetStatusEffectOfName("TestLastingBlind"));
            Assert.Equal(100f, Host.Player.Health);
        }

        [Fact]
        public void CuesPlayAtMostEveryHalfSecondPerDealerAndAsPlayCueSays()
        {
            var sounds = new List<GlobalAudioManager.Sounds> { GlobalAudioManager.Sounds.SFX_Miss };
            Template("TestCueBoth", new SL_Blind { Consume = false, CueSounds = sounds, CueVFX = SL_PlayVFX.VFXPrefabs.VFX_Flash });
            Template("TestCueSound", new SL_Blind { Consume = false, CueSounds = sounds, CueVFX = SL_PlayVFX.VFXPrefabs.VFX_Flash, PlayCue = BlindCue.Sound });
            Template("TestCueVisual", new SL_Blind { Consume = false, CueSounds = sounds, CueVFX = SL_PlayVFX.VFXPrefabs.VFX_Flash, PlayCue = BlindCue.Visual });
            Template("TestCueNone", new SL_Blind { Consume = false, CueSounds = sounds, CueVFX = SL_PlayVFX.VFXPrefabs.VFX_Flash, PlayCue = BlindCue.None });

            // Each call starts a fresh world, then hits at 0, 0.3 and 0.6 s. With a half-second
            // limit per dealer, the cues at 0 and 0.6 s play and the one at 0.3 s is held back,
            // giving the count of 2.
            string Misses(string status)
            {
                New();
                return Capture(() =>
                {
                    Add(Host.Bandit, status);
                    Host.Hit(Host.Bandit, Host.Player);
                    Run(0.3f);
                    Host.Hit(Host.Bandit, Host.Player);
                    Run(0.3f);
                    Host.Hit(Host.Bandit, Host.Player);
                });
            }

            var both = Misses("TestCueBoth");
            Assert.Equal(2, Count(both, "sound SFX_Miss plays"));
            Assert.Equal(2, Count(both, "VFX SL_BlindCue plays"));
            var sound = Misses("TestCueSound");
            Assert.Equal(2, Count(sound, "sound SFX_Miss plays"));
            Assert.DoesNotContain("VFX SL_BlindCue", sound);
            var visual = Misses("TestCueVisual");
            Assert.DoesNotContain("SFX_Miss", visual);
            Assert.Equal(2, Count(visual, "VFX SL_BlindCue plays"));
            var none = Misses("TestCueNone");
            Assert.DoesNotContain("SFX_Miss", none);
            Assert.DoesNotContain("SL_BlindCue", none);
        }

        [Fact]
        public void AFaultInACheckLetsTheOriginalRun()
        {
            // A sound cue makes the check reach the audio manager, which the test nulls so the
            // check throws.
            Template("TestFaultyCue", new SL_Blind { Consume = false, PlayCue = BlindCue.Sound, CueSounds = new List<GlobalAudioManager.Sounds> { GlobalAudioManager.Sounds.SFX_Miss } });
            var audio = Global.AudioManager;
            string output;
            try
            {
                Capture(() => Add(Host.Bandit, "TestFaultyCue"));
                Global.AudioManager = null;
                output = Capture(() => Host.Hit(Host.Bandit, Host.Player));
            }
            finally
            {
                // Restored in finally so a failed assertion or throw cannot leave later tests
                // without an audio manager.
                Global.AudioManager = audio;
            }

            // The log shows the prefix threw, and 80 health shows the hit then ran as if the
            // bandit were not blind.
            Assert.Contains("SL_Blind: ReceiveHit prefix threw", output);
            Assert.Equal(80f, Host.Player.Health);
        }
    }
}
