// Stand-in for the game's items, attacks and hits: a swing runs its clip at the Animator's speed, hits the
// enemies in reach in front at the clip's hit event, and stops at the clip's end.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public class ItemData
    {
        public enum ItemType { Consumable, OneHandedWeapon, Bow, Shield, TwoHandedWeapon, TwoHandedWeaponLeft }
        public enum AiTarget { Enemy, FriendHurt }
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.OneHandedWeapon;
            public Attack m_attack;
            public float m_aiAttackRange = 2f, m_aiAttackRangeMin, m_aiAttackInterval = 2f, m_aiAttackMaxAngle = 15f;
            public bool m_aiInvertAngleCheck;
            public AiTarget m_aiTargetType = AiTarget.Enemy;
            public HitData.DamageTypes m_damages;
            public float m_blockPower;
        }
        public SharedData m_shared = new SharedData();
        public float m_lastAttackTime;
        public bool IsWeapon() => m_shared.m_itemType == ItemType.OneHandedWeapon || m_shared.m_itemType == ItemType.TwoHandedWeapon
            || m_shared.m_itemType == ItemType.TwoHandedWeaponLeft || m_shared.m_itemType == ItemType.Bow;
        public HitData.DamageTypes GetDamage() => m_shared.m_damages;
        /// <summary>
        /// The skill factor is ignored here; in the game it raises block power, so here a block is
        /// the same at any skill.
        /// </summary>
        public float GetBlockPower(float skillFactor) => m_shared.m_blockPower;
        public ItemData Clone() => (ItemData)MemberwiseClone();
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public void AddItem(ItemDrop.ItemData item) => m_inventory.Add(item);
    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);
}

public class Attack
{
    public enum AttackType { Horizontal, Projectile }
    public AttackType m_attackType;
    public string m_attackAnimation = "";
    public float m_damageMultiplier = 1f, m_speedFactor = .2f, m_attackRange = 1.5f, m_attackHeight = 1f, m_attackRayWidth = .3f;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;
    private Animator m_animator;
    private bool m_attackDone, m_hitDone;
    private float m_time, m_hitTime = .5f, m_length = 1f;   // without a clip: a 1 s swing that hits at 0.5 s
    public Attack Clone() => (Attack)MemberwiseClone();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character; m_weapon = weapon; m_animator = character.GetComponentInChildren<Animator>();
        AnimationClip[] clips = m_animator != null && m_animator.runtimeAnimatorController != null ? m_animator.runtimeAnimatorController.animationClips : new AnimationClip[0];
        foreach (AnimationClip clip in clips)
        {
            if (clip.name != m_attackAnimation) continue;
            m_length = clip.length;
            foreach (AnimationEvent e in clip.events) if (e.functionName == "OnAttackTrigger") { m_hitTime = e.time; break; }
        }
        CharacterAnimEvent anim = character.GetComponent<CharacterAnimEvent>();
        if (anim != null) anim.Speed(1f);
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update(float dt)
    {
        if (m_attackDone) return;
        m_time += dt * (m_animator != null ? m_animator.speed : 1f);
        if (!m_hitDone && m_time >= m_hitTime) { m_hitDone = true; m_character.OnAttackTrigger(); }
        if (!m_attackDone && m_time >= m_length) Stop();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stop()
    {
        if (m_attackDone) return;
        m_attackDone = true;
        if (m_character.m_currentAttack == this) m_character.m_currentAttack = null;
    }
    // Hits each enemy whose body the swing crosses: ahead within range, within the ray's width to the
    // side, and at the attack's height.
    internal void OnAttackTrigger()
    {
        Transform t = m_character.transform; Vector3 fwd = t.forward; fwd.y = 0f; fwd = fwd.normalized;
        float y = t.position.y + m_attackHeight;
        foreach (Character c in Character.GetAllCharacters().ToArray())
        {
            Vector3 to = c.transform.position - t.position; to.y = 0f;
            float ahead = Vector3.Dot(to, fwd), r = c.GetRadius(), foot = c.transform.position.y;
            // A flat geometric test stands in for the game's physics casts, so walls and other
            // colliders never stop a swing here.
            if (c == m_character || c.IsDead() || !BaseAI.IsEnemy(m_character, c) || ahead < -r || ahead > m_attackRange + r
                || (to - fwd * ahead).magnitude > m_attackRayWidth + r || y < foot - m_attackRayWidth || y > foot + c.GetHeight() + m_attackRayWidth) continue;
            HitData hit = new HitData { m_damage = m_weapon.GetDamage(), m_dir = fwd };
            hit.m_damage.Modify(m_damageMultiplier); hit.SetAttacker(m_character);
            c.Damage(hit);
        }
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_fire;
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire;
        public float GetTotalStaggerDamage() => m_damage + m_blunt + m_slash + m_pierce;   // the physical part
        public void Modify(float multiplier) { m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_fire *= multiplier; }
        // Armour takes its value off the total, shared across the types.
        public void ApplyArmor(float ac) { float total = GetTotalDamage(); if (total > 0f) Modify(Mathf.Max(0f, total - ac) / total); }
    }
    public DamageTypes m_damage;
    public Vector3 m_dir;
    private Character m_attacker;
    public Character GetAttacker() => m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public HitData Clone() => (HitData)MemberwiseClone();
    // Scales the typed damages; m_damage.m_damage is left to the caller.
    public void ApplyModifier(float multiplier) { float plain = m_damage.m_damage; m_damage.Modify(multiplier); m_damage.m_damage = plain; }
}

public class CharacterAnimEvent : MonoBehaviour
{
    private Character m_character;
    private Animator m_animator;
    private void Awake() { m_character = GetComponent<Character>(); m_animator = GetComponentInChildren<Animator>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Speed(float speedScale) => m_animator.speed = speedScale;
}
