/*
 * Tests the visual and sound effects by adding the sample statuses Aura, ShieldGlow, Pulse, Hum
 * and Omen, or test templates, then stepping simulated time and checking spawned objects, particle
 * state and console lines. NewRoot snapshots the engine's root objects before an action and
 * returns the single new one, which is how a VFX left in the world, rather than under the
 * character, is found. Run times sit just either side of a lifetime or stop time, so one step
 * shows the effect alive and the next shows it gone.
 */
using System.Linq;
using SideLoader;
using UnityEngine;
using Xunit;
using static CustomEffects.Tests.World;
using Host = Example.Host;

namespace CustomEffects.Tests
{
    /// <summary>SL_PlayVFXOnChar, SL_PlayVFXOnWeapon, SL_PlayVFXPulsed, SL_PlayTimedSound, SL_ReliableVisuals.</summary>
    public class VisualTests
    {
        public VisualTests() => World.New();

        /// <summary>
        /// Single throws unless exactly one root was created, so the action must spawn one detached
        /// object and nothing else.
        /// </summary>
        private static GameObject NewRoot(System.Action action)
        {
            var before = Engine.Roots.ToList();
            Capture(action);
            return Engine.Roots.Single(r => !before.Contains(r));
        }

        [Fact]
        public void PlayVFXOnChar_PlacedWithOffsetLeftInTheWorldThenDestroyed()
        {
            var vfx = NewRoot(() => Add(Host.Player, "Aura"));

            Assert.Equal(new Vector3(0f, 2f, 0f), vfx.transform.position);
            Assert.True(vfx.GetComponentInChildren<ParticleSystem>().isPlaying);
            // The effect still exists at 1.9 s and is destroyed by 2.1 s, so its lifetime ends
            // between the two.
            Capture(() => Run(1.9f));
            Assert.True(vfx);
            Capture(() => Run(0.2f));
            Assert.False(vfx);
        }

        [Fact]
        public void PlayVFXOnChar_DetachModes()
        {
            Capture(() =>
            {
                // Detach Character parents the effect to the character and ends it after
                // DetachLifetime 1 s. TestNoDetach keeps the default detach mode and adds an x
                // offset of 1.
                Template("TestOnCharacter", new SL_PlayVFXOnChar { VFXPrefab = SL_PlayVFX.VFXPrefabs.VFX_Sparks, Detach = PlayVFXOnChar.e_DetachMode.Character, DetachLifetime = 1f });
                Template("TestNoDetach", new SL_PlayVFXOnChar { VFXPrefab = SL_PlayVFX.VFXPrefabs.VFX_Sparks, Offset = new Vector3(1f, 0f, 0f) });
            });
            Capture(() =>
            {
                var onCharacter = Add(Host.Ally, "TestOnCharacter");
                var kept = Add(Host.Bandit, "TestNoDetach");
                Run(0.1f);
                var vfx = Host.Ally.GetComponentsInChildren<VFXSystem>().Single();
                Assert.Equal(Host.Ally.transform, vfx.transform.parent);
                var keptVfx = kept.GetComponentInChildren<VFXSystem>();
                // (1, 0, 4) is the bandit's (0, 0, 4) plus the x offset of 1.
                Assert.Equal(new Vector3(1f, 0f, 4f), keptVfx.transform.position);
                // At 1.1 s in all, the detached effect has passed its 1 s lifetime, while the
                // effect that was not detached remains.
                Run(1f);
                Assert.False(vfx);
                Assert.True(keptVfx);
            });
        }

        [Fact]
        public void PlayVFXOnWeapon_EmittersSetToTheOffHandFollowTheShield()
        {
            Capture(() =>
            {
                // Equipping the shield first gives the emitter an off-hand weapon to follow.
                Host.Player.Equip((Weapon)Host.Player.GiveItem(GameContent.ShieldID));
                Add(Host.Player, "ShieldGlow");
                Run(0.1f);
            });

            var emitter = Host.Player.GetComponentInChildren<VFXParticlesOnWeapon>();
            Assert.Equal(Weapon.WeaponSlot.OffHand, emitter.Slot);
            Assert.True(emitter.CheckSkinnedMeshRenderer);
        }

        [Fact]
        public void PlayVFXPulsed_StopsAtSortedPulsesSkipsOneInsideTheLastAndStopsForGood()
        {
            ParticleSystem particles = null;
            var playing = new System.Collections.Generic.List<bool>();
            Capture(() =>
            {
                particles = Add(Host.Player, "Pulse").GetComponentInChildren<ParticleSystem>();
                // Pulses at 0.5 and 1.5 for 0.3 s (0.6 falls inside the first), stop for good at 2.5.
                foreach (var t in new[] { 0.4f, 0.25f, 0.55f, 0.5f, 0.5f, 0.7f })
                {
                    // Cumulative times are 0.4, 0.65, 1.2, 1.7, 2.2 and 2.9 s. The particles play
                    // before 0.5, stop in 0.5–0.8, play at 1.2, stop in 1.5–1.8, play at 2.2, then
                    // stay stopped after 2.5.
                    Run(t);
                    playing.Add(particles.isPlaying);
                }
            });

            Assert.Equal(new[] { true, false, true, false, true, false }, playing);
        }

        [Fact]
        public void PlayVFXPulsed_AReactivationReplacesTheEarlierSchedule()
        {
            Capture(() =>
            {
                var status = Add(Host.Player, "Pulse");
                var particles = status.GetComponentInChildren<ParticleSystem>();
                Run(1.2f);
                // Reactivating at 1.2 s sets the new pulse at 1.7 s.
                status.GetComponentInChildren<PlayVFXPulsed>().Affect(Host.Player);
                // The earlier schedule would stop the particles at 1.5, before the new pulse at 1.7.
                Run(0.45f);
                Assert.True(particles.isPlaying);
                // At 1.65 s the particles still play. At 1.85 s the pulse that began at 1.7 s has
                // stopped them.
                Run(0.2f);
                Assert.False(particles.isPlaying);
            });
        }

        [Fact]
        public void PlayTimedSound_FollowsAndIsCutAfterStopAfter()
        {
            var start = Capture(() => Add(Host.Player, "Hum"));
            // 1.4 s is short of the stop and 1.6 s is past it, so the cut falls between, with its
            // 0.15 s fade.
            var before = Capture(() => Run(1.4f));
            var after = Capture(() => Run(0.2f));

            Assert.Contains("sound SFX_Hum plays following Player/Hum/Effects", start);
            Assert.DoesNotContain("stops", before);
            Assert.Contains("sound SFX_Hum stops (fade 0.15s)", after);
        }

        [Fact]
        public void PlayTimedSound_AStopAfterOfZeroNeverCuts()
        {
            // Registering StopAfter 0 logs a warning, and a 6 s run never logs a stop.
            var warning = Capture(() => Template("TestEndless", new SL_PlayTimedSound { Sounds = new[] { GlobalAudioManager.Sounds.SFX_Hum }, StopAfter = 0f }));
            var output = Capture(() =>
            {
                Add(Host.Player, "TestEndless");
                Run(6f);
            });

            Assert.Contains("StopAfter is zero", warning);
            Assert.Contains("sound SFX_Hum plays", output);
            Assert.DoesNotContain("stops", output);
        }

        [Fact]
        public void ReliableVisuals_PlayOnArrivalForAnotherClientsCharacterAndDropTheActivationOnce()
        {
            StatusEffect omen = null;
            var output = Capture(() =>
            {
                // Omen on the Ally, a character this client does not control, replays its visuals
                // here and suppresses one duplicate activation message.
                omen = Add(Host.Ally, "Omen");
                Run(0.5f);
            });

            Assert.Contains("SL_ReliableVisuals: played 2 visual effects for Ally", output);
            Assert.Equal(1, Count(output, "SL_ReliableVisuals: suppressed a duplicate activation message for " + omen.UID));
            // Exactly one sparks line and one chime show the replay did not double up with the
            // normal activation.
            Assert.Equal(1, Count(output, "VFX VFX_Sparks"));
            Assert.Equal(1, Count(output, "sound SFX_Chime plays"));

            // A second delivery is not suppressed, because the drop happens only once per status.
            var again = Capture(() => Host.Ally.StatusEffectMngr.OnReceiveActivatedStatusEffects(omen.UID));
            Assert.DoesNotContain("suppressed", again);
            Assert.Contains("sound SFX_Chime plays", again);
        }

        [Fact]
        public void ReliableVisuals_NothingReplayedWhereTheCharacterIsControlled()
        {
            var output = Capture(() =>
            {
                // Player and bandit are both controlled here, so each plays its chime normally,
                // two in all, and nothing is replayed.
                Add(Host.Player, "Omen");
                Add(Host.Bandit, "Omen");
                Run(0.5f);
            });

            Assert.DoesNotContain("SL_ReliableVisuals: played", output);
            Assert.Equal(2, Count(output, "sound SFX_Chime plays"));
        }

        [Fact]
        public void ReliableVisuals_BlastsOnlyWhenIncluded()
        {
            Capture(() =>
            {
                // A ShootBlast sits beside each ReliableVisuals, so both templates carry the same
                // blast and only IncludeBlasts decides whether it fires.
                Template("TestBlastsIn", new SL_ReliableVisuals { IncludeBlasts = true }).GetComponentInChildren<ReliableVisuals>(true).gameObject.AddComponent<ShootBlast>();
                Template("TestBlastsOut", new SL_ReliableVisuals()).GetComponentInChildren<ReliableVisuals>(true).gameObject.AddComponent<ShootBlast>();
            });
            var included = Capture(() => { Add(Host.Ally, "TestBlastsIn"); Run(0.1f); });
            var left = Capture(() => { Add(Host.Ally, "TestBlastsOut"); Run(0.1f); });

            Assert.Contains("blast shot from Ally", included);
            Assert.DoesNotContain("blast shot", left);
        }
    }
}
