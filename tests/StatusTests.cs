/*
 * Covers four effect types through the sample statuses Command, Willpower, Marked, Cleanse and
 * Insight, adding them with World.Add and reading log lines, statuses and skill knowledge. The
 * UseSkill tests set busy flags on the caster to check the waiting and the MaxWait cut-off. The
 * RemoveStatusParentOwner tests call Affect directly to reach the case with no affected character.
 * The LearnSkillHidden tests read the knowledge's private UID lists through Harmony. The last test
 * reads the loaded templates back.
 */
using System.Collections.Generic;
using HarmonyLib;
using SideLoader;
using Xunit;
using static CustomEffects.Tests.World;
using Host = Example.Host;

namespace CustomEffects.Tests
{
    /// <summary>SL_UseSkill, SL_RemoveStatusParentOwner, SL_LearnSkillHidden and templates read back.</summary>
    public class StatusTests
    {
        public StatusTests() => World.New();

        [Fact]
        public void UseSkill_OwnerCastsOnceFree()
        {
            // While the bandit is casting, the skill waits. Clearing the flag lets it cast within
            // the next 0.5 s, and exactly once.
            Host.Bandit.IsCasting = true;
            var busy = Capture(() =>
            {
                Add(Host.Player, "Command", Host.Bandit);
                Run(1f);
            });
            Host.Bandit.IsCasting = false;
            var free = Capture(() => Run(0.5f));

            Assert.DoesNotContain("casts", busy);
            Assert.Equal(1, Count(free, "Bandit casts Spark Step"));
        }

        [Fact]
        public void UseSkill_GivesUpAfterMaxWait()
        {
            Host.Bandit.IsHandlingWeapon = true;
            var output = Capture(() =>
            {
                Add(Host.Player, "Command", Host.Bandit);
                // 3.5 s passes the 3 s MaxWait, so freeing the bandit afterwards comes too late
                // and nothing is cast.
                Run(3.5f);
                Host.Bandit.IsHandlingWeapon = false;
                Run(0.5f);
            });

            Assert.Contains("SL_UseSkill: Bandit never became free within 3s", output);
            Assert.DoesNotContain("casts", output);
        }

        [Fact]
        public void UseSkill_OnlyKnownSkillsAndOnlyWhereTheCasterIsControlled()
        {
            var output = Capture(() =>
            {
                // Two ways to cast nothing. The bandit's status names a skill it does not know.
                // The Ally does know the active skill, but this client does not control the Ally.
                Host.Ally.Inventory.TryUnlockSkill((Skill)ResourcesPrefabManager.Instance.GetItemPrefab(GameContent.ActiveSkillID));
                Add(Host.Bandit, "Willpower");
                Add(Host.Player, "Command", Host.Ally);
                Run(0.5f);
            });

            Assert.Contains("SL_UseSkill: Bandit does not know skill 8100020 - nothing cast.", output);
            Assert.DoesNotContain("casts", output);
        }

        [Fact]
        public void RemoveStatusParentOwner_OwnerLosesTheStatusAndTheAffectedKeepsItsOwn()
        {
            Capture(() =>
            {
                Add(Host.Bandit, "Marked");
                Add(Host.Player, "Marked");
                // Both carry Marked. Cleanse goes on the player with the bandit as dealer, so only
                // the bandit, as owner, loses its Marked.
                Add(Host.Player, "Cleanse", Host.Bandit);
                Run(0.1f);
            });

            Assert.False(Host.Bandit.StatusEffectMngr.GetStatusEffectOfName("Marked"));
            Assert.True(Host.Player.StatusEffectMngr.GetStatusEffectOfName("Marked"));
        }

        [Fact]
        public void RemoveStatusParentOwner_WithNoAffectedCharacterActsOnlyWhenNotRequired()
        {
            Capture(() => Add(Host.Bandit, "Marked"));
            var cleanse = Capture(() => Add(Host.Player, "Cleanse", Host.Bandit));
            var effect = Host.Player.StatusEffectMngr.GetStatusEffectOfName("Cleanse").GetComponentInChildren<RemoveStatusParentOwner>();
            // Marked is added again because the Cleanse above already removed the bandit's.
            Capture(() => Add(Host.Bandit, "Marked"));

            // With OnlyIfHasAffectedChar as loaded, a null target leaves Marked alone. Turning the
            // flag off lets the same call remove it.
            Capture(() => effect.Affect(null));
            Assert.True(Host.Bandit.StatusEffectMngr.GetStatusEffectOfName("Marked"));

            effect.OnlyIfHasAffectedChar = false;
            Capture(() => effect.Affect(null));
            Assert.False(Host.Bandit.StatusEffectMngr.GetStatusEffectOfName("Marked"));
        }

        /// <summary>
        /// Gathers the three private UID lists by reflection. A hidden skill is known but appears
        /// in none of them.
        /// </summary>
        private static List<string> Listed(CharacterSkillKnowledge knowledge)
        {
            var all = new List<string>();
            foreach (var field in new[] { "m_activeSkillUIDs", "m_passiveSkillUIDs", "m_cosmeticSkillUIDs" })
                all.AddRange(AccessTools.FieldRefAccess<CharacterSkillKnowledge, List<string>>(field)(knowledge));
            return all;
        }

        [Fact]
        public void LearnSkillHidden_LearnedButInNoListAndWithNoNotification()
        {
            var knowledge = Host.Player.Inventory.SkillKnowledge;
            var output = Capture(() => Add(Host.Player, "Insight"));

            // Finding the passive skill proves it was learned, even though no list holds its UID.
            var skill = knowledge.GetItemFromItemID(GameContent.PassiveSkillID);
            Assert.True(skill);
            Assert.DoesNotContain(skill.UID, Listed(knowledge));
            Assert.DoesNotContain("learned", output);
            Assert.Contains("SL_LearnSkillHidden: taught Iron Will (8100020) to Player", output);
        }

        [Fact]
        public void LearnSkillHidden_OtherSkillsStayListedAndOtherClientsLearnNothing()
        {
            var output = Capture(() =>
            {
                // An ordinary unlock must still announce and list its skill. Insight on the Ally,
                // which this client does not control, teaches the Ally nothing.
                Host.Player.Inventory.TryUnlockSkill((Skill)ResourcesPrefabManager.Instance.GetItemPrefab(GameContent.ActiveSkillID));
                Add(Host.Ally, "Insight");
            });

            Assert.Contains("Player learned Spark Step!", output);
            Assert.Contains(Host.Player.Inventory.SkillKnowledge.GetItemFromItemID(GameContent.ActiveSkillID).UID,
                Listed(Host.Player.Inventory.SkillKnowledge));
            Assert.False(Host.Ally.Inventory.SkillKnowledge.GetItemFromItemID(GameContent.PassiveSkillID));
        }

        [Fact]
        public void LearnSkillHidden_AnUnknownSkillIsNeitherTaughtNorHidden()
        {
            // An unknown ID is rejected when the template is registered, and 999 is never added to
            // the hidden set.
            var output = Capture(() => Template("TestUnknownLesson", new SL_LearnSkillHidden { SkillID = 999 }));

            Assert.Contains("SL_LearnSkillHidden: no skill found with ID 999 - nothing will be taught.", output);
            Assert.False(HiddenSkills.IsHidden(999));
        }

        [Fact]
        public void TemplatesReadBack_GiveTheLoadedSettings()
        {
            // Effects[0].Effects[0] is the first effect in the first effect transform.
            var command = (SL_UseSkill)SL_StatusEffect.FromPrefab(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Command")).Effects[0].Effects[0];
            Assert.Equal((8100010, SkillTarget.Owner, 3f), (command.SkillID, command.Target, command.MaxWait));

            var cleanse = (SL_RemoveStatusParentOwner)SL_StatusEffect.FromPrefab(ResourcesPrefabManager.Instance.GetStatusEffectPrefab("Cleanse")).Effects[0].Effects[0];
            Assert.Equal(("Marked", true), (cleanse.StatusIdentifier, cleanse.Requires_AffectedChar));

            var xml = Host.Template("Insight");
            Assert.Contains("<SL_Effect xsi:type=\"SL_LearnSkillHidden\">", xml);
            Assert.Contains("<SkillID>8100020</SkillID>", xml);
        }
    }
}
