using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using WiresAI;
using Xunit;

// Harmony patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WiresAI.Tests
{
    /// <summary>
    /// The host's part for one test: the loader adds the plugin to a GameObject, the log is captured,
    /// and everything is destroyed at the end, which also takes the patches off.
    /// </summary>
    public abstract class Host : IDisposable
    {
        private readonly TextWriter _out = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        protected readonly GameObject Loader;
        protected WiresAIPlugin Plugin => Loader.GetComponent<WiresAIPlugin>();
        protected string Log => _log.ToString();
        protected Host(bool load = true)
        {
            UnityEngine.Random.InitState(1); UnityEngine.Time.time = 0f;
            Console.SetOut(_log);
            Loader = new GameObject("BepInEx_Manager");
            if (load) Loader.AddComponent<WiresAIPlugin>();
        }
        public void Dispose()
        {
            foreach (Character c in Character.GetAllCharacters().ToArray()) UnityEngine.Object.Destroy(c.gameObject);
            UnityEngine.Object.Destroy(Loader);
            Console.SetOut(_out);
        }
    }

    public sealed class LoadTests : Host
    {
        [Fact]
        public void LoadsAndPatches()
        {
            Assert.Contains("[Info   :Wire's AI] Wire's AI 0.3.5 active.", Log);
            Assert.DoesNotContain("FAILED", Log);
            MethodBase awake = typeof(Character).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Contains(WiresAIPlugin.Guid, HarmonyLib.Harmony.GetPatchInfo(awake).Owners);
            UnityEngine.Object.Destroy(Plugin);
            Assert.Empty(HarmonyLib.Harmony.GetPatchInfo(awake).Owners);
        }
    }
}
