using System.Collections.Generic;

namespace CustomEffects
{
    /// <summary>
    /// Skills taught by SL_LearnSkillHidden, which are kept out of the skill menu.
    /// </summary>
    public static class HiddenSkills
    {
        /// <summary>
        /// Filled as the effects are applied and never emptied.
        /// </summary>
        private static readonly HashSet<int> IDs = new HashSet<int>();

        public static void Register(int skillID)
        {
            // Add returns false for a duplicate, so each skill is logged only once.
            if (IDs.Add(skillID)) CustomEffectsPlugin.Log.LogMessage("SL_LearnSkillHidden: hiding skill " + skillID + " from the skill menu.");
        }

        /// <summary>
        /// The Count check is an early way out of the common case where nothing has been
        /// registered.
        /// </summary>
        public static bool IsHidden(int skillID) => IDs.Count > 0 && IDs.Contains(skillID);

        /// <summary>
        /// True once any skill has been registered.
        /// </summary>
        public static bool Any => IDs.Count > 0;
    }
}
