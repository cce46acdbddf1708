using System;
using System.IO;
using System.Linq;
using Example;
using SideLoader;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CustomEffects.Tests
{
    /// <summary>
    /// The plug-in started once, as the example starts it, with the sample templates; each test
    /// builds a fresh world of Player, Ally and Bandit.
    /// </summary>
    internal static class World
    {
        /// <summary>What the start printed.</summary>
        internal static readonly string StartOutput;

        static World()
        {
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "example", "templates"))) dir = Path.GetDirectoryName(dir);
            StartOutput = Capture(() => Host.Start(Path.Combine(dir, "example", "templates")));
        }

        internal static void New()
        {
            PhotonNetwork.isMasterClient = true;
            Capture(Host.BuildWorld);
        }

        internal static void Run(float seconds) => Engine.Run(seconds, Host.FrameTime);

        /// <summary>A status prefab made from a template with one effect transform, as SideLoader makes it.</summary>
        internal static StatusEffect Template(string id, params SL_Effect[] effects) => new SL_StatusEffect
        {
            NewStatusID = id,
            Effects = { new SL_EffectTransform { TransformName = "Effects", Effects = effects.ToList() } },
        }.Apply();

        internal static StatusEffect Add(Character c, string status, Character dealer = null) =>
            c.StatusEffectMngr.AddStatusEffect(ResourcesPrefabManager.Instance.GetStatusEffectPrefab(status), dealer, null);

        /// <summary>What the action printed to the console.</summary>
        internal static string Capture(Action action)
        {
            var before = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(before);
            }
            return writer.ToString();
        }

        internal static int Count(string text, string part)
        {
            var n = 0;
            for (var i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + 1, StringComparison.Ordinal)) n++;
            return n;
        }
    }
}
