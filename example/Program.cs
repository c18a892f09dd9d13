/*
 * Runs a headless fight: the plugin host, one player and five creatures made through the game's
 * three spawner types, stepped frame by frame until the time runs out, the player dies or every
 * creature is dead. Then it prints each creature's health. When args[0] is present it is parsed as
 * the run length in seconds with invariant culture, and the word verbose anywhere in args turns
 * the plugin's verbose log on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using WiresAI;
using WiresAI.Example;

// The host's part: the loader adds the plugin to a GameObject, the game spawns a player and creatures
// through its spawners, and frames run for the given seconds while the player fights back.
float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 60f;
// The loader object is active, so AddComponent runs the plugin's Awake at once, before any
// creature exists.
GameObject loader = new GameObject("BepInEx_Manager");
WiresAIPlugin plugin = loader.AddComponent<WiresAIPlugin>();
// If the plugin bound this same section and key, Bind returns that entry, so setting Value changes
// the plugin's own setting and fires SettingChanged.
if (Array.IndexOf(args, "verbose") >= 0) plugin.Config.Bind("Debug", "Verbose behaviour log", false, "").Value = true;

GameObject sword = Prefabs.Weapon("sword", 30f, 2.2f, .8f, .8f, .35f), shield = Prefabs.Shield(25f), mead = Prefabs.Drink();
GameObject hero = Prefabs.Player(sword, shield, mead, mead, mead);
// Set on the prefab before Instantiate, so the clone copies the raised health.
hero.GetComponent<Player>().m_health = 1500f;
Player player = UnityEngine.Object.Instantiate(hero, Vector3.zero, Quaternion.identity).GetComponent<Player>();

List<Character> creatures = new List<Character>();
GameObject wolf = Prefabs.Creature("Wolf", Character.Faction.ForestMonsters, 80f, 7f, Prefabs.Weapon("bite", 12f, 1.8f, 1.2f, .7f, .3f), Prefabs.Weapon("claw", 9f, 2.2f, 2f));
SpawnSystem system = new GameObject("SpawnSystem").AddComponent<SpawnSystem>();
SpawnSystem.SpawnData pack = new SpawnSystem.SpawnData { m_prefab = wolf };
// Three wolves at x = -3, 0 and 3, 14 m behind the origin.
for (int i = 0; i < 3; i++) creatures.Add(system.Spawn(pack, new Vector3(-3f + 3f * i, 0f, -14f), false).GetComponent<Character>());
creatures[2].SetLevel(2);
SpawnArea area = new GameObject("SpawnArea").AddComponent<SpawnArea>();
area.transform.position = new Vector3(12f, 0f, 6f);
area.m_prefabs.Add(Prefabs.Creature("Greydwarf", Character.Faction.ForestMonsters, 40f, 5f, Prefabs.Weapon("club", 10f, 1.8f, 2f)));
creatures.Add(area.SpawnOne().GetComponent<Character>());
CreatureSpawner spawner = new GameObject("CreatureSpawner").AddComponent<CreatureSpawner>();
spawner.transform.position = new Vector3(-14f, 0f, 8f);
spawner.m_creaturePrefab = Prefabs.Creature("Troll", Character.Faction.ForestMonsters, 300f, 5f, Prefabs.Weapon("slam", 40f, 3.5f, 3f, 1.6f, .9f));
creatures.Add(spawner.Spawn().GetComponent<Character>());
GameObject stag = Prefabs.Creature("Eikthyr", Character.Faction.ForestMonsters, 500f, 6f, Prefabs.Weapon("antlers", 25f, 3f, 2f, 1.2f, .6f));
// Flagged on the prefab, so the spawned copy is a boss.
stag.GetComponent<Character>().m_boss = true;
creatures.Add(system.Spawn(new SpawnSystem.SpawnData { m_prefab = stag }, new Vector3(0f, 0f, 20f), false).GetComponent<Character>());
// Turns each creature to face the origin, where the player starts; the wolf at (-3, 0, -14) gets a
// yaw of about +12.1°.
foreach (Character c in creatures) c.transform.rotation = Quaternion.Euler(0f, Vector3.SignedAngle(Vector3.forward, -c.transform.position, Vector3.up), 0f);

// 20 frames a second. The player turns to the nearest creature and swings every 1.5 s, dodges every
// 7 s, drinks every 15 s and blocks for the second before each swing.
const float dt = .05f;
// At the default 60 s this is about 1200 frames of 0.05 s.
for (int frame = 1; frame * dt <= seconds && !player.IsDead(); frame++)
{
    float t = frame * dt;
    Character near = null;
    // Nearness is measured from the world origin, not from the player's current place.
    foreach (Character c in creatures) if (!c.IsDead() && (near == null || Vector3.Distance(c.transform.position, Vector3.zero) < Vector3.Distance(near.transform.position, Vector3.zero))) near = c;
    // Every creature is dead, so the run ends early.
    if (near == null) break;
    player.transform.rotation = Quaternion.Euler(0f, Vector3.SignedAngle(Vector3.forward, near.transform.position - player.transform.position, Vector3.up), 0f);
    // Blocks while t mod 1.5 lies above 0.5: at t = 1.45 it blocks, and at t = 1.5, the swing
    // frame, it does not.
    player.m_blocking = t % 1.5f > .5f;
    // Every 30 frames is every 1.5 s; every 140 frames (7 s) it dodges to its right.
    if (frame % 30 == 0) player.StartAttack(near, false);
    if (frame % 140 == 0) player.Dodge(player.transform.right);
    // Every 300 frames (15 s) it drinks the first consumable in the inventory and skips the drink
    // when none is left.
    if (frame % 300 == 0) { List<ItemDrop.ItemData> items = player.GetInventory().GetAllItems(); ItemDrop.ItemData drink = items.Find(x => x.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable); if (drink != null) player.ConsumeItem(player.GetInventory(), drink, false); }
    HostLoop.Frame(dt);
}
// Health is floored at 0 for printing, and numbers are formatted with invariant culture.
foreach (Character c in creatures) Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0}: health {1:0}/{2:0}, {3}", c.name, Mathf.Max(0f, c.GetHealth()), c.GetMaxHealth(), c.IsDead() ? "dead" : "alive"));
// Destroying the loader destroys the plugin component, which runs its OnDestroy.
UnityEngine.Object.Destroy(loader);
