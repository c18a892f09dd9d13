/*
 * Builds inactive prefabs for the example fight: weapons, a shield, a drink, creatures and a
 * player, each with the item data and components that the AI reads. Weapon stores one
 * AnimationClip per item prefab in a shared map. Body later looks up a clip for every item that a
 * body carries, so each item given to Creature or Player must come from Weapon, Shield or Drink,
 * or the lookup throws KeyNotFoundException. Creature adds a Humanoid driven by MonsterAI, and
 * Player adds a Player with no AI.
 */
using System.Collections.Generic;
using UnityEngine;

namespace WiresAI.Example
{
    /// <summary>
    /// The game's part of the host: inactive prefabs of items, creatures and a player, built as the game's
    /// own prefabs are, for the spawners to instantiate.
    /// </summary>
    public static class Prefabs
    {
        /// <summary>
        /// Keyed by prefab identity and never cleared, so every item prefab built here stays
        /// referenced for the whole run.
        /// </summary>
        private static readonly Dictionary<GameObject, AnimationClip> Clips = new Dictionary<GameObject, AnimationClip>();
        // A melee weapon whose swing lasts length seconds and hits at hit seconds, at the Animator's speed.
        public static GameObject Weapon(string name, float damage, float range, float interval, float length = 1f, float hit = .5f, float rangeMin = 0f)
        {
            // Deactivated before any component is added, so no Awake runs until an instance is
            // made.
            GameObject go = new GameObject(name); go.SetActive(false);
            ItemDrop.ItemData.SharedData d = go.AddComponent<ItemDrop>().m_itemData.m_shared;
            d.m_name = name; d.m_aiAttackRange = range; d.m_aiAttackRangeMin = rangeMin; d.m_aiAttackInterval = interval; d.m_aiAttackMaxAngle = 20f;
            d.m_damages.m_slash = damage; d.m_blockPower = damage;
            d.m_attack = new Attack { m_attackAnimation = name, m_attackRange = range };
            // The clip's one event calls OnAttackTrigger hit seconds into the swing; the example's
            // sword (length .8, hit .35) strikes 0.35 s into a 0.8 s swing at speed 1.
            Clips[go] = new AnimationClip { name = name, length = length, events = new[] { new AnimationEvent { functionName = "OnAttackTrigger", time = hit } } };
            return go;
        }
        public static GameObject Shield(float blockPower)
        {
            GameObject go = Weapon("shield", 0f, 0f, 0f);
            ItemDrop.ItemData.SharedData d = go.GetComponent<ItemDrop>().m_itemData.m_shared;
            // With no attack, MonsterAI.CanUseAttack rejects the shield; the block power replaces
            // the zero that Weapon set.
            d.m_itemType = ItemDrop.ItemData.ItemType.Shield; d.m_blockPower = blockPower; d.m_attack = null;
            return go;
        }
        public static GameObject Drink()
        {
            GameObject go = Weapon("mead", 0f, 0f, 0f);
            go.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
            return go;
        }
        public static GameObject Creature(string name, Character.Faction faction, float health, float runSpeed, params GameObject[] weapons)
        {
            GameObject go = Body(name, weapons);
            Humanoid h = go.AddComponent<Humanoid>();
            h.m_faction = faction; h.m_health = health; h.m_runSpeed = runSpeed; h.m_defaultItems = weapons;
            // MonsterAI must come after Humanoid: BaseAI.Awake fetches the Character, and on
            // instantiation components wake in the order they were added.
            go.AddComponent<MonsterAI>();
            go.AddComponent<CharacterAnimEvent>();
            return go;
        }
        public static GameObject Player(params GameObject[] items)
        {
            GameObject go = Body("Player", items);
            Player p = go.AddComponent<Player>(); p.m_faction = Character.Faction.Players; p.m_defaultItems = items;
            go.AddComponent<CharacterAnimEvent>();
            return go;
        }
        private static GameObject Body(string name, GameObject[] items)
        {
            GameObject go = new GameObject(name); go.SetActive(false);
            go.AddComponent<ZNetView>();
            // One clip per weapon, named after it, with its hit event.
            RuntimeAnimatorController set = new RuntimeAnimatorController { animationClips = new AnimationClip[items.Length] };
            // Clips line up with items by index; a repeated item, such as the player's three
            // meads, repeats its clip.
            for (int i = 0; i < items.Length; i++) set.animationClips[i] = Clips[items[i]];
            go.AddComponent<Animator>().runtimeAnimatorController = set;
            return go;
        }
    }
}
