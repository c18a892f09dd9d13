/*
 * Checks what happens when a creature spawns. The seed is taken from the ZDO id and stored in the
 * ZDO, and it rebuilds the same Individual, whose factors scale run speed, turn speed, size,
 * health and view range. Bosses and named creatures keep vanilla bodies, mistiles and players get
 * no record, and the settings switch parts off. Level changes are recomputed from the spawn-time
 * values, and spawners write a shared group id into each creature's ZDO.
 */
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WiresAI.Tests
{
    public sealed class SpawnTests : Host
    {
        private static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// The group id stored in the ZDO; 0 means the creature was never tagged.
        /// </summary>
        private static long Group(Component c) => Zdo(c).GetLong("wev_group_v1");
        private static long Group(GameObject go) => Group(go.transform);

        [Fact]
        public void SpawnGivesTheSeededIndividual()
        {
            GameObject prefab = Wolf();
            Character wolf = Spawn<Character>(prefab, 0f, 0f);
            // The seed is stored as an int and read back as uint with unchecked, so large seeds
            // survive the sign bit.
            uint seed = unchecked((uint)Zdo(wolf).GetInt("wev_seed_v1"));
            Assert.NotEqual(0u, seed);
            Assert.Contains(" id=" + Zdo(wolf).m_uid + " prefab=Wolf stars=0 seed=" + seed + " body hp=", Log);
            // The seed comes from the ZDO id alone, and the same seed gives the same individual.
            Assert.Equal(seed, (uint)AccessTools.Method(typeof(WiresAIPlugin), "SeedFromZdo").Invoke(null, new object[] { new ZDO(Zdo(wolf).m_uid) }));
            Individual p = new Individual(seed, "Wolf", 0, false, false);
            Assert.Equal(p.Summary(), Of(wolf).Summary());
            // The wolf's base values (run 7, turn 300, health 80, view 30) are each scaled by
            // their factor.
            Assert.Equal(7f * p.Axis[3], wolf.m_runSpeed, 4);
            Assert.Equal(300f * p.Axis[4], wolf.m_turnSpeed, 3);
            Assert.Equal(p.Size, wolf.transform.localScale.y, 4);
            Assert.Equal(80f * p.Axis[0], wolf.GetMaxHealth(), 3);
            // Health is scaled together with max health, so the wolf still starts full.
            Assert.Equal(1f, wolf.GetHealthPercentage(), 4);
            Assert.Equal(30f * p.Sight, wolf.GetComponent<MonsterAI>().m_viewRange, 3);
        }

        [Fact]
        public void BossesNamedMistilesAndPlayersKeepTheirBodies()
        {
            GameObject boss = Wolf(), named = Wolf(), mistile = Wolf();
            boss.name = "Eikthyr"; boss.GetComponent<Character>().m_boss = true; named.name = "Brenna_Hildir"; mistile.name = "Dvergr_mistile";
            Character[] kept = { Spawn<Character>(boss, 0f, 0f), Spawn<Character>(named, 3f, 0f) };
            Assert.Contains("prefab=Eikthyr stars=0 BOSS: ", Log);
            Assert.Contains("prefab=Brenna_Hildir stars=0 fixed mind (named), vanilla body: ", Log);
            // Kept bodies match the prefab exactly: run 7, health 80 and scale 1.
            Assert.All(kept, c => Assert.True(Of(c).Fixed && c.m_runSpeed == 7f && c.GetMaxHealth() == 80f && c.transform.localScale.x == 1f));
            // A mistile name gets no record and no log line, and a player gets no record either.
            Assert.Null(Lookup("Phys", Spawn<Character>(mistile, 6f, 0f)));
            Assert.Null(Lookup("Phys", Hero(9f)));
            Assert.DoesNotContain("mistile", Log);
        }

        [Fact]
        public void SettingsSwitchPartsOff()
        {
            Setting<float>("Tuning", "Stat spread").Value = 0f;
            Character flat = Spawn<Character>(Wolf(), 0f, 0f);
            // Spread 0 leaves the body at prefab values, but a mind is still rolled.
            Assert.True(flat.m_runSpeed == 7f && flat.GetMaxHealth() == 80f && Of(flat).Aggression != 0f);
            Setting<bool>("General", "Individual physiology and psychology").Value = false;
            Assert.Null(Of(Spawn<Character>(Wolf(), 3f, 0f)));
            Assert.Contains("prefab=Wolf stars=0 individual traits=OFF", Log);
            Setting<bool>("Debug", "Log spawn and encounter").Value = false;
            // Counting log lines before and after the spawn shows that it logs nothing once spawn
            // logging is off.
            int lines = Log.Split('\n').Length;
            Spawn<Character>(Wolf(), 6f, 0f);
            Assert.Equal(lines, Log.Split('\n').Length);
            Setting<bool>("General", "Enabled").Value = false;
            Assert.Null(Lookup("Phys", Spawn<Character>(Wolf(), 9f, 0f)));
        }

        [Fact]
        public void LevelChangeRecomputesFromTheSpawnTimeOriginals()
        {
            Character wolf = Spawn<Character>(Wolf(), 0f, 0f);
            wolf.SetHealth(.5f * wolf.GetMaxHealth());
            // Level 3 then level 2 leaves one star, and the result must equal a fresh roll at one
            // star, not one built on top of level 3.
            wolf.SetLevel(3); wolf.SetLevel(2);
            Individual p = Of(wolf);
            Assert.Equal(1, p.Stars);
            Assert.Equal(new Individual(p.Seed, "Wolf", 1, false, false).Summary(), p.Summary());
            Assert.Equal(7f * p.Axis[3], wolf.m_runSpeed, 4);
            Assert.Equal(2f * p.Axis[3], wolf.m_walkSpeed, 4);
            Assert.Equal(p.Size, wolf.transform.localScale.z, 4);
            // At level 2 the base health 80 is doubled before the individual factor is applied.
            Assert.Equal(80f * 2f * p.Axis[0], wolf.GetMaxHealth(), 3);
            // The health percentage is kept at 0.5 through both level changes.
            Assert.Equal(.5f, wolf.GetHealthPercentage(), 3);
            Assert.Contains("[WAI level] id=" + Zdo(wolf).m_uid + " stars=2 seed=" + p.Seed, Log);
            Assert.Contains("[WAI level] id=" + Zdo(wolf).m_uid + " stars=1 seed=" + p.Seed, Log);
        }

        [Fact]
        public void SpawnersTagOneGroupPerRollAreaAndCell()
        {
            SpawnSystem system = Make<SpawnSystem>();
            SpawnSystem.SpawnData data = new SpawnSystem.SpawnData { m_prefab = Wolf() };
            Character[] pack = { Spawn(system, data, 0f), Spawn(system, data, 2f), Spawn(system, data, 4f) };
            // Spawns within one frame share a group, and the spawn after the frame starts a new
            // one.
            HostLoop.Frame(.05f);
            Character later = Spawn(system, data, 0f);
            Assert.NotEqual(0L, Group(pack[0]));
            Assert.All(pack, c => Assert.Equal(Group(pack[0]), Group(c)));
            Assert.NotEqual(Group(pack[0]), Group(later));
            // Spawners at x 90 and 100 fall in one cell and share a group, while the spawner at
            // 110 gets another.
            CreatureSpawner a = Make<CreatureSpawner>(90f), b = Make<CreatureSpawner>(100f), c = Make<CreatureSpawner>(110f);
            a.m_creaturePrefab = b.m_creaturePrefab = c.m_creaturePrefab = Wolf();
            long cell = Group(a.Spawn());
            Assert.Equal(cell, Group(b.Spawn()));
            Assert.NotEqual(cell, Group(c.Spawn()));
            SpawnArea area = Make<SpawnArea>(-50f);
            area.m_prefabs.Add(Wolf());
            long areaGroup = Group(area.SpawnOne());
            Assert.NotEqual(0L, areaGroup);
            // A spawn area gives every spawn the same non-zero group.
            Assert.Equal(areaGroup, Group(area.SpawnOne()));
            // A creature made by plain Instantiate, outside any spawner, is never tagged.
            Assert.Equal(0L, Group(Spawn<Character>(Wolf(), 0f, 30f)));
        }
        private static Character Spawn(SpawnSystem system, SpawnSystem.SpawnData data, float x) => system.Spawn(data, new Vector3(x, 0f, 0f), false).GetComponent<Character>();
    }
}
