// Stand-in for the game's characters (Character, Humanoid, Player): straight-line movement, health, blocking,
// stagger and death, reached the way the game reaches them. Patched methods are kept from inlining.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters, Undead }
    private static readonly List<Character> s_characters = new List<Character>();
    public float m_walkSpeed = 2f, m_runSpeed = 6f, m_turnSpeed = 300f, m_flySlowSpeed = 5f;
    public Transform m_eye;
    public float m_staggerDamageFactor = .5f;
    public bool m_useAltStatusEffectScaling;
    public float m_health = 100f;                 // the prefab's base health, × level
    public Faction m_faction = Faction.ForestMonsters;
    public bool m_boss, m_flying, m_tamed;
    public float m_radius = .5f, m_height = 1.8f;   // the collider's, unscaled
    internal ZNetView m_nview;
    private BaseAI m_baseAI;
    private int m_level = 1;
    private float m_maxHealth, m_hp, m_staggerDamage, m_staggerUntil;
    private bool m_dead;
    internal Vector3 m_moveDir, m_lookDir, m_velocity;
    internal bool m_run;
    public static List<Character> GetAllCharacters() => s_characters;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_nview = GetComponent<ZNetView>(); m_baseAI = GetComponent<BaseAI>();
        m_maxHealth = m_hp = m_health * m_level;
        m_nview.Register<HitData>("RPC_Damage", RPC_Damage);
        m_nview.Register<Vector3>("RPC_Stagger", RPC_Stagger);
    }
    private void OnDestroy() => s_characters.Remove(this);
    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public bool IsDead() => m_dead;
    public bool IsFlying() => m_flying;
    public virtual bool IsBlocking() => false;
    public bool IsStaggering() => Time.time < m_staggerUntil;
    public virtual bool InAttack() => false;
    public float GetHealth() => m_hp;
    public void SetHealth(float health) => m_hp = Mathf.Min(health, m_maxHealth);
    public float GetMaxHealth() => m_maxHealth;
    public void SetMaxHealth(float health) { m_maxHealth = health; m_hp = Mathf.Min(m_hp, health); }
    public float GetMaxHealthBase() => m_health;
    public float GetHealthPercentage() => m_maxHealth > 0f ? m_hp / m_maxHealth : 0f;
    public int GetLevel() => m_level;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLevel(int level) { m_level = level; SetMaxHealth(m_health * level); }
    public float GetRadius() => m_radius;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetHeight() => m_height;
    public Vector3 GetVelocity() => m_velocity;
    public Faction GetFaction() => m_faction;
    public BaseAI GetBaseAI() => m_baseAI;
    public virtual float GetTimeSinceLastAttack() => 99999f;
    /// <summary>
    /// Always 0 in this stub, for players too, while the game's Player returns its skill's factor,
    /// so a blocker's power never grows with skill here.
    /// </summary>
    public float GetSkillFactor(Skills.SkillType skill) => 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetStaggerTreshold() => m_maxHealth * m_staggerDamageFactor;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) { if (m_nview.IsValid()) m_nview.InvokeRPC("RPC_Damage", hit); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        // Unlike the game, which skips dodgeable hits during a dodge and applies resistances and
        // armour first, this stub takes the raw total off health once a block has had its share.
        if (m_dead || !m_nview.IsOwner()) return;
        Character attacker = hit.GetAttacker();
        if (BlockAttack(hit, attacker)) return;
        float damage = hit.m_damage.GetTotalDamage();
        m_hp -= damage;
        if (m_baseAI != null) m_baseAI.OnDamaged(damage, attacker);
        m_staggerDamage += hit.m_damage.GetTotalStaggerDamage();
        if (m_hp > 0f && m_staggerDamage >= GetStaggerTreshold()) { m_staggerDamage = 0f; m_nview.InvokeRPC("RPC_Stagger", hit.m_dir); }
        if (m_hp <= 0f) OnDeath();
    }
    // True when a block took the whole hit; otherwise the block has taken its share off the hit.
    protected virtual bool BlockAttack(HitData hit, Character attacker) => false;
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Stagger(long sender, Vector3 forceDirection)
    {
        m_staggerUntil = Time.time + .6f;   // a stagger lasts 0.6 s
        if (this is Humanoid h && h.m_currentAttack != null) h.m_currentAttack.Stop();
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath() { m_dead = true; Destroy(gameObject); }
    // Moves along the move direction at walk or run speed (none while staggered) and turns toward
    // the look direction at the turn speed, in degrees per second.
    public virtual void CustomFixedUpdate(float dt)
    {
        Vector3 dir = IsStaggering() ? Vector3.zero : m_moveDir;
        if (!m_flying) dir.y = 0f;
        m_velocity = dir.normalized * (m_run ? m_runSpeed : m_walkSpeed);
        transform.position += m_velocity * dt;
        Vector3 fwd = transform.forward, look = m_lookDir; fwd.y = 0f; look.y = 0f;
        if (look.sqrMagnitude < 1e-4f) return;
        float turn = Mathf.Clamp(Vector3.SignedAngle(fwd, look, Vector3.up), -m_turnSpeed * dt, m_turnSpeed * dt);
        transform.rotation = Quaternion.Euler(0f, turn, 0f) * transform.rotation;
    }
}

public class Humanoid : Character
{
    public class ItemSet { public GameObject[] m_items = new GameObject[0]; }
    public GameObject[] m_defaultItems = new GameObject[0], m_randomWeapon = new GameObject[0];
    public ItemSet[] m_randomSets = new ItemSet[0];
    public bool m_blocking;
    private float m_timeSinceLastAttack = 99999f;
    private Inventory m_inventory;
    private ItemDrop.ItemData m_rightItem, m_leftItem;
    internal Attack m_currentAttack;
    // The default items go into the inventory; the first weapon and the first shield are equipped.
    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
        foreach (GameObject go in m_defaultItems) m_inventory.AddItem(go.GetComponent<ItemDrop>().m_itemData.Clone());
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems())
            if (item.IsWeapon() ? m_rightItem == null : item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield && m_leftItem == null) EquipItem(item, false);
    }
    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield) m_leftItem = item;
        else if (item.IsWeapon()) m_rightItem = item;
        else return false;
        return true;
    }
    private ItemDrop.ItemData GetCurrentBlocker() => m_leftItem ?? m_rightItem;
    public override bool IsBlocking() => m_blocking && !InAttack() && GetCurrentBlocker() != null;
    public override bool InAttack() => m_currentAttack != null;
    public override float GetTimeSinceLastAttack() => m_timeSinceLastAttack;
    // A block takes what the blocker's block power covers; a hit fully blocked staggers the attacker.
    protected override bool BlockAttack(HitData hit, Character attacker)
    {
        if (!IsBlocking()) return false;
        float power = GetCurrentBlocker().GetBlockPower(GetSkillFactor(Skills.SkillType.Blocking)), total = hit.m_damage.GetTotalDamage();
        if (total <= power) { if (attacker != null) attacker.m_nview.InvokeRPC("RPC_Stagger", -hit.m_dir); return true; }
        hit.m_damage.Modify((total - power) / total);
        return false;
    }
    // Each swing runs a clone of the weapon's attack.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        ItemDrop.ItemData weapon = m_rightItem;
        if (weapon == null || weapon.m_shared.m_attack == null || InAttack() || IsStaggering() || IsDead()) return false;
        Attack attack = weapon.m_shared.m_attack.Clone();
        if (!attack.Start(this, weapon)) return false;
        m_currentAttack = attack; m_timeSinceLastAttack = 0f; weapon.m_lastAttackTime = Time.time;
        return true;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnAttackTrigger() { if (m_currentAttack != null) m_currentAttack.OnAttackTrigger(); }
    public override void CustomFixedUpdate(float dt)
    {
        base.CustomFixedUpdate(dt);
        m_timeSinceLastAttack += dt;
        if (m_currentAttack != null) m_currentAttack.Update(dt);
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public bool m_ghostMode, m_debugFlyMode;
    private long m_playerID;
    protected override void Awake() { base.Awake(); m_localPlayer = this; m_playerID = m_nview.GetZDO().m_uid.ID; }
    public override bool IsPlayer() => true;
    public long GetPlayerID() => m_playerID;
    public bool InGhostMode() => m_ghostMode;
    public bool InDebugFlyMode() => m_debugFlyMode;
    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        foreach (Character c in GetAllCharacters())
        {
            float d = Vector3.Distance(c.transform.position, point);
            if (c is Player p && !p.IsDead() && d < maxRange) { best = p; maxRange = d; }
        }
        return best;
    }
    // A roll of 2 m along the dodge direction.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Dodge(Vector3 dodgeDir) { dodgeDir.y = 0f; transform.position += dodgeDir.normalized * 2f; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ConsumeItem(Inventory inventory, ItemDrop.ItemData item, bool checkWorldLevel)
    { return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable && inventory.RemoveItem(item); }
}
