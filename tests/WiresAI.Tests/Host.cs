/*
 * Builds the fixture every test class but IndividualTests derives from. Construction resets the
 * ZDO id counter, Unity's random state and the clock, redirects the console into a log buffer, and
 * only then adds the plugin, so its start-up output is captured too. The helpers build prefabs,
 * spawn creatures and packs, advance the game in 0.05 s frames and reach the plugin's private
 * tables and counters through reflection. Dispose destroys every character and helper object, then
 * the loader and with it the plugin, and restores the console writer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using WiresAI.Example;
using Xunit;

// Harmony patches are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WiresAI.Tests
{
    /// <summary>
    /// The host's part for one test: the loader adds the plugin to a GameObject, ZDO ids (and so seeds)
    /// start afresh, the log is captured, and everything is destroyed at the end, patches included.
    /// </summary>
    public abstract class Host : IDisposable
    {
        /// <summary>
        /// The console writer that was current on entry, restored in Dispose.
        /// </summary>
        private readonly TextWriter _out = Console.Out;
        private readonly StringWriter _log = new StringWriter();
        /// <summary>
        /// Objects made by Make, so that Dispose can destroy them.
        /// </summary>
        private readonly List<GameObject> _made = new List<GameObject>();
        protected readonly GameObject Loader = new GameObject("BepInEx_Manager");
        protected readonly WiresAIPlugin Plugin;
        protected string Log => _log.ToString();
        protected Host()
        {
            // Resetting the id counter to 0 makes ZDO ids, and so seeds, start the same in every
            // test.
            Traverse.Create(typeof(ZNetView)).Field("s_nextID").SetValue(0u);
            UnityEngine.Random.InitState(1); Time.time = 0f;
            // Redirected before the plugin is added, so the plugin's first lines land in Log.
            Console.SetOut(_log);
            Plugin = Loader.AddComponent<WiresAIPlugin>();
        }
        public void Dispose()
        {
            // ToArray copies the list first, because destroying a character changes the live list.
            foreach (Character c in Character.GetAllCharacters().ToArray()) UnityEngine.Object.Destroy(c.gameObject);
            foreach (GameObject go in _made) UnityEngine.Object.Destroy(go);
            // Destroying the loader also destroys the plugin; LoadTests shows this removes its
            // patches.
            UnityEngine.Object.Destroy(Loader);
            Console.SetOut(_out);
        }
        // The next creature's ZDO id, and so its seed.
        protected static void NextId(uint id) => Traverse.Create(typeof(ZNetView)).Field("s_nextID").SetValue(id - 1u);
        /// <summary>
        /// Binding an existing section and key returns the plugin's own entry, so the default and
        /// description passed here are ignored.
        /// </summary>
        protected ConfigEntry<T> Setting<T>(string section, string key) => Plugin.Config.Bind(section, key, default(T), "");
        protected void Verbose() => Setting<bool>("Debug", "Verbose behaviour log").Value = true;
        protected static GameObject Wolf() => Prefabs.Creature("Wolf", Character.Faction.ForestMonsters, 80f, 7f, Prefabs.Weapon("bite", 12f, 1.8f, 1.2f, .7f, .3f), Prefabs.Weapon("claw", 9f, 2.2f, 2f));
        protected static T Spawn<T>(GameObject prefab, float x, float z, float yaw = 0f) where T : Component
            => UnityEngine.Object.Instantiate(prefab, new Vector3(x, 0f, z), Quaternion.Euler(0f, yaw, 0f)).GetComponent<T>();
        protected static Player Hero(float x = 0f, float z = 0f, float health = 1000f)
        {
            GameObject prefab = Prefabs.Player(Prefabs.Weapon("sword", 30f, 2.2f, .8f, .8f, .35f), Prefabs.Shield(25f));
            prefab.GetComponent<Player>().m_health = health;
            return Spawn<Player>(prefab, x, z);
        }
        // One roll of a spawn system, in one frame: a pack in a row at z, with the given ZDO ids if any.
        protected Character[] Pack(GameObject prefab, int count, float z = -8f, params uint[] ids)
        {
            SpawnSystem system = Make<SpawnSystem>(); SpawnSystem.SpawnData data = new SpawnSystem.SpawnData { m_prefab = prefab };
            Character[] pack = new Character[count];
            // Wolves stand 2 m apart along x from -2 (three wolves at -2, 0 and 2); wolves beyond
            // the given ids get automatic ones.
            for (int i = 0; i < count; i++) { if (i < ids.Length) NextId(ids[i]); pack[i] = system.Spawn(data, new Vector3(-2f + 2f * i, 0f, z), false).GetComponent<Character>(); }
            return pack;
        }
        protected T Make<T>(float x = 0f, float z = 0f) where T : Component, new()
        {
            GameObject go = new GameObject(typeof(T).Name); go.transform.position = new Vector3(x, 0f, z); _made.Add(go);
            return go.AddComponent<T>();
        }
        protected void Wall(Vector3 center, Vector3 size) => Make<Collider>().bounds = new Bounds(center, size);
        protected static void Run(float seconds, Action eachFrame = null)
        { for (int i = 0; i < Mathf.RoundToInt(seconds / .05f); i++) { HostLoop.Frame(.05f); eachFrame?.Invoke(); } }
        protected static void Hit(Character c, Character by, float damage)
        {
            HitData hit = new HitData { m_damage = new HitData.DamageTypes { m_damage = damage } }; hit.SetAttacker(by);
            c.Damage(hit);
        }
        // The plugin's own tables and counters.
        protected static object Lookup(string table, object key)
        {
            object t = AccessTools.Field(typeof(WiresAIPlugin), table).GetValue(null); object[] a = { key, null };
            // TryGetValue is called by reflection; its out value comes back in a[1], and null is
            // returned when the key is absent.
            return (bool)t.GetType().GetMethod("TryGetValue").Invoke(t, a) ? a[1] : null;
        }
        protected static Traverse Brain(Component c) => Traverse.Create(Lookup("Brains", c.GetComponent<MonsterAI>()));
        private protected static Individual Of(Component c) => Traverse.Create(Lookup("Phys", c.GetComponent<Character>())).Field<Individual>("Individual").Value;
        protected static int Counter(string name) => Traverse.Create(typeof(WiresAIPlugin)).Field<int>(name).Value;
        protected static Traverse Field(object o, string name) => Traverse.Create(o).Field(name);
        protected static Vector3 MoveDir(Component c) => Field(c.GetComponent<Character>(), "m_moveDir").GetValue<Vector3>();
    }
}
