/*
 * Checks that the plugin loads, patches Character.Awake under its Guid and unpatches when
 * destroyed. It also checks which config entries it binds, their defaults, which of them it syncs
 * and how Stat spread is clamped, and what PackLeaderScore returns for known, unknown and
 * switched-off cases.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Xunit;

namespace WiresAI.Tests
{
    public sealed class LoadTests : Host
    {
        [Fact]
        public void LoadsAndPatches()
        {
            // The start-up line is in Log because Host redirects the console before the plugin is
            // added.
            Assert.Contains("[Info   :Wire's AI] Wire's AI 0.3.5 active.", Log);
            Assert.DoesNotContain("FAILED", Log);
            MethodBase awake = typeof(Character).GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.Contains(WiresAIPlugin.Guid, Harmony.GetPatchInfo(awake).Owners);
            UnityEngine.Object.Destroy(Plugin);
            // Destroying the plugin removes every patch owner on Awake.
            Assert.Empty(Harmony.GetPatchInfo(awake).Owners);
        }

        [Fact]
        public void BindsTheNineSettingsAndSyncsSix()
        {
            // A second Bind returns the plugin's own entry, so its value is the plugin's default.
            Assert.True(Setting<bool>("General", "Enabled").Value);
            Assert.True(Setting<bool>("General", "Individual physiology and psychology").Value);
            Assert.True(Setting<bool>("General", "Faction-aware encounters").Value);
            Assert.True(Setting<bool>("General", "Boss escalating aggression").Value);
            Assert.True(Setting<bool>("General", "Lock configuration").Value);
            Assert.True(Setting<bool>("Debug", "Log spawn and encounter").Value);
            // Even with a default of true the value is false, which proves this Bind returned the
            // existing entry.
            Assert.False(Plugin.Config.Bind("Debug", "Verbose behaviour log", true, "").Value);
            Assert.Equal(1f, Setting<float>("Tuning", "Behaviour strength").Value);
            ConfigEntry<float> spread = Setting<float>("Tuning", "Stat spread");
            Assert.Equal(1f, spread.Value);
            object sync = Traverse.Create(typeof(WiresAIPlugin)).Field("Sync").GetValue();
            List<ConfigEntryBase> synced = Field(sync, "m_synced").GetValue<List<ConfigEntryBase>>();
            // The last six synced entries, in this order, must be the four General switches, Stat
            // spread and Behaviour strength; Lock configuration is held as the lock, not synced.
            Assert.Equal(new ConfigEntryBase[] { Setting<bool>("General", "Enabled"), Setting<bool>("General", "Individual physiology and psychology"),
                Setting<bool>("General", "Faction-aware encounters"), Setting<bool>("General", "Boss escalating aggression"), spread, Setting<float>("Tuning", "Behaviour strength") },
                synced.GetRange(synced.Count - 6, 6));
            Assert.Same(Setting<bool>("General", "Lock configuration"), Field(sync, "m_lock").GetValue());
            spread.Value = 5f;
            // 5 is clamped to 2, and the new value is pushed into Individual.SpreadScale.
            Assert.Equal(2f, spread.Value);
            Assert.Equal(2f, Individual.SpreadScale);
        }

        [Fact]
        public void PackLeaderScoreIsNaNForUnknownOrSwitchedOff()
        {
            // The stranger is a prefab that was never instantiated, so the plugin holds no record
            // for it.
            Character wolf = Spawn<Character>(Wolf(), 0f, 0f), stranger = Wolf().GetComponent<Character>();   // a prefab never woke
            Individual p = Of(wolf);
            // The score is Courage + 0.5 × Aggression of the wolf's individual.
            Assert.Equal(p.Courage + .5f * p.Aggression, WiresAIPlugin.PackLeaderScore(wolf), 4);
            Assert.True(float.IsNaN(WiresAIPlugin.PackLeaderScore(stranger)));
            Setting<bool>("General", "Faction-aware encounters").Value = false;
            Assert.True(float.IsNaN(WiresAIPlugin.PackLeaderScore(wolf)));
        }
    }
}
