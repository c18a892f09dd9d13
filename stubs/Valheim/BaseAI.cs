// Stand-in for the game's creature AI (BaseAI, MonsterAI): sensing by range, angle and line of sight,
// straight-line paths, and the target, chase, circle, flee, search and attack loop of MonsterAI.UpdateAI.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class BaseAI : MonoBehaviour
{
    public static readonly List<BaseAI> BaseAIInstances = new List<BaseAI>();
    private static int m_viewBlockMask = 1;
    public float m_viewRange = 30f, m_viewAngle = 90f, m_hearRange = 0f, m_randomMoveRange = 5f;
    public bool m_randomFly, m_serpentMovement, m_huntPlayer, m_eventCreature;
    public float m_flyAltitudeMin = 3f, m_flyAltitudeMax = 8f;
    private float m_timeSinceHurt = 99999f;
    private bool m_alerted;
    protected Character m_character;
    protected virtual void Awake() { BaseAIInstances.Add(this); m_character = GetComponent<Character>(); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDestroy() => BaseAIInstances.Remove(this);
    // A path is a straight line that no collider crosses.
    private bool HavePath(Vector3 target) => !Physics.Linecast(transform.position, target, m_viewBlockMask);
    private void SetAlerted(bool alert) => m_alerted = alert;
    public bool IsAlerted() => m_alerted;
    public void Alert() => SetAlerted(true);
    public bool HuntPlayer() => m_huntPlayer;
    public bool IsEventCreature() => m_eventCreature;
    public void MoveTowards(Vector3 dir, bool run)
    {
        m_character.m_moveDir = dir.normalized; m_character.m_run = run;
        if (dir.sqrMagnitude > 1e-6f) m_character.m_lookDir = dir;
    }
    protected void LookAt(Vector3 point) => m_character.m_lookDir = point - transform.position;
    // Tamed creatures stand with the players; otherwise another faction is an enemy.
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        return (a.IsTamed() ? Character.Faction.Players : a.GetFaction()) != (b.IsTamed() ? Character.Faction.Players : b.GetFaction());
    }
    public bool IsEnemy(Character other) => IsEnemy(m_character, other);
    private static Vector3 Eye(Character c) => c.m_eye != null ? c.m_eye.position : c.transform.position + Vector3.up * (.9f * c.GetHeight());
    public bool CanSeeTarget(Character target)
    {
        Vector3 to = target.transform.position - transform.position;
        if (to.magnitude > m_viewRange) return false;
        to.y = 0f;
        if (to.sqrMagnitude > 1e-4f && Vector3.Angle(transform.forward, to) > .5f * m_viewAngle) return false;
        return !Physics.Linecast(Eye(m_character), Eye(target), m_viewBlockMask);
    }
    public bool IsLookingAt(Vector3 point, float minAngle, bool inverted)
    {
        Vector3 to = point - transform.position, fwd = transform.forward; to.y = 0f; fwd.y = 0f;
        if (to.sqrMagnitude < 1e-4f) return true;
        float angle = Vector3.Angle(fwd, to);
        return inverted ? angle > 180f - minAngle : angle < minAngle;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanSenseTarget(Character target, bool passiveAggresive)
    { return CanSeeTarget(target) || Vector3.Distance(target.transform.position, transform.position) < m_hearRange; }
    // Within dist of the point it stops and returns true; else it heads there, where a path leads.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 to = point - transform.position;
        if (!m_character.IsFlying()) to.y = 0f;
        if (to.magnitude <= Mathf.Max(dist, .1f)) { StopMoving(); return true; }
        if (HavePath(point)) MoveTowards(to, run); else StopMoving();
        return false;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopMoving() => m_character.m_moveDir = Vector3.zero;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool Flee(float dt, Vector3 from)
    {
        Vector3 away = transform.position - from; away.y = 0f;
        MoveTowards(away.sqrMagnitude > 1e-4f ? away : -transform.forward, true);
        return true;
    }
    // Heads for the point 30° further round the circle of the given radius.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        Vector3 from = transform.position - point; from.y = 0f;
        if (from.sqrMagnitude < 1e-4f) from = -transform.forward;
        MoveTo(dt, point + Quaternion.Euler(0f, 30f, 0f) * from.normalized * distance, 0f, run);
    }
    // The nearest sensed enemy.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected Character FindEnemy()
    {
        Character best = null; float bestDist = float.MaxValue;
        foreach (Character c in Character.GetAllCharacters())
        {
            float d = Vector3.Distance(c.transform.position, transform.position);
            if (d < bestDist && !c.IsDead() && IsEnemy(c) && CanSenseTarget(c, false)) { best = c; bestDist = d; }
        }
        return best;
    }
    protected float GetTimeSinceHurt() => m_timeSinceHurt;
    public virtual void OnDamaged(float damage, Character attacker) => m_timeSinceHurt = 0f;
    public virtual void UpdateAI(float dt) => m_timeSinceHurt += dt;
}

public class MonsterAI : BaseAI
{
    public float m_circleTargetInterval = 8f, m_circleTargetDuration = 3f, m_minAttackInterval = 1f;
    public float m_fleeIfLowHealth, m_fleeTimeSinceHurt = 20f, m_interceptTimeMin, m_interceptTimeMax = 1f;
    private Character m_targetCreature;
#pragma warning disable CS0169   // the plugin clears it through reflection
    private StaticTarget m_targetStatic;
#pragma warning restore CS0169
    private Vector3 m_lastKnownTargetPos;
    private bool m_beenAtLastPos;
    private float m_pauseTimer, m_interceptTime, m_timeSinceSensedTargetCreature, m_timeSinceAttacking, m_updateTargetTimer, m_updateWeaponTimer;
    protected override void Awake() { base.Awake(); m_interceptTime = Random.Range(m_interceptTimeMin, m_interceptTimeMax); }
    public bool CanUseAttack(ItemDrop.ItemData item) => item != null && item.m_shared.m_attack != null;
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected bool DoAttack(Character target, bool isFriend)
    {
        bool started = m_character is Humanoid h && h.StartAttack(target, false);
        if (started) m_timeSinceAttacking = 0f;
        return started;
    }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker); Alert();
        if (m_targetCreature == null && attacker != null && IsEnemy(attacker)) m_targetCreature = attacker;
    }
    public override void UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        if (m_character.IsDead()) return;
        m_updateTargetTimer -= dt; m_updateWeaponTimer -= dt; m_timeSinceSensedTargetCreature += dt; m_timeSinceAttacking += dt;
        // This stub only ever targets characters; the game's MonsterAI can also target
        // StaticTarget structures.
        if (m_updateTargetTimer <= 0f) { m_updateTargetTimer = 2f; Character found = FindEnemy(); if (found != null) m_targetCreature = found; }
        Character target = m_targetCreature;
        if (target == null || target.IsDead()) { m_targetCreature = null; StopMoving(); return; }
        Vector3 at = target.transform.position;
        if (CanSenseTarget(target, false)) { m_timeSinceSensedTargetCreature = 0f; m_lastKnownTargetPos = at; m_beenAtLastPos = false; Alert(); }
        if (m_character.GetHealthPercentage() < m_fleeIfLowHealth && GetTimeSinceHurt() < m_fleeTimeSinceHurt) { Flee(dt, at); return; }
        if (m_timeSinceSensedTargetCreature > 0f)   // lost: search where it was last known
        {
            if (m_beenAtLastPos) RandomMovementArroundPoint(dt, m_lastKnownTargetPos, m_randomMoveRange, false);
            else if (MoveTo(dt, m_lastKnownTargetPos, 1f, true)) m_beenAtLastPos = true;
            return;
        }
        Humanoid h = m_character as Humanoid;
        ItemDrop.ItemData weapon = h != null ? h.GetCurrentWeapon() : null;
        float dist = Vector3.Distance(at, transform.position) - target.GetRadius();
        if (h != null && m_updateWeaponTimer <= 0f && !h.InAttack()) { m_updateWeaponTimer = 1f; weapon = SelectWeapon(h, weapon, dist); }
        float reach = (weapon != null ? weapon.m_shared.m_aiAttackRange : 2f) + target.GetRadius();
        if (m_circleTargetInterval > 0f)
        {
            m_pauseTimer += dt;
            if (m_pauseTimer > m_circleTargetInterval + m_circleTargetDuration) m_pauseTimer = 0f;
            else if (m_pauseTimer > m_circleTargetInterval) { RandomMovementArroundPoint(dt, at, reach, true); return; }
        }
        // The chase aims where the target will be after the intercept time, and stops at 90 % of reach.
        if (!MoveTo(dt, at + target.GetVelocity() * m_interceptTime, .9f * reach, true)) return;
        LookAt(at);
        if (weapon != null && !h.InAttack() && IsLookingAt(at, weapon.m_shared.m_aiAttackMaxAngle, weapon.m_shared.m_aiInvertAngleCheck) && CanUseAttack(weapon)
            && Time.time - weapon.m_lastAttackTime > weapon.m_shared.m_aiAttackInterval && h.GetTimeSinceLastAttack() >= m_minAttackInterval)
            DoAttack(target, false);
    }
    // Keeps a weapon that reaches the target; else takes a random one that does.
    private ItemDrop.ItemData SelectWeapon(Humanoid h, ItemDrop.ItemData current, float dist)
    {
        List<ItemDrop.ItemData> fit = h.GetInventory().GetAllItems().FindAll(i => i.IsWeapon() && dist >= i.m_shared.m_aiAttackRangeMin && dist < i.m_shared.m_aiAttackRange);
        if (fit.Count == 0 || fit.Contains(current)) return current;
        ItemDrop.ItemData pick = fit[(int)(Random.value * fit.Count) % fit.Count];
        h.EquipItem(pick, false);
        return pick;
    }
}

public class StaticTarget : MonoBehaviour { }
