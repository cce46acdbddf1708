/*
 * Checks against the line the plug-in printed once at start-up and against Harmony's patch table:
 * every class in the plug-in assembly marked with HarmonyPatch must have its own patch method
 * applied under the plug-in's GUID.
 */
using System.Linq;
using HarmonyLib;
using Xunit;

namespace CustomEffects.Tests
{
    public class StartTests
    {
        public StartTests() => World.New();

        [Fact]
        public void EachPatchClassIsAppliedByThePluginAndTheLoadedLineIsLogged()
        {
            Assert.Contains("[Message:Custom Effects] Custom Effects 1.4.0 loaded. Effects: SL_UseSkill,", World.StartOutput);

            var patchClasses = typeof(CustomEffectsPlugin).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
            // Adding or removing a patch class means changing this count.
            Assert.Equal(14, patchClasses.Count);
            foreach (var patchClass in patchClasses)
            {
                // Merges every HarmonyPatch attribute on the class into one target, so a type,
                // name and argument types declared separately resolve to a single method.
                var target = HarmonyMethodExtensions.GetFromType(patchClass).Aggregate(new HarmonyMethod(), (a, b) => a.Merge(b));
                var method = AccessTools.Method(target.declaringType, target.methodName, target.argumentTypes);
                var info = Harmony.GetPatchInfo(method);
                Assert.True(info.Prefixes.Concat(info.Postfixes)
                    .Any(p => p.owner == CustomEffectsPlugin.GUID && p.PatchMethod.DeclaringType == patchClass), patchClass.Name);
            }
        }
    }
}
